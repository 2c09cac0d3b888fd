/*
 * Maps the autopilot's announced stage text and state onto one of eight fixed steps and paints
 * them as a row of cells. The active cell is amber, or red when failed, earlier cells are green
 * and later ones dark, with an optional axis letter on the left. SetStage does the mapping by
 * keyword and repaints only when the step, the failed flag or the axis changes. ResetRail returns
 * the rail to no active step. Ux scales gaps, fonts and insets.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// Where the autopilot is in its climb: eight named steps, the live one lit amber, the
    /// behind-it ones green, the ahead-of-it ones dark. Drawn directly from the state text the
    /// job already announces - no new plumbing, nothing the wire has to agree to.
    /// </summary>
    public sealed class ShepherdStageRail : Control
    {
        /// <summary>
        /// Order matters: indexes are compared with _active to colour cells, and the last index is
        /// the one Done selects.
        /// </summary>
        public static readonly string[] Steps = { "SAFETY", "DRIVES", "PAIR", "GAINS", "QUIET", "FEED-FWD", "SPEED", "DONE" };

        private bool _failed;
        /// <summary>
        /// -1 means no step is active, so no cell is lit or green.
        /// </summary>
        private int _active = -1;
        private string _axis = "";
        private float _ux = 1f;

        public ShepherdStageRail()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.BgPanelDeep;
        }

        public float Ux
        {
            get { return _ux; }
            set { _ux = value; Invalidate(); }
        }

        public void SetStage(string stageNow, AutopilotState state)
        {
            // Work starts from the current values, so text matching no keyword keeps the previous
            // step and axis.
            int a = _active; bool f = _failed; string axis = _axis;
            string st = (stageNow ?? "").ToUpperInvariant();

            // Done jumps to the last step and clears failure; Failed or Aborted keep the current
            // step but mark it red; in both cases the text is ignored.
            if (state == AutopilotState.Done) { a = Steps.Length - 1; f = false; }
            else if (state == AutopilotState.Failed || state == AutopilotState.Aborted) f = true;
            else
            {
                f = false;
                // Keywords are tested in order and the first match wins, after upper-casing, so
                // "tune floor y" maps to GAINS (3).
                if (st.Contains("INTAKE") || st.Contains("SPINDLE") || st.Contains("SNAPSHOT")
                    || st.Contains("GUARD") || st.Contains("E-STOP")) a = 0;
                else if (st.Contains("DRIVES")) a = 1;
                else if (st.Contains("FIRST CONTACT") || st.Contains("PAIR") || st.Contains("TOPOLOGY")) a = 2;
                else if (st.Contains("GAIN") || st.Contains("TUNE FLOOR")) a = 3;
                else if (st.Contains("HUM")) a = 4;
                else if (st.Contains("STAGE") || st.Contains("FEED") || st.Contains("RAMP")) a = 5;
                else if (st.Contains("SPEED") || st.Contains("FINALIZE")) a = 6;

                // the axis letter: a single trailing character after the last space (" X" / " Y")
                int dash = st.LastIndexOf(' ');
                // Only a one-character final word counts as an axis: "GAINS X" has its last space
                // at 5 with length 7, giving "X".
                if (dash > 0 && dash == st.Length - 2) axis = st.Substring(dash + 1);
            }

            // Unchanged state skips the repaint.
            if (a == _active && f == _failed && axis == _axis) return;
            _active = a; _failed = f; _axis = axis;
            Invalidate();
        }

        public void ResetRail()
        {
            _active = -1; _failed = false; _axis = "";
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            using (Pen bd = new Pen(Theme.FromHex("2A2D33")))
                g.DrawRectangle(bd, 0, 0, Width - 1, Height - 1);

            int n = Steps.Length;
            float gap = 8f * _ux;
            // The axis column takes 34 px, scaled, only once a letter is known; the cells share
            // what remains equally.
            float axW = _axis.Length > 0 ? 34f * _ux : 0f;
            float cellW = (Width - gap * 2f - axW) / n;

            // Both fonts are floored at 9 so small Ux values stay legible.
            using (Font step = Theme.BarlowPx(Math.Max(9f, 10.5f * _ux), 600))
            using (Font axisF = Theme.BarlowPx(Math.Max(9f, 15f * _ux), 700))
            {
                if (_axis.Length > 0)
                {
                    using (SolidBrush ab = new SolidBrush(Theme.TextPrimary))
                        g.DrawString(_axis, axisF, ab, gap, (Height - axisF.Height) / 2f);
                }

                for (int k = 0; k < n; k++)
                {
                    float x = gap + axW + k * cellW;
                    // Cells are inset 2 px at the sides and 5 px top and bottom, all scaled by Ux.
                    RectangleF cell = new RectangleF(x + 2f * _ux, 5f * _ux, cellW - 4f * _ux, Height - 10f * _ux);
                    bool isActive = k == _active;
                    // Steps before the active one stay green even when the active one has failed.
                    bool done = _active >= 0 && k < _active;

                    Color fill = isActive ? (_failed ? Theme.Over(Theme.BgPanelDeep, Theme.Red, 0.24) : Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.20))
                        : done ? Theme.Over(Theme.BgPanelDeep, Theme.RunGreen, 0.12)
                        : Theme.BgElement;
                    Color txt = isActive ? (_failed ? Theme.RedSoft : Theme.AmberBright)
                        : done ? Theme.RunGreenLight : Theme.TextLabel;

                    using (SolidBrush fb = new SolidBrush(fill)) g.FillRectangle(fb, cell);
                    SizeF ts = g.MeasureString(Steps[k], step);
                    using (SolidBrush tb = new SolidBrush(txt))
                        g.DrawString(Steps[k], step, tb,
                            cell.Left + (cell.Width - ts.Width) / 2f, cell.Top + (cell.Height - ts.Height) / 2f);
                }
            }
        }
    }
}
