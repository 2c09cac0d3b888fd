/*
 * Lays out and paints a vertical stack of NavItem entries, with a pendant block and an update band
 * pinned to the bottom. Item height is recomputed from Items.Count on every paint and hit test.
 * Mouse moves track the hovered enabled item. A left click goes to ItemClicked, PendantQrClicked
 * or UpdateBandClicked, depending on the region it falls in. The active item is found by matching
 * labels against ActiveLabel, not by index. The property setters pass their field through Change,
 * and a null PendantUrl hides the QR block from both painting and clicking.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>One destination on the navigation rail.</summary>
    public sealed class NavItem
    {
        public readonly string Label;
        public readonly Glyph Glyph;
        /// <summary>
        /// Disabled items get no hover, no active mark and no clicks, but they still take up a
        /// slot.
        /// </summary>
        public readonly bool Enabled;
        /// <summary>Shown greyed with a SOON tag: the screen is announced, not there yet.</summary>
        public bool Soon;

        public NavItem(string label, Glyph glyph, bool enabled)
        {
            Label = label; Glyph = glyph; Enabled = enabled;
        }
    }

    /// <summary>
    /// The left navigation rail: one glyph-and-label item per screen (the active one marked amber),
    /// and at the foot the phone-pendant QR, the "update ready" band and the version line.
    /// </summary>
    public sealed class NavRail : ChipBase
    {
        /// <summary>
        /// Items may be edited directly; the layout reads the list afresh on each paint and hit
        /// test.
        /// </summary>
        public readonly List<NavItem> Items = new List<NavItem>();
        /// <summary>
        /// A non-null _url alone turns on the QR block; _qr only decides between the image and an
        /// empty outlined tile.
        /// </summary>
        string _version = "", _active = "", _updateBand, _url;
        Image _qr;
        int _hover = -1;

        public event Action<NavItem> ItemClicked;
        public event Action PendantQrClicked, UpdateBandClicked;

        public NavRail() { Cursor = Cursors.Hand; }

        public string Version { get { return _version; } set { Change(ref _version, value ?? ""); } }

        /// <summary>Label of the screen on show.</summary>
        public string ActiveLabel { get { return _active; } set { Change(ref _active, value ?? ""); } }

        /// <summary>The phone pendant's address; null hides the block.</summary>
        public string PendantUrl { get { return _url; } set { Change(ref _url, value); } }

        /// <summary>QR of that address; null (an address too long for a QR) leaves a PHONE tile.</summary>
        public Image PendantQr { get { return _qr; } set { Change(ref _qr, value); } }

        /// <summary>Text of the amber update band (e.g. "UPDATE READY"); null or empty hides it.</summary>
        public string UpdateBand { get { return _updateBand; } set { Change(ref _updateBand, value); } }

        // Geometry in device px, from the design rail (92 wide, 1080 tall).
        float ItemH { get { return U(Math.Min(68f, (1080f - 250f) / Math.Max(1, Items.Count))); } }
        /// <summary>
        /// Items start 12 units down and stack at ItemH each. ItemH shares 830 design units (1080
        /// less 250 for the foot) among the items, capped at 68, so 10 items get 68 each and 15 get
        /// about 55.3.
        /// </summary>
        RectangleF ItemRect(int i) { return new RectangleF(0, U(12) + i * ItemH, Width, ItemH); }
        /// <summary>
        /// A 68-unit square centred across the rail, with its top 200 units above the bottom.
        /// </summary>
        RectangleF QrRect { get { float s = U(68); return new RectangleF((Width - s) / 2f, Height - U(200), s, s); } }
        /// <summary>
        /// The band sits 120 units above the bottom, inset 6 on each side. At 14 units per line
        /// after a 6-unit top margin, three lines fit in its 52 units.
        /// </summary>
        RectangleF BandRect { get { return new RectangleF(U(6), Height - U(120), Width - U(12), U(52)); } }

        int HitItem(Point p)
        {
            // The first item whose rectangle contains the point wins; -1 means none.
            for (int i = 0; i < Items.Count; i++) if (ItemRect(i).Contains(p)) return i;
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int h = HitItem(e.Location);
            // Disabled items never take the hover highlight.
            if (h >= 0 && !Items[h].Enabled) h = -1;
            Change(ref _hover, h);
        }

        protected override void OnMouseLeave(EventArgs e) { Change(ref _hover, -1); base.OnMouseLeave(e); }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button != MouseButtons.Left) return;
            int i = HitItem(e.Location);
            // Any click on an item slot stops here, even on a disabled item, so it never reaches
            // the foot regions.
            if (i >= 0) { if (Items[i].Enabled) ItemClicked?.Invoke(Items[i]); return; }
            if (_url != null && QrRect.Contains(e.Location)) { PendantQrClicked?.Invoke(); return; }
            if (!string.IsNullOrEmpty(_updateBand) && BandRect.Contains(e.Location)) UpdateBandClicked?.Invoke();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.BgPanelDeep);
            using (var seam = new SolidBrush(Theme.Seam)) g.FillRectangle(seam, Width - 1, 0, 1, Height);
            Tx.Prep(g);
            using (Font fl = Theme.BarlowPx(U(10), 700))
            using (Font fs = Theme.BarlowPx(U(8), 700))
            {
                for (int i = 0; i < Items.Count; i++)
                {
                    NavItem it = Items[i];
                    RectangleF r = ItemRect(i);
                    // Active is matched by label, so two enabled items with the same label would
                    // both be marked.
                    bool active = it.Enabled && it.Label == _active;
                    // Order of precedence: disabled grey first, then active amber, then hover.
                    Color fg = !it.Enabled ? Theme.TextFaint : active ? Theme.Amber : i == _hover ? Theme.TextPrimary : Theme.TextSecondary;
                    if (active)
                    {
                        using (var b = new SolidBrush(Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.10))) g.FillRectangle(b, r);
                        // The left accent bar is at least 2 px wide at any scale.
                        using (var b = new SolidBrush(Theme.Amber)) g.FillRectangle(b, 0, r.Y, Math.Max(2, U(3)), r.Height);
                    }
                    // The icon is at most 24 units and never taller than 38% of the slot.
                    float isz = Math.Min(U(24), r.Height * 0.38f);
                    IconGlyphs.Draw(g, it.Glyph, new RectangleF((Width - isz) / 2f, r.Y + r.Height * 0.16f, isz, isz), isz, fg);
                    Tx.DrawIn(g, Tx.Fit(g, it.Label, fl, U(1), Width - U(6)), fl, fg,
                        new RectangleF(0, r.Y + r.Height * 0.58f, Width, r.Height * 0.26f), HAlign.Center, U(1));
                    if (it.Soon)
                        Tx.DrawIn(g, "SOON", fs, Theme.AmberDim, new RectangleF(0, r.Y + r.Height * 0.82f, Width, r.Height * 0.16f), HAlign.Center, U(1));
                }
                if (_url != null)
                {
                    RectangleF q = QrRect;
                    if (_qr != null)
                    {
                        // A white margin of 3 units around the QR gives the code a light border.
                        using (var w = new SolidBrush(Color.White)) g.FillRectangle(w, q.X - U(3), q.Y - U(3), q.Width + U(6), q.Height + U(6));
                        g.DrawImage(_qr, q);
                    }
                    else using (var p = new Pen(Theme.BorderCol)) g.DrawRectangle(p, q.X, q.Y, q.Width - 1, q.Height - 1);
                    Tx.DrawIn(g, "PHONE", fs, Theme.TextLabel, new RectangleF(0, q.Bottom + U(4), Width, U(14)), HAlign.Center, U(1));
                }
                if (!string.IsNullOrEmpty(_updateBand))
                {
                    RectangleF b = BandRect;
                    using (var br = new SolidBrush(Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.18))) g.FillRectangle(br, b);
                    using (var p = new Pen(Theme.Amber)) g.DrawRectangle(p, b.X, b.Y, b.Width - 1, b.Height - 1);
                    float y = b.Y + U(6);
                    // Each '\n'-separated line is fitted to the band width and drawn 14 units
                    // below the one before.
                    foreach (string line in _updateBand.Split('\n'))
                    {
                        Tx.DrawIn(g, Tx.Fit(g, line, fs, 0, b.Width - U(4)), fs, Theme.AmberBright, new RectangleF(b.X, y, b.Width, U(13)), HAlign.Center, 0);
                        y += U(14);
                    }
                }
                // The version line is shrunk to fit the rail width less 6 units.
                Tx.DrawIn(g, Tx.Fit(g, _version, fs, 0, Width - U(6)), fs, Theme.TextFaint,
                    new RectangleF(0, Height - U(36), Width, U(24)), HAlign.Center, 0);
            }
        }
    }
}
