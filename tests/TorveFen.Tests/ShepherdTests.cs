/*
 * Drives the tuning code against simulations: AutopilotEngine on SimShepherdRig, AutopilotMath on
 * synthetic captures, the Shepherd, axis-tune and manual-tune windows, and the init-file and
 * gather-word helpers. Window tests reach private fields and the protected OnClick through
 * reflection, and wait with Pump, which keeps the Windows Forms message loop turning so timers,
 * gate cards and posted updates run on the test thread. Modal dialogs are answered by a timer
 * started before the click that opens them. The rig tests check both the tuned values left on
 * channel 2 and that an abort or a failure restores the channel and leaves it disabled.
 */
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
            // Looks only at direct children and takes the first whose text matches; First throws
            // if none does.
            Click(root.Controls.Cast<Control>().First(c => c.Text == text));
        }

        static void Click(Control b)
        {
            // Calls the protected OnClick, raising Click without any mouse input.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(b, new object[] { EventArgs.Empty });
        }

        static T Field<T>(object o, string name)
        {
            // Reads a non-public instance field declared on the object's runtime type.
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>The forms' internal Debug* hooks, which exist for these tests.</summary>
        static object Hook(object o, string name, params object[] args)
        {
            // Tries a method of that name first, then a property; if neither exists, GetProperty
            // returns null and the call throws.
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            var m = o.GetType().GetMethod(name, flags);
            return m != null ? m.Invoke(o, args) : o.GetType().GetProperty(name, flags).GetValue(o);
        }

        /// <summary>
        /// The channel parameters snapshotted before the aborted run and compared one by one after
        /// it.
        /// </summary>
        static readonly string[] SnapParams =
        {
            "P", "I", "D", "FFVel", "FFAccel", "MaxI", "MaxErr", "MaxOutput", "MaxFollowingError",
            "DeadBandGain", "DeadBandRange", "InputGain0", "OutputGain", "OutputOffset",
            "Vel", "Accel", "Jerk", "MasterAxis", "SlaveGain"
        };

        /// <summary>One single-motor axis on channel 2, homed, 0..400 mm at 500 counts/mm.</summary>
        static List<AutopilotAxisPlan> XPlan()
        {
            return new List<AutopilotAxisPlan>
            {
                new AutopilotAxisPlan { AxisIndex = 0, Name = "X", Ch = 2, CountsPerMm = 500, TravelMm = 400, Homed = true, LimitLoMm = 0, LimitHiMm = 400 }
            };
        }

        /// <summary>
        /// Polls until the condition holds or ms elapse, returning false on timeout; DoEvents
        /// between checks lets the forms handle their messages, and Pump(() =&gt; false, n) serves
        /// as a plain wait that still pumps.
        /// </summary>
        static bool Pump(Func<bool> until, int ms)
        {
            var t0 = Environment.TickCount;
            while (!until())
            {
                if (Environment.TickCount - t0 > ms) return false;
                Application.DoEvents();
                System.Threading.Thread.Sleep(5);
            }
            return true;
        }

        [Fact]
        public void Autopilot_OnTheSimulatedRig_FinishesDoneWithTunedValues_AndAnAbortRollsEverythingBack()
        {
            var rig = new SimShepherdRig();
            var journal = new ShepherdJournal(null);
            var lines = new List<ShepherdJournal.Entry>();
            journal.OnEntry += e => lines.Add(e);
            // OnEntry collects every journal entry so the check below can look up each knowledge
            // key the run logged.
            var engine = new AutopilotEngine(rig, XPlan(), new AutopilotOptions(), journal, null);
            // Run blocks until the engine finishes; the one-axis plan yields a single result.
            Assert.True(engine.Run());
            Assert.Equal(AutopilotState.Done, engine.State);
            var r = engine.Results.Single();
            Assert.True(r.Ok, r.FailWhy);
            Assert.True(r.P > new AutopilotOptions().ProbeP, "P " + r.P);
            Assert.True(r.D > 0 && r.FFVel > 0 && r.Vel > 0 && r.Accel > 0);
            // MaxErr is set to 1.1 times the measured MaxFollowingError, so 300 counts would give
            // 330.
            Assert.Equal(1.1 * r.MaxFollowingError, r.MaxErr, 6);
            // A finished run leaves the tuned values on the board, axis parked.
            Assert.Equal(r.P, rig.ReadParam(2, "P"));
            Assert.Equal(r.MaxFollowingError, rig.ReadParam(2, "MaxFollowingError"));
            Assert.False(rig.IsEnabled(2));
            // EXPLAIN has an entry for every key the run wrote.
            Assert.All(lines.Where(e => e.Knowledge != null), e => Assert.NotNull(ShepherdKnowledge.Get(e.Knowledge)));

            rig = new SimShepherdRig();
            // Snapshot of channel 2 on a fresh rig before the second run touches it.
            var entry = SnapParams.ToDictionary(n => n, n => rig.ReadParam(2, n));
            engine = new AutopilotEngine(rig, XPlan(), new AutopilotOptions(), null, null);
            var aborting = engine;
            engine.OnSwing = sw => aborting.Abort();      // the first ramp swing, long after the gains changed
            // Aborting from inside the swing callback makes Run return false, and every
            // snapshotted parameter must read back unchanged.
            Assert.False(engine.Run());
            Assert.Equal(AutopilotState.Aborted, engine.State);
            foreach (var kv in entry)
                Assert.Equal(kv.Value, rig.ReadParam(2, kv.Key));
            Assert.False(rig.IsEnabled(2));
        }

        [Fact]
        public void Autopilot_ARingThatIgnoresStiffness_FailsTheAxisAndRestoresIt()
        {
            // A 300 Hz ring the loop does not cause: the witness walks P down and it stays.
            var rig = new SimShepherdRig { InjectStepRingHz = 300, InjectStepRingCounts = 20 };
            var engine = new AutopilotEngine(rig, XPlan(), new AutopilotOptions(), null, null);
            Assert.False(engine.Run());
            var r = engine.Results.Single();
            Assert.False(r.Ok);
            Assert.Contains("same frequency, same refusal to die", r.FailWhy);
            // P reads 0 afterwards, the value the restore leaves on channel 2.
            Assert.Equal(0, rig.ReadParam(2, "P"));
        }

        [Fact]
        public void CaptureAnalysis_ReadsOvershootDecayAndFrequency_RestRingIsNotQuantisationNoise()
        {
            // A step of 100 counts whose error rings at 200 Hz, shrinking by decay every half cycle (2.5 ms).
            const double dt = 90e-6;
            // Builds a capture with the step on from sample 400 to 2400, 0.18 s at 90 µs; the
            // position error is a 200 Hz cosine that shrinks by the given ratio each 2.5 ms half
            // cycle.
            Func<double, ServoCapture> step = decay =>
            {
                // Turns the per-half-cycle ratio into a rate: 0.4 gives -ln 0.4 / 0.0025 ≈ 366.5
                // per second, while 1.0 gives 0, a ring that never decays.
                double decayPerSec = -Math.Log(decay) / 0.0025;
                int n = 4000, t0 = 400, t1 = 2400;
                var cap = new ServoCapture { Cmd = new double[n], Pos = new double[n], Out = new double[n], Dt = dt, MaxOutput = 200 };
                for (int i = 0; i < n; i++)
                {
                    cap.Cmd[i] = i >= t0 && i < t1 ? 100 : 0;
                    double t = (i < t1 ? i - t0 : i - t1) * dt, amp = i < t0 ? 0 : 100 * Math.Exp(-decayPerSec * t) * Math.Cos(2 * Math.PI * 200 * t);
                    // During the step the error is subtracted, so position starts at 0 and half a
                    // cycle later reaches 100 + 40 = 140 for decay 0.4; after the drop the sign
                    // flips so the return mirrors the rise, from 100 down to -40.
                    cap.Pos[i] = cap.Cmd[i] - (i < t1 ? amp : -amp);
                }
                return cap;
            };
            // The 0.4 decay puts in 40% overshoot and a 0.4 ratio, so the ranges allow a few
            // percent of sampling error, and the witness accepts.
            var m = AutopilotMath.AnalyzeStep(step(0.4));
            Assert.InRange(m.OvershootPct, 38, 45);
            Assert.InRange(m.DecayRatio, 0.37, 0.43);
            Assert.InRange(m.OscFreqHz, 195, 205);
            Assert.True(m.Alternations >= 4);
            Assert.False(m.SustainedOsc || m.Stalled || m.Diverged);
            Assert.InRange(m.ReturnDecayRatio, 0.37, 0.43);
            Assert.True(AutopilotMath.StepWitness(m, new AutopilotMath.GainTargets()).Action == AutopilotMath.GainAction.Accept);
            // With no decay the ring persists on both edges, and the witness answers by backing P
            // off.
            m = AutopilotMath.AnalyzeStep(step(1.0));
            Assert.True(m.SustainedOsc && m.ReturnSustained);
            Assert.Equal(AutopilotMath.GainAction.BackOffP, AutopilotMath.StepWitness(m, new AutopilotMath.GainTargets()).Action);

            var rnd = new Random(5);
            // Random.Next(-1, 2) returns -1, 0 or 1, so this is one-count jitter with no tone,
            // which must yield NaN.
            var noise = Enumerable.Range(0, 8000).Select(i => (double)rnd.Next(-1, 2)).ToArray();
            Assert.True(double.IsNaN(AutopilotMath.RestOscFreqHz(noise, dt)));
            // A 5-count 300 Hz sine rounded to whole counts, plus the same jitter, must be found
            // within 10 Hz of 300.
            var ring = Enumerable.Range(0, 8000).Select(i => Math.Round(5 * Math.Sin(2 * Math.PI * 300 * i * dt)) + rnd.Next(-1, 2)).ToArray();
            Assert.InRange(AutopilotMath.RestOscFreqHz(ring, dt), 290, 310);
        }

        [Fact]
        public void ShepherdScreen_WithNoBoard_RunsTheSimulation_ExplainsAndWatchesWiggles()
        {
            // With no board the window runs its built-in simulation.
            var f = new ShepherdForm(null, new HelmSettings(), new System.Drawing.Rectangle(0, 0, 1600, 900), null, null, null, null);
            try
            {
                f.Show();
                Assert.StartsWith("SIMULATION", Field<HelmButton>(f, "_lMode").Text);
                var card = Field<Panel>(f, "_card");
                var first = Field<HelmButton[]>(f, "_cBtns")[0];
                ShepherdGate answered = null;
                Click(Field<HelmButton>(f, "_bStart"));
                // Every gate the simulation asks gets its first answer (run it, pressed, yes, positive …).
                Assert.True(Pump(() =>
                {
                    var g = Field<ShepherdGate>(f, "_gate");
                    // Each gate object is answered once, and only while its card and first button
                    // are showing, so no gate is clicked twice across polls.
                    if (g != null && g != answered && card.Visible && first.Visible) { answered = g; Click(first); }
                    var e = Field<AutopilotEngine>(f, "_engine");
                    // Finished once an engine exists, it is no longer active and its state has
                    // left Running; up to 60 s allowed.
                    return e != null && !f.EngineActive && e.State != AutopilotState.Running;
                }, 60000), "the simulated run did not finish");
                // A short pump lets the final status updates reach the labels and text boxes.
                Pump(() => false, 300);
                Assert.Equal(AutopilotState.Done, Field<AutopilotEngine>(f, "_engine").State);
                var axes = Field<HelmButton>(f, "_lAxes").Text;
                Assert.Contains("X  ch2   TUNED", axes);
                // The simulated machine has X on channel 2 and a Y gantry on channels 0 and 1,
                // whose second channel gets a SlaveGain in the ledger.
                Assert.Contains("Y  ch0+1 (gantry)   TUNED", axes);
                Assert.Contains("[FINALIZE] Y", Field<TextBox>(f, "_journalBox").Text);
                Assert.Contains("ch1  SlaveGain", Field<TextBox>(f, "_ledgerBox").Text);
                // The stage rail ends on its last step, not flagged.
                var rail = Field<ShepherdStageRail>(f, "_rail");
                Assert.Equal(ShepherdStageRail.Steps.Length - 1, Field<int>(rail, "_active"));
                Assert.False(Field<bool>(rail, "_failed"));

                string shown = null;
                var t = new Timer { Interval = 50 };
                // EXPLAIN opens a modal dialog, so this timer, started first, records the texts of
                // the dialog's controls and closes it.
                t.Tick += (s, e) =>
                {
                    var dlg = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal);
                    if (dlg == null) return;
                    t.Stop();
                    shown = string.Join("|", dlg.Controls.Cast<Control>().Select(c => c.Text));
                    dlg.DialogResult = DialogResult.OK;
                };
                t.Start();
                Click(Field<HelmButton>(f, "_bExplain"));
                t.Dispose();
                Assert.Contains(ShepherdKnowledge.Get("maxerr").Title, shown);

                var wiggle = Field<HelmButton>(f, "_bWiggle");
                // The wiggle watch runs until clicked again; while it runs the button offers to
                // stop it, and the journal ends with "(stopped)".
                Click(wiggle);
                Assert.True(Pump(() => Field<TextBox>(f, "_journalBox").Text.Contains("[WIGGLE] Y  watching"), 5000));
                Assert.Equal("STOP THE WIGGLE WATCH", wiggle.Text);
                Click(wiggle);
                Assert.True(Pump(() => !Field<bool>(f, "_wiggleActive"), 5000));
                Pump(() => false, 200);
                Assert.Contains("(stopped)", Field<TextBox>(f, "_journalBox").Text);
            }
            finally { f.Dispose(); }
        }

        [Fact]
        public void AxisTune_OnTheSimulatedBoard_SwingsEveryAxisAndSuggestsValues()
        {
            var cfg = new HelmSettings();
            // Points at the simulated board in the test output folder.
            cfg.KMotionInstallDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KMotionSim");
            var init = cfg.FindMcode(11);
            // M11 runs Init.c, the program that enables the axes.
            init.ActionType = 4; init.P0 = 1; init.P1 = 0; init.File = "Init.c";
            for (int a = 0; a < 3; a++)
            {
                // Each axis homes on its own bit and jogs at 40 mm written in inches; X and Y span
                // -75 to 75 mm, Z -80 to 0 because it homes at the top.
                cfg.HomeAxisEnabled[a] = true; cfg.HomeBit[a] = 136 + a; cfg.JogSpeed[a] = 40 / 25.4;
                cfg.SoftLimitMinMm[a] = a == 2 ? -80 : -75; cfg.SoftLimitMaxMm[a] = a == 2 ? 0 : 75;
            }
            string err;
            using (var k = (KflopController)KflopController.Create(cfg, out err))
            {
                Assert.True(k != null, err);
                Assert.True(Pump(() => k.Ready, 10000), "board ready");
                k.InvokeAction(11);
                Assert.True(Pump(() => k.Poll().En[2], 10000), "INIT enabled the axes");
                var homed = false;
                // homed only turns true when the finished run was a homing run.
                k.RunCompleted += (kind, status, why) => homed = kind == RunKind.Homing;
                Assert.True(k.HomeAll(), k.LastError);
                Assert.True(Pump(() => homed, 20000), "homed");
                // Z homes at its top; the confirmed height has to leave it room to stroke up.
                k.StepMove(2, -1, 40.0);
                Assert.True(Pump(() => k.Poll().MachPos[2] < -39.5, 10000), "Z lowered");

                // The init program's limits: a kill with room to spare, and a board Vel under the jog speed.
                var lims = KMotionImport.ParseServoLimits("ch0->MaxFollowingError=400; ch0->Vel=20000;\nch1->MaxFollowingError=400; ch1->Vel=20000;\nch2->MaxFollowingError=400; ch2->Vel=20000;");
                using (var f = new AxisTuneForm(k, cfg, () => k.Poll(), lims, 1.0))
                {
                    f.Show();
                    // Confirm starts the swings; _st is read through its string form and must end
                    // Done rather than Aborted within 90 s.
                    Click(Field<FlatButton>(f, "_bConfirm"));
                    Assert.True(Pump(() => { var st = Field<object>(f, "_st").ToString(); return st == "Done" || st == "Aborted"; }, 90000), "the swings finished");
                    Assert.Equal("Done", Field<object>(f, "_st").ToString());
                    var report = Field<Label>(f, "_lReport").Text;
                    foreach (var axis in new[] { "X: ", "Y: ", "Z: " })
                        Assert.Contains(axis, report);
                    // The report suggests about 60 mm/s and says APPLY would raise the board Vel
                    // from 20000 to 70000.
                    Assert.Contains("suggested jog/MaxVel ≈ 60 mm/s", report);
                    Assert.Contains("APPLY raises it to 70000", report);
                    Assert.True(Field<FlatButton>(f, "_bApply").Visible);
                }
            }
        }

        [Fact]
        public void ManualTune_WritesVerifiedValueAndStepTestShowsItsMetrics()
        {
            var rig = new SimShepherdRig();
            var x = rig.Sim.Ch[0];
            // Starting gains on channel 0 with a 320-count kill; the axis is then enabled so the
            // step test can move it.
            x.P = 0.5; x.D = 1.0; x.MaxOutput = 200; x.MaxErr = 350; x.MaxFollowingError = 320;
            rig.EnableAxis(0);
            // Default settings: X on channel 0, one motor; 500 counts/mm, so the 0.5 mm test step stays under the kill.
            var cfg = new HelmSettings();
            // 12700 counts per inch is 500 counts per mm, so the 0.5 mm step is 250 counts, under
            // the 320-count MaxFollowingError.
            cfg.CountsPerInch[0] = 12700;
            using (var f = new ManualTuneForm(null, cfg, 1.0, null, null, rig))
            {
                f.Show();
                // "0,45" with a decimal comma is accepted, written to the board as 0.45, verified,
                // and shown in the box as "0.45".
                Assert.True((bool)Hook(f, "DebugSetAndCommit", "P", "0,45"));
                Assert.Equal(0.45, rig.ReadParam(0, "P"), 9);
                Assert.Equal("0.45", Hook(f, "DebugBoxText", "P"));
                Assert.Contains("verified", (string)Hook(f, "DebugStatus"));

                // STEP + must be a direct child of the form for Click to find it; the axis stays
                // enabled after the step.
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
            // ch12->P=7 ends in the same "2->P=" as a channel 2 line and must come through
            // unchanged.
            const string init = "#include \"KMotionDef.h\"\nmain()\n{\n    ch2->InputGain0=1;\n    ch2->OutputGain=-1;\n    ch2->P=0.2;\n    ch2->D=0;\n"
                + "    ch2->OutputOffset=3;\n    ch2->Vel=40000;\n    ch12->P=7;\n    EnableAxis(2);\n}\n";
            // NaN marks a value left unset, so those lines stay as they are; MaxFollowingError is
            // set but the init text has no line for it.
            var r = new AutopilotAxisResult
            {
                Name = "X", Ch = 2, Ok = true, P = 0.45, D = 0.9, OutputOffset = -4.5, Vel = 117600,
                FFVel = double.NaN, MaxOutput = double.NaN, DeadBandRange = double.NaN, DeadBandGain = double.NaN,
                MaxFollowingError = 320, MaxErr = double.NaN, Accel = double.NaN, Jerk = double.NaN, DirectionFlipped = true
            };
            // The channel 5 result is not Ok, so its P of 9 changes nothing and adds nothing to
            // Missing.
            var patch = ShepherdInitFile.PatchExisting(init, new[] { r, new AutopilotAxisResult { Ch = 5, Ok = false, P = 9 } });

            Assert.Contains("ch2->P=0.45;", patch.Text);
            Assert.Contains("ch2->D=0.9;", patch.Text);
            Assert.Contains("ch2->OutputOffset=-4.5;", patch.Text);
            Assert.Contains("ch2->Vel=117600;", patch.Text);
            Assert.Contains("ch12->P=7;", patch.Text);                  // ch1x is not ch1
            // A direction flip reverses input and output together.
            Assert.Contains("ch2->InputGain0=-1;", patch.Text);
            Assert.Contains("ch2->OutputGain=1;", patch.Text);
            // Six lines change: P, D, OutputOffset, Vel, and both gains negated by
            // DirectionFlipped.
            Assert.Equal(6, patch.Patched);
            // No line to patch: reported, nothing appended.
            Assert.Equal(new[] { "ch2->MaxFollowingError" }, patch.Missing);
            Assert.DoesNotContain("MaxFollowingError", patch.Text);
            // A result whose channel has no lines in the text patches nothing and gives null Text.
            Assert.Null(ShepherdInitFile.PatchExisting(init, new[] { new AutopilotAxisResult { Ch = 4, Ok = true, P = 1 } }).Text);

            // The channel's wiring values; the tuned OutputOffset -4.5 replaces the wired 3, and
            // the NaN Lead is left out.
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
            // The coordinate system line follows the axis-to-channel array {2, -1, -1, -1}.
            Assert.Contains("DefineCoordSystem(2,-1,-1,-1);", fresh);
            // A result not marked Ok gives no file at all.
            Assert.Null(ShepherdInitFile.BuildFresh(new[] { new AutopilotAxisResult { Ch = 2 } }, wiring, new[] { 2, -1, -1, -1 }));
        }

        [Fact]
        public void GatherCodec_ProvesWordOrderFromFillerAndRefusesWhatItCannotProve()
        {
            var words = new List<uint>();
            // Two samples of three values, each followed by three Filler doubles: 6 doubles or 12
            // words per sample, 24 words in all.
            foreach (var sample in new[] { new[] { 100.5, 98.25, -3.0 }, new[] { 101.0, 99.0, 12.75 } })
                foreach (var v in new[] { sample[0], sample[1], sample[2], GatherCodec.Filler, GatherCodec.Filler, GatherCodec.Filler })
                {
                    var bits = (ulong)BitConverter.DoubleToInt64Bits(v);
                    words.Add((uint)(bits >> 32));          // high word first
                    words.Add((uint)bits);
                }
            Assert.Equal(2, GatherCodec.ProveOrder(words));
            double[] cmd, pos, outp;
            // Decode with false returns 2 samples and splits the three values into their own
            // arrays in sample order.
            Assert.Equal(2, GatherCodec.Decode(words, false, out cmd, out pos, out outp));
            Assert.Equal(new[] { 100.5, 101.0 }, cmd);
            Assert.Equal(new[] { 98.25, 99.0 }, pos);
            Assert.Equal(new[] { -3.0, 12.75 }, outp);

            // Index 10 is the high word of the first sample's third Filler; flipping one bit of it
            // makes the proof return 0.
            words[10] ^= 1;                                 // one filler slot damaged
            Assert.Equal(0, GatherCodec.ProveOrder(words));
        }
    }
}
