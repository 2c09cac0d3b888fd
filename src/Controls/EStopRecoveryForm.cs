using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// After an EMERGENCY STOP: the way back as a live checklist — release the E-STOP, run INIT
    /// to re-enable the drives, home (where homing exists), then CYCLE START resumes at the line
    /// the stop cut. Each step ticks green from the machine's own state; the window does not
    /// block the main screen.
    /// </summary>
    public sealed class EStopRecoveryForm : PanelDialog
    {
        const double W = 520;
        readonly HelmButton[] _mark, _step;
        readonly HelmButton _init;
        readonly bool _homing;
        readonly int _resumeLine;

        public EStopRecoveryForm(Form owner, Action runInit, bool homingSupported, int resumeLine)
            : base(owner, W, homingSupported ? 372 : 316)
        {
            _homing = homingSupported;
            _resumeLine = resumeLine;
            Lbl("EMERGENCY STOP", 24, 18, W - 48, 28, 16, Theme.RedSoft, 700, HAlign.Left, true);
            Lbl("All motion stopped, the drives are off. Each step turns green by itself.",
                24, 50, W - 48, 40, 11, Theme.TextSecondary);
            int n = homingSupported ? 4 : 3;
            _mark = new HelmButton[n];
            _step = new HelmButton[n];
            double y = 100;
            for (int i = 0; i < n; i++)
            {
                _mark[i] = Lbl((i + 1).ToString(), 24, y, 34, 34, 14, Theme.TextMutedC, 700, HAlign.Center, true);
                _mark[i].BackN = Theme.BgElement;
                _step[i] = Lbl("", 68, y, W - 68 - 24 - (i == 1 ? 110 : 0), 34, 12, Theme.TextSecondary, 600);
                y += 50;
            }
            _init = Btn(HelmButton.AmberAction("RUN INIT"), W - 24 - 100, 150, 100, 34, 11, () => runInit());
            Btn(HelmButton.Grey("CLOSE"), W - 24 - 110, y + 10, 110, 40, 12, Close);
        }

        /// <summary>Refresh the checklist from the newest snapshot (the main tick calls this).</summary>
        public void UpdateStatus(MachineSnapshot s, HelmSettings cfg)
        {
            bool released = s.Connected && !s.EStopPressed;
            bool enabled = released;
            for (int a = 0; a < 6; a++) if (cfg.AxisChannel[a] >= 0 && !s.En[a]) enabled = false;
            bool homed = enabled;
            for (int a = 0; a < 6; a++) if (cfg.AxisChannel[a] >= 0 && cfg.AxisHomeConfigured(a) && !s.Homed[a]) homed = false;
            Row(0, released, !s.Connected ? "Waiting for the board link…" : released ? "E-STOP released" : "Release (twist) the E-STOP button");
            Row(1, enabled, enabled ? "Drives enabled" : "Run INIT to re-enable the drives");
            if (_homing) Row(2, homed, homed ? "Machine homed" : "Home the machine (HOME on the run bar)");
            bool ready = enabled && (!_homing || homed);
            Row(_mark.Length - 1, ready, _resumeLine > 0
                ? "CYCLE START resumes at line " + (_resumeLine + 1) + " (safe re-approach)"
                : "Ready — CYCLE START runs the program from the top");
            _init.Enabled = released && !enabled;
        }

        void Row(int i, bool done, string text)
        {
            SetLabel(_mark[i], done ? "✓" : (i + 1).ToString(), done ? Theme.RunGreen : Theme.TextMutedC);
            SetLabel(_step[i], text, done ? Theme.RunGreenLight : Theme.TextPrimary);
        }
    }
}
