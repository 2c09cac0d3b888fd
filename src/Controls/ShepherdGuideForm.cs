/*
 * Shows a fixed, read-only text of six setup stages in a borderless dialog scaled by the caller's
 * factor. The Stages array alternates headings and bodies. The constructor appends each pair to
 * one multiline text box, with a blank line between stages. Escape closes the dialog. The CLOSE
 * button is both the accept and the cancel button and returns OK when the dialog is shown modally.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// NEW MACHINE? — the staged guide from a freshly wired machine to a tuned one, in the order
    /// that keeps each stage provable: wiring, mapping, stage A (the Autopilot from scratch),
    /// stage B (switches, homing, soft limits), idle hum, stage C (identification and speed).
    /// </summary>
    public sealed class ShepherdGuideForm : Form
    {
        /// <summary>
        /// Even indexes are headings and odd indexes the text under them; the loop reads them in
        /// pairs, so the array must keep an even length.
        /// </summary>
        private static readonly string[] Stages =
        {
            "1  WIRE AND POWER",
            "Drives powered through a contactor the E-STOP opens. Encoders to the channel inputs, analog commands to the drive inputs, and the amp-enable relay on the output INIT switches on (SetBit in the init program). Land one auxiliary contact of the E-stop chain on a spare input: then the software sees the button, not only the drives.",
            "2  MAP THE MACHINE",
            "SETTINGS: each axis's KFLOP channel, the gantry slave channel if two motors drive one axis, counts per unit, and MOTOR FACTS (max RPM, counts per revolution). The Shepherd never guesses a second motor — an undeclared one is refused.",
            "3  STAGE A — AUTOPILOT FROM SCRATCH",
            "Centre the axes by hand, clear the machine, hold the E-STOP. The Autopilot proves the E-stop bites, probes each motor's sign and direction with half-millimetre moves under a hair-trigger kill, measures counts per mm if unknown, then climbs the gains and quiets the rest hum. The axis now moves and holds on measured values; identification stays locked until the frame is referenced.",
            "4  STAGE B — SWITCHES, HOMING, SOFT LIMITS",
            "Run the GUIDED SWITCH SETUP (AXIS TUNE → HOME SWITCHES) until every switch reads as it should, home the machine, and set the soft limits. From here every stroke has a frame and a fence.",
            "5  IDLE HUM",
            "A servo at standstill chases encoder dither, and a velocity drive turns that into sound. Cures in order, one per re-run: the DRIVE first — a mild second gain set switched in at standstill (integral off at rest), its analog auto-offset if the error sits on one side; then controller-side DeadBandGain 0 over a DeadBandRange about the dither; then a low-pass filter. QUIET IDLE (SETTINGS → MACHINE) rests the axes after idle — the one measure that silences standstill completely. If the drive gain-switches, budget the launch: MaxFollowingError about 320 counts with MaxErr 1.1x above it. Lowering D measured worse — not that knob.",
            "6  STAGE C — IDENTIFY AND PROVE SPEED",
            "Run the Autopilot again (REFINE). Homed and limited, it centres each axis and measures drag (FFVel), ramp (FFAccel and the proven acceleration) and speed with growing swings judged at a third of the kill budget. APPLY writes the values to the settings and the init program and re-runs INIT. Then AXIS TUNE measures the jog path the machine really runs.",
        };

        public ShepherdGuideForm(double scale)
        {
            // The scale is floored at 0.5: a factor of 0.3 becomes 0.5, and the 760×600 design
            // becomes 380×300.
            var s = Math.Max(0.5, scale);
            // The same rounding rule as PanelDialog.S, but using the caller's factor instead of
            // one derived from the screen.
            Func<double, int> S = v => (int)Math.Round(v * s);
            FormBorderStyle = FormBorderStyle.None;
            // Unlike PanelDialog, placement is left to WinForms centring on the parent.
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.BgPanel;
            ShowInTaskbar = false;
            KeyPreview = true;
            // KeyPreview lets Escape reach the form even while the text box has focus.
            KeyDown += (o, e) => { if (e.KeyCode == Keys.Escape) Close(); };
            ClientSize = new Size(S(760), S(600));

            // Font sizes are in px and scaled by the same factor as the bounds, so text keeps its
            // proportion to the window.
            Controls.Add(new Label
            {
                Text = "NEW MACHINE? — THE GUIDE", ForeColor = Theme.Amber, BackColor = Theme.BgPanel,
                Font = Theme.BarlowPx((float)(20 * s), 700), AutoSize = false,
                Bounds = new Rectangle(S(24), S(16), S(700), S(34))
            });
            var text = new TextBox
            {
                Name = "guideText", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                BackColor = Theme.BgPanel, ForeColor = Theme.TextSecondary, BorderStyle = BorderStyle.None,
                Font = Theme.BarlowPx((float)(13 * s), 500),
                Bounds = new Rectangle(S(24), S(60), S(712), S(470))
            };
            // Each pair becomes the heading, a newline, the body and a blank line; with twelve
            // entries this runs six times.
            for (var i = 0; i < Stages.Length; i += 2)
                text.AppendText(Stages[i] + Environment.NewLine + Stages[i + 1] + Environment.NewLine + Environment.NewLine);
            // AppendText leaves the caret at the end, and this moves it back to the start.
            text.Select(0, 0);
            Controls.Add(text);
            var close = new Button
            {
                Text = "CLOSE", DialogResult = DialogResult.OK, FlatStyle = FlatStyle.Flat,
                BackColor = Theme.BgControl, ForeColor = Theme.TextPrimary,
                Font = Theme.BarlowPx((float)(13 * s), 600),
                Bounds = new Rectangle(S(24), S(544), S(160), S(42))
            };
            Controls.Add(close);
            // With CLOSE as both AcceptButton and CancelButton, Enter and Escape both activate it.
            AcceptButton = close;
            CancelButton = close;
        }
    }
}
