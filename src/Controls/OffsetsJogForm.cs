/*
 * Gives a per-axis panel whose buttons each call a method on the owning MainForm. ZERO and SET go
 * to DoSetZeroTargets, GO goes to DoGoTargets, the six fixture buttons go to SwitchFixtureChecked,
 * and OFFSETS TABLE goes to ShowOffsetsTable. A 200 ms timer polls the snapshot delegate to
 * refresh the title, the latched fixture button and each axis readout. The timer is disposed when
 * the form closes. The axis count is clamped to 1..6 and sets both the rows built and the form
 * height.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// Setting the work zero of a fixture by jogging: a floating window beside the jog panel with
    /// the live work position per axis and ZERO / SET / GO against a typed target, the G54…G59
    /// switch, and the full offsets table. The main window's own zero/go/switch paths do the work,
    /// so every gate and confirmation still applies.
    /// </summary>
    public sealed class OffsetsJogForm : PanelDialog
    {
        /// <summary>
        /// Form width; CLOSE is placed against its right edge.
        /// </summary>
        const double W = 580;
        readonly MainForm _owner;
        readonly FixtureLibrary _lib;
        readonly int _axes;
        readonly Func<MachineSnapshot> _snap;
        readonly HelmButton _title;
        readonly HelmButton[] _pos, _fix = new HelmButton[6];
        readonly DarkTextBox[] _target;
        readonly Timer _tick;

        public OffsetsJogForm(MainForm owner, HelmSettings cfg, FixtureLibrary lib, int axes, Func<MachineSnapshot> snap)
            : base(owner, W, 148 + Math.Max(1, Math.Min(6, axes)) * 52 + 72)
        {
            _owner = owner; _lib = lib; _snap = snap;
            // The height passed to the base is 148 + 52 per axis + 72, so three axes give 376.
            _axes = Math.Max(1, Math.Min(6, axes));
            _title = Lbl("", 24, 14, W - 48, 26, 14, Theme.TextPrimary, 700);
            Lbl("jog on the main panel, then ZERO or SET the axis here", 24, 42, W - 48, 20, 10.5f, Theme.TextMutedC);
            for (int i = 0; i < 6; i++)
            {
                int f = i + 1;
                // f is copied on each pass so each fixture button passes its own index, 1 to 6.
                _fix[i] = Btn(HelmButton.Grey(FixtureLibrary.GName(f)), 24 + i * 89, 72, 83, 38, 12, () => _owner.SwitchFixtureChecked(f));
                // These latch colours mark whichever fixture RefreshReadouts finds active.
                _fix[i].LatchBack = Theme.Over(Theme.BgPanel, Theme.Amber, .14); _fix[i].LatchText = Theme.Amber;
                _fix[i].LatchBorder = Theme.Over(Theme.BgPanel, Theme.Amber, .55);
            }
            Lbl("WORK", 70, 124, 150, 20, 10, Theme.TextLabel, 700);
            Lbl("TARGET " + Units.Label, 230, 124, 110, 20, 10, Theme.TextLabel, 700);
            _pos = new HelmButton[_axes];
            _target = new DarkTextBox[_axes];
            for (int a = 0; a < _axes; a++)
            {
                int axis = a;
                double y = 148 + a * 52;
                Lbl(HelmSettings.AxisNames[a], 24, y, 40, 44, 16, Theme.Amber, 700, HAlign.Center, true);
                _pos[a] = Lbl("", 70, y, 150, 44, 22, Theme.TextDro, 600, HAlign.Left, true);
                _target[a] = Box("0.000", 230, y + 4, 110, 36, 15);
                // Each row's mask has only its axis bit set, so axis 2 gives 4. ZERO passes an
                // all-zero target array with the last flag true, while SET passes parsed targets
                // with false.
                Btn(HelmButton.AmberTint("ZERO"), 350, y + 4, 70, 36, 11, () => _owner.DoSetZeroTargets(1 << axis, new double[6], true));
                Btn(HelmButton.Grey("SET"), 426, y + 4, 62, 36, 11, () => Targets(1 << axis, false));
                Btn(HelmButton.Grey("GO"), 494, y + 4, 62, 36, 11, () => Targets(1 << axis, true));
            }
            double by = 148 + _axes * 52 + 14;
            Btn(HelmButton.Grey("OFFSETS TABLE"), 24, by, 170, 40, 11, () => _owner.ShowOffsetsTable(this));
            Btn(HelmButton.Grey("CLOSE"), W - 24 - 120, by, 120, 40, 11, Close);
            _tick = new Timer { Interval = 200 };
            _tick.Tick += (s, e) => RefreshReadouts();
            _tick.Start();
            FormClosed += (s, e) => _tick.Dispose();
            // Filled once now so the readouts are not blank until the first tick.
            RefreshReadouts();
        }

        /// <summary>SET (offset so the axis reads its target) or GO (rapid to the target).</summary>
        void Targets(int mask, bool go)
        {
            // Only axes whose bit is set are parsed, and the rest stay 0. One failed parse beeps
            // and sends nothing.
            var mm = new double[6];
            for (int a = 0; a < _axes; a++)
                if ((mask & (1 << a)) != 0 && !_owner.TryParseTarget(_target[a].Text, out mm[a]))
                {
                    System.Media.SystemSounds.Beep.Play();
                    return;
                }
            if (go) _owner.DoGoTargets(mask, mm); else _owner.DoSetZeroTargets(mask, mm, false);
        }

        void RefreshReadouts()
        {
            MachineSnapshot s = _snap();
            // A null snapshot leaves the last readouts in place.
            if (s == null) return;
            // An index below 1 is shown as fixture 1.
            int f = s.FixtureIndex >= 1 ? s.FixtureIndex : 1;
            // With no library, or no entry, the title shows only the fixture's G name.
            FixtureEntry e = _lib != null ? _lib.Get(f) : null;
            SetLabel(_title, "OFFSETS · " + FixtureLibrary.GName(f) + (e != null && e.Name.Length > 0 ? " · " + e.Name.ToUpperInvariant() : ""), Theme.TextPrimary);
            for (int i = 0; i < 6; i++) _fix[i].Latched = i + 1 == f;
            for (int a = 0; a < _axes; a++)
                SetLabel(_pos[a], _owner.FmtDro(s.Pos[a]), s.Connected && s.En[a] ? Theme.TextDro : Theme.TextMutedC);
        }
    }
}
