using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using TorveFen;
using TorveFen.Controls;
using Xunit;

namespace TorveFen.Tests
{
    public class ShepherdTests
    {
        static void Click(Control root, string text)
        {
            var b = root.Controls.Cast<Control>().First(c => c.Text == text);
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(b, new object[] { EventArgs.Empty });
        }

        static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>The forms' internal Debug* hooks, which exist for these tests.</summary>
        static object Hook(object o, string name, params object[] args)
        {
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            var m = o.GetType().GetMethod(name, flags);
            return m != null ? m.Invoke(o, args) : o.GetType().GetProperty(name, flags).GetValue(o);
        }

        [Fact]
        public void ManualTune_WritesVerifiedValueAndStepTestShowsItsMetrics()
        {
            var rig = new SimShepherdRig();
            var x = rig.Sim.Ch[0];
            x.P = 0.5; x.D = 1.0; x.MaxOutput = 200; x.MaxErr = 350; x.MaxFollowingError = 320;
            rig.EnableAxis(0);
            // Default settings: X on channel 0, one motor; 500 counts/mm, so the 0.5 mm test step stays under the kill.
            var cfg = new HelmSettings();
            cfg.CountsPerInch[0] = 12700;
            using (var f = new ManualTuneForm(null, cfg, 1.0, null, null, rig))
            {
                f.Show();
                Assert.True((bool)Hook(f, "DebugSetAndCommit", "P", "0,45"));
                Assert.Equal(0.45, rig.ReadParam(0, "P"), 9);
                Assert.Equal("0.45", Hook(f, "DebugBoxText", "P"));
                Assert.Contains("verified", (string)Hook(f, "DebugStatus"));

                Click(f, "STEP +");
                var metrics = Field<Label>(f, "_lMetrics").Text;
                Assert.Contains("overshoot", metrics);
                Assert.Contains("settle", metrics);
                Assert.True(rig.IsEnabled(0));
            }
        }

        [Fact]
        public void InitFile_PatchesLinesCarriesSignFlipsAndReportsMissingLines()
        {
            const string init = "#include \"KMotionDef.h\"\nmain()\n{\n    ch2->InputGain0=1;\n    ch2->OutputGain=-1;\n    ch2->P=0.2;\n    ch2->D=0;\n"
                + "    ch2->OutputOffset=3;\n    ch2->Vel=40000;\n    ch12->P=7;\n    EnableAxis(2);\n}\n";
            var r = new AutopilotAxisResult
            {
                Name = "X", Ch = 2, Ok = true, P = 0.45, D = 0.9, OutputOffset = -4.5, Vel = 117600,
                FFVel = double.NaN, MaxOutput = double.NaN, DeadBandRange = double.NaN, DeadBandGain = double.NaN,
                MaxFollowingError = 320, MaxErr = double.NaN, Accel = double.NaN, Jerk = double.NaN, DirectionFlipped = true
            };
            var patch = ShepherdInitFile.PatchExisting(init, new[] { r, new AutopilotAxisResult { Ch = 5, Ok = false, P = 9 } });

            Assert.Contains("ch2->P=0.45;", patch.Text);
            Assert.Contains("ch2->D=0.9;", patch.Text);
            Assert.Contains("ch2->OutputOffset=-4.5;", patch.Text);
            Assert.Contains("ch2->Vel=117600;", patch.Text);
            Assert.Contains("ch12->P=7;", patch.Text);                  // ch1x is not ch1
            // A direction flip reverses input and output together.
            Assert.Contains("ch2->InputGain0=-1;", patch.Text);
            Assert.Contains("ch2->OutputGain=1;", patch.Text);
            Assert.Equal(6, patch.Patched);
            // No line to patch: reported, nothing appended.
            Assert.Equal(new[] { "ch2->MaxFollowingError" }, patch.Missing);
            Assert.DoesNotContain("MaxFollowingError", patch.Text);
            Assert.Null(ShepherdInitFile.PatchExisting(init, new[] { new AutopilotAxisResult { Ch = 4, Ok = true, P = 1 } }).Text);

            var wiring = new Dictionary<int, Dictionary<string, double>>
            {
                { 2, new Dictionary<string, double> { { "InputMode", 1 }, { "OutputMode", 5 }, { "OutputOffset", 3 }, { "Lead", double.NaN } } },
            };
            var fresh = ShepherdInitFile.BuildFresh(new[] { r }, wiring, new[] { 2, -1, -1, -1 });
            Assert.StartsWith("#include \"KMotionDef.h\"", fresh);
            Assert.Contains("ch2->InputMode=1;", fresh);
            Assert.Contains("ch2->OutputOffset=-4.5;", fresh);
            Assert.DoesNotContain("ch2->OutputOffset=3;", fresh);
            Assert.DoesNotContain("Lead", fresh);
            Assert.Contains("EnableAxis(2);", fresh);
            Assert.Contains("DefineCoordSystem(2,-1,-1,-1);", fresh);
            Assert.Null(ShepherdInitFile.BuildFresh(new[] { new AutopilotAxisResult { Ch = 2 } }, wiring, new[] { 2, -1, -1, -1 }));
        }

        [Fact]
        public void GatherCodec_ProvesWordOrderFromFillerAndRefusesWhatItCannotProve()
        {
            var words = new List<uint>();
            foreach (var sample in new[] { new[] { 100.5, 98.25, -3.0 }, new[] { 101.0, 99.0, 12.75 } })
                foreach (var v in new[] { sample[0], sample[1], sample[2], GatherCodec.Filler, GatherCodec.Filler, GatherCodec.Filler })
                {
                    var bits = (ulong)BitConverter.DoubleToInt64Bits(v);
                    words.Add((uint)(bits >> 32));          // high word first
                    words.Add((uint)bits);
                }
            Assert.Equal(2, GatherCodec.ProveOrder(words));
            double[] cmd, pos, outp;
            Assert.Equal(2, GatherCodec.Decode(words, false, out cmd, out pos, out outp));
            Assert.Equal(new[] { 100.5, 101.0 }, cmd);
            Assert.Equal(new[] { 98.25, 99.0 }, pos);
            Assert.Equal(new[] { -3.0, 12.75 }, outp);

            words[10] ^= 1;                                 // one filler slot damaged
            Assert.Equal(0, GatherCodec.ProveOrder(words));
        }
    }
}
