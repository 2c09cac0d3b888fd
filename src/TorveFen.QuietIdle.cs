using System;
using System.Collections.Generic;
using System.Text;

namespace TorveFen
{
    // =====================================================================
    // Quiet-idle policy: a pure decision helper (no board, no UI). The host
    // supplies the machinery and sends the command lists built here.
    // =====================================================================
    public static class QuietIdle
    {
        public const int WakeSettleRelayMs = 150;
        public const int WakeSettleMs = 60;
        public const int WakeSettleInhibitMs = 120;
        public const int DriftStrikeLimit = 2;

        // In-flight command-chain barrier: bounded wait, poll period and the number of
        // consecutive stable reads required.
        public const int ChainWaitMaxMs = 6000;
        public const int ChainWaitPollMs = 30;
        public const int ChainStableReads = 3;
        public const int InitFallbackPolls = 12;

        public const int RelayMinRestSec = 30;

        public const int SettleWindowMs = 4000;
        public const double SettleCapFactor = 8;

        // ---- policy ----

        // Effective rest threshold: at least 5 s; with an amp bit configured at least
        // RelayMinRestSec.
        public static double EffectiveRestSeconds(double idleLimitMinutes, int ampBit)
        {
            // The result is at least 5 s. For example, 0.05 min gives 3 s, raised to 5 s, while 2
            // min gives 120 s.
            double requested = Math.Max(5.0, idleLimitMinutes * 60.0);
            if (ampBit < 0) return requested;
            // With an amp bit the floor is RelayMinRestSec. For example, 0.2 min gives 12 s,
            // raised to 30 s.
            return Math.Max(requested, RelayMinRestSec);
        }

        public static double SleepThresholdSeconds(double sleepMinutes, int ampBit,
            double restThresholdSeconds)
        {
            // Sleep never qualifies before rest does, because its threshold is at least the rest
            // threshold.
            return Math.Max(EffectiveRestSeconds(sleepMinutes, ampBit),
                            restThresholdSeconds);
        }

        // One-time migration of the legacy idle settings: never overrides an explicit sleep
        // key and never enables sleep without an amp bit.
        public static void MigrateLegacy(bool iniHasSleepKey, bool oldEnabled, int ampBit,
            double oldMinutes, out bool sleepEnabled, out double sleepMinutes)
        {
            sleepEnabled = !iniHasSleepKey && oldEnabled && ampBit >= 0;
            // For example, an old 0.2 min with an amp bit becomes 30 s, stored as 0.5 min. When
            // sleep is not enabled, 20 min is stored.
            sleepMinutes = sleepEnabled ? EffectiveRestSeconds(oldMinutes, ampBit) / 60.0 : 20.0;
        }

        // ---- settle ----
        // Only a configured home-switch bit (128..159) over a bound axis can inhibit escalation.
        public static bool AnyLimitTripped(int inputs, int[] homeBit, int[] axisChannel,
            bool activeLow)
        {
            // homeBit and axisChannel are paired by axis index, and only the shorter length is
            // scanned.
            for (int a = 0; a < homeBit.Length && a < axisChannel.Length; a++)
            {
                int b = homeBit[a];
                // Accepts a 32-bit window starting at KanalogInFirst. Axes with a negative channel
                // are ignored.
                if (b < EStopWatch.KanalogInFirst || b > EStopWatch.KanalogInFirst + 31
                    || axisChannel[a] < 0) continue;
                // For example, bit 130 reads bit 2 of inputs.
                int raw = (inputs >> (b - EStopWatch.KanalogInFirst)) & 1;
                bool pressed = activeLow ? (raw == 0) : (raw != 0);
                if (pressed) return true;
            }
            return false;
        }

        public enum Drift { None, Rebase, Wake }

        // Inside the settle window drift up to SettleCapFactor × limit is a rebase, beyond it a
        // wake. Outside the window drift beyond the limit is a wake.
        public static Drift DriftVerdict(bool inSettleWindow, double driftFromSleepPosCounts,
            double driftFromBaselineCounts, double limitCounts)
        {
            // A zero or negative limit, which DriftLimitCounts gives unmapped channels, disables
            // the drift check.
            if (limitCounts <= 0) return Drift.None;
            if (inSettleWindow)
            {
                // Inside the window, drift from the sleep position is compared. For example, with
                // a limit of 10 counts, up to 80 counts rebases and 81 wakes.
                if (Math.Abs(driftFromSleepPosCounts) <= limitCounts * SettleCapFactor)
                    return Drift.Rebase;
                return Drift.Wake;
            }
            // Outside the window, drift from the baseline is compared, and a drift exactly equal
            // to the limit is not a wake.
            return Math.Abs(driftFromBaselineCounts) > limitCounts ? Drift.Wake : Drift.None;
        }

        // Eligibility, evaluated live every pump.
        public static bool MayRest(bool enabled, bool lockedOut, bool connected,
            bool demoMode, bool allAxesEnabled, bool runActive, bool homingActive,
            bool probeActive, bool jogActive, bool spindleOn, bool feedHeld,
            bool toolChangeDue, bool cThreadsActive, bool uiHold, bool limitSwitchTripped,
            double idleSeconds, double thresholdSeconds)
        {
            if (!enabled || lockedOut || !connected || demoMode) return false;
            if (!allAxesEnabled) return false;
            if (runActive || homingActive || probeActive || jogActive) return false;
            if (spindleOn || feedHeld || toolChangeDue) return false;
            if (cThreadsActive) return false;
            if (uiHold) return false;
            if (limitSwitchTripped) return false;
            // Every condition above must be clear. Idle time equal to the threshold qualifies.
            return idleSeconds >= thresholdSeconds;
        }

        // Escalate only while resting and only with an amp bit configured.
        public static bool MayEscalate(bool sleepEnabled, bool lockedOut, bool sleepLockedOut,
            bool connected, bool resting, int ampBit, double idleSeconds,
            double sleepThresholdSeconds)
        {
            if (!sleepEnabled || lockedOut || sleepLockedOut || !connected || !resting) return false;
            if (ampBit < 0) return false;
            return idleSeconds >= sleepThresholdSeconds;
        }

        public static bool IsSlave(int ch, int[] homeSlaveCh)
        {
            if (homeSlaveCh != null)
                foreach (int s in homeSlaveCh)
                    if (s >= 0 && s == ch) return true;
            return false;
        }

        // Commands to REST: slaves disabled first, masters last, then the inhibit bit cleared.
        public static List<string> RestCommands(int[] servoChannels, int[] homeSlaveCh, int inhibitBit)
        {
            var list = new List<string>();
            // Two passes put every slave before any master, each group in servoChannels order.
            foreach (var ch in servoChannels)
                if (IsSlave(ch, homeSlaveCh)) list.Add("DisableAxis" + ch);
            foreach (var ch in servoChannels)
                if (!IsSlave(ch, homeSlaveCh)) list.Add("DisableAxis" + ch);
            // The inhibit bit is cleared only after every axis is disabled.
            if (inhibitBit >= 0) list.Add("ClearBit" + inhibitBit);
            return list;
        }

        // The amp rail leaves LAST as one state change.
        public static List<string> EscalateCommands(int ampBit)
        {
            var list = new List<string>();
            if (ampBit >= 0) list.Add("ClearBit" + ampBit);
            return list;
        }

        public static List<string> SleepCommands(int[] servoChannels, int[] homeSlaveCh,
            int ampBit, int inhibitBit)
        {
            // Sleep from an awake machine is the rest sequence followed by the rail drop, so the
            // rail clears after the axes and the inhibit bit.
            var list = RestCommands(servoChannels, homeSlaveCh, inhibitBit);
            list.AddRange(EscalateCommands(ampBit));
            return list;
        }

        // Wake: rail rises FIRST, then the inhibit bit, masters, then slaves.
        public static List<string> WakeCommands(int[] servoChannels, int[] homeSlaveCh,
            int ampBit, int inhibitBit)
        {
            var list = new List<string>();
            // Wake is the exact reverse of SleepCommands.
            if (ampBit >= 0) list.Add("SetBit" + ampBit);
            if (inhibitBit >= 0) list.Add("SetBit" + inhibitBit);
            foreach (var ch in servoChannels)
                if (!IsSlave(ch, homeSlaveCh)) list.Add("EnableAxis" + ch);
            foreach (var ch in servoChannels)
                if (IsSlave(ch, homeSlaveCh)) list.Add("EnableAxis" + ch);
            return list;
        }

        // Drift limit per servo channel: mm → counts, at least 4 counts.
        public static double[] DriftLimitCounts(int[] servoChannels, int[] axisChannel,
            int[] homeSlaveCh, double[] countsPerInch, double driftMm)
        {
            var limit = new double[servoChannels.Length];
            for (int i = 0; i < servoChannels.Length; i++)
            {
                int ch = servoChannels[i];
                int axis = -1;
                for (int a = 0; a < axisChannel.Length; a++)
                    if (axisChannel[a] == ch) { axis = a; break; }
                // A slave channel takes the axis index of its position in homeSlaveCh.
                if (axis < 0)
                    for (int j = 0; j < homeSlaveCh.Length; j++)
                        if (homeSlaveCh[j] == ch) { axis = j; break; }
                // An unmapped channel gets 0, which DriftVerdict treats as no check.
                if (axis < 0 || axis >= countsPerInch.Length) { limit[i] = 0; continue; } // no guard
                double countsPerMm = countsPerInch[axis] / Units.MmPerInch;
                // For example, 2540 counts/inch is 100 counts/mm, so 0.02 mm gives 2 counts,
                // raised to 4.
                limit[i] = Math.Max(4.0, Math.Abs(driftMm) * countsPerMm);
            }
            return limit;
        }

        public static double CountsToMm(int ch, int[] axisChannel, int[] homeSlaveCh,
            double[] countsPerInch)
        {
            int axis = -1;
            for (int a = 0; a < axisChannel.Length; a++)
                if (axisChannel[a] == ch) { axis = a; break; }
            if (axis < 0)
                for (int j = 0; j < homeSlaveCh.Length; j++)
                    if (homeSlaveCh[j] == ch) { axis = j; break; }
            if (axis < 0 || axis >= countsPerInch.Length) return 0;
            double countsPerMm = countsPerInch[axis] / Units.MmPerInch;
            // Returns mm per count, for example 0.01 at 100 counts/mm. A non-positive scale or an
            // unmapped channel gives 0.
            return countsPerMm > 0 ? 1.0 / countsPerMm : 0;
        }
    }

    // --- integer tick-window arithmetic ------------------
    // Unsigned modular subtraction keeps the window test correct across the wrap of a 32-bit
    // millisecond tick counter.
    public static class TickWindow
    {
        // True once the window has elapsed as of nowTick. windowMs<=0 is always elapsed.
        public static bool Elapsed(int nowTick, int lastTick, int windowMs)
        {
            if (windowMs <= 0) return true;          // degenerate window = no window
            // The int subtraction wraps in an unchecked context. For example, lastTick
            // int.MaxValue and nowTick int.MinValue + 9 give an age of 10.
            return (uint)(nowTick - lastTick) >= (uint)windowMs;
        }

        // True while the window has not yet elapsed.
        public static bool Within(int nowTick, int lastTick, int windowMs)
        {
            return !Elapsed(nowTick, lastTick, windowMs);
        }

        // Age in ms, wrap-safe; gaps beyond int.MaxValue read as int.MaxValue.
        public static int AgeMs(int nowTick, int lastTick)
        {
            uint d = (uint)(nowTick - lastTick);
            // Ages of 2^31 ms or more saturate instead of going negative.
            return d <= int.MaxValue ? (int)d : int.MaxValue;
        }
    }

    // The E-STOP watcher: board-independent classification of the E-STOP input.
    public static class EStopWatch
    {
        /// <summary>
        /// Kanalog inputs 128..143 are the low 16 bits of the inputs word. KFLOP bits are 0..63.
        /// </summary>
        public const int KanalogInFirst = 128, KanalogInLast = 143, KflopBitLast = 63;

        public static bool IsKanalogInput(int bit) { return bit >= KanalogInFirst && bit <= KanalogInLast; }
        public static bool IsKflopBit(int bit) { return bit >= 0 && bit <= KflopBitLast; }
        // -1 and out-of-table values mean "no E-STOP wired".
        public static bool Configured(int bit) { return IsKanalogInput(bit) || IsKflopBit(bit); }

        // Raw 0/1 of a Kanalog input bit; -1 when the bit is not a Kanalog input.
        public static int RawFromKanalog(int inputsWord, int bit)
        {
            // For example, bit 131 reads bit 3 of the word.
            return IsKanalogInput(bit) ? ((inputsWord >> (bit - KanalogInFirst)) & 1) : -1;
        }

        // Raw + active-level → pressed. raw<0 (not a Kanalog bit) never reads as pressed.
        public static bool Pressed(int raw, bool activeLow)
        {
            if (raw < 0) return false;
            return activeLow ? (raw == 0) : (raw != 0);
        }

        public enum Edge { None, Pressed, Released, AlreadyIn }

        // haveBaseline==false is the FIRST post-connect poll: a pressed input is reported as
        // AlreadyIn, never silently adopted as the normal state.
        public static Edge Classify(bool pressed, bool haveBaseline, bool wasPressed)
        {
            if (!haveBaseline) return pressed ? Edge.AlreadyIn : Edge.None;
            if (pressed && !wasPressed) return Edge.Pressed;
            if (!pressed && wasPressed) return Edge.Released;
            return Edge.None;
        }

        // Spindle on and direction bits cleared for the stop case.
        public static List<string> SpindleStopCommands(int onBit, int dirBit)
        {
            var list = new List<string>();
            if (onBit >= 0) list.Add("ClearBit" + onBit);
            if (dirBit >= 0) list.Add("ClearBit" + dirBit);
            return list;
        }

        // Drive amp off when enabled and an amp bit is configured.
        public static List<string> AmpDropCommands(bool enabled, int ampBit)
        {
            var list = new List<string>();
            if (enabled && ampBit >= 0) list.Add("ClearBit" + ampBit);
            return list;
        }

        // Bit indices (128..143) whose Kanalog input changed between two 16-bit words.
        public static List<int> ChangedKanalogInputs(int before, int after)
        {
            var list = new List<int>();
            // Only the low 16 bits are compared. For example, 0x0001 then 0x0003 gives [129].
            int mask = (before ^ after) & 0xFFFF;
            for (int i = 0; i < 16; i++)
                if ((mask & (1 << i)) != 0) list.Add(KanalogInFirst + i);
            return list;
        }

        // A raw 0 while the button is held means the input is active-low.
        public static bool LearnActiveLow(int rawWhilePressed) { return rawWhilePressed == 0; }
    }

    // Z floor crossing gate: a down-jog stopped at the floor may cross it only after a release
    // and a fresh press by the same source.
    public sealed class ZFloorCrossGate
    {
        public const int MinRepressMs = 300;

        readonly object _lock = new object();
        bool _blocked, _armed, _crossing;
        JogSource _blockedBy, _armedBy;
        int _armTick;

        public bool Blocked { get { lock (_lock) return _blocked; } }
        public bool Armed { get { lock (_lock) return _armed; } }
        public bool Crossing { get { lock (_lock) return _crossing; } }

        // Release or upward jog - idempotent. Upward clears every latch.
        public void OnReleaseOrUp(JogSource source, bool upward, int nowTick)
        {
            lock (_lock)
            {
                if (upward)
                {
                    _blocked = _armed = _crossing = false;
                    return;
                }
                // Only the source that was blocked can arm the gate by releasing.
                if (_blocked && source == _blockedBy)
                {
                    _blocked = false;
                    _armed = true;
                    _armedBy = source;
                    _armTick = nowTick;
                }
            }
        }

        // A Down tick only. Starts the crossing on a new press once released.
        // refused=true: re-press came too soon or by another owner - latch clears.
        public bool OnDownTowardFloor(JogSource source, double dFloorMm, int nowTick, out bool started, out bool refused)
        {
            started = false;
            refused = false;
            lock (_lock)
            {
                if (_crossing)
                {
                    // A crossing lasts until the head is more than 2 mm above the floor, and the
                    // call then returns false.
                    if (dFloorMm > 2.0) _crossing = false;
                    return _crossing;
                }
                // Beyond 0.6 mm from the floor the gate stays armed and nothing happens.
                if (_armed && dFloorMm <= 0.6)
                {
                    // A press within 300 ms of the release, or from another source, disarms the
                    // gate, so crossing then needs a new block and release.
                    if (source != _armedBy || nowTick - _armTick < MinRepressMs)
                    {
                        _armed = false;
                        refused = true;
                        return false;
                    }
                    _armed = false;
                    _crossing = true;
                    started = true;
                    return true;
                }
                return false;
            }
        }

        // Jog stopped at the floor. stoppedAtFloor=false clears the latch.
        public void LatchBlocked(JogSource source, bool stoppedAtFloor)
        {
            lock (_lock)
            {
                // Calling with false clears the block but keeps any arming or crossing already in
                // progress.
                _blocked = stoppedAtFloor;
                if (stoppedAtFloor) _blockedBy = source;
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _blocked = _armed = _crossing = false;
            }
        }
    }

    // --- JOG EXCLUSIVITY (engine) --------------------------------------
    public static class JogGate
    {
        // Jogging is blocked while disconnected, E-stopped, the head moves on its own, homing
        // runs, or the interpreter executes (except at a tool change).
        public static bool Blocked(bool connected, bool eStopPressed, bool headAutoMoving,
            bool homingActive, bool interpreterExecuting, bool toolChangeDue)
        {
            if (!connected) return true;
            if (eStopPressed) return true;
            if (headAutoMoving) return true;
            if (homingActive) return true;
            // A due tool change allows jogging while the interpreter is executing.
            if (interpreterExecuting && !toolChangeDue) return true;
            return false;
        }

        public static bool MayWriteBoardJogs(bool jogBlocked) { return !jogBlocked; }
    }

    // Board thread allocation (threads 1..7): watchdog and work threads avoid reserved ones,
    // keep their previous slots when still free and share one thread when only one is left.
    public static class ThreadPlan
    {
        public sealed class Result
        {
            public int Watchdog = -1;
            public int Work = -1;
            public bool Shared;
            public readonly string[] Owner = new string[8];

            public string Describe()
            {
                var sb = new StringBuilder();
                for (int t = 1; t <= 7; t++)
                {
                    if (sb.Length > 0) sb.Append(" · ");
                    sb.Append('T').Append(t).Append(' ');
                    if (t == Watchdog && t == Work) sb.Append("TorveFen watchdog+work (shared)");
                    else if (t == Watchdog) sb.Append("TorveFen watchdog");
                    else if (t == Work) sb.Append("TorveFen work (probe/homing)");
                    else sb.Append(Owner[t] ?? "free");
                }
                return sb.ToString();
            }
        }

        public static Result Allocate(IEnumerable<KeyValuePair<int, string>> reserved, int prevWatchdog, int prevWork)
        {
            var res = new Result();
            if (reserved != null)
                foreach (var kv in reserved)
                    if (kv.Key >= 1 && kv.Key <= 7 && res.Owner[kv.Key] == null)
                        res.Owner[kv.Key] = kv.Value ?? "reserved";
            var free = new List<int>();
            // The list is built from 7 downward, so a fresh assignment takes the highest free
            // thread.
            for (int t = 7; t >= 1; t--)
                if (res.Owner[t] == null) free.Add(t);
            // With no free thread, Watchdog and Work both stay -1.
            if (free.Count == 0) return res;
            res.Watchdog = free.Contains(prevWatchdog) ? prevWatchdog : free[0];
            free.Remove(res.Watchdog);
            if (free.Count == 0)
            {
                // With a single free thread, watchdog and work share it.
                res.Work = res.Watchdog;
                res.Shared = true;
            }
            else res.Work = free.Contains(prevWork) ? prevWork : free[0];
            return res;
        }
    }
}
