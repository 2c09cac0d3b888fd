using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using static TorveFen.GCode.QuickParts;

namespace TorveFen.Studio
{
    /// <summary>v1.0.83 — a Part extruded to a finite SOLID. Faces are objects with
    /// stable string ids (F:top / F:bottom / F:side:N / E:top:N / E:bot:N), so later
    /// operations reference ids, not positional indexes.</summary>
    public sealed class ExtrudedBody
    {
        public Part Source;           // canonicalized outline
        public double ThicknessMm;    // user-entered

        public readonly System.Collections.Generic.List<BodyFace> Faces = new System.Collections.Generic.List<BodyFace>();
        public readonly System.Collections.Generic.List<BodyEdge> Edges = new System.Collections.Generic.List<BodyEdge>();

        public BodyFace FaceById(string id) { foreach (var f in Faces) if (f.Id == id) return f; return null; }
        public BodyEdge EdgeById(string id) { foreach (var e in Edges) if (e.Id == id) return e; return null; }

        /// <summary>Extrude a flat Part to a prism. The first canonical loop is the outer
        /// ring; the rest are holes.</summary>
        public static ExtrudedBody Extrude(Part outline2D, double thicknessMm, out string error)
        {
            error = null;
            if (outline2D == null || outline2D.Loops.Count == 0) { error = "no outline to extrude"; return null; }
            if (thicknessMm <= 0.01) { error = "thickness must be positive"; return null; }
            // Loop indexes below refer to the canonical order, so loop 0 is always the
            // largest-area ring.
            var src = CanonicalizeLoops(outline2D);
            var b = new ExtrudedBody { Source = src, ThicknessMm = thicknessMm };
            var holes = new System.Collections.Generic.List<int>();
            for (int i = 1; i < src.Loops.Count; i++) holes.Add(i);
            // Top and bottom share the same outer ring but get their own hole lists.
            b.Faces.Add(new BodyFace { Id = "F:top", Kind = BodyFace.KindTop, LoopIndex = -1, Z = thicknessMm, OuterRing = src.Loops[0], HoleLoops = holes });
            b.Faces.Add(new BodyFace { Id = "F:bottom", Kind = BodyFace.KindBottom, LoopIndex = -1, Z = 0, OuterRing = src.Loops[0], HoleLoops = new System.Collections.Generic.List<int>(holes) });
            // Every loop, outer or hole, gives one side face and a top and bottom edge, so ids run
            // F:side:0..N-1.
            for (int i = 0; i < src.Loops.Count; i++)
                b.Faces.Add(new BodyFace { Id = "F:side:" + i, Kind = BodyFace.KindSide, LoopIndex = i, Z = 0, OuterRing = src.Loops[i], HoleLoops = new System.Collections.Generic.List<int>() });
            for (int i = 0; i < src.Loops.Count; i++)
            {
                b.Edges.Add(new BodyEdge { Id = "E:top:" + i, LoopIndex = i, Z = thicknessMm, Ring = src.Loops[i] });
                b.Edges.Add(new BodyEdge { Id = "E:bot:" + i, LoopIndex = i, Z = 0, Ring = src.Loops[i] });
            }
            return b;
        }

        /// <summary>Canonical loop order: biggest area first (the solid's outer face),
        /// the rest sorted by MinX, MinY, then perimeter. Returns a NEW Part; the input
        /// is never mutated.</summary>
        public static Part CanonicalizeLoops(Part src)
        {
            var b = new Part { Name = src.Name };
            // Take the winner out once, sort the rest.
            var rest = new System.Collections.Generic.List<Loop>(src.Loops);
            // Starts at -1 so even a zero-area loop can win; on ties the earliest loop wins.
            int best = 0; double ba = -1;
            for (int i = 0; i < rest.Count; i++)
            {
                double a = Math.Abs(SignedArea(rest[i].Points));
                if (a > ba) { ba = a; best = i; }
            }
            var winner = rest[best]; rest.RemoveAt(best);
            // The sort keys give a set order for the remaining loops that does not depend on the
            // input order.
            rest.Sort(delegate(Loop x, Loop y)
            {
                int c = x.MinX.CompareTo(y.MinX); if (c != 0) return c;
                c = x.MinY.CompareTo(y.MinY); if (c != 0) return c;
                return x.Perimeter.CompareTo(y.Perimeter);
            });
            b.Loops.Add(winner);
            foreach (var l in rest) b.Loops.Add(l);
            // The canonical Part carries the same WIDTH/HEIGHT.
            b.Width = src.Width; b.Height = src.Height;
            return b;
        }
    }

    /// <summary>v1.0.83 — one face of the prism, by stable id.</summary>
    public sealed class BodyFace
    {
        public const string KindTop = "top", KindBottom = "bottom", KindSide = "side";
        public string Id;
        public string Kind;
        public int LoopIndex;   // -1 for top/bottom, else the loop it came from
        public double Z;        // top/bottom face plane Z
        public Loop OuterRing;
        public System.Collections.Generic.List<int> HoleLoops;
    }

    public sealed class BodyEdge
    {
        public string Id;       // E:top:N / E:bot:N
        public int LoopIndex;
        public double Z;
        public Loop Ring;
    }

    /// <summary>v1.0.84 — pure 2-D math, no global mutable state: project a 3-D model
    /// point to screen, then find the nearest edge / face under the cursor. No
    /// dependency on a Graphics or a bitmap.</summary>
    public static class StudioPick
    {
        public delegate PointF Projector(double x, double y, double z);

        /// <summary>Id of the nearest body edge to <paramref name="screenPt"/> within
        /// <paramref name="hitRadiusPx"/> screen pixels (null if none).</summary>
        public static string PickEdge(ExtrudedBody body, double px, double py, Projector proj, PointF screenPt, double hitRadiusPx)
        {
            // Distances are compared squared; a 6 px radius accepts d2 below 36.
            string best = null; double bd = hitRadiusPx * hitRadiusPx;
            foreach (var e in body.Edges)
            {
                var pts = e.Ring.Points;
                // Segments join consecutive points only; the closing segment from the last point
                // back to the first is not tested.
                for (int i = 1; i < pts.Count; i++)
                {
                    var a = proj(px + pts[i - 1].X, py + pts[i - 1].Y, e.Z);
                    var c = proj(px + pts[i].X, py + pts[i].Y, e.Z);
                    double dx = c.X - a.X, dy = c.Y - a.Y, l2 = dx * dx + dy * dy;
                    // Projection parameter is clamped to 0..1 so the distance is to the segment,
                    // not the infinite line; a zero-length segment uses its start point.
                    double tt = l2 < 1e-9 ? 0 : Math.Max(0, Math.Min(1, ((screenPt.X - a.X) * dx + (screenPt.Y - a.Y) * dy) / l2));
                    double ex = a.X + dx * tt - screenPt.X, ey = a.Y + dy * tt - screenPt.Y;
                    double d2 = ex * ex + ey * ey;
                    if (d2 < bd) { bd = d2; best = e.Id; }
                }
            }
            return best;
        }

        /// <summary>Face under the cursor: top face first, then sides, then bottom.
        /// No depth comparison between faces.</summary>
        public static string PickFace(ExtrudedBody body, double px, double py, Projector proj, PointF screenPt)
        {
            var top = body.FaceById("F:top");
            // Top wins whenever the point is inside it, even if a side projects over the same
            // spot.
            if (top != null && InPlanarFace(body, top, px, py, proj, screenPt)) return top.Id;
            foreach (var f in body.Faces)
            {
                if (f.Kind != BodyFace.KindSide) continue;
                if (InSideFace(f, body.ThicknessMm, px, py, proj, screenPt)) return f.Id;
            }
            var bot = body.FaceById("F:bottom");
            if (bot != null && InPlanarFace(body, bot, px, py, proj, screenPt)) return bot.Id;
            return null;
        }

        private static bool InPlanarFace(ExtrudedBody body, BodyFace f, double px, double py, Projector proj, PointF screenPt)
        {
            if (!InProjectedRing(f.OuterRing, f.Z, px, py, proj, screenPt)) return false;
            foreach (int hi in f.HoleLoops)
                if (hi >= 0 && hi < body.Source.Loops.Count && InProjectedRing(body.Source.Loops[hi], f.Z, px, py, proj, screenPt)) return false;
            return true;
        }

        private static bool InSideFace(BodyFace f, double thickness, double px, double py, Projector proj, PointF screenPt)
        {
            var pts = f.OuterRing.Points;
            for (int i = 1; i < pts.Count; i++)
            {
                var quad = new[] {
                    proj(px + pts[i - 1].X, py + pts[i - 1].Y, 0),
                    proj(px + pts[i].X, py + pts[i].Y, 0),
                    proj(px + pts[i].X, py + pts[i].Y, thickness),
                    proj(px + pts[i - 1].X, py + pts[i - 1].Y, thickness)
                };
                if (InPolygon(quad, screenPt)) return true;
            }
            return false;
        }

        private static bool InProjectedRing(Loop ring, double z, double px, double py, Projector proj, PointF screenPt)
        {
            var pts = ring.Points;
            var poly = new PointF[pts.Count];
            for (int i = 0; i < pts.Count; i++) poly[i] = proj(px + pts[i].X, py + pts[i].Y, z);
            return InPolygon(poly, screenPt);
        }

        private static bool InPolygon(PointF[] poly, PointF p)
        {
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                // Even-odd ray cast: the half-open Y test counts each vertex crossing once and
                // keeps the division away from horizontal edges.
                if (((poly[i].Y > p.Y) != (poly[j].Y > p.Y)) &&
                    (p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X))
                    inside = !inside;
            }
            return inside;
        }
    }

    /// <summary>One queued CAM operation.</summary>
    public abstract class CamOp
    {
        public string Name = "op";
        public bool Enabled = true;
        public double SafeZMm = 5.0;

        public abstract string Validate(StudioPart part);
        public abstract void Emit(StudioPart part, double clearZ, StringBuilder sb, ref double cutLenMm, ref double estMinutes);

        /// <summary>
        /// Invariant culture keeps the decimal point a dot whatever the system locale; 1.23456
        /// formats as 1.235.
        /// </summary>
        protected static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
