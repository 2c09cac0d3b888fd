using System;
using System.Collections.Generic;
using TorveFen.GCode;
using static TorveFen.GCode.QuickParts;

namespace TorveFen.Engrave
{
    /// <summary>
    /// One stroke or outline of an artwork, in mm. A closed path does NOT repeat its first point
    /// (unlike QuickParts.Loop); the wrap-around is implied.
    /// </summary>
    public class ArtPath
    {
        public bool Closed;
        public List<Pt> Points = new List<Pt>();
        public double MinX, MinY, MaxX, MaxY;

        public void ComputeBounds()
        {
            MinX = MinY = double.MaxValue;
            MaxX = MaxY = double.MinValue;
            foreach (Pt p in Points)
            {
                if (p.X < MinX) MinX = p.X;
                if (p.X > MaxX) MaxX = p.X;
                if (p.Y < MinY) MinY = p.Y;
                if (p.Y > MaxY) MaxY = p.Y;
            }
        }

        /// <summary>A copy as a QuickParts loop, with the closing duplicate when closed.</summary>
        public Loop ToLoop()
        {
            var l = new Loop();
            l.Points.AddRange(Points);
            if (Closed && Points.Count > 0) l.Points.Add(Points[0]);
            return l;
        }
    }

    /// <summary>Vector artwork for engraving: text outlines, SVG or DXF paths, in mm, Y up.</summary>
    public class Artwork
    {
        public string Name = "";
        public List<ArtPath> Paths = new List<ArtPath>();
        public double Width, Height;

        public int ClosedCount { get { int n = 0; foreach (ArtPath p in Paths) if (p.Closed) n++; return n; } }
        public int OpenCount { get { return Paths.Count - ClosedCount; } }

        /// <summary>Drops points that deviate less than <paramref name="tolMm"/> from the simplified path.</summary>
        public void Simplify(double tolMm)
        {
            foreach (ArtPath p in Paths)
            {
                List<Pt> s = DouglasPeucker(p.Points, tolMm, p.Closed);
                // A ring that would collapse below a triangle keeps its points.
                if (s.Count >= (p.Closed ? 3 : 2)) p.Points = s;
            }
        }

        /// <summary>Moves the artwork's lower-left corner to (0,0), work zero, and sets Width/Height.</summary>
        public void Normalize()
        {
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (ArtPath p in Paths)
            {
                p.ComputeBounds();
                if (p.Points.Count == 0) continue;
                minX = Math.Min(minX, p.MinX); minY = Math.Min(minY, p.MinY);
                maxX = Math.Max(maxX, p.MaxX); maxY = Math.Max(maxY, p.MaxY);
            }
            if (minX > maxX) { Width = Height = 0; return; }
            foreach (ArtPath p in Paths)
            {
                for (int i = 0; i < p.Points.Count; i++) p.Points[i] = new Pt(p.Points[i].X - minX, p.Points[i].Y - minY);
                p.ComputeBounds();
            }
            Width = maxX - minX;
            Height = maxY - minY;
        }

        /// <summary>
        /// Douglas-Peucker line simplification. With <paramref name="closed"/> the input is a ring
        /// without a closing duplicate and so is the result: it is split at the first point and the
        /// point farthest from it, and both halves are simplified.
        /// </summary>
        public static List<Pt> DouglasPeucker(List<Pt> pts, double tol, bool closed)
        {
            if (pts.Count < 3) return new List<Pt>(pts);
            var keep = new bool[pts.Count + 1];
            if (closed)
            {
                int far = 0;
                double fd = -1;
                for (int i = 1; i < pts.Count; i++)
                {
                    double d = EngraveCam.Dist(pts[0].X, pts[0].Y, pts[i].X, pts[i].Y);
                    if (d > fd) { fd = d; far = i; }
                }
                var ring = new List<Pt>(pts) { pts[0] };
                keep[0] = keep[far] = true;
                Mark(ring, 0, far, tol, keep);
                Mark(ring, far, pts.Count, tol, keep);
            }
            else
            {
                keep[0] = keep[pts.Count - 1] = true;
                Mark(pts, 0, pts.Count - 1, tol, keep);
            }
            var res = new List<Pt>();
            for (int i = 0; i < pts.Count; i++) if (keep[i]) res.Add(pts[i]);
            return res;
        }

        private static void Mark(List<Pt> pts, int a, int b, double tol, bool[] keep)
        {
            // Iterative, so a long smooth outline cannot overflow the stack.
            var stack = new Stack<KeyValuePair<int, int>>();
            stack.Push(new KeyValuePair<int, int>(a, b));
            while (stack.Count > 0)
            {
                var span = stack.Pop();
                int s = span.Key, e = span.Value;
                if (e - s < 2) continue;
                double ax = pts[s].X, ay = pts[s].Y, dx = pts[e].X - ax, dy = pts[e].Y - ay;
                double l2 = dx * dx + dy * dy;
                int idx = -1;
                double best = tol;
                for (int i = s + 1; i < e; i++)
                {
                    double px = pts[i].X - ax, py = pts[i].Y - ay;
                    double u = l2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, (px * dx + py * dy) / l2));
                    double d = Math.Sqrt((px - u * dx) * (px - u * dx) + (py - u * dy) * (py - u * dy));
                    if (d > best) { best = d; idx = i; }
                }
                if (idx < 0) continue;
                keep[idx] = true;
                stack.Push(new KeyValuePair<int, int>(s, idx));
                stack.Push(new KeyValuePair<int, int>(idx, e));
            }
        }
    }
}
