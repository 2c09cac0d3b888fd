/*
 * Paints a flat owner-drawn button or plain text block from its own colour and state fields. Mouse
 * handlers set _hover and _down and invalidate. OnPaint then picks one look in a fixed order
 * (disabled, pressed or latched, gradient, hover, plain), draws the border, and lays out the text
 * through DrawMultiLine or, for vertical text, as a single rotated string. The Fnt font is cached
 * and rebuilt only when TextPx moves.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>Owner-drawn flat button matching the production app palette. No hover ripple.</summary>
    public class FlatButton : Control
    {
        int _borderWidth = 0;
        bool _latched = false;

        // ── Rendering options (Tx.Prep'd text, pixel font sizes, vertical text…)
        public bool GradientBkgnd = false;   // vertical brightness gradient over BgColor
        /// <summary>
        /// In the code, IsLabel stops hover and press tracking and skips the disabled look. The
        /// background is still filled from BgColor, flat or as a gradient.
        /// </summary>
        public bool IsLabel = false;         // plain text: no fill/border/hover/press
        public HAlign Align = HAlign.Center;
        public bool TextGlow = false;        // a few +pixel glow behind the text in TextGlowColor
        public bool VerticalText = false;    // text rotated 90° CCW
        bool _hover = false, _down = false;
        Font _font;

        /// <summary>Button background color.</summary>
        public Color BgColor
        {
            get { return _bgColor; }
            set { if (_bgColor != value) { _bgColor = value; Invalidate(); } }
        }

        /// <summary>Button text color.</summary>
        public Color TextColor
        {
            get { return _textColor; }
            set { if (_textColor != value) { _textColor = value; Invalidate(); } }
        }

        /// <summary>Border color. Transparent (Color.Empty) means no border.</summary>
        public Color BorderColor
        {
            get { return _borderColor; }
            set { if (_borderColor != value) { _borderColor = value; Invalidate(); } }
        }
        /// <summary>
        /// PressedBg also drives the hover fill, which is the per-channel midpoint between BgColor
        /// and this colour.
        /// </summary>
        public Color PressedBg = Theme.FromHex("3A2D10");
        public Color PressedText = Theme.Amber;

        private Color _bgColor = Theme.MachineRowBg;
        private Color _textColor = Theme.Text;
        private Color _borderColor = Color.Empty;

        public float TextPx = 15f;
        public Color TextGlowColor = Theme.Green;

        private Font Fnt
        {
            get
            {
                // The font is recreated only when its size differs from TextPx by more than 0.1,
                // and the old one is disposed first. Setting TextPx to the same value therefore
                // does not build a new font.
                if (_font == null || Math.Abs(_font.Size - TextPx) > 0.1f)
                {
                    if (_font != null) _font.Dispose();
                    _font = Theme.SairaPx(TextPx, FontStyle.Bold);
                }
                return _font;
            }
        }

        /// <summary>Border thickness in pixels. 0 means no border.</summary>
        public int BorderWidth
        {
            get { return _borderWidth; }
            set { if (_borderWidth != value) { _borderWidth = value; Invalidate(); } }
        }

        /// <summary>Latched state — drawn as pressed while set.</summary>
        public bool Latched
        {
            get { return _latched; }
            set { if (_latched != value) { _latched = value; Invalidate(); } }
        }

        public FlatButton()
        {
            // UserPaint with AllPaintingInWmPaint and OptimizedDoubleBuffer routes all drawing
            // through OnPaint into a back buffer, and ResizeRedraw repaints on every size change.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
        }

        /// <summary>Blend a colour towards another, t∈[0,1] (0 = a, 1 = b)</summary>
        public static Color Blend(Color a, Color b, float t)
        {
            // Blends each RGB channel with rounding and returns an opaque colour, ignoring the
            // alpha of both inputs. Black to white at t 0.5 gives 127.5 + 0.5 = 128 per channel.
            return Color.FromArgb(
                (int)(a.R + (b.R - a.R) * t + 0.5f),
                (int)(a.G + (b.G - a.G) * t + 0.5f),
                (int)(a.B + (b.B - a.B) * t + 0.5f));
        }

        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

        protected override void OnMouseEnter(EventArgs e) { if (!IsLabel) { _hover = true; Invalidate(); } base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears _down, so dragging off while held drops the pressed look before the
        /// button is released.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { if (_hover || _down) { _hover = false; _down = false; Invalidate(); } base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (!IsLabel && e.Button == MouseButtons.Left) { _down = true; Invalidate(); }
            base.OnMouseDown(e);
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (_down) { _down = false; Invalidate(); }
            base.OnMouseUp(e);
        }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Rectangle rc = ClientRectangle;

            // Latched draws the same as a held mouse button, and labels never show pressed.
            bool showPressed = !IsLabel && (_down || Latched);

            Color txt;
            // The disabled look uses fixed dark colours and returns early, so it ignores Latched,
            // hover, gradient, glow and vertical text.
            if (!Enabled && !IsLabel)
            {
                // Disabled: dark fill, muted border, muted text.
                using (var disBg = new SolidBrush(Theme.FromHex("16181B"))) g.FillRectangle(disBg, rc);
                // Each pass draws a 1 px outline one pixel further in. BorderWidth 2 on a 100×40
                // control draws (0,0,99,39) then (1,1,97,37).
                if (BorderWidth > 0 && !BorderColor.IsEmpty)
                    using (var disPen = new Pen(Theme.FromHex("23262B")))
                        for (int i = 0; i < BorderWidth; i++)
                            g.DrawRectangle(disPen, rc.X + i, rc.Y + i, rc.Width - 1 - 2 * i, rc.Height - 1 - 2 * i);
                if (!string.IsNullOrEmpty(Text)) { Tx.Prep(g); DrawMultiLine(g, rc, Theme.FromHex("4A4F57")); }
                return;
            }

            // Pressed takes priority over gradient and hover, and uses PressedText in place of
            // TextColor.
            if (showPressed)
            {
                using (var b = new SolidBrush(PressedBg)) g.FillRectangle(b, rc);
                txt = PressedText;
            }
            else if (GradientBkgnd)
            {
                using (var b = new SolidBrush(BgColor)) g.FillRectangle(b, rc);
                int bw = BorderWidth > 0 ? BorderWidth : 1;
                // The gradient fills the body inset by the border width, at least 1 px, on top of
                // a flat BgColor fill that shows at the edge.
                Rectangle body = Rectangle.Inflate(rc, -bw, -bw);
                double bright = (_hover ? 1.12 : 1.0);
                for (int yy = 0; yy < body.Height; yy++)
                {
                    double t = body.Height > 1 ? (double)yy / (body.Height - 1) : 0;
                    // Rows darken linearly from full brightness to 80% at the bottom, and a
                    // one-row body uses t 0 to avoid dividing by zero. Hover multiplies by 1.12
                    // and clamps at 255. With R 200 and hover, the top row gives 224 and the
                    // bottom gives 200 × 0.896 + 0.5, which truncates to 179.
                    double drop = 1.0 - 0.20 * t;
                    double f = drop * bright;
                    Color line = Color.FromArgb(
                        Math.Min(255, (int)(BgColor.R * f + 0.5)),
                        Math.Min(255, (int)(BgColor.G * f + 0.5)),
                        Math.Min(255, (int)(BgColor.B * f + 0.5)));
                    using (var b = new SolidBrush(line)) g.FillRectangle(b, body.Left, body.Top + yy, body.Width, 1);
                }
                txt = TextColor;
            }
            else if (_hover)
            {
                // Hover without gradient fills with the per-channel average of BgColor and
                // PressedBg, halfway to the pressed look.
                using (var b = new SolidBrush(Color.FromArgb(
                    (BgColor.R + PressedBg.R) / 2, (BgColor.G + PressedBg.G) / 2, (BgColor.B + PressedBg.B) / 2)))
                    g.FillRectangle(b, rc);
                txt = TextColor;
            }
            else
            {
                using (var b = new SolidBrush(BgColor)) g.FillRectangle(b, rc);
                txt = TextColor;
            }

            if (BorderWidth > 0 && !BorderColor.IsEmpty)
            {
                using (var p = new Pen(BorderColor))
                    for (int i = 0; i < BorderWidth; i++)
                        g.DrawRectangle(p, rc.X + i, rc.Y + i, rc.Width - 1 - 2 * i, rc.Height - 1 - 2 * i);
            }

            // Empty text stops after the background and border.
            if (string.IsNullOrEmpty(Text)) return;

            Tx.Prep(g);
            // Vertical text is drawn as one string, with no line split, alignment or glow. The
            // graphics state is saved and restored around the transform.
            if (VerticalText)
            {
                // Rotated 90° CCW around the centre of the control.
                var sf = StringFormat.GenericTypographic;
                SizeF tsV = g.MeasureString(Text, Fnt, PointF.Empty, sf);
                System.Drawing.Drawing2D.GraphicsState st = g.Save();
                // Translating to the centre and then rotating −90° puts the origin at the
                // control's centre. That is why the string is drawn at minus half its measured
                // size.
                g.TranslateTransform(rc.Left + rc.Width / 2f, rc.Top + rc.Height / 2f);
                g.RotateTransform(-90f);
                using (var b = new SolidBrush(txt)) g.DrawString(Text, Fnt, b, -tsV.Width / 2f, -tsV.Height / 2f, sf);
                g.Restore(st);
                return;
            }
            if (TextGlow)
            {
                // Static glow out to 3 px in TextGlowColor, blended toward the background.
                Point[] offs = { new Point(2, 0), new Point(-2, 0), new Point(0, 2), new Point(0, -2),
                             new Point(1, 1), new Point(-1, 1), new Point(1, -1), new Point(-1, -1),
                             new Point(3, 0), new Point(-3, 0), new Point(0, 3), new Point(0, -3) };
                // Glow copies are opaque colours blended from the background toward TextGlowColor,
                // not translucent ones, so the blend assumes the text sits on bgRef. Theme.Page is
                // used when BgColor is empty.
                Color bgRef = BgColor.IsEmpty ? Theme.Page : BgColor;
                for (int k = 0; k < 12; k++)
                {
                    // The eight copies within 2 px use 28% of the glow colour and the four at 3 px
                    // use 14%. Each copy is a full DrawMultiLine pass, drawn before the main text
                    // so the text lands on top.
                    double fade = k < 8 ? 0.28 : 0.14;
                    Color gc = Color.FromArgb(
                        (int)(bgRef.R + (TextGlowColor.R - bgRef.R) * fade + 0.5),
                        (int)(bgRef.G + (TextGlowColor.G - bgRef.G) * fade + 0.5),
                        (int)(bgRef.B + (TextGlowColor.B - bgRef.B) * fade + 0.5));
                    Rectangle gr = rc; gr.Offset(offs[k]);
                    DrawMultiLine(g, gr, gc);
                }
            }
            DrawMultiLine(g, rc, txt);
        }

        void DrawMultiLine(Graphics g, Rectangle rc, Color c)
        {
            // Lines split on '\n' only, so a '\r' stays in the line text.
            string[] lines = Text.Split('\n');
            var fmt = StringFormat.GenericTypographic;
            float totalH = 0;
            SizeF[] sizes = new SizeF[lines.Length];
            for (int i = 0; i < lines.Length; i++)
            {
                // An empty line is measured as a space so blank lines still take a line's height.
                sizes[i] = g.MeasureString(lines[i].Length == 0 ? " " : lines[i], Fnt, PointF.Empty, fmt);
                totalH += sizes[i].Height;
            }
            // The whole block is centred vertically, with totalH as the sum of the line heights.
            float y = rc.Top + (rc.Height - totalH) / 2f;
            using (var b = new SolidBrush(c))
            {
                for (int i = 0; i < lines.Length; i++)
                {
                    // Left and right alignment keep 6 px from the edge, and centre alignment uses
                    // each line's own width.
                    float x = Align == HAlign.Right ? rc.Right - sizes[i].Width - 6
                             : Align == HAlign.Left ? rc.Left + 6
                             : rc.Left + (rc.Width - sizes[i].Width) / 2f;
                    g.DrawString(lines[i], Fnt, b, x, y, fmt);
                    y += sizes[i].Height;
                }
            }
        }
    }
}
