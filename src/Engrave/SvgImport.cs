/*
 * Converts an SVG file into an Artwork of millimetre paths with Y pointing up. Load reads the XML,
 * builds a top matrix from the root's width, height and viewBox, and hands the root to Walk. Walk
 * recurses through container elements, composing each element's transform with its parent's, and
 * turns each shape into ArtPath points. Path data goes through ParsePath, which tokenizes with
 * PathTokens, collects user-space points per subpath and applies the matrix only when a subpath is
 * flushed through Add. Curve and arc point counts come from the scaled size so chords stay near
 * ChordTolMm, and unsupported elements are counted into Result.Skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using static TorveFen.GCode.QuickParts;

namespace TorveFen.Engrave
{
    /// <summary>
    /// SVG → Artwork in mm, Y up. Reads path (every command, absolute and relative), rect,
    /// circle, ellipse, line, polyline and polygon under any nesting of groups with their
    /// transforms; curves are flattened to about 0.02 mm. Sizes come from the root's width/height
    /// and viewBox (unitless = px at 96 dpi). Text, images and the like are listed as skipped.
    /// </summary>
    public static class SvgImport
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Largest gap, in mm after scaling, between a flattened arc's chords and the true curve;
        /// ArcSteps sizes its steps from it.
        /// </summary>
        private const double ChordTolMm = 0.02;

        /// <summary>
        /// When Load fails it sets Error and leaves Art null; when it succeeds it sets Art and
        /// leaves Error null. Skipped may be set in both cases.
        /// </summary>
        public class Result
        {
            public Artwork Art;
            public string Error;
            /// <summary>Null, or a note of what was left out ("skipped 2 text, 1 image").</summary>
            public string Skipped;
        }

        // Elements that hold no drawing of their own and are passed over silently.
        private static readonly HashSet<string> Silent = new HashSet<string>
        {
            "defs", "title", "desc", "metadata", "style", "namedview", "script", "clipPath", "mask",
            "linearGradient", "radialGradient", "pattern", "marker", "filter", "symbol", "sodipodi:namedview"
        };

        /// <summary>2-D affine transform [a c e; b d f].</summary>
        private struct Mx
        {
            /// <summary>
            /// A point maps as x' = A·x + C·y + E and y' = B·x + D·y + F, the same order as SVG
            /// matrix(a,b,c,d,e,f).
            /// </summary>
            public double A, B, C, D, E, F;
            public static readonly Mx Id = new Mx { A = 1, D = 1 };
            /// <summary>
            /// Returns the product m × this, so the result applies this first. Example: this =
            /// translate(10,0) and m = scale(2) give E = 2·10 = 20, so (1,0) goes to (11,0) and
            /// then to (22,0).
            /// </summary>
            public Mx Then(Mx m)   // apply this, then m
            {
                return new Mx
                {
                    A = m.A * A + m.C * B, B = m.B * A + m.D * B,
                    C = m.A * C + m.C * D, D = m.B * C + m.D * D,
                    E = m.A * E + m.C * F + m.E, F = m.B * E + m.D * F + m.F
                };
            }
            public Pt Apply(double x, double y) { return new Pt(A * x + C * y + E, B * x + D * y + F); }
            /// <summary>
            /// Square root of the absolute determinant, a mean length factor: scale s gives s, and
            /// scale(4,1) gives 2. Step counts use it to turn user-space sizes into mm.
            /// </summary>
            public double Scale { get { return Math.Sqrt(Math.Abs(A * D - B * C)); } }
        }

        public static Result Load(string path)
        {
            var res = new Result();
            // No resolver is set on the document or the reader, and DTDs are ignored, so loading
            // fetches no external DTD or entity.
            var doc = new XmlDocument { XmlResolver = null };
            try
            {
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                using (var reader = XmlReader.Create(path, settings)) doc.Load(reader);
            }
            catch (Exception ex) { res.Error = "Could not read the SVG: " + ex.Message; return res; }
            XmlElement root = doc.DocumentElement;
            if (root == null || root.LocalName != "svg") { res.Error = "Not an SVG file (the root element is not <svg>)."; return res; }

            // User units → mm from width/height against the viewBox; without them a unit is a 96-dpi pixel.
            double px = Units.MmPerInch / 96;
            // sx and sy are mm per user unit, and vx, vy are the viewBox origin. By default each
            // unit is one 96-dpi pixel.
            double sx = px, sy = px, vx = 0, vy = 0;
            double[] vb = Numbers(root.GetAttribute("viewBox"));
            double wMm = Length(root.GetAttribute("width")), hMm = Length(root.GetAttribute("height"));
            // Only a four-number viewBox with a positive width and height changes the scale.
            // Without one, the width and height attributes are not used at all.
            if (vb.Length == 4 && vb[2] > 0 && vb[3] > 0)
            {
                vx = vb[0]; vy = vb[1];
                // Example: viewBox "0 0 100 50" with width="200mm" and no height gives sx =
                // 200/100 = 2, and sy falls back to sx = 2. With only a height, sx comes from the
                // height.
                sx = wMm > 0 ? wMm / vb[2] : (hMm > 0 ? hMm / vb[3] : px);
                sy = hMm > 0 ? hMm / vb[3] : sx;
            }
            // Y is flipped: SVG runs down the page, the machine runs up.
            var top = new Mx { A = sx, D = -sy, E = -vx * sx, F = vy * sy };

            var art = new Artwork { Name = Path.GetFileNameWithoutExtension(path) };
            var skipped = new SortedDictionary<string, int>(StringComparer.Ordinal);
            // The top matrix maps (x, y) to (sx·(x − vx), −sy·(y − vy)). The viewBox origin
            // therefore lands at 0,0 and Y is negated, and Walk composes every nested transform
            // onto this matrix.
            Walk(root, top, art, skipped);

            var notes = new List<string>();
            foreach (var kv in skipped) notes.Add(kv.Value + " " + kv.Key);
            res.Skipped = notes.Count > 0 ? "skipped " + string.Join(", ", notes.ToArray()) : null;
            if (art.Paths.Count == 0)
            {
                // The skip note is appended, giving for example "The SVG holds no paths or shapes
                // (skipped 3 text)."
                res.Error = "The SVG holds no paths or shapes" + (res.Skipped != null ? " (" + res.Skipped + ")" : "") + ".";
                return res;
            }
            art.Simplify(0.01);
            art.Normalize();
            res.Art = art;
            return res;
        }

        /// <summary>
        /// Visits the direct children of el. Containers recurse with their combined matrix, so
        /// transforms accumulate through any depth of nesting. Non-element nodes are passed over.
        /// </summary>
        private static void Walk(XmlElement el, Mx parent, Artwork art, SortedDictionary<string, int> skipped)
        {
            foreach (XmlNode node in el.ChildNodes)
            {
                var e = node as XmlElement;
                if (e == null) continue;
                // A hidden element drops its whole subtree. Spaces are removed from style first,
                // so "display : none" also matches.
                if (e.GetAttribute("display") == "none" || e.GetAttribute("style").Replace(" ", "").Contains("display:none")) continue;
                // The element's own transform applies first and the parent's after it.
                Mx m = Transform(e.GetAttribute("transform")).Then(parent);
                string name = e.LocalName;
                switch (name)
                {
                    case "g":
                    case "svg":
                    case "a":
                    case "switch":
                        Walk(e, m, art, skipped);
                        break;
                    case "path":
                        ParsePath(e.GetAttribute("d"), m, art);
                        break;
                    case "rect":
                        Rect(e, m, art);
                        break;
                    case "circle":
                    case "ellipse":
                        {
                            // A missing or unparsable attribute reads as 0, so a circle without r,
                            // or an ellipse lacking rx or ry, is dropped by the next check.
                            double cx = Attr(e, "cx"), cy = Attr(e, "cy");
                            double rx = name == "circle" ? Attr(e, "r") : Attr(e, "rx");
                            double ry = name == "circle" ? rx : Attr(e, "ry");
                            if (rx <= 0 || ry <= 0) break;
                            var ap = new ArtPath { Closed = true };
                            // The point count comes from the larger radius in mm. Points are
                            // evenly spaced in angle, starting at angle 0 on the +x side, and the
                            // first point is not repeated at the end.
                            int n = ArcSteps(Math.Max(rx, ry) * m.Scale, 2 * Math.PI);
                            for (int i = 0; i < n; i++)
                            {
                                double a = 2 * Math.PI * i / n;
                                ap.Points.Add(m.Apply(cx + rx * Math.Cos(a), cy + ry * Math.Sin(a)));
                            }
                            art.Paths.Add(ap);
                            break;
                        }
                    case "line":
                        {
                            // A line goes straight into art.Paths without passing through Add, so
                            // even a zero-length line is kept as two points.
                            var ap = new ArtPath();
                            ap.Points.Add(m.Apply(Attr(e, "x1"), Attr(e, "y1")));
                            ap.Points.Add(m.Apply(Attr(e, "x2"), Attr(e, "y2")));
                            art.Paths.Add(ap);
                            break;
                        }
                    case "polyline":
                    case "polygon":
                        {
                            double[] v = Numbers(e.GetAttribute("points"));
                            var ap = new ArtPath { Closed = name == "polygon" };
                            // The i + 1 < v.Length test drops an odd trailing number.
                            for (int i = 0; i + 1 < v.Length; i += 2) ap.Points.Add(m.Apply(v[i], v[i + 1]));
                            Add(art, ap);
                            break;
                        }
                    default:
                        // Silent is checked against both the local name and the prefixed name,
                        // e.g. "sodipodi:namedview".
                        if (Silent.Contains(name) || Silent.Contains(e.Name)) break;
                        int cnt;
                        skipped.TryGetValue(name, out cnt);
                        skipped[name] = cnt + 1;
                        break;
                }
            }
        }

        /// <summary>Keeps a path with enough points; a closed one loses a repeated first point.</summary>
        private static void Add(Artwork art, ArtPath ap)
        {
            // Works backwards so that RemoveAt never shifts points still to be compared. Example:
            // polygon 0,0 10,0 10,0 10,10 0,0 loses its second 10,0 and then its closing 0,0,
            // leaving three points that stay closed.
            List<Pt> v = ap.Points;
            for (int i = v.Count - 1; i > 0; i--)
                if (Math.Abs(v[i].X - v[i - 1].X) < 1e-9 && Math.Abs(v[i].Y - v[i - 1].Y) < 1e-9) v.RemoveAt(i);
            if (ap.Closed && v.Count > 1 && Math.Abs(v[0].X - v[v.Count - 1].X) < 1e-9 && Math.Abs(v[0].Y - v[v.Count - 1].Y) < 1e-9) v.RemoveAt(v.Count - 1);
            // Two points cannot enclose anything, so such a path becomes an open segment.
            if (ap.Closed && v.Count < 3) ap.Closed = false;
            if (v.Count >= 2) art.Paths.Add(ap);
        }

        private static void Rect(XmlElement e, Mx m, Artwork art)
        {
            double x = Attr(e, "x"), y = Attr(e, "y"), w = Attr(e, "width"), h = Attr(e, "height");
            if (w <= 0 || h <= 0) return;
            double rx = Attr(e, "rx"), ry = Attr(e, "ry");
            // A missing radius takes the other one's value, and each radius is then capped at half
            // the side it rounds. Example: width 10, height 4, rx 3 and no ry give ry = 3, then ry
            // = min(3, 2) = 2.
            if (rx <= 0) rx = ry;
            if (ry <= 0) ry = rx;
            rx = Math.Min(rx, w / 2); ry = Math.Min(ry, h / 2);
            var ap = new ArtPath { Closed = true };
            if (rx <= 0)
            {
                ap.Points.Add(m.Apply(x, y)); ap.Points.Add(m.Apply(x + w, y));
                ap.Points.Add(m.Apply(x + w, y + h)); ap.Points.Add(m.Apply(x, y + h));
            }
            else
            {
                // Rounded corners: a quarter ellipse at each, centre inset by the radii.
                double[] ccx = { x + w - rx, x + w - rx, x + rx, x + rx }, ccy = { y + ry, y + h - ry, y + h - ry, y + ry };
                int n = ArcSteps(Math.Max(rx, ry) * m.Scale, Math.PI / 2);
                for (int k = 0; k < 4; k++)
                    for (int i = 0; i <= n; i++)
                    {
                        // Corner k sweeps a quarter turn starting at −90° + k·90°, so in SVG
                        // coordinates the corners run top right, bottom right, bottom left, top
                        // left, and the straight sides join them. When a radius equals half a
                        // side, adjacent corner ends coincide and Add removes the duplicate.
                        double a = -Math.PI / 2 + k * Math.PI / 2 + Math.PI / 2 * i / n;
                        ap.Points.Add(m.Apply(ccx[k] + rx * Math.Cos(a), ccy[k] + ry * Math.Sin(a)));
                    }
            }
            Add(art, ap);
        }

        /// <summary>Chords for an arc of radius rMm (after scaling) so the chord error stays near ChordTolMm.</summary>
        private static int ArcSteps(double rMm, double sweep)
        {
            // The step angle is the one whose chord sags exactly ChordTolMm from the arc: r(1 −
            // cos(step/2)) = tol. Example: r = 10 mm gives a step of about 0.1265 rad, so a full
            // circle takes 50 chords. Radii at or below the tolerance use 90° steps, and the count
            // is held between 4 and 720.
            double step = rMm > ChordTolMm ? 2 * Math.Acos(1 - ChordTolMm / rMm) : Math.PI / 2;
            return Math.Max(4, Math.Min(720, (int)Math.Ceiling(Math.Abs(sweep) / step)));
        }

        private static int CurveSteps(double ctrlLenMm)
        {
            // The segment count grows with the square root of the control polygon's length in mm.
            // A 40 mm polygon gives √400 = 20 segments, a zero length still gives 2, and the cap
            // is 500.
            return Math.Max(2, Math.Min(500, (int)Math.Ceiling(Math.Sqrt(ctrlLenMm * 10))));
        }

        // ------------------------------------------------------------ path data

        private static void ParsePath(string d, Mx m, Artwork art)
        {
            // Walks the d string command by command, keeping the current point, the subpath start
            // and the last control point in user units. Points of the open subpath gather in pts
            // and only pass through m when flush hands them to Add. A subpath cut short by a parse
            // failure is still flushed at the end.
            var tok = new PathTokens(d ?? "");
            double cx = 0, cy = 0, sx = 0, sy = 0;       // current point, subpath start
            double lcx = 0, lcy = 0;                     // last control point for S/T
            char prev = ' ';
            // cur is null while no subpath is open. Start uses this to tell that a drawing command
            // after Z must begin again at the old start point.
            ArtPath cur = null;
            var pts = new List<Pt>();                    // user-space points of the open subpath
            Action flush = () =>
            {
                if (cur != null) { foreach (Pt p in pts) cur.Points.Add(m.Apply(p.X, p.Y)); Add(art, cur); }
                cur = null; pts = new List<Pt>();
            };
            char cmd = ' ';
            while (tok.More)
            {
                // When no new letter appears, the previous command repeats for the next numbers.
                // Numbers before any command end the parse, and extra pairs after a moveto become
                // linetos of the same case.
                if (tok.AtCommand) cmd = tok.Command();
                else if (cmd == ' ') break;
                else if (cmd == 'M') cmd = 'L';          // extra pairs after M are line-tos
                else if (cmd == 'm') cmd = 'l';
                bool rel = char.IsLower(cmd);
                // Relative commands offset every coordinate of the segment, control points
                // included, by the current point as it stood before the segment.
                double ox = rel ? cx : 0, oy = rel ? cy : 0;
                switch (char.ToUpperInvariant(cmd))
                {
                    case 'M':
                        // A moveto closes off the previous subpath and opens a new one. Its first
                        // point is also the start that Z returns to.
                        flush();
                        cx = ox + tok.Num(); cy = oy + tok.Num();
                        sx = cx; sy = cy;
                        cur = new ArtPath();
                        pts.Add(new Pt(cx, cy));
                        break;
                    case 'Z':
                        if (cur != null) { cur.Closed = true; flush(); }
                        cx = sx; cy = sy;
                        if (tok.More && !tok.AtCommand) tok.Skip();   // Z takes no numbers
                        break;
                    case 'L':
                        cx = ox + tok.Num(); cy = oy + tok.Num();
                        Line(ref cur, pts, sx, sy, cx, cy);
                        break;
                    case 'H':
                        cx = ox + tok.Num();
                        Line(ref cur, pts, sx, sy, cx, cy);
                        break;
                    case 'V':
                        cy = oy + tok.Num();
                        Line(ref cur, pts, sx, sy, cx, cy);
                        break;
                    case 'C':
                    case 'S':
                        {
                            double x1, y1;
                            // For S, the first control point is the previous second control point
                            // mirrored through the current point, but only when the previous
                            // command was C or S. Otherwise it is the current point. Example:
                            // current point 10,0 and last control point 8,2 give 12,−2.
                            if (char.ToUpperInvariant(cmd) == 'C') { x1 = ox + tok.Num(); y1 = oy + tok.Num(); }
                            else if ("CcSs".IndexOf(prev) >= 0) { x1 = 2 * cx - lcx; y1 = 2 * cy - lcy; }
                            else { x1 = cx; y1 = cy; }
                            double x2 = ox + tok.Num(), y2 = oy + tok.Num(), x = ox + tok.Num(), y = oy + tok.Num();
                            Start(ref cur, pts, sx, sy);
                            // The step count uses the control polygon's length in mm, which is
                            // never shorter than the curve itself. Points start at i = 1 because t
                            // = 0 is the current point, already in pts.
                            double len = (Math.Sqrt((x1 - cx) * (x1 - cx) + (y1 - cy) * (y1 - cy)) + Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1))
                                          + Math.Sqrt((x - x2) * (x - x2) + (y - y2) * (y - y2))) * m.Scale;
                            int n = CurveSteps(len);
                            for (int i = 1; i <= n; i++)
                            {
                                double t = (double)i / n, u = 1 - t;
                                pts.Add(new Pt(u * u * u * cx + 3 * u * u * t * x1 + 3 * u * t * t * x2 + t * t * t * x,
                                               u * u * u * cy + 3 * u * u * t * y1 + 3 * u * t * t * y2 + t * t * t * y));
                            }
                            lcx = x2; lcy = y2; cx = x; cy = y;
                            break;
                        }
                    case 'Q':
                    case 'T':
                        {
                            double x1, y1;
                            // T mirrors the previous Q or T control point in the same way. lcx,
                            // lcy store the control point actually used, even for T, so a run of T
                            // commands chains on from one another.
                            if (char.ToUpperInvariant(cmd) == 'Q') { x1 = ox + tok.Num(); y1 = oy + tok.Num(); }
                            else if ("QqTt".IndexOf(prev) >= 0) { x1 = 2 * cx - lcx; y1 = 2 * cy - lcy; }
                            else { x1 = cx; y1 = cy; }
                            double x = ox + tok.Num(), y = oy + tok.Num();
                            Start(ref cur, pts, sx, sy);
                            double len = (Math.Sqrt((x1 - cx) * (x1 - cx) + (y1 - cy) * (y1 - cy)) + Math.Sqrt((x - x1) * (x - x1) + (y - y1) * (y - y1))) * m.Scale;
                            int n = CurveSteps(len);
                            for (int i = 1; i <= n; i++)
                            {
                                double t = (double)i / n, u = 1 - t;
                                pts.Add(new Pt(u * u * cx + 2 * u * t * x1 + t * t * x, u * u * cy + 2 * u * t * y1 + t * t * y));
                            }
                            lcx = x1; lcy = y1; cx = x; cy = y;
                            break;
                        }
                    case 'A':
                        {
                            // Negative radii are made positive. Each flag is read as a single 0 or
                            // 1 character, so the packed form "a5 5 0 1120 0" reads large = 1,
                            // sweep = 1 and then x = 20.
                            double rx = Math.Abs(tok.Num()), ry = Math.Abs(tok.Num()), rot = tok.Num();
                            bool large = tok.Flag(), sweep = tok.Flag();
                            double x = ox + tok.Num(), y = oy + tok.Num();
                            Start(ref cur, pts, sx, sy);
                            Arc(pts, cx, cy, rx, ry, rot, large, sweep, x, y, m.Scale);
                            cx = x; cy = y;
                            break;
                        }
                    default:
                        // An unknown letter sets Failed, which ends the parse at the check below;
                        // the points gathered so far are still flushed.
                        tok.Skip();
                        break;
                }
                // A number that failed to parse also stops here. Num returned 0 for it, so the
                // segment just built may use a 0 coordinate.
                if (tok.Failed) break;
                prev = cmd;
            }
            flush();
        }

        private static void Start(ref ArtPath cur, List<Pt> pts, double sx, double sy)
        {
            // A drawing command right after Z starts a new subpath at the old start point.
            if (cur == null) { cur = new ArtPath(); pts.Add(new Pt(sx, sy)); }
        }

        private static void Line(ref ArtPath cur, List<Pt> pts, double sx, double sy, double x, double y)
        {
            Start(ref cur, pts, sx, sy);
            pts.Add(new Pt(x, y));
        }

        /// <summary>SVG endpoint arc → centre form (SVG 1.1 implementation notes F.6.5), flattened.</summary>
        private static void Arc(List<Pt> pts, double x1, double y1, double rx, double ry, double rotDeg, bool large, bool sweep, double x2, double y2, double scale)
        {
            // Zero radii or coincident endpoints reduce the arc to a straight line to the end
            // point.
            if (rx < 1e-12 || ry < 1e-12 || (Math.Abs(x1 - x2) < 1e-12 && Math.Abs(y1 - y2) < 1e-12)) { pts.Add(new Pt(x2, y2)); return; }
            double phi = rotDeg * Math.PI / 180, cp = Math.Cos(phi), sp = Math.Sin(phi);
            double dx = (x1 - x2) / 2, dy = (y1 - y2) / 2;
            double x1p = cp * dx + sp * dy, y1p = -sp * dx + cp * dy;
            // Radii too small for the endpoints grow until they just reach.
            double lam = x1p * x1p / (rx * rx) + y1p * y1p / (ry * ry);
            // lam > 1 means no ellipse with these radii passes through both points. Scaling both
            // radii by √lam makes the chord a diameter, so num below becomes 0.
            if (lam > 1) { rx *= Math.Sqrt(lam); ry *= Math.Sqrt(lam); }
            double num = rx * rx * ry * ry - rx * rx * y1p * y1p - ry * ry * x1p * x1p;
            double den = rx * rx * y1p * y1p + ry * ry * x1p * x1p;
            // The centre can lie on either side of the chord; it takes the minus sign when the
            // large-arc and sweep flags are equal. Math.Max(0, …) keeps a tiny negative value from
            // rounding out of Sqrt.
            double co = Math.Sqrt(Math.Max(0, num / den)) * (large == sweep ? -1 : 1);
            double cxp = co * rx * y1p / ry, cyp = -co * ry * x1p / rx;
            double cx = cp * cxp - sp * cyp + (x1 + x2) / 2, cy = sp * cxp + cp * cyp + (y1 + y2) / 2;
            // The angles are measured after dividing by the radii, so they are ellipse parameters,
            // not geometric angles.
            double t1 = Math.Atan2((y1p - cyp) / ry, (x1p - cxp) / rx);
            double t2 = Math.Atan2((-y1p - cyp) / ry, (-x1p - cxp) / rx);
            double dt = t2 - t1;
            // sweep = 1 forces a positive sweep and sweep = 0 a negative one. Example: 0,0 to 10,0
            // with r = 5, large 0 and sweep 1 give centre 5,0, t1 = π and t2 = 0, so dt = −π
            // becomes π and the points run through y = 5·sin t ≤ 0.
            if (sweep && dt < 0) dt += 2 * Math.PI;
            if (!sweep && dt > 0) dt -= 2 * Math.PI;
            int n = ArcSteps(Math.Max(rx, ry) * scale, dt);
            for (int i = 1; i <= n; i++)
            {
                double t = t1 + dt * i / n;
                double ex = rx * Math.Cos(t), ey = ry * Math.Sin(t);
                // The last point is the exact end point rather than a computed one, so rounding
                // leaves no gap before the next segment.
                pts.Add(i == n ? new Pt(x2, y2) : new Pt(cp * ex - sp * ey + cx, sp * ex + cp * ey + cy));
            }
        }

        /// <summary>Reads path data: command letters, numbers in any SVG spelling ("1.5.5", "-1-2", "1e-3") and packed arc flags.</summary>
        private sealed class PathTokens
        {
            private readonly string _s;
            private int _i;
            /// <summary>
            /// Failed stays set once raised: More then returns false and the callers stop.
            /// </summary>
            public bool Failed;

            public PathTokens(string s) { _s = s; }

            private void Sep() { while (_i < _s.Length && (char.IsWhiteSpace(_s[_i]) || _s[_i] == ',')) _i++; }
            public bool More { get { Sep(); return _i < _s.Length && !Failed; } }
            public bool AtCommand { get { Sep(); return _i < _s.Length && char.IsLetter(_s[_i]) && _s[_i] != 'e' && _s[_i] != 'E'; } }
            public char Command() { Sep(); return _s[_i++]; }
            public void Skip() { Failed = true; }

            public double Num()
            {
                Sep();
                int st = _i;
                if (_i < _s.Length && (_s[_i] == '+' || _s[_i] == '-')) _i++;
                bool dot = false;
                // At most one dot is taken and a sign only at the start, so "1.5.5" reads as 1.5
                // then .5, and "-1-2" reads as −1 then −2.
                while (_i < _s.Length && (char.IsDigit(_s[_i]) || (_s[_i] == '.' && !dot))) { if (_s[_i] == '.') dot = true; _i++; }
                // An e is consumed only when digits follow it, so "1e-3" is a single number while
                // a bare e is left unread.
                if (_i < _s.Length && (_s[_i] == 'e' || _s[_i] == 'E'))
                {
                    int e = _i + 1;
                    if (e < _s.Length && (_s[e] == '+' || _s[e] == '-')) e++;
                    if (e < _s.Length && char.IsDigit(_s[e])) { _i = e; while (_i < _s.Length && char.IsDigit(_s[_i])) _i++; }
                }
                double v;
                // An empty or sign-only token, as when a letter stands where a number is expected,
                // fails TryParse, sets Failed and yields 0.
                if (!double.TryParse(_s.Substring(st, _i - st), NumberStyles.Float, Inv, out v)) { Failed = true; return 0; }
                return v;
            }

            public bool Flag()
            {
                Sep();
                if (_i < _s.Length && (_s[_i] == '0' || _s[_i] == '1')) return _s[_i++] == '1';
                Failed = true;
                return false;
            }
        }

        // ------------------------------------------------------------ attributes

        private static double Attr(XmlElement e, string name)
        {
            // A trailing "px" is stripped. Any other unit, a percentage or a missing attribute
            // fails to parse and reads as 0.
            double v;
            string s = e.GetAttribute(name).Trim();
            if (s.EndsWith("px")) s = s.Substring(0, s.Length - 2);
            return double.TryParse(s, NumberStyles.Float, Inv, out v) ? v : 0;
        }

        private static double[] Numbers(string s)
        {
            var res = new List<double>();
            var tok = new PathTokens(s ?? "");
            // Stops at the first token that is not a number and returns the numbers read before
            // it; viewBox, points and transform arguments all go through here.
            while (tok.More) { double v = tok.Num(); if (tok.Failed) break; res.Add(v); }
            return res.ToArray();
        }

        /// <summary>An SVG length in mm ("210mm", "8.5in", "300" = px); 0 when absent or a percentage.</summary>
        private static double Length(string s)
        {
            s = (s ?? "").Trim();
            if (s.Length == 0 || s.EndsWith("%")) return 0;
            string[] units = { "mm", "cm", "in", "pt", "pc", "px" };
            // Each factor is mm per unit of the suffix at the same index. Every suffix is two
            // letters, which the Substring below relies on. Example: "8.5in" gives 8.5 ×
            // MmPerInch, while "300" counts as 300 px.
            double[] mm = { 1, 10, Units.MmPerInch, Units.MmPerInch / 72, Units.MmPerInch / 6, Units.MmPerInch / 96 };
            double f = Units.MmPerInch / 96;
            for (int i = 0; i < units.Length; i++)
                if (s.EndsWith(units[i], StringComparison.OrdinalIgnoreCase)) { f = mm[i]; s = s.Substring(0, s.Length - 2); break; }
            double v;
            return double.TryParse(s.Trim(), NumberStyles.Float, Inv, out v) ? v * f : 0;
        }

        /// <summary>A transform list: matrix, translate, scale, rotate, skewX, skewY, applied left to right.</summary>
        private static Mx Transform(string s)
        {
            // Reads name(args) groups one after another. An unknown name, a matrix without exactly
            // six arguments, or any other entry with no arguments contributes the identity.
            Mx m = Mx.Id;
            if (string.IsNullOrEmpty(s)) return m;
            int i = 0;
            while (i < s.Length)
            {
                int open = s.IndexOf('(', i);
                if (open < 0) break;
                int close = s.IndexOf(')', open);
                if (close < 0) break;
                string name = s.Substring(i, open - i).Trim(' ', ',', '\t', '\n', '\r');
                double[] a = Numbers(s.Substring(open + 1, close - open - 1));
                Mx t = Mx.Id;
                switch (name)
                {
                    case "matrix": if (a.Length == 6) t = new Mx { A = a[0], B = a[1], C = a[2], D = a[3], E = a[4], F = a[5] }; break;
                    case "translate": if (a.Length >= 1) t = new Mx { A = 1, D = 1, E = a[0], F = a.Length > 1 ? a[1] : 0 }; break;
                    case "scale": if (a.Length >= 1) t = new Mx { A = a[0], D = a.Length > 1 ? a[1] : a[0] }; break;
                    case "rotate":
                        if (a.Length >= 1)
                        {
                            double r = a[0] * Math.PI / 180, c = Math.Cos(r), sn = Math.Sin(r);
                            t = new Mx { A = c, B = sn, C = -sn, D = c };
                            // rotate(a, cx, cy) turns about cx, cy: translate by −cx, −cy, rotate,
                            // then translate back.
                            if (a.Length == 3)
                                t = new Mx { A = 1, D = 1, E = -a[1], F = -a[2] }.Then(t).Then(new Mx { A = 1, D = 1, E = a[1], F = a[2] });
                        }
                        break;
                    case "skewX": if (a.Length >= 1) t = new Mx { A = 1, C = Math.Tan(a[0] * Math.PI / 180), D = 1 }; break;
                    case "skewY": if (a.Length >= 1) t = new Mx { A = 1, B = Math.Tan(a[0] * Math.PI / 180), D = 1 }; break;
                }
                // "a b" means apply b first, then a: the later transform is innermost.
                m = t.Then(m);
                i = close + 1;
            }
            // Example: "translate(10,0) scale(2)" composes to scale first and translate second, so
            // (1,0) maps to (2,0) and then to (12,0).
            return m;
        }
    }
}
