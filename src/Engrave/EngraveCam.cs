using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TorveFen.GCode;
using static TorveFen.GCode.QuickParts;

namespace TorveFen.Engrave
{
    /// <summary>
    /// Artwork → engraving G-code, in the shape Surfacing writes: metric, absolute, Z0 = stock
    /// bottom with the top at STOCK THICKNESS, work zero = the artwork's lower-left. No tool change
    /// and no fixture word: it runs with the current tool in the current fixture.
    /// </summary>
    public static class EngraveCam
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public class Params
        {
            /// <summary>CENTERLINE | OUTLINE | FILL | VCARVE.</summary>
            public string Mode = "CENTERLINE";
            public double DepthMm = 0.5, StepdownMm = 0.5;
            public double FeedMmMin = 800, PlungeMmMin = 300;
            /// <summary>Retract height above the stock top.</summary>
            public double SafeZMm = 5;
            public double StockThicknessMm = 18;
            public double ToolDiaMm = 3;
            /// <summary>Pocket stepover as a share of the tool diameter (0.1–0.9).</summary>
            public double StepoverFrac = 0.45;
            public double VAngleDeg = 60, VMaxDepthMm = 3;
            /// <summary>Chords that fit a circle this closely become G2/G3; 0 = G1 only.</summary>
            public double ArcFitTolMm = 0.01;
            public double SpindleRpm = 0; // 0 = no spindle commands
            public double SpindleSpinupSec = 3;
            /// <summary>0 OUTSIDE, 1 INSIDE, 2 ON-LINE.</summary>
            public int OutlineSide = 0;
        }

        public class Result
        {
            public string GCode, Error;
            public double CutLengthMm, EstMinutes;
            /// <summary>V-carve hit V MAX DEPTH somewhere and cleared flat there.</summary>
            public bool VClamped;
        }

        public static Result Generate(Artwork art, Params p)
        {
            var res = new Result();
            if (art == null || art.Paths.Count == 0) { res.Error = "No artwork loaded."; return res; }
            string mode = (p.Mode ?? "").ToUpperInvariant();
            double top = p.StockThicknessMm;
            double safe = top + Math.Max(1, p.SafeZMm);
            bool vc = mode == "VCARVE";
            double deepest = vc ? p.VMaxDepthMm : p.DepthMm;
            if (deepest <= 0) { res.Error = "Depth must be positive."; return res; }
            if (deepest > top) { res.Error = "Depth " + F(deepest) + " mm is deeper than the stock (" + F(top) + " mm)."; return res; }
            if ((mode == "OUTLINE" || mode == "FILL") && art.ClosedCount == 0)
            {
                res.Error = mode + " needs closed regions — this artwork is open strokes only (use CENTERLINE).";
                return res;
            }
            if ((mode == "OUTLINE" || mode == "FILL") && p.ToolDiaMm <= 0) { res.Error = "Tool diameter is required for " + mode + "."; return res; }

            int passes = Math.Max(1, (int)Math.Ceiling(p.DepthMm / Math.Max(0.01, p.StepdownMm) - 1e-9));
            var levels = new double[passes];
            for (int k = 0; k < passes; k++) levels[k] = top - p.DepthMm * (k + 1) / passes;

            var sb = new StringBuilder();
            sb.Append("%\n");
            sb.Append("(TorveFen engrave — ").Append(Comment(art.Name)).Append(" · ").Append(mode).Append(" · ")
              .Append(art.Width.ToString("0.#", Inv)).Append(" x ").Append(art.Height.ToString("0.#", Inv)).Append(" mm)\n");
            sb.Append(vc
                ? "(V-bit " + F(p.VAngleDeg) + " deg, max depth " + F(p.VMaxDepthMm) + " mm)\n"
                : "(depth " + F(p.DepthMm) + " mm in " + passes + " pass" + (passes == 1 ? "" : "es") + (mode == "CENTERLINE" ? "" : ", tool dia " + F(p.ToolDiaMm) + " mm") + ")\n");
            sb.Append("(origin: work zero = artwork LOWER-LEFT; Z0 = stock BOTTOM/bed; top Z").Append(F(top)).Append(")\n");
            ProgramStart(sb, p.SpindleRpm, p.SpindleSpinupSec);
            sb.Append("G0 Z").Append(F(safe)).Append("\n");

            double cutLen = 0, plungeLen = 0;
            string err = null;
            switch (mode)
            {
                case "CENTERLINE":
                    foreach (ArtPath ap in art.Paths)
                    {
                        if (ap.Points.Count < 2) continue;
                        Loop l = ap.ToLoop();
                        EmitPasses(sb, l.Points, !ap.Closed, levels, p, safe, ref cutLen, ref plungeLen);
                    }
                    break;
                case "OUTLINE":
                    err = EmitOutline(sb, art, p, levels, safe, ref cutLen, ref plungeLen);
                    break;
                case "FILL":
                    err = EmitFill(sb, art, p, levels, safe, ref cutLen, ref plungeLen);
                    break;
                case "VCARVE":
                    bool clamped;
                    err = VCarve.Emit(sb, art, p, top, safe, ref cutLen, out clamped);
                    res.VClamped = clamped;
                    // Each chain plunges from safe Z to somewhere down its V; half the max depth
                    // is the estimate.
                    plungeLen = Count(sb, "\nG1 Z") * (safe - top + p.VMaxDepthMm / 2);
                    break;
                default:
                    err = "Unknown engrave mode \"" + p.Mode + "\".";
                    break;
            }
            if (err != null) { res.Error = err; return res; }

            sb.Append("G0 Z").Append(F(safe)).Append("\n");
            if (p.SpindleRpm > 0) sb.Append("M5\n");
            sb.Append("M2\n%\n");
            res.GCode = sb.ToString();
            res.CutLengthMm = cutLen;
            res.EstMinutes = cutLen / Math.Max(1, p.FeedMmMin) + plungeLen / Math.Max(1, p.PlungeMmMin) + 0.1;
            return res;
        }

        /// <summary>
        /// Cuts a polyline at each level: rapid to its start, plunge, follow it, retract. An open
        /// stroke is cut back and forth so each pass starts where the last one ended.
        /// </summary>
        private static void EmitPasses(StringBuilder sb, List<Pt> pts, bool open, double[] levels, Params p, double safe, ref double cutLen, ref double plungeLen)
        {
            var path = new List<Pt>(pts);
            double len = 0;
            for (int i = 1; i < path.Count; i++) len += Dist(path[i - 1].X, path[i - 1].Y, path[i].X, path[i].Y);
            sb.Append("G0 X").Append(F(path[0].X)).Append(" Y").Append(F(path[0].Y)).Append("\n");
            for (int k = 0; k < levels.Length; k++)
            {
                sb.Append("G1 Z").Append(F(levels[k])).Append(" F").Append(F(p.PlungeMmMin)).Append("\n");
                sb.Append("F").Append(F(p.FeedMmMin)).Append("\n");
                plungeLen += k == 0 ? safe - levels[0] : levels[k - 1] - levels[k];
                ArcEmit.EmitXY(sb, path, 1, path.Count, 0, 0, p.ArcFitTolMm);
                cutLen += len;
                if (open) path.Reverse();
            }
            sb.Append("G0 Z").Append(F(safe)).Append("\n");
        }

        /// <summary>Nesting depth of each closed path (0 = outermost), with its direct parent.</summary>
        private static void Nest(List<ArtPath> closed, out int[] depth, out int[] parent)
        {
            int n = closed.Count;
            depth = new int[n];
            parent = new int[n];
            for (int i = 0; i < n; i++)
            {
                parent[i] = -1;
                for (int j = 0; j < n; j++)
                {
                    if (i == j || !Contains(closed[j], closed[i])) continue;
                    depth[i]++;
                    if (parent[i] < 0 || Contains(closed[parent[i]], closed[j])) parent[i] = j;
                }
            }
        }

        private static List<ArtPath> ClosedPaths(Artwork art)
        {
            var closed = new List<ArtPath>();
            foreach (ArtPath ap in art.Paths) if (ap.Closed && ap.Points.Count >= 3) closed.Add(ap);
            return closed;
        }

        private static string EmitOutline(StringBuilder sb, Artwork art, Params p, double[] levels, double safe, ref double cutLen, ref double plungeLen)
        {
            List<ArtPath> closed = ClosedPaths(art);
            int[] depth, parent;
            Nest(closed, out depth, out parent);
            double r = p.ToolDiaMm / 2;
            for (int i = 0; i < closed.Count; i++)
            {
                Loop ring = closed[i].ToLoop();
                if (p.OutlineSide != 2)
                {
                    // OUTSIDE keeps the tool off the shape's material: outer rings grow, counters
                    // (odd depth) shrink. INSIDE is the reverse.
                    double off = (p.OutlineSide == 1 ? -r : r) * (depth[i] % 2 == 0 ? 1 : -1);
                    string oerr;
                    ring = OffsetLoop(ring, off, 5.0, out oerr);
                    if (ring == null)
                        return "The tool (Ø" + F(p.ToolDiaMm) + " mm) is too big for outline " + (i + 1) + " of the artwork — it does not fit " + (off < 0 ? "inside" : "around") + " it. Use a smaller tool or another OUTLINE SIDE.";
                }
                EmitPasses(sb, ring.Points, false, levels, p, safe, ref cutLen, ref plungeLen);
            }
            return null;
        }

        /// <summary>
        /// Pockets every region (an outline at even nesting depth with its direct counters) with
        /// rings one stepover apart, the outermost ring a tool radius inside the walls.
        /// </summary>
        private static string EmitFill(StringBuilder sb, Artwork art, Params p, double[] levels, double safe, ref double cutLen, ref double plungeLen)
        {
            List<ArtPath> closed = ClosedPaths(art);
            int[] depth, parent;
            Nest(closed, out depth, out parent);
            double r = p.ToolDiaMm / 2;
            double frac = Math.Max(0.1, Math.Min(0.9, p.StepoverFrac));
            int region = 0;
            for (int root = 0; root < closed.Count; root++)
            {
                if (depth[root] % 2 != 0) continue;
                region++;
                var holes = new List<ArtPath>();
                for (int i = 0; i < closed.Count; i++) if (parent[i] == root) holes.Add(closed[i]);
                List<List<Pt>> rings = VCarve.FlatClearRings(closed[root], holes, r, frac);
                if (rings.Count == 0)
                    return "The tool (Ø" + F(p.ToolDiaMm) + " mm) is too big for region " + region + " of the artwork — nothing fits inside it. Use a smaller tool.";
                sb.Append("(fill region ").Append(region).Append(" · ").Append(rings.Count).Append(" rings)\n");
                foreach (List<Pt> ring in rings)
                {
                    var pts = new List<Pt>(ring) { ring[0] };
                    EmitPasses(sb, pts, false, levels, p, safe, ref cutLen, ref plungeLen);
                }
            }
            return null;
        }

        private static int Count(StringBuilder sb, string what)
        {
            string s = sb.ToString();
            int n = 0;
            for (int i = s.IndexOf(what, StringComparison.Ordinal); i >= 0; i = s.IndexOf(what, i + what.Length, StringComparison.Ordinal)) n++;
            return n;
        }

        private static string F(double v) { return v.ToString("0.###", Inv); }

        /// <summary>A name made safe inside a G-code comment, which cannot hold parentheses.</summary>
        /// <summary>The units/modes line, then the spindle start and its spin-up dwell when the
        /// program runs the spindle itself (rpm above 0).</summary>
        internal static void ProgramStart(StringBuilder sb, double spindleRpm, double spinupSec)
        {
            sb.Append("G21 G90 G94\n");
            if (spindleRpm > 0)
            {
                sb.Append("(spindle: AUTO S").Append(spindleRpm.ToString("0", Inv)).Append(" M3 + spin-up dwell; M5 at end)\n");
                sb.Append("S").Append(spindleRpm.ToString("0", Inv)).Append(" M3\n");
                if (spinupSec > 0.01) sb.Append("G4 P").Append(spinupSec.ToString("0.#", Inv)).Append("\n");
            }
        }

        internal static string Comment(string s)
        {
            return (s ?? "").Replace('(', '[').Replace(')', ']');
        }

        // ---- geometry helpers (also used by VCarve) ----

        public static double Dist(double ax, double ay, double bx, double by)
        {
            double dx = bx - ax, dy = by - ay;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>Even-odd ray cast over the ring (wrap-around implied).</summary>
        public static bool PointInPath(ArtPath path, double x, double y)
        {
            List<Pt> v = path.Points;
            bool inside = false;
            for (int i = 0, j = v.Count - 1; i < v.Count; j = i++)
            {
                if (((v[i].Y > y) != (v[j].Y > y)) &&
                    (x < (v[j].X - v[i].X) * (y - v[i].Y) / (v[j].Y - v[i].Y) + v[i].X))
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Inner lies inside outer: its bounds are within outer's and its first vertex is inside.
        /// One vertex suffices for rings whose boundaries do not cross (PathsCross false).
        /// </summary>
        public static bool Contains(ArtPath outer, ArtPath inner)
        {
            if (inner.Points.Count == 0 || outer.Points.Count < 3) return false;
            outer.ComputeBounds();
            inner.ComputeBounds();
            if (inner.MinX < outer.MinX || inner.MaxX > outer.MaxX || inner.MinY < outer.MinY || inner.MaxY > outer.MaxY) return false;
            return PointInPath(outer, inner.Points[0].X, inner.Points[0].Y);
        }

        /// <summary>Two non-adjacent edges of the closed ring cross.</summary>
        public static bool SelfIntersects(ArtPath path)
        {
            int n = path.Points.Count;
            if (n < 4) return false;
            double[][] segs = Segs(path);
            for (int a = 0; a < n; a++)
            {
                double[] s = segs[a];
                for (int b = a + 1; b < n && segs[b][4] <= s[5]; b++)
                {
                    int i = (int)s[6], j = (int)segs[b][6];
                    int gap = Math.Abs(i - j);
                    if (gap == 1 || gap == n - 1) continue;   // neighbours share a vertex
                    if (Cross(s, segs[b])) return true;
                }
            }
            return false;
        }

        /// <summary>Some edge of <paramref name="a"/> crosses some edge of <paramref name="b"/>.</summary>
        public static bool PathsCross(ArtPath a, ArtPath b)
        {
            a.ComputeBounds();
            b.ComputeBounds();
            if (a.MaxX < b.MinX || b.MaxX < a.MinX || a.MaxY < b.MinY || b.MaxY < a.MinY) return false;
            double[][] sa = Segs(a), sb = Segs(b);
            int start = 0;
            foreach (double[] s in sa)
            {
                // Both lists are sorted by left X: skip b's edges that end left of this one.
                while (start < sb.Length && sb[start][4] < s[4] - Span(sb)) start++;
                for (int k = start; k < sb.Length && sb[k][4] <= s[5]; k++)
                    if (sb[k][5] >= s[4] && Cross(s, sb[k])) return true;
            }
            return false;
        }

        // Widest edge in X, so the sweep in PathsCross never skips an edge that still overlaps.
        private static double Span(double[][] segs)
        {
            return segs.Length == 0 ? 0 : segs[0][7];
        }

        /// <summary>Edges as {ax, ay, bx, by, minX, maxX, index, widest} sorted by minX.</summary>
        private static double[][] Segs(ArtPath path)
        {
            List<Pt> v = path.Points;
            int n = v.Count, m = path.Closed ? n : n - 1;
            var segs = new double[Math.Max(0, m)][];
            double widest = 0;
            for (int i = 0; i < m; i++)
            {
                Pt p = v[i], q = v[(i + 1) % n];
                segs[i] = new[] { p.X, p.Y, q.X, q.Y, Math.Min(p.X, q.X), Math.Max(p.X, q.X), i, 0 };
                widest = Math.Max(widest, Math.Abs(q.X - p.X));
            }
            Array.Sort(segs, (s, t) => s[4].CompareTo(t[4]));
            foreach (double[] s in segs) s[7] = widest;
            return segs;
        }

        /// <summary>Proper crossing: each segment's ends lie strictly on opposite sides of the other.</summary>
        private static bool Cross(double[] s, double[] t)
        {
            if (Math.Max(s[1], s[3]) < Math.Min(t[1], t[3]) || Math.Max(t[1], t[3]) < Math.Min(s[1], s[3])) return false;
            double d1 = Orient(t[0], t[1], t[2], t[3], s[0], s[1]);
            double d2 = Orient(t[0], t[1], t[2], t[3], s[2], s[3]);
            double d3 = Orient(s[0], s[1], s[2], s[3], t[0], t[1]);
            double d4 = Orient(s[0], s[1], s[2], s[3], t[2], t[3]);
            return d1 * d2 < 0 && d3 * d4 < 0;
        }

        private static double Orient(double ax, double ay, double bx, double by, double cx, double cy)
        {
            return (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
        }
    }
}
