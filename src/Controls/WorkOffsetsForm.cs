/*
 * Builds a dialog with one row for each of six fixtures plus the G92 layer, and one column for
 * each of up to six axes. Each cell starts from the controller's current offsets in mm, shown in
 * the display unit. `_orig` keeps each row's last known values. Save parses every cell, keeps only
 * differences that show once formatted, and sends just the changed rows to the controller. Rows
 * the controller refuses report its `LastError` in the message label.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// The work-offset table: G54…G59 and the shared G92 layer, one row each, every axis editable
    /// in the display unit. SAVE writes only the rows that changed; the controller refuses edits
    /// while a program runs.
    /// </summary>
    public sealed class WorkOffsetsForm : PanelDialog
    {
        /// <summary>
        /// Rows 0–5 stand for fixture numbers 1–6 (r + 1); row 6 uses the axis-offset calls
        /// instead.
        /// </summary>
        const int Rows = 7;   // G54…G59, then G92
        readonly IMotionController _m;
        readonly int _axes;
        readonly DarkTextBox[,] _cell;
        /// <summary>
        /// Values in mm last read from or written to the controller; Save compares the cells
        /// against these.
        /// </summary>
        readonly double[][] _orig = new double[Rows][];
        readonly HelmButton _msg;

        public WorkOffsetsForm(MainForm owner, IMotionController m, int axes, Func<int> activeFixture, FixtureLibrary lib)
            : base(owner, 200 + axes * 124 + 24, 104 + Rows * 46 + 74)
        {
            _m = m;
            // Clamped to the 1–6 range, e.g. axes = 8 gives 6 columns and 0 gives 1.
            _axes = Math.Max(1, Math.Min(6, axes));
            _cell = new DarkTextBox[Rows, _axes];
            double w = 200 + _axes * 124 + 24;
            // The row for this fixture number is labelled amber; the G92 row is never highlighted.
            int active = activeFixture();
            Lbl("WORK OFFSETS  " + Units.Label, 24, 16, w - 48, 26, 14, Theme.TextPrimary, 700);
            Lbl("origin of each fixture in machine coordinates; G92 shifts every fixture", 24, 44, w - 48, 20, 10.5f, Theme.TextMutedC);
            for (int a = 0; a < _axes; a++)
                Lbl(HelmSettings.AxisNames[a], 200 + a * 124, 76, 116, 24, 12, Theme.Amber, 700, HAlign.Center, true);
            for (int r = 0; r < Rows; r++)
            {
                double y = 104 + r * 46;
                int f = r + 1;
                // With no library, rows show only the G name.
                FixtureEntry e = r < 6 && lib != null ? lib.Get(f) : null;
                string name = r < 6 ? FixtureLibrary.GName(f) + (e != null && e.Name.Length > 0 ? " · " + e.Name.ToUpperInvariant() : "") : "G92 LAYER";
                Lbl(name, 24, y, 170, 38, 12, r < 6 && f == active ? Theme.Amber : Theme.TextSecondary, 600, HAlign.Left, true);
                // Each array is read by axis index up to `_axes`, so it must hold at least that
                // many values.
                _orig[r] = r < 6 ? m.GetFixtureOffsetsMm(f) : m.GetAxisOffsetsMm();
                for (int a = 0; a < _axes; a++)
                    _cell[r, a] = Box(Units.Len(_orig[r][a], 4, 3), 200 + a * 124, y, 116, 38, 14);
            }
            double by = 104 + Rows * 46 + 14;
            _msg = Lbl("", 24, by, w - 48 - 260, 40, 10.5f, Theme.TextMutedC);
            Btn(HelmButton.Grey("CLOSE"), w - 24 - 120, by, 120, 40, 11, Close);
            Btn(HelmButton.GreenAction("SAVE"), w - 24 - 120 - 8 - 120, by, 120, 40, 12, Save);
        }

        void Save()
        {
            var failed = new StringBuilder();
            int wrote = 0;
            var v = new double[Rows][];
            var changed = new bool[Rows];
            // every cell is read before any row is written, so a bad cell leaves the board untouched
            for (int r = 0; r < Rows; r++)
            {
                // Starting from the original keeps unedited axes at full precision rather than
                // their rounded display text.
                v[r] = (double[])_orig[r].Clone();
                for (int a = 0; a < _axes; a++)
                {
                    double mm;
                    if (!Units.TryLen(_cell[r, a].Text, out mm))
                    {
                        SetLabel(_msg, "Not a number: " + RowName(r) + " " + HelmSettings.AxisNames[a] + " — nothing was saved.", Theme.RedSoft);
                        return;
                    }
                    // only a difference the display can show counts as an edit
                    if (Units.Len(mm, 4, 3) != Units.Len(_orig[r][a], 4, 3)) { v[r][a] = mm; changed[r] = true; }
                }
            }
            for (int r = 0; r < Rows; r++)
            {
                if (!changed[r]) continue;
                // The whole row is sent, so its unchanged axes go out again with their original
                // values.
                bool ok = r < 6 ? _m.SetFixtureOffsetsMm(r + 1, v[r]) : _m.SetAxisOffsetsMm(v[r]);
                // A refused row keeps its old `_orig` and stays changed for the next SAVE; a
                // written row becomes the new baseline.
                if (ok) { _orig[r] = v[r]; wrote++; }
                else failed.Append(RowName(r)).Append(": ").Append(_m.LastError).Append("  ");
            }
            // For example, one row written gives "Saved 1 row.".
            if (failed.Length > 0) SetLabel(_msg, failed.ToString(), Theme.RedSoft);
            else SetLabel(_msg, wrote == 0 ? "No changes." : "Saved " + wrote + " row" + (wrote == 1 ? "" : "s") + ".", Theme.RunGreenLight);
        }

        static string RowName(int r) { return r < 6 ? FixtureLibrary.GName(r + 1) : "G92"; }
    }
}
