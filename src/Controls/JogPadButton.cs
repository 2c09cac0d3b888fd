using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// One jog pad. It only describes itself (DirX/DirY, or IsZ with its Axis and the direction
    /// in DirY) and shows the pressed look; the host jogs from its MouseDown/MouseUp. Pads with
    /// no Text draw a diagonal arrow. In StepMode the pad is outlined amber (one step per press).
    /// </summary>
    public class JogPadButton : Control
    {
        public int DirX, DirY;
        public bool IsZ;
        /// <summary>Axis a vertical (IsZ) pad moves: 2 = Z, 3.. = A, B, C.</summary>
        public int Axis;
        public bool StepMode;

        bool _down, _hover;

        public JogPadButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.StandardDoubleClick, false);
            TabStop = false;
        }

        /// <summary>Clears the pressed look without raising anything (the host already stopped the jog).</summary>
        public void ForceRelease()
        {
            if (_down) { _down = false; Invalidate(); }
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) { _down = true; Invalidate(); }
            base.OnMouseDown(e);
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            ForceRelease();
            base.OnMouseUp(e);
        }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Rectangle rc = ClientRectangle;
            Color back = _down ? Theme.Over(Theme.BgPanel, Theme.Amber, 0.22) : _hover ? Theme.BgControlHover : Theme.BgControl;
            Color border = _down ? Theme.Amber : StepMode ? Theme.Over(Theme.BgPanel, Theme.Amber, 0.45) : Theme.BorderCol2;
            Color fg = _down ? Theme.Amber : StepMode ? Theme.AmberBright : Theme.TextSecondary;
            using (var b = new SolidBrush(back)) g.FillRectangle(b, rc);
            using (var p = new Pen(border)) g.DrawRectangle(p, 0, 0, rc.Width - 1, rc.Height - 1);

            float side = Math.Min(rc.Width, rc.Height);
            if (!string.IsNullOrEmpty(Text))
            {
                Tx.Prep(g);
                using (Font f = Theme.OswaldPx(side * 0.28f, 600))
                    Tx.DrawIn(g, Text, f, fg, rc, HAlign.Center, 0f, 0f);
                return;
            }
            // Diagonal pad: an arrow from the centre toward its corner (screen y grows downward).
            float cx = rc.Width / 2f, cy = rc.Height / 2f, r = side * 0.24f;
            float dx = Math.Sign(DirX) * 0.7071f, dy = -Math.Sign(DirY) * 0.7071f;
            var tip = new PointF(cx + dx * r, cy + dy * r);
            var tail = new PointF(cx - dx * r, cy - dy * r);
            var old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var p = new Pen(fg, Math.Max(1.5f, side / 22f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            {
                g.DrawLine(p, tail, tip);
                float a = r * 0.6f;
                g.DrawLine(p, tip, new PointF(tip.X - dx * a, tip.Y));
                g.DrawLine(p, tip, new PointF(tip.X, tip.Y - dy * a));
            }
            g.SmoothingMode = old;
        }
    }
}
