/*
 * Drives one KFLOP board for the shepherd rig. It turns each reading, write and capture into a
 * text command or query through the controller, and parses replies in invariant culture. A missing
 * or unparseable reply becomes NaN or false. A capture starts a board gather, polls until it is
 * done, reads back twelve raw words per sample in hex chunks, proves the word order, decodes the
 * words and refuses implausible spans. GuardStart arms the generated guard program and records
 * _plan and _guardThread, which gate the heartbeat, slot lookups, StopAll and the guard readings
 * until GuardStop clears them. Every long polling loop calls Pulse so the guard's dead-man keeps
 * seeing host heartbeats.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace TorveFen
{
    // The seam's real implementation: the shepherd client talks to THIS KFLOP
    // board through the host's controller (KflopController.ShepherdQuery),
    // and runs the guard program as a generated .c on the board's own thread.
    public sealed class KflopShepherdRig : IShepherdRig
    {
        /// <summary>
        /// Invariant culture keeps the decimal point a '.' in both directions, whatever the host's
        /// locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // Parameters the board takes as INTEGERS: their values are written
        // without a fraction.
        private static readonly string[] IntParams = { "MasterAxis", "InputMode", "OutputMode" };

        /// <summary>
        /// Every board command, query, capture readback and persist read passes through this
        /// controller.
        /// </summary>
        private readonly KflopController _k;
        /// <summary>
        /// Non-null only after a GuardStart that proved the guard alive, until GuardStop. Pulse,
        /// SlotOf, StopAll, GuardAlive and GuardFault all check it.
        /// </summary>
        private GuardPlan _plan;
        /// <summary>
        /// The guard only watches for this value to change, so each heartbeat stroke increments it.
        /// </summary>
        private int _hb;
        private int _lastPulseTick;

        // Long read loops call this between reads to keep the guard's
        // dead-man heartbeat fed, rate-limited to one stroke per 400 ms.
        private void Pulse()
        {
            if (_plan == null) return;              // no guard => no dead-man to starve
            int now = Environment.TickCount;
            // The unchecked difference survives TickCount wrapping. Last stroke at
            // int.MaxValue-100 and now at int.MinValue+200 gives 301, so this stroke is skipped.
            if (unchecked(now - _lastPulseTick) < 400) return;
            _lastPulseTick = now;
            GuardHeartbeat();
        }

        public KflopShepherdRig(KflopController k) { _k = k; }

        // ---- the seam's readings ------------------------------------------

        public bool Connected
        {
            // False both when no controller is attached and when the attached one reports not
            // ready.
            get { return _k != null && _k.Ready; }
        }

        // the servo period is a fixed firmware constant
        public double ServoDtSec
        {
            // The same 90 µs also appears as literals in the gather time budget and in each
            // capture's Dt. Changing it here alone does not reach them.
            get { return 90e-6; }
        }

        public double ReadParam(int ch, string name)
        {
            // The channel number is appended straight to the name, so "MaxOutput" on channel 2 is
            // sent as "MaxOutput2".
            string reply = _k.ShepherdQuery(name + ch);
            double v;
            if (reply != null && double.TryParse(reply.Trim(), NumberStyles.Float, Inv, out v)) return v;
            // NaN marks a missing or unparseable reply. Gather stores a NaN MaxOutput as 0 in the
            // capture.
            return double.NaN;
        }

        public bool WriteParam(int ch, string name, double value)
        {
            // Integer parameters are cast, which truncates toward zero, so 1.9 goes out as "1".
            // All others use round-trip "R" so the full double reaches the board.
            string arg = Array.IndexOf(IntParams, name) >= 0 ? ((int)value).ToString(Inv) : value.ToString("R", Inv);
            return _k.ShepherdCmd(name + ch
                + "=" + arg);
        }

        public bool WriteIir(int ch, int section, double a1, double a2, double b0, double b1, double b2)
        {
            // Produces e.g. "IIR3 0=a1 a2 b0 b1 b2": channel glued to the verb, a space, the
            // section, then five round-trip coefficients.
            return _k.ShepherdCmd("IIR" + ch + " " + section + "=" + a1.ToString("R", Inv)
                + " " + a2.ToString("R", Inv) + " " + b0.ToString("R", Inv)
                + " " + b1.ToString("R", Inv) + " " + b2.ToString("R", Inv));
        }

        public bool EnableAxis(int ch)
        {
            if (!_k.ShepherdCmd("EnableAxis" + ch)) return false;
            // Success needs the board to report the axis enabled after the pause, not just to
            // accept the command.
            Thread.Sleep(250);
            return IsEnabled(ch);
        }

        public void DisableAxis(int ch) { _k.ShepherdCmd("DisableAxis" + ch); }

        public bool IsEnabled(int ch)
        {
            string r = _k.ShepherdQuery("Enabled" + ch);
            // Only an exact "1" counts. A null reply, "0" or "-1" all read as disabled.
            return r != null && r.Trim() == "1";
        }

        public double Position(int ch)
        {
            string r = _k.ShepherdQuery("Pos" + ch);
            double v;
            if (r == null || !double.TryParse(r.Trim(), NumberStyles.Float, Inv, out v)) return double.NaN;
            return v;
        }

        public double Dest(int ch)
        {
            // Commanded destination; RestFeSeries subtracts Position from it to get following
            // error.
            string r = _k.ShepherdQuery("Dest" + ch);
            double v;
            if (r == null || !double.TryParse(r.Trim(), NumberStyles.Float, Inv, out v)) return double.NaN;
            return v;
        }

        // ---- captures --------------------------------------------------------

        public ServoCapture StepCapture(int ch, double counts, int samples)
        {
            return Gather(ch, "GatherStep", counts, samples);
        }

        public ServoCapture MoveCapture(int ch, double counts, int samples)
        {
            return Gather(ch, "GatherMove", counts, samples);
        }

        public ServoCapture RestCapture(int ch, int samples)
        {
            // Reuses the step verb with zero counts. DecodeAndSanity skips its range check for
            // |counts| ≤ 50, so a rest capture is never refused on span.
            return Gather(ch, "GatherStep", 0.0, samples); // zero counts = settle phase only
        }

        // The one gather path all three capture kinds share: start the
        // gather, wait for it (bounded by the capture length), then read the
        // words back in chunks.
        private ServoCapture Gather(int ch, string verb, double counts, int samples)
        {
            // Clamped to 40..38000. At the top, 38000 samples are 456000 words, read in 159 chunks
            // of up to 2880.
            if (samples < 40) samples = 40;
            if (samples > 38000) samples = 38000;
            // Read once before the gather starts; a NaN here becomes MaxOutput 0 in the returned
            // capture.
            double maxOut = ReadParam(ch, "MaxOutput");
            // Sends e.g. "GatherStep2 1000 4000", with counts limited to three decimals.
            if (!_k.ShepherdCmd(verb + ch + " " + counts.ToString("0.###", Inv) + " " + samples)) return null;
            // Capture duration at 90 µs per sample plus 4 s slack: 4000 samples give 360 + 4000 =
            // 4360 ms.
            int budgetMs = (int)(samples * 90.0e-6 * 1000.0) + 4000;
            Stopwatch sw = Stopwatch.StartNew();
            while (true)
            {
                // Feeding the heartbeat inside the wait keeps an armed dead-man from killing the
                // axes during a long capture.
                Pulse();
                string done = _k.ShepherdQuery("CheckDoneGather");
                if (done != null && done.Trim() == "1") break;
                if (sw.ElapsedMilliseconds > budgetMs) { Log("gather timed out on ch" + ch + " (" + verb + ")"); return null; }
                Thread.Sleep(25);
            }
            // wait (bounded) for the channel's own done flag: 1 = done, -1 = faulted
            for (int i = 0; i < 300; i++)
            {
                // At most 300 polls 25 ms apart. The readback below runs whether the loop ended on
                // done, on fault, or on the bound.
                Pulse();
                string m = _k.ShepherdQuery("CheckDone" + ch);
                string t = m == null ? "" : m.Trim();
                if (t == "1" || t == "-1") break;
                Thread.Sleep(25);
            }
            // Set only around the readback; the finally clears it on every early return or
            // exception.
            _k.ShepherdBusy = true;
            try
            {
                // Null means some chunk came back short, and the whole capture is dropped.
                List<uint> raw = ChunkedRawWords(samples);
                if (raw == null) return null;
                // the filler fingerprint decides the word order, or the
                // capture is refused with its evidence
                int order = GatherCodec.ProveOrder(raw);
                // 0 means neither word order verifies. Otherwise 1 is passed on as low word first,
                // and any other value as high word first.
                if (order == 0)
                {
                    StringBuilder hex = new StringBuilder();
                    // The log shows at most the first 24 words, as eight hex digits each.
                    for (int i = 0; i < raw.Count && i < 24; i++)
                        hex.Append(raw[i].ToString("X8", Inv)).Append(' ');
                    Log("gather filler fingerprint verifies in NEITHER word order (first words: "
                        + hex.ToString().TrimEnd() + ") — capture refused; report this board");
                    return null;
                }
                return DecodeAndSanity(raw, order == 1, counts, maxOut);
            }
            finally { _k.ShepherdBusy = false; }
        }

        // Decode, then refuse a capture whose commanded span cannot plausibly
        // contain the move that wrote it — never rendered as data.
        private ServoCapture DecodeAndSanity(List<uint> raw, bool lowFirst, double counts, double maxOut)
        {
            double[] cmd, pos, outp;
            // Decode reports how many samples it recovered, which is what the following checks use
            // rather than the requested count.
            int samples = GatherCodec.Decode(raw, lowFirst, out cmd, out pos, out outp);
            if (samples < 40)
            {
                Log("chunked gather too short: " + raw.Count + " words");
                return null;
            }
            // The span check applies only to commands larger than 50 counts in magnitude.
            if (Math.Abs(counts) > 50.0)
            {
                double lo = double.MaxValue, hi = double.MinValue;
                for (int i = 0; i < samples; i++)
                { if (cmd[i] < lo) lo = cmd[i]; if (cmd[i] > hi) hi = cmd[i]; }
                double span = hi - lo, want = Math.Abs(counts);
                // For a 1000-count command, a Dest span from 300 up to 1000·3 + 2000 = 5000 counts
                // is accepted.
                if (span < want * 0.3 || span > want * 3.0 + 2000.0)
                {
                    Log("capture failed the commanded-range sanity (Dest spans "
                        + span.ToString("0", Inv) + " counts for a " + want.ToString("0", Inv)
                        + "-count command) — refused");
                    return null;
                }
            }
            // Dt is fixed at the servo period; a NaN MaxOutput read is stored as 0.
            return new ServoCapture { Cmd = cmd, Pos = pos, Out = outp, Dt = 90.0e-6, MaxOutput = double.IsNaN(maxOut) ? 0.0 : maxOut };
        }

        // Fixed-size line readback: twelve words per captured sample, read in
        // chunks of hex lines (eight words per line) so no single reply grows
        // with the capture length.
        private List<uint> ChunkedRawWords(int samples)
        {
            // 1000 samples give 12000 words, requested at offsets 0, 2880, 5760, 8640 and 11520;
            // the last chunk takes 480.
            int raw = samples * 12;
            List<uint> words = new List<uint>(raw);
            const int PerChunk = 2880; // words per chunk
            for (int off = 0; off < raw; off += PerChunk)
            {
                Pulse();
                int take = Math.Min(PerChunk, raw - off);
                // The expected line count rounds up to eight words per line: 2880 words mean 360
                // lines.
                List<string> lines = _k.ShepherdCapture("GetGatherHex " + off + " " + take, (take + 7) / 8, 900);
                int before = words.Count;
                if (lines != null) ParseHexU32(lines, words);
                // Any chunk that parses to fewer words than requested fails the whole readback.
                if (words.Count - before < take)
                {
                    Log("gather chunk short at word " + off + ": got " + (words.Count - before) + " of " + take);
                    return null;
                }
            }
            return words;
        }

        private static void ParseHexU32(List<string> lines, List<uint> into)
        {
            foreach (string line in lines)
                foreach (string f in line.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    uint u;
                    // Fields that do not parse as hex are skipped silently, so the caller's word
                    // count is what catches a garbled line.
                    if (uint.TryParse(f, NumberStyles.HexNumber, Inv, out u)) into.Add(u);
                }
        }

        public double[] RestFeSeries(int ch, double seconds)
        {
            // One sample every 20 ms, at least 5: 2 s gives 100 entries. Real spacing is longer by
            // the two query round trips.
            int n = Math.Max(5, (int)(seconds * 50.0));
            double[] fe = new double[n];
            for (int i = 0; i < n; i++)
            {
                Pulse();
                double dst = Dest(ch), pos = Position(ch);
                // A failed read stores NaN rather than shrinking the series, so the length stays
                // n.
                fe[i] = (double.IsNaN(dst) || double.IsNaN(pos)) ? double.NaN : dst - pos;
                Thread.Sleep(20);
            }
            return fe;
        }

        // ---- evidence beyond the three gathers ---------------------------------

        public double RestOutputMean(int ch, double seconds)
        {
            int slot = SlotOf(ch);
            // Only the first MirrorSlots plan slots are mirrored into persist. The guard must also
            // be proven alive, which costs a 60 ms check.
            if (slot < 0 || slot >= ShepherdGuard.MirrorSlots || !GuardAlive()) return double.NaN;
            // One read per 60 ms, at least 5: 1 s gives 16 reads.
            int n = Math.Max(5, (int)(seconds / 0.06));
            double sum = 0.0; int got = 0;
            for (int i = 0; i < n; i++)
            {
                Pulse();
                int v = _k.ShepherdPersist(ShepherdGuard.MirrorOutputBase + slot);
                // Readings of int.MinValue are left out of the mean; NaN results only if every
                // read was left out.
                if (v > int.MinValue) { sum += v; got++; }
                Thread.Sleep(60);
            }
            return got > 0 ? sum / got : double.NaN;
        }

        public void FePeakReset()
        {
            // Command 2 makes the guard loop zero its peak registers and reset the command slot.
            // The pause gives the servo-rate loop time to see it.
            _k.ShepherdCmd("SetPersistDec" + ShepherdGuard.PvCmd + " 2");
            Thread.Sleep(30);
        }

        public double FePeakOf(int ch)
        {
            int slot = SlotOf(ch);
            if (slot < 0 || slot >= ShepherdGuard.MirrorSlots) return double.NaN;
            int v = _k.ShepherdPersist(ShepherdGuard.PvFePeakBase + slot);
            // A negative persisted peak is reported as NaN. Stored peaks are absolute following
            // error truncated to int.
            return v < 0 ? double.NaN : v;
        }

        /// <summary>
        /// The slot is the channel's index in the armed plan: -1 with no guard or for a channel the
        /// plan does not guard.
        /// </summary>
        private int SlotOf(int ch) { return _plan == null ? -1 : _plan.Channels.IndexOf(ch); }

        public bool MoveRelWait(int ch, double counts, double timeoutSec, out bool faulted)
        {
            faulted = false;
            // Sends e.g. "MoveRel1=250"; a refused command returns false before any waiting.
            if (!_k.ShepherdCmd("MoveRel" + ch + "=" + counts.ToString("0.###", Inv))) return false;
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < timeoutSec)
            {
                Pulse();
                string d = _k.ShepherdQuery("CheckDone" + ch);
                string t = d == null ? "" : d.Trim();
                if (t == "1") return true;
                // A timeout also returns false but leaves faulted false, which is how callers tell
                // a fault from a timeout.
                if (t == "-1") { faulted = true; return false; }
                Thread.Sleep(50);
            }
            return false;
        }

        public void StopAll()
        {
            try
            {
                // Only plan channels are jogged to zero, so with no guard armed nothing is sent.
                // Any exception is swallowed so a stop never throws.
                foreach (int ch in (_plan != null ? _plan.Channels : new List<int>()))
                    _k.ShepherdCmd("Jog" + ch + "=0");
            }
            catch { }
        }

        public bool AmpsEnable(out string what)
        {
            int bit = _k.Cfg.QuietIdleAmpBit;
            // A negative bit means no relay is configured. This still counts as success, with
            // advice in the message.
            if (bit < 0)
            {
                what = "no amp-enable relay is configured (SETUP → MACHINE, the quiet-idle relay bit) — "
                     + "if this machine's drives need one, run INIT before starting the Autopilot.";
                return true;
            }
            var ok = _k.ShepherdCmd("SetBit" + bit);
            // The 400 ms settle happens only if the board accepted the bit.
            if (ok) Thread.Sleep(400);
            what = ok
                ? "amp enable relay closed (bit " + bit + ") — the INIT step's SetBit, done by the session; drives are commanded live."
                : "the board refused SetBit" + bit + " — the drives may be unpowered.";
            return ok;
        }

        public void AmpsCycle()
        {
            int bit = _k.Cfg.QuietIdleAmpBit;
            if (bit < 0) return;
            // Opens the relay for 300 ms, then closes it and allows 500 ms before returning.
            // Replies to both commands are ignored.
            _k.ShepherdCmd("ClearBit" + bit);
            Thread.Sleep(300);
            _k.ShepherdCmd("SetBit" + bit);
            Thread.Sleep(500);
        }

        // ---- the guard ----------------------------------------------------------

        public int SpindleOnBit { get { return _k.Cfg.BitSpindleOn; } }
        public int SpindleDirBit { get { return _k.Cfg.BitSpindleDir; } }

        // The host-stop spindle kill: the SAME bits the guard clears at its
        // servo cycle. True only when every stop command was accepted.
        public bool SpindleForceOff()
        {
            // Every stop command is sent even after one is refused; any refusal makes the result
            // false.
            bool allSent = true;
            foreach (string cmd in EStopWatch.SpindleStopCommands(SpindleOnBit, SpindleDirBit))
                if (!_k.ShepherdCmd(cmd)) allSent = false;
            return allSent;
        }

        // Generate the guard source, pick a free thread, compile-check it (a
        // PRECHECK first, never run-and-pray), then run it and wait for its
        // stamp and a moving loop counter.
        public bool GuardStart(GuardPlan plan)
        {
            if (plan == null) return false;
            HelmSettings cfg = _k.Cfg;
            // Tries the preferred thread, then 1..7, skipping the home, watchdog and tool threads
            // and any thread set in the running mask. Preferred 0 with home 1, watchdog 2, tool 3
            // and thread 4 running yields 5.
            int thread = ShepherdGuard.PickThread(plan.Thread, cfg.HomeThread, cfg.JogWatchdogThread,
                                                  cfg.ToolChangeThread, _k.ShepherdThreadMask());
            if (thread < 0) { Log("guard: no free KFLOP thread"); return false; }
            // The plan is updated so its Thread matches the thread actually used.
            plan.Thread = thread;
            string src = ShepherdGuard.BuildSource(plan);
            if (src == null) { Log("guard: bad plan"); return false; }
            // Each start overwrites the same file in the data directory before it is checked and
            // run.
            string path = Path.Combine(cfg.DataDir, "HelmShepherdGuard.c");
            try { File.WriteAllText(path, src); }
            catch (Exception ex) { Log("guard: cannot write source: " + ex.Message); return false; }
            // Null means the compile check passed; anything else is the error text.
            string precheckError = _k.ShepherdPrecheck(path);
            if (precheckError != null) { Log("guard: compile check FAILED: " + precheckError); return false; }
            // clear any leftover state from a previous guard
            _k.ShepherdCmd("SetPersistDec" + ShepherdGuard.PvStamp + " 0");
            // With mode zeroed, the new guard starts with no checks armed until GuardMode sets
            // them.
            _k.ShepherdCmd("SetPersistDec" + ShepherdGuard.PvMode + " 0");
            _k.ShepherdCmd("SetPersistDec" + ShepherdGuard.PvFault + " 0");
            if (!_k.ShepherdRunC(path, thread)) return false;
            Stopwatch sw = Stopwatch.StartNew();
            // Polls every 50 ms for at most 3 s.
            while (_k.ShepherdPersist(ShepherdGuard.PvStamp) != plan.RunStamp)
            {
                if (sw.ElapsedMilliseconds > 3000) { Log("guard: never stamped in"); return false; }
                Thread.Sleep(50);
            }
            // Two reads 120 ms apart. An unchanged counter means the guard's loop is not cycling,
            // even though it stamped in.
            int ping = _k.ShepherdPersist(ShepherdGuard.PvAlive);
            Thread.Sleep(120);
            if (_k.ShepherdPersist(ShepherdGuard.PvAlive) == ping) { Log("guard: loop not advancing"); return false; }
            // Recorded only after both proofs pass; any failure above leaves the previous _plan
            // and _guardThread as they were.
            _plan = plan;
            _guardThread = thread;
            Log("guard armed on thread " + thread + " (stamp " + plan.RunStamp + ")");
            return true;
        }

        public bool GuardAlive()
        {
            if (_plan == null) return false;
            int a = _k.ShepherdPersist(ShepherdGuard.PvAlive);
            // A 60 ms gap spans many servo cycles, so a running loop must have moved the counter.
            Thread.Sleep(60);
            return _k.ShepherdPersist(ShepherdGuard.PvAlive) != a;
        }

        public int GuardFault()
        {
            // Returns 0 with no guard armed. Negative persisted values are also clamped to 0.
            return _plan == null ? 0 : Math.Max(0, _k.ShepherdPersist(ShepherdGuard.PvFault));
        }

        public void GuardFaultClear()
        {
            _k.ShepherdCmd("SetPersistDec" + ShepherdGuard.PvFault + " 0");
            Thread.Sleep(30);
        }

        public void GuardHeartbeat()
        {
            _hb++;
            _k.ShepherdCmd("SetPersistDec" + ShepherdGuard.PvHostHb + " " + _hb);
        }

        public void GuardMode(int modeBits)
        {
            // Bits are ModePair 1, ModeArena 2 and ModeDeadman 4: 5 arms the pair and dead-man
            // checks.
            _k.ShepherdCmd("SetPersistDec" + ShepherdGuard.PvMode + " " + modeBits);
        }

        public void GuardRebase()
        {
            // Command 1 makes the guard take the current positions as new bases for its pair and
            // arena checks.
            _k.ShepherdCmd("SetPersistDec" + ShepherdGuard.PvCmd + " 1");
            Thread.Sleep(30);
        }

        public void GuardStop()
        {
            // PickThread only yields threads 1..7, so a positive value means a guard was started.
            if (_guardThread > 0)
                _k.ShepherdKillThread(_guardThread); // by THREAD number — never the host's own slot
            // Mode is zeroed after the kill, then the host forgets the plan and thread.
            _k.ShepherdCmd("SetPersistDec" + ShepherdGuard.PvMode + " 0");
            _plan = null;
            _guardThread = -1;
        }

        // The host's witness: whether the board answers, which of channels
        // 0-7 are enabled, and the low 16 Kanalog input bits.
        public void ReadWitness(out bool connected, out int enableMask, out long inputBits)
        {
            enableMask = 0;
            inputBits = 0;
            // Used purely as a liveness probe: any reply at all counts as connected.
            string probe = _k.ShepherdQuery("CheckDoneGather");
            connected = probe != null;
            if (!connected) return;
            for (int ch = 0; ch < 8; ch++)
            {
                string r = _k.ShepherdQuery("Enabled" + ch);
                // Bit ch is set per enabled channel: channels 0 and 2 enabled give a mask of 5.
                if (r != null && r.Trim() == "1") enableMask |= (1 << ch);
            }
            int raw = _k.ReadKanalogInputs();
            // A negative reading leaves inputBits at 0; otherwise only the low 16 bits are kept.
            if (raw >= 0) inputBits = raw & 0xFFFF;
        }

        public int EStopBit { get { return _k.Cfg.EStopBit; } }

        public bool SaveEStopBit(int bit, bool activeLow)
        {
            try
            {
                // The in-memory config is updated before saving, so a failed save still leaves the
                // new values in memory.
                _k.Cfg.EStopBit = bit;
                _k.Cfg.EStopActiveLow = activeLow;
                _k.Cfg.SaveOverrides();
                Log("learned physical E-stop input: bit " + bit + ", pressed = " + (activeLow ? "0" : "1"));
                return true;
            }
            catch (Exception ex)
            {
                Log("could not save the learned E-stop bit: " + ex.Message);
                return false;
            }
        }

        public void Log(string line)
        {
            StartupLog.Write("shepherd: " + line);
        }

        /// <summary>
        /// -1 means no guard thread is recorded.
        /// </summary>
        private int _guardThread = -1;
    }
}
