using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>Horizontal placement of text inside its box.</summary>
    public enum HAlign { Left, Center, Right }

    /// <summary>
    /// The app's owner-drawn button and label: N(ormal), H(over) and Latch colour sets, an optional
    /// icon, a sub-line under the text, a left accent bar and a glow the parent paints around it.
    /// Colours are plain fields (set them, then Invalidate); Color.Empty means "nothing" for the
    /// normal set and "same as normal" for the hover and latch sets.
    /// </summary>
    public class HelmButton : Control
    {
        public Color TextN = Theme.TextSecondary, TextH = Color.Empty;
        public Color BackN = Theme.BgControl, BackH = Color.Empty;
        public Color BorderN = Theme.BorderCol2, BorderH = Color.Empty;
        public Color LatchBack = Color.Empty, LatchText = Color.Empty, LatchBorder = Color.Empty;
        /// <summary>Border thickness in px (0 = none).</summary>
        public int BorderPx = 1;
        public int Weight = 600;
        /// <summary>Text size in actual px.</summary>
        public float TextPx = 12f;
        /// <summary>Letter spacing in design px (scaled by Ux).</summary>
        public float SpacingEm = 0f;
        public float Ux = 1f;
        public bool UseOswald = false;
        public HAlign Align = HAlign.Center;

        public Glyph Icon = Glyph.None;
        /// <summary>Icon side in design px (scaled by Ux). Empty IconColor draws in the text colour.</summary>
        public float IconSize = 12f;
        public Color IconColor = Color.Empty;
        /// <summary>The icon breathes in alpha; AnimateTick advances it.</summary>
        public bool IconPulse = false;

        /// <summary>Smaller second line under the text; null or "" = none. SubPx is design px.</summary>
        public string SubText;
        public float SubPx = 10f;
        /// <summary>Sub-line colour while latched (empty = the text colour).</summary>
        public Color SubColorL = Color.Empty;

        /// <summary>Vertical accent bar at the left edge (empty = none).</summary>
        public Color LeftBar = Color.Empty;

        /// <summary>Halo painted by the parent (GlowPainter); GlowRadius is design px.</summary>
        public Color GlowColor = Color.Empty;
        public float GlowStrength = 0f;
        public int GlowRadius = 18;

        bool _latched, _isLabel, _hover, _down;

        public HelmButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Every tap is a Click, as on a Button: a quick second tap must not turn into DoubleClick.
            SetStyle(ControlStyles.StandardDoubleClick, false);
            // Operated by touch or mouse, never through the tab order.
            TabStop = false;
        }

        /// <summary>Latched draws with the Latch colours; setting it repaints.</summary>
        public bool Latched
        {
            get { return _latched; }
            set { if (_latched != value) { _latched = value; Invalidate(); } }
        }

        /// <summary>
        /// A label paints like a button (fill, border, icon, bar) but has no hover, press or
        /// disabled look, never takes focus and never raises Click. Long lines of words wrap.
        /// </summary>
        public bool IsLabel
        {
            get { return _isLabel; }
            set { _isLabel = value; SetStyle(ControlStyles.Selectable, !value); Invalidate(); }
        }

        /// <summary>Glow for the parent's halo pass: strength 0 while hidden, radius in actual px.</summary>
        public void GetGlow(out Color c, out float strength, out int radius)
        {
            c = GlowColor;
            strength = Visible ? GlowStrength : 0f;
            radius = (int)Math.Round(GlowRadius * Ux);
        }

        /// <summary>Repaints so the icon pulse advances; called from the host's poll timer.</summary>
        public void AnimateTick() => Invalidate();

        /// <summary>Ready-made styles used across the main screen.</summary>
        public static HelmButton Grey(string text) => Styled(text, Theme.BgControl, Theme.BgControlHover,
            Theme.TextSecondary, Theme.TextPrimary, Theme.BorderCol2, Theme.BorderCol);
        public static HelmButton GreyOutline(string text) => Styled(text, Theme.BgPanelDeep, Theme.BgControl,
            Theme.TextSecondary, Theme.TextPrimary, Theme.BorderCol, Theme.BorderCol);
        public static HelmButton AmberTint(string text) => Styled(text, Theme.Over(Theme.BgPanel, Theme.Amber, .12),
            Theme.Over(Theme.BgPanel, Theme.Amber, .20), Theme.Amber, Theme.Amber,
            Theme.Over(Theme.BgPanel, Theme.Amber, .40), Theme.Over(Theme.BgPanel, Theme.Amber, .40));
        public static HelmButton AmberOutline(string text) => Styled(text, Theme.BgPanel,
            Theme.Over(Theme.BgPanel, Theme.Amber, .10), Theme.Amber, Theme.Amber,
            Theme.Over(Theme.BgPanel, Theme.Amber, .55), Theme.Amber);
        public static HelmButton GreenAction(string text) => Styled(text, Theme.Over(Theme.BgPanelDeep, Theme.RunGreen, .12),
            Theme.Over(Theme.BgPanelDeep, Theme.RunGreen, .20), Theme.RunGreenLight, Theme.RunGreenLight,
            Theme.Over(Theme.BgPanelDeep, Theme.RunGreen, .40), Theme.Over(Theme.BgPanelDeep, Theme.RunGreen, .40));
        public static HelmButton AmberAction(string text) => Styled(text, Theme.Over(Theme.BgPanelDeep, Theme.Amber, .10),
            Theme.Over(Theme.BgPanelDeep, Theme.Amber, .18), Theme.Amber, Theme.Amber,
            Theme.Over(Theme.BgPanelDeep, Theme.Amber, .35), Theme.Over(Theme.BgPanelDeep, Theme.Amber, .5));

        static HelmButton Styled(string text, Color back, Color backH, Color txt, Color txtH, Color border, Color borderH)
        {
            return new HelmButton
            {
                Text = text, Weight = 700, SpacingEm = 1f,
                BackN = back, BackH = backH, TextN = txt, TextH = txtH, BorderN = border, BorderH = borderH
            };
        }

        protected override void OnClick(EventArgs e) { if (!_isLabel) base.OnClick(e); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
        protected override void OnMouseEnter(EventArgs e) { if (!_isLabel) { _hover = true; Invalidate(); } base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { if (_hover || _down) { _hover = false; _down = false; Invalidate(); } base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (!_isLabel && e.Button == MouseButtons.Left) { _down = true; Invalidate(); }
            base.OnMouseDown(e);
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (_down) { _down = false; Invalidate(); }
            base.OnMouseUp(e);
        }

        static Color Or(Color c, Color fallback) => c.IsEmpty ? fallback : c;

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Rectangle rc = ClientRectangle;
            bool hover = _hover && !_isLabel;
            Color back, txt, border;
            if (!Enabled && !_isLabel)
            {
                // Same muted palette as FlatButton's disabled look.
                back = Theme.FromHex("16181B");
                border = BorderN.IsEmpty ? Color.Empty : Theme.FromHex("23262B");
                txt = Theme.FromHex("4A4F57");
            }
            else if (_latched)
            {
                back = Or(LatchBack, BackN); txt = Or(LatchText, TextN); border = Or(LatchBorder, BorderN);
            }
            else
            {
                back = hover ? Or(BackH, BackN) : BackN;
                txt = hover ? Or(TextH, TextN) : TextN;
                border = hover ? Or(BorderH, BorderN) : BorderN;
            }
            if (_down && !_isLabel && !back.IsEmpty) back = Theme.Over(back, Color.Black, 0.15);

            if (!back.IsEmpty) using (var b = new SolidBrush(back)) g.FillRectangle(b, rc);
            if (BorderPx > 0 && !border.IsEmpty)
                using (var p = new Pen(border))
                    for (int i = 0; i < BorderPx; i++)
                        g.DrawRectangle(p, rc.X + i, rc.Y + i, rc.Width - 1 - 2 * i, rc.Height - 1 - 2 * i);
            int bar = 0;
            if (!LeftBar.IsEmpty)
            {
                bar = Math.Max(2, (int)Math.Round(3 * Ux));
                using (var b = new SolidBrush(LeftBar)) g.FillRectangle(b, 0, 0, bar, rc.Height);
            }

            Tx.Prep(g);
            using (Font f = UseOswald ? Theme.OswaldPx(TextPx, Weight) : Theme.BarlowPx(TextPx, Weight))
            {
                float sp = SpacingEm * Ux;
                bool hasIcon = Icon != Glyph.None;
                float isz = hasIcon ? IconSize * Ux : 0f;
                string text = Text ?? "";
                float gap = hasIcon && text.Length > 0 ? 8 * Ux : 0f;
                float pad = _isLabel ? 0f : (float)Math.Round(8 * Ux) + Math.Max(0, BorderPx);
                float avail = rc.Width - 2 * pad - bar - isz - gap;

                // Labels wrap long lines of words; a button's line or a single word (a DRO number
                // must never split) stays whole and is drawn scaled down to its room.
                var lines = new List<string>();
                if (text.Length > 0)
                    foreach (string raw in text.Replace("\r", "").Split('\n'))
                    {
                        if (_isLabel && raw.IndexOf(' ') >= 0 && Tx.Measure(g, raw, f, sp).Width > avail)
                            foreach (string w in Tx.Wrap(g, raw, f, avail, sp)) lines.Add(Tx.Fit(g, w, f, sp, avail));
                        else lines.Add(raw);
                    }
                float lineH = Tx.Measure(g, "Ag", f, 0).Height;
                float textW = 0;
                foreach (string l in lines) textW = Math.Max(textW, Math.Min(avail, Tx.Measure(g, l, f, sp).Width));

                Font sf = null;
                float subH = 0, subGap = 0;
                if (!string.IsNullOrEmpty(SubText))
                {
                    sf = Theme.BarlowPx(SubPx * Ux, 600);
                    subH = Tx.Measure(g, "Ag", sf, 0).Height;
                    subGap = 2 * Ux;
                }
                float blockH = lines.Count * lineH + subGap + subH;
                float contentW = textW + isz + gap;
                float left = rc.Left + bar + pad, right = rc.Right - pad;
                float x0 = Align == HAlign.Left ? left
                         : Align == HAlign.Right ? right - contentW
                         : left + (right - left - contentW) / 2f;
                // The drop-down caret reads after its text; every other icon leads it.
                bool iconAfter = Icon == Glyph.CaretDown;
                float tx0 = iconAfter ? x0 : x0 + isz + gap;
                float y = rc.Top + (rc.Height - blockH) / 2f;

                if (hasIcon)
                {
                    Color ic = Enabled || _isLabel ? Or(IconColor, txt) : txt;
                    if (IconPulse)
                    {
                        double ph = Environment.TickCount % 1400 / 1400.0;
                        ic = Color.FromArgb((int)(255 * (0.35 + 0.65 * (0.5 + 0.5 * Math.Cos(ph * 2 * Math.PI)))), ic);
                    }
                    float ix = iconAfter ? x0 + textW + gap : x0;
                    float iy = lines.Count > 0 ? y + (lines.Count * lineH - isz) / 2f : (rc.Height - isz) / 2f;
                    IconGlyphs.Draw(g, Icon, new RectangleF(ix, iy, isz, isz), isz, ic);
                }
                foreach (string l in lines)
                {
                    float lw = Tx.Measure(g, l, f, sp).Width, w = Math.Min(avail, lw);
                    float lx = Align == HAlign.Left ? tx0 : Align == HAlign.Right ? tx0 + textW - w : tx0 + (textW - w) / 2f;
                    if (lw <= avail) Tx.Draw(g, l, f, txt, lx, y, sp);
                    else if (avail > 0)
                    {
                        float k = avail / lw;
                        var st = g.Save();
                        g.TranslateTransform(lx, y + lineH * (1 - k) / 2f);
                        g.ScaleTransform(k, k);
                        Tx.Draw(g, l, f, txt, 0, 0, sp);
                        g.Restore(st);
                    }
                    y += lineH;
                }
                if (sf != null)
                {
                    using (sf)
                    {
                        y += subGap;
                        Color sc = _latched && !SubColorL.IsEmpty ? SubColorL : Color.FromArgb(190, txt);
                        string s = Tx.Fit(g, SubText, sf, 0.5f * Ux, right - left);
                        float w = Tx.Measure(g, s, sf, 0.5f * Ux).Width;
                        float sx = Align == HAlign.Left ? left : Align == HAlign.Right ? right - w : left + (right - left - w) / 2f;
                        Tx.Draw(g, s, sf, sc, sx, y, 0.5f * Ux);
                    }
                }
            }
        }
    }
}
