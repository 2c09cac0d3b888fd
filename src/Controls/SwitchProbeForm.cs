using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// DIAG: the live home-switch read-out. Runs the board's switch probe (KflopController
    /// StartSwitchProbe) while open and shows each homed axis's input as the board and the host
    /// read it, with the board-side edge count and the stale-read (settle) result. It reads inputs
    /// only and commands no motion; closing stops the probe.
    /// </summary>
    public sealed class SwitchProbeForm : FeatureScreenBase
    {
        private readonly KflopController _k;
        private readonly HelmButton _status, _settle;
        private readonly List<HelmButton[]> _rows = new List<HelmButton[]>();

        public SwitchProbeForm(KflopController k, Rectangle screenBounds, Action<string> log)
            : base("DIAG", "home switches, live — hand-jog an axis onto its switch; nothing here moves the machine",
                   screenBounds, log, 200)
        {
            _k = k;
            _status = Lbl("", 18, 64, 1000, 26, 13, Theme.Amber, 600);
            _settle = Lbl("", 18, 94, 1000, 26, 12, Theme.TextMutedC, 500);
            string[] heads = { "AXIS", "INPUT BIT", "BOARD READS", "HOST READS", "EDGES" };
            for (int c = 0; c < heads.Length; c++) Lbl(heads[c], 18 + c * 200, 140, 190, 22, 11, Theme.TextLabel, 700);
            FormClosed += delegate { _k.StopSwitchProbe(); };
        }

        // Started on show, not in the constructor: a DIAG screen replacing an open one starts
        // its probe after the old one's close has stopped it.
        protected override void RefreshContent()
        {
            string err = _k.StartSwitchProbe();
            if (err.Length > 0) SetLabel(_status, err, Theme.Red);
        }

        protected override void OnTick()
        {
            if (!_k.ProbeActive) return;
            SwitchProbeData d = _k.ReadSwitchProbe();
            for (int k = _rows.Count; k < d.Axis.Length; k++)
            {
                var row = new HelmButton[5];
                for (int c = 0; c < row.Length; c++) row[c] = Lbl("", 18 + c * 200, 170 + k * 40, 190, 34, 15, Theme.TextPrimary, 600);
                _rows.Add(row);
            }
            if (!d.Ok) { SetLabel(_status, "no reply from the board", Theme.Red); return; }
            SetLabel(_status, "probe running · heartbeat " + d.Heartbeat, Theme.RunGreenLight);
            bool activeLow = _k.Cfg.HomeSwitchActiveLow;
            for (int k = 0; k < d.Axis.Length; k++)
            {
                HelmButton[] r = _rows[k];
                SetLabel(r[0], HelmSettings.AxisNames[d.Axis[k]], Theme.TextPrimary);
                SetLabel(r[1], d.Bit[k].ToString(), Theme.TextSecondary);
                SetLabel(r[2], Level(d.Board(k), activeLow), d.Board(k) != activeLow ? Theme.Amber : Theme.TextSecondary);
                // The host sees only the Kanalog inputs (bits 128-143) in its status.
                bool kanalog = d.Bit[k] >= 128 && d.Bit[k] <= 143;
                SetLabel(r[3], kanalog ? Level(d.Host(k), activeLow) : "—", kanalog && d.Host(k) != activeLow ? Theme.Amber : Theme.TextSecondary);
                SetLabel(r[4], d.Flicker[k].ToString(), Theme.TextSecondary);
            }
            if (d.Settle >= 0)
                SetLabel(_settle, "inputs settle " + d.Settle + " slices after the program starts — "
                    + (d.PreMask == d.SettledMask && d.PostMask == d.SettledMask ? "the first reads already match"
                       : "the first reads after a load are STALE (before " + d.PreMask + ", after one slice " + d.PostMask + ", settled " + d.SettledMask + ")"),
                    Theme.TextMutedC);
        }

        private static string Level(bool high, bool activeLow)
        {
            return (high ? "HIGH" : "LOW") + (high != activeLow ? " · TRIPPED" : " · open");
        }
    }
}
