using System;
using System.Collections.Generic;
using System.Globalization;

namespace TorveFen
{
    /// <summary>
    /// Fits what an axis is DOING during a move — not what its controller was
    /// told to expect of it.
    ///
    /// <b>Cruise fit.</b> During steady cruise output = FFVel·v + c: a fit across
    /// both directions separates the term that scales WITH speed (drag being
    /// overcome) from the speed-INDEPENDENT term (standing bias).
    ///
    /// <b>Combine.</b> Cruise fits taken at several positions are combined into
    /// one value; their spread is reported, not averaged away, and a spread too
    /// wide for one number to describe is refused.
    ///
    /// <b>Ramp fit.</b> The acceleration, drag and standing-bias terms are
    /// fitted together from the moving and ramping samples of one capture.
    ///
    /// The module never touches an axis, a drive, or a file. Callers measure
    /// the captures and decide what to write.
    /// </summary>
    public static class Identify
    {
        /// <summary>
        /// One capture's cruise law: output against commanded velocity.
        /// </summary>
        public sealed class CruiseFit
        {
            public double SpeedCountsPerSec;      // mean commanded speed, counts/s
            public double PositionCounts;         // where on the axis this ran
            public int SamplesFwd;
            public int SamplesRev;
            public bool Trusted;
            public double FFVelIdeal = double.NaN;   // counts/s -> output counts
            public double OffsetOut = double.NaN;    // standing output when motionless
            public double R2 = double.NaN;           // fraction of output variance the model explains
            public double PrecisionPct = double.NaN; // stated uncertainty of FFVelIdeal
            public string Why = "";
        }

        /// <summary>
        /// An axis's identified cruise law, from however many positions responded.
        /// FFVel is the MEDIAN across positions — the number worth writing;
        /// <see cref="SpreadPct"/> is how far the positions disagreed, as a
        /// percentage of that median, recorded rather than hidden behind it.
        /// </summary>
        public sealed class AxisFit
        {
            public int Positions;
            public bool Trusted;
            public double FFVel = double.NaN;
            public double WorstFFVel = double.NaN;   // the hungriest position, for the ledger
            public double SpreadPct = double.NaN;    // (max - min) / FFVel * 100
            public double OffsetOut = double.NaN;
            public double WorstR2 = double.NaN;
            public double WorstPrecisionPct = double.NaN;
            public string Why = "";
            public bool PositionDependent;           // spread wide enough to call the axis noticeably non-uniform
        }

        private const int MinSamplesPerDirection = 100;

        /// <summary>
        /// Fit output = FFVel·v + c over the samples of one capture where the
        /// commanded speed is near its peak, leaving out ramps, the stop and
        /// samples where the output is saturated. Both directions must cruise
        /// for at least minPerDirection samples, or the fit is refused.
        /// </summary>
        /// <param name="vFrac">Speed window as a fraction of the record's own peak
        /// speed, forward and back alike, clamped to 0.5 .. 0.98.</param>
        public static CruiseFit Cruise(ServoCapture cap,
            double vFrac = 0.85,
            int minPerDirection = MinSamplesPerDirection,
            double precisionPct = 15.0)
        {
            var r = new CruiseFit();
            // 200 samples is a hard floor, whatever minPerDirection asks for.
            if (cap == null || cap.Length < 200) { r.Why = "capture too short to identify anything"; return r; }

            int n = cap.Length;
            var vel = new double[n];
            double top = 0.0;
            for (int i = 1; i < n; i++)
            {
                // Velocity comes from the command, not the measured position, so it stays usable
                // even when feedback is noisy; vel[0] is left at zero.
                vel[i] = (cap.Cmd[i] - cap.Cmd[i - 1]) / cap.Dt;
                if (Math.Abs(vel[i]) > top) top = Math.Abs(vel[i]);
            }
            if (top < 100.0) { r.Why = "nothing moved fast enough to identify drag"; return r; }

            // Example: a 10000 counts/s peak with vFrac 0.85 keeps only samples at 8500 counts/s
            // or more in either direction.
            double derivLim = top * Math.Max(0.5, Math.Min(0.98, vFrac));
            double sV = 0, sE = 0, sVV = 0, sVE = 0, sAbsV = 0;
            int cnt = 0, fwd = 0, rev = 0;
            for (int i = 1; i < n; i++)
            {
                double vv = vel[i];
                if (Math.Abs(vv) < derivLim) continue;                       // ramp/stop band: the cruise fit is about STEADY speed
                // Within 2% of MaxOutput counts as saturated; with MaxOutput zero or less nothing
                // is left out for saturation.
                if (cap.MaxOutput > 0 && Math.Abs(cap.Out[i]) >= cap.MaxOutput * 0.98) continue;   // board saturated: output is pinned at its own limit, not measured
                double e = cap.Out[i];
                sV += vv; sE += e; sVV += vv * vv; sVE += vv * e; sAbsV += Math.Abs(vv);
                cnt++;
                // A sample at exactly zero would count as reverse, but derivLim is at least 50
                // counts/s, so that cannot happen here.
                if (vv > 0) fwd++; else rev++;
            }
            r.SamplesFwd = fwd;
            r.SamplesRev = rev;
            if (fwd < minPerDirection || rev < minPerDirection)
            {
                r.Why = "the move did not cruise in BOTH directions long enough ("
                    + fwd + " forward, " + rev + " back) — at one steady speed, drag and a standing bias look identical";
                return r;
            }

            // Ordinary least squares for one slope and intercept; det is zero only when every kept
            // velocity is the same.
            double det = cnt * sVV - sV * sV;
            if (Math.Abs(det) < 1e-12) { r.Why = "the two directions were not distinct enough to separate drag from bias"; return r; }
            double ffVelIdeal = (cnt * sVE - sV * sE) / det;
            double offsetOut = (sE - ffVelIdeal * sV) / cnt;
            r.FFVelIdeal = ffVelIdeal;
            r.OffsetOut = offsetOut;
            r.SpeedCountsPerSec = sAbsV / cnt;

            // How much of the cruise-window output variance does the model explain — measured against THIS record's
            // own cruise slice rather than the whole record.
            double meanE = sE / cnt;
            double meanV = sV / cnt;
            double sstOut = 0.0, sseOut = 0.0, sstErr = 0.0;
            for (int i = 1; i < n; i++)
            {
                double vv = vel[i];
                if (Math.Abs(vv) < derivLim) continue;
                if (cap.MaxOutput > 0 && Math.Abs(cap.Out[i]) >= cap.MaxOutput * 0.98) continue;
                double modeled = ffVelIdeal * vv + offsetOut;
                sstOut += (cap.Out[i] - meanE) * (cap.Out[i] - meanE);
                sseOut += (cap.Out[i] - modeled) * (cap.Out[i] - modeled);
                sstErr += (vv - meanV) * (vv - meanV);
            }
            // Output that is constant over the window gives R2 NaN, not 1.
            r.R2 = sstOut > 1e-12 ? 1.0 - (sseOut / sstOut) : double.NaN;

            // Standard error of the FFVel slope, as a percentage of the slope.
            if (cnt > 2 && sstErr > 1e-12 && Math.Abs(ffVelIdeal) > 1e-12)
            {
                // Two parameters fitted, so the residual variance uses cnt - 2 degrees of freedom.
                double sigma2 = sseOut / (cnt - 2);
                r.PrecisionPct = 100.0 * Math.Sqrt(sigma2 / sstErr) / Math.Abs(ffVelIdeal);
            }

            // A NaN or non-positive slope is refused here, before the precision checks.
            if (ffVelIdeal <= 0)
            {
                r.Why = "the identified drag came out negative (" + ffVelIdeal.ToString("0.0000000", CultureInfo.InvariantCulture)
                      + ") — the axis needs LESS output the faster it goes, which is not physics; check the direction sign and the capture";
                return r;
            }
            if (double.IsNaN(r.PrecisionPct))
            {
                r.Why = "the output never varied with speed — nothing to identify";
                return r;
            }
            if (r.PrecisionPct > precisionPct)
            {
                r.Why = "the measurement is too noisy to claim a drag law (known only to ±"
                      + r.PrecisionPct.ToString("0.#", CultureInfo.InvariantCulture) + "%, scatter "
                      + Pct(r.R2) + ") — a slower, longer cruise or a quieter machine would fix it";
                return r;
            }

            r.Trusted = true;
            r.Why = "drag " + Sci(ffVelIdeal) + " output per count/s ±" + r.PrecisionPct.ToString("0.#", CultureInfo.InvariantCulture) + "%, standing bias "
                  + offsetOut.ToString("0.##", CultureInfo.InvariantCulture) + " (scatter " + Pct(r.R2) + ") over " + (fwd + rev).ToString()
                  + " board-rate samples at " + r.SpeedCountsPerSec.ToString("0", CultureInfo.InvariantCulture) + " counts/s";
            return r;
        }

        /// <summary>
        /// Combine per-position fits into the value to write. FFVel is the MEDIAN
        /// across positions; the worst-case spread is reported as a percentage and
        /// the range is left fully visible — the median is what the axis is COSTED
        /// with, not a claim that every position moves that way. A position that
        /// could not be measured is dropped from the median rather than poisoning it.
        /// </summary>
        public static AxisFit Combine(IList<CruiseFit> fits,
            double spreadWarnPct = 25.0, double spreadRefusePct = 60.0)
        {
            var r = new AxisFit();
            var good = new List<CruiseFit>();
            // Only trusted fits enter; null and refused fits are dropped without comment.
            if (fits != null) foreach (var f in fits) if (f != null && f.Trusted) good.Add(f);
            r.Positions = good.Count;
            if (good.Count == 0)
            {
                // The reason given is only that of the first fit passed in, not a summary of all
                // of them.
                r.Why = "no position produced a believable measurement" + (fits != null && fits.Count > 0 && fits[0] != null ? " (" + fits[0].Why + ")" : "");
                return r;
            }
            if (good.Count == 1)
            {
                r.Why = "only one position could be measured — not enough to tell a drag law from a tight spot";
                // A single position leaves Trusted false but still fills in the values, so callers
                // can show them while refusing to write.
                r.FFVel = good[0].FFVelIdeal;
                r.WorstFFVel = good[0].FFVelIdeal;
                r.OffsetOut = good[0].OffsetOut;
                r.WorstR2 = good[0].R2;
                r.WorstPrecisionPct = good[0].PrecisionPct;
                return r;
            }
            var vels = new List<double>();
            double worstR2 = 1.0, worstPrec = 0.0, offsetSum = 0.0;
            foreach (var f in good)
            {
                vels.Add(f.FFVelIdeal);
                if (f.R2 < worstR2) worstR2 = f.R2;
                if (f.PrecisionPct > worstPrec) worstPrec = f.PrecisionPct;
                offsetSum += f.OffsetOut;
            }
            vels.Sort();
            // Example: slopes 1.0, 1.2, 1.5, 2.0 give median 1.35; with 3 fits the middle one is
            // used.
            double median = vels.Count % 2 == 1 ? vels[vels.Count / 2] : (vels[vels.Count / 2 - 1] + vels[vels.Count / 2]) / 2.0;
            double lo = vels[0], hi = vels[vels.Count - 1];
            r.FFVel = median;
            // The worst value is the largest slope, the position needing the most output per
            // count/s.
            r.WorstFFVel = hi;
            // The offset is the plain mean of the positions, not a median like the slope.
            r.OffsetOut = offsetSum / good.Count;
            r.WorstR2 = worstR2;
            r.WorstPrecisionPct = worstPrec;
            // Example: slopes 1.0 to 1.5 around median 1.2 give 41.7%, a warning at the default
            // 25%; over 60% is refused.
            r.SpreadPct = median > 0 ? 100.0 * (hi - lo) / median : double.NaN;
            if (!double.IsNaN(r.SpreadPct) && r.SpreadPct > spreadRefusePct)
            {
                // Too wide: one number genuinely cannot describe this axis, and refusing is the honest answer
                // rather than writing whichever end happened to be sampled first.
                r.PositionDependent = true;
                r.Why = "this axis needs " + r.SpreadPct.ToString("0", CultureInfo.InvariantCulture) + "% more push in one place than another — that is a mechanical problem (a tight spot, a dirty rack, a bearing) and no single feed-forward number describes it. Nothing written; fix the mechanics and measure again.";
                return r;
            }
            r.Trusted = true;
            r.PositionDependent = !double.IsNaN(r.SpreadPct) && r.SpreadPct > spreadWarnPct;
            r.Why = "measured at " + good.Count.ToString() + " positions and speeds: drag " + Sci(median)
                  + " output per count/s (spread " + r.SpreadPct.ToString("0", CultureInfo.InvariantCulture) + "% across the travel and speed range, worst run known to ±"
                  + worstPrec.ToString("0.#", CultureInfo.InvariantCulture) + "%, scatter " + Pct(worstR2) + ")"
                  + (r.PositionDependent ? ". The spread is wide enough to be worth a look: the axis is noticeably stiffer in one part of its travel — or at one speed — than another." : ". The runs agree, which is what makes the straight-line drag law believable here.");
            return r;
        }

        /// <summary>
        /// One capture's ramp law: output = FFVel·v + FFAccel·a + c, fitted
        /// together over the samples where the axis moves or ramps.
        /// </summary>
        public sealed class RampFit
        {
            public double AccelCountsPerSec2;          // mean |commanded accel| over the ramp samples
            public int SamplesRampPos;
            public int SamplesRampNeg;
            public bool Trusted;
            public bool NoMeasurableInertia;           // the accel term was too small to tell from noise
            public double FFAccelIdeal = double.NaN;   // counts/s^2 -> output counts
            public double FFVelCheck = double.NaN;     // drag term from the same three-term fit
            public double OffsetOut = double.NaN;      // standing bias during the ramp
            public double R2 = double.NaN;             // fraction of moving output variance the model explains
            public double PrecisionPct = double.NaN;   // stated uncertainty of FFAccelIdeal
            public string Why = "";
        }

        public static RampFit Ramp(ServoCapture cap,
            int minPerRampSign = 60, double precisionPct = 20.0, double floorOut = 2.0)
        {
            var r = new RampFit();
            // Needs at least 400 samples, twice the cruise minimum, because acceleration is a
            // second difference.
            if (cap == null || cap.Length < 400) { r.Why = "capture too short to identify a ramp law"; return r; }

            int n = cap.Length;
            var vel = new double[n];
            var accel = new double[n];
            double top = 0.0;
            for (int i = 1; i < n; i++)
            {
                vel[i] = (cap.Cmd[i] - cap.Cmd[i - 1]) / cap.Dt;
                if (Math.Abs(vel[i]) > top) top = Math.Abs(vel[i]);
            }
            for (int i = 2; i < n; i++)
                accel[i] = (vel[i] - vel[i - 1]) / cap.Dt;
            if (top < 100.0) { r.Why = "nothing moved fast enough to identify anything"; return r; }

            // The ramp level: the 90th percentile of the genuine accelerations in the record.
            var accMags = new List<double>();
            // Accelerations of 500 counts/s^2 or less are ignored as quantisation noise from the
            // differences; at least 50 larger samples are needed.
            for (int i = 2; i < n; i++) if (Math.Abs(accel[i]) > 500.0) accMags.Add(Math.Abs(accel[i]));
            if (accMags.Count < 50) { r.Why = "the move never accelerated hard enough to measure an accel law"; return r; }
            accMags.Sort();
            // Index count·0.9 is always below count for a non-empty list, so this cannot go out of
            // range.
            double topRamp = accMags[(int)(accMags.Count * 0.9)];
            if (topRamp < 1000.0) { r.Why = "the move never accelerated hard enough to measure an accel law"; return r; }

            // Columns in fit order: commanded speed (drag), commanded acceleration
            // (inertia), constant (standing bias). A sample counts when the axis is
            // moving or ramping; acceleration spikes far above the ramp level and
            // saturated output are left out.
            double derivLim = top * 0.02;
            double rampDerivLim = topRamp * 0.5;
            // Samples over three times the ramp level are spikes from a step change in command
            // velocity and would dominate the squared sums.
            double accelCap = topRamp * 3.0;
            double sV = 0, sA = 0, sY = 0, sVV = 0, sAA = 0, sVA = 0, sVY = 0, sAY = 0;
            int cnt = 0, nPos = 0, nNeg = 0;
            double accAbsSum = 0.0;
            for (int i = 2; i < n; i++)
            {
                double vv = vel[i];
                double aa = accel[i];
                if (Math.Abs(aa) > accelCap) continue;
                bool isRamp = Math.Abs(aa) >= rampDerivLim;
                bool isStill = Math.Abs(vv) < derivLim;
                if (isStill && !isRamp) continue;
                if (cap.MaxOutput > 0 && Math.Abs(cap.Out[i]) >= cap.MaxOutput * 0.98) continue;
                double yComp = cap.Out[i];
                sV += vv; sA += aa; sY += yComp;
                sVV += vv * vv; sAA += aa * aa; sVA += vv * aa;
                sVY += vv * yComp; sAY += aa * yComp;
                cnt++;
                if (isRamp) { accAbsSum += Math.Abs(aa); if (aa > 0) nPos++; else nNeg++; }
            }
            r.SamplesRampPos = nPos;
            r.SamplesRampNeg = nNeg;
            if (nPos < minPerRampSign || nNeg < minPerRampSign)
            {
                r.Why = "the move did not ramp long enough in BOTH signs ("
                    + nPos + " speeding up, " + nNeg + " braking) — one-sided ramps cannot separate inertia from drag";
                return r;
            }

            double nC = cnt;
            // Determinant of the 3×3 normal matrix in order [v, a, 1]; the i terms below are its
            // inverse entries, by cofactors.
            double det = sVV * (sAA * nC - sA * sA) - sVA * (sVA * nC - sA * sV) + sV * (sVA * sA - sAA * sV);
            if (Math.Abs(det) < 1e-9) { r.Why = "the profile's speed and ramp phases were not distinct enough to separate the three terms"; return r; }
            double iVV = (sAA * nC - sA * sA) / det;
            double iVA = (sV * sA - sVA * nC) / det;
            double iVC = (sVA * sA - sV * sAA) / det;
            double iAA = (sVV * nC - sV * sV) / det;
            double iAC = (sV * sVA - sVV * sA) / det;
            double iCC = (sVV * sAA - sVA * sVA) / det;
            // The coefficients are the inverse normal matrix times the right-hand sums, in the
            // same v, a, 1 order.
            double fV = iVV * sVY + iVA * sAY + iVC * sY;
            double fA = iVA * sVY + iAA * sAY + iAC * sY;
            double fC = iVC * sVY + iAC * sAY + iCC * sY;
            r.FFVelCheck = fV;
            r.FFAccelIdeal = fA;
            r.OffsetOut = fC;
            // Average ramp size comes only from ramp samples, not from the moving-only samples
            // that also enter the fit.
            r.AccelCountsPerSec2 = nPos + nNeg > 0 ? accAbsSum / (nPos + nNeg) : double.NaN;

            // R2 over the same samples the fit used.
            double meanY = sY / cnt;
            double sstOut = 0.0, sseOut = 0.0;
            for (int i = 2; i < n; i++)
            {
                double vv = vel[i];
                double aa = accel[i];
                if (Math.Abs(aa) > accelCap) continue;
                bool isRamp = Math.Abs(aa) >= rampDerivLim;
                bool isStill = Math.Abs(vv) < derivLim;
                if (isStill && !isRamp) continue;
                if (cap.MaxOutput > 0 && Math.Abs(cap.Out[i]) >= cap.MaxOutput * 0.98) continue;
                double yComp = cap.Out[i];
                double modeled = fV * vv + fA * aa + fC;
                sstOut += (yComp - meanY) * (yComp - meanY);
                sseOut += (yComp - modeled) * (yComp - modeled);
            }
            r.R2 = sstOut > 1e-12 ? 1.0 - (sseOut / sstOut) : double.NaN;

            // Precision of FFAccelIdeal: its standard error from the residual variance
            // and the accel diagonal of the inverted normal matrix.
            double sigma2 = (cnt > 3) ? sseOut / (cnt - 3) : double.NaN;
            double seA = (!double.IsNaN(sigma2) && iAA > 0) ? Math.Sqrt(sigma2 * iAA) : double.NaN;
            // The size in output counts of the accel term at the average ramp; example: 0.002 ×
            // 5000 counts/s^2 = 10 output counts.
            double ffAccelCounts = Math.Abs(fA) * (double.IsNaN(r.AccelCountsPerSec2) ? 0.0 : r.AccelCountsPerSec2);

            if (double.IsNaN(seA)) { r.Why = "the output never varied with acceleration — nothing to identify"; return r; }
            // Below the output floor, or below twice its own standard error at that ramp, the term
            // counts as zero and the fit is trusted as showing no inertia, even if negative.
            if (ffAccelCounts < floorOut || ffAccelCounts < seA * r.AccelCountsPerSec2 * 2.0)
            {
                // The fit is real — it says "measurably nothing", which is the answer.
                r.Trusted = true;
                r.NoMeasurableInertia = true;
                r.FFAccelIdeal = 0.0;
                r.Why = "acceleration costs this axis no measurable output at " + (double.IsNaN(r.AccelCountsPerSec2) ? "?" : r.AccelCountsPerSec2.ToString("0", CultureInfo.InvariantCulture)) + " counts/s^2 (the accel term commands under "
                      + floorOut.ToString("0.#", CultureInfo.InvariantCulture) + " output counts) — FFAccel has nothing to feed forward here";
                return r;
            }
            r.PrecisionPct = 100.0 * seA / Math.Abs(fA);

            // Sign is checked only after the zero-inertia test, so a small negative term becomes
            // zero instead of being refused.
            if (fA <= 0)
            {
                r.Why = "the identified accel term came out negative (" + Sci(fA)
                      + ") — the axis would need LESS output the harder it accelerates, which is not physics; check the capture";
                return r;
            }
            if (r.PrecisionPct > precisionPct)
            {
                r.Why = "too noisy to claim an accel law (known only to ±" + r.PrecisionPct.ToString("0.#", CultureInfo.InvariantCulture) + "%, scatter "
                      + Pct(r.R2) + ") — a harder ramp or a quieter machine would pin it down";
                return r;
            }

            r.Trusted = true;
            r.Why = "accel law " + Sci(fA) + " output per count/s^2 ±" + r.PrecisionPct.ToString("0.#", CultureInfo.InvariantCulture)
                  + "% (drag re-check " + Sci(fV) + ", scatter " + Pct(r.R2) + ") over " + (nPos + nNeg).ToString()
                  + " board-rate ramp samples at " + (double.IsNaN(r.AccelCountsPerSec2) ? "?" : r.AccelCountsPerSec2.ToString("0", CultureInfo.InvariantCulture)) + " counts/s^2";
            return r;
        }

        private static string Pct(double r2)
        {
            return double.IsNaN(r2) ? "?" : (100.0 * r2).ToString("0.0", CultureInfo.InvariantCulture) + "%";
        }

        private static string Sci(double v)
        {
            return v.ToString("0.0000000", CultureInfo.InvariantCulture);
        }
    }
}
