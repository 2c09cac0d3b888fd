/*
 * Builds a borderless picker with one button per connected board id, stores the clicked id in
 * SelectedBoardId and closes. Every position and size is laid out in unscaled units along a
 * running y, then passed through S to scale by _ux. The form is sized to end just below its last
 * button and is centred on the given screen bounds. Escape and the lower button leave
 * SelectedBoardId at 0, while a board button sets it and returns OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// Asks which machine this copy of TorveFen should control when more than one Dynomotion board is
    /// connected. Borderless and drawn with the app's own button and label controls, scaled to the
    /// screen it is centred on.
    /// </summary>
    public sealed class ChooseBoardForm : Form
    {
        // UI scale from the target screen's height (1080 px = 1.25), never below 0.6.
        private readonly float _ux;
        /// <summary>
        /// Scales a layout unit to pixels and rounds: at _ux 1.25, S(24) gives 30. Math.Round uses
        /// banker's rounding, so S(270) is 337.5 and becomes 338.
        /// </summary>
        private int S(double v) { return (int)Math.Round(v * _ux); }

        private const int Pad = 24;
        private const int W = 420;
        private const int RowH = 44, RowGap = 8;

        /// <summary>The board id to control, or 0 if the user wants to decide later.</summary>
        public int SelectedBoardId { get; private set; }

        public ChooseBoardForm(IList<int> boards, int current, Rectangle contentScreenBounds)
        {
            // Screen height drives the scale: 1080 px gives 1.25 and 720 px about 0.83. 480 px
            // would give 0.56, so the floor lifts it to 0.6.
            _ux = Math.Max(0.6f, contentScreenBounds.Height / 1080f * 1.25f);
            SelectedBoardId = 0;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = Theme.BgPanel;
            KeyPreview = true;
            // KeyPreview lets the form see Escape before a focused child button does, and Escape
            // leaves no board chosen.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { SelectedBoardId = 0; Close(); } };

            int y = 20;
            Add(Label("CHOOSE THIS MACHINE", Pad, y, W - 2 * Pad, 22, 11, Theme.Amber, 700, 1.6f));
            y += 34;
            Add(Label(
                "More than one Dynomotion board is connected\n" +
                "to this PC. Pick the one this copy of TorveFen\n" +
                "controls — it is remembered from now on.",
                Pad, y, W - 2 * Pad, 58, 10.5f, Theme.TextSecondary, 400, 0.2f));
            y += 64;

            // Each board gets a full-width row button 44 units tall with 8 units between rows,
            // numbered from 1 in list order.
            for (int i = 0; i < boards.Count; i++)
            {
                int id = boards[i];
                // A current id of 0 never highlights a row, even if a listed board has id 0.
                bool isCurrent = id == current && current != 0;

                var b = new HelmButton
                {
                    Text = "MACHINE " + (i + 1) + "   ·   " + BoardSelection.Describe(id),
                    Weight = 700,
                    SpacingEm = 0.6f,
                    TextPx = 10.5f * _ux,
                    Ux = _ux,
                    Align = HAlign.Left,
                    BackColor = Theme.BgPanel,
                    BackN = isCurrent ? Theme.Amber : Theme.BgControl,
                    BackH = isCurrent ? Theme.Amber : Theme.BgControlHover,
                    TextN = isCurrent ? Theme.BgPanel : Theme.TextPrimary,
                    TextH = isCurrent ? Theme.BgPanel : Theme.TextPrimary,
                    BorderN = Theme.BorderCol2,
                    Bounds = new Rectangle(S(Pad), S(y), S(W - 2 * Pad), S(RowH)),
                };
                int captured = id;
                // Clicking stores this row's id, sets the result to OK and closes the form.
                b.Click += (s, e) => { SelectedBoardId = captured; DialogResult = DialogResult.OK; Close(); };
                Controls.Add(b);
                y += RowH + RowGap;
            }

            y += 6;
            Add(Label("Not sure? Unplug one board and the remaining\none is the machine you are standing at.",
                Pad, y, W - 2 * Pad, 34, 9f, Theme.TextMutedC, 400, 0.2f));
            y += 42;

            var later = new HelmButton
            {
                Text = "DECIDE LATER",
                Weight = 700,
                SpacingEm = 1.5f,
                TextPx = 10f * _ux,
                Ux = _ux,
                BackColor = Theme.BgPanel,
                BackN = Theme.BgControl,
                BackH = Theme.BgControlHover,
                TextN = Theme.TextSecondary,
                TextH = Theme.TextPrimary,
                BorderN = Theme.BorderCol2,
                Bounds = new Rectangle(S(Pad), S(y), S(150), S(40)),
            };
            // Decide later explicitly resets the choice to 0 and returns Cancel.
            later.Click += (s, e) => { SelectedBoardId = 0; DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(later);

            // Height is the scaled top of the last button plus its 40-unit height and a 20-unit
            // bottom margin. With two boards y ends at 270, so at 1.25 the client height is 338 +
            // 50 + 25 = 413.
            ClientSize = new Size(S(W), S(y) + S(40) + S(20));
            // Centring uses Width and Height after ClientSize is set; with no border these equal
            // the client size.
            Location = new Point(
                contentScreenBounds.Left + (contentScreenBounds.Width - Width) / 2,
                contentScreenBounds.Top + (contentScreenBounds.Height - Height) / 2);

            TouchInput.EnableTree(this);
        }

        private void Add(Control c) { Controls.Add(c); }

        /// <summary>
        /// Builds static text as a label-mode button, so text uses the same drawing as the buttons.
        /// px is the unscaled text size and sp goes to SpacingEm.
        /// </summary>
        private HelmButton Label(string text, double x, double y, double w, double h,
            float px, Color col, int weight, float sp)
        {
            return new HelmButton
            {
                Text = text,
                IsLabel = true,
                Align = HAlign.Left,
                Weight = weight,
                SpacingEm = sp,
                TextPx = px * _ux,
                Ux = _ux,
                TextN = col,
                TextH = col,
                BackN = Color.Empty,
                BackColor = Theme.BgPanel,
                BorderPx = 0,
                Bounds = new Rectangle(S(x), S(y), S(w), S(h)),
            };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The outline spans width minus 1 and height minus 1 so its right and bottom edges
            // fall inside the client area. Its colour is Theme.Over of panel and amber at 0.5.
            base.OnPaint(e);
            // Amber edge, so this dialog reads as part of the app, not as a generic one.
            using (var p = new Pen(Theme.Over(Theme.BgPanel, Theme.Amber, 0.5)))
                e.Graphics.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }
    }
}
