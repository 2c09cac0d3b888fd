using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// The app's alerts and confirmations: a borderless modal in the app's own look (like
    /// ChooseBoardForm), edged in the tone's colour and centred on the owner. It shows a small
    /// letter-spaced caption, a large heading and the wrapped body; the body scrolls when it
    /// would not fit on the screen. Escape cancels.
    /// </summary>
    public static class HelmDialog
    {
        public enum Tone { Info, Confirm, Warn, Danger }

        /// <summary>
        /// Told (caption, heading, body, tone) each time a dialog opens, so a second display such
        /// as the phone pendant can show it too. Null = nobody listens.
        /// </summary>
        public static Action<string, string, string, Tone> Mirror;

        public static void Alert(IWin32Window owner, string caption, string heading, string body, Tone tone)
        {
            Show(owner, caption, heading, body, "OK", null, tone);
        }

        /// <summary>True only when the operator presses the OK button (okText).</summary>
        public static bool Confirm(IWin32Window owner, string caption, string heading, string body, string okText, Tone tone)
        {
            return Show(owner, caption, heading, body, okText, "CANCEL", tone);
        }

        static bool Show(IWin32Window owner, string caption, string heading, string body, string okText, string cancelText, Tone tone)
        {
            // A failing mirror must never keep the operator from seeing the dialog itself.
            try { Mirror?.Invoke(caption, heading, body, tone); } catch { }
            using (var f = new DialogForm(owner, caption, heading, body, okText, cancelText, tone))
                return f.ShowDialog(owner) == DialogResult.OK;
        }

        sealed class DialogForm : Form
        {
            const int Pad = 24, W = 460, BtnH = 40;
            readonly float _ux;
            readonly Color _edge;
            int S(double v) { return (int)Math.Round(v * _ux); }

            public DialogForm(IWin32Window owner, string caption, string heading, string body,
                string okText, string cancelText, Tone tone)
            {
                var oc = owner as Control;
                Form of = oc == null ? null : (oc as Form ?? oc.FindForm());
                Rectangle area = of != null && of.Visible ? of.Bounds
                    : (oc != null ? Screen.FromControl(oc) : Screen.PrimaryScreen).WorkingArea;
                Rectangle screen = Screen.FromRectangle(area).WorkingArea;
                // Same scale rule as ChooseBoardForm: 1080 px tall = 1.25, never below 0.6.
                _ux = Math.Max(0.6f, screen.Height / 1080f * 1.25f);

                Color accent, accentText;
                switch (tone)
                {
                    case Tone.Danger: accent = Theme.Red; accentText = Theme.RedSoft; break;
                    case Tone.Confirm: accent = Theme.RunGreen; accentText = Theme.RunGreenLight; break;
                    case Tone.Info: accent = Theme.FeedCyan; accentText = Theme.FeedCyan; break;
                    default: accent = Theme.Amber; accentText = Theme.Amber; break;
                }
                _edge = Theme.Over(Theme.BgPanel, accent, 0.5);

                FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.Manual;
                ShowInTaskbar = false;
                BackColor = Theme.BgPanel;
                Text = caption ?? "";
                KeyPreview = true;
                KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel; };

                int inner = S(W - 2 * Pad);
                int y = S(20);
                Controls.Add(Label(caption, S(Pad), y, inner, S(22), 11, accentText, 700, 1.6f));
                y += S(30);
                int hh = TextHeight(heading, 17, 700, inner);
                Controls.Add(Label(heading, S(Pad), y, inner, hh, 17, Theme.TextPrimary, 700, 0f));
                y += hh + S(12);

                // The body grows to fit, up to what the screen leaves; beyond that it scrolls.
                int bh = TextHeight(body, 11.5f, 400, inner - S(18));
                int room = screen.Height * 9 / 10 - y - S(24 + BtnH + 20);
                int ph = Math.Max(S(40), Math.Min(bh, room));
                var panel = new Panel { BackColor = Theme.BgPanel, AutoScroll = bh > ph, Bounds = new Rectangle(S(Pad), y, inner, ph) };
                panel.Controls.Add(Label(body, 0, 0, inner - S(18), bh, 11.5f, Theme.TextSecondary, 400, 0f));
                Controls.Add(panel);
                y += ph + S(24);

                // Buttons size to their text and sit at the right, OK outermost.
                int right = S(W - Pad);
                int okW = ButtonWidth(okText);
                var ok = Button(okText, right - okW, y, okW,
                    Theme.Over(Theme.BgPanel, accent, 0.14), Theme.Over(Theme.BgPanel, accent, 0.24),
                    accentText, accentText, Theme.Over(Theme.BgPanel, accent, 0.5));
                ok.Click += (s, e) => DialogResult = DialogResult.OK;
                if (cancelText != null)
                {
                    int cw = ButtonWidth(cancelText);
                    var cancel = Button(cancelText, right - okW - S(10) - cw, y, cw, Theme.BgControl, Theme.BgControlHover,
                        Theme.TextSecondary, Theme.TextPrimary, Theme.BorderCol2);
                    cancel.Click += (s, e) => DialogResult = DialogResult.Cancel;
                }

                ClientSize = new Size(S(W), y + S(BtnH) + S(20));
                Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);
                TouchInput.EnableTree(this);
            }

            /// <summary>Height of text wrapped the way a HelmButton label wraps it.</summary>
            int TextHeight(string s, float px, int weight, int width)
            {
                using (var bmp = new Bitmap(1, 1))
                using (var g = Graphics.FromImage(bmp))
                using (var f = Theme.BarlowPx(px * _ux, weight))
                {
                    Tx.Prep(g);
                    int lines = Math.Max(1, Tx.Wrap(g, s ?? "", f, width).Count);
                    return (int)Math.Ceiling(lines * Tx.Measure(g, "Ag", f, 0).Height) + S(4);
                }
            }

            int ButtonWidth(string text)
            {
                using (var bmp = new Bitmap(1, 1))
                using (var g = Graphics.FromImage(bmp))
                using (var f = Theme.BarlowPx(11 * _ux, 700))
                    return Math.Max(S(110), (int)Math.Ceiling(Tx.Measure(g, text, f, 1.2f * _ux).Width) + S(44));
            }

            HelmButton Label(string text, int x, int y, int w, int h, float px, Color col, int weight, float sp)
            {
                return new HelmButton
                {
                    Text = text ?? "", IsLabel = true, Align = HAlign.Left, Weight = weight, SpacingEm = sp,
                    TextPx = px * _ux, Ux = _ux, TextN = col, BackN = Color.Empty, BackColor = Theme.BgPanel,
                    BorderPx = 0, Bounds = new Rectangle(x, y, w, h)
                };
            }

            HelmButton Button(string text, int x, int y, int w, Color back, Color backH, Color txt, Color txtH, Color border)
            {
                var b = new HelmButton
                {
                    Text = text, Weight = 700, SpacingEm = 1.2f, TextPx = 11 * _ux, Ux = _ux,
                    BackColor = Theme.BgPanel, BackN = back, BackH = backH, TextN = txt, TextH = txtH, BorderN = border,
                    Bounds = new Rectangle(x, y, w, S(BtnH))
                };
                Controls.Add(b);
                return b;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                using (var p = new Pen(_edge))
                    e.Graphics.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            }
        }
    }
}
