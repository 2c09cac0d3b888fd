using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TorveFen
{
    /// <summary>
    /// A horizontal slide whose displacement FROM CENTER is the live jog rate, tapering BOTH ways
    /// (grab and drag; release snaps back to center and stops).
    /// </summary>
    public sealed class WindSlider : Control
    {
        /// <summary>
        /// SCRUB MODE: paint only. The centered hint reads PICK RESUME POINT instead of WIND.
        /// </summary>
        private bool _scrubMode;

        /// <summary>Buffer-start glow: a hard wall is ahead on the back-wind side. The hint reads
        /// "BUFFER START" and a red rail glows at the left edge. Paint-only, never writes jog.</summary>
        private bool _wallGlow;

        private bool _dragging;
        private double _raw;   // -1 .. 1, signed displacement from thumb-follows-cursor
        private double _sent;  // last value we sent out (dead-zone filter)

        /// <summary>Fires the shaped deflection (-1..1).</summary>
        public event Action<double> Deflection;

        public bool ScrubMode
        {
            get { return _scrubMode; }
            // Repainting only on a real change avoids needless redraws when the caller sets the
            // same mode repeatedly.
            set { if (_scrubMode != value) { _scrubMode = value; Invalidate(); } }
        }

        public void ShowWallGlow(bool on)
        {
            // An unchanged state returns early, so callers can set this on every update without
            // repainting.
            if (_wallGlow == on) return;
            _wallGlow = on;
            Invalidate();
        }

        public WindSlider()
        {
            // Double buffering with all painting in WM_PAINT avoids flicker while the thumb moves
            // on every mouse move.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.BgPanelDeep;
        }

        /// <summary>The tiny SIGNED terrain hill: feel = raw * |raw|. Pure, so the shape is testable.</summary>
        internal static double Shape(double raw)
        {
            if (raw > 1) raw = 1;
            if (raw < -1) raw = -1;
            // Squaring the magnitude keeps the sign and gives fine control near center: raw 0.5
            // gives 0.25 and raw -0.2 gives -0.04.
            return raw * Math.Abs(raw);
        }

        /// <summary>The 17px label band sits ABOVE the track.</summary>
        private const int CapBand = 17;

        // Geometry excludes the label BAND, not the whole height.
        private int SlideCy { get { return CapBand + (Height - CapBand) / 2; } }
        /// <summary>
        /// The thumb is never narrower than 26px, so it stays grabbable on short controls.
        /// </summary>
        private int ThumbW { get { return Math.Max(26, Height / 2); } }
        private int TrackPad { get { return ThumbW / 2 + 6; } }
        /// <summary>
        /// At least 1, so the division in OnMouseMove never divides by zero on a very narrow
        /// control.
        /// </summary>
        private int HalfTravel { get { return Math.Max(1, (Width / 2) - TrackPad); } }

        /// <summary>Thumb x-center: the instrument center + the signed deflection.</summary>
        private int ThumbCx { get { return (Width / 2) + (int)Math.Round((_raw * HalfTravel)); } }

        /// <summary>The handle: below the 17px CapBand, so the band stays clear for the label.</summary>
        private Rectangle ThumbRect { get { int y = 20, h = Height - y - 4; return new Rectangle(ThumbCx - ThumbW / 2, y, ThumbW, Math.Max(12, h)); } }

        private void Send()
        {
            double v = Shape(_raw);
            // dead-zone: don't resend on sub-0.5% wobble at center/edges
            if (v == _sent) return;
            // Small steps near a nonzero value are dropped, so _sent can trail _raw by under
            // 0.005; an exact 0 always passes this filter.
            if (Math.Abs(v - _sent) < 0.005 && v != 0) return; // soft filter, but ALWAYS send the exact 0 on release
            _sent = v;
            var h = Deflection;
            if (h != null) h(v);
        }

        /// <summary>YIELD = SNAP TO CENTER and STOP — but only when deflected (no spurious 0).</summary>
        private void ReleaseToCenter()
        {
            // Clearing the flag first means a pointer move that arrives after the snap can no
            // longer set a new nonzero deflection.
            _dragging = false; // clear BEFORE Capture flips, so the capture-change release doesn't double-fire
            // Skipping the emit when both values are already zero keeps repeated releases (mouse
            // up, then capture loss) from firing a second 0.
            if (_raw != 0 || _sent != 0)
            {
                _raw = 0;
                // Setting _sent before raising the event makes it match what listeners received,
                // so the next drag's Send compares against 0.
                _sent = 0; // force the exact-zero emit even if _raw was already ~0
                var h = Deflection;
                if (h != null) h(0);
                Invalidate();
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            // Grab the HANDLE (with a little slack); the thumb then follows the cursor.
            var r = ThumbRect; r.Inflate(8, 6);
            // A press outside the inflated handle does nothing; the thumb never jumps to the click
            // point.
            if (!r.Contains(e.Location)) return;
            _dragging = true;
            Capture = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_dragging) return;
            // Example: Width 300 and Height 40 give ThumbW 26, TrackPad 19 and HalfTravel 131, so
            // X 281 maps to raw 1.0 and X 19 to -1.0.
            double raw = (e.X - (Width / 2.0)) / HalfTravel; // thumb FOLLOWS the cursor
            // Clamping lets the cursor run past the track ends while the output stays at full
            // rate.
            if (raw > 1) raw = 1; if (raw < -1) raw = -1;
            if (raw != _raw)
            {
                _raw = raw;
                Send();
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            ReleaseToCenter();
        }

        // THE SNAP RULE: every way off-before-release snaps to center AND STOPS. No memory slider.
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); if (!Capture) ReleaseToCenter(); }
        /// <summary>
        /// Losing capture without a mouse up (another window takes focus, capture taken away) still
        /// snaps back and stops.
        /// </summary>
        protected override void OnMouseCaptureChanged(EventArgs e) { base.OnMouseCaptureChanged(e); if (!Capture) ReleaseToCenter(); }
        protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); if (!Visible) ReleaseToCenter(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); if (!Enabled) ReleaseToCenter(); }

        /// <summary>Emits an explicit 0 when deflected, so a slider left at a stale nonzero value cannot resume jog.</summary>
        public void ForceRelease() { ReleaseToCenter(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int cy = SlideCy;
            // Track: a faint amber rail through the band's midline, with hairline edges.
            Rectangle track = new Rectangle(TrackPad - 6, cy - 3, Width - 2 * (TrackPad - 6), 6);
            using (var bg = new SolidBrush(Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.10)))
                g.FillRectangle(bg, track);
            using (var bd = new Pen(Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.35), 1f))
                g.DrawRectangle(bd, track.X, track.Y, track.Width, track.Height);

            // deflection fill from center
            if (_raw != 0)
            {
                int x0 = Width / 2, x1 = ThumbCx;
                if (x1 < x0) { int t = x0; x0 = x1; x1 = t; }
                using (var fillB = new SolidBrush(Color.FromArgb(150, Theme.Amber)))
                    g.FillRectangle(fillB, x0, cy - 3, Math.Max(1, x1 - x0), 6);
            }

            // center notch
            using (var notchP = new Pen(Theme.AmberBright, 2f))
                g.DrawLine(notchP, Width / 2, cy - 8, Width / 2, cy + 8);

            // BUFFER-START GLOW: a 7px red rail at x=0 (the wall side), full height, only while
            // _wallGlow is live; off, no pixel changes.
            if (_wallGlow)
            {
                using (var glowB = new SolidBrush(Color.FromArgb(90, Theme.Red)))
                    g.FillRectangle(glowB, 0, 2, 7, Height - 4);
            }

            // thumb
            Rectangle th = ThumbRect;
            using (var thB = new SolidBrush(Theme.Over(Theme.BgPanelDeep, Theme.Amber, _dragging ? 0.30 : 0.14)))
                g.FillRectangle(thB, th);
            using (var thP = new Pen(_dragging ? Theme.AmberBright : Theme.Amber, 1.4f))
                g.DrawRectangle(thP, th.X, th.Y, th.Width, th.Height);
            // grip ticks on the handle
            using (var tickP = new Pen(Color.FromArgb(170, Theme.Amber), 1f))
            {
                int cxh = th.X + th.Width / 2;
                g.DrawLine(tickP, cxh - 4, th.Y + 8, cxh - 4, th.Bottom - 8);
                g.DrawLine(tickP, cxh, th.Y + 6, cxh, th.Bottom - 6);
                g.DrawLine(tickP, cxh + 4, th.Y + 8, cxh + 4, th.Bottom - 8);
            }

            // label — ONE centered one-liner in the band above the track: the buffer-start warning,
            // the live jog % with its direction arrow, or the idle mode hint.
            double shape = Shape(_raw);
            string hint;
            // The warning takes the place of the percentage only while deflected toward the wall
            // side; a forward deflection still shows its rate.
            if (_wallGlow && shape < 0)
                hint = "BUFFER START — STOP TO WIND BACK";
            else if (shape != 0)
                hint = (shape < 0 ? "‹ " : "") + Math.Abs(shape * 100).ToString("0") + "%" + (shape > 0 ? " ›" : "");
            else
                hint = _scrubMode ? "‹ PICK RESUME POINT ›" : "‹ WIND ›";
            using (var lhB = new SolidBrush((_wallGlow && shape < 0) ? Theme.AmberBright : Theme.Amber))
            {
                Font labF = Theme.BarlowPx(10.5f, 700);
                SizeF lh = g.MeasureString(hint, labF);
                if (lh.Width > Width - 4) // a tight window never clips the hint
                {
                    // The font shrinks in proportion to the overflow but never below 7.5, so a
                    // very narrow control may still clip the text.
                    Font f2 = Theme.BarlowPx(Math.Max(7.5f, 10.5f * (Width - 4) / lh.Width), 700);
                    // Each font is disposed after it is replaced or used, so every paint releases
                    // the fonts it created.
                    labF.Dispose(); labF = f2; lh = g.MeasureString(hint, labF);
                }
                g.DrawString(hint, labF, lhB, (Width - lh.Width) / 2f, Math.Max(1, (CapBand - lh.Height) / 2f)); // centered in the 17px band
                labF.Dispose();
            }
        }
    }
}
