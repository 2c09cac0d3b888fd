using System;

namespace TorveFen
{
    /// <summary>Pure arithmetic behind the tuning tests, kept free of any motor access so it can be
    /// checked without one.</summary>
    public static class AxisTuneMath
    {
        /// <summary>The most Following Limit Velocity may be stepped in one application, as a fraction
        /// of its current value.</summary>
        public const double FFVelMaxStepFrac = 0.15;

        /// <summary>Fewest command ticks at cruise speed for a stroke to count as a genuine cruise.</summary>
        public const int MinCruiseTicks = 5;

        /// <summary>Suggest a new Following Limit Velocity from a MEASURED constant velocity error,
        /// or NaN if no cruise was established.
        ///
        /// The FFVel that makes the cruise error vanish is FFVel + p·cruiseErrCounts/Vel. The step is
        /// limited to FFVelMaxStepFrac of the current value in either direction; a step under 2% keeps
        /// the current value. Speeds below 100 counts/s are undefined, not infinite.</summary>
        public static double SuggestFFVel(double p, double ffVel, double cruiseErrCounts, double vCountsPerSec, out bool clamped)
        {
            clamped = false;
            // NaN inputs and speeds under 100 counts/s return NaN, so a near-zero speed cannot
            // produce a huge step.
            if (double.IsNaN(p) || p <= 0 || double.IsNaN(ffVel) || double.IsNaN(cruiseErrCounts) || Math.Abs(vCountsPerSec) < 100.0)
                return double.NaN;
            // The step that would cancel the cruise error. For example, p=0.1, an error of 50
            // counts and 10000 counts/s give a step of 0.0005.
            double step = p * cruiseErrCounts / Math.Abs(vCountsPerSec);
            // The cap applies only when the current FFVel is positive; from zero the whole step is
            // taken.
            if (ffVel > 0)
            {
                double cap = FFVelMaxStepFrac * ffVel;
                if (Math.Abs(step) > cap) { step = step > 0 ? cap : -cap; clamped = true; }
            }
            double suggested = ffVel + step;
            // A step that would take FFVel to zero or below gives NaN rather than a value the
            // board could use.
            if (suggested <= 0) return double.NaN;
            // Steps under 2% keep the current value. For example, ffVel 0.01 and a step of 0.0001
            // (under 0.0002) returns 0.01. The 1e-9 floor keeps the test defined when ffVel is 0.
            return Math.Abs(step) < 0.02 * Math.Max(ffVel, 1e-9) ? ffVel : suggested;
        }
        public static double SuggestFFVel(double p, double ffVel, double cruiseErrCounts, double vCountsPerSec)
        { bool c; return SuggestFFVel(p, ffVel, cruiseErrCounts, vCountsPerSec, out c); }

        /// <summary>Count the command ticks that were genuine constant-velocity cruise on a
        /// stroke's destination capture: ticks whose step lies within ±25% of the leg speed.</summary>
        public static int GenuineCruiseTicks(System.Collections.Generic.IList<double> destDeltas, double vCountsPerTick)
        {
            // A leg speed under one count per tick counts nothing.
            if (destDeltas == null || double.IsNaN(vCountsPerTick) || vCountsPerTick < 1.0) return 0;
            int n = 0;
            foreach (double d in destDeltas)
            {
                double a = Math.Abs(d);
                // For example, at 40 counts per tick, steps from 30 to 50 counts count as cruise.
                if (a >= 0.75 * vCountsPerTick && a <= 1.25 * vCountsPerTick) n++;
            }
            return n;
        }

        /// <summary>|p × cruiseErr / Vel| — the feed-forward mismatch. NaN when no
        /// constant-velocity cruise was established (p=0, v≈0, missing error).</summary>
        public static double FFImpliedMismatch(double p, double cruiseErrCounts, double vCountsPerSec)
        {
            // Uses the same 100 counts/s threshold as SuggestFFVel, so both agree on when a cruise
            // was measured.
            if (double.IsNaN(p) || p <= 0 || double.IsNaN(cruiseErrCounts) || double.IsNaN(vCountsPerSec)
                || Math.Abs(vCountsPerSec) < 100.0) return double.NaN;
            return Math.Abs(p * cruiseErrCounts / vCountsPerSec);
        }

        /// <summary>Is a just-finished apply→re-measure cycle WORSE than the reading it was applied
        /// against? No reading before counts as not worse, no reading after as worse; otherwise the
        /// new mismatch must exceed the old one by more than 25%.</summary>
        public static bool FFVerifyWorse(double misBefore, double misAfter)
        {
            if (double.IsNaN(misBefore)) return false;
            if (double.IsNaN(misAfter)) return true;
            // The 1e-12 stops two zero readings from counting as worse. At exactly 1.25 times the
            // old value the result is still not worse.
            return misAfter > misBefore * 1.25 + 1e-12;
        }

        /// <summary>The one history line format: time, channel, old -> new value, mismatch, and
        /// whether the change was automatic and/or a revert.</summary>
        public static string FFHistoryLine(int channel, double oldV, double newV, double mis, bool auto, bool revert, DateTime now)
            => now.ToString("MMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture)
               + " ch" + channel
               + " " + (double.IsNaN(oldV) ? "?" : oldV.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture))
               + " -> " + newV.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture)
               + " mis=" + (double.IsNaN(mis) ? "?" : mis.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture))
               + (auto ? " auto" : " manual") + (revert ? " revert" : "");

        public sealed class FFHistoryEntry
        {
            public int Channel; public double Old; public double New; public double Mis; public bool Revert;
        }

        /// <summary>Parse one machine's history for one channel. Old files carry no mis= and no
        /// revert token; the entry still has its two values.</summary>
        public static System.Collections.Generic.List<FFHistoryEntry> FFHistory(string text, int channel)
        {
            var l = new System.Collections.Generic.List<FFHistoryEntry>();
            if (string.IsNullOrEmpty(text)) return l;
            string want = "ch" + channel;
            foreach (string raw in text.Split('\n'))
            {
                // Token 0 is the timestamp. Lines from other channels or with fewer than five
                // tokens are skipped.
                var t = raw.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length < 5 || t[1] != want || t[3] != "->") continue;
                double o, n; double mis = double.NaN;
                // An old value of "?" or any other unparsable old value is kept as NaN. An
                // unparsable new value drops the whole line.
                if (!double.TryParse(t[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out o)) o = double.NaN;
                if (!double.TryParse(t[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out n)) continue;
                // Tokens after the new value are optional; if there is more than one mis= token,
                // the last one is kept.
                for (int k = 5; k < t.Length; k++)
                    if (t[k].StartsWith("mis=") && !double.TryParse(t[k].Substring(4), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out mis)) mis = double.NaN;
                // Revert is set by an exact "revert" token anywhere on the line.
                l.Add(new FFHistoryEntry { Channel = channel, Old = o, New = n, Mis = mis, Revert = Array.IndexOf(t, "revert") >= 0 });
            }
            return l;
        }

        /// <summary>The value sequence FFWalk judges: each entry's old value (only where it differs
        /// from the previous value by more than 2%) and new value, then the live value (same rule)
        /// and the candidate.</summary>
        public static System.Collections.Generic.List<double> FFChain(System.Collections.Generic.IList<FFHistoryEntry> history, double liveValue, double candidate)
        {
            var v = new System.Collections.Generic.List<double>();
            if (history != null) foreach (FFHistoryEntry e in history)
            {
                // An old value within 2% of the last value in the chain is skipped. Usually it
                // equals the previous entry's new value, so it would only duplicate it. Values
                // that are NaN or not positive are dropped.
                if (!double.IsNaN(e.Old) && e.Old > 0 && (v.Count == 0 || Math.Abs(e.Old - v[v.Count - 1]) > 0.02 * v[v.Count - 1])) v.Add(e.Old);
                if (e.New > 0) v.Add(e.New);
            }
            // The live value is added on the same 2% rule, so a board still holding the last
            // applied value adds no extra step.
            if (!double.IsNaN(liveValue) && liveValue > 0 && (v.Count == 0 || Math.Abs(liveValue - v[v.Count - 1]) > 0.02 * v[v.Count - 1])) v.Add(liveValue);
            if (!double.IsNaN(candidate) && candidate > 0) v.Add(candidate);
            return v;
        }

        /// <summary>True when values[] — in application order — ends with three consecutive steps,
        /// each ≥2% relative, all in one direction.</summary>
        public static bool FFWalk(System.Collections.Generic.IList<double> values, out string why)
        {
            why = "";
            // Three steps need at least four values.
            if (values == null || values.Count < 4) return false;
            int n = values.Count, dir = 0;
            // Only the last three steps are judged; earlier history cannot cause or prevent a
            // walk.
            for (int i = n - 3; i < n; i++)
            {
                double prev = values[i - 1], cur = values[i];
                if (prev <= 0 || cur <= 0) return false;
                double r = (cur - prev) / prev;
                // Any step under 2% breaks the walk, because it reads as convergence.
                if (Math.Abs(r) < 0.02) return false;
                int d = r > 0 ? 1 : -1;
                if (dir == 0) dir = d; else if (d != dir) return false;
            }
            double first = values[n - 4], last = values[n - 1];
            // The percentage covers the three steps. For example, 0.01 to 0.0115 reads as +15%.
            why = "FFVel WALK: three applies in a row moved the same direction (" + first.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture) + " → " + last.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture) + ", " + (100 * (last - first) / first).ToString("+0;-0", System.Globalization.CultureInfo.InvariantCulture) + "%). A correction loop chasing garbage walks exactly like this (2026-07-28). If this is not deliberate convergence from a known-bad start, restore the .bak and let SHEPHERD measure the drag instead.";
            return true;
        }

        /// <summary>Distance a single axis may glide when stopping from cruise, in mm:
        /// v²/(2a) with 1.5× head room plus FFVelMaxStepFrac of a second at speed.
        /// 100 mm/s² is assumed when no acceleration is set.</summary>
        public static double CoastMm(double vMmS, double accelMmS2)
        {
            if (vMmS <= 0) return 0;
            // An acceleration of 1 mm/s² or less counts as unset. Example: v=50 and a=500 give
            // 2500/1000·1.5 + 50·0.15 = 3.75 + 7.5 = 11.25 mm.
            double a = accelMmS2 > 1 ? accelMmS2 : 100.0;
            return vMmS * vMmS / (2.0 * a) * 1.5 + vMmS * FFVelMaxStepFrac;
        }

        /// <summary>Travel that both ends of a leg must keep free of the soft limit: its own coast
        /// plus 10 mm. Shared by the planner and the pre-flight.</summary>
        public static double StopReserveMm(double vMmS, double accelMmS2)
            => CoastMm(vMmS, accelMmS2) + 10.0;

        /// <summary>Largest speed, up to `vWantMmS`, whose stop reserve fits the margin each side of
        /// the stroke. Returns 5 mm/s when nothing fits.</summary>
        public static double CapTestSpeed(double vWantMmS, double accelMmS2, double spanMm, double strokeMm)
        {
            double margin = (spanMm - strokeMm) / 2.0;
            // A margin of 10 mm or less cannot hold even the fixed part of the reserve.
            if (margin <= 10.0) return 5.0;
            // The wanted speed is returned unchanged when its reserve already fits.
            if (StopReserveMm(vWantMmS, accelMmS2) <= margin) return vWantMmS;
            double accel = accelMmS2 > 1 ? accelMmS2 : 100.0;
            // Solves k·v² + f·v + (10 − margin) = 0, which is StopReserveMm(v) = margin for the
            // positive root. Keep this in step with CoastMm's 1.5 and the FFVelMaxStepFrac term.
            double k = 1.5 / (2.0 * accel);
            double f = FFVelMaxStepFrac;
            double c = 10.0 - margin;
            double disc = f * f - 4 * k * c;
            if (disc <= 0) return 5.0;
            double vCap = (-f + Math.Sqrt(disc)) / (2 * k);
            // Rounded down to whole mm/s, held between 5 and the wanted speed.
            return Math.Max(5.0, Math.Min(vWantMmS, Math.Floor(vCap)));
        }

        /// <summary>Acceleration distance to speed, in mm — v²/(2a).</summary>
        public static double AccelDistMm(double vMmS, double accelMmS2)
        {
            double a = accelMmS2 > 1 ? accelMmS2 : 100.0;
            return vMmS * vMmS / (2.0 * a);
        }

        /// <summary>Pick the fastest speed (stepping down by 10% from the wanted one) whose stroke —
        /// acceleration, cruise and coast — fits the span with a stop reserve at both ends.</summary>
        public static void PlanStroke(double vWantMmS, double accelMmS2, double spanMm, double cruiseSecs,
                                      out double vMmS, out double strokeMm)
        {
            // Cruise lasts at least 0.3 s, so even a requested zero still plans a measurable
            // cruise.
            double cs = Math.Max(0.3, cruiseSecs);
            // Speeds fall 10% per try (100, 90, 81 …). The loop ends before reaching 5, and the
            // fallback below handles that case.
            for (double v = Math.Max(5.0, vWantMmS); v > 5.0; v *= 0.9)
            {
                double stroke = AccelDistMm(v, accelMmS2) + v * cs + CoastMm(v, accelMmS2);
                if (stroke + 2.0 * StopReserveMm(v, accelMmS2) <= spanMm)
                {
                    // The stroke was computed at the unrounded speed, so it is at least as long as
                    // the rounded speed needs.
                    vMmS = Math.Floor(v);                    // whole mm/s
                    strokeMm = stroke;
                    return;
                }
            }
            // nothing fits: fall back to the slowest speed and a stroke of at most a third of the span
            vMmS = 5.0;
            // This fallback is not checked against the stop reserves.
            strokeMm = Math.Min(spanMm / 3.0, AccelDistMm(5.0, accelMmS2) + 5.0 * cs + CoastMm(5.0, accelMmS2));
        }

        /// <summary>Plan a pendulum whose legs run at `fracs` of the top speed around an anchor kept
        /// as close to the current position as the soft limits and stop reserves allow. The top speed
        /// is reduced by 10% at a time until a plan fits; at 5 mm/s a tiny centred plan is used.</summary>
        public static PendulumPlan PlanPendulum(double posNowMm, double loMm, double hiMm, double vTopMmS, double accelMmS2, double[] fracs, double cruiseSecs)
        {
            double spanMm = hiMm - loMm;
            double vCap, strokeMm;
            // Only the speed from PlanStroke is used; the pendulum sizes its own legs.
            PlanStroke(vTopMmS, accelMmS2, spanMm, cruiseSecs, out vCap, out strokeMm);
            while (true)
            {
                PendulumPlan plan = TryPlanPendulum(posNowMm, loMm, hiMm, vCap, accelMmS2, fracs, cruiseSecs);
                // The 5.01 tolerance catches the cap after it has been clamped to 5 below.
                if (plan != null || vCap <= 5.01)
                {
                    if (plan == null) plan = ForcePlanTiny(posNowMm, loMm, hiMm, accelMmS2, fracs, cruiseSecs);
                    plan.VCapMmS = vCap;
                    // Counts as travel-limited once the cap is more than 2% under the requested
                    // top speed.
                    plan.TravelLimited = vCap < vTopMmS * 0.98;
                    return plan;
                }
                vCap = Math.Max(5.0, vCap * 0.9);
            }
        }

        private static PendulumPlan TryPlanPendulum(double posNowMm, double loMm, double hiMm, double vCap, double accelMmS2, double[] fracs, double cruiseSecs)
        {
            int n = fracs.Length;
            double[] speeds = new double[n];
            double[] strokes = new double[n];
            double[] legs = new double[n];
            for (int i = 0; i < n; i++)
            {
                speeds[i] = Math.Max(5.0, vCap * fracs[i]);
                strokes[i] = AccelDistMm(speeds[i], accelMmS2) + speeds[i] * Math.Max(0.3, cruiseSecs) + CoastMm(speeds[i], accelMmS2);
                // Targets alternate sides of the anchor, so the move from target i−1 to target i
                // is legs[i−1] + legs[i], which equals strokes[i]. For example, strokes 20 and 30
                // give legs 20 and 10, and 30 mm of travel. Each leg is at least 1 mm.
                legs[i] = i == 0 ? strokes[0] : Math.Max(1.0, strokes[i] - legs[i - 1]);
            }
            double reachEven = 0, reachOdd = 0;
            for (int i = 0; i < n; i++)
            {
                // Even legs land on one side and odd legs on the other; each reach is the furthest
                // excursion on its side.
                if (i % 2 == 0) { if (legs[i] > reachEven) reachEven = legs[i]; }
                else if (legs[i] > reachOdd) reachOdd = legs[i];
            }
            // One reserve, sized for the cap speed, is applied at both ends whatever each leg's
            // own speed.
            double reserve = StopReserveMm(vCap, accelMmS2);
            PendulumPlan best = null;
            double bestShift = double.MaxValue;
            // Both starting directions are tried, and the one needing the smaller move from the
            // current position is kept. On a tie the positive direction stays.
            for (int sign = 1; sign >= -1; sign -= 2)
            {
                double upReach = sign > 0 ? reachEven : reachOdd;
                double downReach = sign > 0 ? reachOdd : reachEven;
                double anchorLo = loMm + reserve + downReach;
                double anchorHi = hiMm - reserve - upReach;
                if (anchorLo > anchorHi) continue;
                // The current position is clamped into the band of allowed anchors, so the anchor
                // moves only as far as needed.
                double anchor = Math.Max(anchorLo, Math.Min(posNowMm, anchorHi));
                double shift = Math.Abs(anchor - posNowMm);
                if (shift >= bestShift) continue;
                var plan = new PendulumPlan { AnchorMm = anchor, TargetMm = new double[n], SpeedMmS = speeds, ReserveMm = reserve };
                for (int i = 0; i < n; i++)
                    plan.TargetMm[i] = anchor + (i % 2 == 0 ? sign : -sign) * legs[i];
                best = plan;
                bestShift = shift;
            }
            return best;
        }

        private static PendulumPlan ForcePlanTiny(double posNowMm, double loMm, double hiMm, double accelMmS2, double[] fracs, double cruiseSecs)
        {
            int n = fracs.Length;
            double anchor = (loMm + hiMm) / 2.0;
            // A centred plan with sixth-of-span legs, at 5 mm/s and with no reserve, used only
            // when nothing else fits.
            double leg = Math.Max(1.0, (hiMm - loMm) / 6.0);
            var plan = new PendulumPlan { AnchorMm = anchor, TargetMm = new double[n], SpeedMmS = new double[n], ReserveMm = 0.0 };
            for (int i = 0; i < n; i++)
            {
                plan.SpeedMmS[i] = 5.0;
                plan.TargetMm[i] = anchor + (i % 2 == 0 ? 1 : -1) * leg;
            }
            return plan;
        }

        /// <summary>How long a command leg may take before the test calls it stuck, from the time to
        /// accelerate plus the time to travel the leg. Floor 80, cap 900.</summary>
        public static int LegTimeoutTicks(double legMm, double vMmS, double accelMmS2)
        {
            // Under 1 mm/s a flat 300 ticks is used, which avoids dividing by a tiny speed.
            if (vMmS < 1.0) return 300;
            double a = accelMmS2 > 1 ? accelMmS2 : 100.0;
            double t = vMmS / a + Math.Abs(legMm) / vMmS;
            // Three times the expected time plus 3 s, at 10 ticks per second. Example: v=50, a=500
            // and a 100 mm leg give t=2.1, then 3·2.1+3 = 9.3 s, or 93 ticks.
            int ticks = (int)Math.Ceiling(10.0 * (3.0 * t + 3.0));
            return Math.Max(80, Math.Min(900, ticks));
        }

        /// <summary>The fastest the motor can drive the axis at its maximum RPM, in mm/s; infinite
        /// when any figure is unknown.</summary>
        public static double MotorCeilingMmS(double maxRpm, double countsPerRev, double countsPerMm)
        {
            if (double.IsNaN(maxRpm) || maxRpm <= 0 || double.IsNaN(countsPerRev) || countsPerRev <= 0
                || double.IsNaN(countsPerMm) || countsPerMm <= 0)
                return double.PositiveInfinity;
            // Example: 3000 RPM, 8000 counts/rev and 1000 counts/mm give 50·8000/1000 = 400 mm/s.
            return maxRpm / 60.0 * countsPerRev / countsPerMm;
        }

        /// <summary>The speed in counts/s at which feed-forward alone uses all but `headroomFrac`
        /// (held to 0.1..0.9) of the output; infinite when output or FFVel is unknown.</summary>
        public static double VelocityCeilingCounts(double maxOutput, double ffVel, double headroomFrac)
        {
            if (double.IsNaN(maxOutput) || maxOutput <= 0) return double.PositiveInfinity;
            if (double.IsNaN(ffVel) || ffVel <= 0) return double.PositiveInfinity;
            double headroom = Math.Max(0.1, Math.Min(0.9, headroomFrac));
            // Example: output 2000, FFVel 0.01 and headroom 0.5 give 1000/0.01 = 100000 counts/s.
            return (1.0 - headroom) * maxOutput / ffVel;
        }

        /// <summary>Replace the first `chN->FFVel=` value in an init program, or null when the
        /// value is not positive or the line is not there.</summary>
        public static string ReplaceFFVel(string initText, int channel, double newValue)
        {
            if (string.IsNullOrEmpty(initText) || newValue <= 0) return null;
            // The number matched is any run of digits, signs, dots and exponent marks. Only the
            // first match is replaced (count 1 below).
            var re = new System.Text.RegularExpressions.Regex("(ch" + channel + "\\s*->\\s*FFVel\\s*=\\s*)[-+0-9.eE]+");
            if (!re.IsMatch(initText)) return null;
            return re.Replace(initText, "${1}" + newValue.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture), 1);
        }

        /// <summary>Replace the first `chN->Vel=` value in an init program with whole counts, or null
        /// when the value is not positive or the line is not there.</summary>
        public static string ReplaceVel(string initText, int channel, double newCounts)
        {
            if (string.IsNullOrEmpty(initText) || newCounts <= 0) return null;
            var re = new System.Text.RegularExpressions.Regex("(ch" + channel + "\\s*->\\s*Vel\\s*=\\s*)[-+0-9.eE]+");
            if (!re.IsMatch(initText)) return null;
            // Vel is written as whole counts; the value is rounded, not truncated.
            return re.Replace(initText, "${1}" + newCounts.ToString("0", System.Globalization.CultureInfo.InvariantCulture), 1);
        }

        /// <summary>The advice attached to an axis that dithers at rest; empty when the dither
        /// amplitude is unknown or at most 4 counts.</summary>
        public static string RestAdvice(string axisName, double ampCounts, double meanCounts)
        {
            if (double.IsNaN(ampCounts) || ampCounts <= 4.0) return "";
            // Counts as one-sided only when the mean is above both 3 counts and half the
            // amplitude.
            string oneSided = !double.IsNaN(meanCounts) && Math.Abs(meanCounts) > Math.Max(3.0, 0.5 * ampCounts)
                ? " ONE-SIDED (mean " + meanCounts.ToString("+0;-0", System.Globalization.CultureInfo.InvariantCulture) + " counts): something pushes it steadily — amp OutputOffset or gravity — and it rides one edge."
                : "";
            return axisName + " dithers at rest — that is the buzzing/humming." + oneSided
                + " Cures in order, ONE per re-run: the SERVO DRIVE first — a mild second gain set switched in at standstill (integral OFF at rest) keeps full speed with silence; run the drive's analog auto-offset if one-sided; then controller-side: DeadBandGain=0 over a DeadBandRange ≈ the dither; then a low-pass filter. If the drive gain-switches, budget the launch: MaxFollowingError ≈ 320 counts with MaxErr 1.1× above it, or quick full-speed jog taps trip the axis. (Lowering D measured WORSE — not that knob. See TUNING SHEPHERD → GUIDE, stage 5.)";
        }

        /// <summary>Largest over median |step| in the middle half of a destination capture; NaN for
        /// fewer than 8 samples or a median under one count.</summary>
        public static double StutterRatio(System.Collections.Generic.IList<double> destDeltas)
        {
            if (destDeltas == null || destDeltas.Count < 8) return double.NaN;
            // The middle half is used. With 8 samples that is indices 2 to 5. For even counts the
            // upper median is taken.
            int start = destDeltas.Count / 4;
            int count = destDeltas.Count / 2;
            var mid = new System.Collections.Generic.List<double>();
            for (int i = start; i < start + count; i++) mid.Add(Math.Abs(destDeltas[i]));
            mid.Sort();
            double median = mid[mid.Count / 2];
            if (median < 1.0) return double.NaN;
            double max = 0;
            foreach (double d in mid) if (d > max) max = d;
            return max / median;
        }

        /// <summary>Turn a speed test's measured peaks into a verdict: suggested speed, FFVel and
        /// board Vel, with the text shown to the operator.</summary>
        public static Verdict Conclude(string axisName, double countsPerMm, double currentMaxVelMmS, double[] speedsMmS, double[] peakCounts,
                                       double signedCruiseCounts, double cruiseSpeedMmS, KMotionImport.ServoLimits lim,
                                       double slavePeakCounts = double.NaN, int cruiseTicks = -1, double motorCeilMmS = double.PositiveInfinity)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var verdict = new Verdict { Axis = axisName };
            double peak = 0, peakSpeed = 0, topSpeed = 0;
            // Only pairs present in both arrays are read, and NaN peaks are skipped. With >= the
            // later entry wins on equal peaks.
            for (int i = 0; i < peakCounts.Length && i < speedsMmS.Length; i++)
            {
                if (double.IsNaN(peakCounts[i])) continue;
                if (peakCounts[i] >= peak) { peak = peakCounts[i]; peakSpeed = speedsMmS[i]; }
                if (speedsMmS[i] > topSpeed) topSpeed = speedsMmS[i];
            }
            verdict.PeakCounts = peak;
            double limit = lim != null ? lim.MaxFollowingError : double.NaN;
            if (!double.IsNaN(limit) && limit > 0) verdict.PeakPctOfLimit = 100.0 * peak / limit;

            if (lim != null && cruiseSpeedMmS > 0)
            {
                // A cruiseTicks of −1 means unknown and skips this check.
                if (cruiseTicks >= 0 && cruiseTicks < MinCruiseTicks)
                {
                    verdict.FFVelNote = "FFVel: no opinion — the fastest stroke never held a steady cruise (" + cruiseTicks + "/" + MinCruiseTicks
                        + " command ticks at speed; travel-limited or clamped). A stroke that measured nothing suggests nothing.";
                }
                else
                {
                    bool ffClamped;
                    double ff = SuggestFFVel(lim.P, lim.FFVel, signedCruiseCounts, cruiseSpeedMmS * countsPerMm, out ffClamped);
                    // A suggestion is reported only when it differs from the current FFVel; an
                    // unchanged value stays NaN.
                    if (!double.IsNaN(ff) && Math.Abs(ff - lim.FFVel) > 1e-9)
                    {
                        verdict.SuggestedFFVel = ff;
                        verdict.FFVelClamped = ffClamped;
                    }
                }
            }

            // A strained slave is one above 1.5× the master's peak plus 10 counts, or above a
            // quarter of the limit. For example, with a master peak of 100 the slave must exceed
            // 160.
            bool slaveStrained = !double.IsNaN(slavePeakCounts) && slavePeakCounts > 0
                && (slavePeakCounts > 1.5 * peak + 10.0 || (!double.IsNaN(limit) && limit > 0 && slavePeakCounts > 0.25 * limit));
            // A strained pair returns early with no speed, FFVel-board or Vel changes beyond the
            // FFVel already set above.
            if (slaveStrained)
            {
                verdict.PeakCounts = Math.Max(peak, slavePeakCounts);
                if (!double.IsNaN(limit) && limit > 0) verdict.PeakPctOfLimit = 100.0 * verdict.PeakCounts / limit;
                verdict.Text = "NO SPEED CHANGE — this gantry's two sides are not sharing the load: the slave peaked at " + slavePeakCounts.ToString("0", inv)
                    + " counts against the master's " + peak.ToString("0", inv)
                    + ". Asking a straining pair to go faster is how an axis collapses. Get both drives onto IDENTICAL settings and the sides moving together first, then re-run this test.";
                return verdict;
            }

            string msg;
            if (double.IsNaN(verdict.PeakPctOfLimit))
            {
                msg = "no MaxFollowingError known for this axis — measured peak " + peak.ToString("0", inv) + " counts.";
            }
            else if (verdict.PeakPctOfLimit <= 33.0 && peakSpeed >= currentMaxVelMmS * 0.99)
            {
                // Scales speed so the peak would reach a third of the limit, treating error as
                // growing with speed squared, and caps the raise at 1.5×. Example: limit 600 and
                // peak 50 give √4 = 2, capped to 1.5, so 100 mm/s becomes 150.
                double factor = Math.Min(1.5, Math.Sqrt(limit / 3.0 / Math.Max(1.0, peak)));
                double suggested = Math.Floor(currentMaxVelMmS * factor / 5.0) * 5.0;
                // Feed-forward ceiling at 50% headroom, converted to mm/s. The Max(1, …) keeps a
                // zero or negative counts/mm from dividing.
                double ffCeilMmS = VelocityCeilingCounts(lim != null ? lim.MaxOutput : double.NaN, lim != null ? lim.FFVel : double.NaN, 0.5) / Math.Max(1.0, countsPerMm);
                if (!double.IsInfinity(ffCeilMmS)) suggested = Math.Min(suggested, Math.Floor(ffCeilMmS / 5.0) * 5.0);
                if (!double.IsInfinity(motorCeilMmS)) suggested = Math.Min(suggested, Math.Floor(motorCeilMmS / 5.0) * 5.0);
                if (suggested > currentMaxVelMmS)
                {
                    verdict.SuggestedMaxVelMmS = suggested;
                    msg = "peak " + peak.ToString("0", inv) + " counts = " + verdict.PeakPctOfLimit.ToString("0", inv) + "% of the fault limit at "
                        + peakSpeed.ToString("0", inv) + " mm/s — headroom for ~" + suggested.ToString("0", inv)
                        + " mm/s (re-run the test after applying; step, don't leap).";
                }
                else
                {
                    msg = "peak " + verdict.PeakPctOfLimit.ToString("0", inv) + "% of limit — already at this configuration's ceiling (feed-forward headroom).";
                }
            }
            else if (verdict.PeakPctOfLimit <= 60.0)
            {
                msg = "peak " + verdict.PeakPctOfLimit.ToString("0", inv) + "% of the fault limit — healthy up to the " + topSpeed.ToString("0", inv) + " mm/s reached here"
                    + (topSpeed < currentMaxVelMmS * 0.99
                        ? "; the configured " + currentMaxVelMmS.ToString("0", inv) + " mm/s was NEVER REACHED, so it stays unverified."
                        : "; no change suggested.");
            }
            else
            {
                msg = "peak " + verdict.PeakPctOfLimit.ToString("0", inv) + "% of the fault limit — TOO CLOSE. Reduce this axis's velocity/acceleration, or improve FFVel; do not raise speeds.";
            }

            // The motor ceiling overrides any earlier suggestion, including a raise; 0.1%
            // tolerance.
            if (!double.IsInfinity(motorCeilMmS) && currentMaxVelMmS > motorCeilMmS * 1.001)
            {
                double reduced = Math.Max(5.0, Math.Floor(motorCeilMmS / 5.0) * 5.0);
                verdict.SuggestedMaxVelMmS = reduced;
                msg += "  ⚠ MOTOR FACTS: the configured " + currentMaxVelMmS.ToString("0", inv) + " mm/s EXCEEDS what this motor can turn ("
                    + motorCeilMmS.ToString("0", inv) + " mm/s at its max RPM) — reduced to " + reduced.ToString("0", inv)
                    + ". No measurement can certify a speed the motor cannot reach.";
            }

            double target = !double.IsNaN(verdict.SuggestedMaxVelMmS) ? verdict.SuggestedMaxVelMmS : currentMaxVelMmS;
            // Board Vel is raised only when the peak is unknown or at most 60% of the limit.
            if ((double.IsNaN(verdict.PeakPctOfLimit) || verdict.PeakPctOfLimit <= 60.0) && lim != null && !double.IsNaN(lim.Vel) && lim.Vel > 0 && countsPerMm > 0)
            {
                double boardMmS = lim.Vel / countsPerMm;
                if (target > boardMmS * 0.999)
                {
                    // Adds 5% over the target and rounds up to 10000 counts/s. Example: 150 mm/s
                    // at 1000 counts/mm becomes 157500, rounded to 160000.
                    double newVel = Math.Ceiling(target * 1.05 * countsPerMm / 10000.0) * 10000.0;
                    verdict.SuggestedVelCounts = newVel;
                    msg += "  ⚠ the board's Vel=" + lim.Vel.ToString("0", inv) + " counts/s clamps this axis at ~" + boardMmS.ToString("0", inv)
                        + " mm/s no matter what the settings say — APPLY raises it to " + newVel.ToString("0", inv) + ".";
                }
            }
            verdict.Text = msg;
            return verdict;
        }

        /// <summary>A pendulum's anchor, per-leg targets and speeds, the speed cap it was planned at,
        /// and the stop reserve every target keeps clear of the soft limits.</summary>
        public sealed class PendulumPlan
        {
            public double AnchorMm;
            public double[] TargetMm;
            public double[] SpeedMmS;
            public double VCapMmS;
            public bool TravelLimited;
            public double ReserveMm;
        }

        public sealed class Verdict
        {
            public double PeakCounts;
            public bool FFVelClamped;
            public string Axis = "";
            public double PeakPctOfLimit = double.NaN;
            public double SuggestedMaxVelMmS = double.NaN;
            public double SuggestedFFVel = double.NaN;
            public double SuggestedVelCounts = double.NaN;
            public string FFVelNote = "";
            public string Text = "";
        }
    }
}
