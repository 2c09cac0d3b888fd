/*
 * Gives derived dialogs a borderless window centred on the owner's screen and sized in design
 * units. The constructor fixes the scale factor from that screen's height, and S, Lbl, Btn and Box
 * multiply every position, size and text size by it before adding the control. Derived
 * constructors call these helpers after the base constructor has set the scale. SetLabel changes a
 * label later and repaints only when the text or colour differs.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// Base of the main window's small borderless windows (E-stop recovery, MDI keypad, offsets,
    /// fixture picker): the app's panel colour with an amber edge, scaled to the owner's screen,
    /// built from HelmButtons in design units. Escape closes.
    /// </summary>
    public abstract class PanelDialog : Form
    {
        /// <summary>Design px → device px (1080 px tall screen = 1.0, never below 0.6).</summary>
        protected readonly float _ux;

        protected PanelDialog(Form owner, double designW, double designH)
        {
            // With no owner the primary screen is used, and the dialog is centred on whichever
            // screen is chosen.
            Rectangle sb = owner != null ? Screen.FromControl(owner).Bounds : Screen.PrimaryScreen.Bounds;
            // Example: a 2160 px tall screen gives 2.0; a 600 px screen gives 0.556, which is
            // raised to the 0.6 floor.
            _ux = Math.Max(0.6f, sb.Height / 1080f);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = Theme.BgPanel;
            KeyPreview = true;
            // ClientSize must be set before Location, because centring reads Width and Height.
            ClientSize = new Size(S(designW), S(designH));
            Location = new Point(sb.Left + (sb.Width - Width) / 2, sb.Top + (sb.Height - Height) / 2);
            // KeyPreview lets the form see Escape before the focused child does, and Handled stops
            // the key going further.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.Handled = true; Close(); } };
        }

        /// <summary>
        /// Example: 24 design px at scale 1.5 gives 36 device px; Math.Round rounds a half to the
        /// even neighbour, so 2.5 becomes 2.
        /// </summary>
        protected int S(double v) { return (int)Math.Round(v * _ux); }

        protected HelmButton Lbl(string text, double x, double y, double w, double h, float px, Color col,
            int weight = 400, HAlign align = HAlign.Left, bool oswald = false)
        {
            // A label is a HelmButton with IsLabel set and the same colour for its normal and
            // hover text; BackColor copies the dialog's, so the label blends into the panel.
            var l = new HelmButton
            {
                Text = text, IsLabel = true, Align = align, UseOswald = oswald, Weight = weight, SpacingEm = .5f,
                TextPx = px * _ux, Ux = _ux, TextN = col, TextH = col, BackN = Color.Empty, BackColor = BackColor,
                BorderPx = 0, Bounds = new Rectangle(S(x), S(y), S(w), S(h))
            };
            Controls.Add(l);
            return l;
        }

        /// <summary>A button from HelmButton's ready-made styles (Grey, AmberAction, GreenAction…).</summary>
        protected HelmButton Btn(HelmButton b, double x, double y, double w, double h, float px, Action click)
        {
            b.TextPx = px * _ux; b.Ux = _ux; b.BackColor = BackColor;
            b.Bounds = new Rectangle(S(x), S(y), S(w), S(h));
            if (click != null) b.Click += (s, e) => click();
            Controls.Add(b);
            return b;
        }

        protected DarkTextBox Box(string text, double x, double y, double w, double h, float px)
        {
            var t = new DarkTextBox { Text = text, Ux = _ux, Bounds = new Rectangle(S(x), S(y), S(w), S(h)) };
            t.SetFontPx(px * _ux);
            Controls.Add(t);
            return t;
        }

        protected static void SetLabel(HelmButton l, string text, Color col)
        {
            // Repeated calls with the same text and colour cost no repaint.
            if (l.Text == text && l.TextN == col) return;
            l.TextN = col; l.TextH = col; l.Text = text; l.Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The edge is amber blended halfway into the panel colour; subtracting one from the
            // width and height keeps the one-pixel frame inside the client area.
            using (var p = new Pen(Theme.Over(Theme.BgPanel, Theme.Amber, 0.5)))
                e.Graphics.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }
    }
}
