using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// Flat horizontal slider: a thin track filled in Accent up to a rectangular thumb, with an
    /// optional tick mark. ValueChanged fires only when Value really changes (whether from a
    /// drag or from code), so a handler may set Value itself; ValueCommitted fires when a drag
    /// ends.
    /// </summary>
    public class FlatSlider : Control
    {
        double _min = 0, _max = 1, _snap = 0, _value = 0, _tick = double.NaN;
        bool _drag;

        public Color Accent = Theme.Amber;
        public float Ux = 1f;

        public event EventHandler ValueChanged;
        public event EventHandler ValueCommitted;

        public FlatSlider()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
        }

        /// <summary>True while the operator holds the thumb.</summary>
        public bool Dragging => _drag;

        /// <summary>Linear range min..max; snap &gt; 0 puts detents on multiples of snap, 0 = continuous.</summary>
        public void SetFlatLinear(double min, double max, double snap)
        {
            _min = min; _max = Math.Max(min, max); _snap = Math.Max(0, snap);
            Invalidate();
            Value = _value;   // re-clamp into the new range
        }

        /// <summary>Snapped and clamped into the range on set.</summary>
        public double Value
        {
            get { return _value; }
            set
            {
                if (double.IsNaN(value)) return;
                double v = _snap > 0 ? Math.Round(value / _snap) * _snap : value;
                v = Math.Max(_min, Math.Min(_max, v));
                if (v == _value) return;
                _value = v;
                Invalidate();
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Where a small tick is drawn on the track; NaN = no tick.</summary>
        public double TickValue
        {
            get { return _tick; }
            set
            {
                if (value == _tick || (double.IsNaN(value) && double.IsNaN(_tick))) return;
                _tick = value;
                Invalidate();
            }
        }

        float ThumbW => Math.Max(6f, 12f * Ux);
        float Left0 => ThumbW / 2f;
        float Span => Math.Max(1f, Width - ThumbW);
        float XOf(double v) => Left0 + (float)((_max > _min ? (v - _min) / (_max - _min) : 0) * Span);

        void SetFromX(int x) => Value = _min + Math.Max(0, Math.Min(1, (x - Left0) / Span)) * (_max - _min);

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left && Enabled)
            {
                _drag = true;   // WinForms captures the mouse for the press itself
                SetFromX(e.X);
                Invalidate();
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_drag) SetFromX(e.X);
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            EndDrag();
            base.OnMouseUp(e);
        }

        /// <summary>A drag cut short (capture taken away) still commits where it stopped.</summary>
        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            EndDrag();
            base.OnMouseCaptureChanged(e);
        }

        void EndDrag()
        {
            if (!_drag) return;
            _drag = false;
            Invalidate();
            ValueCommitted?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            float cy = Height / 2f;
            float th = Math.Max(2f, 4f * Ux);
            float kx = XOf(_value);
            using (var b = new SolidBrush(Theme.BgControl))
                g.FillRectangle(b, Left0, cy - th / 2f, Span, th);
            using (var b = new SolidBrush(Enabled ? Accent : Theme.TextFaint))
                g.FillRectangle(b, Left0, cy - th / 2f, kx - Left0, th);
            if (!double.IsNaN(_tick) && _tick >= _min && _tick <= _max)
            {
                float tx = (float)Math.Round(XOf(_tick));
                using (var b = new SolidBrush(Theme.TextMutedC))
                    g.FillRectangle(b, tx, cy - th * 2f, Math.Max(1f, Ux), th * 4f);
            }
            var thumb = new Rectangle((int)Math.Round(kx - ThumbW / 2f), (int)Math.Round(cy - Height * 0.35f),
                (int)Math.Round(ThumbW), (int)Math.Round(Height * 0.7f));
            if (_drag) GlowPainter.DrawHalo(g, thumb, Accent, 0.8f, (int)(8 * Ux));
            using (var b = new SolidBrush(Enabled ? Accent : Theme.TextFaint))
                g.FillRectangle(b, thumb);
            using (var p = new Pen(Theme.BgPanelDeep))
                g.DrawLine(p, thumb.X + thumb.Width / 2, thumb.Y + 3, thumb.X + thumb.Width / 2, thumb.Bottom - 4);
        }
    }
}
