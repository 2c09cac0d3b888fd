/*
 * Converts typed text into closed millimetre outlines for engraving. Build validates the text and
 * height, resolves an installed font and a style it supports, and measures a capital H to find the
 * mm-per-unit scale. It then renders the whole text into a GraphicsPath, flattens the curves into
 * line segments and splits the result into closed ArtPath contours with Y pointing up. Build
 * reports rejected input through Result.Error and leaves Art null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Text;
using static TorveFen.GCode.QuickParts;

namespace TorveFen.Engrave
{
    public static class TextArt
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Em size used both for measuring the H and for rendering the text, so the measured scale
        /// applies directly to the rendered path.
        /// </summary>
        private const float EmPx = 256f;

        /// <summary>
        /// Build fills exactly one of the two fields: Art on success, Error on rejection.
        /// </summary>
        public class Result
        {
            public Artwork Art;
            public string Error;
        }

        public static Result Build(string text, string familyName, double capHeightMm, bool bold, bool italic)
        {
            Result r = new Result();
            // CR and CRLF both become a single newline, so AddString and SafeName see one
            // line-break character.
            string t = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
            if (t.Trim().Length == 0) { r.Error = "Type the text first."; return r; }
            if (capHeightMm < 1 || capHeightMm > 2000) { r.Error = "Text height " + capHeightMm.ToString("0.#", Inv) + " mm is outside 1–2000 mm."; return r; }

            FontFamily family = FindFamily(familyName);
            if (family == null) { r.Error = "Font \"" + familyName + "\" is not installed on this PC. Installed examples: " + FamilyExamples(); return r; }
            FontStyle style = (bold ? FontStyle.Bold : 0) | (italic ? FontStyle.Italic : 0);
            if (!family.IsStyleAvailable(style))
            {
                // Fallback order is: drop italic but keep bold, then plain Regular, then Italic
                // alone. For example, if bold italic is requested and the family has only Regular,
                // the first test fails and the second picks Regular.
                if (italic && family.IsStyleAvailable(bold ? FontStyle.Bold : FontStyle.Regular))
                    style = bold ? FontStyle.Bold : FontStyle.Regular;            // drop the unavailable italic
                else if (bold && family.IsStyleAvailable(FontStyle.Regular))
                    style = FontStyle.Regular;                                    // drop the unavailable bold
                else if (family.IsStyleAvailable(FontStyle.Italic))
                    style = FontStyle.Italic;
                else { r.Error = "Font \"" + family.Name + "\" has no usable style."; return r; }
            }

            // Scale so a capital H reaches the requested height: measure the design-space cap height via the GraphicsPath (GDI+ path
            // data is in world units = em size), then scale the flattened path into mm (Y-up).
            double capPx = MeasureCapPx(family, style);
            if (capPx < 1) { r.Error = "Font \"" + family.Name + "\" produced no measurable capital H outline."; return r; }
            // Millimetres per design unit. For example, a 10 mm height with a 180-unit H gives s ≈
            // 0.0556.
            double s = capHeightMm / capPx;

            Artwork art = new Artwork { Name = SafeName(t) };
            using (GraphicsPath gp = new GraphicsPath())
            {
                gp.AddString(t, family, (int)style, EmPx, new PointF(0, 0), StringFormat.GenericTypographic);
                // The tolerance is in design units, so 0.02 / s becomes about 0.02 mm after
                // scaling. With s = 0.0556 that is 0.36 units. A 2000 mm height gives s ≈ 11.1,
                // which clamps to 0.05 units, about 0.55 mm.
                float flatness = (float)Math.Max(0.05, Math.Min(2.0, 0.02 / Math.Max(1e-9, s))); // ≈0.02 mm chord error
                gp.Flatten(null, flatness);
                ExtractPaths(gp, art, s);
            }
            // Checked before Simplify and Normalize, because text made only of spaces or blank
            // glyphs yields no contours.
            if (art.Paths.Count == 0) { r.Error = "The text produced no outlines (only spaces / blank glyphs?)."; return r; }
            art.Simplify(0.01);
            art.Normalize();
            r.Art = art;
            return r;
        }

        public static string[] InstalledFamilies()
        {
            List<string> names = new List<string>();
            using (InstalledFontCollection col = new InstalledFontCollection())
                foreach (FontFamily ff in col.Families) names.Add(ff.Name);
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names.ToArray();
        }

        private static FontFamily FindFamily(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string want = name.Trim();
            using (InstalledFontCollection col = new InstalledFontCollection())
                foreach (FontFamily ff in col.Families)
                    if (string.Equals(ff.Name, want, StringComparison.OrdinalIgnoreCase)) return new FontFamily(ff.Name);
            return null;
        }

        private static string FamilyExamples()
        {
            string[] all = InstalledFamilies();
            List<string> pick = new List<string>();
            foreach (string want in new string[] { "Arial", "Times New Roman", "Segoe UI", "Verdana", "Georgia" })
                foreach (string n in all) if (n.Equals(want, StringComparison.OrdinalIgnoreCase)) { pick.Add(n); break; }
            // If none of the preferred fonts is installed, the first three names in sorted order
            // are shown instead.
            if (pick.Count == 0 && all.Length > 0) pick.AddRange(new List<string>(all).GetRange(0, Math.Min(3, all.Length)));
            return string.Join(", ", pick.ToArray());
        }

        private static double MeasureCapPx(FontFamily family, FontStyle style)
        {
            using (GraphicsPath gp = new GraphicsPath())
            {
                gp.AddString("H", family, (int)style, EmPx, new PointF(0, 0), StringFormat.GenericTypographic);
                if (gp.PointCount == 0) return 0;
                RectangleF b = gp.GetBounds();
                // The bounding-box height of the H outline is in the same design units that Build
                // later scales.
                return b.Height;
            }
        }

        // Walk each sub-path and keep it as a closed contour.
        private static void ExtractPaths(GraphicsPath gp, Artwork art, double scale)
        {
            PointF[] pts = gp.PathPoints;
            byte[] types = gp.PathTypes;
            ArtPath cur = null;
            for (int i = 0; i < pts.Length; i++)
            {
                // A Start point opens a new contour, and any contour still pending is handed to
                // Flush first.
                if ((types[i] & (byte)PathPointType.PathTypeMask) == (byte)PathPointType.Start)
                {
                    Flush(art, cur);
                    cur = new ArtPath { Closed = true };
                }
                // Covers points that arrive after a CloseSubpath without a new Start marker.
                if (cur == null) cur = new ArtPath { Closed = true };
                cur.Points.Add(new Pt(pts[i].X * scale, -pts[i].Y * scale));          // design (Y-down) -> mm Y-up
                // The close flag ends the contour. Clearing cur makes the next point begin a fresh
                // one.
                if ((types[i] & (byte)PathPointType.CloseSubpath) != 0) { Flush(art, cur); cur = null; }
            }
            Flush(art, cur);
        }

        private static void Flush(Artwork art, ArtPath p)
        {
            if (p == null) return;
            if (p.Points.Count > 1)
            {                                                                        // GDI+ glyph contours are explicitly closed: drop the trailing duplicate point
                Pt a = p.Points[0], b = p.Points[p.Points.Count - 1];
                if (Math.Abs(a.X - b.X) < 1e-9 && Math.Abs(a.Y - b.Y) < 1e-9) p.Points.RemoveAt(p.Points.Count - 1);
            }
            // Contours with fewer than three points enclose no area and are dropped.
            if (p.Points.Count >= 3) art.Paths.Add(p);
        }

        /// <summary>
        /// Keeps letters and digits, turns spaces and newlines into underscores, and skips other
        /// characters. It stops at 24 characters, counting the "text-" prefix. For example, "Hi
        /// there!" becomes "text-Hi_there".
        /// </summary>
        private static string SafeName(string text)
        {
            StringBuilder sb = new StringBuilder("text-");
            foreach (char c in text)
            {
                if (char.IsLetterOrDigit(c)) sb.Append(c);
                else if (c == ' ' || c == '\n') sb.Append('_');
                if (sb.Length >= 24) break;
            }
            return sb.ToString().TrimEnd('_');
        }
    }
}
