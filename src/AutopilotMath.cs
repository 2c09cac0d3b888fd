using System;
using System.Collections.Generic;
using System.Globalization;

namespace TorveFen
{
    /// <summary>
    /// The Autopilot's judgement, kept free of any rig so every rule can be checked on numbers:
    /// what a step or a move capture shows, and what the gain ladder does next because of it.
    /// Error figures are in counts; a figure that could not be measured is NaN.
    /// </summary>
    public static class AutopilotMath
    {
        /// <summary>Captures shorter than this say nothing about a loop.</summary>
        private const int MinSamples = 40;

        /// <summary>
        /// What the ladder aims for. Per axis the engine works on a Copy, because Topology halves
        /// the overshoot target of a torque-mode axis.
        /// </summary>
        public sealed class GainTargets
        {
            /// <summary>Step overshoot the step-judged ladder accepts (torque mode: halved, floor 4).</summary>
            public double OvershootPct = 20;
            /// <summary>A P raise that improves the judge-move peak by less than this is flat.</summary>
            public double KneeImprovePct = 5;
            /// <summary>Share of a capture the output may sit at MaxOutput before authority is the limit.</summary>
            public double MaxSatFrac = 0.05;
            /// <summary>Judge-move peak allowed, as a share of the tune kill, before the move slows.</summary>
            public double MoveFeSafetyFrac = 0.25;
            /// <summary>A pair's step, as a share of the single-motor step.</summary>
            public double PairStepFrac = 0.5;
            /// <summary>Slave peak, as a share of the tune kill, that stops a pair climbing.</summary>
            public double PairStepStrainFrac = 0.25;
            /// <summary>P raises the step phase may make above the move-proven point.</summary>
            public int StepPhaseMaxRaises = 2;
            public double WitnessBackOffFactor = 0.8;
            public double WitnessTripBackOffFactor = 0.5;
            public double WitnessFloorDiv = 4;
            public int WitnessMaxAttempts = 8;

            /// <summary>Largest ring decay per half cycle a loop may show and still count as dying.</summary>
            public double RingDecayMax = 0.5;
            public double PRaiseFactor = 1.5;
            public double PBackOffFactor = 0.7;
            /// <summary>First D, as a multiple of P; later raises multiply D.</summary>
            public double DSeedPerP = 2.0;
            public double DRaiseFactor = 1.5;
            /// <summary>D is never raised past this multiple of P: beyond it D only amplifies encoder noise.</summary>
            public double DOverPMax = 20;
            /// <summary>The ladder's output ceiling (AutopilotOptions.OutputCap).</summary>
            public double OutputCap = 200;
            /// <summary>Rest dither (counts) after a raise that vetoes the raise.</summary>
            public double JitterVetoCounts = 10;

            public GainTargets Copy() { return (GainTargets)MemberwiseClone(); }
        }

        public enum GainAction { RaiseP, BackOffP, RaiseD, TrimD, RaiseOutput, VetoJitter, Accept, FailUnstable, FailStalled }

        /// <summary>One ladder verdict. The engine may overrule Action, Why and Knowledge.</summary>
        public sealed class GainDecision
        {
            public GainAction Action;
            public double NewP, NewD, NewMaxOutput;
            public bool RetreatToKnee;
            public string Why = "";
            /// <summary>A ShepherdKnowledge key.</summary>
            public string Knowledge;
        }

        // ---------------------------------------------------------------
        // Guard and limit laws
        // ---------------------------------------------------------------

        /// <summary>
        /// How far the two sides of a gantry may part before the guard kills both: half a
        /// millimetre, never under 50 counts. Before counts/mm is known, 200 counts.
        /// </summary>
        public static double PairDivergenceLimitCounts(double countsPerMm)
        {
            if (double.IsNaN(countsPerMm) || countsPerMm <= 0)
                return 200.0;
            return Math.Max(50.0, 0.5 * countsPerMm);
        }

        /// <summary>Signed split of a pair from its rebase point — the formula the guard program runs.</summary>
        public static double PairDivergenceCounts(double masterPos, double masterBase, double slavePos, double slaveBase, double slaveGain)
        {
            return (slavePos - slaveBase) - slaveGain * (masterPos - masterBase);
        }

        /// <summary>After FirstContact has normalised both motors' signs the slave follows at +1; otherwise unknown.</summary>
        public static double SlaveGainAfterNormalize(bool masterNormalized, bool slaveNormalized)
        {
            return masterNormalized && slaveNormalized ? 1.0 : double.NaN;
        }

        /// <summary>MaxErr 1.1x above the kill, so the loop can always out-pull its own trip.</summary>
        public static double FinalMaxErr(double kill)
        {
            return 1.1 * kill;
        }

        /// <summary>
        /// The shipped kill: the largest of 2.5x the worst healthy peak, 100 counts, 1.5x the cold
        /// jog peak, the entry kill and the hand-proven floor (NaN terms ignored). basis names the
        /// term that won: "witness", "entry", "hand", or "peak" for the 2.5x/100 law.
        /// </summary>
        public static double FinalMaxFollowingErrorShip(double worstHealthyPeak, double coldJogPeak, double entryKill, double handFloor, out string basis)
        {
            basis = "peak";
            var kill = Math.Max(100.0, double.IsNaN(worstHealthyPeak) ? 0.0 : 2.5 * worstHealthyPeak);
            if (!double.IsNaN(coldJogPeak) && 1.5 * coldJogPeak > kill) { kill = 1.5 * coldJogPeak; basis = "witness"; }
            if (!double.IsNaN(entryKill) && entryKill > kill) { kill = entryKill; basis = "entry"; }
            if (!double.IsNaN(handFloor) && handFloor > kill) { kill = handFloor; basis = "hand"; }
            return kill;
        }

        /// <summary>
        /// The slave strains when it peaks above 1.5x the master plus 10 counts, or above a quarter
        /// of the kill — AxisTuneMath.Conclude's law. A single motor (NaN slave) never strains.
        /// </summary>
        public static bool GantryStrainVeto(double peakMaster, double peakSlave, double killCounts)
        {
            if (double.IsNaN(peakSlave) || peakSlave <= 0)
                return false;
            var master = double.IsNaN(peakMaster) ? 0.0 : peakMaster;
            return peakSlave > 1.5 * master + 10.0 || (!double.IsNaN(killCounts) && killCounts > 0 && peakSlave > 0.25 * killCounts);
        }

        // ---------------------------------------------------------------
        // Rest
        // ---------------------------------------------------------------

        /// <summary>
        /// Dither of a rest following-error series: amp = (max − min)/2 (RestAdvice's convention),
        /// rms about the mean. NaN when the series is missing or holds a NaN (a dropped axis).
        /// </summary>
        public static void RestJitter(double[] fe, out double amp, out double rms)
        {
            amp = double.NaN;
            rms = double.NaN;
            if (fe == null || fe.Length == 0)
                return;
            double min = double.MaxValue, max = double.MinValue, sum = 0;
            foreach (var v in fe)
            {
                if (double.IsNaN(v))
                    return;
                if (v < min) min = v;
                if (v > max) max = v;
                sum += v;
            }
            var mean = sum / fe.Length;
            var sq = 0.0;
            foreach (var v in fe)
                sq += (v - mean) * (v - mean);
            amp = (max - min) / 2.0;
            rms = Math.Sqrt(sq / fe.Length);
        }

        /// <summary>DeadBandRange ≈ the dither, rounded up to whole counts.</summary>
        public static double DeadBandFromDither(double restAmp)
        {
            return Math.Ceiling(restAmp);
        }

        /// <summary>
        /// The dominant ring of a rest series, by the same hysteresis crossing count the rest
        /// witness uses; NaN when there is none. Crossings must also come evenly and the ring
        /// stand above two counts, so encoder quantisation never reads as a ring.
        /// </summary>
        public static double RestOscFreqHz(double[] fe, double dt)
        {
            if (fe == null || fe.Length < 20 || !(dt > 0))
                return double.NaN;
            var n = fe.Length;
            var mean = 0.0;
            for (var i = 0; i < n; i++)
                mean += fe[i];
            mean /= n;
            var sumSq = 0.0;
            double min = double.MaxValue, max = double.MinValue;
            for (var i = 0; i < n; i++)
            {
                var dev = fe[i] - mean;
                sumSq += dev * dev;
                if (fe[i] < min) min = fe[i];
                if (fe[i] > max) max = fe[i];
            }
            if (double.IsNaN(sumSq))
                return double.NaN;
            var acRms = Math.Sqrt(sumSq / n);
            var band = Math.Max(0.25, acRms * 0.5);
            var crossings = 0;
            var lastSign = 0;
            var at = new List<int>();
            for (var i = 0; i < n; i++)
            {
                var dev = fe[i] - mean;
                var sign = dev > band ? 1 : dev < -band ? -1 : 0;
                if (sign != 0 && lastSign != 0 && sign != lastSign)
                {
                    crossings++;
                    at.Add(i);
                }
                if (sign != 0)
                    lastSign = sign;
            }
            var seconds = n * dt;
            var hz = crossings > 2 && seconds > 0 ? crossings / (2.0 * seconds) : double.NaN;
            if (double.IsNaN(hz) || (max - min) / 2.0 < 2.0)
                return double.NaN;
            // A ring crosses at an even pace; noise crosses at random intervals.
            double sum = 0, sq = 0;
            for (var k = 1; k < at.Count; k++)
                sum += at[k] - at[k - 1];
            var meanGap = sum / (at.Count - 1);
            for (var k = 1; k < at.Count; k++)
                sq += (at[k] - at[k - 1] - meanGap) * (at[k] - at[k - 1] - meanGap);
            return Math.Sqrt(sq / (at.Count - 1)) <= 0.3 * meanGap ? hz : double.NaN;
        }

        // ---------------------------------------------------------------
        // Capture analysis
        // ---------------------------------------------------------------

        /// <summary>Ring figures over one stretch of a following-error trace whose target is 0.</summary>
        private sealed class Ring
        {
            public int Alternations;
            public double DecayRatio = double.NaN, FreqHz = double.NaN, SettleSec;
            public bool Sustained;
            public double FirstRingPeak;
        }

        /// <summary>
        /// Splits err[from..to) into lobes of one sign beyond the hysteresis h. The first lobe is
        /// the approach (the lag before the target is reached); every later lobe is ring. Decay
        /// is the mean ratio of successive ring peaks (per half cycle), frequency comes from the
        /// spacing of ring peaks, and a ring still standing at half its first size in the last
        /// 30% of the stretch is sustained. Settle is the time to the last sample outside band.
        /// </summary>
        private static Ring MeasureRing(double[] err, int from, int to, double h, double band, double dt)
        {
            var r = new Ring();
            var peaks = new List<double>();
            var at = new List<int>();
            var sign = 0;
            var lastOut = -1;
            for (var i = from; i < to; i++)
            {
                var v = err[i];
                if (Math.Abs(v) > band)
                    lastOut = i;
                var s = v > h ? 1 : v < -h ? -1 : 0;
                if (s == 0)
                    continue;
                if (s != sign)
                {
                    sign = s;
                    peaks.Add(Math.Abs(v));
                    at.Add(i);
                }
                else if (Math.Abs(v) > peaks[peaks.Count - 1])
                {
                    peaks[peaks.Count - 1] = Math.Abs(v);
                    at[at.Count - 1] = i;
                }
            }
            r.SettleSec = lastOut < 0 ? 0.0 : (lastOut - from + 1) * dt;
            r.Alternations = Math.Max(0, peaks.Count - 1);
            // A lobe the stretch cuts off has no true peak yet; it does not count as decay.
            var end = to > from ? err[to - 1] : 0.0;
            if (peaks.Count > 3 && sign != 0 && (end > h ? 1 : end < -h ? -1 : 0) == sign)
            {
                peaks.RemoveAt(peaks.Count - 1);
                at.RemoveAt(at.Count - 1);
            }
            if (peaks.Count >= 2)
                r.FirstRingPeak = peaks[1];
            if (peaks.Count >= 3)
            {
                var ratio = 0.0;
                for (var k = 2; k < peaks.Count; k++)
                    ratio += peaks[k] / peaks[k - 1];
                r.DecayRatio = ratio / (peaks.Count - 2);
                r.FreqHz = 1.0 / (2.0 * dt * (at[at.Count - 1] - at[1]) / (peaks.Count - 2));
                r.Sustained = peaks.Count >= 4 && at[at.Count - 1] >= from + 0.7 * (to - from) && peaks[peaks.Count - 1] >= 0.5 * peaks[1];
            }
            return r;
        }

        /// <summary>Pre-motion following error: mean (the rest offset) and dither amplitude.</summary>
        private static void Rest(ServoCapture cap, int until, out double mean, out double amp)
        {
            until = Math.Max(1, until);
            double sum = 0, min = double.MaxValue, max = double.MinValue;
            for (var i = 0; i < until; i++)
            {
                var fe = cap.Cmd[i] - cap.Pos[i];
                sum += fe;
                if (fe < min) min = fe;
                if (fe > max) max = fe;
            }
            mean = sum / until;
            amp = (max - min) / 2.0;
        }

        private static bool Usable(ServoCapture cap)
        {
            return cap != null && cap.Cmd != null && cap.Pos != null && cap.Length >= MinSamples && cap.Pos.Length >= cap.Length;
        }

        /// <summary>Share of the capture with the output within 2% of MaxOutput (Identify's rule).</summary>
        private static double SatFrac(ServoCapture cap)
        {
            if (cap.Out == null || cap.Out.Length < cap.Length || !(cap.MaxOutput > 0))
                return 0.0;
            var sat = 0;
            for (var i = 0; i < cap.Length; i++)
                if (Math.Abs(cap.Out[i]) >= cap.MaxOutput * 0.98) sat++;
            return (double)sat / cap.Length;
        }

        private static bool Finite(ServoCapture cap)
        {
            for (var i = 0; i < cap.Length; i++)
                if (double.IsNaN(cap.Pos[i]) || double.IsInfinity(cap.Pos[i]) || double.IsNaN(cap.Cmd[i]) || double.IsInfinity(cap.Cmd[i]))
                    return false;
            return true;
        }

        /// <summary>
        /// Reads a step capture: the command leaves rest at t0 and comes back at t1. Rise, overshoot,
        /// settle and ring are read over the step, the same ring figures over the return. Null for
        /// a missing or short capture, or one whose command never steps.
        /// </summary>
        public static StepMetrics AnalyzeStep(ServoCapture cap)
        {
            if (!Usable(cap))
                return null;
            var n = cap.Length;
            var dt = cap.Dt > 0 ? cap.Dt : 90e-6;
            var c0 = cap.Cmd[0];
            var t0 = -1;
            for (var i = 1; i < n; i++)
                if (Math.Abs(cap.Cmd[i] - c0) > 0.5) { t0 = i; break; }
            if (t0 < 0)
                return null;
            var level = cap.Cmd[t0];
            var t1 = n;
            for (var i = t0 + 1; i < n; i++)
                if (Math.Abs(cap.Cmd[i] - level) > 0.5) { t1 = i; break; }
            var step = level - c0;
            var size = Math.Abs(step);
            var dir = Math.Sign(step);

            double e0, noise;
            Rest(cap, t0, out e0, out noise);
            var m = new StepMetrics { StepCounts = step, NoiseCounts = noise, SatFrac = SatFrac(cap) };
            if (!Finite(cap))
            {
                m.Diverged = true;
                return m;
            }
            // Following error about the rest offset: +size at the step edge, negative past the target.
            var err = new double[n];
            var worst = 0.0;
            for (var i = 0; i < n; i++)
            {
                err[i] = cap.Cmd[i] - cap.Pos[i] - e0;
                worst = Math.Max(worst, Math.Abs(err[i]));
            }
            m.Diverged = worst > 2.0 * size + 10.0;

            var lag = double.MaxValue;
            var over = 0.0;
            var rise = -1;
            for (var i = t0; i < t1; i++)
            {
                var e = err[i] * dir;
                if (e < lag) lag = e;
                if (-e > over) over = -e;
                if (rise < 0 && e <= 0.1 * size) rise = i;
            }
            m.Stalled = lag > 0.8 * size;
            m.OvershootPct = over / size * 100.0;
            m.RiseSec = ((rise < 0 ? t1 : rise) - t0) * dt;

            var h = Math.Max(1.0, Math.Max(2.0 * noise, 0.02 * size));
            var band = Math.Max(1.0, Math.Max(2.0 * noise, 0.05 * size));
            var fwd = MeasureRing(err, t0, t1, h, band, dt);
            m.SettleSec = fwd.SettleSec;
            m.Alternations = fwd.Alternations;
            m.DecayRatio = fwd.DecayRatio;
            m.OscFreqHz = fwd.FreqHz;
            m.SustainedOsc = fwd.Sustained;
            var tail = Math.Max(1, (t1 - t0) / 10);
            var endSum = 0.0;
            for (var i = t1 - tail; i < t1; i++)
                endSum += err[i];
            m.EndErrCounts = Math.Abs(endSum / tail);

            m.ReturnDecayRatio = double.NaN;
            m.ReturnOscFreqHz = double.NaN;
            if (n - t1 >= 10)
            {
                var back = MeasureRing(err, t1, n, h, band, dt);
                m.ReturnAlternations = back.Alternations;
                m.ReturnDecayRatio = back.DecayRatio;
                m.ReturnOscFreqHz = back.FreqHz;
                m.ReturnSettleSec = back.SettleSec;
                m.ReturnSustained = back.Sustained;
            }
            return m;
        }

        /// <summary>
        /// Reads a profiled out-and-back move: following error while the command moves, and the
        /// ring after each stop (the worst stop is reported). Null for a missing or short capture,
        /// or one whose command never moves.
        /// </summary>
        public static MoveMetrics AnalyzeMove(ServoCapture cap)
        {
            if (!Usable(cap))
                return null;
            var n = cap.Length;
            var dt = cap.Dt > 0 ? cap.Dt : 90e-6;
            var moving = new bool[n];
            int first = -1;
            double lo = double.MaxValue, hi = double.MinValue;
            for (var i = 0; i < n; i++)
            {
                if (cap.Cmd[i] < lo) lo = cap.Cmd[i];
                if (cap.Cmd[i] > hi) hi = cap.Cmd[i];
                if (i > 0 && Math.Abs(cap.Cmd[i] - cap.Cmd[i - 1]) > 1e-6)
                {
                    moving[i] = true;
                    if (first < 0) first = i;
                }
            }
            if (first < 0 || hi - lo < 0.5)
                return null;

            double e0, noise;
            Rest(cap, first, out e0, out noise);
            var m = new MoveMetrics { SpanCounts = hi - lo, NoiseCounts = noise, SatFrac = SatFrac(cap), TailRingFreqHz = double.NaN, TailDecayRatio = double.NaN };
            if (!Finite(cap))
            {
                m.Diverged = true;
                return m;
            }
            var err = new double[n];
            double worst = 0, peak = 0, sum = 0, posLo = double.MaxValue, posHi = double.MinValue;
            var count = 0;
            for (var i = 0; i < n; i++)
            {
                err[i] = cap.Cmd[i] - cap.Pos[i] - e0;
                worst = Math.Max(worst, Math.Abs(err[i]));
                if (cap.Pos[i] < posLo) posLo = cap.Pos[i];
                if (cap.Pos[i] > posHi) posHi = cap.Pos[i];
                if (!moving[i])
                    continue;
                peak = Math.Max(peak, Math.Abs(err[i]));
                sum += Math.Abs(err[i]);
                count++;
            }
            m.MovePeakFeCounts = peak;
            m.MoveMeanFeCounts = sum / count;
            m.Diverged = worst > 2.0 * m.SpanCounts + 10.0;
            m.Stalled = posHi - posLo < 0.2 * m.SpanCounts;

            // Every stop of 20 samples or more after motion began is a tail; the worst one speaks.
            var h = Math.Max(1.0, 2.0 * noise);
            var band = Math.Max(2.0, Math.Max(2.0 * noise, 0.1 * peak));
            Ring worstTail = null;
            for (var a = first; a < n; )
            {
                if (moving[a]) { a++; continue; }
                var b = a;
                while (b < n && !moving[b]) b++;
                if (b - a >= 20)
                {
                    var ring = MeasureRing(err, a, b, h, band, dt);
                    m.TailSettleSec = Math.Max(m.TailSettleSec, ring.SettleSec);
                    if (worstTail == null || (ring.Sustained && !worstTail.Sustained) ||
                        (ring.Sustained == worstTail.Sustained && ring.Alternations > worstTail.Alternations))
                        worstTail = ring;
                }
                a = b;
            }
            if (worstTail != null)
            {
                m.TailAlternations = worstTail.Alternations;
                m.TailRingFreqHz = worstTail.FreqHz;
                m.TailDecayRatio = worstTail.DecayRatio;
                m.SustainedRing = worstTail.Sustained;
            }
            var tail = Math.Max(1, n / 10);
            var endSum = 0.0;
            for (var i = n - tail; i < n; i++)
                endSum += err[i];
            m.EndErrCounts = Math.Abs(endSum / tail);
            return m;
        }

        // ---------------------------------------------------------------
        // Decisions
        // ---------------------------------------------------------------

        /// <summary>
        /// True when the witness walked P down materially (to 75% or less over three or more
        /// kicks) and the ring kept its frequency within 10% and did not decay faster: the ring
        /// is not this loop's. Entries are {P, OscFreqHz, DecayRatio, ringAmp}.
        /// </summary>
        public static bool RingIgnoresStiffness(List<double[]> rings)
        {
            if (rings == null || rings.Count < 3)
                return false;
            var first = rings[0];
            var last = rings[rings.Count - 1];
            if (!(last[0] <= 0.75 * first[0]))
                return false;
            foreach (var r in rings)
                if (double.IsNaN(r[1]) || Math.Abs(r[1] - first[1]) > 0.1 * first[1])
                    return false;
            return !double.IsNaN(first[2]) && !double.IsNaN(last[2]) && last[2] >= 0.9 * first[2];
        }

        /// <summary>The witness verdict on one kick: Accept when the ring dies, BackOffP when it does not.</summary>
        public static GainDecision StepWitness(StepMetrics m, GainTargets t)
        {
            var d = new GainDecision { Knowledge = "osc-onset" };
            if (m == null)
            {
                d.Action = GainAction.BackOffP;
                d.Why = "witness: the kick gave no readable step — backing off";
                return d;
            }
            if (m.Stalled)
            {
                d.Action = GainAction.FailStalled;
                d.Why = "witness: the axis did not follow the kick at all (" + m + ") — brake, drive enable or a jam";
                d.Knowledge = "stall";
                return d;
            }
            if (m.Diverged)
            {
                d.Action = GainAction.FailUnstable;
                d.Why = "witness: the kick ran away (" + m + ") — the settled gains are not stable";
                d.Knowledge = "diverge";
                return d;
            }
            if (RingDies(m.SustainedOsc, m.DecayRatio, t) && RingDies(m.ReturnSustained, m.ReturnDecayRatio, t))
            {
                d.Action = GainAction.Accept;
                d.Why = "witness: kicked with a step, the ring dies (" + m + ") — stable";
                return d;
            }
            d.Action = GainAction.BackOffP;
            var hz = !double.IsNaN(m.OscFreqHz) ? m.OscFreqHz : m.ReturnOscFreqHz;
            var decay = !double.IsNaN(m.DecayRatio) ? m.DecayRatio : m.ReturnDecayRatio;
            d.Why = "witness: the kick rings" + (double.IsNaN(hz) ? "" : " at " + F0(hz) + " Hz") +
                    (double.IsNaN(decay) ? "" : ", decaying only x" + F2(decay) + " per half cycle") + " — it does not die";
            return d;
        }

        /// <summary>
        /// The step-only ladder (arena too small for a judge move): climb P while the step stays
        /// under the overshoot target, damp with D when it rings, raise authority when it
        /// saturates, accept near the target.
        /// </summary>
        public static GainDecision DecideGains(StepMetrics s, double p, double d, double maxOut, double lastStableP, double restAmp, GainTargets t)
        {
            var dec = Common(s == null, s != null && s.Diverged, s != null && s.Stalled, p, d, maxOut, lastStableP, restAmp, t, s == null ? "" : s.ToString());
            if (dec != null)
                return dec;
            if (s.SustainedOsc || s.ReturnSustained || s.OvershootPct > t.OvershootPct)
                return Damp(p, d, maxOut, lastStableP, t, "overshoot " + F1(s.OvershootPct) + "% against a " + F0(t.OvershootPct) + "% target" + (s.SustainedOsc || s.ReturnSustained ? ", ring not dying" : ""));
            if (s.SatFrac > t.MaxSatFrac)
                return Authority(p, d, maxOut, t, s.SatFrac);
            if (s.OvershootPct > 0.75 * t.OvershootPct)
                return Make(GainAction.Accept, p, d, maxOut, "overshoot " + F1(s.OvershootPct) + "% is at the " + F0(t.OvershootPct) + "% target — settled at P " + F2(p) + " / D " + F2(d), "p-gain");
            return Make(GainAction.RaiseP, p * t.PRaiseFactor, d, maxOut, "clean step, overshoot " + F1(s.OvershootPct) + "% — raising P " + F2(p) + " -> " + F2(p * t.PRaiseFactor), "p-gain");
        }

        /// <summary>
        /// The step phase above the move-proven gains, under bounded-decay rules: P climbs while
        /// the step's ring dies within RingDecayMax per half cycle; a ring that does not gets D,
        /// and when D has no room left P backs off.
        /// </summary>
        public static GainDecision DecideGainsStepPhase(StepMetrics s, double p, double d, double maxOut, double lastStableP, double restAmp, GainTargets t)
        {
            var dec = Common(s == null, s != null && s.Diverged, s != null && s.Stalled, p, d, maxOut, lastStableP, restAmp, t, s == null ? "" : s.ToString());
            if (dec != null)
                return dec;
            if (!RingDies(s.SustainedOsc, s.DecayRatio, t) || !RingDies(s.ReturnSustained, s.ReturnDecayRatio, t))
                return Damp(p, d, maxOut, lastStableP, t, "the step ring decays only x" + F2(!double.IsNaN(s.DecayRatio) ? s.DecayRatio : s.ReturnDecayRatio) + " per half cycle (bound x" + F2(t.RingDecayMax) + ")");
            if (s.SatFrac > t.MaxSatFrac)
                return Authority(p, d, maxOut, t, s.SatFrac);
            return Make(GainAction.RaiseP, p * t.PRaiseFactor, d, maxOut, "the step ring dies within the bound — raising P " + F2(p) + " -> " + F2(p * t.PRaiseFactor), "p-gain");
        }

        /// <summary>
        /// The move-judged ladder: P climbs while the judge move's peak following error keeps
        /// falling; on a plateau (raises that stopped paying) accept at the knee; a tail that
        /// rings gets D or a back-off; a raise that made the peak worse is backed off.
        /// </summary>
        public static GainDecision DecideGainsFromMove(MoveMetrics m, double p, double d, double maxOut, double lastStableP, double restAmp, double bestPeak, bool plateau, GainTargets t)
        {
            var dec = Common(m == null, m != null && m.Diverged, m != null && m.Stalled, p, d, maxOut, lastStableP, restAmp, t, m == null ? "" : m.ToString());
            if (dec != null)
                return dec;
            if (plateau)
            {
                dec = Make(GainAction.Accept, p, d, maxOut, "the last raises bought under " + F0(t.KneeImprovePct) + "% each — tracking has plateaued; stiffness past the knee buys nothing", "gain-move");
                dec.RetreatToKnee = true;
                return dec;
            }
            if (m.SustainedRing || (!double.IsNaN(m.TailDecayRatio) && m.TailDecayRatio > t.RingDecayMax))
                return Damp(p, d, maxOut, lastStableP, t, "the move's tail rings" + (double.IsNaN(m.TailRingFreqHz) ? "" : " at " + F0(m.TailRingFreqHz) + " Hz") + (m.SustainedRing ? " and does not die" : ", decaying only x" + F2(m.TailDecayRatio)));
            if (m.SatFrac > t.MaxSatFrac)
                return Authority(p, d, maxOut, t, m.SatFrac);
            if (!double.IsNaN(lastStableP) && !double.IsNaN(bestPeak) && bestPeak > 0 && m.MovePeakFeCounts > bestPeak * (1.0 + t.KneeImprovePct / 100.0))
                return Make(GainAction.BackOffP, lastStableP, d, maxOut, "the raise made tracking WORSE (peak " + F1(m.MovePeakFeCounts) + " vs best " + F1(bestPeak) + " counts) — back to P " + F2(lastStableP), "osc-onset");
            return Make(GainAction.RaiseP, p * t.PRaiseFactor, d, maxOut, "clean move — raising P " + F2(p) + " -> " + F2(p * t.PRaiseFactor) + " while the peak keeps falling", "gain-move");
        }

        /// <summary>The verdicts all three ladders share: unusable, runaway, stall and rest hum.</summary>
        private static GainDecision Common(bool none, bool diverged, bool stalled, double p, double d, double maxOut, double lastStableP, double restAmp, GainTargets t, string what)
        {
            if (none || diverged)
            {
                var why = none ? "the capture is unusable" : "the loop ran away (" + what + ")";
                if (!double.IsNaN(lastStableP))
                    return Make(GainAction.BackOffP, lastStableP, d, maxOut, why + " — back to the last stable P " + F2(lastStableP), "diverge");
                return Make(GainAction.FailUnstable, p, d, maxOut, why + " at the first gains tried (P " + F2(p) + ") — nothing stable to fall back to", "diverge");
            }
            if (stalled)
            {
                if (maxOut < t.OutputCap)
                    return Make(GainAction.RaiseOutput, p, d, Math.Min(t.OutputCap, maxOut * 2.0), "no motion — authority raised " + F0(maxOut) + " -> " + F0(Math.Min(t.OutputCap, maxOut * 2.0)), "stall");
                return Make(GainAction.FailStalled, p, d, maxOut, "the axis does not follow even at the authority cap " + F0(t.OutputCap) + " — brake, drive enable, or a jam", "stall");
            }
            if (!double.IsNaN(restAmp) && restAmp > t.JitterVetoCounts)
            {
                if (!double.IsNaN(lastStableP))
                    return Make(GainAction.VetoJitter, p, d, maxOut, "rest dither rose to " + F1(restAmp) + " counts after the raise — vetoed, back to the quieter gains", "hum");
                if (d > 0)
                    return Make(GainAction.TrimD, p, d / t.DRaiseFactor, maxOut, "rest dither " + F1(restAmp) + " counts — D amplifies encoder noise; trimming D " + F2(d) + " -> " + F2(d / t.DRaiseFactor), "d-gain");
            }
            return null;
        }

        /// <summary>A ring: more D while D/P has room, else back off P.</summary>
        private static GainDecision Damp(double p, double d, double maxOut, double lastStableP, GainTargets t, string what)
        {
            var newD = d > 0 ? d * t.DRaiseFactor : p * t.DSeedPerP;
            if (newD <= p * t.DOverPMax)
                return Make(GainAction.RaiseD, p, newD, maxOut, what + " — adding damping: D " + F2(d) + " -> " + F2(newD), "d-gain");
            var newP = !double.IsNaN(lastStableP) && lastStableP < p ? lastStableP : p * t.PBackOffFactor;
            return Make(GainAction.BackOffP, newP, d, maxOut, what + " and D is at its ceiling (" + F0(t.DOverPMax) + "x P) — backing P off " + F2(p) + " -> " + F2(newP), "osc-onset");
        }

        private static GainDecision Authority(double p, double d, double maxOut, GainTargets t, double satFrac)
        {
            if (maxOut < t.OutputCap)
                return Make(GainAction.RaiseOutput, p, d, Math.Min(t.OutputCap, maxOut * 2.0), "output saturated " + F0(satFrac * 100.0) + "% of the capture — authority " + F0(maxOut) + " -> " + F0(Math.Min(t.OutputCap, maxOut * 2.0)), "maxoutput");
            return Make(GainAction.Accept, p, d, maxOut, "output saturated " + F0(satFrac * 100.0) + "% at the authority cap — settled at P " + F2(p) + " / D " + F2(d) + " (authority-limited)", "maxoutput");
        }

        private static bool RingDies(bool sustained, double decay, GainTargets t)
        {
            return !sustained && (double.IsNaN(decay) || decay <= t.RingDecayMax);
        }

        private static GainDecision Make(GainAction a, double p, double d, double maxOut, string why, string knowledge)
        {
            return new GainDecision { Action = a, NewP = p, NewD = d, NewMaxOutput = maxOut, Why = why, Knowledge = knowledge };
        }

        private static string F0(double v) { return v.ToString("0", CultureInfo.InvariantCulture); }
        private static string F1(double v) { return v.ToString("0.#", CultureInfo.InvariantCulture); }
        private static string F2(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
    }
}
