using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Threading;
using KMotion_dotNet;

namespace TorveFen
{
    /// <summary>Motion controller backed by a KFLOP board through the KMotion .NET API.</summary>
    public partial class KflopController : IMotionController, IDisposable
    {
        // ── Resume: continue an aborted run from the line the app committed ──
        public bool ExecuteRunFromLine(RunFromLinePlan plan, Func<double[], string> finalGate = null)
        {
            if (plan == null) return false;
            if (IsExecuting) { LastError = "A program or routine is already running."; return false; }
            if (!Ready) { LastError = "Controller not initialized yet."; return false; }
            // Axis map mid-push: axes would move on defaults before the board heard its config.
            if (_axisDefsPending) { LastError = "Axis map not on the board yet."; return false; }
            // Resting motors are woken before the enable check below, as Run wakes them.
            QuietWakeForMotion("program start");
            // A disabled axis would fail the resumed run, so the resume is refused outright.
            int disabledAxis = -1;
            try
            {
                lock (_kmLock)
                {
                    // The token is taken with a 100 ms wait; if it is not granted, no axis is
                    // checked and the resume goes ahead.
                    if (_km.WaitToken(100) == 0) { try {
                        var st = _km.GetStatus(false);
                        // Only the first disabled installed axis is reported; unmapped channels
                        // (negative) are skipped.
                        for (int a = 0; a < 6 && disabledAxis < 0; a++)
                            if (Cfg.AxisChannel[a] >= 0 && st.GetAxisEnabled(Cfg.AxisChannel[a]) == 0) disabledAxis = a;
                    } finally { try { _km.ReleaseToken(); } catch { } } }
                }
            }
            catch { }
            if (disabledAxis >= 0) {
                LastError = HelmSettings.AxisNames[disabledAxis] + " axis is disabled — run INIT to re-enable the drives, then CYCLE START to resume.";
                return false;
            }

            try
            {
                // Spindle first: it must be at speed before the resume moves anything.
                if (plan.SpindleDir != 0)
                {
                    lock (_kmLock) {
                        _gi.SetupParams.SpindleSpeed = plan.SpindleRpm;
                        _gi.InvokeAction(10, false);
                        _gi.InvokeAction(plan.SpindleDir < 0 ? 4 : 3, false);
                    }
                    // Spin-up time is clamped between 0 and the homing approach timeout, so a bad
                    // setting can neither go negative nor stall without bound.
                    int spinupMs = (int)(Math.Max(0.0, Math.Min(HomingApproachTimeoutSec, Cfg.SpindleSpinupSec)) * 1000.0);
                    if (spinupMs > 0)
                    {
                        StartupLog.Write("resume: spindle started — waiting " + (spinupMs / 1000.0).ToString("0.#") + " s for spin-up before any motion");
                        // The flag is raised during the wait, and raising it clears any pending
                        // probe abort.
                        ProbeSequenceActive = true; // timing guard while the spindle spins up
                        try { Thread.Sleep(spinupMs); }
                        finally { ProbeSequenceActive = false; }
                    }
                }

                lock (_kmLock)
                {
                    // Resume parameters for the interpreter's own resume routine, in interpreter units.
                    KM_Interpreter.KM_Interpreter_SetupParams p = _gi.SetupParams;
                    // Interpreter lengths are in mm or inches, and every plan value in mm is
                    // divided by this; in inch mode a 50.8 mm start X becomes 2.0.
                    double mmPerUnit = p.LengthUnits == CANON_UNITS.CANON_UNITS_MM ? 1.0 : HelmSettings.MmPerInch;
                    // The plan's safe height in machine mm, turned into a work Z.
                    double safeZ = plan.SafeZMachineMm / mmPerUnit - p.Z_OriginOffset - p.Z_AxisOffset - p.ToolLengthOffset;

                    // Legs the head already satisfies are skipped; a NaN position read refuses.
                    double mx = 0.0, my = 0.0, mz = 0.0, ma = 0.0, mb = 0.0, mc = 0.0;
                    _gi.ReadCurInterpreterPosition(ref mx, ref my, ref mz, ref ma, ref mb, ref mc);
                    bool badRead = double.IsNaN(mx) || double.IsNaN(my) || double.IsNaN(mz);
                    if (badRead)
                    {
                        LastError = "The live position readback is NaN — the app's interpreter state is corrupted (the machine's own position is NOT lost: the board keeps its counts and the work offsets are saved on disk). " +
                                    "Close and reopen TorveFen, run HOME and INIT, then resume from the same line. Refusing to move blind.";
                        StartupLog.Write("resume: REFUSED — position readback is NaN (corrupt interpreter state); restart the app to re-read board + offsets");
                        // The resume flag is cleared on refusal so a later ordinary run cannot
                        // pick up a half-built resume.
                        _gi.CanResume = false;
                        return false;
                    }
                    bool moveZ, traverse, feedZ;
                    ResumeLegsNeeded(mx, my, mz,
                        safeZ, plan.StartXmm / mmPerUnit, plan.StartYmm / mmPerUnit, plan.StartZmm / mmPerUnit,
                        0.05 / mmPerUnit, out moveZ, out traverse, out feedZ);
                    if (!moveZ || !traverse || !feedZ)
                        StartupLog.Write(string.Format(CultureInfo.InvariantCulture, "resume: head already at ({0:F2},{1:F2},{2:F2})mm — legs liftZ={3} traverseXY={4} feedZ={5}",
                            mx * mmPerUnit, my * mmPerUnit, mz * mmPerUnit, moveZ, traverse, feedZ));

                    _gi.ResumeSafeRelAbs = 1;
                    _gi.ResumeSafeZ = safeZ;
                    _gi.ResumeMoveToSafeZ = moveZ;
                    _gi.ResumeTraverseXY = traverse;
                    _gi.ResumeTraverseSafeX = plan.StartXmm / mmPerUnit;
                    _gi.ResumeTraverseSafeY = plan.StartYmm / mmPerUnit;
                    _gi.ResumeSafeStartSpindle = plan.SpindleDir != 0;
                    _gi.ResumeSafeSpindleCWCCW = plan.SpindleDir < 0 ? 1 : 0;
                    _gi.ResumeDoSafeFeedZ = feedZ;
                    _gi.ResumeFeedSafeZ = plan.StartZmm / mmPerUnit;
                    _gi.ResumeZFeedRate = plan.PlungeFeedMmMin / mmPerUnit;
                    _gi.ResumeRestoreFeedRate = plan.FeedMmMin > 0.01;
                    _gi.ResumeFeedRate = plan.FeedMmMin / mmPerUnit;
                    _gi.CanResume = true;
                }

                StartupLog.Write("run-from-line: executing from line " + plan.StartLine);
                // The trailing -1 and true select an open-ended run and the resume path; the
                // plan's gate is passed on to the run.
                bool started = RunCore(plan.File, plan.StartLine, -1,
                    RunKind.Job, true, 0, finalGate);
                if (!started) {
                    // Never leave the resume switch armed for an ordinary run.
                    try { lock (_kmLock) { _gi.CanResume = false; } } catch { }
                }
                return started;
            }
            catch (Exception ex) { LastError = Describe(ex); return false; }
        }

        // EMERGENCY STOP, instant and unconditional. Refuses nothing: it also
        // stops a homing program mid-run.
        public void EStop()
        {
            // Operator click. Same path as the physical button below.
            EStopCore("E-STOP");
        }

        // The spindle off sequence: every configured spindle output is dropped.
        private void StopSpindleNow()
        {
            foreach (string cmd in EStopWatch.SpindleStopCommands(Cfg.BitSpindleOn, Cfg.BitSpindleDir))
                CmdOkBounded(cmd, 250);
        }

        // Stand the spindle down for the spindle tuning procedure. Returns whether the
        // board accepted every stop command; wired tells whether any spindle output is
        // configured at all — false means the operator's own emergency stop is the only
        // way to stop the motor.
        public bool ForceSpindleOffForTuning(out bool wired)
        {
            // Either output alone counts as wired; a negative bit means that output is not
            // configured.
            wired = Cfg.BitSpindleOn >= 0 || Cfg.BitSpindleDir >= 0;
            bool ok = true;
            foreach (string cmd in EStopWatch.SpindleStopCommands(Cfg.BitSpindleOn, Cfg.BitSpindleDir))
                if (!CmdOkBounded(cmd, 250)) ok = false;
            StartupLog.Write("tuning: spindle off asserted (" + (wired
                ? "bit " + Cfg.BitSpindleOn + (ok ? " accepted" : " REFUSED")
                : "no spindle output configured — operator's responsibility") + ")");
            return ok;
        }

        // Physical E-STOP input, given its raw level (negative = not read). While a
        // Shepherd session is active, the session owns the input.
        private void PhysicalEStopTick(int raw)
        {
            if (!EStopWatch.Configured(Cfg.EStopBit) || raw < 0) return;
            Func<bool> session = ShepherdSessionActive;
            if (session != null)
            {
                bool active = false;
                try { active = session(); } catch { }
                if (active) return;
            }
            bool pressed = EStopWatch.Pressed(raw, Cfg.EStopActiveLow);
            // The edge depends on the previous level and on whether a baseline exists, so a button
            // already in at the first read shows as AlreadyIn, not as a press.
            EStopWatch.Edge edge = EStopWatch.Classify(pressed, _estopBaseline, _estopPressed);
            _estopPressed = pressed;
            // Once one reading is stored, every later change is treated as a real edge.
            _estopBaseline = true;
            switch (edge)
            {
                case EStopWatch.Edge.Pressed:
                    EStopNote("EMERGENCY STOP PRESSED. The machine's own chain cut drive power — the controller has been stopped to match. Release and reset the button, then run INIT and re-home.");
                    EStopCore("physical button");
                    return;
                case EStopWatch.Edge.AlreadyIn:
                    EStopNote("the EMERGENCY STOP is pressed (input bit " + Cfg.EStopBit + "). Release and reset it, then run INIT. If the button is NOT in, the E-STOP input polarity in Setup is inverted.");
                    return;
                case EStopWatch.Edge.Released:
                    StartupLog.Write("e-stop: released — axes stay disabled until INIT runs");
                    return;
                default:
                    return;
            }
        }

        // The shared emergency teardown: spindle off, program threads killed, motion
        // halted, axes disabled, amps dropped, and any active run force-completed.
        private void EStopCore(string source)
        {
            if (_km == null) return;
            StartupLog.Write("e-stop: teardown starting (" + source + ")");
            // The spindle is stopped both first and last in the teardown: first so it stops before
            // the slower thread kills and halts, last so it is stopped again after them.
            StopSpindleNow();
            _stepChain.InvalidateAll();
            _homingAbort = true;
            _probeSeqAbort = true;
            _wdLoaded = false;
            _wdFailCount = 0;
            lock (_kmLock)
            {
                if (_homingActive)
                {
                    // The homing thread is killed only while homing runs, since the probe program
                    // also uses that thread number.
                    try { _km.KillProgramThreads(new int[] { Cfg.HomeThread }); } catch { }
                }
                try { _km.KillProgramThreads(new int[] { 2, 3, 4, 5, 6, 7 }); } catch { }
                try { _gi.Halt(); } catch { }
                try { _gi.Abort(); } catch { }
            }
            StopAllJogs();
            foreach (int ch in Cfg.ServoChannels)
                Cmd("DisableAxis" + ch);
            StopSpindleNow();
            // The amp relay only drops when an INIT action exists to close it again.
            bool dropAmps = Cfg.EStopDropsAmps && Cfg.ActionConfigured(11);
            if (Cfg.EStopDropsAmps && !dropAmps)
                StartupLog.Write("e-stop: amp relay left CLOSED — no INIT action is configured to close it again");
            foreach (string cmd in EStopWatch.AmpDropCommands(dropAmps, Cfg.QuietIdleAmpBit))
                CmdOkBounded(cmd, 250);
            _estopLatched = true;
            if (_quietState != QS_ACTIVE && Cfg.QuietRestInhibitBit >= 0)
                Cmd("SetBit" + Cfg.QuietRestInhibitBit);
            _quietState = QS_ACTIVE;
            QuietStamp();
            _quietVerifyPending = false;
            _quietVerifyPolls = 0;
            _quietVerifyStage = 0;
            _sessionHomedMask = 0;
            if (ActiveRun != RunKind.None)
                ForceCompleteRun(source == "E-STOP" ? "EMERGENCY STOP" : "EMERGENCY STOP (" + source + ")", 1005);
        }

        // Classify the active run now instead of waiting for the board's callback. The
        // board still owes that callback, so it is counted to be consumed later.
        private void ForceCompleteRun(string reason, int status)
        {
            RunKind kind = ActiveRun;
            if (kind == RunKind.None) return;
            // The run sequence is captured now, so if another run starts before the thread runs,
            // CompleteRun drops this classification.
            int seq = _runSeq;
            StartupLog.Write("kflop: forcing run completion (" + (reason.Length > 0 ? reason : "E-STOP") + ")");
            new Thread(() =>
            {
                try { lock (_kmLock) { _gi.Halt(); } } catch { }
                lock (_completeGate)
                {
                    // The owed count is raised before classifying, so a board callback arriving
                    // meanwhile is consumed; it is taken back if this path did not classify.
                    _owedCallbacks++;
                    _forcedAtTick = Environment.TickCount;
                }
                if (!CompleteRun(kind, status, reason, seq))
                {
                    lock (_completeGate)
                    {
                        if (_owedCallbacks > 0) _owedCallbacks--;
                    }
                }
            }) { IsBackground = true, Name = "ForceComplete" }.Start();
        }

        public void InvokeAction(int index)
        {
            if (_gi == null) return;
            QuietWakeForMotion("action button");
            _stepChain.InvalidateAll();
            try { lock (_kmLock) { _gi.InvokeAction(index, false); } }
            catch (Exception ex) { LastError = Describe(ex); }
            // An action may disturb the axis limits: re-push them once the action has
            // settled, and again a few seconds later.
            new Thread(() => { try { Thread.Sleep(3500); TryRepushLimitsIdle(); Thread.Sleep(4500); TryRepushLimitsIdle(); } catch { } })
                { IsBackground = true, Name = "PostActionLimits" }.Start();
        }

        // Board event callbacks.
        private void OnStatusUpdated(int lineno, string msg)
        {
            var h = ExecLineChanged;
            if (h != null) h(lineno);
        }

        // ── Per-run completion (status 0 = ok, 1005 = aborted/stopped) ──
        private void OnCompleted(int status, int lineno, int sequence, string err)
        {
            StartupLog.Write("kflop: completed status=" + status + " line=" + lineno +
                " seq=" + sequence + (string.IsNullOrEmpty(err) ? "" : " err=" + err));
            // A forced stop owes its board's completion one stale callback; whatever runs
            // when it finally arrives is a different run — consume it unclassified.
            lock (_completeGate) {
                // Each owed callback swallows exactly one later completion, whatever its status or
                // line.
                if (_owedCallbacks > 0) {
                    _owedCallbacks--;
                    StartupLog.Write("kflop: stale completion consumed (owed by a forced stop)");
                    return;
                }
            }
            // A Job that ended abnormally: re-seat the interpreter's tracked position from
            // the board and reload the active fixture, so a resume starts from where the
            // axes really are.
            if (ActiveRun == RunKind.Job && status != 0)
            {
                new Thread(delegate()
                {
                    try
                    {
                        lock (_kmLock)
                        {
                            double mx = 0, my = 0, mz = 0, mag = 0, a1 = 0, a2 = 0;
                            _gi.ReadCurInterpreterPosition(ref mx, ref my, ref mz, ref mag, ref a1, ref a2);
                            KM_Interpreter.KM_Interpreter_SetupParams sp = _gi.SetupParams;
                            // Position is re-seated only from a non-NaN read; the fixture reload
                            // still goes ahead.
                            if (!double.IsNaN(mx) && !double.IsNaN(my) && !double.IsNaN(mz)) {
                                sp.X_AxisPosition = mx;
                                sp.Y_AxisPosition = my;
                                sp.Z_AxisPosition = mz;
                            }
                            int fixture = sp.OriginIndex;
                            if (fixture >= 1) {
                                // Setting the index to -1 first makes ChangeFixtureNumber reload
                                // the same fixture instead of treating it as unchanged.
                                sp.OriginIndex = -1;
                                _gi.ChangeFixtureNumber(fixture);
                            }
                            StartupLog.Write("abort repair: interpreter position re-seated from the board + fixture reloaded from vars (Job status=" + status + ")");
                        }
                    }
                    catch { }
                }) { IsBackground = true }.Start();
            }

            // A Preview scan can report a clean end before the file's last line: resume
            // it from the line it stopped on (at most 200 times per run).
            if (ActiveRun == RunKind.Preview && status == 0 && string.IsNullOrEmpty(err)
                && _runTotalLines > 0 && lineno > 0 && lineno < _runTotalLines
                && lineno > _lastStopLine && _resumeCount < 200)
            {
                _lastStopLine = lineno;
                _resumeCount++;
                int resumeFrom = lineno;
                int seqAtStop = _runSeq;
                new Thread(delegate() {
                    try {
                        int e;
                        lock (_completeGate) {
                            if (ActiveRun != RunKind.Preview || _runSeq != seqAtStop) {
                                StartupLog.Write("kflop: preview resume dropped (run no longer active)");
                                return;
                            }
                        }
                        StartupLog.Write("kflop: preview resume from line " + resumeFrom);
                        // The line base is one less than the resume line, never below 0, so
                        // reported line numbers stay file-relative.
                        _seqLineBase = Math.Max(0, resumeFrom - 1);
                        _physLine = -1;
                        lock (_kmLock) { _cm.IsSimulation = true; e = _gi.Interpret(_runFile, resumeFrom, _runEndLine, 0); }
                        if (e == 0) return; // the resumed scan owns completion now
                        // If the resumed scan could not start, the preview is completed as clean,
                        // using the sequence captured at the stop.
                        CompleteRun(RunKind.Preview, 0, "", seqAtStop);
                    } catch { CompleteRun(RunKind.Preview, 0, "", seqAtStop); }
                }) { IsBackground = true, Name = "PreviewResume" }.Start();
                return;  // wait for the resumed scan's own completion callback
            }
            RunKind kindNow = ActiveRun;
            int seqNow = _runSeq;
            int lineNow = lineno;
            new Thread(delegate() { CompleteRun(kindNow, status, err, seqNow, lineNow); }) { IsBackground = true, Name = "RunComplete" }.Start();
        }

        // One-shot completion classification for every RunKind. The first caller
        // classifies; later or stale callbacks are dropped. Returns whether THIS call
        // classified the run.
        private bool CompleteRun(RunKind kind, int status, string err, int seq, int lineno = -1)
        {
            lock (_completeGate) {
                // A stale callback (from a run already classified or superseded) is
                // dropped — seq mismatch or an empty ActiveRun both mean "not this run".
                if (seq != _runSeq || ActiveRun == RunKind.None) {
                    StartupLog.Write("kflop: completion dropped (" + kind + " status=" + status
                        + (seq != _runSeq ? ", stale seq " + seq + " vs " + _runSeq : ", run already completed") + ")");
                    return false;
                }
                // The run is cleared inside the gate, so only one caller can get past this point.
                ActiveRun = RunKind.None;
            }
            LastCompletionLine = lineno;
            try {
                if (kind == RunKind.Preview) { lock (_kmLock) { _cm.IsSimulation = false; } }
            } catch { }
            // A WCS word in the previewed file may have switched the active fixture:
            // restore the one that was active when the preview started.
            if (kind == RunKind.Preview && _previewSavedFixture >= 1)
            {
                int restore = _previewSavedFixture;
                _previewSavedFixture = 0;
                try {
                    bool changed = false;
                    lock (_kmLock)
                    {
                        int cur = _gi.SetupParams.OriginIndex;
                        if (cur != restore)
                        {
                            // Index -1 makes the fixture change take effect even if it matches
                            // what is cached.
                            _gi.SetupParams.OriginIndex = -1;
                            _gi.ChangeFixtureNumber(restore);
                            try { _gi.SaveVars(); } catch { }
                            changed = true;
                        }
                    }
                    if (changed) {
                        // Key 5220 is written with the restored fixture number so the saved state
                        // matches the board.
                        PersistParams(new Dictionary<int, double> { { 5220, restore } });
                        // Fixtures 1 to 6 are named G54 to G59, and higher ones G59.1 and up; for
                        // example 7 gives G59.1.
                        StartupLog.Write("preview: fixture restored to " + (restore <= 6 ? "G" + (53 + restore) : "G59." + (restore - 6))
                            + " (a WCS word in the previewed file had changed the active work system)");
                    }
                } catch (Exception fe) { StartupLog.Write("preview: fixture restore failed — " + fe.Message); }
            }
            else _previewSavedFixture = 0; // stale bookkeeping on non-preview completions
            try { PushSoftLimits(); } catch { }
            // When a run-from-line plan is waiting, the preview's result goes to the plan, and the
            // usual collection and event are skipped.
            if (_planPending && kind == RunKind.Preview) { _planPending = false; FinishRunFromLinePlan(status, err ?? ""); return true; }
            if (_runCollect)
            {
                if (kind == RunKind.Preview || kind == RunKind.Job)
                    FinishCollecting();
            }

            // A 1005 on a Job or MDI run with no app-initiated stop pending is an abort
            // by the controller, never a completion.
            if (status == 1005 && (kind == RunKind.Job || kind == RunKind.Mdi)) {
                // A zero halt-request tick means no stop came from the app; only an empty or plain
                // "GCode Aborted" message is replaced.
                if (_haltRequestTick == 0 && (string.IsNullOrEmpty(err) || err.Trim() == "GCode Aborted")) {
                    string ring = ErrRingText();
                    err = "Aborted by the controller — no STOP was pressed. " + (ring.Length > 0 ? "Board said: " + ring : "No reason was reported — forensics are in startup.log.");
                    StartupLog.Write("run: UNEXPECTED 1005 abort — " + (ring.Length > 0 ? "board errors: " + ring : "no board error text"));
                    DumpAbortForensics(); // threadsActive + per-axis Dest at the teardown point
                }
            }

            var h = RunCompleted;
            if (h != null) h(kind, status, err ?? "");
            return true;
        }

        // Abort forensics (app log only): the threads-active word plus destination and
        // soft limits of the first three axes.
        private void DumpAbortForensics()
        {
            try
            {
                var sb = new System.Text.StringBuilder("abort forensics:");
                int tMask = ReadThreadActiveMask();
                // The mask is shown as binary, padded to 8 digits, one per thread; a negative read
                // is shown as "?".
                sb.Append(" threadsActive=").Append(tMask >= 0 ? Convert.ToString(tMask, 2).PadLeft(8, '0') : "?");
                for (int ai = 0; ai < 3; ai++)
                {
                    int ch = Cfg.AxisChannel[ai];
                    if (ch < 0) continue;
                    string d = ConsoleQuery("Dest" + ch), lo = ConsoleQuery("SoftLimitNeg" + ch), hi = ConsoleQuery("SoftLimitPos" + ch);
                    sb.Append("  ch").Append(ch).Append(" dest=").Append((d ?? "?").Trim())
                      .Append(" lim=").Append((lo ?? "?").Trim()).Append("..").Append((hi ?? "?").Trim());
                }
                StartupLog.Write(sb.ToString());
            }
            catch (Exception e) { StartupLog.Write("abort forensics failed: " + e.Message); }
        }

        public bool ProbeConfigured
        {
            get { return Cfg.ProbeBit >= 0; }
        }

        // Raised while a probe sequence (or a resume spin-up) owns the machine;
        // raising it clears any pending probe abort.
        public bool ProbeSequenceActive
        {
            get { return _probeSeqActive; }
            set
            {
                _probeSeqActive = value;
                // Raising the flag starts a new sequence with no stale abort left over.
                if (value) _probeSeqAbort = false;
            }
        }

        // Move one axis with the board's own velocity move and wait for it to
        // stop, aborting on demand.
        public string MachineMoveAndWait(int axis, double machineTargetMm, double velMmSec, Func<bool> abort)
        {
            if (!Ready || _km == null) return "Not connected to the board.";
            if (axis < 0 || axis >= 6 || Cfg.AxisChannel[axis] < 0) return "Axis not installed.";
            string gate = ThreadGate();
            if (gate != null) return gate;
            QuietWakeForMotion("positioning move");
            int ch = Cfg.AxisChannel[axis];
            // Counts per mm is counts per inch over 25.4; 10160 counts/inch gives 400 counts/mm.
            double countsPerMm = Cfg.CountsPerInch[axis] / HelmSettings.MmPerInch;
            double target = machineTargetMm * countsPerMm;
            // Velocity is in counts per second, with a floor of 1 so the board never gets a zero
            // speed.
            double vel = Math.Max(1.0, velMmSec * countsPerMm);
            // Refuse a disabled axis before anything moves.
            int enabled = -1;
            try {
                lock (_kmLock) { if (_km.WaitToken(100) == 0) { try { enabled = _km.GetStatus(false).GetAxisEnabled(ch); } finally { try { _km.ReleaseToken(); } catch { } } } }
            } catch { }
            // Only a confirmed 0 refuses; if the status could not be read (-1), the move goes
            // ahead.
            if (enabled == 0) return HelmSettings.AxisNames[axis] + " axis is not enabled — run INIT first.";
            // 'MoveAtVel<ch>=<target> <vel>'
            if (!CmdOk("MoveAtVel" + ch + "=" +
                       target.ToString("F1", CultureInfo.InvariantCulture) + " " +
                       vel.ToString("F1", CultureInfo.InvariantCulture)))
                return "The move command did not reach the board.";

            // The time limit is what 1000 mm of travel takes at the speed, plus 10 s: at 4 mm/s
            // that is 250000 + 10000 ms; speeds under 0.5 mm/s count as 0.5, capping the wait at
            // 2000000 + 10000 ms.
            int limitMs = (int)(1000.0 / Math.Max(0.5, velMmSec) * 1000.0) + 10000;
            int waited = 0;
            while (waited < limitMs)
            {
                Thread.Sleep(100);
                waited += 100;
                if (_probeSeqAbort || (abort != null && abort()))
                {
                    // Jog to 0 stops the velocity move on this channel.
                    CmdOk("Jog" + ch + "=0");
                    return "Move aborted.";
                }
                string done = WriteRead("CheckDone" + ch);
                if (done != null)
                {
                    done = done.Trim();
                    if (done == "1") return "";
                    // "-1" from CheckDone is reported as the axis disabled mid-move.
                    if (done == "-1") { CmdOk("Jog" + ch + "=0"); return HelmSettings.AxisNames[axis] + " axis disabled (servo fault) during the move."; }
                }
            }
            CmdOk("Jog" + ch + "=0");
            return "The move timed out.";
        }

        // Z touch-off: a board-side C program drives Z down until the probe trips,
        // latches the contact position and retracts. Returns "" on success, else the
        // reason; the contact is reported in machine and work millimetres.
        public string ProbeZDownAndWait(double maxDistMm, double feedMmMin, out double contactMachineZmm, out double contactWorkZmm, Func<bool> abort)
        {
            contactMachineZmm = 0.0;
            contactWorkZmm = 0.0;
            if (!Ready || _km == null) return "Not connected to the board.";
            if (!ProbeConfigured) return "No probe input configured (SETUP → PROBE · LIMITS).";
            if (Cfg.AxisChannel[2] < 0) return "No Z axis channel configured.";
            if (_probeActive) return "The switch-probe diagnostic owns the probe thread — close it first.";
            if (_homingActive) return "Homing is running.";
            string gate = ThreadGate();
            if (gate != null) return gate;
            QuietWakeForMotion("probe");
            int ch = Cfg.AxisChannel[2];
            double countsPerMm = Cfg.CountsPerInch[2] / HelmSettings.MmPerInch;
            // Feed is converted from mm/min to mm/s, with a floor of 0.05 mm/s (3 mm/min).
            double velMmSec = Math.Max(0.05, feedMmMin / 60.0);

            // Refuse when the probe is already tripped before any motion.
            string pre = WriteRead("ReadBit" + Cfg.ProbeBit);
            int level;
            if (pre != null && int.TryParse(pre.Trim(), out level))
            {
                // Polarity follows the setting: when active-low, a 0 means tripped. A read that
                // cannot be parsed skips this check.
                if (Cfg.ProbeActiveLow ? level == 0 : level != 0)
                    return "The probe is ALREADY TRIGGERED before any motion — plate touching the tool or a shorted/mis-wired probe input. Nothing moved.";
            }

            string path = Path.Combine(Cfg.DataDir, "HelmZProbe.c");
            try { File.WriteAllText(path, BuildZProbeSource(ch, countsPerMm, maxDistMm, velMmSec)); }
            catch (Exception ex) { return "Could not write the probe program: " + Describe(ex); }
            string compileErr = PreCompileCProgram(path);
            if (compileErr != null) return "Probe program compile failed: " + compileErr;

            try
            {
                lock (_kmLock)
                {
                    // Both result slots are cleared before start, so a value left by an earlier
                    // probe cannot be read as this run's result.
                    _km.WriteLine("SetPersistDec" + PvProbeResult + " 0");
                    _km.WriteLine("SetPersistDec" + PvProbeLatch + " 0");
                    // The home thread is cleared first because the probe program runs in that same
                    // thread.
                    _km.KillProgramThreads(new int[] { Cfg.HomeThread });
                    _km.ExecuteProgram(Cfg.HomeThread, path, true);
                }
            }
            catch (Exception ex) { return "Could not start the probe move: " + Describe(ex); }

            // Time limit is the full probe travel at the probe feed plus 20 s of margin: 10 mm at
            // 0.5 mm/s gives 20000 + 20000 = 40000 ms.
            int limitMs = (int)(maxDistMm / velMmSec * 1000.0) + 20000;
            int waited = 0;
            int lostReads = 0;
            bool finished = false;
            // Short delay so the thread can show as active before the first poll, which would
            // otherwise read it as finished at once.
            Thread.Sleep(200);
            do
            {
                if (_probeSeqAbort || (abort != null && abort()))
                {
                    try { lock (_kmLock) { _km.KillProgramThreads(new int[] { Cfg.HomeThread }); } } catch { }
                    CmdOk("Jog" + ch + "=0");
                    return "Probe aborted.";
                }
                int mask = ReadThreadActiveMask();
                if (mask < 0)
                {
                    // Fifteen failed reads in a row, about 1.5 s at the 100 ms poll, count as a
                    // lost connection; any good read resets the count.
                    if (++lostReads >= 15) return "Lost the board connection while probing.";
                }
                else
                {
                    lostReads = 0;
                    // The probe program has finished once its thread's bit drops out of the
                    // threads-active mask; the result is read only after that.
                    if ((mask & (1 << Cfg.HomeThread)) == 0) { finished = true; break; }
                }
                Thread.Sleep(100);
                waited += 100;
            } while (waited <= limitMs);

            if (!finished)
            {
                try { lock (_kmLock) { _km.KillProgramThreads(new int[] { Cfg.HomeThread }); } } catch { }
                CmdOk("Jog" + ch + "=0");
                return "The probe move timed out — Z was stopped.";
            }

            int result = ReadPersistInt(PvProbeResult);
            StartupLog.Write("probe move: result=" + result + " latch=" + ReadPersistInt(PvProbeLatch));
            switch (result)
            {
                case 10:
                    int latch = ReadPersistInt(PvProbeLatch);
                    // The latch is in counts; dividing by counts per mm gives machine mm, for
                    // example 2000 counts at 400 counts/mm is 5.0 mm.
                    contactMachineZmm = latch / countsPerMm;
                    try
                    {
                        lock (_kmLock)
                        {
                            KM_Interpreter.KM_Interpreter_SetupParams sp = _gi.SetupParams;
                            double mmPerUnit = sp.LengthUnits == CANON_UNITS.CANON_UNITS_MM ? 1.0 : HelmSettings.MmPerInch;
                            // The offsets are in interpreter units, so they are scaled to mm
                            // before being subtracted; in inch mode a 0.1 total offset removes
                            // 2.54 mm.
                            contactWorkZmm = contactMachineZmm - (sp.Z_OriginOffset + sp.Z_AxisOffset + sp.ToolLengthOffset) * mmPerUnit;
                        }
                    }
                    catch { contactWorkZmm = contactMachineZmm; }
                    return "";
                case 1:
                    return "Probe contact was made but the retract did not finish (servo fault?). Check Z before continuing.";
                case 2:
                    return "The probe was ALREADY TRIGGERED before any motion — plate touching the tool or a shorted probe input. Nothing moved.";
                case 3:
                    return "The Z axis servo faulted (disabled) during the probe. INIT and retry.";
                case 4:
                    return "No contact within " + maxDistMm.ToString("0.#", CultureInfo.InvariantCulture) + " mm — Z stopped and the touch-off was abandoned. Check the plate position and wiring.";
                case 5:
                    return "The probe move timed out on the board — Z was stopped.";
                default:
                    return "The probe program ended unexpectedly (code " + result + "). Nothing was written.";
            }
        }

        // Writes the probe program with the configured settings and compiles it.
        // Returns "" when it compiles, else the error.
        public string GenerateAndCheckProbeProgram()
        {
            if (!ProbeConfigured) return "No probe input configured.";
            if (Cfg.AxisChannel[2] < 0) return "No Z axis channel configured.";
            try
            {
                string path = Path.Combine(Cfg.DataDir, "HelmZProbe.c");
                File.WriteAllText(path, BuildZProbeSource(Cfg.AxisChannel[2], Cfg.CountsPerInch[2] / HelmSettings.MmPerInch,
                    Cfg.ProbeMaxDistMm, Math.Max(0.05, Cfg.ProbeFeedMmMin / 60.0)));
                return PreCompileCProgram(path) ?? "";
            }
            catch (Exception ex) { return Describe(ex); }
        }
    }
}
