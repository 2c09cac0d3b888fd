/*
 * Runs a quiet-idle state machine and host-side jogging for a motion board. QuietTick is driven
 * once per poll with a MachineSnapshot and per-channel arrays. After enough idle time it
 * de-energizes the axes (rest) or also opens an amp relay bit (sleep), watches encoder drift while
 * they are off, and checks after each wake that the axes came back, escalating to re-enables, a UI
 * INIT request and finally a session lockout. QuietWakeForMotion, guarded by _quietWakeLock, is
 * the single wake path for the tick, jogs and QuietWakeAsync. SetAxisJog records jog intent under
 * _jogLock and clamps it toward soft limits and the Z bed floor. JogGuardLoop resends that intent,
 * heartbeats a firmware persistence variable and stops all jogs when UI assertions go stale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using KMotion_dotNet;

namespace TorveFen
{
    public partial class KflopController : IMotionController, IDisposable
    {
        /// <summary>
        /// Steps run in a fixed order: publish notice counters, handle disconnect, detect commanded
        /// motion, honour the e-stop latch, decide whether anything demands wakefulness, then
        /// either service a resting or sleeping board (external wake, drift, escalation) or run the
        /// post-wake verify ladder and consider going to rest.
        /// </summary>
        private void QuietTick(MachineSnapshot snap, int[] chans, double[] pos, double[] dest,
                               bool[] en, int threadActive, int inputs)
        {
            snap.QuietNotice = _quietNotice;
            snap.QuietNoticeSeq = _quietNoticeSeq;
            snap.QuietRunInitSeq = _quietRunInitSeq;
            // With no link, the state is forced to active and the verify ladder is cleared, so a
            // reconnect starts awake with no stale recovery pending.
            if (!snap.Connected)
            {
                _quietState = QS_ACTIVE;
                QuietStamp();
                _quietVerifyPending = false;
                _quietVerifyPolls = 0;
                _quietVerifyStage = 0;
                return;
            }

            bool cmdMoved = false;
            // Seeded on the first tick or when the channel count changes, so the first comparison
            // sees no motion.
            if (_quietLastDest == null || _quietLastDest.Length != chans.Length)
                _quietLastDest = (double[])dest.Clone();
            for (int i = 0; i < chans.Length; i++)
            {
                // A destination change of more than 0.5 counts as commanded motion; NaN on either
                // side is ignored. For example 1000.0 to 1000.4 is not motion, but 1000.0 to
                // 1001.0 is.
                if (!double.IsNaN(dest[i]) && !double.IsNaN(_quietLastDest[i]) && Math.Abs(dest[i] - _quietLastDest[i]) > 0.5)
                    cmdMoved = true;
                _quietLastDest[i] = dest[i];
            }
            bool allOn = true, anyOn = false;
            // For an empty en array allOn stays true and anyOn stays false.
            foreach (bool b in en) { if (b) anyOn = true; else allOn = false; }

            // E-stop latch: cleared once any axis is enabled again (INIT).
            if (_estopLatched)
            {
                // While latched, quiet idle is frozen awake at stage 0 until some axis reports
                // enabled again.
                if (anyOn)
                {
                    _estopLatched = false;
                    _quietState = QS_ACTIVE;
                    QuietStamp();
                    StartupLog.Write("e-stop: axes re-enabled (INIT) — latch cleared, quiet idle live again");
                }
                else
                {
                    snap.QuietSleeping = false;
                    snap.QuietStage = 0;
                    QuietStamp();
                    return;
                }
            }

            // The operator wants this machine awake the moment anything is live — never rest under a job, a homing/probe, a held jog,
            // a tripped limit, or a UI assertion.
            bool anyJogHeld = false;
            lock (_jogLock) { for (int j = 0; j < _desiredJog.Length; j++) if (_desiredJog[j] != 0) { anyJogHeld = true; break; } }
            // Maps the jog watchdog thread number 1..7 to its bit, so that thread does not block
            // rest. With watchdog thread 3 and threadActive 0x09, 0x09 & ~0x08 & 0xFE is 0, so no
            // unexpected thread; bit 0 is always masked out.
            int homeBit = Cfg.JogWatchdogThread >= 1 && Cfg.JogWatchdogThread <= 7 ? 1 << Cfg.JogWatchdogThread : 0;
            bool threadUnexpected = (threadActive & ~homeBit & 0xFE) != 0;
            bool limitTripped = QuietIdle.AnyLimitTripped(inputs, Cfg.HomeBit, Cfg.AxisChannel, Cfg.HomeSwitchActiveLow);
            // Any one of these blocks rest, including an axis that is not enabled. The idle clock
            // is re-stamped only while active, so a resting board is not refreshed here.
            bool mustBeAwake = cmdMoved || anyJogHeld || snap.HomingActive || _probeSeqActive || _probeActive
                               || ActiveRun != RunKind.None || snap.SpindleOn || snap.StopImmediateState != 0
                               || snap.ToolChangeDue || threadUnexpected || _quietUiHold || !allOn;
            if (mustBeAwake && _quietState == QS_ACTIVE) QuietStamp();

            bool restOn = Cfg.QuietIdleEnabled;
            // Sleep needs a configured amp relay bit; with a negative bit, only rest is possible.
            bool sleepOn = Cfg.QuietSleepEnabled && Cfg.QuietIdleAmpBit >= 0;
            double restSec = QuietIdle.EffectiveRestSeconds(Cfg.QuietIdleMinutes, -1);
            // The sleep threshold is derived with the rest time when rest is on, and with 0 when
            // it is off.
            double sleepSec = QuietIdle.SleepThresholdSeconds(Cfg.QuietSleepMinutes, Cfg.QuietIdleAmpBit, restOn ? restSec : 0);
            // Int tick subtraction keeps the elapsed time correct across a TickCount wrap.
            double idleSec = (Environment.TickCount - _quietActivityTick) / 1000.0;

            if (_quietState != QS_ACTIVE)
            {
                snap.QuietSleeping = true;
                snap.QuietStage = _quietState == QS_SLEEPING ? 2 : 1;
                // Axes re-enabled outside this client (INIT?) — adopt awake.
                if (anyOn)
                {
                    if (Cfg.QuietRestInhibitBit >= 0) CmdOkBounded("SetBit" + Cfg.QuietRestInhibitBit, 250);
                    if (_quietState == QS_SLEEPING && Cfg.QuietIdleAmpBit >= 0) CmdOkBounded("SetBit" + Cfg.QuietIdleAmpBit, 250);
                    _quietState = QS_ACTIVE;
                    QuietStamp();
                    snap.QuietSleeping = false;
                    snap.QuietStage = 0;
                    StartupLog.Write("quiet idle: axes re-enabled externally (INIT?) — adopted awake");
                    return;
                }
                // Drift check: during the 4000 ms grace after resting starts, the verdict uses the
                // offset from the sleep position; afterwards it uses the offset from the rebased
                // position. Axes with a drift limit of 0 or less, or a NaN position, are skipped.
                // Only the first waking axis is reported per tick.
                if (_quietSleepPos != null && _quietBase != null && _quietDriftLim != null)
                {
                    bool grace = Environment.TickCount - _quietSleepTick <= 4000;
                    for (int i = 0; i < chans.Length && i < _quietSleepPos.Length; i++)
                    {
                        if (double.IsNaN(pos[i]) || _quietDriftLim[i] <= 0) continue;
                        var verdict = QuietIdle.DriftVerdict(grace, pos[i] - _quietSleepPos[i], pos[i] - _quietBase[i], _quietDriftLim[i]);
                        if (verdict == QuietIdle.Drift.Rebase) { _quietBase[i] = pos[i]; continue; }
                        if (verdict != QuietIdle.Drift.Wake) continue;
                        // The reported distance uses the same reference as the verdict: the sleep
                        // position inside grace, the base afterwards.
                        double mm = Math.Abs(pos[i] - (grace ? _quietSleepPos[i] : _quietBase[i])) * QuietIdle.CountsToMm(chans[i], Cfg.AxisChannel, Cfg.HomeSlaveCh, Cfg.CountsPerInch);
                        _quietStrikes++;
                        string who = QuietAxisName(chans[i]);
                        QuietWakeForMotion("drift on " + who);
                        // The strike count is not reset here, so a second drift wake in the same
                        // session locks quiet idle out.
                        if (_quietStrikes >= 2)
                        {
                            _quietLockout = true;
                            QuietNote(who + " moved " + mm.ToString("0.00", CultureInfo.InvariantCulture) + " mm while the motors were resting — this axis does not hold position unpowered. Motors re-engaged; QUIET IDLE is OFF for this session.");
                        }
                        else
                            QuietNote(who + " moved " + mm.ToString("0.00", CultureInfo.InvariantCulture) + " mm while the motors were resting — motors re-engaged. If this happens again, QUIET IDLE turns itself off for the session.");
                        break;
                    }
                }
                // Rest escalates to sleep once idle passes the sleep threshold. The state is
                // rechecked under the wake lock because a concurrent wake may already have made it
                // active.
                if (_quietState == QS_RESTING && QuietIdle.MayEscalate(sleepOn, _quietLockout, _quietSleepLockout, snap.Connected, true, Cfg.QuietIdleAmpBit, idleSec, sleepSec))
                {
                    lock (_quietWakeLock)
                    {
                        if (_quietState == QS_RESTING)
                        {
                            bool ok = true;
                            foreach (string c in QuietIdle.EscalateCommands(Cfg.QuietIdleAmpBit))
                                if (!CmdOkBounded(c, 250)) { ok = false; break; }
                            if (ok)
                            {
                                // A new sleep position and tick restart the drift grace window
                                // from the moment the relay opened.
                                _quietSleepPos = (double[])pos.Clone();
                                _quietSleepTick = Environment.TickCount;
                                _quietState = QS_SLEEPING;
                                snap.QuietStage = 2;
                                StartupLog.Write("quiet idle: SLEEP — amp relay bit " + Cfg.QuietIdleAmpBit + " opened after "
                                    + idleSec.ToString("0", CultureInfo.InvariantCulture) + " s idle (dead quiet; encoders stay live, any touch wakes)");
                            }
                            else
                            {
                                // If any escalate command is refused, wake commands are sent
                                // regardless of their own results, and quiet idle is locked out
                                // for the session.
                                foreach (string c in QuietIdle.WakeCommands(chans, Cfg.HomeSlaveCh, Cfg.QuietIdleAmpBit, Cfg.QuietRestInhibitBit))
                                    CmdOkBounded(c, 250);
                                _quietState = QS_ACTIVE;
                                QuietStamp();
                                snap.QuietSleeping = false;
                                snap.QuietStage = 0;
                                _quietLockout = true;
                                QuietNote("the board refused the sleep relay command — motors re-engaged. QUIET IDLE is OFF for this session.");
                            }
                        }
                    }
                }
                return;
            }

            // Awake: is a post-wake recovery chain running?
            if (_quietVerifyPending)
            {
                snap.QuietSleeping = true;
                snap.QuietStage = 3;
                if (allOn)
                {
                    if (_quietVerifyStage == 2) StartupLog.Write("quiet idle: wake recovered by INIT — axes are up");
                    _quietVerifyPending = false;
                    _quietVerifyPolls = 0;
                    _quietVerifyStage = 0;
                    snap.QuietSleeping = false;
                    snap.QuietStage = 0;
                }
                else if (++_quietVerifyPolls >= (_quietVerifyStage == 2 ? 12 : 3))
                {
                    _quietVerifyPolls = 0;
                    if (_quietVerifyStage == 0)
                    {
                        _quietVerifyStage = 1;
                        lock (_quietWakeLock) { foreach (string c in QuietEnableCommands()) CmdOkBounded(c, 400); }
                        StartupLog.Write("quiet idle: first enables were killed (power chain still coming up?) — axes re-enabled once");
                    }
                    else if (_quietVerifyStage == 1)
                    {
                        _quietVerifyStage = 2;
                        // The UI picks up the INIT request through the changed sequence number on
                        // the snapshot.
                        _quietRunInitSeq++;   // asks the UI to run INIT
                        snap.QuietRunInitSeq = _quietRunInitSeq;
                        StartupLog.Write("quiet idle: re-enables were killed too — running INIT to recover");
                    }
                    else
                    {
                        _quietVerifyPending = false;
                        _quietVerifyStage = 0;
                        snap.QuietSleeping = false;
                        snap.QuietStage = 0;
                        _quietLockout = true;
                        QuietNote("the motors did not wake, even after an automatic INIT — check amp power and the E-Stop chain, then run INIT by hand. QUIET IDLE is OFF for this session.");
                    }
                }
            }

            // ---- conditions to rest/sleep ----
            int want = QS_ACTIVE;
            // Rest wins when enabled. Direct sleep from active is used only when rest is disabled;
            // otherwise sleep is reached by escalating from rest.
            if (restOn && QuietIdle.MayRest(true, _quietLockout, snap.Connected, _quietDemo, allOn,
                    ActiveRun != RunKind.None, snap.HomingActive, _probeSeqActive || _probeActive, anyJogHeld,
                    snap.SpindleOn, snap.StopImmediateState != 0, snap.ToolChangeDue, threadUnexpected,
                    _quietUiHold, limitTripped, idleSec, restSec))
                want = QS_RESTING;
            else if (!restOn && sleepOn && !_quietSleepLockout
                     && QuietIdle.MayRest(true, _quietLockout, snap.Connected, _quietDemo, allOn,
                         ActiveRun != RunKind.None, snap.HomingActive, _probeSeqActive || _probeActive, anyJogHeld,
                         snap.SpindleOn, snap.StopImmediateState != 0, snap.ToolChangeDue, threadUnexpected,
                         _quietUiHold, limitTripped, idleSec, sleepSec))
                want = QS_SLEEPING;
            if (want == QS_ACTIVE) return;

            lock (_quietWakeLock)
            {
                // Rechecked under the wake lock so a wake racing this tick is not undone.
                if (_quietState != QS_ACTIVE) return;
                var cmds = want == QS_SLEEPING ? QuietIdle.SleepCommands(chans, Cfg.HomeSlaveCh, Cfg.QuietIdleAmpBit, Cfg.QuietRestInhibitBit)
                                     : QuietIdle.RestCommands(chans, Cfg.HomeSlaveCh, Cfg.QuietRestInhibitBit);
                bool ok = true;
                foreach (string c in cmds)
                    if (!CmdOkBounded(c, 250)) { ok = false; break; }
                // On a refused command the partial rest is rolled back; the amp bit is included
                // only when sleep was being entered, and quiet idle is locked out.
                if (!ok)
                {
                    foreach (string c in QuietIdle.WakeCommands(chans, Cfg.HomeSlaveCh,
                                 want == QS_SLEEPING ? Cfg.QuietIdleAmpBit : -1, Cfg.QuietRestInhibitBit))
                        CmdOkBounded(c, 250);
                    _quietLockout = true;
                    QuietNote("the board refused a rest command — motors left ON. QUIET IDLE is OFF for this session.");
                    return;
                }
                // Drift references and per-channel limits are captured at the moment the motors go
                // off.
                _quietSleepPos = (double[])pos.Clone();
                _quietBase = (double[])pos.Clone();
                _quietSleepTick = Environment.TickCount;
                _quietDriftLim = QuietIdle.DriftLimitCounts(chans, Cfg.AxisChannel, Cfg.HomeSlaveCh, Cfg.CountsPerInch, Cfg.QuietIdleDriftMm);
                _quietState = want;
                snap.QuietSleeping = true;
                snap.QuietStage = want == QS_SLEEPING ? 2 : 1;
                StartupLog.Write(want == QS_SLEEPING
                    ? "quiet idle: SLEEP after " + idleSec.ToString("0", CultureInfo.InvariantCulture) + " s idle (amp relay bit " + Cfg.QuietIdleAmpBit + " opened) — encoders stay live, any touch wakes"
                    : "quiet idle: motors RESTING after " + idleSec.ToString("0", CultureInfo.InvariantCulture) + " s idle (amp power stays on"
                        + (Cfg.QuietRestInhibitBit >= 0 ? ", inhibit bit " + Cfg.QuietRestInhibitBit + " dropped)" : ")") + " — encoders stay live, any touch wakes");
            }
        }

        /// <summary>
        /// Scans the six axes in order and checks the master channel before the gantry slave at
        /// each index. A channel matching neither is named by number.
        /// </summary>
        private string QuietAxisName(int ch)
        {
            for (int a = 0; a < 6; a++)
            {
                if (Cfg.AxisChannel[a] == ch) return HelmSettings.AxisNames[a] + " axis";
                if (Cfg.HomeSlaveCh[a] == ch) return HelmSettings.AxisNames[a] + " gantry slave";
            }
            return "channel " + ch;
        }

        // Wake the board from rest/sleep; the quiet tick then verifies the axes came up and escalates if they did not.
        public void QuietWakeForMotion(string source)
        {
            if (_quietState == QS_ACTIVE) return;
            lock (_quietWakeLock)
            {
                if (_quietState == QS_ACTIVE) return;   // UI-thread INIT or the quiet path already woke it
                int t0 = Environment.TickCount;
                bool poweringUp = _quietState == QS_SLEEPING && Cfg.QuietIdleAmpBit >= 0;
                bool ok = !poweringUp || CmdOkBounded("SetBit" + Cfg.QuietIdleAmpBit, 400);
                int waited = 0;
                if (ok && poweringUp)
                {
                    // Power chain round trip before enabling: hold until the inputs read clean three times in a row (up to 6 s).
                    // Otherwise a dead supply just limit-kills the axes.
                    int good = 0;
                    while (good < 3)
                    {
                        int inp;
                        // A failed input read resets the clean-read count just like a tripped
                        // limit does.
                        good = QuietReadInputs(out inp) && !QuietIdle.AnyLimitTripped(inp, Cfg.HomeBit, Cfg.AxisChannel, Cfg.HomeSwitchActiveLow) ? good + 1 : 0;
                        if (good >= 3 || waited >= 6000) break;
                        Thread.Sleep(30);
                        waited = Environment.TickCount - t0;
                    }
                    // On power-chain timeout the axes are not enabled; only sleep is locked out,
                    // so rest stays available.
                    if (good < 3)
                    {
                        _quietState = QS_ACTIVE;
                        QuietStamp();
                        _quietVerifyPending = false;
                        _quietVerifyPolls = 0;
                        _quietVerifyStage = 0;
                        _quietSleepLockout = true;
                        QuietNote("waking from SLEEP: the amp power chain still read tripped after " + 6 + " s, so the axes were NOT enabled (they would be limit-killed). Run INIT — the relay was left on, so the chain is charging. SLEEP is OFF for this session; REST still works. If this repeats, the home/limit sensor supply may not be on the amp relay chain.");
                        return;
                    }
                }
                if (ok)
                    foreach (string c in QuietEnableCommands())
                        if (!CmdOkBounded(c, 400)) { ok = false; break; }
                // Settle delay before reporting awake: 150 ms after a relay power-up, 120 ms when
                // an inhibit bit is used, otherwise 60 ms.
                if (ok) Thread.Sleep(poweringUp ? 150 : Cfg.QuietRestInhibitBit >= 0 ? 120 : 60);
                // The state becomes active even when enabling failed, so the tick stops treating
                // the board as resting; the failure is then turned into a lockout instead.
                _quietState = QS_ACTIVE;
                QuietStamp();
                if (ok)
                {
                    _quietVerifyStage = 0;
                    _quietVerifyPolls = 0;
                    _quietVerifyPending = true;
                    StartupLog.Write("quiet idle: motors woken by " + source + " in " + (Environment.TickCount - t0) + " ms" + (poweringUp ? " (power chain ready in " + waited + " ms)" : ""));
                }
                else
                {
                    _quietLockout = true;
                    QuietNote("the motors did not wake for " + source + " — run INIT to re-enable the axes. QUIET IDLE is OFF for this session.");
                }
            }
        }

        private List<string> QuietEnableCommands()
        {
            // Re-enables every servo channel and the inhibit bit without touching the amp relay,
            // which is passed as -1.
            return QuietIdle.WakeCommands(Cfg.ServoChannels, Cfg.HomeSlaveCh, -1, Cfg.QuietRestInhibitBit);
        }

        // Kanalog input bits; -1 on any failure.
        public int ReadKanalogInputs()
        {
            int inputs;
            return QuietReadInputs(out inputs) ? inputs : -1;
        }
        /// <summary>
        /// Takes _kmLock, then the board token with a 100 ms wait, and always releases the token.
        /// Any exception or failure to get the token yields false with inputs 0.
        /// </summary>
        private bool QuietReadInputs(out int inputs)
        {
            inputs = 0;
            try
            {
                lock (_kmLock)
                {
                    if (_km.WaitToken(100) == KMotion_dotNet.KMOTION_TOKEN.KMOTION_LOCKED)
                    {
                        try { inputs = _km.GetStatus(false).KanalogBitsStateInputs; return true; }
                        finally { try { _km.ReleaseToken(); } catch { } }
                    }
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Runs the wake on a background thread so the caller is not blocked by the relay power-up
        /// wait; exceptions on that thread are swallowed.
        /// </summary>
        public void QuietWakeAsync(string source)
        {
            if (_quietState == QS_ACTIVE) return;
            new Thread(() => { try { QuietWakeForMotion(source); } catch { } }) { IsBackground = true, Name = "QuietWake" }.Start();
        }

        // ---------- Kogna component licensing: the machine's SoC serial ----------
        public string KognaLicenseSerial { get { return _kognaLicenseSerial; } }

        private void TryReadKognaSerial(int loc)
        {
            // The tried flag is set before the request, so a throwing or unparsable reply is not
            // retried on this link.
            if (_kognaSerialTried || !IsKognaLocation(loc)) return;
            _kognaSerialTried = true;   // one attempt per link — firmware either answers GetSerialNumber or it doesn't
            string keep = LastError;    // console noise must never leak into LastError
            try
            {
                string reply = WriteRead("GetSerialNumber");
                // LastError is restored right after the console request, before parsing.
                LastError = keep;
                string serial = KognaSerialFromConsoleReply(reply);
                _kognaLicenseSerial = serial;
                StartupLog.Write(_kognaLicenseSerial != null
                    ? "board: Kogna flash serial → " + _kognaLicenseSerial + " (license anchor)"
                    : "board: Kogna serial unavailable (reply \"" + (reply ?? "null") + "\") — licensing can't bind until the board reports one (SetSerialNumber); machine use unaffected");
            }
            catch { }
        }

        public static bool IsKognaLocation(int loc)
        {
            uint u = unchecked((uint)loc);
            // Reinterprets the value as unsigned so negative ints fall into the upper ranges; for
            // example -16777216 becomes 0xFF000000 and is accepted.
            return (u >= 0x01000000u && u <= 0xDFFFFFFFu) || (u >= 0xFF000000u && u <= 0xFF000FFFu);
        }

        // "Kogna serial: 205" (or "205") → "KOGNA-205"; anything else → null.
        public static string KognaSerialFromConsoleReply(string reply)
        {
            // Takes the first run of digits. A run preceded by '-', a value above 0xFFFFFF
            // (checked while scanning) or a value of 0 yields null. For example "Kogna serial:
            // 205" gives "KOGNA-205", "-5" gives null and "id 0" gives null.
            if (string.IsNullOrEmpty(reply)) return null;
            int i = 0;
            while (i < reply.Length && !char.IsDigit(reply[i])) i++;
            if (i >= reply.Length) return null;
            if (i > 0 && reply[i - 1] == '-') return null;
            long v = 0;
            while (i < reply.Length && char.IsDigit(reply[i]))
            {
                v = v * 10 + (reply[i] - '0');
                if (v > 0xFFFFFF) return null;
                i++;
            }
            return v <= 0 ? null : "KOGNA-" + v.ToString(CultureInfo.InvariantCulture);
        }

        private static string BoardString(int board) { return BoardSelection.Describe(board); }

        /// <summary>
        /// Order matters: validate the axis, refuse split gantry pairs, wake quiet idle, clamp
        /// toward limits, record intent under _jogLock, send outside the lock, then make sure the
        /// guard thread runs. The split-pair warning is rate-limited to one every 3 s, but the jog
        /// is always zeroed.
        /// </summary>
        public void SetAxisJog(int axis, double inchPerSec, JogSource source)
        {
            if (axis < 0 || axis >= 6 || Cfg.AxisChannel[axis] < 0) return;
            // Split-pair guard: a single motor must never drive the beam.
            if (inchPerSec != 0 && Cfg.HomeSlaveCh[axis] >= 0
                && (_pairSplitMask & (1 << axis)) != 0)
            {
                if (Environment.TickCount - _pairSplitWarnTick > 3000)
                {
                    _pairSplitWarnTick = Environment.TickCount;
                    LastError = HelmSettings.AxisNames[axis]
                        + " jog refused: its two motors are in a split state (one enabled without the other) — a single motor must never drive the beam. INIT re-enables the pair together.";
                    StartupLog.Write("PAIR SPLIT: jog on " + HelmSettings.AxisNames[axis] + " refused");
                }
                inchPerSec = 0;
            }
            // An operator press during quiet sleep must wake the board FIRST — jogging straight into the powered-off amps is exactly the
            // killed-first-command case the wake ladder exists for.
            if (inchPerSec != 0) { if (_quietState == QS_SLEEPING) { QuietWakeAsync("jog"); return; } QuietWakeForMotion("jog"); }
            if (inchPerSec != 0) _stepChain.Invalidate(axis);
            inchPerSec = ClampJogTowardLimit(axis, inchPerSec, source);
            double counts = inchPerSec * Cfg.CountsPerInch[axis];
            bool send;
            lock (_jogLock)
            {
                _jogAssertTick = Environment.TickCount;
                _desiredJog[axis] = counts;
                // Sends only when the value changed by at least 0.5 counts, or when a stop is
                // needed while a nonzero value is held. For example, last sent 100.0 and new 100.3
                // sends nothing, while new 0 with last sent 0.2 sends.
                send = Math.Abs(counts - _lastJogSent[axis]) >= 0.5 || (counts == 0 && _lastJogSent[axis] != 0);
            }
            // Outside the lock: SendJog blocks on a board command; holding _jogLock across it invites a lock-order deadlock.
            if (send) SendJog(axis, counts);
            EnsureJogGuard();
        }

        // Speed cap for a deliberate descent below the Z bed floor, in mm/s.
        private double ZFloorCrossMmS()
        {
            // The percentage is clamped to 1..100 and the result floored at 1.5 mm/s, so a tiny
            // percentage still allows a crawl.
            double pct = Math.Max(1, Math.Min(100, Cfg.ZFloorCrossPercent));
            return Math.Max(1.5, Cfg.JogSpeed[2] * HelmSettings.MmPerInch * pct / 100);
        }

        // Slows a jog so it can stop at the armed soft limits (X/Y/Z) and at the Z bed floor.
        private double ClampJogTowardLimit(int axis, double inchPerSec, JogSource source)
        {
            // Releases and upward Z presses are reported to the floor gate before the zero check,
            // so a release of 0 is seen by the gate.
            if (axis == 2 && inchPerSec >= 0)
                _zFloorGate.OnReleaseOrUp(source, inchPerSec > 0, Environment.TickCount);
            if (inchPerSec == 0 || axis > 2) return inchPerSec;
            bool softArmed = (_softArmedMask & (1 << axis)) != 0;
            double machMm, workMm, ageMs;
            lock (_machMmLock)
            {
                machMm = _lastMachMm[axis];
                workMm = _lastWorkMm[axis];
                ageMs = TickWindow.AgeMs(Environment.TickCount, _lastMachMmTick);
            }
            bool floorOn = false;
            double floorMm = double.MinValue;
            if (axis == 2)
            {
                double floor = ZFloorMachMm(Cfg.ZFloorEnabled, Cfg.ZFloorWorkMm, machMm, workMm);
                if (!double.IsNaN(floor)) { floorMm = floor; floorOn = true; }
            }
            if (!softArmed && !floorOn) return inchPerSec;
            // Positions older than 250 ms, or with a negative age, are not trusted and leave the
            // jog unclamped.
            if (ageMs > 250 || ageMs < 0) return inchPerSec;
            // Unarmed soft limits become ±1e9, so only the floor constrains the axis in that case.
            double minMm = softArmed ? Cfg.SoftLimitMinMm[axis] : -1e9;
            double maxMm = softArmed ? Cfg.SoftLimitMaxMm[axis] : 1e9;
            bool crossing = false;
            // For downward Z with a floor, the gate decides whether a deliberate crossing is
            // armed. If it is not, the floor raises the lower limit.
            if (axis == 2 && floorOn && inchPerSec < 0)
            {
                bool crossArmed, crossDisarmed;
                crossing = _zFloorGate.OnDownTowardFloor(source, machMm - floorMm, Environment.TickCount, out crossArmed, out crossDisarmed);
                if (crossArmed)
                    StartupLog.Write("Z floor: deliberate slow descent below the bed floor (release + re-press, " + source + ") — capped at "
                        + ZFloorCrossMmS().ToString("0.#", CultureInfo.InvariantCulture) + " mm/s ("
                        + Cfg.ZFloorCrossPercent.ToString("0.#", CultureInfo.InvariantCulture) + "% of Z jog); machine limits still armed");
                if (crossDisarmed)
                    StartupLog.Write("Z floor: armed cross DISARMED — the press at the floor came from " + source
                        + " before a trusted release (other source's zero, or re-press inside " + 300 + " ms). Floor stays solid; release and press again to cross.");
                if (!crossing) minMm = Math.Max(minMm, floorMm);
            }
            else if (axis == 2 && inchPerSec < 0)
                crossing = _zFloorGate.Crossing;
            // Braking is budgeted at 85% of max acceleration with 0.15 s of command latency.
            double decelMm = 0.85 * Cfg.MaxAccel[axis] * HelmSettings.MmPerInch;
            double vMm = LimitJogVel(inchPerSec * HelmSettings.MmPerInch, machMm, minMm, maxMm, decelMm, 0.15);
            if (axis == 2 && crossing)
            {
                double cap = ZFloorCrossMmS();
                if (vMm < -cap) vMm = -cap;
            }
            // A press is latched as blocked when the clamp fully stopped it within 0.6 mm of the
            // floor.
            if (axis == 2 && floorOn && !crossing && inchPerSec < 0)
                _zFloorGate.LatchBlocked(source, vMm == 0 && machMm - floorMm <= 0.6);
            return vMm / HelmSettings.MmPerInch;
        }

        // Z bed floor in machine mm; NaN when disabled or no usable work offset.
        public static double ZFloorMachMm(bool enabled, double zFloorWorkMm, double machZMm, double workZMm)
        {
            // Returns NaN when machine and work Z differ by less than 1 mm, which is treated as no
            // usable offset. For example, machine -50 and work 10 give an offset of -60, so a
            // floor at work -2 is machine -62.
            if (!enabled || double.IsNaN(machZMm) || double.IsNaN(workZMm)) return double.NaN;
            double offset = machZMm - workZMm;
            if (Math.Abs(offset) < 1) return double.NaN;
            return zFloorWorkMm + offset;
        }

        public double ZBedFloorMachMm()
        {
            double machMm, workMm, ageMs;
            lock (_machMmLock)
            {
                machMm = _lastMachMm[2];
                workMm = _lastWorkMm[2];
                ageMs = TickWindow.AgeMs(Environment.TickCount, _lastMachMmTick);
            }
            // Stale or negative-age positions return NaN rather than a floor based on old data.
            if (ageMs > 250 || ageMs < 0) return double.NaN;
            return ZFloorMachMm(Cfg.ZFloorEnabled, Cfg.ZFloorWorkMm, machMm, workMm);
        }

        // Largest jog speed that can still stop inside [minMm, maxMm] after lagSec of latency; a slow creep is always allowed.
        public static double LimitJogVel(double vMmSec, double posMm, double minMm, double maxMm, double decelMmSec2, double lagSec)
        {
            if (vMmSec == 0 || maxMm <= minMm) return vMmSec;
            double room = vMmSec > 0 ? maxMm - posMm : posMm - minMm;
            if (room <= 0.05) return 0;
            double decel = Math.Max(1, decelMmSec2);
            double lagTerm = decel * Math.Max(0, lagSec);
            double vMax = -lagTerm + Math.Sqrt(lagTerm * lagTerm + 2 * decel * room);
            double creep = Math.Min(1.5, Math.Abs(vMmSec));
            // The creep allowance never covers more than the remaining room within one lag. For
            // example, room 0.1 and lag 0.15 allow at most 0.33 mm/s.
            creep = Math.Min(creep, (room - 0.05) / Math.Max(0.05, lagSec));
            vMax = Math.Max(vMax, creep);
            if (Math.Abs(vMmSec) <= vMax) return vMmSec;
            return vMmSec > 0 ? vMax : -vMax;
        }

        private void ClearZFloorCross() => _zFloorGate.Clear();

        public void StopAllJogs()
        {
            // Intent is cleared first so the guard thread does not resend a nonzero jog between
            // these stop commands.
            ClearJogIntent();
            for (int a = 0; a < 6; a++)
                if (Cfg.AxisChannel[a] >= 0) SendJog(a, 0);
        }

        // Clears every host jog intent, then cuts the firmware jog persistence.
        public void ClearJogIntent()
        {
            _stepChain.InvalidateAll();
            ClearZFloorCross();
            // The firmware persistence variable is zeroed only when the board watchdog is loaded.
            lock (_jogLock) { Array.Clear(_desiredJog, 0, _desiredJog.Length); }   // _lastJogSent keeps tracking what the board actually holds
            if (_wdLoaded) CmdOk("SetPersistDec" + Cfg.JogWatchdogVar + " 0");
        }

        private void SendJog(int axis, double counts)
        {
            string cmd = "Jog" + Cfg.AxisChannel[axis] + "=" + counts.ToString("F1", CultureInfo.InvariantCulture);
            // A stop is tried up to four times; a nonzero jog gets one try, and the guard thread
            // resends it because _lastJogSent only changes on success.
            int attempts = counts == 0 ? 4 : 1;
            for (int r = 0; r < attempts; r++)
                if (CmdOk(cmd)) { lock (_jogLock) _lastJogSent[axis] = counts; return; }
            if (counts == 0) StartupLog.Write("jog: STOP send FAILED axis " + axis + " — board unreachable");
        }

        public static bool ShouldRefreshJog(int nowTick, int lastRefreshTick, double desiredCounts)
        {
            // A nonzero jog is refreshed at most every 300 ms.
            return desiredCounts != 0 && nowTick - lastRefreshTick >= 300;
        }

        private void EnsureJogGuard()
        {
            // Double-checked under _jogLock so only one guard thread is created; it runs until
            // _disposed is set.
            if (_jogGuardThread != null) return;
            lock (_jogLock)
            {
                if (_jogGuardThread != null) return;
                var t = new Thread(JogGuardLoop) { IsBackground = true, Name = "JogGuard" };
                _jogGuardThread = t;
                t.Start();
            }
        }

        /// <summary>
        /// Every 100 ms the loop snapshots resends under _jogLock and sends them after releasing
        /// it. Refreshes happen only while the last UI assertion is under 200 ms old. When jogging
        /// ends, the persistence variable is zeroed once on that change.
        /// </summary>
        private void JogGuardLoop()
        {
            bool anyActive = false;
            while (!_disposed)
            {
                Thread.Sleep(100);
                try
                {
                    bool active = false;
                    int age;
                    var resend = new List<KeyValuePair<int, double>>();
                    lock (_jogLock)
                    {
                        int now = Environment.TickCount;
                        age = now - _jogAssertTick;
                        bool refreshTick = false;
                        for (int a = 0; a < 6; a++)
                        {
                            if (_desiredJog[a] != 0 || _lastJogSent[a] != 0) active = true;   // includes the final-zero confirmation pending
                            if (Cfg.AxisChannel[a] < 0) continue;
                            if (Math.Abs(_desiredJog[a] - _lastJogSent[a]) >= 0.5) resend.Add(new KeyValuePair<int, double>(a, _desiredJog[a]));
                            else if (age < 200 && ShouldRefreshJog(now, _jogRefreshTick, _desiredJog[a]))
                            {
                                resend.Add(new KeyValuePair<int, double>(a, _desiredJog[a]));
                                refreshTick = true;
                            }
                        }
                        if (refreshTick) _jogRefreshTick = now;
                    }
                    // A stale assertion stops every jog and resets the active flag so the zeroing
                    // branch below is skipped.
                    if (active && age > JogAssertTimeoutMs)
                    {
                        // UI hung mid-jog: this thread stops the jogs itself, without calling into the UI.
                        StartupLog.Write("jog guard: UI assertion timeout (" + age + " ms) — stopping all jogs");
                        StopAllJogs();
                        anyActive = false;
                        continue;
                    }
                    if (active)
                    {
                        anyActive = true;
                        if (!_wdLoaded) EnsureBoardWatchdog();
                        foreach (var kv in resend)
                        {
                            lock (_jogLock) { if (_desiredJog[kv.Key] != kv.Value) continue; }   // operator changed their mind mid-resend
                            SendJog(kv.Key, kv.Value);
                        }
                        // Firmware persistence re-kick (see SetPersistDec). A refused send only counts toward the starved-heartbeat log; the next 100 ms tick retries.
                        if (_wdLoaded) { if (++_hbCounter <= 0) _hbCounter = 1;
                            if (!CmdOkBounded("SetPersistDec" + Cfg.JogWatchdogVar + " " + _hbCounter, 60))
                            {
                                // The log fires only on exactly the third consecutive refused
                                // heartbeat; a success resets the count.
                                if (++_hbStarved == 3) StartupLog.Write("jog guard: board link busy — heartbeat skipped; the board-side watchdog is now the active dead-man");
                            }
                            else _hbStarved = 0;
                        }
                    }
                    else if (anyActive)
                    {
                        anyActive = false;
                        if (_wdLoaded) CmdOk("SetPersistDec" + Cfg.JogWatchdogVar + " 0");
                    }
                }
                catch { }
            }
        }

        public string ThreadPlanReport { get { return _threadPlanReport; } }
    }
}
