/*
 * Provides an abstract borderless form that covers the given screen bounds, scales every child
 * control from a layout 900 virtual pixels tall, and builds a shared title and subtitle header.
 * The constructor derives the scale from the bounds height and creates the optional timer. It also
 * wires visibility: each time the form becomes visible, RefreshContent runs once, then OnTick runs
 * once and the timer starts. Hiding the form stops the timer and closing it disposes the timer.
 * Subclasses place controls through Lbl, Btn and MakeListPanel in virtual coordinates, which S
 * converts to real pixels. Exceptions from RefreshContent and timer ticks go to the log delegate
 * as messages instead of propagating.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// Base for the features that live on the machine screen: a BORDERLESS form
    /// placed over the given screen bounds that draws its own header row.
    /// Built in virtual pixels (pt * UX) like everything in the app, so every
    /// screen size comes out the same. Escape closes it; an optional timer
    /// ticks while it is visible.
    /// </summary>
    public abstract class FeatureScreenBase : Form
    {
        /// <summary>
        /// Real pixels per virtual pixel, fixed once in the constructor, so resizing the form later
        /// does not rescale anything.
        /// </summary>
        protected readonly float _ux;
        protected readonly Action<string> _log;
        private readonly System.Windows.Forms.Timer _tick;
        /// <summary>
        /// Clamped to zero or more, so the header boundary can only move inward from the right
        /// edge.
        /// </summary>
        private readonly double _headerRightReserve;

        /// <summary>
        /// Called each time the form becomes visible; an exception here is logged, and the timer
        /// still starts afterwards.
        /// </summary>
        protected abstract void RefreshContent();

        /// <summary>
        /// The header-right X boundary moves inward by this many virtual px.
        /// Set before the header is laid out in the constructor.
        /// </summary>
        protected double HeaderRightReserve { get { return _headerRightReserve; } }

        protected FeatureScreenBase(string title, string subtitle,
            Rectangle screenBounds, Action<string> log, int tickMs,
            double headerRightReserve = 0.0)
        {
            // A negative reserve would push HeaderRightX past the right edge, so it is clamped to
            // zero.
            _headerRightReserve = Math.Max(0.0, headerRightReserve);
            // A null log becomes a no-op delegate, so every later _log call can skip a null check.
            _log = log ?? delegate { };
            // Example: a 1080-pixel-tall screen gives 1.2; a 450-pixel screen gives 0.5, which is
            // raised to the 0.6 floor.
            _ux = Math.Max(0.6f, screenBounds.Height / 900.0f);

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = Theme.BgPanel;
            DoubleBuffered = true;
            // With KeyPreview, the form sees Escape even when a child control has focus.
            KeyPreview = true;
            // Bounds must be set before the header labels are built, because HeaderRightX reads
            // ClientSize, which matches Bounds on a borderless form.
            Bounds = screenBounds;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };

            // A tickMs of zero or less creates no timer; _tick stays null, and every later use
            // checks for that.
            if (tickMs > 0)
            {
                _tick = new System.Windows.Forms.Timer { Interval = tickMs };
                _tick.Tick += (s, e) =>
                {
                    try { OnTick(); }
                    catch (Exception ex) { _log("feature tick: " + ex.Message); }
                };
            }
            VisibleChanged += (s, e) =>
            {
                if (Visible)
                {
                    try { RefreshContent(); } catch (Exception ex) { _log("feature refresh: " + ex.Message); }
                    // Runs one tick immediately so the content does not wait a full interval; an
                    // exception from this first call is swallowed without logging.
                    if (_tick != null) { try { OnTick(); } catch { } _tick.Start(); }
                }
                else if (_tick != null) _tick.Stop();
            };
            // The timer is disposed only on close; hiding merely stops it, so the form can be
            // shown again.
            FormClosed += (s, e) => { if (_tick != null) _tick.Dispose(); };

            // --- common header row: title + subtitle ---
            Lbl(title, 18, 12, 130, 28, 16, Theme.TextPrimary, 600, 3.0f,
                HAlign.Left, true);
            // Subtitle width runs from x=150 to 16 short of HeaderRightX, with at least 200.
            // Example: a 1600x900 screen gives ux 1 and DW 1600; with no reserve HeaderRightX is
            // 1582, so the width is 1582-16-150=1416.
            if (!string.IsNullOrEmpty(subtitle))
                Lbl(subtitle, 150, 17, Math.Max(200, HeaderRightX - 16 - 150), 22,
                    11, Theme.TextMutedC, 400, 0.5f);
        }

        /// <summary>
        /// Default does nothing; only forms created with tickMs &gt; 0 ever call it.
        /// </summary>
        protected virtual void OnTick() { }

        // --- virtual sizes + small builders ---

        // control geometry (x, y, w, h) is in VIRTUAL pixels; S() scales to
        // actual pixels once, when the geometry is applied.
        protected int S(double v) { return (int)Math.Round(v * _ux); }

        /// <summary>
        /// Client size converted back to virtual pixels, so layout code can position controls
        /// relative to the edges without knowing the scale.
        /// </summary>
        protected double DW { get { return ClientSize.Width / (double)_ux; } }
        protected double DH { get { return ClientSize.Height / (double)_ux; } }
        /// <summary>
        /// Right limit of header content: 18 virtual px inside the right edge, minus the reserve.
        /// </summary>
        protected double HeaderRightX { get { return DW - 18 - _headerRightReserve; } }

        /// <summary>
        /// Label mode of HelmButton, added to parent or, when parent is null, to the form. Its
        /// BackColor copies the container's, and the font size is scaled by _ux as the geometry is.
        /// </summary>
        protected HelmButton Lbl(string text, double x, double y, double w, double h,
            float px, Color col, int weight = 400, float sp = 0.5f, HAlign align = HAlign.Left,
            bool oswald = false, Control parent = null)
        {
            var c = parent ?? this;
            var l = new HelmButton
            {
                Text = text, IsLabel = true, Align = align, UseOswald = oswald,
                TextN = col, TextH = col, BackN = Color.Empty,
                BackColor = c.BackColor,
                Weight = weight, SpacingEm = sp, TextPx = px * _ux, Ux = _ux,
                BorderPx = 0, Bounds = new Rectangle(S(x), S(y), S(w), S(h))
            };
            c.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Tone "amber" and "green" get tinted colours blended over BgPanel. Any other string gets
        /// neutral colours, and only "grey" also brightens its text on hover.
        /// </summary>
        protected HelmButton Btn(string text, double x, double y, double w, double h,
            float px, string tone, Control parent = null)
        {
            var c = parent ?? this;
            Color back, backH, text_, border;
            switch (tone)
            {
                case "amber":
                    back = Theme.Over(Theme.BgPanel, Theme.Amber, 0.12);
                    backH = Theme.Over(Theme.BgPanel, Theme.Amber, 0.20);
                    text_ = Theme.Amber;
                    border = Theme.Over(Theme.BgPanel, Theme.Amber, 0.45);
                    break;
                case "green":
                    back = Theme.Over(Theme.BgPanel, Theme.RunGreen, 0.14);
                    backH = Theme.Over(Theme.BgPanel, Theme.RunGreen, 0.22);
                    text_ = Theme.RunGreenLight;
                    border = Theme.Over(Theme.BgPanel, Theme.RunGreen, 0.45);
                    break;
                default:
                    back = Theme.BgControl; backH = Theme.BgControlHover;
                    text_ = Theme.TextSecondary; border = Theme.BorderCol2;
                    break;
            }
            var b = new HelmButton
            {
                Text = text, Weight = 700, SpacingEm = 1.0f, TextPx = px * _ux, Ux = _ux,
                BackColor = c.BackColor,
                BackN = back, BackH = backH, TextN = text_, TextH = tone == "grey" ? Theme.TextPrimary : text_,
                BorderN = border, BorderH = border,
                Bounds = new Rectangle(S(x), S(y), S(w), S(h))
            };
            c.Controls.Add(b);
            return b;
        }

        /// <summary>Scrolling wrapper for lists / content longer than its slot.</summary>
        protected Panel MakeListPanel(double x, double y, double w, double h)
        {
            // Always added to the form itself, not to a parent; callers put rows inside the
            // returned panel.
            var p = new Panel
            {
                AutoScroll = true, BackColor = Theme.BgPanelDeep,
                Bounds = new Rectangle(S(x), S(y), S(w), S(h))
            };
            Controls.Add(p);
            return p;
        }

        /// <summary>
        /// Returns early when nothing changed, so a timer that sets the same text each tick does
        /// not cause a repaint.
        /// </summary>
        protected static void SetLabel(HelmButton l, string text, Color col)
        {
            if (l.Text == text && l.TextN == col) return;
            l.TextN = col; l.TextH = col; l.Text = text; l.Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Width and height are reduced by one because DrawRectangle covers x through x+width,
            // which would put the right and bottom edges outside the client area.
            using (Pen p = new Pen(Theme.BorderCol))
                e.Graphics.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }
    }
}
