/*
 * Turns each channel's production following-error kill limit and output limit into tighter values
 * for a test, describes the result for the operator, and checks planned targets against the soft
 * limits. Plan fills a ChannelPlan per channel, and Describe reads a list of them. In a
 * ChannelPlan, NaN in Fe or MaxOutput means that limit stays at its production value, and
 * TightensFe and ReducesOutput report exactly that. PreflightTargets stands on its own, using only
 * the soft limits, the targets and a reserve.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TorveFen
{
    /// <summary>Tighter kill limits and output authority for the duration of a test, enforced by
    /// the board and restored when the test ends.</summary>
    public static class TestEnvelope
    {
        public const double FeFraction = 0.7;
        public const double FeFloorCounts = 60.0;
        public const double OutputMargin = 1.35;

        public static ChannelPlan Plan(int ch, double prodFe, double prodMaxOutput, double p, double ffVel, double vTopCountsPerSec, bool capAuthority = false)
        {
            var plan = new ChannelPlan { Ch = ch, ProdFe = prodFe, ProdMaxOutput = prodMaxOutput };
            if (!double.IsNaN(prodFe) && prodFe > 0)
            {
                // For example, prodFe 200 gives 140. prodFe 70 gives 49, which is raised to the
                // 60-count floor. prodFe 50 gives 35, but the floor is held to 50, which is not
                // below production, so Fe stays NaN.
                double fe = Math.Floor(prodFe * FeFraction);
                if (fe < FeFloorCounts) fe = Math.Min(prodFe, FeFloorCounts);
                if (fe < prodFe) plan.Fe = fe;
            }
            if (capAuthority && !double.IsNaN(prodMaxOutput) && prodMaxOutput > 0 && !double.IsNaN(p) && p > 0
                && !double.IsNaN(ffVel) && ffVel >= 0 && !double.IsNaN(vTopCountsPerSec) && vTopCountsPerSec > 0)
            {
                // Uses the tightened kill limit when there is one, so the output cap follows the
                // error the test actually allows. It falls back to the 60-count floor when neither
                // limit is known.
                double killFe = double.IsNaN(plan.Fe) ? prodFe : plan.Fe;
                if (double.IsNaN(killFe) || killFe <= 0) killFe = FeFloorCounts;
                // The cap is feed-forward output at top speed plus proportional output at the kill
                // error, with 35% margin. For example, ffVel 0.002, vTop 100000 counts/s, p 1 and
                // killFe 140 give (200 + 140) × 1.35 = 459.
                double output = Math.Ceiling((ffVel * vTopCountsPerSec + p * killFe) * OutputMargin);
                // The output cap never drops below a tenth of production, and it is only recorded
                // when it is actually lower than production.
                double outputFloor = prodMaxOutput * 0.1;
                if (output < outputFloor) output = outputFloor;
                if (output < prodMaxOutput) plan.MaxOutput = output;
            }
            return plan;
        }

        public static string Describe(IList<ChannelPlan> plans)
        {
            if (plans == null || plans.Count == 0) return "no test envelope: no channels to protect.";
            CultureInfo inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            int tightened = 0, reduced = 0;
            foreach (ChannelPlan plan in plans)
            {
                if (plan.TightensFe) tightened++;
                if (plan.ReducesOutput) reduced++;
            }
            sb.Append("test envelope: ");
            // Reached when every plan left both limits at production, including plans whose
            // production limits were NaN or too small to tighten.
            if (tightened == 0 && reduced == 0)
            {
                sb.Append("NONE — the board's own limits are unknown or already at their tightest, so this test runs on the machine's normal kill thresholds.");
                return sb.ToString();
            }
            var parts = new List<string>();
            foreach (ChannelPlan plan in plans)
            {
                // Channels that change nothing are left out of the list. The counts above already
                // established that at least one channel remains.
                if (!plan.TightensFe && !plan.ReducesOutput) continue;
                var part = new StringBuilder("ch" + plan.Ch.ToString(inv) + " ");
                if (plan.TightensFe)
                    part.Append("kill " + plan.ProdFe.ToString("0", inv) + "->" + plan.Fe.ToString("0", inv));
                if (plan.ReducesOutput)
                    part.Append((plan.TightensFe ? ", " : "") + "authority " + plan.ProdMaxOutput.ToString("0", inv) + "->" + plan.MaxOutput.ToString("0", inv));
                parts.Add(part.ToString());
            }
            sb.Append(string.Join("; ", parts.ToArray()));
            sb.Append(". Enforced by the BOARD at 90 us, restored when the test ends.");
            return sb.ToString();
        }

        /// <summary>Check that every planned target keeps the stop reserve inside the soft limits
        /// (with 0.05 mm tolerance); `why` says what failed.</summary>
        public static bool PreflightTargets(double loMm, double hiMm, IList<double> targetsMm, double reserveMm, out string why)
        {
            why = null;
            if (targetsMm == null || targetsMm.Count == 0)
            {
                why = "no test targets planned";
                return false;
            }
            // Written as a negation so that NaN limits also fail, since every comparison with NaN
            // is false.
            if (!(hiMm > loMm))
            {
                why = "soft limits are not set for this axis";
                return false;
            }
            CultureInfo inv = CultureInfo.InvariantCulture;
            // A negative reserve counts as zero. For example, lo 0, hi 300 and reserve 20 allow
            // targets from 19.95 to 280.05 mm.
            double minMm = loMm + Math.Max(0.0, reserveMm) - 0.05;
            double maxMm = hiMm - Math.Max(0.0, reserveMm) + 0.05;
            if (minMm > maxMm)
            {
                why = "this axis has less travel (" + (hiMm - loMm).ToString("0", inv) + " mm) than the stopping distance the test needs ("
                    + (2.0 * reserveMm).ToString("0", inv) + " mm)";
                return false;
            }
            for (int i = 0; i < targetsMm.Count; i++)
            {
                double target = targetsMm[i];
                // A NaN target would pass both range comparisons below, so it has to be rejected
                // explicitly here.
                if (double.IsNaN(target))
                {
                    why = "planned target " + (i + 1) + " is not a number";
                    return false;
                }
                if (target < minMm || target > maxMm)
                {
                    why = "planned swing " + (i + 1) + " ends at " + target.ToString("0.0", inv) + " mm, which leaves less than the "
                        + reserveMm.ToString("0", inv) + " mm stopping reserve inside the soft limits ("
                        + loMm.ToString("0", inv) + " to " + hiMm.ToString("0", inv) + " mm)";
                    return false;
                }
            }
            return true;
        }

        public sealed class ChannelPlan
        {
            public int Ch;
            /// <summary>
            /// NaN is the only marker for an unchanged limit, so Fe and MaxOutput default to NaN.
            /// </summary>
            public bool TightensFe { get { return !double.IsNaN(Fe); } }
            public bool ReducesOutput { get { return !double.IsNaN(MaxOutput); } }
            public double Fe = double.NaN;
            public double MaxOutput = double.NaN;
            public double ProdFe = double.NaN;
            public double ProdMaxOutput = double.NaN;
        }
    }
}
