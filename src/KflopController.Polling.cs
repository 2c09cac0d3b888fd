/*
 * Builds one machine snapshot per poll from a single bulk status read of the board, taken under
 * _kmLock while holding the board token. It folds that read into enable states, gantry-pair split
 * checks, following-error peaks, Kanalog output bits, the e-stop input and interpreter positions
 * converted to mm. After the lock is released, it updates the homed mask, pushes and audits soft
 * limits, counts disconnected polls and hands per-channel state to QuietTick. PollPositions
 * refreshes only positions between full polls. It reuses the offsets and the units flag that the
 * last connected Poll cached, so it depends on a prior connected snapshot. Both methods publish
 * positions into _lastMachMm/_lastWorkMm under _machMmLock.
 */
using System;
using System.Globalization;
using KMotion_dotNet;

namespace TorveFen
{
    /// <summary>KFLOP/Kanalog motion backend over the KMotion_dotNet DLL.</summary>
    public partial class KflopController : IMotionController, IDisposable
    {
        /// <summary>
        /// Clears the master and slave peak arrays together. Poll then raises each entry to the
        /// largest absolute following error seen since this reset.
        /// </summary>
        public void ResetFePeaks() { for (int i = 0; i < _fePeak.Length; i++) { _fePeak[i] = 0; _fePeakSlave[i] = 0; } }
        /// <summary>
        /// Returns a copy, so callers cannot change the peaks that Poll keeps updating.
        /// </summary>
        public double[] FePeaks() { return (double[])_fePeak.Clone(); }
        public double[] FeSlavePeaks() { return (double[])_fePeakSlave.Clone(); }
        /// <summary>
        /// True in every quiet state other than QS_ACTIVE.
        /// </summary>
        public bool QuietSleeping { get { return _quietState != QS_ACTIVE; } }
        public bool QuietUiHold { set { _quietUiHold = value; } }
        public bool EStopPressed { get { return _estopPressed; } }
        /// <summary>
        /// The sequence number rises on every note, so a consumer can tell a new notice from an old
        /// one even when the text repeats.
        /// </summary>
        void EStopNote(string s) { _estopNotice = s; _estopNoticeSeq++; StartupLog.Write("e-stop: " + s); }
        void QuietNote(string s) { _quietNotice = s; _quietNoticeSeq++; StartupLog.Write("quiet idle: " + s); }
        void QuietStamp() { _quietActivityTick = Environment.TickCount; }

        /// <summary>Polling snapshot (~10Hz).</summary>
        public MachineSnapshot Poll()
        {
            // Returned with its defaults whenever the controller is not ready, so Connected stays
            // false.
            MachineSnapshot s = new MachineSnapshot();
            if (!Ready) { if (++_reinitTick >= 20) { _reinitTick = 0; BeginInit(); } return s; } // bad init → retry every 2s, never strand the machine
            int[] chs = Cfg.ServoChannels;
            double[] pos = new double[chs.Length], dest = new double[chs.Length];
            bool[] en = new bool[chs.Length];
            // NaN marks channels that were not read, either because the board was not reached or
            // because the channel lies past the status arrays. QuietTick receives these values as
            // they are.
            for (int i = 0; i < pos.Length; i++) { pos[i] = double.NaN; dest[i] = double.NaN; }
            // ehmObserved stays -1 when no status was read or when the e-stop bit is neither a
            // Kanalog input nor a KFLOP bit.
            int threadActive = 0, kanalogInputs = 0, ehmObserved = -1;
            const int busyToken = 50; // ms to wait for the board token
            try
            {
                lock (_kmLock) // _km touched only under this lock
                {
                    // Any result other than KMOTION_LOCKED goes to the else branch, which drops
                    // the cached board identity.
                    if (_km.WaitToken(busyToken) == KMOTION_TOKEN.KMOTION_LOCKED)
                    {
                        KM_MainStatus st;
                        // The finally block releases the token as soon as the status is copied,
                        // and everything below works from the local st.
                        try { st = _km.GetStatus(false); } // we own the token → bulk read
                        finally { try { _km.ReleaseToken(); } catch { } }
                        s.Connected = true;
                        // An axis with no channel (-1) is reported as disabled.
                        for (int i = 0; i < 6; i++) s.En[i] = Cfg.AxisChannel[i] >= 0 && st.GetAxisEnabled(Cfg.AxisChannel[i]) != 0;
                        int splitMask = 0;
                        for (int i = 0; i < 6; i++)
                        {
                            int mCh = Cfg.AxisChannel[i], sCh = Cfg.HomeSlaveCh[i];
                            bool mEn = mCh >= 0 && st.GetAxisEnabled(mCh) != 0;
                            bool sEn = sCh >= 0 && st.GetAxisEnabled(sCh) != 0;
                            // Any poll where the pair agrees resets the dwell counter to zero.
                            if (!GantryPairSplitObserved(mCh, sCh, mEn, sEn, _quietState == QS_ACTIVE))
                            {
                                _pairSplitPolls[i] = 0;
                            }
                            else
                            {
                                // A single frame of disagreement is not actionable; the split
                                // must persist over three consecutive polls.
                                splitMask |= 1 << i;
                                // For example, a split seen on three polls in a row disables both
                                // motors on the third. If the pair agrees on the second poll,
                                // counting starts again from zero.
                                if (++_pairSplitPolls[i] >= 3)
                                {
                                    _pairSplitPolls[i] = 0;
                                    // The still-enabled channel goes into 'lost' and the disabled
                                    // one into 'kept', which matches the log wording 'kept dropped
                                    // while lost was still driving'.
                                    string lost = mEn ? ("master ch" + mCh) : ("slave ch" + sCh);
                                    string kept = mEn ? ("slave ch" + sCh) : ("master ch" + mCh);
                                    StartupLog.Write("GANTRY PAIR SPLIT on " + HelmSettings.AxisNames[i] + " — " + kept + " dropped while " + lost + " was still driving. Disabling BOTH: one motor must never push this beam alone.");
                                    // The slave is disabled before the master, and each command is
                                    // bounded to 250 ms.
                                    CmdOkBounded("DisableAxis" + sCh, 250);
                                    CmdOkBounded("DisableAxis" + mCh, 250);
                                    // The disable shows in this snapshot at once instead of
                                    // waiting for the next status read.
                                    s.En[i] = false;
                                    LastError = HelmSettings.AxisNames[i] + " gantry: one motor dropped, so BOTH were disabled — a single motor must never drive the beam. Run INIT to re-enable.";
                                }
                            }
                        }
                        // Records every axis split on this poll, including those that have not yet
                        // reached the three-poll threshold.
                        _pairSplitMask = splitMask;
                        try
                        {
                            // Following error is produced only for enabled axes whose channel lies
                            // inside both status arrays. For example, destination 1000 and
                            // position 992 give 8 counts.
                            for (int i = 0; i < 6; i++) { int ch = Cfg.AxisChannel[i]; s.FollowErrCounts[i] = ch >= 0 && s.En[i] && st.Destination != null && st.Position != null && ch < st.Destination.Length && ch < st.Position.Length ? (st.Destination[ch] - st.Position[ch]) : double.NaN; // commanded-actual (counts)
                                s.DestCounts[i] = ch >= 0 && st.Destination != null && ch < st.Destination.Length ? st.Destination[ch] : double.NaN;
                                { double a = Math.Abs(s.FollowErrCounts[i]); if (!double.IsNaN(a) && a > _fePeak[i]) _fePeak[i] = a; } // window peak
                                // Keeps the last real value, so a later NaN (axis disabled) does
                                // not erase it.
                                if (!double.IsNaN(s.FollowErrCounts[i])) _feLastGood[i] = s.FollowErrCounts[i];
                                { int sch = Cfg.HomeSlaveCh[i]; s.FollowErrSlaveCounts[i] = sch >= 0 && st.Destination != null && st.Position != null && sch < st.Destination.Length && sch < st.Position.Length ? (st.Destination[sch] - st.Position[sch]) : double.NaN; double fa = Math.Abs(s.FollowErrSlaveCounts[i]); if (!double.IsNaN(fa) && fa > _fePeakSlave[i]) _fePeakSlave[i] = fa; } }
                        }
                        catch { }
                        // Mid-run axis-drop detection: 2 polls debounce a single I/O blip.
                        int enMask = 0; for (int i = 0; i < 6; i++) if (s.En[i]) enMask |= 1 << i;
                        // Bits that were set on the last poll and are clear now are axes that just
                        // dropped. For example, last 0b011 and now 0b001 give 0b010, which is the
                        // second axis.
                        LogAxisDrops(_lastEnMask & ~enMask, s, st.KanalogBitsStateInputs);
                        _lastEnMask = enMask;
                        if (ActiveRun == RunKind.Job || ActiveRun == RunKind.Mdi)
                        {
                            // Compares against the axes enabled when the run started, not against
                            // the previous poll.
                            int dropped = _runEnabledMask & ~enMask;
                            // The drop must be seen on two consecutive polls, and the counter
                            // resets as soon as no axis is missing.
                            if (dropped != 0 && ++_axisFaultPolls >= 2)
                            {
                                _axisFaultPolls = 0;
                                string which = "";
                                // Joins the axis names with '+', for example "X+Z".
                                for (int i = 0; i < 6; i++) if ((dropped >> i & 1) != 0) which += (which.Length > 0 ? "+" : "") + HelmSettings.AxisNames[i];
                                ForceCompleteRun(which + " axis drive dropped mid-run (servo fault or disabled) — run stopped.", -2);
                            }
                            else if (dropped == 0) _axisFaultPolls = 0;
                            int hr = _haltRequestTick;
                            // The subtraction runs in unchecked int arithmetic, so the 5000 ms
                            // test still holds when TickCount wraps.
                            if (hr != 0 && Environment.TickCount - hr > 5000) { _haltRequestTick = 0; ForceCompleteRun("STOP was not confirmed by the interpreter — run state cleared; verify motion has stopped.", 1005); }
                        }
                        else { _axisFaultPolls = 0; _haltRequestTick = 0; }
                        s.StopImmediateState = st.StopImmediateState;
                        // The tool change is due while the configured thread's bit is set in
                        // ThreadActive.
                        s.ToolChangeDue = (st.ThreadActive & (1 << Cfg.ToolChangeThread)) != 0;
                        _lastThreadActive = st.ThreadActive;
                        // Kanalog output bits are numbered from 144, so bit 152 is shift 8. Only
                        // the light and direction bits are range-checked against 144..167.
                        s.SpindleOn = (st.KanalogBitsStateOutputs >> (Cfg.BitSpindleOn - 144) & 1) != 0;
                        s.Vacuum = (st.KanalogBitsStateOutputs >> (Cfg.BitVacuum - 144) & 1) != 0;
                        s.Dust    = (st.KanalogBitsStateOutputs >> (Cfg.BitDust - 144) & 1) != 0;
                        if (Cfg.BitLight >= 144 && Cfg.BitLight <= 167)
                            s.Light = (st.KanalogBitsStateOutputs >> (Cfg.BitLight - 144) & 1) != 0;
                        _spindleWasOn = s.SpindleOn;
                        // The raw e-stop level comes from the Kanalog input word or from a KFLOP
                        // bit, depending on where the configured bit lies.
                        if (EStopWatch.IsKanalogInput(Cfg.EStopBit))
                            ehmObserved = EStopWatch.RawFromKanalog(st.KanalogBitsStateInputs, Cfg.EStopBit);
                        else if (EStopWatch.IsKflopBit(Cfg.EStopBit))
                            ehmObserved = st.GetKFlopBitState(Cfg.EStopBit);
                        threadActive = st.ThreadActive;
                        kanalogInputs = st.KanalogBitsStateInputs;
                        // Per-axis live state in identical order to 'chs'.
                        for (int i = 0; i < chs.Length; i++) { int ch = chs[i]; en[i] = st.GetAxisEnabled(ch) != 0;
                            if (st.Position != null && ch < st.Position.Length) pos[i] = st.Position[ch];
                            if (st.Destination != null && ch < st.Destination.Length) dest[i] = st.Destination[ch]; }
                        // Board identity is read once per connection. Both the no-token branch and
                        // the exception handler clear _boardId, so it is read again on the next
                        // connect.
                        if (_boardId == null)
                        {
                            int usbLoc = -1;
                            try { usbLoc = _km.GetUSBLocation(); _boardId = BoardString(usbLoc); }
                            catch { _boardId = "?"; }
                            TryReadKognaSerial(usbLoc);
                            // LastError is saved and restored around WriteRead, so a failed
                            // version query leaves no visible error.
                            try { string savedErr = LastError; string fwv = WriteRead("Version"); LastError = savedErr;
                                if (!string.IsNullOrEmpty(fwv)) StartupLog.Write("board: firmware \"" + fwv.Trim() + "\" · KMotion install " + Cfg.KMotionInstallDir + " — a version mismatch is fixed by flashing via KMotion.exe"); }
                            catch { } // version read is advisory — never let it fault the poll
                        }
                        s.BoardId = _boardId;
                        // The interpreter reports positions in its current user units, either
                        // inches or mm.
                        double x = 0.0, y = 0.0, z = 0.0, a4 = 0.0, b5 = 0.0, c6 = 0.0; _gi.ReadCurInterpreterPosition(ref x, ref y, ref z, ref a4, ref b5, ref c6);
                        double toMm = HelmSettings.MmPerInch; // fallback: inches
                        try
                        {
                            KM_Interpreter.KM_Interpreter_SetupParams sp = _gi.SetupParams;
                            bool metric = sp.LengthUnits == CANON_UNITS.CANON_UNITS_MM;
                            toMm = metric ? 1.0 : HelmSettings.MmPerInch;
                            s.MetricMode = metric;
                            s.AbsMode = sp.DistanceMode == DISTANCE_MODE.MODE_ABSOLUTE; // G90/G91
                            int fi = sp.OriginIndex;
                            // When OriginIndex is below 1, parameter 5220 is tried instead. Any
                            // result outside 1..9 is shown as fixture 1.
                            if (fi < 1) { try { fi = (int)sp.GetParameter(5220); } catch { } }    // fallback: active fixture parameter
                            s.FixtureIndex = (fi >= 1 && fi <= 9) ? fi : 1; // G54..G59.3
                            // CurrentToolSlot/SelectedToolSlot are tool-DB indexes, not slot
                            // numbers; they are converted through the loaded DB rows.
                            s.ToolSlot = ToolSlotFromIndex(sp, sp.CurrentToolSlot, sp.SelectedToolSlot);
                            s.SelectedToolSlot = ToolSlotFromIndex(sp, sp.SelectedToolSlot, sp.CurrentToolSlot);
                            // Machine position is work position plus origin offset plus axis
                            // offset, scaled to mm. For example, in inch mode x=1 with origin
                            // offset 2 gives 3 × MmPerInch.
                            s.MachPos[0] = (x + sp.X_OriginOffset + sp.X_AxisOffset) * toMm;
                            s.MachPos[1] = (y + sp.Y_OriginOffset + sp.Y_AxisOffset) * toMm;
                            s.MachPos[2] = (z + sp.Z_OriginOffset + sp.Z_AxisOffset + sp.ToolLengthOffset) * toMm; // machine = work + tool length
                            s.MachPos[3] = (a4 + sp.A_OriginOffset + sp.A_AxisOffset) * toMm;
                            s.MachPos[4] = (b5 + sp.B_OriginOffset + sp.B_AxisOffset) * toMm;
                            s.MachPos[5] = (c6 + sp.C_OriginOffset + sp.C_AxisOffset) * toMm;
                        }
                        catch { double[] w = { x, y, z, a4, b5, c6 }; for (int i = 0; i < 6; i++) s.MachPos[i] = w[i] * toMm; } // offsets transiently unreadable → assume none
                        s.Pos[0] = x * toMm; s.Pos[1] = y * toMm; s.Pos[2] = z * toMm;
                        s.Pos[3] = a4 * toMm; s.Pos[4] = b5 * toMm; s.Pos[5] = c6 * toMm; // interp positions in user units; display in mm
                        // If SetupParams throws, toMm keeps its inch fallback and this flag caches
                        // inches.
                        _interpMetric = toMm == 1.0; // PollPositions consumes the cached units
                        // The last argument marks live motion that is neither held nor simulated.
                        UpdateActualFeed(s.Pos[0], s.Pos[1], s.Pos[2], st.StopImmediateState == 0 && !_cm.IsSimulation);
                        _heldNow = st.StopImmediateState > 0;
                        // The physical line advances only during live job motion, and negative
                        // line numbers are ignored.
                        try { if (ActiveRun == RunKind.Job && st.StopImmediateState == 0 && !_cm.IsSimulation) { int pl = _gi.SetupParams.CurrentLine; if (pl >= 0) _physLine = pl; } }
                        catch { }
                        // PollPositions writes these same fields, so both writers share this lock
                        // and stamp the tick.
                        lock (_machMmLock)
                        {
                            for (int i = 0; i < 6; i++)
                            {
                                _lastMachMm[i] = s.MachPos[i];
                                _lastWorkMm[i] = s.Pos[i];
                            }
                            _lastMachMmTick = Environment.TickCount;
                        }
                        if (Cfg.BitSpindleDir >= 144 && Cfg.BitSpindleDir <= 167)
                            s.SpindleCcw = _spindleCcw = (st.KanalogBitsStateOutputs >> (Cfg.BitSpindleDir - 144) & 1) != 0;
                        if (HomeDiagLog)
                        {
                            int inBits = st.KanalogBitsStateInputs;
                            // Reads Kanalog input bits 9 and 8, which the log labels 137 and 136.
                            // A line is logged only when either bit changes.
                            int homeX = inBits >> 9 & 1, homeY = inBits >> 8 & 1;
                            int homeBits = homeX | homeY << 1;
                            if (homeBits != _lastHomeBits)
                            {
                                _lastHomeBits = homeBits;
                                StartupLog.Write("home bits: bit137(X)=" + homeX + " bit136(Y)=" + homeY + " | X=" + x.ToString("F1", CultureInfo.InvariantCulture) + " Y=" + y.ToString("F1", CultureInfo.InvariantCulture));
                            }
                        }
                    }
                    else { _boardId = null; _kognaSerialTried = false; _kognaLicenseSerial = null; _estopBaseline = false; } // no token → board gone; re-read identity (+license serial) on next connect
                } // lock (_kmLock)
                // Pending axis definitions take priority over the watchdog install on the same
                // poll. The e-stop tick receives -1 when no level was read.
                if (s.Connected)
                {
                    if (_axisDefsPending) ApplyAxisDefsAsync();
                    else if (Cfg.JogWatchdog && !_wdLoaded) EnsureBoardWatchdog();
                    PhysicalEStopTick(ehmObserved);
                }
            }
            catch (Exception) { s.Connected = false; _boardId = null; _kognaSerialTried = false; _kognaLicenseSerial = null; try { lock (_kmLock) _km.ReleaseToken(); } catch { } } // DLL stall / comms blip → "not connected"; never leak the token

            // These fields are copied whether or not the board answered.
            s.HomingActive = _homingActive; s.ThreadStarved = ThreadStarved;
            s.EStopPressed = _estopPressed; s.EStopNotice = _estopNotice;
            s.EStopNoticeSeq = _estopNoticeSeq;

            if (s.Connected)
            {
                _disconnectTicks = 0;
                int effMask;
                if (Cfg.HomedVar >= 0)
                {
                    // When a persistent homed variable is configured, it is re-read every fifth
                    // connected poll. A missing or unparsable reply keeps the previous mask.
                    if (++_homedVarTick >= 5) { _homedVarTick = 0; int v; string r = WriteRead("GetPersistDec " + Cfg.HomedVar); if (r != null && int.TryParse(r.Trim(), out v)) _homedVarMask = v; }
                    effMask = _homedVarMask;
                }
                else effMask = _sessionHomedMask;
                // Bit i of the mask marks axis i as homed.
                for (int i = 0; i < 6; i++) s.Homed[i] = (effMask >> i & 1) != 0;
                // Push soft limits on the first connected poll, then whenever the homed set changes.
                if (!_axisDefsPending && !_homingActive)
                {
                    // Skipped while axis definitions are pending or homing runs, so limits are
                    // never pushed against a half-configured board.
                    if (!_softPushedOnce || effMask != _softPushedHomedMask)
                        PushSoftLimits();
                }
                // Audits once every 25 connected polls, only when no run or homing is active and
                // at least 20 s have passed since _liftFenceTick.
                if (++_softAuditTick >= 25)
                {
                    _softAuditTick = 0;
                    if (_softArmedMask != 0 && ActiveRun == RunKind.None
                        && !_homingActive
                        && TickWindow.Elapsed(Environment.TickCount, _liftFenceTick, 20000))
                    {
                        // Only the first armed axis is checked on each audit. An unreadable reply
                        // also ends the check.
                        for (int i = 0; i < 6; i++)
                            if ((_softArmedMask >> i & 1) != 0) // one read per audit, idle-only
                            {
                                string r = WriteRead("SoftLimitPos" + Cfg.AxisChannel[i]);
                                double got;
                                if (r == null || !double.TryParse(r.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out got)) break;
                                // Converts the mm limit to counts. For example, at 1000 counts per
                                // mm a 500 mm limit expects 500000, and a difference of more than
                                // 2 counts counts as wiped.
                                double exp = Cfg.SoftLimitMaxMm[i] * (Cfg.CountsPerInch[i] / HelmSettings.MmPerInch);
                                if (Math.Abs(got - exp) > 2.0)
                                {
                                    StartupLog.Write("soft limits: BOARD LIMITS WIPED behind the host (axis " + HelmSettings.AxisNames[i] + " reads " + r.Trim() + ", expected " + exp.ToString("F1", CultureInfo.InvariantCulture) + ") — re-pushing");
                                    // Clearing the armed mask turns the indicator off until the
                                    // re-push arms the axes again.
                                    _softArmedMask = 0;
                                    TryRepushLimitsIdle();
                                }
                                break;
                            }
                    }
                }
                // Lit only when every axis with configured limits is armed.
                bool limSet = false, limVerified = true;
                // Axes without configured limits are ignored. If no axis has limits, the indicator
                // stays off.
                for (int i3 = 0; i3 < 6; i3++) { if (Cfg.SoftLimitAxisSet(i3)) { limSet = true; if ((_softArmedMask >> i3 & 1) == 0) limVerified = false; } }
                s.SoftLimitsArmed = limSet && limVerified;
            }
            else if (_lastPollConnected || _disconnectTicks > 0) // sustained loss = board reboot/power-cycle: homes are gone on the board
            {
                // The counter starts only after a connected poll and resets on reconnect. Twenty
                // missed polls clear the session homes and the watchdog state and stop any job or
                // MDI run.
                if (++_disconnectTicks >= 20) // ~2s no status → treat as reset
                {
                    _disconnectTicks = 0;
                    _sessionHomedMask = 0;
                    _wdLoaded = false; _wdFailCount = 0; // next connect gets a fresh watchdog install attempt
                    if (ActiveRun == RunKind.Job || ActiveRun == RunKind.Mdi)
                        ForceCompleteRun("board connection lost mid-run — run stopped.", -2);
                }
            }
            _lastPollConnected = s.Connected;

            // Receives per-channel arrays in the order of ServoChannels, with NaN for values that
            // were not read.
            QuietTick(s, chs, pos, dest, en, threadActive, kanalogInputs);

            return s;
        }

        // Positions between full polls, keeping the last polled offsets.
        public MachineSnapshot PollPositions(MachineSnapshot last)
        {
            // Null tells the caller to keep its existing snapshot. It is also returned on any
            // exception.
            if (!Ready || last == null || !last.Connected) return null;
            try
            {
                double x = 0.0, y = 0.0, z = 0.0, a4 = 0.0, b5 = 0.0, c6 = 0.0;
                // Only the interpreter position is read here, under the same lock as the full
                // poll.
                lock (_kmLock) _gi.ReadCurInterpreterPosition(ref x, ref y, ref z, ref a4, ref b5, ref c6);
                double toMm = _interpMetric ? 1.0 : HelmSettings.MmPerInch;
                MachineSnapshot s = last.Clone();
                double[] axr = { x * toMm, y * toMm, z * toMm, a4 * toMm, b5 * toMm, c6 * toMm };
                for (int i = 0; i < 6; i++)
                {
                    // For example, machine 110 and work 10 give an offset of 100, so a new work
                    // value of 12 becomes machine 112.
                    double off = last.MachPos[i] - last.Pos[i]; // hold last accepted offsets
                    s.Pos[i] = axr[i];
                    s.MachPos[i] = axr[i] + off;
                }
                lock (_machMmLock)
                {
                    for (int i = 0; i < 6; i++)
                    {
                        _lastMachMm[i] = s.MachPos[i];
                        _lastWorkMm[i] = s.Pos[i];
                    }
                    _lastMachMmTick = Environment.TickCount;
                }
                return s;
            }
            catch { return null; }
        }
        /// <summary>
        /// Wraps the backing flag that Poll writes and PollPositions and UserUnitsToMm read.
        /// </summary>
        bool _interpMetric { get { return _interpMetricFlag; } set { _interpMetricFlag = value; } }

        // G20/G21 flip the interpreter's length units mid-run; cache won't follow between polls.
        double UserUnitsToMm()
        {
            // Reads the units live so that a G20/G21 change is seen at once. On an exception it
            // falls back to the cached flag.
            try
            {
                lock (_kmLock)
                    return _gi.SetupParams.LengthUnits == CANON_UNITS.CANON_UNITS_MM ? 1.0 : HelmSettings.MmPerInch;
            }
            catch { return _interpMetricFlag ? 1.0 : HelmSettings.MmPerInch; }
        }

        /// <summary>
        /// Returns -1 for a negative index, for both indexes zero with no tool length offset, for a
        /// tool number of 0 or less, or when the lookup throws.
        /// </summary>
        static int ToolSlotFromIndex(KM_Interpreter.KM_Interpreter_SetupParams sp, int index, int otherIndex)
        {
            // Interpreter tool indexes are pointers into the loaded tool DB; the slot
            // is the tool number of that row.
            try
            {
                if (index < 0) return -1;
                // Both pointers at index 0 with no tool length offset means "no slot".
                if (index == 0 && otherIndex == 0 && Math.Abs(sp.ToolLengthOffset) < 1e-12)
                    return -1;
                int tool = 0, pocket = 0;
                double oz = 0, cr = 0, length = 0, dia = 0;
                sp.GetTool(index, ref tool, ref pocket, ref oz, ref cr, ref length, ref dia);
                return tool > 0 ? tool : -1;
            }
            catch { return -1; }
        }

        /// <summary>
        /// A pure check with no side effects. It is true only when both channels are configured,
        /// quiet idle is active and exactly one of the pair is enabled.
        /// </summary>
        public static bool GantryPairSplitObserved(int masterCh, int slaveCh,
            bool masterEnabled, bool slaveEnabled, bool quietActive)
        {
            // A transient enable/disable mismatch is NOT a completed split fault.
            // The poll code applies a three-poll dwell before any disable/notice/
            // LastError side effect.
            if (masterCh < 0 || slaveCh < 0) return false; // axis has no second motor
            // Split detection is only active while quiet idle is not sleeping; the poll passes
            // _quietState == QS_ACTIVE here.
            if (!quietActive) return false;
            // For example, master enabled and slave disabled gives true, while both enabled or
            // both disabled give false.
            return masterEnabled != slaveEnabled;
        }
    }
}
