using System;
using System.Collections.Generic;
using System.Globalization;

namespace TorveFen
{
    /// <summary>
    /// After APPLY: X and Y are matched to the slower proven speed and the lower proven ramp, so
    /// a diagonal move never asks one axis for more than it proved.
    /// </summary>
    public static class ShepherdHarmonize
    {
        public sealed class Match
        {
            public bool Applied;
            public double MatchedMmS = double.NaN;
            /// <summary>NaN = keep each axis's own acceleration.</summary>
            public double MatchedAccelMmS2 = double.NaN;
            /// <summary>"" = nothing to say.</summary>
            public string Why = "";
        }

        /// <summary>axes[i] is the machine axis index of results[i] (-1 = none).</summary>
        public static Match MatchXY(AutopilotAxisResult[] results, List<int> axes)
        {
            var m = new Match();
            AutopilotAxisResult x = null, y = null;
            for (var i = 0; results != null && axes != null && i < results.Length && i < axes.Count; i++)
            {
                var r = results[i];
                if (r == null || !r.Ok || double.IsNaN(r.Vel) || r.Vel <= 0 || double.IsNaN(r.CountsPerMm) || r.CountsPerMm <= 1)
                    continue;
                if (axes[i] == 0) x = r;
                if (axes[i] == 1) y = r;
            }
            if (x == null || y == null)
                return m;
            var inv = CultureInfo.InvariantCulture;
            double vx = x.Vel / x.CountsPerMm, vy = y.Vel / y.CountsPerMm;
            m.Applied = true;
            m.MatchedMmS = Math.Min(vx, vy);
            if (!double.IsNaN(x.Accel) && x.Accel > 0 && !double.IsNaN(y.Accel) && y.Accel > 0)
                m.MatchedAccelMmS2 = Math.Min(x.Accel / x.CountsPerMm, y.Accel / y.CountsPerMm);
            m.Why = "X and Y matched to " + m.MatchedMmS.ToString("0", inv) + " mm/s (X proved " + vx.ToString("0", inv) + ", Y " + vy.ToString("0", inv) + ")"
                + (double.IsNaN(m.MatchedAccelMmS2) ? "" : " and " + m.MatchedAccelMmS2.ToString("0", inv) + " mm/s2")
                + " — a diagonal never asks either axis for more than it proved.";
            return m;
        }
    }
}
