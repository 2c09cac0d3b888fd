/*
 * Exercises KflopController end to end against the simulated board. Each test builds settings with
 * Settings, connects with Connect, then drives jogs, homing, runs, holds, winds, MDI, offsets,
 * probing or e-stop and reads back polled snapshots. Connect waits for Ready and, unless told not
 * to, invokes action 11 and waits for axis 2 to enable. Until and PollUntil are the only waits:
 * they poll a condition and fail the test on timeout. RunLog hooks the controller's line and
 * completion events, so a test can wait for a run to end and check the lines it walked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using KMotion_dotNet;
using TorveFen;
using TorveFen.GCode;
using Xunit;

namespace TorveFen.Tests
{
    /// <summary>
    /// The controller's jobs on the simulated board, joined as the program joins them: settings with
    /// KMotionInstallDir at the stand-in's KMotionSim folder, KflopController.Create, then the calls the
    /// screens make. Axes power up disabled; INIT (action 11, the stand-in install's Init.c) enables them.
    /// </summary>
    public class KflopControllerTests : IDisposable
    {
        /// <summary>
        /// A per-instance folder named by a GUID in "N" form (32 hex digits, no dashes), so G-code
        /// files of concurrent or repeated tests never collide; Dispose removes it recursively.
        /// </summary>
        readonly string _tmp = Path.Combine(Path.GetTempPath(), "kflop-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Held in a field rather than a local so Dispose can release the controller even when an
        /// assertion fails midway; it stays null in tests that never connect, such as
        /// ClassifyBoardError_NamesEachKnownFault.
        /// </summary>
        KflopController _k;

        public KflopControllerTests() { Directory.CreateDirectory(_tmp); }

        public void Dispose()
        {
            if (_k != null) _k.Dispose();
            // Any failure to delete the folder, such as a file still open, is swallowed so it
            // cannot replace the test's own outcome.
            try { Directory.Delete(_tmp, true); } catch { }
        }

        HelmSettings Settings()
        {
            var cfg = new HelmSettings();
            // The KMotionSim folder beside the test binaries;
            // Connect_PollShowsTheBoardAndItsPositions later points this at the empty temp folder
            // to reach Create's failure path.
            cfg.KMotionInstallDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KMotionSim");
            // Action slot 11 gets type 4, P0 1, P1 0 and the file Init.c; Connect invokes this
            // slot to bring the axes up.
            Action(cfg, 11, 4, 1, 0, "Init.c");   // the simulated machine's own INIT, under KMotionSim/C Programs
            // A fresh variables file: every test starts at fixture G54 with zero offsets.
            File.Delete(Path.Combine(cfg.DataDir, "emc.var"));
            // Returned unconnected so a test can change soft limits, home bits, probe bit or
            // actions before Connect.
            return cfg;
        }

        /// <summary>
        /// Overwrites type, both parameters and file of the action slot at index; file defaults to
        /// empty for actions that name no program.
        /// </summary>
        static void Action(HelmSettings cfg, int index, int type, double p0, double p1, string file = "")
        {
            McodeAction a = cfg.FindMcode(index);
            a.ActionType = type; a.P0 = p0; a.P1 = p1; a.File = file;
        }

        KflopController Connect(HelmSettings cfg, bool init = true)
        {
            string err;
            // Create returns null on failure with the reason in err, which becomes the assertion
            // message; the cast is needed for members outside the interface Create returns.
            _k = (KflopController)KflopController.Create(cfg, out err);
            Assert.True(_k != null, err);
            // Create may return before the board link is up, so nothing is sent until Ready holds
            // (10 s default timeout).
            Until(() => _k.Ready, "controller ready");
            if (init)
            {
                _k.InvokeAction(11);
                // Only axis 2's enable flag is checked as the sign that INIT has run.
                Until(() => _k.Poll().En[2], "axes enabled by INIT");
            }
            return _k;
        }

        /// <summary>
        /// Checks cond before sleeping, so an already-true condition returns at once; otherwise
        /// retries every 50 ms and fails once ms have passed. Subtracting TickCount values stays
        /// correct across its wrap-around because int arithmetic is unchecked by default.
        /// </summary>
        static void Until(Func<bool> cond, string what, int ms = 10000)
        {
            int t0 = Environment.TickCount;
            while (!cond())
            {
                Assert.True(Environment.TickCount - t0 < ms, "timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        // Polls at the screen's ~10 Hz until the snapshot satisfies cond.
        MachineSnapshot PollUntil(Func<MachineSnapshot, bool> cond, string what, int ms = 10000)
        {
            MachineSnapshot s = null;
            // The lambda assigns each polled snapshot to s before testing it, so the snapshot
            // returned is the exact one that satisfied cond.
            Until(() => cond(s = _k.Poll()), what, ms);
            return s;
        }

        string Gcode(string name, params string[] lines)
        {
            string p = Path.Combine(_tmp, name);
            // One line per argument; the returned full path is what Run and BeginRunFromLinePlan
            // take.
            File.WriteAllLines(p, lines);
            return p;
        }

        // Collects the run's completion (kind, status, reason) and the lines it walked.
        sealed class RunLog
        {
            /// <summary>
            /// Appended from the ExecLineChanged handler under a lock on the list; tests lock it
            /// too when reading while a run may still report lines.
            /// </summary>
            public readonly List<int> Lines = new List<int>();
            public RunKind Kind = RunKind.None;
            /// <summary>
            /// int.MinValue means no completion seen yet; a test waiting for a second run resets
            /// Status to it, as the homing test does before HomeAll.
            /// </summary>
            public int Status = int.MinValue;
            public string Reason;
            public RunLog(KflopController k)
            {
                k.ExecLineChanged += l => { lock (Lines) Lines.Add(l); };
                // Status is set last, and Done reads only Status.
                k.RunCompleted += (kind, st, why) => { Reason = why; Kind = kind; Status = st; };
            }
            public bool Done { get { return Status != int.MinValue; } }
        }

        [Fact]
        public void Connect_PollShowsTheBoardAndItsPositions()
        {
            var cfg = Settings();
            var k = Connect(cfg, init: false);
            // With init false no INIT runs, so axis 0 is still disabled; all six machine positions
            // read zero and fixture index 1 is active on a fresh variables file.
            MachineSnapshot s = PollUntil(x => x.Connected, "connected poll");
            Assert.Equal("KFLOP 0x11", s.BoardId);
            Assert.Equal(new double[6], s.MachPos);
            Assert.False(s.En[0]);
            Assert.Equal(1, s.FixtureIndex);
            // A single board on the bus needs no choice; the two-board case is
            // TwoBoardsOnTheBus_AskForAChoice.
            Assert.False(k.BoardChoiceNeeded);

            string err;
            // An install folder with no KMotion libraries makes Create return null and explain why
            // in err.
            cfg.KMotionInstallDir = _tmp;
            Assert.Null(KflopController.Create(cfg, out err));
            Assert.Contains("KMotion libraries were not found", err);
        }

        [Fact]
        public void Jog_MovesAndStops_StepMovesOneStep_SoftLimitClampsTheJog()
        {
            var cfg = Settings();
            // X travel is limited to -100..8 mm so a jog of about 38 mm reaches the upper limit
            // well before it ends.
            cfg.SoftLimitMinMm[0] = -100; cfg.SoftLimitMaxMm[0] = 8;
            var k = Connect(cfg);
            // Jogging before the limits are armed would let X run past 8 mm.
            PollUntil(x => x.SoftLimitsArmed, "soft limits armed");

            // The jog is re-issued every 100 ms with a Poll between, as the panel does while held;
            // four rounds give about 0.4 s of motion, so more than 2 mm is expected even after
            // acceleration.
            for (int i = 0; i < 4; i++) { k.SetAxisJog(1, 1.0, JogSource.Panel); k.Poll(); Thread.Sleep(100); }
            k.StopAllJogs();
            // 100 ms to decelerate, then a further 300 ms with an unchanged position shows the
            // axis stopped.
            Thread.Sleep(100);
            double y = k.Poll().MachPos[1];
            Assert.True(y > 2, "Y jogged " + y);
            Thread.Sleep(300);
            Assert.Equal(y, k.Poll().MachPos[1]);

            // A step of 1.0 in the -1 direction on axis 1 must land Y exactly 1 mm back, within
            // 1e-3.
            k.StepMove(1, -1, 1.0);
            PollUntil(x => Math.Abs(x.MachPos[1] - (y - 1.0)) < 1e-3, "one 1 mm step");

            // +X at 1 in/s for 1.5 s would reach 38 mm; the armed limit stops it at 8.
            MachineSnapshot s = null;
            // Fifteen rounds of 100 ms; s keeps the last snapshot polled while the jog was still
            // being held.
            for (int i = 0; i < 15; i++) { k.SetAxisJog(0, 1.0, JogSource.Panel); s = k.Poll(); Thread.Sleep(100); }
            k.StopAllJogs();
            // The lower bound of 6 allows for the axis decelerating into the 8 mm limit.
            Assert.InRange(s.MachPos[0], 6.0, 8.0);
        }

        [Fact]
        public void Home_OneAxisThenAll_AxesEndHomedAtZero()
        {
            var cfg = Settings();
            // The first three axes are set to home, on consecutive input bits from 136.
            for (int a = 0; a < 3; a++) { cfg.HomeAxisEnabled[a] = true; cfg.HomeBit[a] = 136 + a; }
            var k = Connect(cfg);
            var log = new RunLog(k);
            // X is stepped 5 mm off zero so the final check that X ends at 0 proves HomeAll moved
            // it.
            k.StepMove(0, 1, 5.0);
            PollUntil(x => x.MachPos[0] > 4.9, "X stepped off zero");

            // HomeAxis returns false with the reason in LastError when refused; completion arrives
            // through RunCompleted as RunKind.Homing with status 0.
            Assert.True(k.HomeAxis(2), k.LastError);
            Until(() => log.Done, "Z homing done");
            Assert.Equal(RunKind.Homing, log.Kind);
            Assert.Equal(0, log.Status);
            MachineSnapshot s = k.Poll();
            Assert.True(s.Homed[2]);
            // Homing axis 2 alone leaves axis 0 unhomed.
            Assert.False(s.Homed[0]);

            // Resets the completion sentinel so the next wait sees only HomeAll's completion.
            log.Status = int.MinValue;
            Assert.True(k.HomeAll(), k.LastError);
            Until(() => log.Done, "home all done");
            Assert.Equal(0, log.Status);
            s = k.Poll();
            Assert.Equal(new[] { true, true, true }, new[] { s.Homed[0], s.Homed[1], s.Homed[2] });
            // Six decimal places: X homes back to machine 0.
            Assert.Equal(0.0, s.MachPos[0], 6);
        }

        [Fact]
        public void RunJob_WalksTheLinesFollowsTheProgramAndCompletes()
        {
            var k = Connect(Settings());
            var log = new RunLog(k);
            // Traced: G0 to (2,1), G1 to (6,1), then G2 to (8,3) with I0 J2 puts the arc centre at
            // (6,3), radius 2; G1 Y5 ends at (8,5), the position checked below.
            string file = Gcode("job.ngc", "G21 G90 G54", "G0 X2 Y1", "G1 X6 F1200", "G2 X8 Y3 I0 J2", "G1 Y5", "M30");
            Assert.True(k.Run(file, 0, RunKind.Job), k.LastError);
            Until(() => log.Done, "job completion");
            Assert.Equal(RunKind.Job, log.Kind);
            Assert.Equal(0, log.Status);
            // Line numbers are zero-based and each of the six lines, M30 included, is reported
            // once and in order.
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, log.Lines.ToArray());
            MachineSnapshot s = k.Poll();
            Assert.Equal(8.0, s.MachPos[0], 4);
            Assert.Equal(5.0, s.MachPos[1], 4);
        }

        [Fact]
        public void Preview_FillsThePathWithTheFileSegments()
        {
            // No INIT: a preview needs no enabled axes.
            var k = Connect(Settings(), init: false);
            List<PathSeg> path = null;
            // PathUpdated may fire more than once; path keeps the last list delivered.
            k.PathUpdated += (segs, secs) => path = segs;
            var log = new RunLog(k);
            string file = Gcode("prev.ngc", "G21 G90", "G0 X0 Y0 Z5", "G1 Z-1 F600", "G1 X30", "G1 Y20", "G0 Z5");
            Assert.True(k.Run(file, 0, RunKind.Preview), k.LastError);
            Until(() => log.Done, "preview completion");
            Assert.Equal(RunKind.Preview, log.Kind);
            Assert.NotNull(path);
            Assert.Equal(4, path.Count);
            Assert.Equal(3, path[1].Line);
            Assert.Equal(30f, path[1].X1, 3);
            Assert.True(path[1].Secs > 2.9 && path[1].Secs < 3.1);   // 30 mm at 600 mm/min
            // rev is passed by reference starting at -1; the snapshot returned holds the same four
            // segments as the event.
            int rev = -1;
            double secs;
            Assert.Equal(4, k.GetPathSnapshot(ref rev, out secs).Count);
            Assert.Equal(0.0, k.Poll().MachPos[0]);   // a preview moves no metal
        }

        [Fact]
        public void FeedHoldHoldsAndResumes_HaltEndsTheJobWith1005()
        {
            var k = Connect(Settings());
            var log = new RunLog(k);
            // 40 mm at 600 mm/min is about 4 s, time enough to hold, resume and halt before the
            // move ends.
            string file = Gcode("long.ngc", "G21 G90", "G1 X40 F600", "M30");
            Assert.True(k.Run(file, 0, RunKind.Job), k.LastError);
            PollUntil(x => x.MachPos[0] > 1, "motion started");

            Assert.True(k.FeedHoldToggle());
            // A hold shows as a nonzero StopImmediateState.
            PollUntil(x => x.StopImmediateState != 0, "held");
            // 100 ms to settle, then 300 ms with X unchanged to six places shows the head is held.
            Thread.Sleep(100);
            MachineSnapshot held = k.Poll();
            Thread.Sleep(300);
            Assert.Equal(held.MachPos[0], k.Poll().MachPos[0], 6);
            Assert.True(k.FeedHoldToggle());
            // Resumed means the hold state is back to 0 and X has gone more than 1 mm past where
            // it was held.
            PollUntil(x => x.StopImmediateState == 0 && x.MachPos[0] > held.MachPos[0] + 1, "resumed");

            k.Halt();
            Until(() => log.Done, "halt completion");
            // Halt ends the job with status 1005 and reason "GCode Aborted"; X below 39 shows the
            // 40 mm move was cut short.
            Assert.Equal(1005, log.Status);
            Assert.Equal("GCode Aborted", log.Reason);
            Assert.True(k.Poll().MachPos[0] < 39);
        }

        [Fact]
        public void WindWhileHeld_GoesOnAlongThePathBackToTheMoveStart_ResumeFinishes()
        {
            var k = Connect(Settings());
            var log = new RunLog(k);
            // X10 at 600 mm/min lasts about 1 s, then Y runs 20 mm; the hold comes during the X
            // move.
            string file = Gcode("wind.ngc", "G21 G90", "G1 X10 F600", "G1 Y20", "M30");
            Assert.True(k.Run(file, 0, RunKind.Job), k.LastError);
            PollUntil(x => x.MachPos[0] > 1, "motion started");
            Assert.True(k.FeedHoldToggle());
            PollUntil(x => x.StopImmediateState != 0, "held");

            // Forward wind runs on through the program: X's move ends and the Y line starts.
            Assert.True(k.SetWindRate(1.0), k.LastError);
            // While held, a positive wind rate carries the head along the program past the end of
            // the X move into the Y line.
            PollUntil(x => x.MachPos[1] > 3, "wound on into the next line");
            Assert.True(k.SetWindRate(0), k.LastError);
            Thread.Sleep(100);
            MachineSnapshot s = k.Poll();
            Thread.Sleep(300);
            Assert.Equal(s.MachPos[1], k.Poll().MachPos[1], 6);
            Assert.Equal(10.0, s.MachPos[0], 4);
            lock (log.Lines) Assert.Contains(2, log.Lines);

            // Reverse wind retraces the Y move and stops at its start.
            Assert.True(k.SetWindRate(-1.0), k.LastError);
            // Winding backwards retraces Y to the start of its move and stops there; X staying at
            // 10 shows it does not carry on into the X move.
            PollUntil(x => Math.Abs(x.MachPos[1]) < 1e-3, "wound back to the move's start");
            Thread.Sleep(300);
            s = k.Poll();
            Assert.Equal(0.0, s.MachPos[1], 3);
            Assert.Equal(10.0, s.MachPos[0], 4);
            Assert.True(k.SetWindRate(0), k.LastError);

            // Toggling the hold off with the wind at 0 resumes, and the job ends normally at (10,
            // 20).
            Assert.True(k.FeedHoldToggle());
            Until(() => log.Done, "job completion");
            Assert.Equal(0, log.Status);
            s = k.Poll();
            Assert.Equal(10.0, s.MachPos[0], 4);
            Assert.Equal(20.0, s.MachPos[1], 4);
        }

        [Fact]
        public void Mdi_MovesTheMachine_WorkOffsetsAndFixturesChangeTheWorkPosition()
        {
            var k = Connect(Settings());
            var log = new RunLog(k);
            // An MDI line completes as RunKind.Mdi; with zero offsets work Y equals machine Y.
            Assert.True(k.RunGCodeLine("G21 G90 G0 X12 Y7"), k.LastError);
            Until(() => log.Done, "MDI completion");
            Assert.Equal(RunKind.Mdi, log.Kind);
            MachineSnapshot s = k.Poll();
            Assert.Equal(12.0, s.MachPos[0], 4);
            Assert.Equal(7.0, s.Pos[1], 4);

            // After SetWorkOffsets with 0x3 (lowest two bits set), the current point reads work X
            // 0 while machine X stays 12, and fixture 1's X offset now holds 12.
            Assert.True(k.SetWorkOffsets(0x3, null, true), k.LastError);
            s = k.Poll();
            Assert.Equal(0.0, s.Pos[0], 4);
            Assert.Equal(12.0, s.MachPos[0], 4);
            Assert.Equal(12.0, k.GetFixtureOffsetsMm(1)[0], 4);

            // Fixture 2 gets X 2, Y 3; once it is active the work position is machine minus
            // offset: X 12 - 2 = 10, Y 7 - 3 = 4.
            Assert.True(k.SetFixtureOffsetsMm(2, new double[] { 2, 3, 0, 0, 0, 0 }));
            Assert.True(k.SetActiveFixture(2), k.LastError);
            s = k.Poll();
            Assert.Equal(2, s.FixtureIndex);
            Assert.Equal(10.0, s.Pos[0], 4);
            Assert.Equal(4.0, s.Pos[1], 4);
        }

        [Fact]
        public void RunFromLine_PlansTheStateAtTheLineThenRunsFromThere()
        {
            var cfg = Settings();
            // No spin-up wait, so execution from the line starts at once.
            cfg.SpindleSpinupSec = 0;
            var k = Connect(cfg);
            var log = new RunLog(k);
            RunFromLinePlan plan = null;
            string planErr = null;
            k.RunFromLinePlanReady += (p, e) => { plan = p; planErr = e; };
            string file = Gcode("rfl.ngc", "G21 G90", "G0 Z5", "G0 X10 Y10", "M3 S9000", "G1 Z-1 F300", "G1 X20", "G1 Y20", "G0 Z5", "M30");
            Assert.True(k.BeginRunFromLinePlan(file, 5), k.LastError);
            Until(() => plan != null || planErr != null, "plan");
            Assert.Null(planErr);
            Assert.Equal(10.0, plan.StartXmm, 4);
            Assert.Equal(-1.0, plan.StartZmm, 4);
            Assert.Equal(300.0, plan.FeedMmMin, 4);
            Assert.Equal(1, plan.SpindleDir);
            // Planning is a dry run: machine X is still 0.
            Assert.Equal(0.0, k.Poll().MachPos[0]);   // the dry run moved nothing

            // Cleared so only lines reported by the actual execution are checked.
            lock (log.Lines) log.Lines.Clear();
            Assert.True(k.ExecuteRunFromLine(plan), k.LastError);
            Until(() => log.Done, "run from line completion");
            Assert.Equal(0, log.Status);
            // No line before 5 was executed; the message lists what was reported.
            Assert.True(log.Lines.TrueForAll(l => l >= 5), string.Join(",", log.Lines));
            MachineSnapshot s = k.Poll();
            Assert.Equal(20.0, s.MachPos[0], 4);
            Assert.Equal(20.0, s.MachPos[1], 4);
            // Ends at the last moves' point: X 20, Y 20, then Z 5 from G0 Z5.
            Assert.Equal(5.0, s.MachPos[2], 4);
        }

        [Fact]
        public void SpindleOutputsAndActions_ShowInTheSnapshot_OverridesReadBack()
        {
            var cfg = Settings();
            // Actions 3 and 5 get type 1 with BitSpindleOn in P0 and 1 or 0 in P1; action 12 gets
            // type 1 with BitDust and 1. The SpindleOn and Dust flags checked below follow these.
            Action(cfg, 3, 1, cfg.BitSpindleOn, 1);
            Action(cfg, 5, 1, cfg.BitSpindleOn, 0);
            Action(cfg, 12, 1, cfg.BitDust, 1);
            var k = Connect(cfg);

            // SpindleToggle(false, false) turns the spindle on, and the programmed S reads 12000
            // after it; SpindleToggle(true, false) turns it off.
            k.SpindleToggle(false, false);
            Assert.True(k.Poll().SpindleOn);
            Assert.Equal(12000.0, k.GetProgrammedS());
            k.SpindleToggle(true, false);
            Assert.False(k.Poll().SpindleOn);

            k.SetIoBit(cfg.BitVacuum, true);
            Assert.True(k.Poll().Vacuum);
            k.InvokeAction(12);
            Assert.True(k.Poll().Dust);

            // Both overrides read back exactly the value set.
            k.SetFeedOverride(0.5);
            Assert.Equal(0.5, k.GetFeedOverride());
            k.ApplySpindleOverride(1.2, false);
            Assert.Equal(1.2, k.GetSpindleOverride());
        }

        [Fact]
        public void ProbeZ_ReturnsTheContact_EStopStopsEverything()
        {
            var cfg = Settings();
            // Bit 139 is the probe input the simulated plate answers on.
            cfg.ProbeBit = 139;
            var k = Connect(cfg);
            double mach, work;
            // The stand-in's plate sits at machine Z -0.5 in = -12.7 mm.
            string err = k.ProbeZDownAndWait(25, 1200, out mach, out work, null);
            Assert.Equal("", err);
            Assert.Equal(-12.7, mach, 1);
            // After contact the head is lifted more than 1.9 mm above the contact point.
            Assert.True(k.Poll().MachPos[2] > mach + 1.9, "retracted off the plate");

            var log = new RunLog(k);
            Assert.True(k.Run(Gcode("e.ngc", "G21 G90", "G1 X40 F600"), 0, RunKind.Job), k.LastError);
            PollUntil(x => x.MachPos[0] > 1, "motion started");
            // EStop during a job ends it with status 1005, drops all three enables and freezes X,
            // checked over 300 ms.
            k.EStop();
            Until(() => log.Done, "forced completion");
            Assert.Equal(1005, log.Status);
            MachineSnapshot s = k.Poll();
            Assert.False(s.En[0] || s.En[1] || s.En[2]);
            double x = s.MachPos[0];
            Thread.Sleep(300);
            Assert.Equal(x, k.Poll().MachPos[0]);
        }

        [Fact]
        public void TwoBoardsOnTheBus_AskForAChoice()
        {
            // The variable is process-wide: two board IDs on the bus make the controller ask for a
            // choice. It is cleared in finally so other tests see one board.
            Environment.SetEnvironmentVariable("KMOTION_SIM_BOARDS", "0x11,0x12");
            try
            {
                var k = Connect(Settings(), init: false);
                Assert.True(k.BoardChoiceNeeded);
                Assert.Equal(new List<int> { 0x11, 0x12 }, k.DetectedBoards);
            }
            finally { Environment.SetEnvironmentVariable("KMOTION_SIM_BOARDS", null); }
        }

        [Fact]
        public void ClassifyBoardError_NamesEachKnownFault()
        {
            string h, b, d;
            // Outputs are heading, body and detail in order; a firmware mismatch names the install
            // folder joined with KMotion\Release in the detail.
            KflopController.ClassifyBoardError("Error: DSP Code Doesn't match Firmware", "/opt/km", new[] { 1000.0, 1000, 1000 }, out h, out b, out d);
            Assert.StartsWith("ALARM — CONTROLLER FIRMWARE", h);
            Assert.Contains(Path.Combine("/opt/km", "KMotion\\Release"), d);
            KflopController.ClassifyBoardError("Error Compiling HelmHome.c", null, null, out h, out b, out d);
            Assert.Equal("ALARM — MACHINE C PROGRAM DID NOT COMPILE", h);
            KflopController.ClassifyBoardError("Error Loading Init.out", null, null, out h, out b, out d);
            Assert.Equal("ALARM — MACHINE PROGRAM COULD NOT BE LOADED", h);
            // Traced: (1182609 - (-1177)) / 1000 = 1183.786, shown as "1183.8 mm past" in the
            // body, with X- in the heading.
            KflopController.ClassifyBoardError("Soft Limit Actuator 1182609 Limit -1177 X- Rapid", null, new[] { 1000.0, 1000, 1000 }, out h, out b, out d);
            Assert.Equal("ALARM — PROGRAM LEFT X- TRAVEL — JOB HALTED", h);
            Assert.Contains("1183.8 mm past", b);
            // An axis letter Q matches no known axis, so the generic heading is used and the raw
            // message becomes the body.
            KflopController.ClassifyBoardError("Soft Limit Actuator 12 Limit 10 Q+ Rapid", null, new[] { 1000.0 }, out h, out b, out d);
            Assert.Equal("ALARM — CONTROLLER REPORTED AN ERROR", h);
            Assert.Equal("Soft Limit Actuator 12 Limit 10 Q+ Rapid", b);
        }
    }
}
