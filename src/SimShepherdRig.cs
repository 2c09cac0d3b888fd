/*
 * Drives a ServoSim through the rig interface: parameter reads and writes map string names onto
 * Axis fields, and every motion or capture call advances the sim through RunTicks while recording
 * command, measured position and output per tick. RunTicks runs Sim.Tick, then GuardTick, then
 * updates per-channel following-error peaks from noise-free board positions. The guard is armed by
 * GuardStart with a plan and given reference positions by GuardRebase, and GuardMode's bits select
 * gantry divergence, arena radius and heartbeat checks. A guard trip records the first fault code
 * and disables the plan's channels. OpLatency sleeps real wall-clock time, so the heartbeat budget
 * is measured in milliseconds, not sim ticks.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace TorveFen
{
    /// <summary>
    /// A deterministic <see cref="IShepherdRig"/> over <see cref="ServoSim"/>
    /// for ergonomics only - runs anywhere, qualifies nothing.
    /// </summary>
    public sealed class SimShepherdRig : IShepherdRig
    {
        /// <summary>
        /// Bit flags combined in _mode by GuardMode, each enabling one check in GuardTick; for
        /// example 3 runs the gantry and arena checks but not the heartbeat.
        /// </summary>
        private const int ModeGantry = 1, ModeArena = 2, ModeHeartbeat = 4;
        /// <summary>
        /// Compared against differences of Environment.TickCount, so only real time between
        /// GuardHeartbeat calls counts, however many sim ticks ran in between.
        /// </summary>
        private const int HeartbeatBudgetMs = 1500;
        /// <summary>
        /// Gantry and arena trips use codes of 100 and up, so code 1 identifies a heartbeat trip.
        /// </summary>
        private const int HeartbeatFaultCode = 1;

        /// <summary>
        /// The single sim shared by every capture, motion call and guard check on this rig.
        /// </summary>
        public readonly ServoSim Sim = new ServoSim();
        /// <summary>
        /// Optional log receiver; Log drops lines while it is null.
        /// </summary>
        public Action<string> Sink;

        /// <summary>
        /// Simulated E-stop. <see cref="ReadWitness"/> reports the 0x8000 input
        /// bit while it is released.
        /// </summary>
        public bool EStopPressed;

        /// <summary>
        /// Incremented on every GuardKill, including later kills whose codes are not kept in
        /// _fault.
        /// </summary>
        public int GuardTripCount;

        /// <summary>Spindle output bits.</summary>
        public int SpindleOnBitCfg = 153, SpindleDirBitCfg = 154;

        /// <summary>When set, the sim spindle refuses commands.</summary>
        public bool SpindleRefusesCommands;

        /// <summary>The learned E-stop bit (-1 until learned).</summary>
        private int _learnedEStopBit = -1;

        /// <summary>The pressed level recorded with the learned bit.</summary>
        public bool LearnedActiveLow;

        /// <summary>
        /// Set by GuardStart and cleared by GuardStop; GuardTick does nothing while it is null.
        /// </summary>
        private GuardPlan _plan;
        private int _mode;
        private bool _guardRunning;
        /// <summary>
        /// First fault code since GuardStart or GuardFaultClear; 0 means no trip.
        /// </summary>
        private int _fault;
        /// <summary>
        /// Incremented once per guarded tick and reset by GuardStart.
        /// </summary>
        private long _alive;
        /// <summary>
        /// Environment.TickCount of the last heartbeat; GuardStart and switching heartbeat mode on
        /// also reset it, so the budget restarts at those points.
        /// </summary>
        private int _lastHbTick;
        /// <summary>Injected latency for ops tests (ms; 0 = off).</summary>
        public int OpLatencyMs;

        /// <summary>
        /// Whether the guard heartbeat is pulsed while an injected latency
        /// sleeps.
        /// </summary>
        public bool PulseDuringOps = true;
        /// <summary>
        /// Sleeps in slices of at most 100 ms, e.g. 250 ms as 100, 100, 50, pulsing the heartbeat
        /// after each slice so latency alone cannot exceed the budget; with PulseDuringOps off, a
        /// latency above 1500 ms trips fault 1 on the next guarded tick.
        /// </summary>
        private void OpLatency()
        {
            if (OpLatencyMs <= 0) return;
            int left = OpLatencyMs;
            while (left > 0)
            {
                int slice = Math.Min(100, left);
                System.Threading.Thread.Sleep(slice);
                left -= slice;
                if (PulseDuringOps) GuardHeartbeat();
            }
        }
        /// <summary>
        /// Always true for the sim.
        /// </summary>
        public bool Connected { get { return true; } }
        public double ServoDtSec { get { return ServoSim.Dt; } }

        /// <summary>
        /// Unknown names yield NaN rather than throwing; integer fields come back widened to
        /// double. The channel index is not checked, so values outside 0..7 throw from the array
        /// access.
        /// </summary>
        public double ReadParam(int ch, string name)
        {
            var a = Sim.Ch[ch];
            switch (name)
            {
                case "P": return a.P;
                case "I": return a.I;
                case "D": return a.D;
                case "FFVel": return a.FFVel;
                case "FFAccel": return a.FFAccel;
                case "MaxI": return a.MaxI;
                case "MaxErr": return a.MaxErr;
                case "MaxOutput": return a.MaxOutput;
                case "MaxFollowingError": return a.MaxFollowingError;
                case "DeadBandGain": return a.DeadBandGain;
                case "DeadBandRange": return a.DeadBandRange;
                case "InputGain0": return a.InputGain0;
                case "OutputGain": return a.OutputGain;
                case "OutputOffset": return a.OutputOffset;
                case "Vel": return a.Vel;
                case "Accel": return a.Accel;
                case "Jerk": return a.Jerk;
                case "MasterAxis": return a.MasterAxis;
                case "InputMode": return a.InputMode;
                case "OutputMode": return a.OutputMode;
                case "SlaveGain": return a.SlaveGain;
                default: return double.NaN;
            }
        }

        /// <summary>
        /// Integer fields are truncated by the cast, so 2.9 stores MasterAxis 2; unknown names
        /// return false without writing anything.
        /// </summary>
        public bool WriteParam(int ch, string name, double value)
        {
            var a = Sim.Ch[ch];
            // Negative limits are refused; the sim store commits nothing and
            // returns false
            if ((name == "Vel" || name == "Accel" || name == "Jerk" || name == "MaxI"
                || name == "MaxErr" || name == "MaxOutput" || name == "DeadBandGain"
                || name == "DeadBandRange") && value < 0) return false;
            switch (name)
            {
                case "P": a.P = value; break;
                case "I": a.I = value; break;
                case "D": a.D = value; break;
                case "FFVel": a.FFVel = value; break;
                case "FFAccel": a.FFAccel = value; break;
                case "MaxI": a.MaxI = value; break;
                case "MaxErr": a.MaxErr = value; break;
                case "MaxOutput": a.MaxOutput = value; break;
                case "MaxFollowingError": a.MaxFollowingError = value; break;
                case "DeadBandGain": a.DeadBandGain = value; break;
                case "DeadBandRange": a.DeadBandRange = value; break;
                case "InputGain0": a.InputGain0 = value; break;
                case "OutputGain": a.OutputGain = value; break;
                case "OutputOffset": a.OutputOffset = value; break;
                case "Vel": a.Vel = value; break;
                case "Accel": a.Accel = value; break;
                case "Jerk": a.Jerk = value; break;
                case "MasterAxis": a.MasterAxis = (int)value; break;
                case "InputMode": a.InputMode = (int)value; break;
                case "OutputMode": a.OutputMode = (int)value; break;
                case "SlaveGain": a.SlaveGain = value; break;
                default: return false;
            }
            return true;
        }

        /// <summary>
        /// Only section 0 is stored; other sections are accepted and ignored. The filter state Iir1
        /// and Iir2 is left as it was until Sim.EnableAxis zeroes it.
        /// </summary>
        public bool WriteIir(int ch, int section, double a1, double a2,
                              double b0, double b1, double b2)
        {
            if (section != 0) return true;
            // An identity filter is stored as null so Tick skips the filter entirely instead of
            // running a pass-through biquad.
            bool identity = b0 == 1 && b1 == 0 && b2 == 0 && a1 == 0 && a2 == 0;
            Sim.Ch[ch].Iir = identity ? null : new[] { a1, a2, b0, b1, b2 };
            return true;
        }

        /// <summary>
        /// Sim.EnableAxis takes the measured position as the new dest and clears loop state; the
        /// 200 ticks that follow cover 18 ms of sim time.
        /// </summary>
        public bool EnableAxis(int ch)
        {
            Sim.EnableAxis(ch);
            // The return is the END state, not accepted-entry: some loop
            // time catches a trip right after enabling
            RunTicks(200);
            return Sim.Ch[ch].Enabled;
        }
        public void DisableAxis(int ch) { Sim.DisableAxis(ch); }
        public bool IsEnabled(int ch)
        {
            return Sim.Ch[ch].Enabled;
        }
        /// <summary>
        /// Goes through MeasuredPos, so the value is noisy and rounded, and each read advances the
        /// channel's random sequence, shifting the noise seen by later reads.
        /// </summary>
        public double Position(int ch)
        {
            return Sim.Ch[ch].MeasuredPos();
        }
        /// <summary>
        /// The commanded dest, free of encoder noise.
        /// </summary>
        public double Dest(int ch)
        {
            return Sim.Ch[ch].DestV;
        }

        /// <summary>
        /// Step capture: the dest steps by <c>counts</c> from rest at t0 and
        /// returns at t1; command, position and output are recorded every tick.
        /// </summary>
        public ServoCapture StepCapture(int ch, double counts, int samples)
        {
            // Checked before OpLatency, so a pressed E-stop returns at once without sleeping.
            if (EStopPressed) return null;
            OpLatency();                    // refused op still spends bus time
            var a = Sim.Ch[ch];
            // The capture refuses an unarmed axis.
            if (!a.Enabled) return null;
            var cap = new ServoCapture
            {
                Cmd = new double[samples], Pos = new double[samples], Out = new double[samples],
                Dt = ServoSim.Dt, MaxOutput = a.MaxOutput
            };
            // For 1000 samples the step starts at tick 100 and returns at tick 600; for 100
            // samples at ticks 20 and 60.
            int t0 = Math.Max(20, samples / 10), t1 = samples * 6 / 10;
            // The step is relative to the current dest, and the capture leaves the dest back at
            // this rest value.
            double rest = a.DestV;
            for (int i = 0; i < samples; i++)
            {
                // The dest changes before the tick, so sample i already reflects a tick run
                // against the new command.
                if (i == t0) a.DestV = rest + counts;
                if (i == t1) a.DestV = rest;
                RunTicks(1);
                cap.Cmd[i] = a.DestV; cap.Pos[i] = a.MeasuredPos(); cap.Out[i] = a.Output;
            }
            // Injected ring, added to the RECORDED capture only; the plant
            // and sim ticks are untouched.
            if (InjectStepRingHz > 0 && InjectStepRingCounts > 0
                && samples >= InjectStepRingMinSamples)
            {
                // With InjectStepRingCounts 10 and PassP 2, P of 3 gives 10 * (1.5 - 1) = 5
                // counts, while any P at or below 2 gives 0 and no ring.
                double amp = InjectStepRingPassP > 0
                    ? InjectStepRingCounts * Math.Max(0.0, a.P / InjectStepRingPassP - 1.0)
                    : InjectStepRingCounts;
                // Below 0.5 counts the ring is not injected; from the step on:
                // amplitude*decay^(2ft)*sin(2*pi*f*t)
                if (amp > 0.5)
                    for (int i = t0; i < samples; i++)
                    {
                        double dt = (i - t0) * ServoSim.Dt;
                        // The exponent counts half-periods: with decay 0.5 at 100 Hz, after 10 ms
                        // the factor is 0.5 squared, 0.25.
                        double decay = Math.Pow(InjectStepRingDecay, dt * 2 * InjectStepRingHz);
                        cap.Pos[i] += amp * decay * Math.Sin(2 * Math.PI * InjectStepRingHz * dt);
                    }
            }
            return cap;
        }

        /// <summary>Out-and-back trapezoidal move over the sim profiler.</summary>
        public ServoCapture MoveCapture(int ch, double counts, int samples)
        {
            if (EStopPressed) return null;
            OpLatency();
            var a = Sim.Ch[ch];
            if (!a.Enabled) return null;
            var cap = new ServoCapture
            {
                Cmd = new double[samples], Pos = new double[samples], Out = new double[samples],
                Dt = ServoSim.Dt, MaxOutput = a.MaxOutput
            };
            // Used both as the initial hold before moving and as the dwell at the target; 1000
            // samples give 50 ticks, short captures at least 20.
            int hold = Math.Max(20, samples / 20);
            // Accelerate from the resting dest up to the target velocity,
            // decelerate when the remaining distance reaches the braking
            // distance, dwell, then return the same way.
            double dest0 = a.DestV;
            double target = dest0 + counts;
            double velVal = 0;
            // If samples runs out before phase 4, the capture ends mid-profile and the dest is
            // left wherever the profile reached.
            int phase = 0, dwellUntilTick = 0; // phase: 0=hold,1=out,2=dwell,3=back,4=done
            for (int i = 0; i < samples; i++)
            {
                if (phase == 0 && i >= hold) phase = 1;
                if (phase == 1 || phase == 3)
                {
                    double phTarget = (phase == 1) ? target : dest0;
                    double dir = phTarget > a.DestV ? 1 : -1;
                    double remaining = Math.Abs(phTarget - a.DestV);
                    // Braking distance v*v/(2*Accel); at 4000 counts/s and 40000 counts/s² that is
                    // 200 counts.
                    double decelDist = velVal * velVal / (2 * a.Accel);
                    // Each tick changes the profile velocity by Accel*Dt, 3.6 counts/s per tick at
                    // the default Accel.
                    if (remaining <= decelDist) velVal -= a.Accel * ServoSim.Dt;
                    else if (velVal < a.Vel) velVal += a.Accel * ServoSim.Dt;
                    if (velVal < 0) velVal = 0;
                    double maxMove = velVal * ServoSim.Dt;
                    double mv = Math.Min(remaining, maxMove);
                    a.DestV += dir * mv;
                    // remaining is measured before this tick's step, so the snap lands the dest
                    // exactly on the phase target and resets the velocity.
                    if (remaining <= 0.5)
                    {
                        a.DestV = phTarget; velVal = 0;
                        if (phase == 1) { phase = 2; dwellUntilTick = i + hold; }
                        else phase = 4;
                    }
                }
                else if (phase == 2 && i >= dwellUntilTick) phase = 3;
                // The profile step precedes the tick, matching StepCapture's sampling.
                RunTicks(1);
                cap.Cmd[i] = a.DestV; cap.Pos[i] = a.MeasuredPos(); cap.Out[i] = a.Output;
            }
            return cap;
        }

        /// <summary>Rest following errors, sampled 55 ticks apart.</summary>
        public double[] RestFeSeries(int ch, double seconds)
        {
            OpLatency();
            var a = Sim.Ch[ch];
            // 200 samples per second, at least 10; each is 55 ticks, 4.95 ms of sim time, so 1 s
            // requested covers 0.99 s of sim time.
            int samples = Math.Max(10, (int)(seconds * 200));
            const int every = 55;
            var fe = new double[samples];
            for (int k = 0; k < samples; k++)
            {
                RunTicks(every);
                // A disabled channel is marked NaN rather than reporting a stale error; no E-stop
                // check is made here.
                fe[k] = a.Enabled ? a.DestV - a.MeasuredPos() : double.NaN;
            }
            return fe;
        }
        /// <summary>
        /// Records without moving the dest, without latency and without an E-stop check; only a
        /// disabled axis returns null.
        /// </summary>
        public ServoCapture RestCapture(int ch, int samples)
        {
            var a = Sim.Ch[ch];
            if (!a.Enabled) return null;
            var cap = new ServoCapture { Cmd = new double[samples], Pos = new double[samples],
                Out = new double[samples], Dt = ServoSim.Dt, MaxOutput = a.MaxOutput };
            for (int i = 0; i < samples; i++)
            {
                RunTicks(1);
                cap.Cmd[i] = a.DestV; cap.Pos[i] = a.MeasuredPos(); cap.Out[i] = a.Output;
            }
            return cap;
        }
        public double RestOutputMean(int ch, double seconds)
        {
            var a = Sim.Ch[ch];
            if (!a.Enabled) return double.NaN;
            // 0.09 s gives 1000 ticks; at least 100 ticks are run. If the axis is disabled mid-run
            // its Output is 0 and those ticks still count in the mean.
            long n = Math.Max(100, (long)(seconds / ServoSim.Dt));
            double s = 0;
            for (long i = 0; i < n; i++) { RunTicks(1); s += a.Output; }
            return s / n;
        }
        // Per-tick following-error extrema, updated after EVERY tick in
        // RunTicks, so transients between samples are not missed.
        private readonly double[] _fePeaks = new double[8];
        /// <summary>
        /// Peaks accumulate over every RunTicks call, including EnableAxis's settle ticks, until
        /// this reset.
        /// </summary>
        public void FePeakReset() { Array.Clear(_fePeaks, 0, _fePeaks.Length); }
        public double FePeakOf(int ch) { return _fePeaks[ch]; }

        /// <summary>
        /// Relative move through the sim profiler, then a settle; false on a
        /// timeout or when the axis is or becomes disabled.
        /// </summary>
        public bool MoveRelWait(int ch, double counts, double timeoutSec, out bool faulted)
        {
            faulted = false;
            OpLatency();
            var a = Sim.Ch[ch];
            if (!a.Enabled) { faulted = true; return false; }
            // The target is relative to the current dest, not the measured position.
            double target = a.DestV + counts;
            double velVal = 0;
            long ticks = 0;
            // 1 s of timeout allows about 11111 profile ticks.
            long maxTicks = (long)(timeoutSec / ServoSim.Dt);
            // The loop stops within 0.5 counts of the target and does not snap the dest onto it.
            while (Math.Abs(target - a.DestV) > 0.5 && ticks < maxTicks)
            {
                double dir = target > a.DestV ? 1 : -1;
                double remaining = Math.Abs(target - a.DestV);
                double decelDist = velVal * velVal / (2 * a.Accel);
                if (remaining <= decelDist) velVal -= a.Accel * ServoSim.Dt;
                else if (velVal < a.Vel) velVal += a.Accel * ServoSim.Dt;
                if (velVal < 0) velVal = 0;
                a.DestV += dir * Math.Min(remaining, velVal * ServoSim.Dt);
                RunTicks(1);
                ticks++;
                if (!a.Enabled) { faulted = true; return false; }
            }
            // Settle time of 2000 ticks (0.18 s of sim time), not counted against the timeout.
            RunTicks(2000);
            if (!a.Enabled) { faulted = true; return false; }
            // True only when the profile finished inside the timeout and the axis stayed enabled
            // through the settle.
            return ticks < maxTicks;
        }

        /// <summary>
        /// The sim amplifiers always report success.
        /// </summary>
        public bool AmpsEnable(out string what)
        {
            what = "amps on (sim)";
            return true;
        }

        public void AmpsCycle() { }

        public void StopAll() { }

        public int SpindleOnBit { get { return SpindleOnBitCfg; } }
        public int SpindleDirBit { get { return SpindleDirBitCfg; } }

        /// <summary>
        /// A refusing spindle reports failure; with neither bit configured there is nothing to
        /// switch, so success is reported without touching the sim.
        /// </summary>
        public bool SpindleForceOff()
        {
            if (SpindleRefusesCommands) return false;
            if (SpindleOnBitCfg < 0 && SpindleDirBitCfg < 0) return true;
            Sim.SpindleOn = false;
            return true;
        }

        /// <summary>Ring decay per cycle; 1 = persistent ring.</summary>
        public double InjectStepRingDecay = 1.0;
        /// <summary>
        /// Captures shorter than this get no injected ring.
        /// </summary>
        public int InjectStepRingMinSamples = 6000; // short caps unaffected
        public double InjectStepRingHz; // 0 = off
        public double InjectStepRingCounts; // 0 = off
        public double InjectStepRingPassP; // 0 = ring amplitude independent of P

        /// <summary>
        /// Has no effect unless the guard is running in heartbeat mode.
        /// </summary>
        public void GuardHeartbeat()
        {
            _lastHbTick = Environment.TickCount;
        }

        /// <summary>Learned E-stop bit, or -1 if unlearned.</summary>
        public int EStopBit { get { return _learnedEStopBit; } }

        /// <summary>Records the learned bit and its pressed level.</summary>
        public bool SaveEStopBit(int bit, bool activeLow)
        {
            // Kept in memory only; ReadWitness reports its fixed input bit regardless of the
            // learned bit.
            _learnedEStopBit = bit;
            LearnedActiveLow = activeLow;
            Log("sim: learned E-stop bit " + bit + ", pressed = " + (activeLow ? "0" : "1"));
            return true;
        }

        public void Log(string line)
        {
            if (Sink != null) Sink(line);
        }

        /// <summary>
        /// Every channel is disabled; ReleaseEStop only clears the flag, so axes stay disabled
        /// until re-enabled.
        /// </summary>
        public void PressEStop()
        {
            EStopPressed = true;
            for (int i = 0; i < Sim.Ch.Length; i++) Sim.DisableAxis(i);
        }

        public void ReleaseEStop()
        {
            EStopPressed = false;
        }

        /// <summary>
        /// enableMask carries bit i for each enabled channel, e.g. channels 0 and 2 give 5;
        /// inputBits is zero while the E-stop is pressed.
        /// </summary>
        public void ReadWitness(out bool connected, out int enableMask, out long inputBits)
        {
            connected = !EStopPressed;
            int mask = 0;
            for (int i = 0; i < Sim.Ch.Length; i++)
                if (Sim.Ch[i].Enabled) mask |= 1 << i;
            enableMask = mask;
            inputBits = EStopPressed ? 0L : 0x8000L;
        }

        /// <summary>
        /// The guard runs after each sim tick, so it checks post-tick positions, and channels
        /// disabled this tick by a trip are skipped for peaks.
        /// </summary>
        private void RunTicks(int n)
        {
            for (int t = 0; t < n; t++)
            {
                Sim.Tick();
                GuardTick();
                // Same-tick fe extrema, for the instrumented captures:
                // board position against the running dest
                for (int ci = 0; ci < Sim.Ch.Length; ci++)
                {
                    var a = Sim.Ch[ci];
                    if (!a.Enabled) continue;
                    double fe = a.DestV - BoardPos(ci);
                    if (fe < 0) fe = -fe;
                    if (fe > _fePeaks[ci]) _fePeaks[ci] = fe;
                }
            }
        }

        /// <summary>
        /// Keyed by pair index and slot index; rebasing overwrites entries rather than clearing, so
        /// keys from an earlier larger plan remain but are not read.
        /// </summary>
        private readonly Dictionary<int, double> _pairBaseM = new Dictionary<int, double>();
        private readonly Dictionary<int, double> _pairBaseS = new Dictionary<int, double>();
        private readonly Dictionary<int, double> _arenaBase = new Dictionary<int, double>();

        /// <summary>
        /// Mode is reset to 0, so no check runs until GuardMode is called; a null plan leaves the
        /// guard stopped and returns false.
        /// </summary>
        public bool GuardStart(GuardPlan plan)
        {
            _plan = plan;
            _fault = 0;
            _mode = 0;
            _guardRunning = plan != null;
            _alive = 0;
            _lastHbTick = Environment.TickCount;
            GuardRebase();
            return _guardRunning;
        }

        public bool GuardAlive() { return _guardRunning; }
        public int GuardFault() { return _fault; }
        public void GuardFaultClear() { _fault = 0; }

        /// <summary>
        /// Replaces all mode bits rather than adding to them.
        /// </summary>
        public void GuardMode(int modeBits)
        {
            _mode = modeBits;
            if ((modeBits & ModeHeartbeat) != 0) _lastHbTick = Environment.TickCount;
        }

        /// <summary>
        /// Unlike MeasuredPos this is noise-free and unrounded, and it does not consume the
        /// channel's random sequence.
        /// </summary>
        private double BoardPos(int ch)
        {
            var a = Sim.Ch[ch];
            return a.TrueX * a.EncSign * a.InputGain0;
        }

        /// <summary>
        /// Takes the current positions as the references for divergence and arena checks; call it
        /// after any motion the guard should accept.
        /// </summary>
        public void GuardRebase()
        {
            if (_plan == null) return;
            for (int i = 0; i < _plan.Pairs.Count; i++)
            {
                _pairBaseM[i] = BoardPos(_plan.Pairs[i].MasterCh);
                _pairBaseS[i] = BoardPos(_plan.Pairs[i].SlaveCh);
            }
            for (int s = 0; s < _plan.Channels.Count; s++)
                _arenaBase[s] = BoardPos(_plan.Channels[s]);
        }

        /// <summary>
        /// Leaves _fault and _mode in place; GuardStart resets them.
        /// </summary>
        public void GuardStop()
        {
            _guardRunning = false;
            _plan = null;
        }

        private void GuardTick()
        {
            if (!_guardRunning || _plan == null) return;
            _alive++;
            // The spindle is forced off on every guarded tick when the plan names a spindle bit,
            // whatever the mode bits.
            if (_plan.SpindleOnBit >= 0 || _plan.SpindleDirBit >= 0)
                Sim.SpindleOn = false;

            if ((_mode & ModeGantry) != 0)
            {
                for (int i = 0; i < _plan.Pairs.Count; i++)
                {
                    var p = _plan.Pairs[i];
                    var ad = Sim.Ch[p.SlaveCh];
                    bool slaveActive = ad.Enabled;
                    bool masterActive = Sim.Ch[p.MasterCh].Enabled;
                    // A pair with only one side enabled trips 200 plus the pair index, e.g. 201
                    // for pair 1, before divergence is checked.
                    if (slaveActive != masterActive)
                    {
                        GuardKill(200 + i);
                        // Returning after a kill means each tick reports at most one trip.
                        return;
                    }
                    // The board's absolute positions at ONE instant, against
                    // the bases taken at rebase.
                    double mp = BoardPos(p.MasterCh);
                    double sp = BoardPos(p.SlaveCh);
                    // The absolute value of the divergence computed from both current positions,
                    // their rebase values and the pair's SlaveGain.
                    double d = Math.Abs(AutopilotMath.PairDivergenceCounts(mp, _pairBaseM[i], sp, _pairBaseS[i], p.SlaveGain));
                    if (d > p.DivergenceLimitCounts)
                    {
                        GuardKill(100 + i);
                        return;
                    }
                }
            }

            if ((_mode & ModeArena) != 0)
            {
                for (int s = 0; s < _plan.Channels.Count; s++)
                {
                    // A radius at or below zero switches the arena check off for that slot.
                    double r = ShepherdGuard.ArenaRadiusOfSlot(_plan, s);
                    if (r <= 0) continue;
                    // With a base of 1000 and radius 50, a position of 1051 trips 300 plus the
                    // slot index.
                    if (Math.Abs(BoardPos(_plan.Channels[s]) - _arenaBase[s]) > r)
                    {
                        GuardKill(300 + s);
                        return;
                    }
                }
            }

            if ((_mode & ModeHeartbeat) != 0)
            {
                // Integer subtraction of TickCount values wraps consistently, so the elapsed time
                // stays correct across a counter rollover.
                if (Environment.TickCount - _lastHbTick > HeartbeatBudgetMs)
                {
                    GuardKill(HeartbeatFaultCode);
                    return;
                }
            }
        }

        /// <summary>
        /// Only the first code is kept, but every call counts; the guard keeps running, so a
        /// condition that persists kills again on later ticks.
        /// </summary>
        private void GuardKill(int code)
        {
            if (_fault == 0) _fault = code;
            GuardTripCount++;
            foreach (int ch in _plan.Channels)
                Sim.DisableAxis(ch);
        }
    }
}
