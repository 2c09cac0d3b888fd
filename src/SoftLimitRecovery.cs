using System;
using System.Collections.Generic;

namespace TorveFen
{
    /// <summary>
    /// Discrete soft-limit recovery: each axis that is past its soft limit is moved back 1 mm
    /// INSIDE. Refuse (more than 20 mm past) and not-enabled are fail states.
    /// </summary>
    public enum SlrKind { NoTrip, Seek, Refuse, NotEnabled }

    public class SlrAxisMove
    {
        public int Axis;
        public double TargetMm; // 1 mm inside the limit
    }

    public class SlrPlan
    {
        public SlrKind Kind;
        public List<SlrAxisMove> Moves = new List<SlrAxisMove>();
        public int BadAxis;
        public double OverMm; // how far past the limit on BadAxis
    }

    public static class SoftLimitRecovery
    {
        public const double TripMarginMm = 0.1;
        public const double InsideMm = 1.0;
        public const double MaxRecoverMm = 20.0;

        public static SlrPlan Plan(int maxAxes, Func<int, bool> limitSet, Func<int, bool> enabled,
            double[] machPos, double[] minMm, double[] maxMm)
        {
            List<SlrAxisMove> moves = new List<SlrAxisMove>();
            for (int i = 0; i < maxAxes; i++)
            {
                // Axes without limits set are skipped. machPos, minMm and maxMm need at least
                // maxAxes entries.
                if (!limitSet(i)) continue;
                double p = machPos[i], target, over;
                // An axis counts as tripped within 0.1 mm of a limit, not only past it. Example:
                // max 500 and pos 499.95 trips, targets 499, over = -0.05.
                if (p > maxMm[i] - TripMarginMm) { target = maxMm[i] - InsideMm; over = p - maxMm[i]; }
                else if (p < minMm[i] + TripMarginMm) { target = minMm[i] + InsideMm; over = minMm[i] - p; }
                else continue; // this axis is not past a limit
                // The first axis over 20 mm or not enabled ends the whole plan. Moves then holds
                // only the axes planned before it.
                if (over > MaxRecoverMm)
                    return new SlrPlan { Kind = SlrKind.Refuse, BadAxis = i, OverMm = over, Moves = moves };
                if (!enabled(i))
                    return new SlrPlan { Kind = SlrKind.NotEnabled, BadAxis = i, Moves = moves };
                moves.Add(new SlrAxisMove { Axis = i, TargetMm = target });
            }
            return new SlrPlan { Kind = moves.Count == 0 ? SlrKind.NoTrip : SlrKind.Seek, Moves = moves };
        }
    }
}
