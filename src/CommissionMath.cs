namespace TorveFen
{
    using System;
    using System.Globalization;

    // =====================================================================
    // Pure numerics for the commission wizard — no UI or hardware
    // references, so every function is testable on its own.
    // =====================================================================
    public static class CommissionMath
    {
        /// <summary>
        /// Counts per mm from the commanded counts and the measured travel.
        /// NaN when the travel was too small to measure or the ratio is
        /// outside the plausible range.
        /// </summary>
        public static double CountsPerMmFromMeasured(double commandedCounts, double measuredMm)
        {
            // Travel of 0.01 mm or less is treated as unmeasured, and zero or negative counts as
            // no command; both also avoid dividing by zero.
            if (measuredMm <= 0.01 || commandedCounts <= 0.0) return double.NaN;
            double cpm = commandedCounts / measuredMm;
            // A ratio outside [1, 1e6] must never become axis scaling.
            if (cpm < 1.0 || cpm > 1e6) return double.NaN;
            return cpm;
        }

        // ------------------------------------------------------------------
        // Temporary limits around the center position, from the operator's
        // approximate travel.
        // ------------------------------------------------------------------
        public static void TempLimitsFromCenter(double centerMm, double approxTravelMm,
                                                out double loMm, out double hiMm)
        {
            // ±30 % of the approximate travel around center.
            double half = Math.Max(0.0, approxTravelMm) / 2.0 * 0.6;
            // With travel 200 mm and center 50, half is 60, giving limits -10..110; a negative
            // travel collapses both limits onto the center.
            loMm = centerMm - half;
            hiMm = centerMm + half;
        }

        // ------------------------------------------------------------------
        // 2nd-order Butterworth low-pass as a biquad (a0 = 1); pass-through
        // when the frequencies are out of range.
        // ------------------------------------------------------------------
        public static void ButterworthLp2(double fsHz, double fcHz,
            out double b0, out double b1, out double b2, out double a1, out double a2)
        {
            // The cutoff must lie strictly below Nyquist, otherwise the tangent prewarp below is
            // undefined or negative; out-of-range input yields an identity filter.
            if (fsHz <= 0.0 || fcHz <= 0.0 || fcHz >= fsHz / 2.0)
            {
                b0 = 1.0; b1 = 0.0; b2 = 0.0; a1 = 0.0; a2 = 0.0; return;
            }
            // Bilinear transform with prewarp. At fs 4000 Hz and fc 200 Hz, a = tan(0.05π) ≈
            // 0.158.
            double a = Math.Tan(Math.PI * fcHz / fsHz);
            double a2coef = a * a;
            // Q term √2 gives the maximally flat Butterworth response.
            double q = Math.Sqrt(2.0);
            double norm = 1.0 / (1.0 + q * a + a2coef);
            b0 = a2coef * norm;
            b1 = 2.0 * b0;
            b2 = b0;
            // a1 and a2 carry signs for the form y = b·x + a1·y[n-1] + a2·y[n-2], so they are the
            // negatives of the usual denominator coefficients.
            a1 = 2.0 * (1.0 - a2coef) * norm;
            a2 = -(1.0 - q * a + a2coef) * norm;
        }

        // ------------------------------------------------------------------
        // The Butterworth section written as controller script lines for the
        // given channel and IIR section.
        // ------------------------------------------------------------------
        public static string IirBlock(int channel, int section, double fsHz, double fcHz)
        {
            double b0, b1, b2, a1, a2;
            ButterworthLp2(fsHz, fcHz, out b0, out b1, out b2, out a1, out a2);
            CultureInfo ci = CultureInfo.InvariantCulture;
            // Tab-indented lines of the form "ch0->iir[1].B0=...;" name the given channel and
            // section.
            string prefix = "\tch" + channel.ToString() + "->iir[" + section.ToString() + "].";
            // Eight decimal places with the invariant culture keep a period as the separator and
            // drop trailing zeros.
            return prefix + "B0=" + b0.ToString("0.########", ci) + ";\n"
                + prefix + "B1=" + b1.ToString("0.########", ci) + ";\n"
                + prefix + "B2=" + b2.ToString("0.########", ci) + ";\n"
                + prefix + "A1=" + a1.ToString("0.########", ci) + ";\n"
                + prefix + "A2=" + a2.ToString("0.########", ci) + ";\n";
        }
    }
}
