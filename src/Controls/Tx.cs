using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace TorveFen.Controls
{
    /// <summary>
    /// Shared text helpers: antialiased glyphs drawn on a whole-pixel baseline with
    /// an optional per-glyph advance.
    /// </summary>
    public static class Tx
    {
        /// <summary>
        /// The format is per thread because StringFormat instances are not safe to share across
        /// threads. Each UI thread gets its own clone.
        /// </summary>
        [ThreadStatic] static StringFormat _fmt;

        /// <summary>
        /// The layout format: a per-thread copy of GenericTypographic that also measures
        /// trailing spaces, so centring accounts for them and Measure agrees with what is drawn.
        /// </summary>
        public static StringFormat Fmt
        {
            get
            {
                if (_fmt == null)
                {
                    _fmt = (StringFormat)StringFormat.GenericTypographic.Clone();
                    _fmt.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                }
                return _fmt;
            }
        }

        public static void Prep(Graphics g)
        {
            // Every text path sets this before drawing, so the glyph hint never depends on the
            // caller's Graphics state.
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit; // Smoothed.
        }

        /// <summary>
        /// Per-glyph advance measurement: sum of each glyph's own advance plus
        /// spacing between glyphs. spacing==0 measures the string atomically.
        /// </summary>
        public static SizeF Measure(Graphics g, string s, Font f, float spacing)
        {
            if (string.IsNullOrEmpty(s)) return SizeF.Empty;
            // Below 0.01 spacing counts as none, matching Draw's threshold, so measured width and
            // drawn width use the same path.
            if (spacing <= 0.01f) return g.MeasureString(s, f, PointF.Empty, Fmt);
            float w = 0, h = 0;
            foreach (char c in s)
            {
                var sz = g.MeasureString(c.ToString(), f, PointF.Empty, Fmt);
                w += sz.Width + spacing;
                h = Math.Max(h, sz.Height);
            }
            // Spacing goes between glyphs only, so one trailing amount is removed. Three glyphs 10
            // px wide at spacing 2 measure 34 px.
            return new SizeF(w - spacing, h);
        }

        /// <summary>
        /// Truncates s with an ellipsis so the result measures at most maxW with the given
        /// per-glyph spacing. Returns "" when not even the ellipsis fits. Intended for one
        /// logical LINE — the caller splits text on '\n' and fits each line separately, since
        /// a newline passed through here would land in the middle of the single-line output.
        /// </summary>
        public static string Fit(Graphics g, string s, Font f, float spacing, float maxW)
        {
            // A zero or negative width would fit nothing, not even the ellipsis.
            if (maxW <= 0f) return "";
            if (string.IsNullOrEmpty(s) || Measure(g, s, f, spacing).Width <= maxW) return s;

            // Binary search over the prefix length: the widest s.Substring(0, n) + "…"
            // that still fits.
            int lo = 0, hi = s.Length - 1, best = 0;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                // Trims trailing spaces before appending the ellipsis, so text never ends with a
                // space before "…".
                string candidate = s.Substring(0, mid).TrimEnd() + "…";
                if (Measure(g, candidate, f, spacing).Width <= maxW)
                {
                    best = mid;
                    lo = mid + 1;
                }
                else
                {
                    hi = mid - 1;
                }
            }

            string result = s.Substring(0, best).TrimEnd() + "…";
            // best 0 was never measured by the search, so the bare ellipsis is re-checked here. If
            // even that is too wide, the result is "".
            return Measure(g, result, f, spacing).Width <= maxW ? result : "";
        }

        /// <summary>
        /// Wraps s to maxW by measuring with the Fmt format and the per-glyph spacing — the same
        /// layout Draw uses. Words wider than maxW are hard-wrapped at the widest prefix that fits.
        /// </summary>
        public static List<string> Wrap(Graphics g, string s, Font f, float maxW, float spacing = 0)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(s) || maxW <= 0f) return result;
            // Removes carriage returns so that CRLF and LF text wrap identically. Each source line
            // wraps independently.
            foreach (string raw in s.Replace("\r", "").Split('\n'))
            {
                // Keeps blank source lines as empty entries, preserving paragraph gaps.
                if (raw.Length == 0) { result.Add(""); continue; }
                string line = "";
                foreach (string w in raw.Split(' '))
                {
                    // Runs of spaces produce empty words. Skipping them collapses spacing to
                    // single spaces.
                    if (w.Length == 0) continue;
                    string cand = line.Length == 0 ? w : line + " " + w;
                    if (Measure(g, cand, f, spacing).Width <= maxW) { line = cand; continue; }
                    if (line.Length > 0) { result.Add(line); line = ""; }
                    if (Measure(g, w, f, spacing).Width <= maxW) { line = w; continue; }
                    // A word wider than the field: hard-wrap it at the widest prefix that fits.
                    string rest = w;
                    while (rest.Length > 0 && Measure(g, rest, f, spacing).Width > maxW)
                    {
                        // best starts at 1, so at least one character is always taken and the loop
                        // always progresses, even if a single character is wider than maxW.
                        int lo = 1, hi = rest.Length, best = 1;
                        while (lo <= hi)
                        {
                            int mid = (lo + hi) / 2;
                            if (Measure(g, rest.Substring(0, mid), f, spacing).Width <= maxW) { best = mid; lo = mid + 1; }
                            else hi = mid - 1;
                        }
                        result.Add(rest.Substring(0, best));
                        rest = rest.Substring(best);
                    }
                    // The tail that fits continues the current line, so following words can join
                    // it.
                    line = rest;
                }
                if (line.Length > 0) result.Add(line);
            }
            return result;
        }

        public static void Draw(Graphics g, string s, Font f, Color col, float x, float y, float spacing)
        {
            if (string.IsNullOrEmpty(s)) return;
            // The x position is rounded per glyph as well, so every glyph starts on a whole pixel.
            float by = (float)Math.Round(y); // Whole-pixel baseline — no seam slivers.
            using (var b = new SolidBrush(col))
            {
                if (spacing <= 0.01f)
                {
                    g.DrawString(s, f, b, (float)Math.Round(x), by, Fmt);
                }
                else
                {
                    float cx = x;
                    foreach (char c in s)
                    {
                        string cs = c.ToString();
                        g.DrawString(cs, f, b, (float)Math.Round(cx), by, Fmt);
                        // Advances by the unrounded cx, so rounding does not accumulate across the
                        // string and the total width matches Measure.
                        cx += g.MeasureString(cs, f, PointF.Empty, Fmt).Width + spacing;
                    }
                }
            }
        }

        /// <summary>Draws text centred/left/right inside rc (vertically centred), optionally nudged.</summary>
        public static SizeF DrawIn(Graphics g, string s, Font f, Color col, RectangleF rc,
                                   HAlign align = HAlign.Center, float spacing = 0f, float dy = 0f)
        {
            SizeF ts = Measure(g, s, f, spacing);
            float left = align == HAlign.Right ? rc.Right - ts.Width
                       : align == HAlign.Left ? rc.Left
                       : rc.Left + (rc.Width - ts.Width) / 2f;
            // dy shifts the text vertically only. The returned size is unaffected by that shift.
            float top = rc.Top + (rc.Height - ts.Height) / 2f + dy;
            Draw(g, s, f, col, left, top, spacing);
            return ts;
        }

        /// <summary>
        /// Draws text with a halo around it: eight offset copies at 1/3, 2/3 and full radius,
        /// in the glow colour at decreasing alpha outward.
        /// </summary>
        public static void DrawGlow(Graphics g, string s, Font f, Color col, Color glow,
                                    RectangleF rc, HAlign align, float spacing, float radius)
        {
            SizeF ts = Measure(g, s, f, spacing);
            float left = align == HAlign.Right ? rc.Right - ts.Width
                       : align == HAlign.Left ? rc.Left
                       : rc.Left + (rc.Width - ts.Width) / 2f;
            float top = rc.Top + (rc.Height - ts.Height) / 2f;
            // Rounds the anchor once, so all halo copies are placed relative to the same
            // whole-pixel origin as the final text.
            left = (float)Math.Round(left);
            top = (float)Math.Round(top);
            // Outer rims are drawn first, so the brighter inner rims and then the text land on
            // top.
            for (int rim = 3; rim >= 1; rim--)
            {
                // Rims sit at radius/3, 2radius/3 and radius, each at least 1 px. With radius 6
                // they fall at 2, 4 and 6 px.
                float rr = Math.Max(1f, radius * rim / 3f);
                double fade = 1.0 - (rim - 1) / 3.0;
                // rim 3 gives alpha 3, rim 2 gives 13, and rim 1 gives 30. Copies whose alpha
                // would be 0 are skipped.
                int a = (int)(30 * fade * fade);
                if (a <= 0) continue;
                var c = Color.FromArgb(a, glow);
                // Diagonal copies use rr·√½ so that they lie on the same circle as the axis
                // copies.
                float d = rr * 0.7071f;
                Draw(g, s, f, c, left - rr, top, spacing);
                Draw(g, s, f, c, left + rr, top, spacing);
                Draw(g, s, f, c, left, top - rr, spacing);
                Draw(g, s, f, c, left, top + rr, spacing);
                Draw(g, s, f, c, left - d, top - d, spacing);
                Draw(g, s, f, c, left + d, top - d, spacing);
                Draw(g, s, f, c, left - d, top + d, spacing);
                Draw(g, s, f, c, left + d, top + d, spacing);
            }
            Draw(g, s, f, col, left, top, spacing);
        }
    }
}
