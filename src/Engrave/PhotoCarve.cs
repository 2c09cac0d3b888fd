using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TorveFen.Engrave
{
    /// <summary>
    /// Picture → relief carve. The picture becomes a height grid (1 = stock top, 0 = MAX DEPTH),
    /// finished with a ball nose in X rasters (and optional Y rasters) whose tip heights come from
    /// dropping the ball onto the grid, after optional z-level roughing with a flat end mill that
    /// leaves an allowance. Same program frame as EngraveCam: Z0 = stock bottom, work zero =
    /// the picture's lower-left.
    /// </summary>
    public static class PhotoCarve
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        // Material the roughing leaves on the relief for the ball to take off.
        private const double RoughAllowanceMm = 0.3;
        // Finish rows are thinned where Z runs straight within this.
        private const double RowTolMm = 0.005;

        public class Params
        {
            public double MaxDepthMm = 4, BallDiaMm = 3, StepoverMm = 0.8;
            /// <summary>Flat roughing tool; 0 = no roughing.</summary>
            public double RoughDiaMm = 6, RoughStepdownMm = 1.5;
            public double FeedMmMin = 1500, PlungeMmMin = 300;
            public double SafeZMm = 5, StockThicknessMm = 18;
            public double SpindleRpm = 0; // 0 = no spindle commands
            public double SpindleSpinupSec = 3;
            /// <summary>Adds a second finish raster along Y.</summary>
            public bool CrossPass;
            public string Name = "picture";
        }

        public class Result
        {
            public string Error;
            /// <summary>Null when no roughing was asked for or none was needed.</summary>
            public string RoughGCode;
            public string FinishGCode;
            public double FinishCutMm, RoughCutMm, EstMinutes;
            public int RoughLevels;
        }

        /// <summary>Relief heights on a square grid, row-major with row 0 at Y = 0; 1 = stock top.</summary>
        public class Heightmap
        {
            public int Cols, Rows;
            public double WidthMm, HeightMm, PitchMm;
            public float[] Z;

            /// <summary>
            /// Builds the grid from a picture's tones (row-major, rows bottom-up, 1 = white) at
            /// <paramref name="pitchMm"/>. smooth 0–3 blurs out noise, detail 0–3 sharpens local
            /// contrast. style: 0 PHOTO (light = high), 1 NEG (dark = high), 2 POP (whatever differs
            /// from the background tone is raised), 3 COIN (POP on a low flat field inside a raised
            /// rim).
            /// </summary>
            public static Heightmap Build(float[] height, int w, int h, double widthMm, double pitchMm, int smooth, int detail, int style, out string error)
            {
                error = null;
                if (height == null || w < 2 || h < 2 || height.Length < w * h) { error = "No picture loaded."; return null; }
                if (widthMm <= 0) { error = "Carve width must be positive."; return null; }
                if (pitchMm <= 0) { error = "Grid pitch must be positive."; return null; }
                double heightMm = widthMm * h / w;
                // A grid past ~6 million points would take minutes to cut; coarsen it instead.
                double pitch = Math.Max(pitchMm, Math.Sqrt(widthMm * heightMm / 6e6));
                var hm = new Heightmap
                {
                    WidthMm = widthMm,
                    HeightMm = heightMm,
                    PitchMm = pitch,
                    Cols = (int)Math.Round(widthMm / pitch) + 1,
                    Rows = Math.Max(2, (int)Math.Round(heightMm / pitch) + 1)
                };
                int cols = hm.Cols, rows = hm.Rows;
                var g = new float[cols * rows];
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < cols; c++)
                        g[r * cols + c] = Sample(height, w, h, (double)c / (cols - 1) * (w - 1), (double)r / (rows - 1) * (h - 1));

                int blurR = Math.Max(1, cols / 300);
                for (int k = 0; k < Math.Max(0, Math.Min(3, smooth)); k++) g = BoxBlur(g, cols, rows, blurR);

                switch (style)
                {
                    case 1:
                        for (int i = 0; i < g.Length; i++) g[i] = 1 - g[i];
                        break;
                    case 2:
                    case 3:
                        Pop(g, cols, rows);
                        if (style == 3)
                        {
                            int rim = Math.Max(2, (int)Math.Round(Math.Min(cols, rows) * 0.04));
                            for (int r = 0; r < rows; r++)
                                for (int c = 0; c < cols; c++)
                                {
                                    bool onRim = r < rim || c < rim || r >= rows - rim || c >= cols - rim;
                                    g[r * cols + c] = onRim ? 1f : 0.15f + 0.7f * g[r * cols + c];
                                }
                        }
                        break;
                }

                int d = Math.Max(0, Math.Min(3, detail));
                if (d > 0)
                {
                    // Unsharp mask: each level adds half the tone's difference from its surroundings.
                    float[] soft = BoxBlur(BoxBlur(g, cols, rows, blurR * 4), cols, rows, blurR * 4);
                    for (int i = 0; i < g.Length; i++) g[i] += 0.5f * d * (g[i] - soft[i]);
                }
                for (int i = 0; i < g.Length; i++) g[i] = Math.Max(0f, Math.Min(1f, g[i]));
                hm.Z = g;
                return hm;
            }

            /// <summary>Surface Z in the program's frame at grid cell i.</summary>
            internal double SurfaceZ(int i, Params p)
            {
                return p.StockThicknessMm - p.MaxDepthMm * (1 - Z[i]);
            }
        }

        private static float Sample(float[] src, int w, int h, double x, double y)
        {
            int x0 = Math.Min(w - 2, (int)x), y0 = Math.Min(h - 2, (int)y);
            double fx = x - x0, fy = y - y0;
            double a = src[y0 * w + x0], b = src[y0 * w + x0 + 1], c = src[(y0 + 1) * w + x0], d = src[(y0 + 1) * w + x0 + 1];
            return (float)((a * (1 - fx) + b * fx) * (1 - fy) + (c * (1 - fx) + d * fx) * fy);
        }

        /// <summary>Separable box blur with edge clamping, by running sums.</summary>
        private static float[] BoxBlur(float[] src, int w, int h, int r)
        {
            var tmp = new float[src.Length];
            var dst = new float[src.Length];
            for (int y = 0; y < h; y++)
            {
                double s = 0;
                for (int k = -r; k <= r; k++) s += src[y * w + Math.Max(0, Math.Min(w - 1, k))];
                for (int x = 0; x < w; x++)
                {
                    tmp[y * w + x] = (float)(s / (2 * r + 1));
                    s += src[y * w + Math.Min(w - 1, x + r + 1)] - src[y * w + Math.Max(0, x - r)];
                }
            }
            for (int x = 0; x < w; x++)
            {
                double s = 0;
                for (int k = -r; k <= r; k++) s += tmp[Math.Max(0, Math.Min(h - 1, k)) * w + x];
                for (int y = 0; y < h; y++)
                {
                    dst[y * w + x] = (float)(s / (2 * r + 1));
                    s += tmp[Math.Min(h - 1, y + r + 1) * w + x] - tmp[Math.Max(0, y - r) * w + x];
                }
            }
            return dst;
        }

        /// <summary>Raises what differs from the background tone (the median of the border), scaled to 0..1.</summary>
        private static void Pop(float[] g, int cols, int rows)
        {
            var border = new List<float>();
            for (int c = 0; c < cols; c++) { border.Add(g[c]); border.Add(g[(rows - 1) * cols + c]); }
            for (int r = 0; r < rows; r++) { border.Add(g[r * cols]); border.Add(g[r * cols + cols - 1]); }
            border.Sort();
            float bg = border[border.Count / 2];
            float max = 1e-6f;
            for (int i = 0; i < g.Length; i++) { g[i] = Math.Abs(g[i] - bg); if (g[i] > max) max = g[i]; }
            for (int i = 0; i < g.Length; i++) g[i] /= max;
        }

        // ------------------------------------------------------------ toolpaths

        /// <summary>One finish pass: tip positions along a raster line.</summary>
        private sealed class Pass
        {
            public readonly List<double> X = new List<double>(), Y = new List<double>(), Z = new List<double>();
        }

        /// <summary>
        /// Ball-nose drop cutter over the grid: the lowest tip height at (x, y) where the ball
        /// touches no cell, never below the relief floor. Cells off the grid do not hold the ball up.
        /// Tips are remembered, so the preview after a Generate does not drop the ball again.
        /// </summary>
        private sealed class BallDrop
        {
            private readonly Heightmap _hm;
            private readonly double _ball, _depth, _stock;
            private readonly double[] _surf;
            private readonly float[] _tips;
            // The ball's footprint, one row of cells per dj = -N..N: half-width and how far the
            // ball's surface sits above its tip at each di.
            public readonly int N;
            public readonly int[] HalfW;
            public readonly double[][] Lift;
            private readonly double _floor;

            private static BallDrop _last;

            public static BallDrop For(Heightmap hm, Params p)
            {
                BallDrop d = _last;
                if (d != null && d._hm == hm && d._ball == p.BallDiaMm && d._depth == p.MaxDepthMm && d._stock == p.StockThicknessMm) return d;
                return _last = new BallDrop(hm, p);
            }

            private BallDrop(Heightmap hm, Params p)
            {
                _hm = hm;
                _ball = p.BallDiaMm; _depth = p.MaxDepthMm; _stock = p.StockThicknessMm;
                _surf = new double[hm.Z.Length];
                for (int i = 0; i < _surf.Length; i++) _surf[i] = hm.SurfaceZ(i, p);
                _tips = new float[hm.Z.Length];
                for (int i = 0; i < _tips.Length; i++) _tips[i] = float.NaN;
                _floor = p.StockThicknessMm - p.MaxDepthMm;
                double r = p.BallDiaMm / 2;
                N = (int)Math.Floor(r / hm.PitchMm);
                HalfW = new int[2 * N + 1];
                Lift = new double[2 * N + 1][];
                for (int j = -N; j <= N; j++)
                {
                    double dy = j * hm.PitchMm;
                    int hw = (int)Math.Floor(Math.Sqrt(Math.Max(0, r * r - dy * dy)) / hm.PitchMm);
                    HalfW[j + N] = hw;
                    Lift[j + N] = new double[2 * hw + 1];
                    for (int i = -hw; i <= hw; i++)
                    {
                        double d2 = dy * dy + i * i * hm.PitchMm * hm.PitchMm;
                        Lift[j + N][i + hw] = r - Math.Sqrt(Math.Max(0, r * r - d2));
                    }
                }
            }

            public double TipZ(int col, int row)
            {
                int cols = _hm.Cols, rows = _hm.Rows;
                float known = _tips[row * cols + col];
                if (!float.IsNaN(known)) return known;
                double z = _floor;
                for (int j = -N; j <= N; j++)
                {
                    int r = row + j;
                    if (r < 0 || r >= rows) continue;
                    int hw = HalfW[j + N];
                    double[] lift = Lift[j + N];
                    int c0 = Math.Max(0, col - hw), c1 = Math.Min(cols - 1, col + hw);
                    int bas = r * cols;
                    for (int c = c0; c <= c1; c++)
                    {
                        double t = _surf[bas + c] - lift[c - col + hw];
                        if (t > z) z = t;
                    }
                }
                _tips[row * cols + col] = (float)z;
                return z;
            }
        }

        /// <summary>Finish rasters: along X at each stepover row, zig-zag, plus along Y when CrossPass.</summary>
        private static List<Pass> FinishPasses(Heightmap hm, Params p, BallDrop drop)
        {
            var passes = new List<Pass>();
            int step = Math.Max(1, (int)Math.Round(p.StepoverMm / hm.PitchMm));
            for (int dir = 0; dir < (p.CrossPass ? 2 : 1); dir++)
            {
                int lines = dir == 0 ? hm.Rows : hm.Cols, along = dir == 0 ? hm.Cols : hm.Rows;
                var idx = new List<int>();
                for (int l = 0; l < lines; l += step) idx.Add(l);
                if (idx[idx.Count - 1] != lines - 1) idx.Add(lines - 1);
                var pass = new Pass();
                for (int n = 0; n < idx.Count; n++)
                {
                    bool fwd = n % 2 == 0;
                    // The link from the previous line runs along the edge, dropped like the rest.
                    if (n > 0)
                    {
                        int edge = fwd ? 0 : along - 1;
                        for (int l = idx[n - 1] + 1; l < idx[n]; l++) AddTip(pass, hm, drop, dir, l, edge);
                    }
                    for (int a = 0; a < along; a++) AddTip(pass, hm, drop, dir, idx[n], fwd ? a : along - 1 - a);
                }
                passes.Add(Thin(pass));
            }
            return passes;
        }

        private static void AddTip(Pass pass, Heightmap hm, BallDrop drop, int dir, int line, int at)
        {
            int col = dir == 0 ? at : line, row = dir == 0 ? line : at;
            pass.X.Add(col * hm.PitchMm);
            pass.Y.Add(row * hm.PitchMm);
            pass.Z.Add(drop.TipZ(col, row));
        }

        /// <summary>Drops points where the tip runs straight within RowTolMm (Douglas-Peucker in 3D).</summary>
        private static Pass Thin(Pass src)
        {
            int n = src.X.Count;
            var keep = new bool[n];
            keep[0] = keep[n - 1] = true;
            var stack = new Stack<KeyValuePair<int, int>>();
            stack.Push(new KeyValuePair<int, int>(0, n - 1));
            while (stack.Count > 0)
            {
                var span = stack.Pop();
                int s = span.Key, e = span.Value;
                if (e - s < 2) continue;
                double ax = src.X[s], ay = src.Y[s], az = src.Z[s];
                double dx = src.X[e] - ax, dy = src.Y[e] - ay, dz = src.Z[e] - az;
                double l2 = dx * dx + dy * dy + dz * dz;
                int idx = -1;
                double best = RowTolMm * RowTolMm;
                for (int i = s + 1; i < e; i++)
                {
                    double px = src.X[i] - ax, py = src.Y[i] - ay, pz = src.Z[i] - az;
                    double u = l2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, (px * dx + py * dy + pz * dz) / l2));
                    double ex = px - u * dx, ey = py - u * dy, ez = pz - u * dz;
                    double d2 = ex * ex + ey * ey + ez * ez;
                    if (d2 > best) { best = d2; idx = i; }
                }
                if (idx < 0) continue;
                keep[idx] = true;
                stack.Push(new KeyValuePair<int, int>(s, idx));
                stack.Push(new KeyValuePair<int, int>(idx, e));
            }
            var res = new Pass();
            for (int i = 0; i < n; i++)
                if (keep[i]) { res.X.Add(src.X[i]); res.Y.Add(src.Y[i]); res.Z.Add(src.Z[i]); }
            return res;
        }

        public static Result Generate(Heightmap hm, Params p)
        {
            var res = new Result();
            if (hm == null || hm.Z == null) { res.Error = "No relief to carve — load a picture first."; return res; }
            if (p.MaxDepthMm <= 0) { res.Error = "Max depth must be positive."; return res; }
            if (p.MaxDepthMm > p.StockThicknessMm) { res.Error = "Max depth " + F(p.MaxDepthMm) + " mm is deeper than the stock (" + F(p.StockThicknessMm) + " mm)."; return res; }
            if (p.BallDiaMm <= 0) { res.Error = "Ball diameter must be positive."; return res; }
            if (p.StepoverMm <= 0 || p.StepoverMm > p.BallDiaMm) { res.Error = "Stepover must be above 0 and no more than the ball diameter (" + F(p.BallDiaMm) + " mm)."; return res; }

            double top = p.StockThicknessMm, safe = top + Math.Max(1, p.SafeZMm);
            double plunge = 0;
            var drop = BallDrop.For(hm, p);
            var sb = Header(p, "FINISH · ball Ø" + F(p.BallDiaMm) + " mm · stepover " + F(p.StepoverMm) + " mm" + (p.CrossPass ? " · X+Y rasters" : ""), hm, safe);
            double cut = 0;
            foreach (Pass pass in FinishPasses(hm, p, drop))
            {
                sb.Append("G0 X").Append(F(pass.X[0])).Append(" Y").Append(F(pass.Y[0])).Append("\n");
                sb.Append("G1 Z").Append(F(pass.Z[0])).Append(" F").Append(F(p.PlungeMmMin)).Append("\n");
                sb.Append("F").Append(F(p.FeedMmMin)).Append("\n");
                plunge += safe - pass.Z[0];
                for (int i = 1; i < pass.X.Count; i++)
                {
                    sb.Append("G1 X").Append(F(pass.X[i])).Append(" Y").Append(F(pass.Y[i])).Append(" Z").Append(F(pass.Z[i])).Append("\n");
                    double dx = pass.X[i] - pass.X[i - 1], dy = pass.Y[i] - pass.Y[i - 1], dz = pass.Z[i] - pass.Z[i - 1];
                    cut += Math.Sqrt(dx * dx + dy * dy + dz * dz);
                }
                sb.Append("G0 Z").Append(F(safe)).Append("\n");
            }
            res.FinishGCode = Footer(sb, p);
            res.FinishCutMm = cut;

            if (p.RoughDiaMm > 0) Rough(hm, p, safe, res, ref plunge);
            res.EstMinutes = (res.FinishCutMm + res.RoughCutMm) / Math.Max(1, p.FeedMmMin) + plunge / Math.Max(1, p.PlungeMmMin) + 0.2;
            return res;
        }

        /// <summary>
        /// Z-level roughing with a flat end mill: at each level, rasters along X cut wherever the
        /// tool can reach that level and still stay RoughAllowanceMm above the relief everywhere
        /// under its flat bottom.
        /// </summary>
        private static void Rough(Heightmap hm, Params p, double safe, Result res, ref double plunge)
        {
            double top = p.StockThicknessMm, floor = top - p.MaxDepthMm;
            double r = p.RoughDiaMm / 2;
            // A coarser grid for the flat tool: a quarter radius is plenty for roughing.
            int skip = Math.Max(1, (int)(r / 4 / hm.PitchMm));
            double pitch = skip * hm.PitchMm;
            int cols = (hm.Cols - 1) / skip + 1, rows = (hm.Rows - 1) / skip + 1;
            int n = (int)Math.Ceiling(r / hm.PitchMm);
            var reach = new double[cols * rows];   // lowest Z the flat tool may reach, per coarse cell
            for (int rr = 0; rr < rows; rr++)
                for (int cc = 0; cc < cols; cc++)
                {
                    double z = floor;
                    int c0 = cc * skip, r0 = rr * skip;
                    for (int j = -n; j <= n; j++)
                    {
                        int row = r0 + j;
                        if (row < 0 || row >= hm.Rows) continue;
                        for (int i = -n; i <= n; i++)
                        {
                            int col = c0 + i;
                            if (col < 0 || col >= hm.Cols || (i * i + j * j) * hm.PitchMm * hm.PitchMm > r * r) continue;
                            double s = hm.SurfaceZ(row * hm.Cols + col, p);
                            if (s > z) z = s;
                        }
                    }
                    reach[rr * cols + cc] = z + RoughAllowanceMm;
                }

            int rowStep = Math.Max(1, (int)Math.Round(p.RoughDiaMm * 0.45 / pitch));
            double stepdown = Math.Max(0.1, p.RoughStepdownMm);
            var sb = Header(p, "ROUGH · flat Ø" + F(p.RoughDiaMm) + " mm · stepdown " + F(stepdown) + " mm · leaves " + F(RoughAllowanceMm) + " mm", hm, safe);
            double cut = 0;
            int levels = 0;
            for (double z = top - stepdown; z > floor + RoughAllowanceMm - stepdown + 1e-9; z -= stepdown)
            {
                double lz = Math.Max(z, floor + RoughAllowanceMm);
                bool any = false;
                for (int rr = 0; rr < rows; rr += rowStep)
                {
                    int cc = 0;
                    while (cc < cols)
                    {
                        while (cc < cols && reach[rr * cols + cc] > lz + 1e-9) cc++;
                        if (cc >= cols) break;
                        int start = cc;
                        while (cc < cols && reach[rr * cols + cc] <= lz + 1e-9) cc++;
                        if (!any) sb.Append("(level ").Append(levels + 1).Append(" · Z").Append(F(lz)).Append(")\n");
                        any = true;
                        double y = rr * pitch, x0 = start * pitch, x1 = (cc - 1) * pitch;
                        sb.Append("G0 X").Append(F(x0)).Append(" Y").Append(F(y)).Append("\n");
                        sb.Append("G1 Z").Append(F(lz)).Append(" F").Append(F(p.PlungeMmMin)).Append("\n");
                        sb.Append("F").Append(F(p.FeedMmMin)).Append("\n");
                        sb.Append("G1 X").Append(F(x1)).Append("\n");
                        sb.Append("G0 Z").Append(F(safe)).Append("\n");
                        plunge += safe - lz;
                        cut += x1 - x0;
                    }
                }
                if (any) levels++;
                if (lz <= floor + RoughAllowanceMm) break;
            }
            if (levels == 0) return;   // the relief is shallower than one roughing level
            res.RoughGCode = Footer(sb, p);
            res.RoughCutMm = cut;
            res.RoughLevels = levels;
        }

        private static StringBuilder Header(Params p, string what, Heightmap hm, double safe)
        {
            var sb = new StringBuilder();
            sb.Append("%\n");
            sb.Append("(TorveFen carve — ").Append(EngraveCam.Comment(p.Name)).Append(" · ").Append(what).Append(")\n");
            sb.Append("(relief ").Append(hm.WidthMm.ToString("0.#", Inv)).Append(" x ").Append(hm.HeightMm.ToString("0.#", Inv))
              .Append(" mm, max depth ").Append(F(p.MaxDepthMm)).Append(" mm)\n");
            sb.Append("(origin: work zero = picture LOWER-LEFT; Z0 = stock BOTTOM/bed; top Z").Append(F(p.StockThicknessMm)).Append(")\n");
            EngraveCam.ProgramStart(sb, p.SpindleRpm, p.SpindleSpinupSec);
            sb.Append("G0 Z").Append(F(safe)).Append("\n");
            return sb;
        }

        private static string Footer(StringBuilder sb, Params p)
        {
            if (p.SpindleRpm > 0) sb.Append("M5\n");
            sb.Append("M2\n%\n");
            return sb.ToString();
        }

        /// <summary>
        /// The surface the finish pass leaves (scallops included), Cols×Rows in 0..1 with 1 = stock
        /// top: each cell is as low as the lowest ball that passed over it.
        /// </summary>
        public static float[] MachinedPreview(Heightmap hm, Params p)
        {
            var res = new float[hm.Cols * hm.Rows];
            if (p.MaxDepthMm <= 0 || p.BallDiaMm <= 0 || p.StepoverMm <= 0) return res;
            var drop = BallDrop.For(hm, p);
            double top = p.StockThicknessMm, floor = top - p.MaxDepthMm;
            var z = new double[res.Length];
            for (int i = 0; i < z.Length; i++) z[i] = top;
            int step = Math.Max(1, (int)Math.Round(p.StepoverMm / hm.PitchMm));
            for (int dir = 0; dir < (p.CrossPass ? 2 : 1); dir++)
            {
                int lines = dir == 0 ? hm.Rows : hm.Cols, along = dir == 0 ? hm.Cols : hm.Rows;
                for (int l = 0; l < lines; l = l == lines - 1 ? lines : Math.Min(lines - 1, l + step))
                    for (int a = 0; a < along; a++)
                    {
                        int col = dir == 0 ? a : l, row = dir == 0 ? l : a;
                        double tip = drop.TipZ(col, row);
                        for (int j = -drop.N; j <= drop.N; j++)
                        {
                            int r = row + j;
                            if (r < 0 || r >= hm.Rows) continue;
                            int hw = drop.HalfW[j + drop.N];
                            double[] lift = drop.Lift[j + drop.N];
                            for (int c = Math.Max(0, col - hw); c <= Math.Min(hm.Cols - 1, col + hw); c++)
                            {
                                double sz = tip + lift[c - col + hw];
                                int i = r * hm.Cols + c;
                                if (sz < z[i]) z[i] = sz;
                            }
                        }
                    }
            }
            for (int i = 0; i < res.Length; i++) res[i] = (float)Math.Max(0, Math.Min(1, (z[i] - floor) / p.MaxDepthMm));
            return res;
        }

        /// <summary>
        /// Relief from a depth estimate plus picture detail: the depth map (dw×dh, bottom-up, larger
        /// = nearer) is resampled to the picture's lw×lh grid, and the picture's local tone detail
        /// is added, weighted by <paramref name="detail"/> (0–3) and limited to features between one
        /// stepover and the ball's size, the band the ball can actually cut. Heights 0..1.
        /// </summary>
        public static float[] ComposeAiRelief(float[] depth, int dw, int dh, float[] luma, int lw, int lh, double widthMm, double ballDiaMm, double stepoverMm, int detail)
        {
            var h = new float[lw * lh];
            for (int y = 0; y < lh; y++)
                for (int x = 0; x < lw; x++)
                    h[y * lw + x] = Sample(depth, dw, dh, lw == 1 ? 0 : (double)x / (lw - 1) * (dw - 1), lh == 1 ? 0 : (double)y / (lh - 1) * (dh - 1));
            int d = Math.Max(0, Math.Min(3, detail));
            if (d > 0)
            {
                double pxPerMm = lw / Math.Max(1e-6, widthMm);
                int fine = Math.Max(1, (int)Math.Round(stepoverMm * pxPerMm / 2));
                int coarse = Math.Max(fine + 1, (int)Math.Round(ballDiaMm * pxPerMm));
                float[] a = BoxBlur(luma, lw, lh, fine), b = BoxBlur(luma, lw, lh, coarse);
                for (int i = 0; i < h.Length; i++) h[i] += 0.15f * d * (a[i] - b[i]);
            }
            float mn = float.MaxValue, mx = float.MinValue;
            foreach (float v in h) { if (v < mn) mn = v; if (v > mx) mx = v; }
            float range = Math.Max(1e-6f, mx - mn);
            for (int i = 0; i < h.Length; i++) h[i] = (h[i] - mn) / range;
            return h;
        }

        private static string F(double v) { return v.ToString("0.###", Inv); }
    }
}
