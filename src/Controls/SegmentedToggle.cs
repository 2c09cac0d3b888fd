/*
 * Draws a strip split into equal-width segments and tracks the one the pointer is over, the one
 * pressed and the one selected. The mouse handlers map x to a segment with IndexAt. A left press
 * and release on the same segment selects it and then raises ItemClicked with its index. OnPaint
 * splits the width by integer division and colours each segment by its state; DimAll changes only
 * colours, not selection or clicks.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// A row of equal segments of which one is selected (amber), on a dark track. Items may be
    /// edited in place (then Invalidate). A user click selects the segment, then raises
    /// ItemClicked; setting SelectedIndex in code only repaints.
    /// </summary>
    public class SegmentedToggle : Control
    {
        /// <summary>
        /// Null is treated as empty wherever Items is read.
        /// </summary>
        public string[] Items = new string[0];
        /// <summary>Text size in actual px.</summary>
        public float TextPx = 12f;
        public int Weight = 600;
        public bool UseOswald = false;
        public Color TrackColor = Theme.BgControl;
        /// <summary>
        /// Ux scales the letter spacing and the text inset, not TextPx, which is already in actual
        /// px.
        /// </summary>
        public float Ux = 1f;
        /// <summary>Greys every segment, the selected one included (its mode is off).</summary>
        public bool DimAll = false;

        /// <summary>
        /// Raised only from a mouse release, after SelectedIndex has been set.
        /// </summary>
        public event Action<int> ItemClicked;

        /// <summary>
        /// -1 means no segment; _hover and _pressed are reset when the pointer leaves.
        /// </summary>
        int _sel = -1, _hover = -1, _pressed = -1;

        public SegmentedToggle()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // No keyboard handling is implemented, so the control stays out of the tab order.
            TabStop = false;
        }

        /// <summary>-1 = none selected.</summary>
        public int SelectedIndex
        {
            get { return _sel; }
            // There is no range check: an index past the items matches no segment when painting.
            set { if (_sel != value) { _sel = value; Invalidate(); } }
        }

        int IndexAt(int x)
        {
            int n = Items == null ? 0 : Items.Length;
            // Outside the control's width, or with no items, no segment is hit.
            if (n == 0 || x < 0 || x >= Width) return -1;
            // Example: 3 items on a 300 px control: x = 150 gives 150·3/300 = 1 and x = 299 gives
            // 2; Min keeps the result at the last index.
            return Math.Min(n - 1, x * n / Math.Max(1, Width));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int h = IndexAt(e.X);
            if (h != _hover) { _hover = h; Invalidate(); }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            // Clears the hover highlight and any pending press.
            _hover = -1; _pressed = -1; Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) _pressed = IndexAt(e.X);
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            int i = IndexAt(e.X);
            // The release must land on the pressed segment and within the height; pressing segment
            // 0 and releasing on 1 selects nothing.
            bool hit = e.Button == MouseButtons.Left && i >= 0 && i == _pressed && e.Y >= 0 && e.Y < Height;
            _pressed = -1;
            if (hit)
            {
                // The selection is set first, so an ItemClicked handler sees the new index and may
                // change it.
                SelectedIndex = i;
                ItemClicked?.Invoke(i);
            }
            base.OnMouseUp(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Rectangle rc = ClientRectangle;
            using (var b = new SolidBrush(TrackColor)) g.FillRectangle(b, rc);
            using (var p = new Pen(Theme.BorderCol2)) g.DrawRectangle(p, 0, 0, rc.Width - 1, rc.Height - 1);
            int n = Items == null ? 0 : Items.Length;
            // With no items only the empty track and its border are drawn.
            if (n == 0) return;
            Tx.Prep(g);
            float sp = 0.5f * Ux;
            using (Font f = UseOswald ? Theme.OswaldPx(TextPx, Weight) : Theme.BarlowPx(TextPx, Weight))
            {
                for (int i = 0; i < n; i++)
                {
                    // Example: 3 items on 100 px give edges 0, 33, 66 and 100, so the last segment
                    // is 34 px wide and integer edges leave no gaps.
                    int x0 = i * rc.Width / n, x1 = (i + 1) * rc.Width / n;
                    var seg = new Rectangle(x0, 0, x1 - x0, rc.Height);
                    bool sel = i == _sel;
                    Color txt;
                    if (sel && !DimAll)
                    {
                        // The selected segment gets a 16% amber fill and a 55% amber border over
                        // the track colour.
                        using (var b = new SolidBrush(Theme.Over(TrackColor, Theme.Amber, 0.16))) g.FillRectangle(b, seg);
                        using (var p = new Pen(Theme.Over(TrackColor, Theme.Amber, 0.55)))
                            g.DrawRectangle(p, seg.X, seg.Y, seg.Width - 1, seg.Height - 1);
                        txt = Theme.Amber;
                    }
                    else if (sel)
                    {
                        // Still shows which step is chosen, without looking active.
                        using (var p = new Pen(Theme.BorderCol))
                            g.DrawRectangle(p, seg.X, seg.Y, seg.Width - 1, seg.Height - 1);
                        txt = Theme.TextMutedC;
                    }
                    else
                    {
                        if (i == _hover)
                            using (var b = new SolidBrush(Theme.BgControlHover)) g.FillRectangle(b, Rectangle.Inflate(seg, 0, -1));
                        // Seams go only between unselected neighbours: none left of the first
                        // segment and none just right of the selected one, whose border already
                        // marks that edge.
                        if (i > 0 && i - 1 != _sel)
                            using (var p = new Pen(Theme.Seam)) g.DrawLine(p, x0, 4, x0, rc.Height - 5);
                        txt = DimAll ? Theme.TextFaint : (i == _hover ? Theme.TextSecondary : Theme.TextMutedC);
                    }
                    // Items are measured against the segment width less a 6·Ux inset, and a null
                    // item draws as empty.
                    string s = Tx.Fit(g, Items[i] ?? "", f, sp, seg.Width - 6 * Ux);
                    Tx.DrawIn(g, s, f, txt, seg, HAlign.Center, sp, 0f);
                }
            }
        }
    }
}
