using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace TorveFen.GCode
{
    /// <summary>
    /// Flat part geometry shared by Quick Parts, the engrave CAM and Studio: points, closed loops
    /// (a closed Loop repeats its first point at the end), DXF import and loop offsetting.
    /// </summary>
    public static class QuickParts
    {
        public struct Pt
        {
            public double X, Y;
            public Pt(double x, double y) { X = x; Y = y; }
        }

        public class Loop
        {
            public List<Pt> Points = new List<Pt>();

            public double MinX { get { double m = double.MaxValue; foreach (Pt p in Points) if (p.X < m) m = p.X; return m; } }
            public double MinY { get { double m = double.MaxValue; foreach (Pt p in Points) if (p.Y < m) m = p.Y; return m; } }

            /// <summary>Sum over consecutive points; the closing duplicate makes it the full ring.</summary>
            public double Perimeter
            {
                get
                {
                    double len = 0;
                    for (int i = 1; i < Points.Count; i++) len += Dist(Points[i - 1], Points[i]);
                    return len;
                }
            }
        }

        public class Part
        {
            public string Name = "";
            public List<Loop> Loops = new List<Loop>();
            public double Width, Height;
        }

        public class DxfResult
        {
            public Part Part;
            public string Error;
            /// <summary>Null, or a short note of what was left out ("skipped 3 TEXT, 1 HATCH").</summary>
            public string Skipped;
        }

        public class GenResult
        {
            public string GCode, Error;
            public int Passes;
            public double CutLengthMm, EstMinutes;
        }

        private static double Dist(Pt a, Pt b) { return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y)); }

        /// <summary>Shoelace area, counter-clockwise positive. A closing duplicate adds nothing.</summary>
        public static double SignedArea(List<Pt> pts)
        {
            double a = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                Pt p = pts[i], q = pts[(i + 1) % pts.Count];
                a += p.X * q.Y - q.X * p.Y;
            }
            return a / 2;
        }

        // ------------------------------------------------------------ DXF

        // Loose pieces whose ends lie this close are joined into one outline.
        private const double JoinTolMm = 0.01;

        /// <summary>
        /// Reads the outlines of an ASCII DXF: LINE, ARC, CIRCLE, LWPOLYLINE and POLYLINE (with
        /// bulges), scaled to mm by $INSUNITS. Arcs are flattened at no more than
        /// <paramref name="segDeg"/> degrees a chord; loose pieces are chained end to end into
        /// closed loops. Other entities, and pieces that never close, are listed in Skipped.
        /// </summary>
        public static DxfResult ParseDxf(string path, double segDeg)
        {
            var res = new DxfResult();
            string[] lines;
            try { lines = File.ReadAllLines(path); }
            catch (Exception ex) { res.Error = "Could not read the DXF: " + ex.Message; return res; }

            // Group code / value pairs.
            var codes = new List<int>();
            var vals = new List<string>();
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                int code;
                if (!int.TryParse(lines[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out code))
                {
                    res.Error = "Not an ASCII DXF (line " + (i + 1) + " is not a group code).";
                    return res;
                }
                codes.Add(code);
                vals.Add(lines[i + 1].Trim());
            }

            double scale = 1;
            var closed = new List<List<Pt>>();
            var open = new List<List<Pt>>();
            var skipped = new SortedDictionary<string, int>(StringComparer.Ordinal);
            string section = null;
            int k = 0;
            while (k < codes.Count)
            {
                if (codes[k] != 0) { k++; continue; }
                string type = vals[k];
                if (type == "SECTION")
                {
                    section = (k + 1 < codes.Count && codes[k + 1] == 2) ? vals[k + 1] : null;
                    k += 2;
                    continue;
                }
                if (type == "ENDSEC") { section = null; k++; continue; }
                if (type == "EOF") break;

                // The entity's own groups run up to the next code 0.
                int start = k + 1, end = start;
                while (end < codes.Count && codes[end] != 0) end++;
                if (section != "ENTITIES") { k = end; continue; }

                List<Pt> made = null;   // this entity's points
                bool isClosed = false;
                switch (type)
                {
                    case "LINE":
                        made = new List<Pt> { new Pt(Num(codes, vals, start, end, 10, 0), Num(codes, vals, start, end, 20, 0)),
                                              new Pt(Num(codes, vals, start, end, 11, 0), Num(codes, vals, start, end, 21, 0)) };
                        break;
                    case "CIRCLE":
                    case "ARC":
                        {
                            double cx = Num(codes, vals, start, end, 10, 0), cy = Num(codes, vals, start, end, 20, 0);
                            double r = Num(codes, vals, start, end, 40, 0);
                            if (r <= 0) break;
                            isClosed = type == "CIRCLE";
                            double a0 = isClosed ? 0 : Num(codes, vals, start, end, 50, 0);
                            double sweep = isClosed ? 360 : Num(codes, vals, start, end, 51, 360) - a0;
                            while (sweep <= 0) sweep += 360;
                            while (sweep > 360) sweep -= 360;
                            made = new List<Pt>();
                            int n = Math.Max(isClosed ? 8 : 1, (int)Math.Ceiling(sweep / segDeg));
                            for (int s = 0; s <= n; s++)
                            {
                                double a = (a0 + sweep * s / n) * Math.PI / 180;
                                made.Add(new Pt(cx + r * Math.Cos(a), cy + r * Math.Sin(a)));
                            }
                            break;
                        }
                    case "LWPOLYLINE":
                        {
                            var verts = new List<Pt>();
                            var bulges = new List<double>();
                            for (int g = start; g < end; g++)
                            {
                                if (codes[g] == 10)
                                {
                                    verts.Add(new Pt(ToD(vals[g]), g + 1 < end && codes[g + 1] == 20 ? ToD(vals[g + 1]) : 0));
                                    bulges.Add(0);
                                }
                                else if (codes[g] == 42 && bulges.Count > 0) bulges[bulges.Count - 1] = ToD(vals[g]);
                            }
                            isClosed = ((int)Num(codes, vals, start, end, 70, 0) & 1) != 0;
                            made = Polyline(verts, bulges, isClosed, segDeg);
                            break;
                        }
                    case "POLYLINE":
                        {
                            isClosed = ((int)Num(codes, vals, start, end, 70, 0) & 1) != 0;
                            var verts = new List<Pt>();
                            var bulges = new List<double>();
                            // VERTEX entities follow until SEQEND.
                            int v = end;
                            while (v < codes.Count && vals[v] == "VERTEX" && codes[v] == 0)
                            {
                                int vs = v + 1, ve = vs;
                                while (ve < codes.Count && codes[ve] != 0) ve++;
                                verts.Add(new Pt(Num(codes, vals, vs, ve, 10, 0), Num(codes, vals, vs, ve, 20, 0)));
                                bulges.Add(Num(codes, vals, vs, ve, 42, 0));
                                v = ve;
                            }
                            if (v < codes.Count && vals[v] == "SEQEND") { v++; while (v < codes.Count && codes[v] != 0) v++; }
                            made = Polyline(verts, bulges, isClosed, segDeg);
                            end = v;
                            break;
                        }
                    default:
                        int cnt;
                        skipped.TryGetValue(type, out cnt);
                        skipped[type] = cnt + 1;
                        break;
                }
                if (made != null && made.Count >= 2)
                {
                    // An extrusion direction of (0,0,-1) mirrors the entity's X.
                    if (Num(codes, vals, start, end, 230, 1) < 0)
                        for (int i = 0; i < made.Count; i++) made[i] = new Pt(-made[i].X, made[i].Y);
                    if (isClosed || Dist(made[0], made[made.Count - 1]) <= JoinTolMm) { made[made.Count - 1] = made[0]; closed.Add(made); }
                    else open.Add(made);
                }
                k = end;
            }

            // $INSUNITS sits in the HEADER as "9 $INSUNITS / 70 n".
            for (int i = 0; i + 1 < codes.Count; i++)
            {
                if (codes[i] == 9 && vals[i] == "$INSUNITS" && codes[i + 1] == 70)
                {
                    switch (vals[i + 1])
                    {
                        case "1": scale = Units.MmPerInch; break;
                        case "2": scale = 304.8; break;
                        case "5": scale = 10; break;
                        case "6": scale = 1000; break;
                    }
                    break;
                }
            }

            int openLeft = ChainPieces(open, closed);
            var part = new Part { Name = Path.GetFileNameWithoutExtension(path) };
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (List<Pt> ring in closed)
            {
                var loop = new Loop();
                foreach (Pt p in ring)
                {
                    var q = new Pt(p.X * scale, p.Y * scale);
                    loop.Points.Add(q);
                    minX = Math.Min(minX, q.X); maxX = Math.Max(maxX, q.X);
                    minY = Math.Min(minY, q.Y); maxY = Math.Max(maxY, q.Y);
                }
                // A closed loop repeats its first point exactly.
                loop.Points[loop.Points.Count - 1] = loop.Points[0];
                if (loop.Points.Count >= 4) part.Loops.Add(loop);
            }

            var notes = new List<string>();
            foreach (var kv in skipped) notes.Add(kv.Value + " " + kv.Key);
            if (openLeft > 0) notes.Add(openLeft + " open piece(s)");
            res.Skipped = notes.Count > 0 ? "skipped " + string.Join(", ", notes.ToArray()) : null;

            if (part.Loops.Count == 0)
            {
                res.Error = openLeft > 0
                    ? "The DXF outline is not closed: " + openLeft + " open piece(s) whose ends do not meet. Close the shape in the drawing program."
                    : "The DXF holds no outline (no LINE, ARC, CIRCLE or polyline entities)" + (res.Skipped != null ? " — " + res.Skipped : "") + ".";
                return res;
            }
            part.Width = maxX - minX;
            part.Height = maxY - minY;
            res.Part = part;
            return res;
        }

        private static double ToD(string s)
        {
            double d;
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0;
        }

        private static double Num(List<int> codes, List<string> vals, int start, int end, int code, double def)
        {
            for (int i = start; i < end; i++) if (codes[i] == code) return ToD(vals[i]);
            return def;
        }

        /// <summary>Vertices with bulges (bulge = tan(sweep/4), positive counter-clockwise) → flattened points.</summary>
        private static List<Pt> Polyline(List<Pt> verts, List<double> bulges, bool isClosed, double segDeg)
        {
            if (verts.Count < 2) return null;
            var pts = new List<Pt> { verts[0] };
            int segs = isClosed ? verts.Count : verts.Count - 1;
            for (int i = 0; i < segs; i++)
            {
                Pt a = verts[i], b = verts[(i + 1) % verts.Count];
                double bulge = bulges[i];
                if (Math.Abs(bulge) < 1e-9 || Dist(a, b) < 1e-12) { pts.Add(b); continue; }
                double theta = 4 * Math.Atan(bulge);
                double dx = b.X - a.X, dy = b.Y - a.Y, c = Math.Sqrt(dx * dx + dy * dy);
                // The centre sits on the chord's left normal, c/(2·tan(θ/2)) from its midpoint;
                // a negative distance puts it on the right.
                double h = c / (2 * Math.Tan(theta / 2));
                double cx = (a.X + b.X) / 2 - dy / c * h, cy = (a.Y + b.Y) / 2 + dx / c * h;
                double r = Math.Sqrt((a.X - cx) * (a.X - cx) + (a.Y - cy) * (a.Y - cy));
                double a0 = Math.Atan2(a.Y - cy, a.X - cx);
                int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(theta) * 180 / Math.PI / segDeg));
                for (int s = 1; s < n; s++)
                {
                    double ang = a0 + theta * s / n;
                    pts.Add(new Pt(cx + r * Math.Cos(ang), cy + r * Math.Sin(ang)));
                }
                pts.Add(b);
            }
            return pts;
        }

        /// <summary>Joins open pieces end to end (reversing where needed) until they close; returns how many stay open.</summary>
        private static int ChainPieces(List<List<Pt>> open, List<List<Pt>> closed)
        {
            var left = new List<List<Pt>>(open);
            int stillOpen = 0;
            while (left.Count > 0)
            {
                List<Pt> chain = new List<Pt>(left[0]);
                left.RemoveAt(0);
                bool grew = true;
                while (grew && Dist(chain[0], chain[chain.Count - 1]) > JoinTolMm)
                {
                    grew = false;
                    for (int i = 0; i < left.Count; i++)
                    {
                        List<Pt> p = left[i];
                        Pt end = chain[chain.Count - 1], head = chain[0];
                        if (Dist(end, p[0]) <= JoinTolMm) { chain.AddRange(p.GetRange(1, p.Count - 1)); }
                        else if (Dist(end, p[p.Count - 1]) <= JoinTolMm) { var r = new List<Pt>(p); r.Reverse(); chain.AddRange(r.GetRange(1, r.Count - 1)); }
                        else if (Dist(head, p[p.Count - 1]) <= JoinTolMm) { chain.InsertRange(0, p.GetRange(0, p.Count - 1)); }
                        else if (Dist(head, p[0]) <= JoinTolMm) { var r = new List<Pt>(p); r.Reverse(); chain.InsertRange(0, r.GetRange(0, r.Count - 1)); }
                        else continue;
                        left.RemoveAt(i);
                        grew = true;
                        break;
                    }
                }
                if (chain.Count >= 4 && Dist(chain[0], chain[chain.Count - 1]) <= JoinTolMm)
                {
                    chain[chain.Count - 1] = chain[0];
                    closed.Add(chain);
                }
                else stillOpen++;
            }
            return stillOpen;
        }

        // ------------------------------------------------------------ offset

        /// <summary>
        /// Offsets a closed loop by <paramref name="offsetMm"/>: positive grows it, negative shrinks
        /// it, whatever its winding. Convex corners get round joins of at most
        /// <paramref name="segDeg"/> degrees a chord; where the raw offset crosses itself it is cut
        /// apart and only the pieces that keep the loop's winding and stay the full distance from it
        /// are kept. Returns the largest piece with its closing duplicate, or null (with
        /// <paramref name="error"/>) once the offset has vanished.
        /// </summary>
        public static Loop OffsetLoop(Loop src, double offsetMm, double segDeg, out string error)
        {
            error = null;
            var pts = new List<Pt>();
            if (src != null)
            {
                foreach (Pt p in src.Points)
                    if (pts.Count == 0 || Dist(pts[pts.Count - 1], p) > 1e-9) pts.Add(p);
                while (pts.Count > 1 && Dist(pts[0], pts[pts.Count - 1]) <= 1e-9) pts.RemoveAt(pts.Count - 1);
            }
            if (pts.Count < 3) { error = "the loop has fewer than 3 points"; return null; }
            double area = SignedArea(pts);
            if (Math.Abs(area) < 1e-12) { error = "the loop encloses no area"; return null; }
            bool cw = area < 0;
            if (cw) pts.Reverse();   // work counter-clockwise: the outward normal is on the right
            if (Math.Abs(offsetMm) < 1e-9)
            {
                var same = new Loop();
                same.Points.AddRange(pts);
                if (cw) same.Points.Reverse();
                same.Points.Add(same.Points[0]);
                return same;
            }

            double d = offsetMm;
            double step = Math.Max(0.5, segDeg) * Math.PI / 180;
            int n = pts.Count;
            var raw = new List<Pt>();
            for (int i = 0; i < n; i++)
            {
                Pt a = pts[i], b = pts[(i + 1) % n], c = pts[(i + 2) % n];
                double nx, ny, mx, my;
                Normal(a, b, out nx, out ny);
                Normal(b, c, out mx, out my);
                raw.Add(new Pt(a.X + nx * d, a.Y + ny * d));
                raw.Add(new Pt(b.X + nx * d, b.Y + ny * d));
                double cross = (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);
                // A gap opens on the outer side of the turn: a round join fills it. On the inner
                // side the two offset edges cross and the cut below trims them.
                if (cross * d > 0)
                {
                    double a0 = Math.Atan2(ny * d, nx * d);
                    double sweep = Math.Atan2(nx * my - ny * mx, nx * mx + ny * my);
                    int steps = (int)Math.Ceiling(Math.Abs(sweep) / step);
                    double r = Math.Abs(d);
                    for (int s = 1; s < steps; s++)
                    {
                        double ang = a0 + sweep * s / steps;
                        raw.Add(new Pt(b.X + r * Math.Cos(ang), b.Y + r * Math.Sin(ang)));
                    }
                }
            }
            var clean = new List<Pt>();
            foreach (Pt p in raw) if (clean.Count == 0 || Dist(clean[clean.Count - 1], p) > 1e-9) clean.Add(p);
            while (clean.Count > 1 && Dist(clean[0], clean[clean.Count - 1]) <= 1e-9) clean.RemoveAt(clean.Count - 1);

            // Keep the largest piece that winds like the source and keeps its distance to it
            // (chord midpoints of a round join sit up to r·(1−cos(step/2)) closer).
            double tol = Math.Abs(d) * (1 - Math.Cos(step / 2)) + Math.Abs(d) * 1e-3 + 1e-6;
            List<Pt> best = null;
            double bestArea = 0;
            foreach (List<Pt> piece in SplitAtCrossings(clean))
            {
                if (piece.Count < 3) continue;
                double pa = SignedArea(piece);
                if (pa <= 1e-9 || pa <= bestArea) continue;
                bool ok = true;
                for (int i = 0; i < piece.Count && ok; i++)
                {
                    Pt p = piece[i], q = piece[(i + 1) % piece.Count];
                    ok = MinDistToRing(pts, (p.X + q.X) / 2, (p.Y + q.Y) / 2) >= Math.Abs(d) - tol;
                }
                if (ok) { best = piece; bestArea = pa; }
            }
            if (best == null) { error = "the offset of " + offsetMm.ToString("0.###", CultureInfo.InvariantCulture) + " mm leaves nothing of the loop"; return null; }
            var res = new Loop();
            res.Points.AddRange(best);
            if (cw) res.Points.Reverse();
            res.Points.Add(res.Points[0]);
            return res;
        }

        /// <summary>Right-hand unit normal of a→b (outward for a counter-clockwise ring).</summary>
        private static void Normal(Pt a, Pt b, out double nx, out double ny)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, l = Math.Sqrt(dx * dx + dy * dy);
            nx = dy / l; ny = -dx / l;
        }

        private static double MinDistToRing(List<Pt> ring, double x, double y)
        {
            double best = double.MaxValue;
            for (int i = 0; i < ring.Count; i++)
            {
                Pt a = ring[i], b = ring[(i + 1) % ring.Count];
                double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
                double u = l2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, ((x - a.X) * dx + (y - a.Y) * dy) / l2));
                double ex = a.X + u * dx - x, ey = a.Y + u * dy - y;
                double d2 = ex * ex + ey * ey;
                if (d2 < best) best = d2;
            }
            return Math.Sqrt(best);
        }

        private struct Cut { public double T; public int Node; }

        /// <summary>
        /// Cuts a closed ring at every point where it crosses itself and re-joins the strands so each
        /// piece is a ring of its own (at each crossing the walk continues on the other strand).
        /// </summary>
        private static List<List<Pt>> SplitAtCrossings(List<Pt> ring)
        {
            int n = ring.Count;
            var cuts = new List<Cut>[n];
            var xPts = new List<Pt>();
            var twinOf = new List<int>();   // crossing occurrence → its partner occurrence
            // Segments sorted by their left end, so each only meets those overlapping in X.
            var order = new int[n];
            var lo = new double[n];
            for (int i = 0; i < n; i++) { order[i] = i; lo[i] = Math.Min(ring[i].X, ring[(i + 1) % n].X); }
            Array.Sort((double[])lo.Clone(), order);
            for (int oi = 0; oi < n; oi++)
            {
                int i = order[oi];
                Pt a = ring[i], b = ring[(i + 1) % n];
                double hiX = Math.Max(a.X, b.X);
                double loY = Math.Min(a.Y, b.Y), hiY = Math.Max(a.Y, b.Y);
                for (int oj = oi + 1; oj < n; oj++)
                {
                    int j = order[oj];
                    if (lo[j] > hiX) break;
                    if (j == (i + 1) % n || i == (j + 1) % n) continue;
                    Pt c = ring[j], e = ring[(j + 1) % n];
                    if (Math.Max(c.Y, e.Y) < loY || Math.Min(c.Y, e.Y) > hiY) continue;
                    double rx = b.X - a.X, ry = b.Y - a.Y, sx = e.X - c.X, sy = e.Y - c.Y;
                    double den = rx * sy - ry * sx;
                    if (Math.Abs(den) < 1e-15) continue;
                    double t = ((c.X - a.X) * sy - (c.Y - a.Y) * sx) / den;
                    double u = ((c.X - a.X) * ry - (c.Y - a.Y) * rx) / den;
                    // Half-open ranges count a crossing through a vertex once.
                    if (t < 0 || t >= 1 || u < 0 || u >= 1) continue;
                    int id = xPts.Count;
                    xPts.Add(new Pt(a.X + rx * t, a.Y + ry * t));
                    xPts.Add(xPts[id]);
                    twinOf.Add(id + 1); twinOf.Add(id);
                    if (cuts[i] == null) cuts[i] = new List<Cut>();
                    if (cuts[j] == null) cuts[j] = new List<Cut>();
                    cuts[i].Add(new Cut { T = t, Node = id });
                    cuts[j].Add(new Cut { T = u, Node = id + 1 });
                }
            }
            var result = new List<List<Pt>>();
            if (xPts.Count == 0) { result.Add(new List<Pt>(ring)); return result; }

            // One cyclic sequence of nodes: each vertex, then the crossings on its segment in order.
            var seqPt = new List<Pt>();
            var seqX = new List<int>();              // crossing occurrence id, or -1 for a vertex
            var posOfX = new int[xPts.Count];
            for (int i = 0; i < n; i++)
            {
                seqPt.Add(ring[i]); seqX.Add(-1);
                if (cuts[i] == null) continue;
                cuts[i].Sort((p, q) => p.T.CompareTo(q.T));
                foreach (Cut c in cuts[i]) { posOfX[c.Node] = seqPt.Count; seqPt.Add(xPts[c.Node]); seqX.Add(c.Node); }
            }
            int m = seqPt.Count;
            var used = new bool[m];   // edge k runs from node k to node k+1
            for (int s = 0; s < m; s++)
            {
                if (used[s]) continue;
                var piece = new List<Pt>();
                int k = s, guard = m + 1;
                while (!used[k] && guard-- > 0)
                {
                    used[k] = true;
                    int nx = (k + 1) % m;
                    piece.Add(seqPt[nx]);
                    k = seqX[nx] >= 0 ? posOfX[twinOf[seqX[nx]]] : nx;
                }
                result.Add(piece);
            }
            return result;
        }
    }
}
