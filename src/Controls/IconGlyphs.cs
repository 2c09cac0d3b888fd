/*
 * Defines the icon set and draws each icon as antialiased GDI+ lines, polygons, arcs and paths,
 * plus a separate one-colour hexagon mark for window titles. A caller such as HelmButton.OnPaint
 * passes a Glyph, a square rect, a size and a colour; Draw maps unit-square coordinates into that
 * rect, picks the pen width from the size, and draws the chosen shape. Both drawing methods switch
 * the Graphics to antialiasing for their own shapes and put the caller's smoothing mode back
 * afterwards. No state is kept between calls.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace TorveFen.Controls
{
    /// <summary>The app's icons: nav rail, button and state-pill glyphs.</summary>
    public enum Glyph
    {
        /// <summary>
        /// None stays 0 so a default Glyph means no icon: HelmButton checks for it before laying
        /// out icon space, and Draw returns at once for it.
        /// </summary>
        None = 0,
        Home, Control, Files, Parts, Studio, Engrave, Vision, Shepherd, Tools, Macros, Bell, Diag, Settings,
        CaretDown, StopSquare, Play, PauseBars, Warning, HomingHouse, JogCross, Diamond
    }

    /// <summary>
    /// Draws each Glyph as plain GDI+ vector shapes scaled into its rect, so icons stay sharp at
    /// any UI scale and need no image or icon-font files. Stroke width follows size (about size/9).
    /// </summary>
    public static class IconGlyphs
    {
        /// <summary>
        /// size sets only the stroke width, while rect sets placement and extent; HelmButton passes
        /// the same scaled side for both. With size 15 the pen is 15/9 ≈ 1.67 px, and any size
        /// below 9 falls back to a 1 px pen.
        /// </summary>
        public static void Draw(Graphics g, Glyph glyph, RectangleF rect, float size, Color color)
        {
            // This returns before SmoothingMode is touched, so a skipped draw leaves the Graphics
            // exactly as it came. A value that no case matches draws nothing, but still restores
            // the mode.
            if (glyph == Glyph.None || rect.Width <= 0 || rect.Height <= 0) return;
            var oldSmooth = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Width and height scale separately, so a non-square rect stretches the glyph rather
            // than letterboxing it.
            float x = rect.X, y = rect.Y, w = rect.Width, h = rect.Height;
            // Shapes are laid out on a unit square: P(0,0) is the top-left, P(1,1) the bottom-right.
            Func<float, float, PointF> P = (u, v) => new PointF(x + u * w, y + v * h);
            // Round joins and caps end each stroke in a half-circle of pen width, so the outline
            // can reach past the stated points by half a pen. The pen and brush are disposed when
            // the switch finishes.
            using (var pen = new Pen(color, Math.Max(1f, size / 9f)) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
            using (var br = new SolidBrush(color))
            {
                switch (glyph)
                {
                    case Glyph.Home:
                        g.DrawLines(pen, new[] { P(.08f, .5f), P(.5f, .1f), P(.92f, .5f) });
                        g.DrawLines(pen, new[] { P(.2f, .4f), P(.2f, .9f), P(.8f, .9f), P(.8f, .4f) });
                        g.DrawLines(pen, new[] { P(.42f, .9f), P(.42f, .65f), P(.58f, .65f), P(.58f, .9f) });
                        break;
                    case Glyph.HomingHouse:
                        g.FillPolygon(br, new[] { P(.5f, .08f), P(.95f, .5f), P(.82f, .5f), P(.82f, .92f),
                            P(.18f, .92f), P(.18f, .5f), P(.05f, .5f) });
                        break;
                    case Glyph.Control:
                        // three slider tracks with their knobs
                        for (int i = 0; i < 3; i++)
                        {
                            // The tracks sit at v = .2, .5 and .8, and the knobs sit at u = .3,
                            // .65 and .45 along them.
                            float v = .2f + i * .3f, k = new[] { .3f, .65f, .45f }[i];
                            g.DrawLine(pen, P(.08f, v), P(.92f, v));
                            // The knob's top-left corner is offset by .1 from the point (k, v),
                            // and its side is .2, so it is centred on the track. For example, the
                            // first knob spans u .2 to .4.
                            g.FillEllipse(br, new RectangleF(P(k - .1f, v - .1f), new SizeF(.2f * w, .2f * h)));
                        }
                        break;
                    case Glyph.Files:
                        // A single polyline runs from the fold's top corner around the page to
                        // (.8, .26), back up to the fold's start, then down and across to draw the
                        // crease.
                        g.DrawLines(pen, new[] { P(.6f, .06f), P(.2f, .06f), P(.2f, .94f), P(.8f, .94f), P(.8f, .26f), P(.6f, .06f), P(.6f, .26f), P(.8f, .26f) });
                        g.DrawLine(pen, P(.33f, .52f), P(.67f, .52f));
                        g.DrawLine(pen, P(.33f, .72f), P(.67f, .72f));
                        break;
                    case Glyph.Parts:
                        // an isometric block
                        g.DrawPolygon(pen, new[] { P(.5f, .06f), P(.9f, .28f), P(.9f, .72f), P(.5f, .94f), P(.1f, .72f), P(.1f, .28f) });
                        // The two inner edges meet the centre at (.5, .5), and the line below
                        // drops from there to the bottom vertex to finish the cube's near corner.
                        g.DrawLines(pen, new[] { P(.1f, .28f), P(.5f, .5f), P(.9f, .28f) });
                        g.DrawLine(pen, P(.5f, .5f), P(.5f, .94f));
                        break;
                    case Glyph.Studio:
                        // a pencil over a ruled line
                        g.DrawPolygon(pen, new[] { P(.72f, .08f), P(.92f, .28f), P(.38f, .82f), P(.12f, .88f), P(.18f, .62f) });
                        g.DrawLine(pen, P(.6f, .2f), P(.8f, .4f));
                        break;
                    case Glyph.Engrave:
                        // a V-bit touching the work surface
                        g.DrawRectangle(pen, x + .38f * w, y + .06f * h, .24f * w, .3f * h);
                        g.DrawPolygon(pen, new[] { P(.3f, .36f), P(.7f, .36f), P(.5f, .76f) });
                        g.DrawLine(pen, P(.06f, .9f), P(.94f, .9f));
                        break;
                    case Glyph.Vision:
                        using (var eye = new GraphicsPath())
                        {
                            eye.AddBezier(P(.04f, .5f), P(.3f, .12f), P(.7f, .12f), P(.96f, .5f));
                            eye.AddBezier(P(.96f, .5f), P(.7f, .88f), P(.3f, .88f), P(.04f, .5f));
                            g.DrawPath(pen, eye);
                        }
                        g.FillEllipse(br, x + .37f * w, y + .37f * h, .26f * w, .26f * h);
                        break;
                    case Glyph.Shepherd:
                        // a shepherd's crook
                        g.DrawLine(pen, P(.45f, .94f), P(.45f, .4f));
                        // The arc's ellipse spans u .45 to .85 and v .08 to .72. Starting at 180°
                        // and sweeping 180° clockwise traces its top half, beginning at (.45, .4),
                        // which is exactly the top of the shaft.
                        g.DrawArc(pen, x + .45f * w, y + .08f * h, .4f * w, .64f * h, 180, 180);
                        break;
                    case Glyph.Tools:
                        // an end mill: shank, then fluted cutting length
                        g.DrawRectangle(pen, x + .36f * w, y + .06f * h, .28f * w, .36f * h);
                        g.DrawLines(pen, new[] { P(.36f, .42f), P(.36f, .86f), P(.5f, .95f), P(.64f, .86f), P(.64f, .42f) });
                        // The flute lines rise from left to right, with each one .08 higher at its
                        // right end.
                        g.DrawLine(pen, P(.36f, .56f), P(.64f, .48f));
                        g.DrawLine(pen, P(.36f, .74f), P(.64f, .66f));
                        break;
                    case Glyph.Macros:
                        // a lightning bolt: a stored action fired at once
                        g.FillPolygon(br, new[] { P(.58f, .04f), P(.18f, .56f), P(.46f, .56f), P(.38f, .96f), P(.82f, .42f), P(.54f, .42f) });
                        break;
                    case Glyph.Bell:
                        using (var bell = new GraphicsPath())
                        {
                            // The top half of the ellipse runs from (.24, .35) to (.76, .35). A
                            // path links each added segment to the previous one, so the jump from
                            // (.9, .76) to (.1, .76) becomes the rim line.
                            bell.AddArc(x + .24f * w, y + .1f * h, .52f * w, .5f * h, 180, 180);
                            bell.AddLine(P(.76f, .35f), P(.9f, .76f));
                            bell.AddLine(P(.1f, .76f), P(.24f, .35f));
                            bell.CloseFigure();
                            g.DrawPath(pen, bell);
                        }
                        // The clapper hangs just below the rim, from v .8 to .96.
                        g.FillEllipse(br, x + .41f * w, y + .8f * h, .18f * w, .16f * h);
                        break;
                    case Glyph.Diag:
                        // a pulse trace
                        g.DrawLines(pen, new[] { P(.04f, .55f), P(.28f, .55f), P(.38f, .2f), P(.52f, .85f), P(.62f, .45f), P(.7f, .55f), P(.96f, .55f) });
                        break;
                    case Glyph.Settings:
                        // a gear: eight teeth round a ring
                        for (int i = 0; i < 8; i++)
                        {
                            // The teeth are 45° apart. Each one is a radial stroke from radius .3,
                            // on the ring, out to radius .44. For i = 2, a is 90°, giving a stroke
                            // from (.5, .8) to (.5, .94); that is the bottom tooth, because y
                            // grows downward.
                            double a = i * Math.PI / 4;
                            float c = (float)Math.Cos(a), s = (float)Math.Sin(a);
                            g.DrawLine(pen, P(.5f + .3f * c, .5f + .3f * s), P(.5f + .44f * c, .5f + .44f * s));
                        }
                        g.DrawEllipse(pen, x + .2f * w, y + .2f * h, .6f * w, .6f * h);
                        // The inner circle has radius .12 and marks the gear's bore.
                        g.DrawEllipse(pen, x + .38f * w, y + .38f * h, .24f * w, .24f * h);
                        break;
                    case Glyph.CaretDown:
                        g.FillPolygon(br, new[] { P(.15f, .32f), P(.85f, .32f), P(.5f, .72f) });
                        break;
                    case Glyph.StopSquare:
                        g.FillRectangle(br, x + .12f * w, y + .12f * h, .76f * w, .76f * h);
                        break;
                    case Glyph.Play:
                        g.FillPolygon(br, new[] { P(.2f, .08f), P(.9f, .5f), P(.2f, .92f) });
                        break;
                    case Glyph.PauseBars:
                        g.FillRectangle(br, x + .18f * w, y + .1f * h, .22f * w, .8f * h);
                        g.FillRectangle(br, x + .6f * w, y + .1f * h, .22f * w, .8f * h);
                        break;
                    case Glyph.Warning:
                        g.DrawPolygon(pen, new[] { P(.5f, .07f), P(.95f, .9f), P(.05f, .9f) });
                        g.DrawLine(pen, P(.5f, .38f), P(.5f, .6f));
                        g.FillEllipse(br, x + .44f * w, y + .7f * h, .12f * w, .12f * h);
                        break;
                    case Glyph.JogCross:
                        g.DrawLine(pen, P(.5f, .1f), P(.5f, .9f));
                        g.DrawLine(pen, P(.1f, .5f), P(.9f, .5f));
                        // Each arrowhead tip lies on the rect's edge, at 0 or 1, beyond the .1 and
                        // .9 ends of the cross lines.
                        g.FillPolygon(br, new[] { P(.5f, 0), P(.64f, .18f), P(.36f, .18f) });
                        g.FillPolygon(br, new[] { P(.5f, 1), P(.64f, .82f), P(.36f, .82f) });
                        g.FillPolygon(br, new[] { P(0, .5f), P(.18f, .36f), P(.18f, .64f) });
                        g.FillPolygon(br, new[] { P(1, .5f), P(.82f, .36f), P(.82f, .64f) });
                        break;
                    case Glyph.Diamond:
                        g.FillPolygon(br, new[] { P(.5f, .12f), P(.88f, .5f), P(.5f, .88f), P(.12f, .5f) });
                        break;
                }
            }
            // Putting the caller's mode back lets later text or fills drawn on the same Graphics
            // keep their own smoothing.
            g.SmoothingMode = oldSmooth;
        }
    }

    /// <summary>The product mark beside the window titles.</summary>
    public static class HLogo
    {
        /// <summary>
        /// Plain placeholder mark (no artwork exists): an outlined hexagon holding a solid
        /// chevron, drawn in one colour to fit rect.
        /// </summary>
        public static void DrawMark(Graphics g, RectangleF r, Color c)
        {
            // The smoothing mode is saved and restored as in IconGlyphs.Draw. The stroke is a
            // twelfth of the shorter side, so a 24 by 24 mark gets a 2 px outline, with a 1 px
            // minimum.
            var old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Func<float, float, PointF> P = (u, v) => new PointF(r.X + u * r.Width, r.Y + v * r.Height);
            using (var pen = new Pen(c, Math.Max(1f, Math.Min(r.Width, r.Height) / 12f)))
                g.DrawPolygon(pen, new[] { P(.25f, .04f), P(.75f, .04f), P(.98f, .5f), P(.75f, .96f), P(.25f, .96f), P(.02f, .5f) });
            using (var br = new SolidBrush(c))
                g.FillPolygon(br, new[] { P(.3f, .3f), P(.5f, .5f), P(.7f, .3f), P(.7f, .48f), P(.5f, .7f), P(.3f, .48f) });
            g.SmoothingMode = old;
        }
    }
}
