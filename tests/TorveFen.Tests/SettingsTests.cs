/*
 * Exercises HelmSettings end to end: loading an ini written into a fresh temp folder, saving
 * overrides and reloading, default and fallback values, homing and soft-limit rules, and import
 * from a KMotion install tree. Every test writes its ini through Ini, which always uses the same
 * file name, so a later Ini call or a SaveOverrides rewrites the file an earlier Load read.
 * Alongside the settings it checks the controller factory's refusals, the demo guard over the
 * simulated board, the setup window's APPLY path driven through window messages, and the static
 * Units binding, which each test must release afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TorveFen;
using TorveFen.Controls;
using Xunit;

namespace TorveFen.Tests
{
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty folder; the
        /// GUID keeps concurrent runs apart.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "tf-settings-" + Guid.NewGuid().ToString("N"));

        public SettingsTests() { Directory.CreateDirectory(_dir); }
        /// <summary>
        /// A failed delete is swallowed, so a file still held open cannot fail a test that already
        /// passed.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        /// <summary>
        /// Writes the lines as TorveFen.ini in the test folder and returns its path; a second call
        /// overwrites that same file.
        /// </summary>
        string Ini(params string[] lines)
        {
            string p = Path.Combine(_dir, "TorveFen.ini");
            File.WriteAllLines(p, lines);
            return p;
        }

        [Fact]
        public void Settings_RoundTripKeepsOperatorLinesAndUnknownKeys()
        {
            // The leading comment line and the unknown key let the checks after saving show that a
            // save keeps lines it does not own.
            string ini = Ini("; machine 2, bench", "[helm]", "KMotionInstallDir=" + _dir, "FirstRun=0",
                "ActiveAxes=4", "SomeFutureKey=keep me");
            HelmSettings cfg = HelmSettings.Load(ini);
            Assert.False(cfg.FirstRun);
            Assert.Equal(4, cfg.ActiveAxes);

            cfg.AxisChannel = new[] { 0, 1, 2, 3, -1, -1 };
            cfg.ServoChannels = new[] { 0, 1, 2, 3, 4 };
            cfg.SoftLimitMaxMm[1] = 812.5;
            cfg.DisplayInch = true;
            cfg.HomeProgram[2] = "Home Z.c";
            cfg.ThreadExclusions = "2, 5";
            // FindMcode hands back the entry held by cfg, so editing its fields here is what
            // SaveOverrides writes and the reload reads back.
            McodeAction init = cfg.FindMcode(11);
            init.ActionType = 5; init.P0 = 4; init.File = "Init Machine.c"; init.Name = "INIT | ZERO"; init.Hotkey = 120;
            cfg.SaveOverrides();

            string text = File.ReadAllText(ini);
            Assert.Contains("; machine 2, bench", text);
            Assert.Contains("SomeFutureKey=keep me", text);

            HelmSettings back = HelmSettings.Load(ini);
            Assert.Equal(new[] { 0, 1, 2, 3, -1, -1 }, back.AxisChannel);
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, back.ServoChannels);
            Assert.Equal(812.5, back.SoftLimitMaxMm[1]);
            Assert.True(back.DisplayInch);
            Assert.Equal("Home Z.c", back.HomeProgram[2]);
            // ThreadExclusions is free text; "2, 5" with its space parses back to the list {2, 5}.
            Assert.Equal(new[] { 2, 5 }, back.ThreadExclusionList());
            McodeAction a = back.FindMcode(11);
            Assert.Equal(5, a.ActionType);
            Assert.Equal(4, a.P0);
            Assert.Equal("Init Machine.c", a.File);
            Assert.Equal("INIT | ZERO", a.Name);
            Assert.Equal(120, a.Hotkey);
            // Giving M11 an action type and a name makes it both configured and the only named
            // button.
            Assert.True(back.ActionConfigured(11));
            Assert.Equal(new[] { a }, back.NamedButtons());
        }

        [Fact]
        public void Settings_MissingFileGivesDefaultsAndGarbledValueKeepsItsDefault()
        {
            // A missing file is not an error: Load returns defaults, with FirstRun set, 17 Mcodes
            // entries and none of them configured.
            HelmSettings none = HelmSettings.Load(Path.Combine(_dir, "absent.ini"));
            Assert.True(none.FirstRun);
            Assert.Equal(17, none.Mcodes.Count);
            Assert.False(none.ActionConfigured(11));
            Assert.Empty(none.NamedButtons());
            Assert.Equal(new[] { 0, 1, 2, -1, -1, -1 }, none.AxisChannel);

            // Each bad value keeps its own default: ActiveAxes "four" stays 3, the "x" leaves
            // 25400 in slot 1 while 2000 and 3000 land in slots 0 and 2, unlisted slots keep
            // 25400, "maybe" leaves ConfirmExit true, and ServoChannels with "zz" ends as {0, 1,
            // 2} rather than just the two readable entries.
            HelmSettings g = HelmSettings.Load(Ini("ActiveAxes=four", "CountsPerInch=2000,x,3000",
                "ConfirmExit=maybe", "ServoChannels=0,1,zz"));
            Assert.Equal(3, g.ActiveAxes);
            Assert.Equal(new double[] { 2000, 25400, 3000, 25400, 25400, 25400 }, g.CountsPerInch);
            Assert.True(g.ConfirmExit);
            Assert.Equal(new[] { 0, 1, 2 }, g.ServoChannels);
        }

        [Fact]
        public void Settings_LegacyQuietIdleBecomesSleepOnlyWithoutTheSleepKey()
        {
            // Only the legacy QuietIdle keys are present, so they are carried into the sleep
            // settings; the 0.2 minutes given come back as 0.5.
            HelmSettings legacy = HelmSettings.Load(Ini("QuietIdleEnabled=1", "QuietIdleAmpBit=152", "QuietIdleMinutes=0.2"));
            Assert.True(legacy.QuietSleepEnabled);
            Assert.Equal(0.5, legacy.QuietSleepMinutes, 6);

            // An explicit QuietSleepEnabled key wins over the legacy ones.
            HelmSettings explicitKey = HelmSettings.Load(Ini("QuietIdleEnabled=1", "QuietIdleAmpBit=152", "QuietSleepEnabled=0"));
            Assert.False(explicitKey.QuietSleepEnabled);
        }

        [Fact]
        public void Settings_HomingAndLimitRules()
        {
            // A fresh load with no home keys has no axis set up for homing.
            HelmSettings cfg = HelmSettings.Load(Ini("FirstRun=0"));
            Assert.False(cfg.HomingConfigured);
            cfg.HomeAxisEnabled[0] = true;
            Assert.False(cfg.AxisHomeConfigured(0));          // enabled but neither a switch nor a program
            cfg.HomeBit[0] = 130;
            cfg.HomeAxisEnabled[2] = true; cfg.HomeProgram[2] = "HomeZ.c";
            cfg.HomeAxisEnabled[3] = true; cfg.HomeBit[3] = 131;   // A has no channel
            Assert.True(cfg.HomingConfigured);
            // Axis 0 homes on its switch and is the only built-in axis; Z homes by program, and A
            // is left out because it has no channel even with a bit set.
            Assert.Equal(new[] { 0 }, cfg.BuiltInHomeAxes());
            Assert.False(cfg.AxisHomeConfigured(3));

            Assert.Equal(0, cfg.SeekCapMm(0));                  // no cap, no limits: unlimited
            cfg.SoftLimitMinMm[0] = -10; cfg.SoftLimitMaxMm[0] = 390;
            Assert.True(cfg.AnySoftLimitSet);
            // A 400 mm span from -10 to 390 gives a 500 mm seek cap.
            Assert.Equal(500, cfg.SeekCapMm(0), 6);
            cfg.SoftLimitMaxMm[1] = 1e9;                         // implausible: not a limit
            Assert.False(cfg.SoftLimitAxisSet(1));

            // A per-axis fast homing speed replaces the shared HomeFastMmSec for that axis only.
            cfg.HomeFastMmSecAxis[0] = 25;
            Assert.Equal(25, cfg.HomeFastFor(0));
            Assert.Equal(cfg.HomeFastMmSec, cfg.HomeFastFor(1));
        }

        [Fact]
        public void KMotionImport_FromAnInstallFolderFillsTheSettings()
        {
            // Builds a miniature install tree: KMotion/Data holds the configuration, the G-code
            // file list and the variable file, and C Programs holds the init program the import
            // reads for channels and limits.
            string inst = Path.Combine(_dir, "KMotion5.4");
            string kdata = Path.Combine(inst, "KMotion", "Data");
            string cprog = Path.Combine(inst, "C Programs");
            Directory.CreateDirectory(kdata);
            Directory.CreateDirectory(cprog);
            File.WriteAllLines(Path.Combine(kdata, "GCodeConfigCNC.txt"), new[] {
                "m_CountsPerInchX=2000", "m_CountsPerInchY=2000", "m_CountsPerInchZ=4000",
                "m_MaxVelX=3", "m_MaxAccelX=20", "m_JogSpeed[1]=1.5", "m_BreakAngle=25",
                "m_ZeroUsingFixtures=0", "m_Button0=PARK",
                "Interpreter->McodeActions[3].Action=1", "Interpreter->McodeActions[3].dParams[0]=153",
                "Interpreter->McodeActions[11].Action=4", "Interpreter->McodeActions[11].String=InitMine.c",
                "Interpreter->McodeActions[11].dParams[0]=1" });
            string gdir = Path.Combine(_dir, "gcode");
            // The listed G-code file need not exist; only its directory is expected to become
            // GCodeDir.
            File.WriteAllText(Path.Combine(kdata, "GFilesCNC.txt"), Path.Combine(gdir, "part.ngc") + "\n");
            File.WriteAllText(Path.Combine(kdata, "emc.var"), "5221\t1.5\n");
            // DefineCoordSystem maps X, Y, Z to channels 0 to 2, MasterAxis ties channel 3 to
            // channel 1, and the soft limits are given in counts.
            File.WriteAllText(Path.Combine(cprog, "InitMine.c"),
                "DefineCoordSystem(0,1,2,-1);\nch3->MasterAxis=1;\nch0->SoftLimitPos=1000000;\nch0->SoftLimitNeg=-2000;\n");

            HelmSettings cfg = HelmSettings.Load(Ini("FirstRun=0"));
            KMotionImport.Result r = KMotionImport.Parse(inst);
            string dataDir = Path.Combine(_dir, "Data");
            Directory.CreateDirectory(dataDir);
            // Apply writes into cfg and copies files into dataDir, returning a report that begins
            // with "Imported:".
            string report = KMotionImport.Apply(r, cfg, dataDir);

            Assert.StartsWith("Imported:", report);
            Assert.Equal(new double[] { 2000, 2000, 4000 }, new[] { cfg.CountsPerInch[0], cfg.CountsPerInch[1], cfg.CountsPerInch[2] });
            Assert.Equal(3, cfg.MaxVel[0]);
            Assert.Equal(1.5, cfg.JogSpeed[1]);
            Assert.Equal(25, cfg.BreakAngle);
            Assert.False(cfg.ZeroUsingFixtures);
            Assert.Equal(new[] { 0, 1, 2, -1, -1, -1 }, cfg.AxisChannel);
            // Channel 3 joins the servo list through its MasterAxis line and becomes Y's home
            // slave.
            Assert.Equal(new[] { 0, 1, 2, 3 }, cfg.ServoChannels);
            Assert.Equal(3, cfg.HomeSlaveCh[1]);
            // Limits convert through X's 2000 counts per inch: 1000000 counts is 500 in, 12700 mm,
            // and -2000 counts is -1 in, -25.4 mm.
            Assert.Equal(12700, cfg.SoftLimitMaxMm[0], 3);
            Assert.Equal(-25.4, cfg.SoftLimitMinMm[0], 3);
            Assert.Equal(153, cfg.FindMcode(3).P0);
            Assert.True(cfg.ActionConfigured(11));
            // The name "PARK" from m_Button0 lands on M11's entry.
            Assert.Equal("PARK", cfg.FindMcode(11).Name);
            Assert.Equal(gdir, cfg.GCodeDir);
            Assert.Equal(inst, cfg.KMotionInstallDir);
            Assert.Equal(Path.Combine(cprog, "InitMine.c"), Path.Combine(cfg.CProgramsDir, cfg.FindMcode(11).File));
            // The variable file is copied byte for byte, tab and newline included.
            Assert.Equal("5221\t1.5\n", File.ReadAllText(Path.Combine(dataDir, "emc.var")));

            // cfg was loaded from TorveFen.ini in the test folder, so the save goes there; the
            // reload shows the program kept as a bare file name.
            cfg.SaveOverrides();
            HelmSettings back = HelmSettings.Load(Path.Combine(_dir, "TorveFen.ini"));
            Assert.Equal("InitMine.c", back.FindMcode(11).File);
            Assert.Equal(4, back.FindMcode(11).ActionType);
        }

        [Fact]
        public void ViewMode_NoKMotionLibrariesGivesTheNullControllerWhichRefusesMotion()
        {
            // The test folder has no KMotion libraries, so the factory returns null and its
            // message names cfg.ReleaseDir.
            HelmSettings cfg = HelmSettings.Load(Ini("KMotionInstallDir=" + _dir));
            string err;
            Assert.Null(ControllerFactory.Create(cfg, out err));
            Assert.Contains("KMotion libraries were not found", err);
            Assert.Contains(cfg.ReleaseDir, err);

            cfg.ControllerType = "GRBL";
            Assert.Null(ControllerFactory.Create(cfg, out err));
            Assert.Contains("Unknown controller type \"GRBL\"", err);

            // NullController takes stop, halt, e-stop and jog calls without setting LastError, but
            // refuses running a file and homing.
            IMotionController m = new NullController();
            m.StopAllJogs(); m.Halt(); m.EStop(); m.SetAxisJog(0, 1, JogSource.Panel);
            Assert.Null(m.LastError);
            Assert.False(m.Run(Path.Combine(_dir, "a.nc"), 0, RunKind.Job));
            Assert.Equal(NullController.Refusal, m.LastError);
            Assert.False(m.HomeAll());
        }

        [Fact]
        public void DemoMode_ReadsTheSimulatedBoardButRefusesMotion()
        {
            // The install folder is KMotionSim next to the test binaries, so the factory builds a
            // KflopController on the simulated board.
            HelmSettings cfg = HelmSettings.Load(Ini("FirstRun=0", "ControllerType=kogna",
                "KMotionInstallDir=" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KMotionSim")));
            string err;
            IMotionController real = ControllerFactory.Create(cfg, out err);
            Assert.True(real is KflopController, err);
            using (var demo = new DemoGuardController(real))
            {
                int t0 = Environment.TickCount;
                MachineSnapshot s;
                // Polls until the board reports connected, failing after 10 s.
                while (!(s = demo.Poll()).Connected) { Assert.True(Environment.TickCount - t0 < 10000, "board never connected"); Thread.Sleep(50); }
                Assert.Equal("KFLOP 0x11", s.BoardId);

                // The step and jog calls are made without checks; the G-code line shows the guard
                // refusing motion with a DEMO MODE message.
                demo.StepMove(0, 1, 5);
                demo.SetAxisJog(1, 1, JogSource.Panel);
                Assert.False(demo.RunGCodeLine("G0 X10"));
                Assert.StartsWith("DEMO MODE", demo.LastError);
            }
        }

        /// <summary>
        /// WndProc is protected; invoking it by reflection feeds raw messages to a button as if
        /// they came from the message loop.
        /// </summary>
        static readonly MethodInfo WndProc = typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);

        static IEnumerable<Control> All(Control root)
        {
            // Yields every descendant depth-first, each parent before its children.
            foreach (Control c in root.Controls) { yield return c; foreach (Control d in All(c)) yield return d; }
        }

        [Fact]
        public void SetupForm_EditOnTheMachineTabThenApplySavesTheIni()
        {
            string ini = Ini("FirstRun=0", "SpindleMaxRpm=24000");
            HelmSettings cfg = HelmSettings.Load(ini);
            using (var f = new SetupForm(cfg, new NullController(), 1.0, 1))
            {
                f.Show();
                TextBox rpm = null;
                HelmButton apply = null;
                foreach (Control c in All(f))
                {
                    // The rpm box is found by its visible text, so it must still show the loaded
                    // 24000 at this point.
                    if (c is TextBox && c.Visible && c.Text == "24000") rpm = (TextBox)c;
                    if (c is HelmButton && c.Text == "APPLY") apply = (HelmButton)c;
                }
                Assert.False(apply.Enabled);
                // Sends the two messages in order, the first with wParam 1, both with an lParam
                // packing 5 into its low and high halves, which acts as a click inside the button.
                Action<HelmButton> click = b =>
                {
                    foreach (int msg in new[] { 0x201, 0x202 })
                        WndProc.Invoke(b, new object[] { Message.Create(b.Handle, msg, (IntPtr)(msg == 0x201 ? 1 : 0), (IntPtr)((5 << 16) | 5)) });
                };
                rpm.Text = "18000";
                // Editing a field enables APPLY; applying disables it again until the next edit.
                Assert.True(apply.Enabled);
                click(apply);
                Assert.False(apply.Enabled);

                // Switch to inches and keep the window open: a later APPLY keeps the jog speed.
                var ok = new System.Windows.Forms.Timer { Interval = 50 };
                // A modal dialog blocks the click that opens it; this timer runs from the loop
                // that dialog pumps, finds the newest modal form, stops itself and answers OK.
                ok.Tick += (s, e) => { Form d = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal); if (d != null) { ok.Stop(); d.DialogResult = DialogResult.OK; } };
                click(All(f).OfType<HelmButton>().Single(b => b.Text == "INCH"));
                ok.Start();
                click(apply);
                ok.Dispose();
                // Spindle rpm is not a length, so after the switch to inches the box still reads
                // 18000.
                All(f).OfType<TextBox>().First(c => c.Text == "18000").Text = "12000";
                click(apply);
            }
            // Only the last APPLY's 12000 should be in the file, and JogSpeed[0] must still read 1
            // after the inch switch.
            Assert.Equal(12000, HelmSettings.Load(ini).SpindleMaxRpm);
            Assert.Equal(1, HelmSettings.Load(ini).JogSpeed[0]);
        }

        [Fact]
        public void Units_BoundToInchSettingsConvertsTypedValues()
        {
            HelmSettings cfg = HelmSettings.Load(Ini("DisplayInch=1"));
            try
            {
                // Units is static; binding it to cfg makes it follow and write DisplayInch, and
                // the finally unbinds it so other tests do not inherit inch mode.
                Units.Bind(cfg);
                Assert.True(Units.Inch);
                double mm;
                // In inch mode "2" is read as 2 in, 50.8 mm; output uses four decimals in inches
                // and three in millimetres.
                Assert.True(Units.TryLen("2", out mm));
                Assert.Equal(50.8, mm, 9);
                Assert.Equal("1.0000 in", Units.LenU(25.4));
                // SetInch writes through to the bound settings.
                Units.SetInch(false);
                Assert.False(cfg.DisplayInch);
                Assert.Equal("25.400 mm", Units.LenU(25.4));
            }
            finally { Units.Bind(null); }
        }
    }
}
