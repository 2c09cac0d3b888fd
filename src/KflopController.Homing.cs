using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.Threading;
using KMotion_dotNet;

namespace TorveFen
{
    public partial class KflopController : IMotionController
    {
        // ---------- dynamic thread planning (hard stop at 7 total) ----------

        // Reconciles the 1-based KFLOP thread assignments against the
        // threads the host knows are occupied — everything the machine's
        // M-codes launch, plus any free threads excluded in TorveFen.ini.
        // If nothing is left, the board watchdog stays off (the host jog
        // guard + soft limits still apply) and probe/homing are gated.
        private void ReconcileThreadPlan()
        {
            if (_threadPlanDone || _km == null || !Ready) return;
            var running = new List<KeyValuePair<int, string>>();
            foreach (var a in Cfg.Mcodes)
                if ((a.ActionType == 4 || a.ActionType == 5 || a.ActionType == 6)
                    && a.P0 >= 1 && a.P0 <= 7)
                    running.Add(new KeyValuePair<int, string>((int)a.P0,
                        (string.IsNullOrEmpty(a.Name) ? "action " + a.Index : a.Name) + " (action table)"));
            foreach (int x in Cfg.ThreadExclusionList())
                running.Add(new KeyValuePair<int, string>(x, "excluded in TorveFen.ini"));
            int live = ReadThreadActiveMask();       // threads the board says are running
            if (live > 0)
                for (int t = 1; t <= 7; t++)
                    if ((live & (1 << t)) != 0 && t != Cfg.JogWatchdogThread && t != Cfg.HomeThread)
                        running.Add(new KeyValuePair<int, string>(t, "running on the board"));
            ThreadPlan.Result r = ThreadPlan.Allocate(running, Cfg.JogWatchdogThread, Cfg.HomeThread);
            _threadPlanReport = r.Describe();
            ThreadStarved = r.Watchdog < 0;
            if (r.Watchdog < 0)
            {
                StartupLog.Write("threads: NO FREE KFLOP THREAD (1-7) — board watchdog stays OFF (host jog guard + soft limits remain), probe/homing gated. " + _threadPlanReport);
            }
            else if (r.Watchdog != Cfg.JogWatchdogThread || r.Work != Cfg.HomeThread)
            {
                StartupLog.Write("threads: auto-allocation moved watchdog T" + Cfg.JogWatchdogThread + " -> T" + r.Watchdog
                    + ", work T" + Cfg.HomeThread + " -> T" + r.Work + (r.Shared ? " (SHARED - one free thread; watchdog reloads after probe/homing)" : "") + " — " + _threadPlanReport);
                Cfg.JogWatchdogThread = r.Watchdog;
                Cfg.HomeThread = r.Work;
                try { Cfg.SaveOverrides(); } catch { }
            }
            else if (r.Shared)
                StartupLog.Write("threads: ONE free KFLOP thread — watchdog and probe/homing share T" + r.Watchdog + " (watchdog auto-reloads after work programs). " + _threadPlanReport);
            _threadPlanDone = true;
        }

        // non-null when no free thread exists for TorveFen's work
        // program — the probe and the homing routines can't run.
        private string ThreadGate()
        {
            ReconcileThreadPlan();
            if (!ThreadStarved) return null;
            return "No free KFLOP thread (1-7) for TorveFen's work program. "
                + _threadPlanReport
                + ". Free a thread in the action table (SETTINGS → BUTTONS · M-CODES) or adjust ThreadExclusions in TorveFen.ini, then reconnect.";
        }

        /// <summary>
        /// Loads the jog dead-man watchdog onto its KFLOP thread the first
        /// time the machine is actually ready to jog. No-op once loaded,
        /// disabled, or not ready.
        /// Retries are throttled and capped (a missing compiler must not
        /// become a retry storm). Every failure goes to the log and to
        /// LastError; the host-side jog guards and the soft limits still
        /// apply with the watchdog off.
        /// </summary>
        private void EnsureBoardWatchdog()
        {
            if (!Cfg.JogWatchdog || _wdLoaded || _km == null || !Ready || _axisDefsPending) return;
            ReconcileThreadPlan();
            if (ThreadStarved) return;       // nothing free on the board; host jog guards remain
            if (_wdFailCount >= 3) return;   // gave up; host-side guards remain
            int now = Environment.TickCount;
            if (_wdLastAttempt != 0 && now - _wdLastAttempt < 5000) return;
            if (Interlocked.Exchange(ref _wdLoading, 1) != 0) return;
            _wdLastAttempt = now;
            try
            {
                string cPath = System.IO.Path.Combine(Cfg.DataDir, "HelmJogWatchdog.c");
                System.IO.File.WriteAllText(cPath, BuildWatchdogSource());

                // Compile the script first; if it won't compile, stop —
                // do NOT load and run it.
                string wdErr = PreCompileCProgram(cPath);
                if (wdErr != null)
                {
                    _wdFailCount++;
                    LastError = "Jog watchdog compile failed: " + wdErr;
                    StartupLog.Write("jog watchdog compile FAILED: " + wdErr);
                    return;
                }

                lock (_kmLock)
                {
                    _km.KillProgramThreads(new int[] { Cfg.JogWatchdogThread });
                    _km.ExecuteProgram(Cfg.JogWatchdogThread, cPath, true);
                }
                Thread.Sleep(600);   // let the async load land, then confirm via the thread-status mask
                int mask = ReadThreadActiveMask();
                if (mask >= 0 && (mask & (1 << Cfg.JogWatchdogThread)) != 0)
                {
                    _wdLoaded = true;
                    _wdFailCount = 0;
                    StartupLog.Write("jog watchdog running on thread " + Cfg.JogWatchdogThread + ", heartbeat var " + Cfg.JogWatchdogVar);
                }
                else
                {
                    _wdFailCount++;
                    LastError = "Jog watchdog did not start on thread " + Cfg.JogWatchdogThread + ".";
                    StartupLog.Write("jog watchdog NOT RUNNING after load (mask=" + mask + ")");
                }
            }
            catch (Exception ex)
            {
                _wdFailCount++;
                LastError = "Jog watchdog load failed: " + Describe(ex);
                StartupLog.Write("jog watchdog load FAILED: " + LastError);
            }
            finally
            {
                _wdLoading = 0;
            }
        }

        private string PreCompileCProgram(string cPath)
        {
            try
            {
                string tcc = System.IO.Path.Combine(Cfg.ReleaseDir, "TCC67.exe");
                string incDir = System.IO.Path.Combine(Cfg.KMotionInstallDir, "DSP_KFLOP");
                string dspOut = System.IO.Path.Combine(incDir, "DSPKFLOP.out");
                if (!System.IO.File.Exists(tcc) || !System.IO.File.Exists(dspOut)) return null;
                string pre = System.IO.Path.Combine(Cfg.DataDir, "HelmPrecheck.out");
                var psi = new System.Diagnostics.ProcessStartInfo();
                psi.FileName = tcc;
                psi.Arguments = "-text 80038000 -g -nostdinc -I \"" + incDir + "\" -I \"" + System.IO.Path.GetDirectoryName(cPath) + "\" -o \"" + pre + "\" \"" + cPath + "\" \"" + dspOut + "\"";
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (var p = System.Diagnostics.Process.Start(psi))
                {
                    var outTask = p.StandardOutput.ReadToEndAsync(); var errTask = p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(15000)) { try { p.Kill(); } catch { } return "compiler timed out"; }
                    string output = outTask.Result + errTask.Result;
                    if (p.ExitCode != 0) return output.Trim().Length > 0 ? output.Trim() : ("compiler exit code " + p.ExitCode);
                }
                return null;
            }
            catch
            {
                // never let a missing/changed compiler path block the caller
                return null;
            }
        }

        private string BuildWatchdogSource()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("#include \"KMotionDef.h\"");
            sb.AppendLine("// TorveFen jog dead-man watchdog (auto-generated — do not edit).");
            sb.AppendLine("// TorveFen increments the heartbeat var ~10x/s while jogging and");
            sb.AppendLine("// writes 0 when jogging stops. If the heartbeat freezes non-zero");
            sb.AppendLine("// (host crash, PC freeze, USB loss) all axis jogs are stopped.");
            sb.AppendLine("#define HELM_HB persist.UserData[" + Cfg.JogWatchdogVar + "]");
            sb.AppendLine();
            sb.AppendLine("main()");
            sb.AppendLine("{");
            sb.AppendLine("    int prev = 0, hb;");
            sb.AppendLine("    double tlast = Time_sec();");
            sb.AppendLine("    HELM_HB = 0;");
            sb.AppendLine("    for (;;)");
            sb.AppendLine("    {");
            sb.AppendLine("        WaitNextTimeSlice();");
            sb.AppendLine("        hb = HELM_HB;");
            sb.AppendLine("        if (hb == 0) { prev = 0; tlast = Time_sec(); }");
            sb.AppendLine("        else if (hb != prev) { prev = hb; tlast = Time_sec(); }");
            sb.AppendLine("        else if (Time_sec() - tlast > " + 0.5.ToString("F2", CultureInfo.InvariantCulture) + ")");
            sb.AppendLine("        {");
            for (int a = 0; a < 6; a++)
            {
                if (Cfg.AxisChannel[a] < 0) continue;
                sb.AppendLine("            Jog(" + Cfg.AxisChannel[a] + ", 0);");
            }
            sb.AppendLine("            HELM_HB = 0;");
            sb.AppendLine("            prev = 0;");
            sb.AppendLine("        }");
            sb.AppendLine("    }");
            sb.AppendLine("}");
            return sb.ToString();
        }
        public void StepMove(int axis, int dir, double distMm)
        {
            if (IsExecuting) return;          // never while a program runs
            if (axis < 0 || axis >= 6 || Cfg.AxisChannel[axis] < 0) return;
            if (_quietState == QS_SLEEPING) { QuietWakeAsync("step move"); return; }   // idle-quiet: first key wakes the board; the keypress is ignored
            QuietWakeForMotion("step move");
            int ch = Cfg.AxisChannel[axis];
            double counts = (distMm / HelmSettings.MmPerInch) * Cfg.CountsPerInch[axis] * dir;
            double feed = Cfg.JogSpeed[axis] * Cfg.CountsPerInch[axis];   // feed slider
            double? chained = _stepChain.Next(axis, counts, Environment.TickCount,
                delegate()
                {
                    string rb = WriteRead("Dest" + ch);
                    double d; return (rb != null && double.TryParse(rb.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) ? (double?)d : null;
                });
            if (chained.HasValue)
            {
                double target = chained.Value;
                if (axis <= 2)
                {
                    bool armed = (_softArmedMask >> axis & 1) != 0;
                    double countsPerMm = Cfg.CountsPerInch[axis] / HelmSettings.MmPerInch;
                    double lo = armed ? Cfg.SoftLimitMinMm[axis] * countsPerMm : double.MinValue;
                    double hi = armed ? Cfg.SoftLimitMaxMm[axis] * countsPerMm : double.MaxValue;
                    if (axis == 2 && Cfg.ZFloorEnabled)
                    {
                        double mach, work, age; double offs;
                        lock (_machMmLock) { mach = _lastMachMm[2]; work = _lastWorkMm[2]; age = TickWindow.AgeMs(Environment.TickCount, _lastMachMmTick); }
                        offs = mach - work;
                        if (age >= 0 && age <= 1000 && Math.Abs(offs) >= 1.0)
                        {
                            double floorCounts = (Cfg.ZFloorWorkMm + offs) * countsPerMm;
                            if (mach > Cfg.ZFloorWorkMm + offs + 0.1) lo = Math.Max(lo, floorCounts);
                        }
                    }
                    // keep the chained target inside the soft limits / Z floor
                    double c = Math.Max(lo, Math.Min(hi, target));
                    if (c != target) { target = c; _stepChain.Invalidate(axis); StartupLog.Write("step: target clamped to soft limit / Z floor, axis " + axis); }
                }
                Cmd("MoveAtVel" + ch + "=" + target.ToString("F1", CultureInfo.InvariantCulture)
                    + " " + feed.ToString("F1", CultureInfo.InvariantCulture));
                return;
            }
            Cmd("MoveRelAtVel" + ch + "=" + counts.ToString("F1", CultureInfo.InvariantCulture)
                + " " + feed.ToString("F1", CultureInfo.InvariantCulture));
        }

        // ---------- homing ----------
        public bool HomingSupported { get { return Cfg.HomingConfigured; } }

        public bool AxisHomeSupported(int axis) { return Cfg.AxisHomeConfigured(axis); }

        public bool HomeAll()
        {
            if (!Cfg.HomingConfigured) { LastError = "No homing program configured (SETUP → HOMING)."; return false; }
            return StartHoming(-1);
        }

        public bool HomeAxis(int axis)
        {
            if (!Cfg.AxisHomeConfigured(axis)) { LastError = "No homing program configured for this axis (SETUP → HOMING)."; return false; }
            return StartHoming(axis);
        }

        private bool StartHoming(int axisOnly)
        {
            if (IsExecuting) { LastError = "A program or homing routine is already running."; return false; }
            if (_probeActive) { LastError = "The switch probe is running — close it first (it owns the homing thread)."; return false; }
            if (_km == null || !Ready) { LastError = "Controller not initialized yet."; return false; }
            string g = ThreadGate();
            if (g != null) { LastError = g; return false; }
            if (_axisDefsPending) { LastError = "Axis map not on the board yet — connect the machine first."; return false; }
            QuietWakeForMotion("homing");
            _stepChain.InvalidateAll();
            _homingAbort = false;
            _homingActive = true;   // latched up-front
            ResetFePeaks();
            var worker = new Thread(delegate() { HomingWorker(axisOnly); });
            worker.IsBackground = true;
            worker.Name = "Homing";
            worker.Start();
            return true;
        }

        private void HomingWorker(int axisOnly)
        {
            string err = "";
            int ok = 0;     // axes homed by this run
            try
            {
                // widen the soft limits for the run; PushSoftLimits() restores them afterwards
                try { LiftSoftLimits(); } catch { }
                if (axisOnly >= 0)
                {
                    if ((Cfg.HomeProgram[axisOnly] ?? "").Trim().Length > 0)
                        err = RunHomingProgram(Cfg.HomeProgram[axisOnly]);
                    else
                        err = RunGeneratedHoming(new List<int> { axisOnly });
                    if (err.Length == 0) ok |= (1 << axisOnly);
                }
                // a home-all program takes precedence over the per-axis routines
                else if ((Cfg.HomeAllProgram ?? "").Trim().Length > 0)
                {
                    err = RunHomingProgram(Cfg.HomeAllProgram);
                    if (err.Length == 0) for (int a = 0; a < 6; a++) if (Cfg.AxisChannel[a] >= 0) ok |= (1 << a);
                }
                else
                {
                    var built = Cfg.BuiltInHomeAxes();
                    if (built.Count > 0)
                    {
                        err = RunGeneratedHoming(built);
                        if (err.Length == 0) foreach (int a in built) ok |= (1 << a);
                    }
                    if (err.Length == 0)
                    {
                        // Z first, then X, Y and the rest — only axes with their own homing program.
                        int[] order = new int[] { 2, 0, 1, 3, 4, 5 };
                        for (int i = 0; i < order.Length; i++)
                        {
                            int a = order[i];
                            if (Cfg.AxisChannel[a] < 0) continue;
                            if ((Cfg.HomeProgram[a] ?? "").Trim().Length == 0) continue;  // already generated above
                            if (_homingAbort) { err = "Homing aborted."; break; }
                            err = RunHomingProgram(Cfg.HomeProgram[a]);
                            if (err.Length > 0) break;
                            ok |= (1 << a);
                        }
                    }
                }
            }
            catch (Exception ex) { err = Describe(ex); }
            if (_homingAbort && err.Length == 0) err = "Homing aborted.";
            if (err.Length == 0)
            {
                _sessionHomedMask |= ok;
                if (Cfg.ZeroWorkOffsetOnHome && !Cfg.ZeroUsingFixtures && ok != 0)
                {
                    try
                    {
                        Thread.Sleep(150);   // let the board's position estimate settle before zeroing against it
                        if (!SetWorkOffsets(ok, new double[6], true))
                            StartupLog.Write("home zero-offset failed: " + LastError);
                    }
                    catch (Exception zex) { StartupLog.Write("home zero-offset failed: " + Describe(zex)); }
                }
                else if (Cfg.ZeroUsingFixtures && ok != 0)
                    StartupLog.Write("homing: fixture zeros PRESERVED (home frame re-established)");
            }
            _homingActive = false;
            if (err.Length > 0) LastError = err;
            // restore the real soft limits last
            try { PushSoftLimits(); } catch { }
            StartupLog.Write("homing done: " + (err.Length == 0 ? "ok mask=" + ok : "err=" + err));
            // log the following-error peaks and flag a gantry whose slave side lagged far behind its master
            try
            {
                double[] peaks = FePeaks();
                double[] slavePeaks = FeSlavePeaks();
                var sb = new StringBuilder("homing following-error peaks:");
                for (int a = 0; a < 3 && a < peaks.Length; a++)
                    if (Cfg.AxisChannel[a] >= 0 && !double.IsNaN(peaks[a]))
                    {
                        sb.Append(' ').Append(HelmSettings.AxisNames[a]).Append('=').Append(peaks[a].ToString("0", CultureInfo.InvariantCulture));
                        if (a < slavePeaks.Length && !double.IsNaN(slavePeaks[a]) && slavePeaks[a] > 0)
                            sb.Append("(slave ").Append(slavePeaks[a].ToString("0", CultureInfo.InvariantCulture)).Append(')');
                    }
                sb.Append(" counts");
                StartupLog.Write(sb.ToString());
                for (int a = 0; a < 3 && a < peaks.Length; a++)
                    if (Cfg.HomeSlaveCh[a] >= 0 && a < slavePeaks.Length)
                    {
                        double mPeak = peaks[a], sPeak = slavePeaks[a];
                        if (double.IsNaN(mPeak) || double.IsNaN(sPeak) || sPeak < 100 || sPeak < 2 * Math.Max(mPeak, 1)) continue;
                        double cpi = Cfg.CountsPerInch[a] / HelmSettings.MmPerInch;
                        string note = cpi > 0 ? " (" + (sPeak / cpi).ToString("0.00", CultureInfo.InvariantCulture) + " mm)" : "";
                        StartupLog.Write("homing: GANTRY STRAIN on " + HelmSettings.AxisNames[a]
                            + " — the SLAVE side ran " + sPeak.ToString("0", CultureInfo.InvariantCulture)
                            + " counts" + note + " of following error against the master's "
                            + mPeak.ToString("0", CultureInfo.InvariantCulture)
                            + ". The two sides are not moving together. Check FIRST that both drives hold "
                            + "IDENTICAL settings (a mismatched pair fights itself), THEN the mechanical "
                            + "squareness of the gantry.");
                    }
            }
            catch { }
            var done = RunCompleted;
            if (done != null) done(RunKind.Homing, err.Length == 0 ? 0 : -1, err);
        }

        /// <summary>Builds the TorveFen-generated homing program for the given axes (see BuildHomeSource) and runs it. Returns an error message, or "".</summary>
        private string RunGeneratedHoming(List<int> axes)
        {
            if (axes == null || axes.Count == 0) return "No axes to home.";
            string disabled = DisabledAxisList(axes);
            if (disabled.Length > 0)
                return "Can't home — " + disabled + " not enabled. Run INIT (F9) first; if it won't enable, the axis is faulted (e.g. after a hard-stop hit) and must be cleared.";
            string file = System.IO.Path.Combine(Cfg.DataDir, "HelmHome.c");
            try { System.IO.File.WriteAllText(file, BuildHomeSource(Cfg, axes)); }
            catch (Exception ex) { return "Could not write the homing program: " + Describe(ex); }
            string gate = PreflightSwitches(axes);
            if (gate.Length > 0) return gate;
            int hostGate = HostAtSensorMask(axes);
            // Reset the run's persist vars before the program starts; 189 carries the host's switch reading.
            try
            {
                lock (_kmLock)
                {
                    _km.WriteLine("SetPersistDec190 0");      // stage word — fresh run
                    _km.WriteLine("SetPersistDec195 0");      // switchSeen — fresh run

                    _km.WriteLine("SetPersistDec187 0");      // faultCause — fresh run
                    _km.WriteLine("SetPersistDec188 -1");     // board gate = "not reported"
                    _km.WriteLine("SetPersistDec189 " + hostGate.ToString());  // host gate
                }
            }
            catch { }
            double[] pt = HomePhaseTimeouts(Cfg, axes);
            _homeGeneratedBudgetMs = (int)((pt[0] + pt[1] + pt[2] + pt[3]) * 1000) + 60000;
            string result = RunHomingFile(file);
            // the stage word the program wrote says how it ended
            int stage = ReadPersistInt(190);
            if (HomeDiagLog)
            {
                StartupLog.Write("home trace: stage=" + stage + " hostGate=" + hostGate
                    + " atEntry=" + ReadPersistInt(191) + " afterFastSeek=" + ReadPersistInt(192) + " afterClear=" + ReadPersistInt(193)
                    + " | switchSeen=" + ReadPersistInt(195) + " faultCause=" + ReadPersistInt(187)
                    + " (phase*1000+slot*100+cause; 1=clear 2=seek; 1=servo 2=cap 3=timeout)");
                if (stage == 9)
                    StartupLog.Write("gate evidence: kanalogPresent=" + ReadPersistInt(194) + " bitArr=" + ReadPersistInt(195)
                        + " (137136=intact) hardcodedRead137=" + ReadPersistInt(196) + " hardcodedRead136=" + ReadPersistInt(197));
            }
            if (stage == 9) return "Homing refused to move: the board read the home switches DIFFERENTLY than the PC did, so the readings can't be trusted (this happens right after a controller power-cycle). No motion was made. Wait a few seconds and try again; if it persists, power-cycle the controller, INIT, and retry.";
            // a run that ended without reaching the final stage did not complete
            if (result.Length == 0 && stage != 16)
            {
                string cause = DecodeHomeFault(ReadPersistInt(187), axes);
                result = "Homing did not complete — " + (cause.Length > 0 ? cause
                    : "the axis stopped before finishing (stage " + stage + ")")
                    + ". Nothing was zeroed.";
            }
            return result;
        }

        /// <summary>
        /// Turns the homing program's fault code (phase*1000 + slot*100 + cause)
        /// into a message that names the axis and what stopped it.
        /// </summary>
        public static string DecodeHomeFault(int c, List<int> axes)
        {
            if (c <= 0) return "";
            int phase = c / 1000, slot = c % 1000 / 100, cause = c % 100;
            string axis = slot < axes.Count ? HelmSettings.AxisNames[axes[slot]] : "an axis";
            string ph = phase == 3 ? "parking" : phase == 2 ? "seeking the sensor" : phase == 1 ? "backing off the sensor" : "homing";
            if (cause == 3) return "homing RAN OUT OF TIME while " + ph + " — an axis either stalled or had too far to go. Jog the machine closer to its home switches and retry, or raise HOME FAST in SETTINGS → HOMING (the time allowed is sized from that speed and the axis travel)";
            if (cause == 1) return axis + "'s servo faulted (disabled) while " + ph + " — after clearing the fault, INIT and retry";
            if (cause == 2 && phase == 2) return axis + " ran its full seek distance without ever reaching its home switch — it was stopped before the hard stop. Check " + axis + "'s SWITCH BIT and SEEK DIR in SETTINGS → HOMING; DIAG shows the live switch state without moving anything.";
            if (cause == 2) return axis + " travelled its full sanity limit while " + ph + " without the sensor releasing — the sensor reading looks stuck";
            return "";
        }

        /// <summary>
        /// Waits until the board's ReadBit and the status bits agree on
        /// every home switch and stay unchanged for three consecutive
        /// polls. Refuses to home after 20 seconds without that.
        /// Returns "" when the switches can be trusted, otherwise an
        /// error message.
        /// </summary>
        private string PreflightSwitches(List<int> axes)
        {
            int agreeCount = 0;
            int lastDsp = -1, lastHost = -1;
            for (int i = 0; i < 80; i++)
            {
                if (_homingAbort) return "Homing aborted.";
                int dsp = 0, host = 0;
                bool proven = true;
                try
                {
                    lock (_kmLock)
                    {
                        for (int k = 0; k < axes.Count && proven; k++)
                        {
                            int v;
                            if (!int.TryParse((_km.WriteLineReadLine("ReadBit" + Cfg.HomeBit[axes[k]]) ?? "").Trim(), out v)) { proven = false; break; }
                            if (v != 0) dsp |= (1 << k);
                        }
                        if (proven && _km.WaitToken(100) == KMOTION_TOKEN.KMOTION_LOCKED)
                        {
                            try
                            {
                                KM_MainStatus st = _km.GetStatus(false);
                                for (int k = 0; k < axes.Count; k++)
                                {
                                    int bit = Cfg.HomeBit[axes[k]];
                                    if (bit < 128 || bit > 143) { host = dsp; break; }  // status can't see this bit — take the ReadBit values
                                    if (((st.KanalogBitsStateInputs >> (bit - 128)) & 1) != 0) host |= (1 << k);
                                }
                            }
                            finally { try { _km.ReleaseToken(); } catch { } }
                        }
                        else proven = false;
                    }
                }
                catch { proven = false; }
                bool agree = proven && dsp == lastDsp && host == lastHost;
                if (proven && !agree && HomeDiagLog) StartupLog.Write("home preflight: dsp=" + dsp + " status=" + host + (dsp == host ? "" : "  DISAGREE"));
                // agreement must HOLD at one stable state across consecutive polls
                if (proven && dsp == host && agree)
                {
                    if (++agreeCount >= 3) return "";
                }
                else agreeCount = 0;
                if (proven) { lastDsp = dsp; lastHost = host; }
                Thread.Sleep(250);
            }
            return "Homing refused to start: the board's own reading of the home switches has disagreed with the PC's for 20 seconds, so the switches can't be trusted. "
                + "No motion was made. Jog any axis briefly and try again; if it persists, power-cycle the controller, INIT, and retry.";
        }

        /// <summary>
        /// Host reading of which of the given axes sit on their home
        /// switch, one bit per axis in list order. -1 if the host can't
        /// read it.
        /// </summary>
        private int HostAtSensorMask(List<int> axes)
        {
            try
            {
                lock (_kmLock)
                {
                    if (_km.WaitToken(100) != KMOTION_TOKEN.KMOTION_LOCKED) return -1;
                    KM_MainStatus st;
                    try { st = _km.GetStatus(false); }
                    finally { try { _km.ReleaseToken(); } catch { } }
                    int mask = 0;
                    for (int k = 0; k < axes.Count; k++)
                    {
                        int bit = Cfg.HomeBit[axes[k]];
                        if (bit < 128 || bit > 143) return -1;   // not in the status bits — the host can't read it
                        int actual = (st.KanalogBitsStateInputs >> (bit - 128)) & 1;
                        int under = Cfg.HomeSwitchActiveLow ? (actual == 0 ? 1 : 0) : (actual != 0 ? 1 : 0);
                        if (under != 0) mask |= (1 << k);
                    }
                    return mask;
                }
            }
            catch { return -1; }
        }

        private string DisabledAxisList(List<int> axes)
        {
            var names = new List<string>();
            try
            {
                lock (_kmLock)
                {
                    if (_km.WaitToken(100) != KMOTION_TOKEN.KMOTION_LOCKED) return "";
                    KM_MainStatus st;
                    try { st = _km.GetStatus(false); }
                    finally { try { _km.ReleaseToken(); } catch { } }
                    foreach (int a in axes)
                    {
                        int master = Cfg.AxisChannel[a];
                        int slave = Cfg.HomeSlaveCh[a];
                        if (master >= 0 && st.GetAxisEnabled(master) == 0) names.Add(HelmSettings.AxisNames[a]);
                        else if (slave >= 0 && st.GetAxisEnabled(slave) == 0) names.Add(HelmSettings.AxisNames[a] + " slave");
                    }
                }
            }
            catch { return ""; }
            if (names.Count == 0) return "";
            return string.Join(", ", names.ToArray()) + (names.Count == 1 ? " is" : " are");
        }

        /// <summary>Runs a user-defined homing program: compiles, launches its thread, waits for it to finish. Returns an error message, or "".</summary>
        private string RunHomingProgram(string file)
        {
            string path = ResolveCProgram(file);
            if (!System.IO.File.Exists(path)) return "Homing program not found: " + path;
            _homeGeneratedBudgetMs = 0;   // user-program path: the fixed cap stands
            return RunHomingFile(path);
        }

        private string RunHomingFile(string path)
        {
            StartupLog.Write("homing: run " + path + " on thread " + Cfg.HomeThread);
            string compileError = PreCompileCProgram(path);
            if (compileError != null) return "Homing program compile failed: " + compileError;
            lock (_kmLock)
            {
                _km.KillProgramThreads(new int[] { Cfg.HomeThread });
                _km.ExecuteProgram(Cfg.HomeThread, path, true);
            }
            Thread.Sleep(200);
            int waited = 0, bad = 0, lastGate = -99, lastHost = -99;
            // generated programs may get a longer budget sized from their phase timeouts
            int budget = Math.Max(HomingTimeoutMs, _homeGeneratedBudgetMs);
            while (waited < budget)
            {
                if (_homingAbort) return "Homing aborted.";
                if (HomeDiagLog && waited <= 3000)
                {
                    int g = ReadPersistInt(188), hgate = HostAtSensorMask(Cfg.BuiltInHomeAxes());
                    if (g != lastGate || hgate != lastHost) { StartupLog.Write("gate live: board=" + g + " host=" + hgate + " t=" + waited + "ms"); lastGate = g; lastHost = hgate; }
                }
                // the thread-active mask says when the homing thread has
                // finished; 15 failed reads in a row means the board
                // stopped answering.
                int mask = ReadThreadActiveMask();
                if (mask < 0)
                {
                    if (++bad >= 15) return "Lost the board connection while homing.";
                }
                else
                {
                    bad = 0;
                    if ((mask & (1 << Cfg.HomeThread)) == 0) return ""; // done
                }
                Thread.Sleep(200);
                waited += 200;
            }
            return "Homing timed out after " + (budget / 60000) + " min — check the homing program.";
        }
    }
}
