/*
 * Builds the PARTS screen's two halves: a grid of numeric boxes tied by reflection to
 * Surfacing.Params fields, and a list of saved parts. Read parses every box into a new Params,
 * Generate runs Surfacing.Generate and reports the passes, cut length and time, and SaveAndLoad
 * writes the result to a .nc file and passes its path to the loadFile callback. Saving a part
 * passes only the rectangle's width and height to the library. Picking a part writes its size into
 * the first two boxes. FillList rebuilds the rows after every library change and on each refresh,
 * so the picked part shows highlighted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using TorveFen.GCode;

namespace TorveFen.Controls
{
    /// <summary>
    /// The PARTS screen: a surfacing program for a rectangle (Surfacing), written into the G-code
    /// folder and handed to the main window, and a library of saved parts (QuickPartsLibrary under
    /// DataDir\QuickParts) whose sizes fill the rectangle. Nothing here moves the machine.
    /// </summary>
    public sealed class QuickPartsForm : FeatureScreenBase
    {
        /// <summary>
        /// Invariant culture keeps "." as the decimal point for parsing and display, whatever the
        /// system locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        // Surfacing.Params field → label; the boxes start at the Params defaults.
        private static readonly string[,] Fields =
        {
            { "WidthMm", "WIDTH X (mm)" }, { "HeightMm", "HEIGHT Y (mm)" },
            { "ToolDiaMm", "TOOL DIA (mm)" }, { "StepoverMm", "STEPOVER (mm, 0 = AUTO)" },
            { "RemoveMm", "REMOVE (mm)" }, { "MaxStepdownMm", "MAX STEPDOWN (mm)" },
            { "StockThicknessMm", "STOCK THICKNESS (mm)" }, { "SafeZMm", "SAFE Z (mm)" },
            { "FeedMmMin", "FEED (mm/min)" }, { "PlungeMmMin", "PLUNGE (mm/min)" },
            { "SpindleRpm", "SPINDLE (rpm, 0 = none)" }, { "SpindleSpinupSec", "SPIN-UP (s)" },
            { "AngleDeg", "ANGLE (deg)" },
        };

        private readonly HelmSettings _cfg;
        private readonly Action<string> _loadFile;
        private readonly QuickPartsLibrary _lib;
        /// <summary>
        /// Box i always edits the parameter in row i of Fields; SaveAndLoad and Pick rely on box 0
        /// being width and box 1 being height.
        /// </summary>
        private readonly DarkTextBox[] _boxes = new DarkTextBox[Fields.GetLength(0)];
        private bool _spoilboard;
        private HelmButton _mode, _result, _libStatus;
        private DarkTextBox _name;
        private Panel _list;
        /// <summary>
        /// The part last clicked in the list; null until something is picked, and cleared again
        /// after a successful delete.
        /// </summary>
        private QuickPartsLibrary.Entry _picked;

        public QuickPartsForm(HelmSettings cfg, Action<string> loadFile, Rectangle screenBounds, Action<string> log)
            : base("PARTS", "surfacing · part library — nothing here moves the machine", screenBounds, log, 0)
        {
            _cfg = cfg;
            _loadFile = loadFile;
            _lib = new QuickPartsLibrary(Path.Combine(cfg.DataDir, "QuickParts"));
            var p = new Surfacing.Params();
            Lbl("SURFACING", 18, 64, 400, 26, 13, Theme.Amber, 700, 1.5f);
            for (int i = 0; i < _boxes.Length; i++)
            {
                // Two columns 260 design px apart, rows 70 apart: field 5 (MAX STEPDOWN) sits at x
                // = 18 + 260 = 278, y = 100 + 2·70 = 240.
                double x = 18 + (i % 2) * 260, y = 100 + (i / 2) * 70;
                Lbl(Fields[i, 1], x, y, 250, 20, 11, Theme.TextLabel, 700);
                _boxes[i] = new DarkTextBox { Ux = _ux, Bounds = new Rectangle(S(x), S(y + 22), S(240), S(40)) };
                _boxes[i].SetFontPx(14 * _ux);
                // Each box starts from a fresh Params default with up to three decimals, so 0.5
                // shows as "0.5" and 10 as "10".
                _boxes[i].Text = Get(p, i).ToString("0.###", Inv);
                Controls.Add(_boxes[i]);
            }
            _mode = Btn("", 278, 542, 240, 40, 11, "grey");
            // The mode lives only in the form; it reaches Params through Read on the next generate
            // or save.
            _mode.Click += delegate { _spoilboard = !_spoilboard; SyncMode(); };
            SyncMode();
            Btn("GENERATE", 18, 610, 240, 52, 13, "amber").Click += delegate { Generate(); };
            Btn("SAVE + LOAD", 278, 610, 240, 52, 13, "green").Click += delegate { SaveAndLoad(); };
            // This one label carries parse errors from Read, refusals and summaries from Generate,
            // and the save outcome.
            _result = Lbl("", 18, 676, 500, 90, 12, Theme.TextMutedC, 500);

            Lbl("PART LIBRARY", 580, 64, 400, 26, 13, Theme.Amber, 700, 1.5f);
            Lbl("NAME", 580, 100, 300, 20, 11, Theme.TextLabel, 700);
            _name = new DarkTextBox { Ux = _ux, TextAlign = HorizontalAlignment.Left, Bounds = new Rectangle(S(580), S(122), S(360), S(40)) };
            _name.SetFontPx(14 * _ux);
            Controls.Add(_name);
            Btn("SAVE RECTANGLE AS PART", 952, 122, 300, 40, 11, "grey").Click += delegate { SavePart(); };
            _list = MakeListPanel(580, 180, 672, 400);
            Btn("DELETE", 580, 596, 200, 44, 11, "grey").Click += delegate { DeletePart(); };
            _libStatus = Lbl("", 580, 652, 672, 60, 12, Theme.TextMutedC, 500);
            TouchInput.EnableTree(this);
        }

        protected override void RefreshContent() { FillList(); }

        /// <summary>
        /// The unboxing cast means every name in Fields must be a public field of Params holding a
        /// double.
        /// </summary>
        private static double Get(Surfacing.Params p, int i) { return (double)typeof(Surfacing.Params).GetField(Fields[i, 0]).GetValue(p); }

        private void SyncMode()
        {
            _mode.Text = _spoilboard ? "MODE: SPOILBOARD" : "MODE: STOCK TOP";
            _mode.Invalidate();
        }

        /// <summary>The fields as Params; null (with the reason shown) when one is not a number.</summary>
        private Surfacing.Params Read()
        {
            // SpoilboardMode comes from the toggle, not from a box; every other field is
            // overwritten from the boxes in Fields order.
            var p = new Surfacing.Params { SpoilboardMode = _spoilboard };
            for (int i = 0; i < _boxes.Length; i++)
            {
                double v;
                // Float style accepts a sign, a decimal point and an exponent but no thousands
                // separator, so "1,5" or an empty box stops here and names that field.
                if (!double.TryParse(_boxes[i].Text.Trim(), NumberStyles.Float, Inv, out v))
                {
                    SetLabel(_result, Fields[i, 1] + " is not a number.", Theme.Red);
                    return null;
                }
                typeof(Surfacing.Params).GetField(Fields[i, 0]).SetValue(p, v);
            }
            return p;
        }

        private QuickParts.GenResult Generate()
        {
            Surfacing.Params p = Read();
            if (p == null) return null;
            // A non-null Error means refusal; null is then returned so SaveAndLoad writes no file.
            QuickParts.GenResult r = Surfacing.Generate(p);
            if (r.Error != null) { SetLabel(_result, "Refused: " + r.Error + ".", Theme.Red); return null; }
            // Example: 3 passes, 12345 mm of cut and 0.4 min read "3 passes · 12.3 m of cut ·
            // about 1 min"; the minute count never shows below 1.
            SetLabel(_result, r.Passes + " pass" + (r.Passes == 1 ? "" : "es") + " · " + (r.CutLengthMm / 1000).ToString("0.0", Inv)
                + " m of cut · about " + Math.Max(1, (int)Math.Round(r.EstMinutes)) + " min", Theme.RunGreenLight);
            return r;
        }

        /// <summary>The program goes into the G-code folder (the data folder when none is set) and to
        /// the main window; it runs only on CYCLE START.</summary>
        private void SaveAndLoad()
        {
            QuickParts.GenResult r = Generate();
            if (r == null) return;
            try
            {
                // Directory.CreateDirectory does nothing when the folder already exists.
                string dir = string.IsNullOrEmpty(_cfg.GCodeDir) ? _cfg.DataDir : _cfg.GCodeDir;
                Directory.CreateDirectory(dir);
                // The name uses the box text as typed: "300" and "200" give surfacing-300x200.nc,
                // and a later save with the same text overwrites it.
                string path = Path.Combine(dir, "surfacing-" + _boxes[0].Text.Trim() + "x" + _boxes[1].Text.Trim() + ".nc");
                File.WriteAllText(path, r.GCode);
                _loadFile(path);
                // Appends to the summary that Generate just set, so the label keeps both the
                // summary and the saved path.
                SetLabel(_result, _result.Text + "\nloaded " + path, Theme.RunGreenLight);
                _log("parts: surfacing saved and loaded: " + path);
            }
            catch (Exception ex) { SetLabel(_result, "Save failed: " + ex.Message, Theme.Red); }
        }

        private void SavePart()
        {
            Surfacing.Params p = Read();
            if (p == null) return;
            string err;
            // A null entry means the library refused the save, and err holds its reason.
            QuickPartsLibrary.Entry e = _lib.Save(_name.Text, QuickPartsLibrary.TypeRect, p.WidthMm, p.HeightMm, null, out err);
            SetLabel(_libStatus, e == null ? err : "saved " + e.Name, e == null ? Theme.Red : Theme.TextMutedC);
            FillList();
        }

        private void DeletePart()
        {
            string err;
            // The pick is cleared only when the library reports success, and its name is read
            // before that.
            if (_lib.Delete(_picked, out err)) { SetLabel(_libStatus, "deleted " + _picked.Name, Theme.TextMutedC); _picked = null; }
            else SetLabel(_libStatus, err, Theme.Red);
            FillList();
        }

        /// <summary>A picked part fills the rectangle: its own size, or a DXF outline's bounds.</summary>
        private void Pick(QuickPartsLibrary.Entry e)
        {
            _picked = e;
            double w = e.Wmm, h = e.Hmm;
            // For a DXF part the stored Wmm and Hmm are ignored; the outline is parsed again from
            // DxfPath on every pick, and a parse error leaves the boxes unchanged.
            if (e.Type == QuickPartsLibrary.TypeDxf)
            {
                QuickParts.DxfResult d = QuickParts.ParseDxf(e.DxfPath, 5d);
                // _picked is already set, so the list still highlights the part that failed.
                if (d.Error != null) { SetLabel(_libStatus, d.Error, Theme.Red); FillList(); return; }
                w = d.Part.Width; h = d.Part.Height;
            }
            _boxes[0].Text = w.ToString("0.###", Inv);
            _boxes[1].Text = h.ToString("0.###", Inv);
            // The part's name goes into the name box, so a following save uses it.
            _name.Text = e.Name;
            SetLabel(_libStatus, e.Name + " fills the rectangle", Theme.TextMutedC);
            FillList();
        }

        private void FillList()
        {
            // Layout is suspended while every row is removed and rebuilt, then resumed once.
            _list.SuspendLayout();
            _list.Controls.Clear();
            List<QuickPartsLibrary.Entry> parts = _lib.List();
            for (int i = 0; i < parts.Count; i++)
            {
                QuickPartsLibrary.Entry e = parts[i];
                // Selection matches by File, so an entry from a fresh List() still highlights when
                // it names the same file as _picked.
                var row = new ListRow
                {
                    Ux = _ux, Primary = e.Name, Sub = e.Type, Alt = i % 2 == 1,
                    Selected = _picked != null && _picked.File == e.File,
                    Col1 = e.Type == QuickPartsLibrary.TypeDxf ? Path.GetFileName(e.DxfPath) : e.Wmm.ToString("0.#", Inv) + " × " + e.Hmm.ToString("0.#", Inv) + " mm",
                    Col1W = 200, Col2 = e.Saved.ToString("yyyy-MM-dd HH:mm", Inv),
                    Bounds = new Rectangle(0, S(i * 44), _list.ClientSize.Width, S(44))
                };
                // Each pass of the loop declares its own e, so every row's handler picks its own
                // entry.
                row.Click += delegate { Pick(e); };
                _list.Controls.Add(row);
            }
            _list.ResumeLayout();
        }
    }
}
