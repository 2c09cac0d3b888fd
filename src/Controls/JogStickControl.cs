/*
 * Turns a left-button drag into a normalised deflection and raises DeflectionChanged only when
 * that value changes. Mouse down sets _held and captures the mouse, and each move then goes to
 * Track. Button up or loss of capture recentres the stick. Track clamps the value to the unit
 * circle and zeroes the dead zone before Report stores it and repaints. SafetyCheck is called from
 * outside; it recentres an off-centre stick when _held is clear, or when neither the left button
 * nor a touch contact is down.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// A virtual joystick: drag the knob away from the centre and the deflection (−1..1 per axis,
    /// +Y and +Z up) is the jog rate; letting go springs it back and reports (0, 0). Vertical = a
    /// one-axis throttle (the second value only). A dead-man rule backs the release: SafetyCheck
    /// recentres a stick that is deflected while no button or finger holds it.
    /// </summary>
    public sealed class JogStickControl : ChipBase
    {
        /// <summary>
        /// Deflection magnitude below which Track reports (0, 0). With 60 px of travel, a drag 4 px
        /// off centre gives 0.067 and reads as no jog.
        /// </summary>
        const double DeadZone = 0.08;

        public bool Vertical;
        public event Action<double, double> DeflectionChanged;

        double _nx, _ny;
        bool _held;


        /// <summary>
        /// Example: a 200×200 horizontal stick has KnobR 40 and Travel 100 − 40 = 60, so at full
        /// deflection the knob's edge reaches the well's rim.
        /// </summary>
        float KnobR { get { return Math.Min(Width, Height) * (Vertical ? 0.42f : 0.2f); } }
        float Travel { get { return Vertical ? Height / 2f - KnobR : Math.Min(Width, Height) / 2f - KnobR; } }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            _held = true;
            Capture = true;
            Track(e.Location);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_held) Track(e.Location);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Left) Center();
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            // If capture is lost while the stick is still held, for example because another window
            // took it, the stick must not stay deflected.
            if (_held && !Capture) Center();
        }

        /// <summary>Dead-man: recentre a deflected stick that nothing holds any more.</summary>
        public void SafetyCheck()
        {
            if (_nx == 0 && _ny == 0) return;
            if (!_held || ((Control.MouseButtons & MouseButtons.Left) == 0 && !TouchInput.HasActiveContact(this))) Center();
        }

        void Track(Point p)
        {
            // Travel can be zero or negative on a tiny control; the floor of 1 keeps the division
            // finite and the sign correct.
            double t = Math.Max(1, Travel);
            double nx = Vertical ? 0 : (p.X - Width / 2.0) / t;
            // Screen y grows downward, so the sign is flipped to make up positive.
            double ny = -(p.Y - Height / 2.0) / t;
            double mag = Math.Sqrt(nx * nx + ny * ny);
            // Clamp to the unit circle: a point 120 px right with Travel 60 gives nx 2 and mag 2,
            // and becomes (1, 0).
            if (mag > 1) { nx /= mag; ny /= mag; mag = 1; }
            if (mag < DeadZone) nx = ny = 0;
            Report(nx, ny);
        }

        void Center()
        {
            // _held is cleared before capture is released, so the capture-changed handler this may
            // raise finds it false and does not recentre a second time.
            _held = false;
            if (Capture) Capture = false;
            Report(0, 0);
        }

        void Report(double nx, double ny)
        {
            // The exact comparison suppresses repeat events; for example, every move inside the
            // dead zone reports (0, 0) only once.
            if (nx == _nx && ny == _ny) return;
            _nx = nx; _ny = ny;
            Invalidate();
            DeflectionChanged?.Invoke(nx, ny);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float cx = Width / 2f, cy = Height / 2f, kr = KnobR, t = Travel;
            bool live = _nx != 0 || _ny != 0;
            using (var well = new SolidBrush(Theme.BgElement))
            using (var rim = new Pen(Theme.BorderCol))
            {
                if (Vertical)
                {
                    var r = new RectangleF(cx - kr - U(4), U(2), 2 * kr + U(8), Height - U(4));
                    g.FillRectangle(well, r);
                    g.DrawRectangle(rim, r.X, r.Y, r.Width, r.Height);
                }
                else
                {
                    // The well's radius is travel plus knob radius, so the knob stays inside it at
                    // full deflection.
                    float rr = t + kr;
                    g.FillEllipse(well, cx - rr, cy - rr, 2 * rr, 2 * rr);
                    g.DrawEllipse(rim, cx - rr, cy - rr, 2 * rr, 2 * rr);
                }
            }
            using (var cross = new Pen(Theme.BorderCol2))
            {
                if (!Vertical) g.DrawLine(cross, cx - t, cy, cx + t, cy);
                g.DrawLine(cross, cx - (Vertical ? kr : 0), cy, cx + (Vertical ? kr : 0), cy);
                if (!Vertical) g.DrawLine(cross, cx, cy - t, cx, cy + t);
            }
            // Converts the normalised values back to pixels, negating y again for screen
            // coordinates.
            float kx = cx + (float)(_nx * t), ky = cy - (float)(_ny * t);
            using (var knob = new SolidBrush(live ? Theme.Amber : Theme.BgControlHover))
            using (var edge = new Pen(live ? Theme.AmberBright : Theme.BorderCol))
            {
                g.FillEllipse(knob, kx - kr, ky - kr, 2 * kr, 2 * kr);
                g.DrawEllipse(edge, kx - kr, ky - kr, 2 * kr, 2 * kr);
            }
        }
    }
}
