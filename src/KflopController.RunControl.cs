using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using KMotion_dotNet;

namespace TorveFen
{
    /// <summary>
    /// KFLOP / KMotion implementation of the motion-controller contract.
    /// </summary>
    public partial class KflopController : IMotionController, IDisposable
    {
        // ---------- home-switch probe diagnostic (manual, read-only) ----------
        // Generated to match whatever wiring is configured in Setup, so it never needs editing.
        // It only reads the home inputs and never moves anything.
        private string BuildProbeSource(List<int> axes)
        {
            int n = axes.Count;
            int[] bits = new int[n];
            for (int i = 0; i < n; i++) bits[i] = Cfg.HomeBit[axes[i]];

            var sb = new StringBuilder();
            sb.AppendLine("#include \"KMotionDef.h\"");
            sb.AppendLine("// TorveFen home-switch probe (auto-generated from Setup - do not edit).");
            sb.AppendLine("// DIAGNOSTIC ONLY: reads the home inputs and reports them in persist vars.");
            sb.AppendLine("// It NEVER jogs, moves or enables anything - the operator hand-jogs.");
            sb.AppendLine("#define N " + n.ToString());
            sb.AppendLine(ArrI("Bit", bits));
            sb.AppendLine("#define P_LIVE   persist.UserData[" + ProbeLive.ToString() + "]");
            sb.AppendLine("#define P_PRE    persist.UserData[" + ProbePre.ToString() + "]");
            sb.AppendLine("#define P_POST   persist.UserData[" + ProbePost.ToString() + "]");
            sb.AppendLine("#define P_SETTLE persist.UserData[" + ProbeSettle.ToString() + "]");
            sb.AppendLine("#define P_HB     persist.UserData[" + ProbeHb.ToString() + "]");
            sb.AppendLine("#define P_SETTLED persist.UserData[" + ProbeSettled.ToString() + "]");
            sb.AppendLine("#define P_FLICK  " + ProbeFlick.ToString());
            sb.AppendLine();
            sb.AppendLine("int ProbeMask(){ int m=0,i; for(i=0;i<N;i++) if(ReadBit(Bit[i])) m|=(1<<i); return m; }");
            sb.AppendLine();
            sb.AppendLine("main()");
            sb.AppendLine("{");
            sb.AppendLine("    int i, m, prev, stable, slices;");
            sb.AppendLine("    P_SETTLE = -1;");
            sb.AppendLine("    P_PRE = ProbeMask();          // deliberately BEFORE any WaitNextTimeSlice");
            sb.AppendLine("    WaitNextTimeSlice();");
            sb.AppendLine("    P_POST = ProbeMask();         // after exactly ONE slice = what Seek() trusts today");
            sb.AppendLine("    // How many slices until the reading stops changing. If PRE/POST differ from");
            sb.AppendLine("    // the settled value, the first reads after a load are stale.");
            sb.AppendLine("    prev = P_POST; stable = 0; slices = 0;");
            sb.AppendLine("    while(slices < 2000){");
            sb.AppendLine("        WaitNextTimeSlice();");
            sb.AppendLine("        slices++;");
            sb.AppendLine("        m = ProbeMask();");
            sb.AppendLine("        if(m == prev){ stable++; if(stable >= 50){ P_SETTLE = slices - stable; break; } }");
            sb.AppendLine("        else { prev = m; stable = 0; }");
            sb.AppendLine("    }");
            sb.AppendLine("    P_SETTLED = prev;             // the value the reading settled ON (compare with PRE/POST)");
            sb.AppendLine("    for(i=0;i<N;i++) persist.UserData[P_FLICK+i] = 0;");
            sb.AppendLine("    prev = ProbeMask(); P_LIVE = prev; P_HB = 0;");
            sb.AppendLine("    for(;;){                      // live readout + board-side edge counters");
            sb.AppendLine("        WaitNextTimeSlice();      // fresh Kanalog input read - do NOT remove");
            sb.AppendLine("        m = ProbeMask();");
            sb.AppendLine("        for(i=0;i<N;i++) if(((m ^ prev) >> i) & 1) persist.UserData[P_FLICK+i]++;");
            sb.AppendLine("        prev = m; P_LIVE = m; P_HB++;");
            sb.AppendLine("    }");
            sb.AppendLine("}");
            return sb.ToString();
        }

        public bool Run(string file, int startLine, RunKind kind, int endLine = -1,
                        Func<double[], string> finalGate = null)
        {
            // restart=0 (fresh run), collect tracks kind
            return RunCore(file, startLine, endLine, kind, kind != RunKind.Mdi, 0, finalGate);
        }

        // null on any failure — the caller then treats the work frame as unverified.
        private double[] ReadRunOriginMmLocked()
        {
            try
            {
                var sp = _gi.SetupParams;
                double f = (sp.LengthUnits == CANON_UNITS.CANON_UNITS_MM) ? 1.0 : HelmSettings.MmPerInch;
                int idx = sp.OriginIndex;
                if (idx < 1) { try { idx = (int)sp.GetParameter(5220); } catch { } }
                if (idx < 1 || idx > 9) idx = 1;
                double lenCorr = 0;
                try { lenCorr = sp.ToolLengthOffset; } catch { }
                var o = new double[3];
                for (int a = 0; a < 3; a++)
                {
                    double fix = sp.GetParameter(5221 + (idx - 1) * 20 + a);
                    double g92 = sp.GetParameter(5211 + a);
                    o[a] = (fix + g92 + (a == 2 ? lenCorr : 0)) * f;
                }
                return o;
            }
            catch { return null; }
        }

        // The run body, shared by Run (fresh) and the restart paths (restart=1).
        private bool RunCore(string file, int startLine, int endLine, RunKind kind, bool collect, int restart,
                             Func<double[], string> finalGate = null)
        {
            if (IsExecuting) return false;
            if (!Ready) { LastError = "Controller not initialized yet."; return false; }
            for (int ax = 0; ax < 6; ax++)   // refuse up front, before a single move
                if (Cfg.HomeSlaveCh[ax] >= 0 && (_pairSplitMask & (1 << ax)) != 0)
                {
                    LastError = HelmSettings.AxisNames[ax] + " gantry pair is split (one motor enabled "
                              + "without the other) — refusing to start. INIT re-enables the pair together.";
                    return false;
                }
            // Operator-initiated motion wakes the drives quietly; the refusals above wake nothing.
            if (kind != RunKind.Preview)
            {
                QuietWakeForMotion(kind == RunKind.Mdi ? "MDI" : "program start");
            }
            _stepChain.InvalidateAll();
            ClearZFloorCross();
            // A forced stop still owes its run-end callbacks: refuse a new start while it settles.
            lock (_completeGate)
            {
                if (_owedCallbacks > 0)
                {
                    if (Environment.TickCount - _forcedAtTick < 10000)
                    {
                        LastError = "The controller is still settling after the forced stop — wait a few seconds and try again.";
                        return false;
                    }
                    _owedCallbacks = 0;
                }
            }
            if (kind != RunKind.Preview && _axisDefsPending)
                { LastError = "Axis map not on the board yet — connect the machine first."; return false; }
            _runFile = file;
            _resumeCount = 0;
            _lastStopLine = -1;
            _runEndLine = endLine;
            _runCollect = collect;
            _runTotalLines = 0;
            _seqLineBase = Math.Max(0, startLine - 1);

            _physLine = -1;
            // A preview knows its end: the requested end line, else the length of the file.
            if (kind == RunKind.Preview)
            {
                if (endLine >= 0) _runTotalLines = endLine + 1;
                else
                {
                    try { _runTotalLines = System.IO.File.ReadAllLines(file).Length; } catch { }
                    if (_runTotalLines <= 0) _runTotalLines = int.MaxValue;
                }
            }

            // A simulation moves no metal, so the soft limits are lifted for it.
            if (kind == RunKind.Preview && !_axisDefsPending) LiftSoftLimits();

            try
            {
                LastError = "";
                lock (_kmLock)
                {
                    if (finalGate != null && kind == RunKind.Job)
                    {
                        string fgRefusal = null;
                        try { fgRefusal = finalGate(ReadRunOriginMmLocked()); }
                        catch (Exception fgEx) { StartupLog.Write("gate: final-gate check failed (" + fgEx.Message + ") — allowing (outer gate already ran)"); }
                        if (fgRefusal != null)
                        {
                            StartupLog.Write("gate: FINAL REFUSAL at Interpret — " + fgRefusal.Replace('\n', ' '));
                            LastError = fgRefusal;
                            return false;
                        }
                    }
                    _gi.Abort();
                    _cm.ClearAbort();
                    _cm.ClearHalt();
                    // A restart clears every resume slot first; a job whose head sits below safe Z
                    // then gets a Z-only retract armed before the program.
                    if (restart != 0)
                    {
                        _gi.CanResume = false;
                        _gi.ResumeMoveToSafeZ = false;
                        _gi.ResumeTraverseXY = false;
                        _gi.ResumeDoSafeFeedZ = false;
                        _gi.ResumeSafeStartSpindle = false;
                        _gi.ResumeRestoreFeedRate = false;
                        if (kind == RunKind.Job)
                        {
                            try
                            {
                                var sp0 = _gi.SetupParams;
                                double f0 = (sp0.LengthUnits == CANON_UNITS.CANON_UNITS_MM) ? 1.0 : HelmSettings.MmPerInch;
                                double px = 0, py = 0, pz = 0, ra = 0, pb = 0, pc = 0;
                                _gi.ReadCurInterpreterPosition(ref px, ref py, ref pz, ref ra, ref pb, ref pc);
                                double zOnMachMm = sp0.Z_OriginOffset + sp0.Z_AxisOffset + sp0.ToolLengthOffset;
                                double safeZRun = Cfg.SafeZMachineMm / f0 - zOnMachMm;
                                if (!double.IsNaN(pz) && pz < safeZRun - 0.5 / f0)
                                {
                                    _gi.ResumeSafeRelAbs = 1;
                                    _gi.ResumeSafeZ = safeZRun;
                                    _gi.ResumeMoveToSafeZ = true;
                                    _gi.CanResume = true;
                                    StartupLog.Write(string.Format(CultureInfo.InvariantCulture, "start: head below safe (work Z {0:F2} < {1:F2}) — Z-only retract to machine {2:F2} mm armed before the program", pz * f0, safeZRun * f0, Cfg.SafeZMachineMm));
                                }
                            }
                            catch { }
                        }
                    }
                    ClearErrRing();
                    _cm.IsSimulation = (kind == RunKind.Preview);   // DRY RUN: no metal moves
                    if (kind == RunKind.Preview && !_planPending)
                    {
                        // Remember the fixture that was active before the preview, for the restore.
                        int fix = 0;
                        try { fix = _gi.SetupParams.OriginIndex; if (fix < 1) fix = (int)_gi.SetupParams.GetParameter(5220); }
                        catch { fix = 0; }
                        _previewSavedFixture = (fix >= 1 && fix <= 9) ? fix : 0;
                    }
                    else _previewSavedFixture = 0;
                    if (collect)
                    {
                        bool frameSuspect = false;
                        try { frameSuspect = _gi.SetupParams.OriginIndex < 1; } catch { }
                        _collectFrameSuspect = frameSuspect;
                        StartCollecting();
                    }

                    lock (_completeGate)
                    {
                        _runSeq++;
                        _runEnabledMask  = _lastEnMask;     // axes we are counting on having held
                        _axisFaultPolls  = 0;
                        ActiveRun = kind;
                    }
                    int rc = _gi.Interpret(file, startLine, endLine, restart);
                    if (rc != 0)
                    {
                        ActiveRun = RunKind.None;
                        _cm.IsSimulation = false;
                        LastError = "Interpret failed to start (rc=" + rc + ")";
                        StartupLog.Write("kflop: " + kind.ToString() + " start FAILED — " + LastError);
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                ActiveRun = RunKind.None;
                try { lock (_kmLock) { _cm.IsSimulation = false; } } catch { }  // a Preview is simulating
                LastError = Describe(ex);
                StartupLog.Write("kflop: " + kind.ToString() + " start FAILED — " + LastError);
                return false;
            }
        }

        public void Halt()
        {
            if (_gi == null) return;   // never connected: nothing is running
            _stepChain.InvalidateAll();
            if (_homingActive)   // the cycle thread is not `ActiveRun`, so Halt's normal path stops nothing
            {
                _homingAbort = true;
                try { lock (_kmLock) _km.KillProgramThreads(new[] { Cfg.HomeThread }); }
                catch { }
                StopAllJogs();   // an MPG jog can still be running
            }
            if (_probeSeqActive) _probeSeqAbort = true;   // cuts the legs' per-slice waits
            if (ActiveRun == RunKind.Job || ActiveRun == RunKind.Mdi)
                _haltRequestTick = Environment.TickCount;
            try { lock (_kmLock) _gi.Halt(); }
            catch (Exception ex) { LastError = Describe(ex); }
            // The interpreter's Halt only halts its own frame: a running tool-change thread keeps going
            // on its own. Kill it.
            if ((_lastThreadActive & (1 << Cfg.ToolChangeThread)) != 0)
            {
                try
                {
                    lock (_kmLock) _km.KillProgramThreads(new[] { Cfg.ToolChangeThread });
                }
                catch { }
                StopAllJogs();   // a command registered on the killed thread can be left holding a pulse rate
            }
        }

        // KMotion has no separate pause, so this toggles the feed-hold latch (GetStopState/Feedhold/ResumeFeedhold).
        public bool FeedHoldToggle()
        {
            if (_km == null) return false;
            try
            {
                lock (_kmLock)
                {
                    if (_km.WriteLineReadLine("GetStopState").Trim() == "0") _km.Feedhold(); else _km.ResumeFeedhold();
                }
                return true;
            }
            catch (Exception ex) { LastError = Describe(ex); return false; }
        }

        // Pure decision: GetStopState 0 = ready; 3 and above = latched → clear it with StopImmediate2;
        // anything else → wait.
        public static StopClearStep StopClearAction(int stopState)
        {
            if (stopState == 0) return StopClearStep.Ready;
            if (stopState >= 3) return StopClearStep.ClearLatch;
            return StopClearStep.Wait;
        }

        private int ReadStopState()
        {
            string r = WriteRead("GetStopState");
            int v; return (r != null && int.TryParse(r.Trim(), out v)) ? v : -1;
        }

        public string ClearFeedHoldForRetract(int timeoutMs)
        {
            if (_km == null) return "not connected";
            int waited = 0; bool ready = false;
            for (; waited <= timeoutMs; waited += 40)
            {
                var step = StopClearAction(ReadStopState());
                if (step == StopClearStep.Ready) { ready = true; break; }
                if (step == StopClearStep.ClearLatch) CmdOk("StopImmediate2");
                System.Threading.Thread.Sleep(40);
            }
            if (!ready) { CmdOk("StopImmediate2"); System.Threading.Thread.Sleep(40); ready = (ReadStopState() == 0); }
            if (!ready) return "feed hold did not clear (buffer still owns motion)";
            try { lock (_kmLock) { _gi.Abort(); _cm.ClearAbort(); _cm.ClearHalt(); } } // cheap once 0
            catch (Exception ex) { LastError = Describe(ex); }
            return "";
        }

        public bool WindSupported { get { return true; } }

        public bool SetWindRate(double signedFraction)
        {
            if (ActiveRun != RunKind.Job) signedFraction = 0;   // idle wind stops instead of queueing motion
            return CmdOk("SetFROTemp " + signedFraction.ToString("0.####", CultureInfo.InvariantCulture));
        }

        public bool RunGCodeLine(string line)
        {
            if (IsExecuting) return false;
            try
            {
                // Clear any pending resume and adopt the head position into the interpreter's frame
                // before writing the temp file, so the line starts from where the head really is.
                try { lock (_kmLock) {
                    _gi.CanResume = false; _gi.ResumeMoveToSafeZ = false; _gi.ResumeTraverseXY = false;
                    _gi.ResumeDoSafeFeedZ = false; _gi.ResumeSafeStartSpindle = false; _gi.ResumeRestoreFeedRate = false;
                    double liveX = 0, liveY = 0, liveZ = 0, liveA = 0, liveB = 0, liveC = 0;
                    _gi.ReadCurInterpreterPosition(ref liveX, ref liveY, ref liveZ, ref liveA, ref liveB, ref liveC);
                    if (!double.IsNaN(liveX) && !double.IsNaN(liveY) && !double.IsNaN(liveZ))
                    {
                        var sp = _gi.SetupParams;
                        sp.X_AxisPosition = liveX; sp.Y_AxisPosition = liveY; sp.Z_AxisPosition = liveZ;
                    }
                } } catch { }
                string path = System.IO.Path.Combine(Cfg.DataDir, "Temp_Gcode_Helm.ngc");
                System.IO.File.WriteAllText(path, "%" + Environment.NewLine + line + Environment.NewLine + "%" + Environment.NewLine);
                return Run(path, 0, RunKind.Mdi);
            }
            catch (Exception ex) { LastError = Describe(ex); return false; }
        }

        /// <summary>
        /// Raised when a run-from-line plan is ready (plan, null) or has failed (null, message).
        /// </summary>
        public event Action<RunFromLinePlan, string> RunFromLinePlanReady;

        /// <summary>
        /// PlanThenRun step 1: a simulated dry run up to the line before the picked one. The plan is
        /// published from the run callbacks once the buffer has emptied.
        /// </summary>
        public bool BeginRunFromLinePlan(string file, int line, double safeZMachineMm = double.NaN)
        {
            if (IsExecuting) { LastError = "A program or routine is already running."; return false; }
            if (!Ready) { LastError = "Controller not initialized yet."; return false; }
            if (_axisDefsPending) { LastError = "Axis map not on the board yet — connect the machine first."; return false; }
            if (line < 1) { LastError = "Pick a line after the first one."; return false; }
            _planSafeZMachineMm = safeZMachineMm;   // NaN = configured SafeZMachineMm
            try
            {
                lock (_kmLock)
                {
                    // Capture the tool state so a cancelled plan can restore it.
                    var sp = _gi.SetupParams;
                    _preplanToolIdx = sp.CurrentToolSlot;
                    _preplanSelIdx = sp.SelectedToolSlot;
                    _preplanToolLen = sp.ToolLengthOffset;
                    _preplanToolX = sp.ToolXOffset;
                    _preplanToolY = sp.ToolYOffset;
                }
            }
            catch { _preplanSelIdx = _preplanToolIdx = 0; _preplanToolLen = _preplanToolX = _preplanToolY = 0; }

            _planFile = file;
            _planLine = line;
            _planPending = true;
            if (!RunCore(file, 0, line - 1, RunKind.Preview, false, 1))
            {
                _planPending = false;
                return false;
            }
            StartupLog.Write("run-from-line: dry-run 0.." + (line - 1) + " started");
            return true;
        }

        /// <summary>Step 2, called from the run callbacks once the buffer has emptied.</summary>
        private void FinishRunFromLinePlan(int status, string err)
        {
            var handler = RunFromLinePlanReady;
            if (status != 0 && status != 1005 && err.Length > 0)
            {
                StartupLog.Write("run-from-line: dry-run failed: " + err);
                if (handler != null) handler(null, "The program fails before that line: " + err);
                return;
            }
            try
            {
                var plan = new RunFromLinePlan { File = _planFile, StartLine = _planLine };
                lock (_kmLock)
                {
                    var sp = _gi.SetupParams;
                    double upMm = sp.LengthUnits == CANON_UNITS.CANON_UNITS_MM ? 1.0 : HelmSettings.MmPerInch;
                    plan.StartXmm = sp.X_AxisPosition * upMm;
                    plan.StartYmm = sp.Y_AxisPosition * upMm;
                    plan.StartZmm = sp.Z_AxisPosition * upMm;
                    plan.ToolSlot = ToolSlotFromIndex(sp, sp.CurrentToolSlot, sp.SelectedToolSlot);
                    plan.SelectedToolSlot = ToolSlotFromIndex(sp, sp.SelectedToolSlot, sp.CurrentToolSlot);
                    plan.ToolLenOffsetMm = sp.ToolLengthOffset * upMm;
                    plan.FixtureIndex = sp.OriginIndex;            // the prefix's own G5x
                    plan.AbsMode = sp.DistanceMode == DISTANCE_MODE.MODE_ABSOLUTE;
                    plan.MetricMode = upMm == 1.0;
                    plan.FeedMmMin = sp.FeedRate * upMm;
                    plan.SpindleRpm = sp.SpindleSpeed;
                    plan.SpindleDir = sp.SpindleDirection == CANON_DIRECTION.CANON_CLOCKWISE ? 1
                                    : (sp.SpindleDirection == CANON_DIRECTION.CANON_COUNTERCLOCKWISE) ? -1 : 0;
                }
                plan.SafeZMachineMm = double.IsNaN(_planSafeZMachineMm) ? Cfg.SafeZMachineMm : _planSafeZMachineMm;
                plan.PlungeFeedMmMin = Cfg.ReapproachPlungeFeedMmMin;
                try
                {
                    var pl = System.IO.File.ReadAllLines(_planFile);
                    if (_planLine >= 0 && _planLine < pl.Length) plan.LineText = pl[_planLine].Trim();
                    // No T word before the line: the plan carries no tool.
                    bool prefixHasT = false;
                    for (int i = 0; i < _planLine && i < pl.Length && !prefixHasT; i++)
                    {
                        string s = pl[i];
                        int par = s.IndexOf('(');
                        if (par >= 0) s = s.Substring(0, par);
                        s = s.ToUpperInvariant();
                        for (int c = 0; c + 1 < s.Length; c++)
                            if (s[c] == 'T' && char.IsDigit(s[c + 1]) && (c == 0 || !char.IsLetterOrDigit(s[c - 1])))
                            { prefixHasT = true; break; }
                    }
                    if (!prefixHasT) { plan.ToolSlot = -1; plan.SelectedToolSlot = -1; }
                    // Axes no word of the prefix set start from the live interpreter position.
                    PrefixAxesSet(pl, _planLine, out bool statedX, out bool statedY, out bool statedZ);
                    if (!(statedX && statedY && statedZ))
                    {
                        double liveX = 0, liveY = 0, liveZ = 0, liveA = 0, liveB = 0, liveC = 0;
                        lock (_kmLock) _gi.ReadCurInterpreterPosition(ref liveX, ref liveY, ref liveZ,
                                                                      ref liveA, ref liveB, ref liveC);
                        if (!double.IsNaN(liveX) && !double.IsNaN(liveY) && !double.IsNaN(liveZ))
                        {
                            double fU = plan.MetricMode ? 1.0 : HelmSettings.MmPerInch;
                            PlanStartHonest(statedX, statedY, statedZ,
                                            plan.StartXmm, plan.StartYmm, plan.StartZmm,
                                            liveX * fU, liveY * fU, liveZ * fU,
                                            out double cx, out double cy, out double cz);
                            if (cx != plan.StartXmm || cy != plan.StartYmm || cz != plan.StartZmm)
                            {
                                StartupLog.Write(string.Format(CultureInfo.InvariantCulture,
                                    "run-from-line: axes never set by line {0} inherit the head — " +
                                    "start now ({1:F2},{2:F2},{3:F2})mm, simulated was ({4:F2},{5:F2},{6:F2})",
                                    _planLine, cx, cy, cz,
                                    plan.StartXmm, plan.StartYmm, plan.StartZmm));
                                plan.StartXmm = cx; plan.StartYmm = cy; plan.StartZmm = cz;
                            }
                        }
                    }
                }
                catch { }
                if (plan.SpindleDir == 0)        // prefix G-code, not the Spindle Control panel
                    plan.Warnings.Add("The program has not started the spindle before this line — it stays OFF.");
                if (plan.FeedMmMin <= 0.01)
                    plan.Warnings.Add("No feed rate is active before this line — a feed move will fault until an F word.");

                StartupLog.Write(string.Format(CultureInfo.InvariantCulture,
                    "run-from-line: plan line={0} start=({1:F2},{2:F2},{3:F2})mm T{4} fix={5} G9{6} {7} F{8:F0} S{9:F0} dir={10}",
                    plan.StartLine, plan.StartXmm, plan.StartYmm, plan.StartZmm, plan.ToolSlot, plan.FixtureIndex,
                    plan.AbsMode ? 0 : 1, plan.MetricMode ? "G21" : "G20", plan.FeedMmMin, plan.SpindleRpm, plan.SpindleDir));
                if (handler != null) handler(plan, null);
            }
            catch (Exception ex) { if (handler != null) handler(null, Describe(ex)); }
        }

        /// <summary>
        /// Drop an unconsumed plan: re-initialize the interpreter and restore the tool state captured
        /// before the dry run.
        /// </summary>
        public void CancelRunFromLinePlan()
        {
            if (_gi == null || IsExecuting) return;
            try
            {
                lock (_kmLock)
                {
                    _gi.InitializeInterpreter();
                    var sp = _gi.SetupParams;
                    // InitializeInterpreter resets the tool state; put back what was captured.
                    sp.CurrentToolSlot = _preplanToolIdx;
                    sp.SelectedToolSlot = _preplanSelIdx;
                    sp.ToolLengthOffset = _preplanToolLen;
                    sp.ToolXOffset = _preplanToolX;
                    sp.ToolYOffset = _preplanToolY;
                }
                StartupLog.Write("run-from-line: plan cancelled — interpreter re-initialized, tool state restored");
            }
            catch (Exception ex) { LastError = Describe(ex); }
        }

        /// <summary>
        /// Which of X/Y/Z the program prefix sets BEFORE <paramref name="endLine"/>: a word-start axis
        /// letter followed by a number, uppercased, comments stripped.
        /// </summary>
        public static void PrefixAxesSet(string[] lines, int endLine,
                                         out bool x, out bool y, out bool z)
        {
            x = y = z = false;
            if (lines == null) return;
            for (int l = 0; l < endLine && l < lines.Length && !(x && y && z); l++)
            {
                string s = lines[l];
                if (s == null) continue;
                int par = s.IndexOf('(');
                if (par >= 0) s = s.Substring(0, par);
                s = s.ToUpperInvariant();
                for (int c = 0; c + 1 < s.Length; c++)
                {
                    char w = s[c];
                    if (w != 'X' && w != 'Y' && w != 'Z') continue;
                    if (c > 0 && char.IsLetterOrDigit(s[c - 1])) continue;   // letter is part of another word
                    char nx = s[c + 1];
                    if (!(char.IsDigit(nx) || nx == '-' || nx == '+' || nx == '.')) continue;
                    if (w == 'X') x = true; else if (w == 'Y') y = true; else z = true;
                }
            }
        }

        /// <summary>An axis the prefix set keeps its simulated start; any other takes the live position.</summary>
        public static void PlanStartHonest(bool xSet, bool ySet, bool zSet,
            double simX, double simY, double simZ, double liveX, double liveY, double liveZ,
            out double x, out double y, out double z)
        {
            x = xSet ? simX : liveX;
            y = ySet ? simY : liveY;
            z = zSet ? simZ : liveZ;
        }

        /// <summary>
        /// Which resume legs a restart needs: lift Z to safe when below it, traverse X/Y when off the
        /// start, and feed Z when the Z reached after the lift differs from the start Z.
        /// </summary>
        public static void ResumeLegsNeeded(double curX, double curY, double curZ,
            double safeZ, double startX, double startY, double startZ, double eps,
            out bool liftZ, out bool traverseXY, out bool feedZ)
        {
            liftZ = curZ < safeZ - eps;
            traverseXY = Math.Abs(curX - startX) > eps || Math.Abs(curY - startY) > eps;
            double effZ = liftZ ? safeZ : curZ;
            feedZ = Math.Abs(effZ - startZ) > eps;
        }
    }
}
