/*
 * Draws a halo of one-pixel rectangle outlines around r, stepping outward to radius, with alpha
 * falling off as the square of the distance and scaled by strength.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace TorveFen.Controls
{
    /// <summary>
    /// The glow-border halo: one-pixel rectangles out to the given radius, fading outward,
    /// their alpha scaled by strength.
    /// </summary>
    public static class GlowPainter
    {
        public static void DrawHalo(Graphics g, Rectangle r, Color c, float strength, int radius)
        {
            if (strength <= 0.01f || radius < 2) return;
            var oldSmooth = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.None;
            for (int off = 1; off <= radius; off++)
            {
                double fade = 1.0 - off / (double)radius;
                // With strength 1 and radius 4, offsets 1 to 3 give alpha 61, 27 and 6, while
                // offset 4 fades to 0 and is skipped.
                int a = (int)(strength * 110 * fade * fade);
                if (a <= 0) continue;
                var col = Color.FromArgb(a, c);
                using (var pen = new Pen(col))
                    g.DrawRectangle(pen, r.X - off, r.Y - off, r.Width + 2 * off - 1, r.Height + 2 * off - 1);
            }
            g.SmoothingMode = oldSmooth;
        }
    }
}
