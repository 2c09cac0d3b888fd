/*
 * Collects text, a font family, bold and italic flags, and a letter height in a borderless dialog.
 * It passes them to TextArt.Build and returns the outlines in Result with DialogResult.OK. The
 * constructor builds every control once at a size scaled by ux. The bold and italic buttons flip
 * fields and are recoloured by StyleButtons, while the font button opens a popup list that writes
 * the chosen family back. If the build reports an error, the dialog stays open and shows the
 * message; Cancel closes with DialogResult.Cancel and leaves Result null. ChosenFamily reads back
 * the family in use, which may differ from lastFamily after a pick.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using TorveFen.Engrave;

namespace TorveFen.Controls
{
    /// <summary>
    /// In-app text-as-artwork entry. Takes any word or sentence, the font
    /// family, bold / italic and the letter height, and builds the outlines
    /// through TextArt. The result is an ordinary Artwork.
    /// </summary>
    public sealed class TextArtDialog : Form
    {
        /// <summary>
        /// Null until DoGenerate succeeds; it is set only together with DialogResult.OK.
        /// </summary>
        public Artwork Result { get; private set; }
        public string ChosenFamily { get { return _family; } }

        private readonly float _ux;
        private DarkTextBox _textBox;
        private DarkTextBox _heightBox;
        private HelmButton _btnFont, _btnBold, _btnItalic, _lblError;
        /// <summary>
        /// Arial unless the constructor receives a non-empty lastFamily.
        /// </summary>
        private string _family = "Arial";
        /// <summary>
        /// Bold starts on and italic off; StyleButtons at the end of Build matches the button
        /// colours to these.
        /// </summary>
        private bool _bold = true, _italic;

        private int S(double v) { return (int)Math.Round(v * _ux); }

        public TextArtDialog(float ux, string lastFamily)
        {
            // Uses the same 0.6 floor as the feature screens, so a tiny ux cannot shrink the
            // dialog further.
            _ux = Math.Max(0.6f, ux);
            if (!string.IsNullOrEmpty(lastFamily)) _family = lastFamily;

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            BackColor = Theme.BgPanelDeep;
            // The 560x430 virtual layout matches the coordinates used in Build.
            ClientSize = new Size(S(560), S(430));

            Build();
            // Called after Build, once every control, including the text boxes, has been added.
            TouchInput.EnableTree(this);
        }

        /// <summary>
        /// Label height is fixed at 18 virtual px; the error label overrides its bounds afterwards
        /// to get more room.
        /// </summary>
        private HelmButton Lbl(string text, double x, double y, double w,
            float px, Color col, int weight = 700, float sp = 1.2f)
        {
            var l = new HelmButton
            {
                Text = text, IsLabel = true, Align = HAlign.Left, Weight = weight,
                SpacingEm = sp, TextPx = px * _ux, Ux = _ux,
                TextN = col, TextH = col, BackN = Color.Empty,
                BackColor = Theme.BgPanelDeep, BorderPx = 0,
                Bounds = new Rectangle(S(x), S(y), S(w), S(18))
            };
            Controls.Add(l);
            return l;
        }

        /// <summary>
        /// "green" is a solid fill with dark text and no border, "amber" is a tint, and the rest
        /// are neutral. Only "grey" brightens its text on hover.
        /// </summary>
        private HelmButton Btn(string text, double x, double y, double w,
            double h, string tone)
        {
            Color back, backH, text_, border;
            switch (tone)
            {
                case "green":
                    back = Theme.RunGreen; backH = Theme.RunGreen;
                    text_ = Color.FromArgb(0x0a, 0x1a, 0x08); border = Color.Empty;
                    break;
                case "amber":
                    back = Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.12);
                    backH = Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.20);
                    text_ = Theme.Amber;
                    border = Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.40);
                    break;
                default:
                    back = Theme.BgControl; backH = Theme.BgControlHover;
                    text_ = Theme.TextSecondary; border = Theme.BorderCol2;
                    break;
            }
            var b = new HelmButton
            {
                Text = text, Weight = 700, SpacingEm = 1.0f, TextPx = 9.5f * _ux,
                Ux = _ux, BackColor = Theme.BgPanelDeep,
                BackN = back, BackH = backH,
                TextN = text_, TextH = tone == "grey" ? Theme.TextPrimary : text_,
                BorderN = border, BorderH = border,
                Bounds = new Rectangle(S(x), S(y), S(w), S(h))
            };
            Controls.Add(b);
            return b;
        }

        private void Build()
        {
            Lbl("TEXT FOR THE SIGN", 20, 16, 300, 9.5f, Theme.TextLabel);
            _textBox = new DarkTextBox
            {
                Ux = _ux, Multiline = true, TextAlign = HorizontalAlignment.Left,
                ScrollBars = ScrollBars.Vertical,
                Bounds = new Rectangle(S(20), S(38), S(520), S(96))
            };
            _textBox.SetFontPx(15f * _ux);
            Controls.Add(_textBox);

            Lbl("FONT", 20, 150, 120, 9.5f, Theme.TextLabel);
            // The button caption doubles as the display of the current family and is rewritten by
            // the popup on selection.
            _btnFont = Btn(_family, 20, 172, 300, 34, "grey");
            _btnFont.Click += (s, e) => PickFont();
            // These initial captions and tones are rewritten by StyleButtons at the end of Build.
            _btnBold = Btn("BOLD: ON", 336, 172, 100, 34, "amber");
            _btnBold.Click += (s, e) => { _bold = !_bold; StyleButtons(); };
            _btnItalic = Btn("ITALIC: OFF", 442, 172, 98, 34, "grey");
            _btnItalic.Click += (s, e) => { _italic = !_italic; StyleButtons(); };

            Lbl("LETTER HEIGHT mm (capital H)", 20, 222, 300, 9.5f, Theme.TextLabel);
            _heightBox = new DarkTextBox
            {
                Ux = _ux, TextAlign = HorizontalAlignment.Right,
                Bounds = new Rectangle(S(20), S(244), S(120), S(32))
            };
            _heightBox.SetFontPx(13f * _ux);
            // Default of 30 mm, parsed only when GENERATE is pressed.
            _heightBox.Text = "30";
            Controls.Add(_heightBox);
            Lbl("descenders (g, y) reach below this — the artwork line reports the full size",
                152, 251, 400, 8.5f, Theme.TextMutedC, 400, 0.5f);

            _lblError = Lbl("", 20, 296, 520, 9f, Theme.RedSoft, 600, 0.5f);
            // Enlarged from the standard 18 to 54 virtual px so an error message can span several
            // lines.
            _lblError.Bounds = new Rectangle(S(20), S(296), S(520), S(54));

            var go = Btn("GENERATE OUTLINES", 20, 368, 220, 42, "green");
            go.Click += (s, e) => DoGenerate();
            var cancel = Btn("CANCEL", 428, 368, 112, 42, "grey");
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            StyleButtons();
        }

        private void StyleButtons()
        {
            // Both colours and captions follow the flags, so the two always agree after each
            // toggle.
            Retone(_btnBold, _bold); _btnBold.Text = _bold ? "BOLD: ON" : "BOLD: OFF";
            Retone(_btnItalic, _italic); _btnItalic.Text = _italic ? "ITALIC: ON" : "ITALIC: OFF";
            _btnBold.Invalidate(); _btnItalic.Invalidate();
        }

        /// <summary>
        /// On uses the amber tint; off uses the neutral control colours with brighter hover text.
        /// </summary>
        private void Retone(HelmButton b, bool on)
        {
            if (on)
            {
                b.BackN = Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.12);
                b.BackH = Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.20);
                b.TextN = Theme.Amber; b.TextH = Theme.Amber;
                b.BorderN = b.BorderH = Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.40);
            }
            else
            {
                b.BackN = Theme.BgControl; b.BackH = Theme.BgControlHover;
                b.TextN = Theme.TextSecondary; b.TextH = Theme.TextPrimary;
                b.BorderN = b.BorderH = Theme.BorderCol2;
            }
        }

        // font list: installed families (just Arial if that fails) — a small
        // borderless popup under the FONT button, scrollable.
        private void PickFont()
        {
            string[] fams;
            // Any failure listing families falls back to a one-entry list, so the popup always
            // opens.
            try { fams = TextArt.InstalledFamilies(); } catch { fams = new[] { "Arial" }; }
            var pop = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.Manual,
                ShowInTaskbar = false, BackColor = Theme.BgPanelDeep,
                ClientSize = new Size(S(340), S(420))
            };
            // The button's Left and Bottom are client coordinates of this dialog, so PointToScreen
            // places the popup 4 px under the button on screen.
            pop.Location = PointToScreen(new Point(_btnFont.Left, _btnFont.Bottom + 4));
            pop.Paint += (s, pe) =>
            {
                using (var p = new Pen(Theme.BorderCol2))
                    pe.Graphics.DrawRectangle(p, 0, 0, pop.ClientSize.Width - 1, pop.ClientSize.Height - 1);
            };
            // The popup closes itself as soon as it loses activation, for example on a click
            // elsewhere.
            pop.Deactivate += (s, e) => pop.Close();

            var host = new Panel
            {
                AutoScroll = true, BackColor = Theme.BgPanelDeep,
                Bounds = new Rectangle(S(4), S(4), pop.ClientSize.Width - S(8), pop.ClientSize.Height - S(8))
            };
            pop.Controls.Add(host);
            int y = 0;
            foreach (string f in fams)
            {
                // Each click handler captures this per-iteration copy of the family name.
                string family = f;
                // The current family is shown in amber, compared case-insensitively.
                var b = new HelmButton
                {
                    Text = family, Align = HAlign.Left, Weight = 600,
                    SpacingEm = 0.3f, TextPx = 9.5f * _ux, Ux = _ux,
                    BackColor = Theme.BgPanelDeep, BackN = Color.Empty, BackH = Theme.BgControlHover,
                    TextN = family.Equals(_family, StringComparison.OrdinalIgnoreCase)
                        ? Theme.Amber : Theme.TextSecondary,
                    TextH = Theme.TextPrimary, BorderPx = 0,
                    Bounds = new Rectangle(0, y, host.ClientSize.Width - S(20), S(32))
                };
                // A choice updates both the field and the FONT caption, then closes the popup; the
                // flags and text are untouched.
                b.Click += (s, e) => { _family = family; _btnFont.Text = family; _btnFont.Invalidate(); pop.Close(); };
                host.Controls.Add(b);
                // Buttons stack in 32-virtual-pixel steps; AutoScroll on host makes long lists
                // scrollable.
                y += S(32);
            }
            TouchInput.EnableTree(pop);
            // Shown modeless and owned by the dialog, so the dialog stays open underneath.
            pop.Show(this);
        }

        /// <summary>
        /// Invariant culture, so parsing does not depend on the machine's decimal separator.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private void DoGenerate()
        {
            // Clears any message from a previous attempt before trying again.
            _lblError.Text = ""; _lblError.Invalidate();
            double hmm;
            // A comma is turned into a dot, so "12,5" parses as 12.5. Unparsable text becomes 0,
            // which is passed to TextArt.Build like any other value.
            if (!double.TryParse((_heightBox.Text ?? "").Trim().Replace(',', '.'),
                    NumberStyles.Float, Inv, out hmm))
                hmm = 0;
            var r = TextArt.Build(_textBox.Text, _family, hmm, _bold, _italic);
            // A reported error keeps the dialog open with the message shown, and Result stays as
            // it was.
            if (r.Error != null)
            {
                _lblError.Text = r.Error; _lblError.Invalidate();
                return;
            }
            // Only here do Result and DialogResult.OK get set, just before closing.
            Result = r.Art;
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // An amber one-pixel frame marks the dialog edge, since the form has no border of its
            // own.
            using (Pen p = new Pen(Theme.Amber))
                e.Graphics.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }
    }
}
