/*
 * A modal picker chooses the active work offset and, optionally, one saved program of that
 * fixture. Pick builds the form, shows it and returns whatever Finish stored, or null if it was
 * closed by CANCEL or the window. The six fixture rows and the four program rows are created once.
 * Select and SelectProgram change _sel and _prog and call Refill, which rewrites each row's text,
 * colour bar and latch from the library and the offsets callback. USE records the chosen program
 * as the fixture's LastSelected and saves the library before returning.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace TorveFen
{
    /// <summary>What the fixture picker returns: the fixture to make active (1 = G54 … 6 = G59),
    /// a program of that fixture to load (or null), or a request to edit the offsets instead.</summary>
    public sealed class FixturePickResult
    {
        public int Fixture;
        public string LoadPath;
        public bool EditOffsets;
    }
}

namespace TorveFen.Controls
{
    /// <summary>
    /// The work-offset picker behind the WCS chip: G54…G59 with their names, colours and offsets;
    /// the chosen fixture's programs to load with it; EDIT OFFSETS for the offsets window.
    /// Read-only (no switching) while a program runs or without a board.
    /// </summary>
    public sealed class FixtureSelectorForm : PanelDialog
    {
        const double W = 640;
        readonly Func<int, double[]> _offsets;
        readonly FixtureLibrary _lib;
        readonly bool _readOnly;
        readonly HelmButton[] _rows = new HelmButton[6];
        readonly HelmButton[] _progs = new HelmButton[4];
        /// <summary>
        /// _sel is the fixture number 1 to 6; _prog is an index into that fixture's Programs, and
        /// -1 means none is chosen.
        /// </summary>
        int _sel, _prog = -1;
        /// <summary>
        /// Stays null unless Finish runs, which is how Pick reports a cancel.
        /// </summary>
        FixturePickResult _result;

        /// <summary>Show the picker modally; null when the operator cancels.</summary>
        public static FixturePickResult Pick(IWin32Window owner, int current, Func<int, double[]> offsets, bool readOnly, FixtureLibrary lib)
        {
            // An owner that is not a Form passes null to the base; the result is read before the
            // using block disposes the form.
            using (var f = new FixtureSelectorForm(owner as Form, current, offsets, readOnly, lib))
            {
                f.ShowDialog(owner);
                return f._result;
            }
        }

        FixtureSelectorForm(Form owner, int current, Func<int, double[]> offsets, bool readOnly, FixtureLibrary lib)
            : base(owner, W, 640)
        {
            _offsets = offsets; _lib = lib; _readOnly = readOnly;
            // An out-of-range current value, such as 0 or 7, falls back to 1 (G54).
            _sel = current >= 1 && current <= 6 ? current : 1;
            Lbl("WORK OFFSET · FIXTURE", 24, 16, 400, 26, 14, Theme.TextPrimary, 700);
            Lbl(readOnly ? "read-only — the machine is running or not connected" : "pick the fixture to work in",
                24, 44, W - 48, 20, 10.5f, readOnly ? Theme.Amber : Theme.TextMutedC);
            for (int i = 0; i < 6; i++)
            {
                // Copied per iteration because a for-loop variable is shared by all the lambdas;
                // capturing i would make every row select the value the loop ended on.
                int f = i + 1;
                _rows[i] = Btn(HelmButton.Grey(""), 24, 74 + i * 54, W - 48, 48, 12, () => Select(f));
                _rows[i].Align = HAlign.Left;
                _rows[i].UseOswald = true;
            }
            Lbl("PROGRAMS OF THIS FIXTURE", 24, 404, 400, 20, 10.5f, Theme.TextLabel, 700);
            for (int i = 0; i < _progs.Length; i++)
            {
                int p = i;
                _progs[i] = Btn(HelmButton.Grey(""), 24, 428 + i * 40, W - 48, 36, 11, () => SelectProgram(p));
                _progs[i].Align = HAlign.Left;
            }
            // Returns the highlighted fixture with EditOffsets set and no program path.
            Btn(HelmButton.Grey("EDIT OFFSETS"), 24, 590, 160, 40, 11, () => Finish(new FixturePickResult { Fixture = _sel, EditOffsets = true }));
            // Closing here skips Finish, so Pick returns null.
            Btn(HelmButton.Grey("CANCEL"), W - 24 - 120 - 8 - 160, 590, 120, 40, 11, Close);
            Btn(HelmButton.GreenAction("USE"), W - 24 - 160, 590, 160, 40, 13, () =>
            {
                FixtureEntry e = _lib != null ? _lib.Get(_sel) : null;
                // A path is returned only when the library, the entry and the chosen index are all
                // valid; otherwise the fixture is returned without a program.
                string path = e != null && _prog >= 0 && _prog < e.Programs.Count ? e.Programs[_prog].Path : null;
                // saved now, so the fixture still offers its program after a restart
                if (path != null && e != null) { e.LastSelected = path; _lib.Save(); }
                Finish(new FixturePickResult { Fixture = _sel, LoadPath = path });
            });
            Refill();
        }

        void Select(int f)
        {
            // In read-only mode, clicking another fixture beeps and changes nothing. Clicking the
            // current one still goes through and clears the program choice.
            if (_readOnly && f != _sel) { System.Media.SystemSounds.Beep.Play(); return; }
            _sel = f; _prog = -1;
            Refill();
        }

        /// <summary>
        /// Clicking the latched program again clears the choice.
        /// </summary>
        void SelectProgram(int p) { _prog = _prog == p ? -1 : p; Refill(); }

        void Finish(FixturePickResult r) { _result = r; DialogResult = DialogResult.OK; Close(); }

        void Refill()
        {
            for (int i = 0; i < 6; i++)
            {
                int f = i + 1;
                FixtureEntry e = _lib != null ? _lib.Get(f) : null;
                double[] o = null;
                // An exception from the callback is swallowed, and the row then shows no offsets.
                try { o = _offsets(f); } catch { }
                string offs = o == null ? "" : "X " + Units.Len(o[0], 4, 3) + "   Y " + Units.Len(o[1], 4, 3) + "   Z " + Units.Len(o[2], 4, 3);
                HelmButton b = _rows[i];
                b.Text = FixtureLibrary.GName(f) + (e != null && e.Name.Length > 0 ? "  ·  " + e.Name.ToUpperInvariant() : "") + "      " + offs;
                string hex = _lib != null ? _lib.ColorHexOf(f) : "";
                // A fixture with no stored colour gets no left bar.
                b.LeftBar = string.IsNullOrEmpty(hex) ? Color.Empty : Theme.FromHex(hex);
                b.Latched = f == _sel;
                b.LatchBack = Theme.Over(Theme.BgPanel, Theme.Amber, .14); b.LatchText = Theme.Amber;
                b.LatchBorder = Theme.Over(Theme.BgPanel, Theme.Amber, .55);
                b.Invalidate();
            }
            FixtureEntry sel = _lib != null ? _lib.Get(_sel) : null;
            for (int i = 0; i < _progs.Length; i++)
            {
                FixtureProgram p = sel != null && i < sel.Programs.Count ? sel.Programs[i] : null;
                // Rows past the fixture's program count are hidden, so at most the first four
                // programs are offered.
                _progs[i].Visible = p != null;
                if (p == null) continue;
                // The label falls back to the file name when it is empty, and the file name always
                // follows it.
                _progs[i].Text = (p.Label.Length > 0 ? p.Label : Path.GetFileName(p.Path)) + "   ·   " + Path.GetFileName(p.Path);
                _progs[i].Latched = i == _prog;
                _progs[i].LatchBack = Theme.Over(Theme.BgPanel, Theme.RunGreen, .14); _progs[i].LatchText = Theme.RunGreenLight;
                _progs[i].Invalidate();
            }
        }
    }
}
