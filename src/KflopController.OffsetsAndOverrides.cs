using System;
using System.IO;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;
using KMotion_dotNet;

namespace TorveFen
{
    public partial class KflopController : IMotionController, IDisposable
    {
        private string BuildZProbeSource(int ch, double cpmm, double maxDistMm, double feedMmSec)
        {
            var I = System.Globalization.CultureInfo.InvariantCulture;
            string sense = Cfg.ProbeActiveLow ? "==" : "!=";
            double probeFeed = feedMmSec * cpmm;               // mm/s -> counts/s
            double maxDist = maxDistMm * cpmm;
            double retract = Cfg.ProbeRetractMm * cpmm;
            double liftFeed = Math.Min(10.0, Math.Max(1.0, feedMmSec * 5.0)) * cpmm;
            double timeout = maxDistMm / feedMmSec + 10.0;     // time to cross the full range, padded

            var sb = new StringBuilder();
            Action<string> ln = (s) => { sb.Append(s); sb.Append("\r\n"); };
            ln("#include \"KMotionDef.h\"");
            ln("// TorveFen Z probe move (auto-generated - do not edit).");
            ln("// Jogs Z DOWN watching the probe input; latches the contact position at");
            ln("// the trigger slice; stops; retracts. UNROLLED ON PURPOSE - TCC67");
            ln("// miscompiles arrays/params/nested scopes (see the homing findings).");
            ln("");
            ln("double dj, z0, t0;");
            ln("");
            ln("main()");
            ln("{");
            ln("    persist.UserData[" + PvProbeResult.ToString() + "] = 0;");
            ln("    persist.UserData[" + PvProbeLatch.ToString() + "] = 0;");
            ln("    WaitNextTimeSlice();");
            ln("    if (ReadBit(" + Cfg.ProbeBit.ToString() + ") " + sense + " 0)");
            ln("    {");
            ln("        persist.UserData[" + PvProbeResult.ToString() + "] = 2;   // instant contact - nothing moved");
            ln("        return;");
            ln("    }");
            ln("    if (!chan[" + ch.ToString() + "].Enable) { persist.UserData[" + PvProbeResult.ToString() + "] = 3; return; }");
            ln("    z0 = chan[" + ch.ToString() + "].Dest;");
            ln("    t0 = Time_sec();");
            ln("    Jog(" + ch.ToString() + ", " + (-probeFeed).ToString("0.###", I) + ");   // down at probe feed");
            ln("    for (;;)");
            ln("    {");
            ln("        WaitNextTimeSlice();");
            ln("        if (ReadBit(" + Cfg.ProbeBit.ToString() + ") " + sense + " 0)");
            ln("        {");
            ln("            dj = chan[" + ch.ToString() + "].Position;               // latch ACTUAL position at trigger");
            ln("            if (dj >= 0.0) persist.UserData[" + PvProbeLatch.ToString() + "] = (int)(dj + 0.5);");
            ln("            else persist.UserData[" + PvProbeLatch.ToString() + "] = -(int)(-dj + 0.5);");
            ln("            Jog(" + ch.ToString() + ", 0);");
            ln("            persist.UserData[" + PvProbeResult.ToString() + "] = 1;");
            ln("            break;");
            ln("        }");
            ln("        if (!chan[" + ch.ToString() + "].Enable) { Jog(" + ch.ToString() + ", 0); persist.UserData[" + PvProbeResult.ToString() + "] = 3; return; }");
            ln("        dj = chan[" + ch.ToString() + "].Dest - z0; if (dj < 0) dj = -dj;");
            ln("        if (dj > " + maxDist.ToString("0.###", I) + ") { Jog(" + ch.ToString() + ", 0); persist.UserData[" + PvProbeResult.ToString() + "] = 4; return; }");
            ln("        if (Time_sec() - t0 > " + timeout.ToString("0.#", I) + ") { Jog(" + ch.ToString() + ", 0); persist.UserData[" + PvProbeResult.ToString() + "] = 5; return; }");
            ln("    }");
            ln("    while (!CheckDone(" + ch.ToString() + "))");
            ln("    {");
            ln("        WaitNextTimeSlice();");
            ln("        if (!chan[" + ch.ToString() + "].Enable) { persist.UserData[" + PvProbeResult.ToString() + "] = 3; return; }");
            ln("    }");
            ln("    MoveRelAtVel(" + ch.ToString() + ", " + retract.ToString("0.###", I) + ", " + liftFeed.ToString("0.###", I) + ");   // lift off the plate");
            ln("    while (!CheckDone(" + ch.ToString() + "))");
            ln("    {");
            ln("        WaitNextTimeSlice();");
            ln("        if (!chan[" + ch.ToString() + "].Enable) { persist.UserData[" + PvProbeResult.ToString() + "] = 3; return; }");
            ln("    }");
            ln("    persist.UserData[" + PvProbeResult.ToString() + "] = 10;   // contact latched + retracted");
            ln("}");
            return sb.ToString();
        }

        // ---- Spindle ----
        public void SpindleToggle(bool currentlyOn, bool ccw)
        {
            if (_gi == null) return;
            QuietWakeForMotion("spindle");
            try
            {
                lock (_kmLock)
                {
                    if (currentlyOn) _gi.InvokeAction(5, false);   // M5
                    else
                    {
                        // speed first - the M3/M4 actions carry no S; the knob's speed is the start's, unscaled
                        if (_cm != null) _cm.SpindleRateOverride = 1;
                        _gi.SetupParams.SpindleSpeed = SpindleCmdRpm;
                        _gi.InvokeAction(10, false);               // S
                        _gi.InvokeAction(ccw ? 4 : 3, false);      // M4 / M3
                    }
                }
            }
            catch (Exception ex) { LastError = Describe(ex); }
        }

        public void ApplySpindleOverride(double factor, bool spindleRunning)
        {
            if (_gi == null || _cm == null) return;
            try
            {
                lock (_kmLock)
                {
                    _cm.SpindleRateOverride = factor;
                    _gi.InvokeAction(10, false);
                    if (spindleRunning) _gi.InvokeAction(_spindleCcw ? 4 : 3, false);   // M4 / M3: keep the direction the output bit shows
                }
            }
            catch (Exception ex) { LastError = Describe(ex); }
        }

        public double GetProgrammedS()
        {
            try { lock (_kmLock) return _gi.SetupParams.SpindleSpeed; } catch { return 0; }
        }

        // Programmed feed in mm/min (interpreter units converted).
        public double GetProgrammedFeed()
        {
            try
            {
                lock (_kmLock)
                {
                    var sp = _gi.SetupParams;
                    return sp.FeedRate * (sp.LengthUnits == CANON_UNITS.CANON_UNITS_MM ? 1.0 : HelmSettings.MmPerInch);
                }
            }
            catch { return 0; }
        }

        private void LogAxisDrops(int droppedMask, MachineSnapshot snap, int inputs)
        {
            if (droppedMask == 0) return;
            try
            {
                if (_quietState != QS_ACTIVE) return;
                string activity = _homingActive ? "homing"
                    : ActiveRun == RunKind.Job ? "running a job"
                    : ActiveRun == RunKind.Mdi ? "running MDI"
                    : (ProbeSequenceActive || _probeActive) ? "probing"
                    : JogIsActive() ? "jogging"
                    : "idle";
                var I = CultureInfo.InvariantCulture;
                for (int ax = 0; ax < 6; ax++)
                {
                    if (((droppedMask >> ax) & 1) == 0) continue;
                    var line = new StringBuilder();
                    line.Append("AXIS DROPPED: ").Append(HelmSettings.AxisNames[ax]).Append(" (ch").Append(Cfg.AxisChannel[ax]).Append(") disabled while ").Append(activity);
                    double fe = snap.FollowErrCounts[ax];
                    bool live = !double.IsNaN(fe);
                    if (!live) fe = _feLastGood[ax];
                    line.Append(" | following error ").Append(double.IsNaN(fe) ? "unknown" : fe.ToString("0", I) + " counts" + (live ? "" : " (last reading before it dropped)"));
                    double feSlave = snap.FollowErrSlaveCounts[ax];
                    if (!double.IsNaN(feSlave)) line.Append(" (gantry slave ").Append(feSlave.ToString("0", I)).Append(")");
                    int homeBit = Cfg.HomeBit[ax];
                    if (homeBit >= 128 && homeBit <= 159)
                    {
                        bool raw = ((inputs >> (homeBit - 128)) & 1) != 0;
                        bool onSwitch = Cfg.HomeSwitchActiveLow ? !raw : raw;
                        line.Append(" | home/limit bit ").Append(homeBit).Append(" reads ").Append(raw ? "1" : "0").Append(onSwitch ? " = ON THE SWITCH" : " = clear");
                    }
                    line.Append(" | machine ").Append(double.IsNaN(snap.MachPos[ax]) ? "?" : snap.MachPos[ax].ToString("0.0", I)).Append(" mm");
                    StartupLog.Write(line.ToString());
                }
            }
            catch { }
        }

        private bool JogIsActive()
        {
            lock (_jogLock)
            {
                for (int i = 0; i < _desiredJog.Length; i++)
                    if (_desiredJog[i] != 0) return true;
            }
            return false;
        }

        // Actual feed from successive positions; a gap over 1 s or a stop resets the sample.
        private void UpdateActualFeed(double xmm, double ymm, double zmm, bool moving)
        {
            double dtMin = _feedSw.IsRunning ? _feedSw.Elapsed.TotalMinutes : 0;
            _feedSw.Restart();
            if (!moving || !_haveFeedSample || dtMin <= 0 || dtMin > 1.0 / 60.0)
            {
                _haveFeedSample = true;
                _fpx = xmm; _fpy = ymm; _fpz = zmm;
                if (!moving) _actualFeedMmMin = 0f;
                return;
            }
            double dx = xmm - _fpx, dy = ymm - _fpy, dz = zmm - _fpz;
            _fpx = xmm; _fpy = ymm; _fpz = zmm;
            double dist = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            _feedZeroStreak = dist <= 0 ? _feedZeroStreak + 1 : 0;
            if (FeedStopped(dist, _feedZeroStreak)) { _actualFeedMmMin = 0f; return; }
            _actualFeedMmMin = (float)FeedEmaStep(_actualFeedMmMin, dx, dy, dz, dtMin);
        }

        public static bool FeedStopped(double rawDistMm, int consecutiveZeroSamples)
        {
            return rawDistMm <= 0 && consecutiveZeroSamples >= 2;
        }

        public static double FeedEmaStep(double prevFeed, double dx, double dy, double dz, double dtMin)
        {
            if (dtMin <= 0) return prevFeed;
            double inst = Math.Sqrt(dx * dx + dy * dy + dz * dz) / dtMin;
            double next = prevFeed + FeedEmaAlpha * (inst - prevFeed);
            return next < 0.5 ? 0 : next;
        }

        // ---- Overrides ----
        public void SetFeedOverride(double f)
        {
            try { lock (_kmLock) _cm.FeedRateOverride = f; } catch { }
        }

        public double GetFeedOverride()
        {
            try { lock (_kmLock) return _cm.FeedRateOverride; } catch { return 1; }
        }

        public void SetRapidOverride(double f)
        {
            try { lock (_kmLock) _cm.FeedRateRapidOverride = f; } catch { }
        }

        public double GetSpindleOverride()
        {
            try { lock (_kmLock) return _cm.SpindleRateOverride; } catch { return 1; }
        }

        // ---- Board I/O ----
        public void SetIoBit(int bit, bool on)
        {
            Cmd((on ? "SetBit" : "ClearBit") + bit.ToString());
        }

        public void ToolChangeAck()
        {
            Cmd("SetBit" + Cfg.BitToolChangeAck.ToString());
        }

        // ---- Origin zeroing ----
        // New fixture origin so the current position reads 'target', with the G92
        // layer folded in (the caller clears that layer).
        public static double FixtureZeroAbsorb(double orgOld, double pos, double g92, double target)
        {
            return Math.Round(orgOld + pos - target + g92, 4);
        }

        // Zeroing while a program runs (or is held mid-run) would rebase the work
        // frame under moves already buffered on the board - refused until idle.
        public bool SetWorkOffsets(int mask, double[] targets, bool zero)
        {
            if (_gi == null) { LastError = "Not connected to a KFLOP."; return false; }
            if (IsExecuting)
            {
                LastError = "A program is running (or paused mid-run). Press STOP first, then zero — the resume re-approaches under the new zero. Zeroing during a hold would shift the work frame underneath the moves already buffered on the board.";
                StartupLog.Write("offsets: SET/ZERO refused mid-run (mask=" + mask.ToString() + ") — buffered motion keeps the old frame; STOP first");
                return false;
            }
            try
            {
                lock (_kmLock)
                {
                    double x = 0, y = 0, z = 0, a = 0, b = 0, c = 0;
                    _gi.ReadCurInterpreterPosition(ref x, ref y, ref z, ref a, ref b, ref c);
                    var sp = _gi.SetupParams;
                    if (!zero && sp.LengthUnits != CANON_UNITS.CANON_UNITS_MM)
                    {
                        double[] inch = new double[targets.Length];
                        for (int n = 0; n < targets.Length; n++) inch[n] = targets[n] / HelmSettings.MmPerInch;
                        targets = inch;
                    }
                    double[] pos = { x, y, z, a, b, c };
                    var vals = new Dictionary<int, double>();
                    if (Cfg.ZeroUsingFixtures)
                    {
                        int fix = sp.OriginIndex;
                        if (fix < 1) fix = 1;
                        double[] org = { sp.X_OriginOffset, sp.Y_OriginOffset, sp.Z_OriginOffset,
                                         sp.A_OriginOffset, sp.B_OriginOffset, sp.C_OriginOffset };
                        double[] g92 = { sp.X_AxisOffset, sp.Y_AxisOffset, sp.Z_AxisOffset,
                                         sp.A_AxisOffset, sp.B_AxisOffset, sp.C_AxisOffset };
                        bool absorbed = false;
                        for (int ax = 0; ax < 6; ax++)
                        {
                            if ((mask & (1 << ax)) == 0) continue;
                            double target = zero ? 0 : targets[ax];
                            org[ax] = FixtureZeroAbsorb(org[ax], pos[ax], g92[ax], target);
                            vals[5221 + (fix - 1) * 20 + ax] = org[ax];
                            if (Math.Abs(g92[ax]) > 1e-6)
                            {
                                absorbed = true;
                                switch (ax)
                                {
                                    case 0: sp.X_AxisOffset = 0; break;
                                    case 1: sp.Y_AxisOffset = 0; break;
                                    case 2: sp.Z_AxisOffset = 0; break;
                                    case 3: sp.A_AxisOffset = 0; break;
                                    case 4: sp.B_AxisOffset = 0; break;
                                    default: sp.C_AxisOffset = 0; break;
                                }
                                sp.SetParameter(5211 + ax, 0);
                                vals[5211 + ax] = 0;
                            }
                        }
                        if (absorbed)
                            StartupLog.Write("offsets: G92 layer absorbed into fixture " + fix.ToString() + " on SET/ZERO (effective zero unchanged, hidden layer cleared)");
                        _gi.SetOrigin(fix, org[0], org[1], org[2], org[3], org[4], org[5]);
                        sp.OriginIndex = -1;
                        _gi.ChangeFixtureNumber(fix);
                    }
                    else
                    {
                        double[] g92 = { sp.X_AxisOffset, sp.Y_AxisOffset, sp.Z_AxisOffset,
                                         sp.A_AxisOffset, sp.B_AxisOffset, sp.C_AxisOffset };
                        for (int ax = 0; ax < 6; ax++)
                        {
                            if ((mask & (1 << ax)) == 0) continue;
                            double target = zero ? 0 : targets[ax];
                            g92[ax] = Math.Round(g92[ax] + pos[ax] - target, 4);
                            switch (ax)
                            {
                                case 0: sp.X_AxisOffset = g92[ax]; break;
                                case 1: sp.Y_AxisOffset = g92[ax]; break;
                                case 2: sp.Z_AxisOffset = g92[ax]; break;
                                case 3: sp.A_AxisOffset = g92[ax]; break;
                                case 4: sp.B_AxisOffset = g92[ax]; break;
                                default: sp.C_AxisOffset = g92[ax]; break;
                            }
                            sp.SetParameter(5211 + ax, g92[ax]);
                            vals[5211 + ax] = g92[ax];
                        }
                    }
                    try { _gi.SaveVars(); } catch { }
                    PersistParams(vals);
                    double toMm = sp.LengthUnits == CANON_UNITS.CANON_UNITS_MM ? 1.0 : HelmSettings.MmPerInch;
                    StartupLog.Write(string.Format(CultureInfo.InvariantCulture,
                        "offsets: {0} applied mask={1} at work ({2:F3}, {3:F3}, {4:F3}) mm",
                        zero ? "ZERO" : "SET", mask, x * toMm, y * toMm, z * toMm));
                }
                return true;
            }
            catch (Exception ex) { LastError = Describe(ex); return false; }
        }

        public void ApplyLiveConfig()
        {
            try
            {
                lock (_kmLock)
                {
                    if (_cm != null) ApplyMotionParams();
                }
            }
            catch (Exception ex) { LastError = Describe(ex); }
            PushSoftLimits();
        }

        public bool SetActiveFixture(int index)
        {
            if (_gi == null) { LastError = "Not connected to a KFLOP."; return false; }
            if (index < 1 || index > 9) { LastError = "Fixture index must be 1..9."; return false; }
            if (IsExecuting) { LastError = "Can't switch fixtures while running."; return false; }
            try
            {
                lock (_kmLock)
                {
                    _gi.SetupParams.OriginIndex = -1;
                    _gi.ChangeFixtureNumber(index);
                    try { _gi.SaveVars(); } catch { }
                }
                PersistParams(new Dictionary<int, double> { { 5220, index } });
                StartupLog.Write("fixture: switched to G" + (index <= 6 ? (53 + index).ToString(CultureInfo.InvariantCulture) : "59." + (index - 6).ToString()));
                return true;
            }
            catch (Exception ex) { LastError = Describe(ex); return false; }
        }

        public double[] GetFixtureOffsetsMm(int fixture)
        {
            double[] result = new double[6];
            if (_gi == null || fixture < 1 || fixture > 9) return result;
            try
            {
                lock (_kmLock)
                {
                    var sp = _gi.SetupParams;
                    double toMm = sp.LengthUnits == CANON_UNITS.CANON_UNITS_MM ? 1.0 : HelmSettings.MmPerInch;
                    for (int ax = 0; ax < 6; ax++)
                        result[ax] = sp.GetParameter(5221 + (fixture - 1) * 20 + ax) * toMm;
                }
            }
            catch { }
            return result;
        }

        public double[] GetAxisOffsetsMm()
        {
            double[] result = new double[6];
            if (_gi == null) return result;
            try
            {
                lock (_kmLock)
                {
                    var sp = _gi.SetupParams;
                    double toMm = sp.LengthUnits == CANON_UNITS.CANON_UNITS_MM ? 1.0 : HelmSettings.MmPerInch;
                    result[0] = sp.X_AxisOffset * toMm;
                    result[1] = sp.Y_AxisOffset * toMm;
                    result[2] = sp.Z_AxisOffset * toMm;
                    result[3] = sp.A_AxisOffset * toMm;
                    result[4] = sp.B_AxisOffset * toMm;
                    result[5] = sp.C_AxisOffset * toMm;
                }
            }
            catch { }
            return result;
        }

        public bool SetAxisOffsetsMm(double[] mm)
        {
            if (_gi == null) { LastError = "Not connected to a KFLOP."; return false; }
            if (IsExecuting) { LastError = "Can't edit offsets while running."; return false; }
            try
            {
                var vals = new Dictionary<int, double>();
                lock (_kmLock)
                {
                    var sp = _gi.SetupParams;
                    double toMm = sp.LengthUnits == CANON_UNITS.CANON_UNITS_MM ? 1.0 : HelmSettings.MmPerInch;
                    for (int ax = 0; ax < 6; ax++)
                    {
                        double v = Math.Round((mm != null && ax < mm.Length ? mm[ax] : 0) / toMm, 4);
                        switch (ax)
                        {
                            case 0: sp.X_AxisOffset = v; break;
                            case 1: sp.Y_AxisOffset = v; break;
                            case 2: sp.Z_AxisOffset = v; break;
                            case 3: sp.A_AxisOffset = v; break;
                            case 4: sp.B_AxisOffset = v; break;
                            default: sp.C_AxisOffset = v; break;
                        }
                        sp.SetParameter(5211 + ax, v);
                        vals[5211 + ax] = v;
                    }
                    try { _gi.SaveVars(); } catch { }
                }
                PersistParams(vals);
                StartupLog.Write("offsets: G92 layer written directly (fold/migration)");
                return true;
            }
            catch (Exception ex) { LastError = Describe(ex); return false; }
        }

        public bool SetFixtureOffsetsMm(int fixture, double[] offsetsMm)
        {
            if (_gi == null) { LastError = "Not connected to a KFLOP."; return false; }
            if (fixture < 1 || fixture > 9) { LastError = "Fixture index must be 1..9."; return false; }
            if (IsExecuting) { LastError = "Can't edit offsets while running."; return false; }
            try
            {
                var vals = new Dictionary<int, double>();
                lock (_kmLock)
                {
                    var sp = _gi.SetupParams;
                    double toMm = sp.LengthUnits == CANON_UNITS.CANON_UNITS_MM ? 1.0 : HelmSettings.MmPerInch;
                    double[] org = new double[6];
                    for (int ax = 0; ax < 6; ax++)
                    {
                        org[ax] = Math.Round((offsetsMm != null && ax < offsetsMm.Length ? offsetsMm[ax] : 0) / toMm, 4);
                        vals[5221 + (fixture - 1) * 20 + ax] = org[ax];
                    }
                    _gi.SetOrigin(fixture, org[0], org[1], org[2], org[3], org[4], org[5]);
                    if (sp.OriginIndex == fixture)
                    {
                        sp.OriginIndex = -1;
                        _gi.ChangeFixtureNumber(fixture);
                    }
                    try { _gi.SaveVars(); } catch { }
                }
                PersistParams(vals);
                StartupLog.Write("fixture offsets: wrote G" + (fixture <= 6 ? (53 + fixture).ToString(CultureInfo.InvariantCulture) : "59." + (fixture - 6).ToString()));
                return true;
            }
            catch (Exception ex) { LastError = Describe(ex); return false; }
        }

        // ---- Soft limits ----
        public void PushSoftLimits()
        {
            lock (_limitGate) PushSoftLimitsCore();
        }

        // Real limits only on axes that are homed (or need no homing); the rest get +/-1e30.
        private void PushSoftLimitsCore()
        {
            if (_km == null || !Ready || _axisDefsPending) return;
            int homed = Cfg.HomedVar >= 0 ? _homedVarMask : _sessionHomedMask;
            int armed = 0;
            bool allOk = true;
            var I = CultureInfo.InvariantCulture;
            for (int ax = 0; ax < 6; ax++)
            {
                int ch = Cfg.AxisChannel[ax];
                if (ch < 0) continue;
                double countsPerMm = Cfg.CountsPerInch[ax] / HelmSettings.MmPerInch;
                bool arm = Cfg.SoftLimitAxisSet(ax) && (!Cfg.AxisHomeConfigured(ax) || ((homed >> ax) & 1) != 0);
                string pos = arm ? (Cfg.SoftLimitMaxMm[ax] * countsPerMm).ToString("F1", I) : "1e30";
                string neg = arm ? (Cfg.SoftLimitMinMm[ax] * countsPerMm).ToString("F1", I) : "-1e30";
                bool ok = CmdOk("SoftLimitPos" + ch.ToString() + "=" + pos) && CmdOk("SoftLimitNeg" + ch.ToString() + "=" + neg);
                int slave = Cfg.HomeSlaveCh[ax];
                if (ok && slave >= 0)
                    ok = CmdOk("SoftLimitPos" + slave.ToString() + "=" + pos) && CmdOk("SoftLimitNeg" + slave.ToString() + "=" + neg);
                if (!ok) allOk = false;
                else if (arm) armed |= 1 << ax;
            }
            if (allOk)
            {
                if (armed != _softArmedMask || !_softPushedOnce)
                    StartupLog.Write("soft limits: pushed, armed mask=" + armed.ToString() + " homed=" + homed.ToString());
                _softArmedMask = armed;
                _softPushedHomedMask = homed;
                _softPushedOnce = true;
            }
        }

        // Automatic re-push when idle, fenced off for 20 s after a lift.
        private void TryRepushLimitsIdle()
        {
            lock (_limitGate)
            {
                if (ActiveRun != RunKind.None || _homingActive) return;
                if (TickWindow.Within(Environment.TickCount, _liftFenceTick, 20000)) return;
                PushSoftLimitsCore();
            }
        }

        private void LiftSoftLimits()
        {
            lock (_limitGate)
            {
                _liftFenceTick = Environment.TickCount;
                for (int ax = 0; ax < 6; ax++)
                {
                    int ch = Cfg.AxisChannel[ax];
                    if (ch < 0) continue;
                    CmdOk("SoftLimitPos" + ch.ToString() + "=1e30");
                    CmdOk("SoftLimitNeg" + ch.ToString() + "=-1e30");
                    int slave = Cfg.HomeSlaveCh[ax];
                    if (slave >= 0)
                    {
                        CmdOk("SoftLimitPos" + slave.ToString() + "=1e30");
                        CmdOk("SoftLimitNeg" + slave.ToString() + "=-1e30");
                    }
                }
                _softArmedMask = 0;
            }
        }

        // ---- Tool table ----
        public void PushToolTable(IList<ToolRow> rows)
        {
            if (_gi == null) return;
            try
            {
                lock (_kmLock)
                {
                    var sp = _gi.SetupParams;
                    for (int i = 0; i < rows.Count; i++)
                    {
                        ToolRow r = rows[i];
                        sp.SetTool(i, r.Slot, r.Id, r.Length, r.Diameter, r.XOffset, r.YOffset);
                    }
                    _gi.ReadToolFile = true;
                }
            }
            catch (Exception ex) { LastError = Describe(ex); }
        }

        // Rewrites matching parameter lines of emc.var in the data folder.
        private void PersistParams(Dictionary<int, double> vals)
        {
            if (vals.Count == 0) return;
            try
            {
                string path = Path.Combine(Cfg.DataDir, "emc.var");
                if (!File.Exists(path)) return;
                string[] lines = File.ReadAllLines(path);
                for (int i = 0; i < lines.Length; i++)
                {
                    string[] parts = lines[i].Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    int num;
                    double v;
                    if (parts.Length >= 2 && int.TryParse(parts[0], out num) && vals.TryGetValue(num, out v))
                        lines[i] = num.ToString() + "\t" + v.ToString("F6", CultureInfo.InvariantCulture);
                }
                File.WriteAllLines(path, lines);
            }
            catch (Exception ex) { LastError = Describe(ex); }
        }

        private void StartCollecting() { lock (_lock) { _segs = new List<TorveFen.GCode.PathSeg>(); _planSecs = 0; _havePos = false;
            try { var sp=_gi.SetupParams; _ox=_gi.UserUnitsToInches(sp.X_OriginOffset+sp.X_AxisOffset); _oy=_gi.UserUnitsToInches(sp.Y_OriginOffset+sp.Y_AxisOffset); _oz=_gi.UserUnitsToInches(sp.Z_OriginOffset+sp.Z_AxisOffset); } catch { _ox=_oy=_oz=0;}
            _pathRev++; } }

        // ---- Approach trim ----
        // Number of leading rapids that only approach the start: zero-length rapids,
        // then a Z-only rapid followed by an XY rapid, then one XY rapid.
        public static int ApproachTrimCount(List<TorveFen.GCode.PathSeg> segs)
        {
            int n = 0;
            while (n < segs.Count && segs[n].Rapid
                   && Math.Abs(segs[n].X1 - segs[n].X0) < 0.001f
                   && Math.Abs(segs[n].Y1 - segs[n].Y0) < 0.001f
                   && Math.Abs(segs[n].Z1 - segs[n].Z0) < 0.001f)
                n++;
            if (n + 1 < segs.Count && segs[n].Rapid
                && Math.Abs(segs[n].X1 - segs[n].X0) < 0.001f
                && Math.Abs(segs[n].Y1 - segs[n].Y0) < 0.001f
                && segs[n + 1].Rapid)
            {
                if (Math.Abs(segs[n + 1].X1 - segs[n + 1].X0) > 0.001f || Math.Abs(segs[n + 1].Y1 - segs[n + 1].Y0) > 0.001f)
                    n++;
            }
            if (n < segs.Count && segs[n].Rapid)
            {
                if (Math.Abs(segs[n].X1 - segs[n].X0) > 0.001f || Math.Abs(segs[n].Y1 - segs[n].Y0) > 0.001f)
                    n++;
            }
            return n < segs.Count ? n : 0;
        }
    }
}
