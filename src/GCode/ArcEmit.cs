using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TorveFen.GCode
{
    /// <summary>
    /// Writes a polyline as XY moves, replacing runs of points that lie on one circle with a single
    /// G2/G3, so flattened curves come back as arcs and the program stays short.
    /// </summary>
    public static class ArcEmit
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        // Longest run tried as one arc; fitting re-checks the whole run per added point.
        private const int MaxRun = 240;

        /// <summary>
        /// Emits pts[from..to) offset by (offX, offY). The tool is already at pts[from-1]. Runs of
        /// at least three chords that fit a circle within <paramref name="tolMm"/> become G2/G3 with
        /// I/J relative to the arc start; the rest are G1. No Z or F words; tolMm ≤ 0 gives plain G1.
        /// </summary>
        public static void EmitXY(StringBuilder sb, List<QuickParts.Pt> pts, int from, int to, double offX, double offY, double tolMm)
        {
            int i = from;
            while (i < to)
            {
                int best = -1;
                double bcx = 0, bcy = 0;
                bool bccw = false;
                if (tolMm > 0 && i >= 1)
                {
                    for (int j = i + 2; j < to && j - i < MaxRun; j++)
                    {
                        double cx, cy;
                        bool ccw;
                        if (!FitArc(pts, i - 1, j, tolMm, out cx, out cy, out ccw)) break;
                        best = j; bcx = cx; bcy = cy; bccw = ccw;
                    }
                }
                if (best >= 0)
                {
                    QuickParts.Pt s = pts[i - 1], e = pts[best];
                    sb.Append(bccw ? "G3 X" : "G2 X").Append(F(e.X + offX)).Append(" Y").Append(F(e.Y + offY))
                      .Append(" I").Append(F4(bcx - s.X)).Append(" J").Append(F4(bcy - s.Y)).Append("\n");
                    i = best + 1;
                }
                else
                {
                    sb.Append("G1 X").Append(F(pts[i].X + offX)).Append(" Y").Append(F(pts[i].Y + offY)).Append("\n");
                    i++;
                }
            }
        }

        /// <summary>
        /// True when pts[a..b] lie on one circle within tol: every point and chord midpoint, turning
        /// one way with steps under 90°, and sweeping at most a half turn.
        /// </summary>
        private static bool FitArc(List<QuickParts.Pt> pts, int a, int b, double tol, out double cx, out double cy, out bool ccw)
        {
            cx = cy = 0; ccw = false;
            QuickParts.Pt p0 = pts[a], p1 = pts[(a + b) / 2], p2 = pts[b];
            double d = 2 * (p0.X * (p1.Y - p2.Y) + p1.X * (p2.Y - p0.Y) + p2.X * (p0.Y - p1.Y));
            if (Math.Abs(d) < 1e-12) return false;
            double s0 = p0.X * p0.X + p0.Y * p0.Y, s1 = p1.X * p1.X + p1.Y * p1.Y, s2 = p2.X * p2.X + p2.Y * p2.Y;
            cx = (s0 * (p1.Y - p2.Y) + s1 * (p2.Y - p0.Y) + s2 * (p0.Y - p1.Y)) / d;
            cy = (s0 * (p2.X - p1.X) + s1 * (p0.X - p2.X) + s2 * (p1.X - p0.X)) / d;
            double r = Math.Sqrt((p0.X - cx) * (p0.X - cx) + (p0.Y - cy) * (p0.Y - cy));
            // Near-straight runs would give a huge radius that controllers round badly.
            if (r > 5000 || r < tol) return false;
            double sweep = 0;
            int dir = 0;
            for (int k = a; k < b; k++)
            {
                QuickParts.Pt p = pts[k], q = pts[k + 1];
                if (Math.Abs(Math.Sqrt((q.X - cx) * (q.X - cx) + (q.Y - cy) * (q.Y - cy)) - r) > tol) return false;
                double mx = (p.X + q.X) / 2 - cx, my = (p.Y + q.Y) / 2 - cy;
                if (Math.Abs(Math.Sqrt(mx * mx + my * my) - r) > tol) return false;
                double ux = p.X - cx, uy = p.Y - cy, vx = q.X - cx, vy = q.Y - cy;
                double step = Math.Atan2(ux * vy - uy * vx, ux * vx + uy * vy);
                if (Math.Abs(step) < 1e-12 || Math.Abs(step) > Math.PI / 2) return false;
                int sgn = step > 0 ? 1 : -1;
                if (dir != 0 && sgn != dir) return false;
                dir = sgn;
                sweep += step;
            }
            // Up to a half turn per arc: a full circle would leave its centre ambiguous to some controllers.
            if (Math.Abs(sweep) > Math.PI + 1e-6) return false;
            ccw = dir > 0;
            return true;
        }

        private static string F(double v) { return v.ToString("0.###", Inv); }
        private static string F4(double v) { return v.ToString("0.####", Inv); }
    }
}
