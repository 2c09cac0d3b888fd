/*
 * Draws one list row entirely itself. The background comes from the Alt, Selected and hover state,
 * followed by an optional left status bar and the primary and sub text, clipped to the space left
 * of two right-aligned columns. A seam line closes the bottom. Sizes are virtual pixels multiplied
 * by Ux, except RightPadPx, which is already in real pixels. The public members are plain fields
 * that trigger no repaint, so callers must Invalidate after changing them. Fonts are created on
 * the first paint with the Ux of that moment and then kept, so a later change to Ux does not
 * resize the text.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>One data row in a feature screen's list: optional accent bar on the
    /// left (status colour), a primary line and a sub line, then up to two
    /// right-aligned columns of fixed width (the main text has whatever is left).
    /// Variable row height is supported simply by giving different rows different
    /// heights.</summary>
    internal class ListRow : Control
    {
        public float Ux = 1f;
        /// <summary>
        /// Real pixels, not multiplied by Ux; it shifts both right columns and the main text limit
        /// leftward.
        /// </summary>
        public int RightPadPx;
        public string Primary = "", Sub = "";
        public string Col1 = "", Col2 = "";
        /// <summary>
        /// Virtual widths; the space is reserved only when at least one of Col1 and Col2 has text.
        /// </summary>
        public float Col1W = 100, Col2W = 150;   // virtual px
        public Color BarColor = Color.Empty;     // empty => no bar
        public Color PrimaryColor = Theme.TextPrimary;
        /// <summary>
        /// Alt selects between the two panel backgrounds; Selected takes priority over hover in
        /// OnPaint.
        /// </summary>
        public bool Alt, Selected;

        private bool _hover;
        private Font _fMain, _fSub, _fMeta;

        public ListRow()
        {
            // The control paints everything itself, double-buffered, and repaints on resize so the
            // right-aligned columns follow the width.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
        }

        protected override void OnMouseEnter(System.EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(System.EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void Dispose(bool disposing)
        {
            // The fonts belong to this row alone and are released with it.
            if (disposing) { if (_fMain != null) _fMain.Dispose(); if (_fSub != null) _fSub.Dispose(); if (_fMeta != null) _fMeta.Dispose(); }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Tx.Prep(g);
            // Fonts are created lazily here, after Ux has been set by the caller.
            if (_fMain == null) _fMain = Theme.OswaldPx(13 * Ux, 500, false);
            if (_fSub == null) _fSub = Theme.BarlowPx(11 * Ux, 500);
            if (_fMeta == null) _fMeta = Theme.OswaldPx(11 * Ux, 500, false);

            Color back = Alt ? Theme.BgPanel : Theme.BgPanelDeep;
            // Selection tint wins over hover; a selected row also gets an amber outline.
            if (Selected) back = Theme.Over(back, Theme.Amber, 0.10);
            else if (_hover) back = Theme.Over(back, Theme.TextPrimary, 0.03);
            using (SolidBrush b = new SolidBrush(back)) g.FillRectangle(b, ClientRectangle);
            if (Selected) using (Pen p = new Pen(Theme.Over(back, Theme.Amber, 0.5))) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);

            int padL = (int)(12 * Ux);
            // The bar is 4*Ux wide but never under 2 px, and the text padding grows by 4*Ux to
            // clear it.
            if (!BarColor.IsEmpty) using (SolidBrush b = new SolidBrush(BarColor)) g.FillRectangle(b, 0, 0, System.Math.Max(2, (int)(4 * Ux)), Height);
            if (!BarColor.IsEmpty) padL += (int)(4 * Ux);

            // right columns, laid out first so the main text knows where it must stop
            int w2 = (int)(Col2W * Ux), w1 = (int)(Col1W * Ux);
            // Example: Width 600, RightPadPx 0, Ux 1 gives right=590, Col2 at 440–590, Col1 at
            // 340–440, and mainRight=332 if either column has text.
            int right = Width - RightPadPx - (int)(10 * Ux);
            RectangleF rc2 = new RectangleF(right - w2, 0, w2, Height);
            RectangleF rc1 = new RectangleF(right - w2 - w1, 0, w1, Height);
            // Col1's slot is reserved even when only Col2 has text, so the main text stops before
            // both columns in either case.
            float mainRight = (Col1.Length > 0 || Col2.Length > 0) ? (rc1.Left - 8 * Ux) : right;

            // At least 10 px wide, so a very narrow row still yields a valid clip rectangle.
            RectangleF mainRc = new RectangleF(padL, 0, System.Math.Max(10, mainRight - padL), Height);
            // The clip keeps long primary or sub text from running under the right columns.
            g.SetClip(mainRc);
            SizeF ms = Tx.Measure(g, Primary, _fMain, 0.5f * Ux);
            Tx.Draw(g, Primary, _fMain, PrimaryColor, mainRc.Left, (Height - ms.Height) / 2f, 0.5f * Ux);
            if (Sub.Length > 0)
            {
                SizeF ss = Tx.Measure(g, Sub, _fSub, 0.3f * Ux);
                // The sub text sits on the same line, 12*Ux after the primary text, and both are
                // centred vertically.
                Tx.Draw(g, Sub, _fSub, Theme.TextMutedC, mainRc.Left + ms.Width + (12 * Ux), (Height - ss.Height) / 2f, 0.3f * Ux);
            }
            // The clip is reset before the columns are drawn, since they lie outside mainRc.
            g.ResetClip();

            if (Col1.Length > 0) Tx.DrawIn(g, Col1, _fMeta, Theme.TextSecondary, rc1, HAlign.Right, 0.3f * Ux, 0);
            if (Col2.Length > 0) Tx.DrawIn(g, Col2, _fMeta, Theme.TextMutedC, rc2, HAlign.Right, 0.3f * Ux, 0);

            // A one-pixel seam on the last row of pixels separates stacked rows.
            using (Pen p = new Pen(Theme.Seam)) g.DrawLine(p, 0, Height - 1, Width, Height - 1);
        }
    }
}
