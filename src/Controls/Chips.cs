/*
 * The main window's painted read-outs, from the wordmark and link lamp to the run-bar toggles, all
 * derive from ChipBase. ChipBase turns on self-painted double buffering, holds the scale factor
 * Ux, and offers U to turn design pixels into device pixels. Each chip keeps its shown values in
 * private fields. Its Set-style method routes every value through Change or SetText, so a repaint
 * is requested only for a real difference, and that makes calling them on every tick cheap.
 * OnPaint clears to BackColor and frames the area. It then draws through Tx with fonts from Theme
 * that are created for the one paint and disposed at once, sizing everything from U and fractions
 * of Width and Height.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// Base of the main window's painted read-outs: double-buffered, never in the tab order, and
    /// scaled by the window's Ux like the other controls.
    /// </summary>
    public abstract class ChipBase : Control
    {
        /// <summary>
        /// A value of 1 draws at the design size; the Ux setter changes it.
        /// </summary>
        float _ux = 1f;

        protected ChipBase()
        {
            // The control paints all of itself into an off-screen buffer and skips the background
            // erase, so repainting every tick does not flicker. ResizeRedraw repaints the whole
            // control on resize, because every layout below depends on Width and Height.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
        }

        /// <summary>UI scale factor (1 = the 1920×1080 design).</summary>
        public float Ux
        {
            get { return _ux; }
            // Only a different value reaches OnUxChanged, whose default just invalidates; a
            // subclass can override it to do more.
            set { if (_ux != value) { _ux = value; OnUxChanged(); } }
        }

        protected virtual void OnUxChanged() { Invalidate(); }

        /// <summary>
        /// Design pixels to device pixels: at Ux 1.5, U(30) is 45.
        /// </summary>
        protected float U(float v) { return v * _ux; }

        /// <summary>Assign and repaint only when the value really changed (set every tick).</summary>
        protected void Change<T>(ref T field, T value)
        {
            // The static object.Equals boxes value types and compares by value, so strings, bools,
            // enums and Colors all work here. Equal values leave the field untouched and request
            // no repaint.
            if (Equals(field, value)) return;
            field = value;
            Invalidate();
        }

        protected void SetText(string text)
        {
            // Null is stored and compared as the empty string, so passing null and then "" does
            // not repaint twice.
            if (Text == (text ?? "")) return;
            Text = text ?? "";
            Invalidate();
        }

        protected static void Frame(Graphics g, Rectangle r, Color back, Color border)
        {
            // Color.Empty skips the fill or the border. The outline is drawn one pixel smaller in
            // each dimension because a pen rectangle reaches one pixel past its width and height,
            // which would clip the right and bottom edges.
            if (!back.IsEmpty) using (var b = new SolidBrush(back)) g.FillRectangle(b, r);
            if (!border.IsEmpty) using (var p = new Pen(border)) g.DrawRectangle(p, r.X, r.Y, r.Width - 1, r.Height - 1);
        }
    }

    /// <summary>The product mark and name at the top left.</summary>
    public sealed class WordmarkControl : ChipBase
    {
        /// <summary>Name text size in design px.</summary>
        public float TextPx = 26;

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Tx.Prep(g);
            float m = U(30);
            // A 30-design-px square mark, vertically centred: with Height 50 at Ux 1, its top sits
            // at 10.
            HLogo.DrawMark(g, new RectangleF(U(4), (Height - m) / 2f, m, m), Theme.Amber);
            // The name starts at 44 design px, clear of the mark that ends at 34.
            var rc = new RectangleF(U(44), 0, Width - U(44), Height);
            float px = TextPx * Ux;
            // Oswald is narrow; a wider fallback face shrinks to the room there is.
            using (Font probe = Theme.OswaldPx(px, 600))
            {
                // The same spacing argument goes to Measure and DrawIn, so the measured width
                // matches what is drawn.
                float w = Tx.Measure(g, "TORVEFEN", probe, U(3)).Width;
                // This only ever shrinks the text, in proportion to the overflow: a width of 250
                // in a 200-px room scales px by 0.8. The font is then rebuilt at the final size.
                if (w > rc.Width) px *= rc.Width / w;
            }
            using (Font f = Theme.OswaldPx(px, 600))
                Tx.DrawIn(g, "TORVEFEN", f, Theme.TextPrimary, rc, HAlign.Left, U(3));
        }
    }

    /// <summary>Link state: a lamp and the board line (poll time), or why there is no link.</summary>
    public sealed class ConnChip : ChipBase
    {
        bool _conn;

        /// <summary>True while the board answers; Text is the line shown.</summary>
        public bool Connected { get { return _conn; } }

        /// <summary>
        /// Lamp state and text change independently; each one repaints only if it differs.
        /// </summary>
        public void Set(bool conn, string text) { Change(ref _conn, conn); SetText(text); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Color lamp = _conn ? Theme.RunGreen : Theme.Red;
            // The border is derived from the lamp colour through Theme.Over at 0.3, so the frame
            // takes on the link colour.
            Frame(g, ClientRectangle, Theme.BgElement, Theme.Over(Theme.BgElement, lamp, 0.3));
            float d = U(10);
            // A 10-design-px lamp at x 12, vertically centred; the text rectangle begins at 30.
            using (var b = new SolidBrush(lamp)) g.FillEllipse(b, U(12), (Height - d) / 2f, d, d);
            Tx.Prep(g);
            var rc = new RectangleF(U(30), 0, Width - U(36), Height);
            float px = U(12);
            using (Font probe = Theme.BarlowPx(px, 700))
            {
                float w = Tx.Measure(g, Text, probe, U(.5f)).Width;
                // The text shrinks in proportion to its overflow but never below 9 design px. For
                // example, 300 px of text in 150 px of room would give 6, so 9 is used, and Tx.Fit
                // then handles whatever still does not fit.
                if (w > rc.Width) px = Math.Max(U(9), px * rc.Width / w);
            }
            using (Font f = Theme.BarlowPx(px, 700))
                Tx.DrawIn(g, Tx.Fit(g, Text, f, U(.5f), rc.Width), f, _conn ? Theme.TextPrimary : Theme.RedSoft, rc, HAlign.Left, U(.5f));
        }
    }

    /// <summary>The machine state in one word with its glyph: IDLE, RUNNING, PAUSED, ALARM…</summary>
    public sealed class StatePill : ChipBase
    {
        Glyph _glyph;
        Color _fg = Theme.TextLabel, _back = Theme.BgElement;

        public void Set(string text, Glyph glyph, Color fg, Color back)
        {
            // Four separate Change calls can each invalidate, but WinForms merges pending
            // invalidations into one paint.
            SetText(text); Change(ref _glyph, glyph); Change(ref _fg, fg); Change(ref _back, back);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            // The border comes from Theme.Over of the background and the foreground at 0.35, so it
            // follows whatever state colours the caller passes.
            Frame(g, ClientRectangle, _back, Theme.Over(_back, _fg, 0.35));
            float isz = U(16);
            // A 16-design-px glyph at x 14; the word begins at 38, right of it.
            IconGlyphs.Draw(g, _glyph, new RectangleF(U(14), (Height - isz) / 2f, isz, isz), isz, _fg);
            Tx.Prep(g);
            using (Font f = Theme.OswaldPx(U(16), 600))
                Tx.DrawIn(g, Text, f, _fg, new RectangleF(U(38), 0, Width - U(44), Height), HAlign.Left, U(1.5f));
        }
    }

    /// <summary>The active work offset (G54…) with the fixture's name and colour bar; a click
    /// opens the fixture picker.</summary>
    public sealed class WcsChip : ChipBase
    {
        /// <summary>
        /// Until SetFixture is called, the chip reads G54 with no name line and no colour bar.
        /// </summary>
        string _g = "G54", _name = "";
        Color _bar = Color.Empty;

        public void SetFixture(string g, Color bar, string name)
        {
            Change(ref _g, g ?? ""); Change(ref _bar, bar); Change(ref _name, name ?? "");
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Frame(g, ClientRectangle, Theme.BgElement, Theme.BorderCol2);
            int bar = 0;
            if (!_bar.IsEmpty)
            {
                // The bar is 4 design px wide but never under 2 px: at Ux 0.4, U(4) is 1.6, which
                // rounds to 2. The text areas then start after the bar.
                bar = Math.Max(2, (int)Math.Round(U(4)));
                using (var b = new SolidBrush(_bar)) g.FillRectangle(b, 0, 0, bar, Height);
            }
            Tx.Prep(g);
            // With a name, the G code uses the top 62% (offset by 3) and the name takes a row from
            // 60% down. Without one, the code centres in the full height.
            float top = _name.Length > 0 ? U(3) : 0, h = _name.Length > 0 ? Height * 0.62f : Height;
            using (Font f = Theme.OswaldPx(U(18), 600))
                Tx.DrawIn(g, _g, f, Theme.Amber, new RectangleF(bar, top, Width - bar, h), HAlign.Center, U(1));
            if (_name.Length > 0)
                using (Font f = Theme.BarlowPx(U(9), 600))
                {
                    var rc = new RectangleF(bar + U(4), Height * 0.6f, Width - bar - U(8), Height * 0.36f);
                    Tx.DrawIn(g, Tx.Fit(g, _name, f, 0, rc.Width), f, Theme.TextSecondary, rc, HAlign.Center, 0);
                }
        }
    }

    /// <summary>The interpreter's modal state at a glance: tool, G90/G91, G21/G20, soft limits.</summary>
    public sealed class ModalStrip : ChipBase
    {
        /// <summary>
        /// Defaults shown before the first Set: no tool, absolute, metric, soft limits off and
        /// muted.
        /// </summary>
        string _tool = "T—", _soft = "OFF";
        bool _abs = true, _metric = true, _softMuted = true;

        public void Set(string tool, bool abs, bool metric, string soft, bool softMuted)
        {
            Change(ref _tool, tool ?? ""); Change(ref _abs, abs); Change(ref _metric, metric);
            Change(ref _soft, soft ?? ""); Change(ref _softMuted, softMuted);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Tx.Prep(g);
            string[] caps = { "TOOL", "DIST", "UNITS", "SOFT LIMITS" };
            // The value strings, in the same order as caps: tool, distance mode, units and
            // soft-limit text.
            string[] vals = { _tool, _abs ? "G90 ABS" : "G91 INC", _metric ? "G21 MM" : "G20 INCH", _soft };
            // G91 and inch are worth a glance: amber; an armed limit set reads green.
            Color[] cols = { Theme.TextPrimary, _abs ? Theme.TextPrimary : Theme.Amber, _metric ? Theme.TextPrimary : Theme.Amber,
                             _softMuted ? Theme.TextMutedC : Theme.RunGreenLight };
            // The fractions add up to 1, so the four cells fill the width as x accumulates each
            // cell's width.
            float[] w = { 0.22f, 0.24f, 0.24f, 0.30f };
            float x = 0;
            using (Font fc = Theme.BarlowPx(U(9), 700))
            using (Font fv = Theme.OswaldPx(U(15), 500))
                for (int i = 0; i < 4; i++)
                {
                    float cw = Width * w[i];
                    // Each cell is filled one pixel in from each side, leaving a 2-px gap between
                    // neighbours. The border is Empty, so there is no outline.
                    Frame(g, new Rectangle((int)x + 1, 0, (int)cw - 2, Height), Theme.BgElement, Color.Empty);
                    Tx.DrawIn(g, caps[i], fc, Theme.TextLabel, new RectangleF(x + U(10), U(4), cw - U(14), Height * 0.38f), HAlign.Left, U(1.5f));
                    // The caption sits in the top 38% and the value from 40% down, both inset 10
                    // design px with 14 px taken off the width.
                    Tx.DrawIn(g, Tx.Fit(g, vals[i], fv, 0, cw - U(14)), fv, cols[i], new RectangleF(x + U(10), Height * 0.4f, cw - U(14), Height * 0.56f), HAlign.Left, 0);
                    x += cw;
                }
        }
    }

    /// <summary>Live spindle speed and actual feed in the top bar.</summary>
    public sealed class LiveCluster : ChipBase
    {
        string _spindle = "OFF", _feed = "";
        bool _on;

        public void Set(string spindle, bool on, string feed)
        {
            Change(ref _spindle, spindle ?? ""); Change(ref _on, on); Change(ref _feed, feed ?? "");
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Tx.Prep(g);
            // Spindle fills the left half and feed the right half. Each side is inset 8 design px
            // with a width of half minus 12.
            float half = Width / 2f;
            using (Font fc = Theme.BarlowPx(U(9), 700))
            using (Font fv = Theme.OswaldPx(U(15), 500))
            {
                Tx.DrawIn(g, "SPINDLE", fc, Theme.TextLabel, new RectangleF(U(8), U(4), half - U(12), Height * 0.38f), HAlign.Left, U(1.5f));
                // The spindle value is amber while the spindle is on and muted otherwise; feed is
                // always drawn in FeedCyan.
                Tx.DrawIn(g, Tx.Fit(g, _spindle, fv, 0, half - U(12)), fv, _on ? Theme.Amber : Theme.TextMutedC,
                    new RectangleF(U(8), Height * 0.4f, half - U(12), Height * 0.56f), HAlign.Left, 0);
                Tx.DrawIn(g, "FEED", fc, Theme.TextLabel, new RectangleF(half + U(8), U(4), half - U(12), Height * 0.38f), HAlign.Left, U(1.5f));
                Tx.DrawIn(g, Tx.Fit(g, _feed, fv, 0, half - U(12)), fv, Theme.FeedCyan,
                    new RectangleF(half + U(8), Height * 0.4f, half - U(12), Height * 0.56f), HAlign.Left, 0);
            }
        }
    }

    /// <summary>The alarm bell with a count badge; clicking it reopens or hides the alarm band.</summary>
    public sealed class BellButton : ChipBase
    {
        int _count;

        public BellButton() { Cursor = Cursors.Hand; }

        /// <summary>
        /// The count decides both the bell colour and the badge; any change repaints.
        /// </summary>
        public void SetCount(int n) { Change(ref _count, n); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Frame(g, ClientRectangle, Theme.BgElement, Theme.BorderCol2);
            float isz = U(22);
            // A 22-design-px bell, centred, drawn soft red while the count is above zero.
            IconGlyphs.Draw(g, Glyph.Bell, new RectangleF((Width - isz) / 2f, (Height - isz) / 2f, isz, isz), isz,
                _count > 0 ? Theme.RedSoft : Theme.TextMutedC);
            // A count of zero or below shows the bell alone, with no badge.
            if (_count <= 0) return;
            float d = U(16);
            // The badge is a 16-design-px red circle, inset 4 from the top-right corner, with the
            // count centred in it.
            using (var b = new SolidBrush(Theme.Red)) g.FillEllipse(b, Width - d - U(4), U(4), d, d);
            Tx.Prep(g);
            using (Font f = Theme.BarlowPx(U(10), 700))
                Tx.DrawIn(g, _count.ToString(), f, Color.White, new RectangleF(Width - d - U(4), U(4), d, d), HAlign.Center, 0);
        }
    }

    /// <summary>A run-bar output toggle (SPINDLE, VACUUM, DUST, LIGHT): its name and state, lit and
    /// glowing while on.</summary>
    public sealed class AuxToggle : ChipBase
    {
        string _label = "", _state = "OFF";
        /// <summary>
        /// _hover follows the mouse entering and leaving, and changes only the background tint.
        /// </summary>
        bool _on, _hover;

        public AuxToggle() { Cursor = Cursors.Hand; }

        public string Label { get { return _label; } set { Change(ref _label, value ?? ""); } }

        /// <summary>
        /// Read-only; state changes only arrive through Set.
        /// </summary>
        public bool On { get { return _on; } }

        public void Set(bool on, string state) { Change(ref _on, on); Change(ref _state, state ?? ""); }

        /// <summary>Halo for the window's glow pass: green while on and visible.</summary>
        public void GetGlow(out Color c, out float strength, out int radius)
        {
            c = Theme.RunGreen;
            // Strength is zero when the toggle is hidden or off, so no halo is drawn. The radius
            // is 18 design px, rounded.
            strength = Visible && _on ? 0.45f : 0f;
            radius = (int)Math.Round(U(18));
        }

        /// <summary>
        /// Hover is not routed through Change, so it invalidates directly.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            // On: the deep panel blended toward green at 0.12, or 0.2 under the pointer. Off: the
            // hover colour or the plain element background.
            Color back = _on ? Theme.Over(Theme.BgPanelDeep, Theme.RunGreen, _hover ? 0.2 : 0.12)
                             : (_hover ? Theme.BgControlHover : Theme.BgElement);
            Frame(g, ClientRectangle, back, _on ? Theme.Over(Theme.BgPanelDeep, Theme.RunGreen, 0.5) : Theme.BorderCol2);
            Tx.Prep(g);
            using (Font fl = Theme.BarlowPx(U(11), 700))
            using (Font fs = Theme.OswaldPx(U(13), 600))
            {
                // The label sits from 6 design px down, with the state word from half height; both
                // turn green while on.
                Tx.DrawIn(g, _label, fl, _on ? Theme.RunGreenLight : Theme.TextSecondary,
                    new RectangleF(0, U(6), Width, Height * 0.45f), HAlign.Center, U(1));
                Tx.DrawIn(g, _state, fs, _on ? Theme.RunGreen : Theme.TextMutedC,
                    new RectangleF(0, Height * 0.5f, Width, Height * 0.42f), HAlign.Center, U(1));
            }
        }
    }
}
