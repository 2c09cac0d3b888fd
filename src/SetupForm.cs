/*
 * Builds a borderless, screen-scaled settings window whose seven pages edit a HelmSettings object
 * and the tool-table file, then checks, saves and pushes those edits to the motion controller.
 * Page builders copy the current values into text boxes, toggles and grids while _loading is set,
 * so filling them does not count as an edit. After that, each control's change handler sets one
 * per-page dirty flag, which enables APPLY and SAVE & CLOSE. Commit runs the validator of each
 * dirty page in tab order and stops at the first failure on that page. Only then does it save the
 * tool table or the settings overrides and call the controller methods that match the dirty pages.
 * Lengths and speeds are stored in inches or millimetres depending on the field and converted
 * through Units for display, and a confirmed display-unit switch makes Commit rebuild the pages
 * that show them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using TorveFen.Controls;

namespace TorveFen
{
    // ⚙ SETUP — the machine editing surface. Seven tabs over the machine's
    // data: TOOL TABLE (Data/Tool.tbl, with per-tool length PROBE buttons),
    // MACHINE (axis constants, planner, rotaries), OPTIONS (display units,
    // behavior, jog speed), M-CODES (the action table), WIRING (channels,
    // IO bits, paths, import), HOMING and PROBE · LIMITS. Edits are validated,
    // saved and pushed to the board when you press APPLY or SAVE & CLOSE.
    public class SetupForm : Form
    {
        /// <summary>
        /// Slot chosen by a PROBE click in the tool table, or -1 when none; the window sets it and
        /// closes, and the owner reads it once the window is gone.
        /// </summary>
        public int ToolProbeSlotRequested = -1;

        public SetupForm(HelmSettings cfg, IMotionController m, double scale, int initialTab = 0)
        {
            // _s never drops below 0.5: it is floored here and again after the screen fit below.
            _initialTab = initialTab; _cfg = cfg; _m = m; _s = Math.Max(0.5, scale);
            try
            {
                // On a small panel the base 1100 px form must shrink to fit,
                // or the bottom action buttons land off-screen and nothing is clickable.
                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                // Example: a requested scale of 1.5 on a 1920×1040 working area gives min(1.5,
                // 1040/900 = 1.156, 1920/1120 = 1.714) = 1.156, so the 880 px design height
                // becomes about 1017 px.
                _s = Math.Min(_s, Math.Min(wa.Height / 900.0, wa.Width / 1120.0));
                _s = Math.Max(0.5, _s);
            }
            catch { }
            // With no system border, the form draws its own frame in OnPaint and is moved by
            // dragging the header. KeyPreview lets Escape reach the form's KeyDown even while a
            // text box or grid has focus. Escape then goes through the same discard prompt as
            // CLOSE.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Page;
            ClientSize = new Size(S(1100), S(880));
            ShowInTaskbar = false;
            KeyPreview = true;
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) CloseWithPrompt(); };

            // _loading stays set while the pages are built, because filling text boxes, toggles
            // and grid rows raises the same change events that mark pages dirty. Clearing it and
            // then calling UpdateDirtyButtons leaves both commit buttons disabled until a real
            // edit.
            _loading = true;
            BuildHeader();
            BuildTabs();
            BuildToolPage();
            BuildMachinePage();
            BuildOptionsPage();
            BuildMcodePage();
            BuildWiringPage();
            BuildHomingPage();
            BuildProbeLimitsPage();   // soft limits + probe + Z floor
            BuildActionButtons();
            // An out-of-range initialTab falls back to the tool table; for example 9 or -1 opens
            // page 0.
            SelectTab(_initialTab >= 0 && _initialTab < _tabs.Length ? _initialTab : 0);
            _loading = false;
            UpdateDirtyButtons();
        }

        private readonly HelmSettings _cfg;
        private readonly IMotionController _m;
        private readonly double _s;
        private readonly int _initialTab;

        // window chrome
        private static readonly string[] TabNames =
            { "TOOL TABLE", "MACHINE", "OPTIONS", "M-CODES", "WIRING", "HOMING", "PROBE · LIMITS" };
        /// <summary>
        /// Tab buttons and page panels share an index 0–6 that follows TabNames: 0 tools, 1
        /// machine, 2 options, 3 M-codes, 4 wiring, 5 homing, 6 probe/limits. Commit's SelectTab
        /// calls and the page rebuild rely on this numbering.
        /// </summary>
        private readonly HelmButton[] _tabs = new HelmButton[7];
        private readonly Panel[] _pages = new Panel[7];
        private HelmButton _btnApply, _btnSaveClose;

        // pages: dirty flags
        private bool _toolsDirty, _machineDirty, _optionsDirty, _mcodesDirty, _wiringDirty, _homingDirty, _probeDirty, _loading;
        /// <summary>
        /// One dirty flag per page decides which validators, saves and controller pushes Commit
        /// runs, and _loading suppresses all of them while code fills controls. _grid is the tool
        /// table, _mgrid the M-code table and _hgrid the per-axis homing grid.
        /// </summary>
        private DataGridView _grid, _mgrid, _hgrid;
        /// <summary>
        /// Scales a design-pixel value by the form scale and rounds it; for example S(1100) at
        /// scale 1.156 gives 1272.
        /// </summary>
        private int S(double v) { return (int)Math.Round(v * _s); }

        // ---------------- chrome / tabs ------------------------------------------

        private void MarkToolsDirty() { if (!_loading) { _toolsDirty = true; UpdateDirtyButtons(); } }
        /// <summary>
        /// Each of the seven Mark methods ignores events raised while _loading is set; otherwise it
        /// flags its page and refreshes the two commit buttons.
        /// </summary>
        private void MarkMachineDirty() { if (!_loading) { _machineDirty = true; UpdateDirtyButtons(); } }
        private void MarkOptionsDirty() { if (!_loading) { _optionsDirty = true; UpdateDirtyButtons(); } }
        private void MarkMcodesDirty() { if (!_loading) { _mcodesDirty = true; UpdateDirtyButtons(); } }
        private void MarkWiringDirty() { if (!_loading) { _wiringDirty = true; UpdateDirtyButtons(); } }
        private void MarkHomingDirty() { if (!_loading) { _homingDirty = true; UpdateDirtyButtons(); } }
        private void MarkProbeDirty() { if (!_loading) { _probeDirty = true; UpdateDirtyButtons(); } }
        /// <summary>
        /// True when any page has unapplied edits. It gates the commit buttons, the tool-probe and
        /// switch-probe requests, and the discard prompt on close.
        /// </summary>
        private bool AnyDirty { get { return _toolsDirty || _machineDirty || _optionsDirty || _mcodesDirty || _wiringDirty || _homingDirty || _probeDirty; } }

        private void UpdateDirtyButtons()
        {
            // The null checks cover calls made before BuildActionButtons has created the buttons.
            if (_btnApply != null) _btnApply.Enabled = AnyDirty;
            if (_btnSaveClose != null) _btnSaveClose.Enabled = AnyDirty;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Subtracting one from width and height keeps the right and bottom edges of the 1 px
            // frame inside the client area.
            using (Pen p = new Pen(Theme.BorderCol)) e.Graphics.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }

        private void BuildHeader()
        {
            // MakeLabel and MakeButton take positions and sizes in design pixels and scale them
            // with S; text size is scaled by _s.
            HelmButton title = MakeLabel(this, "MACHINE SETUP", 64, 12, 400, 36, 17, "E7EAF0");
            title.Weight = 700; title.SpacingEm = 2.0f;
            // The title, the header panel and the form share the three drag handlers, so pressing
            // anywhere on the header moves the window.
            title.MouseDown += HeaderDown; title.MouseMove += HeaderMove; title.MouseUp += HeaderUp;
            Panel hb = new Panel { BackColor = Theme.Page, Bounds = new Rectangle(0, 0, S(1100), S(56)) };
            hb.MouseDown += HeaderDown; hb.MouseMove += HeaderMove; hb.MouseUp += HeaderUp;
            hb.Paint += delegate(object s, PaintEventArgs pe)
            { HLogo.DrawMark(pe.Graphics, new RectangleF(S(24), S(15), S(29), S(27)), Theme.Amber); };
            // The header panel covers the same strip as the title and CLOSE button; sending it to
            // the back keeps those in front of it, while its Paint handler draws the logo mark at
            // the left.
            Controls.Add(hb); hb.SendToBack();
            HelmButton close = MakeButton(this, "CLOSE", 980, 10, 96, 36, 12, "AAB1BD", "0A0B0D", "E7EAF0", "16181D", "2A2F38", 1);
            close.Click += delegate { CloseWithPrompt(); };
            // header rule
            Controls.Add(new Panel { BackColor = Theme.Seam, Bounds = new Rectangle(0, S(56), S(1100), 1) });
        }

        private bool _dragging; private Point _dragOff;
        /// <summary>
        /// Records the press point in form-client coordinates. For a child control its own offset
        /// is added, so the title label and the panel under it give the same reference point.
        /// </summary>
        private void HeaderDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            _dragging = true;
            Control c = sender as Control;
            _dragOff = (c != null && c != this) ? new Point(e.X + c.Left, e.Y + c.Top) : e.Location;
        }
        private void HeaderMove(object sender, MouseEventArgs e)
        {
            if (!_dragging) return;
            Control c = sender as Control;
            // The pointer position is converted to form-client coordinates the same way as in
            // HeaderDown, so the offset subtraction below compares like with like.
            Point p = (c != null && c != this) ? new Point(e.X + c.Left, e.Y + c.Top) : e.Location;
            // Moves the form by how far the pointer has drifted from the press point. Example:
            // pressed at (100, 20) and now at (130, 25), the form moves 30 right and 5 down. The
            // form moves under the pointer, so the next event reads near (100, 20) again and the
            // movement does not accumulate.
            Location = new Point(Location.X + p.X - _dragOff.X, Location.Y + p.Y - _dragOff.Y);
        }
        private void HeaderUp(object sender, MouseEventArgs e) { _dragging = false; }

        private void BuildTabs()
        {
            for (int i = 0; i < _tabs.Length; i++)
            {
                int idx = i;
                // Tabs are 150 design px wide and 152 apart from x 24, so the seventh spans
                // 936–1086, inside the 1100 px form.
                _tabs[i] = MakeButton(this, TabNames[i], 24 + i * 152, 70, 150, 40, 11,
                    "8A919E", "121418", "141414", "FFB224", "121418", 0);
                _tabs[i].SpacingEm = 1.0f;
                // idx copies the loop variable so each handler selects its own tab rather than the
                // final value of i.
                _tabs[i].Click += delegate { SelectTab(idx); };
            }
        }

        /// <summary>
        /// Latches only the chosen tab and shows only its page; an out-of-range index unlatches
        /// every tab and hides every page. Null entries are skipped, which matters while pages are
        /// still being built.
        /// </summary>
        public void SelectTab(int i)
        {
            for (int k = 0; k < _tabs.Length; k++)
            {
                _tabs[k].Latched = (k == i);
                if (_pages[k] != null) _pages[k].Visible = (k == i);
            }
        }

        private HelmButton MakeButton(Control host, string text, double x, double y, double w, double h,
            float px, string tx, string bg, string ptx, string pbg, string border, int bw)
        {
            // Colours arrive as hex strings. The hover background is a 50% blend of the normal and
            // latched backgrounds. A border is set only when bw is positive, and BorderPx is never
            // below 1.
            Color back = Theme.FromHex(bg), pback = Theme.FromHex(pbg);
            HelmButton b = new HelmButton
            {
                Text = text,
                TextN = Theme.FromHex(tx), TextH = Theme.FromHex(ptx),
                BackN = back, BackH = FlatButton.Blend(back, pback, 0.5f), LatchBack = pback,
                LatchText = Theme.FromHex(ptx),
                LatchBorder = bw > 0 ? Theme.FromHex(border) : Color.Empty,
                BorderN = bw > 0 ? Theme.FromHex(border) : Color.Empty,
                BorderPx = Math.Max(1, bw), Weight = 700, SpacingEm = 2.0f,
                TextPx = (float)(px * _s), Ux = (float)_s, BackColor = Theme.Page,
                Bounds = new Rectangle(S(x), S(y), S(w), S(h))
            };
            host.Controls.Add(b);
            // Controls placed directly on the form are brought to the front so the full-width
            // header panel and the page panels do not hide them.
            if (host == this) b.BringToFront();
            return b;
        }

        private HelmButton MakeLabel(Control host, string text, double x, double y, double w, double h, float px, string color)
        {
            // Labels are HelmButtons flagged IsLabel, with the same normal and hover text colour
            // and no border, so they render as static left-aligned text.
            HelmButton b = new HelmButton
            {
                Text = text, IsLabel = true, TextN = Theme.FromHex(color), TextH = Theme.FromHex(color),
                BackN = Color.Empty, BackColor = Theme.Page, Weight = 600, SpacingEm = 1.0f,
                TextPx = (float)(px * _s), Ux = (float)_s, Align = HAlign.Left, BorderPx = 0,
                Bounds = new Rectangle(S(x), S(y), S(w), S(h))
            };
            host.Controls.Add(b);
            if (host == this) b.BringToFront();
            return b;
        }

        private HelmButton Section(Panel host, string text, double x, double y, double w = 380)
        {
            // A section heading is an amber label, bolder and more widely spaced than an ordinary
            // label, 28 design px high.
            HelmButton b = MakeLabel(host, text, x, y, w, 28, 13, "FFB224");
            b.Weight = 700; b.SpacingEm = 2.0f;
            return b;
        }

        private TextBox NumBox(Panel host, double x, double y, string text, double w = 100, Action onChange = null)
        {
            // The shared single-line input, used for numbers and also for the folder paths.
            // onChange, usually a Mark method, runs on every text change, including text set by
            // code, which is why pages are built under _loading.
            TextBox t = new TextBox
            {
                Text = text, BackColor = Theme.BgPanelDeep, ForeColor = Theme.TextPrimary,
                BorderStyle = BorderStyle.FixedSingle, TextAlign = HorizontalAlignment.Center,
                Font = Theme.OswaldPx((float)(14 * _s), 500, false),
                Bounds = new Rectangle(S(x), S(y), S(w), S(32))
            };
            if (onChange != null) t.TextChanged += delegate { onChange(); };
            host.Controls.Add(t);
            return t;
        }

        private HelmButton Toggle(Panel host, double x, double y, bool state, Action onChange)
        {
            HelmButton b = new HelmButton
            {
                Text = state ? "ON" : "OFF", Weight = 700, SpacingEm = 1.0f,
                TextPx = (float)(12 * _s), Ux = (float)_s,
                BackN = Theme.BgControl, BackH = Theme.BgControlHover,
                TextN = Theme.TextMutedC, TextH = Theme.TextSecondary, BackColor = Theme.Page,
                LatchBack = Theme.Over(Theme.Page, Theme.Amber, 0.14),
                LatchText = Theme.Amber,
                LatchBorder = Theme.Over(Theme.Page, Theme.Amber, 0.55),
                Bounds = new Rectangle(S(x), S(y), S(100), S(32))
            };
            b.Latched = state;
            // A click flips the latch and the ON/OFF text before onChange runs, so the Mark method
            // and later reads see the new state; validators copy Latched into the settings.
            b.Click += delegate { b.Latched = !b.Latched; b.Text = b.Latched ? "ON" : "OFF"; onChange(); };
            host.Controls.Add(b);
            return b;
        }

        private Panel NewPage(int index)
        {
            // Every page occupies the same scaled rectangle below the tabs and is shown or hidden
            // by SelectTab. AutoScroll lets content placed past 670 design px be scrolled into
            // view, such as the watchdog boxes on the homing page. Storing the panel in _pages is
            // what lets Commit dispose and rebuild it.
            Panel p = new Panel
            {
                BackColor = Theme.Page, AutoScroll = true,
                Bounds = new Rectangle(S(24), S(126), S(1052), S(670))
            };
            Controls.Add(p);
            _pages[index] = p;
            return p;
        }

        // ---------------- TOOL TABLE page ----------------------------------------

        private void BuildToolPage()
        {
            // Columns are addressed by index elsewhere: 0 slot, 1 ID, 2–5 length, diameter and X/Y
            // offsets in the display unit, 6 comment, 7 the PROBE button and 8 the read-only
            // length status. LoadTools, OnToolGridClick and ValidateTools depend on this order.
            Panel p = NewPage(0);
            _grid = new DataGridView
            {
                Bounds = new Rectangle(0, 0, S(1052), S(420)),
                BackgroundColor = Theme.FromHex("0A0B0C"), BorderStyle = BorderStyle.FixedSingle,
                GridColor = Theme.FromHex("23262B"), EnableHeadersVisualStyles = false,
                RowHeadersVisible = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false, SelectionMode = DataGridViewSelectionMode.CellSelect,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = S(34), RowTemplate = { Height = S(30) },
                Font = Theme.OswaldPx((float)(13 * _s), 500, false)
            };
            StyleGrid(_grid);
            // The unit word in the headers is read once, when the page is built, from the display
            // setting.
            string ul = _cfg.DisplayInch ? "inch" : "mm";
            AddCol(_grid, "SLOT", 64);
            AddCol(_grid, "ID", 70);
            AddCol(_grid, "LENGTH " + ul, 128);
            AddCol(_grid, "DIAMETER " + ul, 128);
            AddCol(_grid, "X OFFSET " + ul, 120);
            AddCol(_grid, "Y OFFSET " + ul, 120);
            AddCol(_grid, "COMMENT", 176);
            _grid.Columns.Add(new DataGridViewButtonColumn
            {
                HeaderText = "", Text = "PROBE", UseColumnTextForButtonValue = true, Width = S(84),
                SortMode = DataGridViewColumnSortMode.NotSortable, FlatStyle = FlatStyle.Flat
            });
            DataGridViewTextBoxColumn ls = new DataGridViewTextBoxColumn
            {
                HeaderText = "LENGTH STATUS", Width = S(158), ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            _grid.Columns.Add(ls);
            _grid.CellContentClick += OnToolGridClick;
            p.Controls.Add(_grid);

            HelmButton add = MakeButton(p, "ADD TOOL", 0, 440, 140, 44, 12, "AAB1BD", "16181D", "E7EAF0", "1E2128", "16181D", 0);
            add.Click += delegate
            {
                // The new slot is the highest numeric slot + 1, starting at 1 for an empty table,
                // and the ID is 1000 + slot. Example: slots 1, 2 and 5 give slot 6 with ID 1006.
                // Rows whose slot is not an integer are ignored by the scan. The new row has no
                // Tag, so it saves with zero feed values and no image.
                int next = 1;
                foreach (DataGridViewRow r in _grid.Rows)
                {
                    int id;
                    if (int.TryParse(Convert.ToString(r.Cells[0].Value), out id) && id >= next) next = id + 1;
                }
                _grid.Rows.Add(next.ToString(), (1000 + next).ToString(), "0.000", "0.000", "0.000", "0.000", "", "PROBE", "—");
                MarkToolsDirty();
            };
            HelmButton rem = MakeButton(p, "REMOVE", 148, 440, 140, 44, 12, "FFB224", "221B0F", "FFB224", "3B2C11", "785617", 1);
            // Removes the row holding the current cell; with no current cell nothing happens.
            rem.Click += delegate { if (_grid.CurrentRow != null && !_grid.CurrentRow.IsNewRow) { _grid.Rows.Remove(_grid.CurrentRow); MarkToolsDirty(); } };
            _grid.CellValueChanged += delegate { MarkToolsDirty(); };
            // Committing as soon as a cell turns dirty makes CellValueChanged fire at once. The
            // page is then flagged without waiting for the cell to lose focus.
            _grid.CurrentCellDirtyStateChanged += delegate { if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            MakeLabel(p, "File: " + Path.Combine(_cfg.DataDir, "Tool.tbl") +
                "   ·   lengths are applied via the tool table (M6 / tool-length offset)", 0, 494, 1052, 26, 12, "8A8F98");
            // LoadTools runs while the constructor still has _loading set, so filling the grid
            // does not mark the page dirty.
            LoadTools();
        }

        private void AddCol(DataGridView g, string name, double w)
        {
            g.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = name, Width = S(w), SortMode = DataGridViewColumnSortMode.NotSortable
            });
        }

        private void StyleGrid(DataGridView g)
        {
            // Header and body colours come from Theme; selection uses a light amber tint over the
            // app background.
            g.ColumnHeadersDefaultCellStyle.BackColor = Theme.BgElement;
            g.ColumnHeadersDefaultCellStyle.ForeColor = Theme.TextLabel;
            g.ColumnHeadersDefaultCellStyle.SelectionBackColor = Theme.BgElement;
            g.ColumnHeadersDefaultCellStyle.Font = Theme.BarlowPx((float)(12 * _s), 700);
            g.DefaultCellStyle.BackColor = Theme.BgApp;
            g.DefaultCellStyle.ForeColor = Theme.TextPrimary;
            g.DefaultCellStyle.SelectionBackColor = Theme.Over(Theme.BgApp, Theme.Amber, 0.12);
            g.DefaultCellStyle.SelectionForeColor = Theme.AmberBright;
            g.BackgroundColor = Theme.BgApp;
            g.GridColor = Theme.BgControl;
            // body cells paint without the error icon
            g.CellPainting += new DataGridViewCellPaintingEventHandler(delegate(object s2, DataGridViewCellPaintingEventArgs e)
            {
                // The CellPainting handler added here is attached before any page-specific one, so
                // on the homing grid it runs first. Header cells (row or column -1) are left to
                // default painting.
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
                // Paints every part except the error icon and marks the event handled, so the grid
                // does not paint the cell a second time.
                e.Paint(e.ClipBounds, e.PaintParts & ~DataGridViewPaintParts.ErrorIcon);
                e.Handled = true;
            });
        }

        /// <summary>
        /// Factor between stored inches and the display unit: 1 for inch display, Units.MmPerInch
        /// (25.4) for mm. Stored lengths and speeds are multiplied by it for display and divided on
        /// save; counts per inch go the other way.
        /// </summary>
        private double DisplayFactor { get { return _cfg.DisplayInch ? 1.0 : Units.MmPerInch; } }

        private void LoadTools()
        {
            // Reads the file from disk each time; Commit calls this after saving so the grid shows
            // what was written.
            List<ToolRow> rows = ToolTableFile.Load(Path.Combine(_cfg.DataDir, "Tool.tbl"));
            _grid.Rows.Clear();
            foreach (ToolRow t in rows)
            {
                // The status text comes from ToolLengthState for this slot and length, and column
                // 8 receives it.
                string state = ToolLengthState.Describe(t.Slot, t.Length);
                int r = _grid.Rows.Add(t.Slot.ToString(CultureInfo.InvariantCulture),
                    t.Id.ToString(CultureInfo.InvariantCulture),
                    LenStr(t.Length), LenStr(t.Diameter), LenStr(t.XOffset), LenStr(t.YOffset),
                    t.Comment, "PROBE", state);
                _grid.Rows[r].Tag = t; // full row (feed params + image) rides along
                // The status cell is green when the slot's length is fresh, amber when its text
                // starts with STALE, and muted otherwise.
                _grid.Rows[r].Cells[8].Style.ForeColor =
                    ToolLengthState.IsFresh(t.Slot) ? Theme.RunGreenLight :
                    (state.StartsWith("STALE") ? Theme.Amber : Theme.TextMutedC);
            }
        }

        private void OnToolGridClick(object sender, DataGridViewCellEventArgs e)
        {
            // Only clicks on the PROBE button column (index 7) of a body row are handled; a row
            // whose slot is not an integer is ignored.
            if (e.RowIndex < 0 || e.ColumnIndex != 7) return;
            int slot;
            if (!int.TryParse(CellS(_grid.Rows[e.RowIndex], 0), out slot)) return;
            // The probe runs from the saved tool table and probe settings after this window
            // closes, so any unapplied edit blocks it. It also needs ToolProbeSet on and a probe
            // input bit of 0 or more.
            if (AnyDirty) { HelmDialog.Alert(this, "TORVEFEN — TOOL PROBE", "Apply first",
                "There are unsaved Setup edits. Press APPLY first — the probe uses the saved tool table and probe settings.", HelmDialog.Tone.Warn); return; }
            if (!_cfg.ToolProbeSet || _cfg.ProbeBit < 0) { HelmDialog.Alert(this, "TORVEFEN — TOOL PROBE", "Probe not configured",
                "Set the probe input bit and the tool-probe position on the PROBE · LIMITS tab first (and mark POSITION SET on).", HelmDialog.Tone.Warn); return; }
            ToolProbeSlotRequested = slot;   // the app runs the probe after this window closes
            Close();
        }

        /// <summary>
        /// Tool lengths are stored in inches. LenStr formats them in the display unit with up to
        /// four decimals, and TryLen parses display text back to inches.
        /// </summary>
        private string LenStr(double inches) { return Units.LenFromInch(inches, "0.####", "0.####"); }
        private bool TryLen(string s, out double inches) { return Units.TryLenToInch(s, out inches); }

        private bool ValidateTools(out List<ToolRow> outRows)
        {
            // Builds a new ToolRow list from the grid without touching the file. The first row
            // whose slot, ID or length fields do not parse aborts with outRows null, so nothing
            // partial reaches Commit. Comments are taken as typed, and slot numbers are not
            // compared with one another.
            outRows = new List<ToolRow>();
            foreach (DataGridViewRow r in _grid.Rows)
            {
                if (r.IsNewRow) continue;
                // The loaded row kept in Tag carries the feed time, feed distance and image that
                // the grid does not show. Rows added with ADD TOOL have no Tag and get zeros and
                // an empty image.
                ToolRow old = r.Tag as ToolRow;
                ToolRow t = new ToolRow
                {
                    FeedTime = old != null ? old.FeedTime : 0, FeedDist = old != null ? old.FeedDist : 0,
                    Image = old != null ? old.Image : ""
                };
                int slot, id;
                double len, dia, xo, yo;
                if (!int.TryParse(CellS(r, 0), out slot) || !int.TryParse(CellS(r, 1), out id) ||
                    !TryLen(CellS(r, 2), out len) || !TryLen(CellS(r, 3), out dia) ||
                    !TryLen(CellS(r, 4), out xo) || !TryLen(CellS(r, 5), out yo))
                {
                    HelmDialog.Alert(this, "TORVEFEN — SETUP", "Invalid tool value", "Row " + (r.Index + 1).ToString() + " of the tool table has a value that is not a number. Nothing was saved.", HelmDialog.Tone.Warn);
                    outRows = null;
                    return false;
                }
                t.Slot = slot; t.Id = id; t.Length = len; t.Diameter = dia; t.XOffset = xo; t.YOffset = yo;
                t.Comment = CellS(r, 6);
                outRows.Add(t);
            }
            return true;
        }

        /// <summary>
        /// Trimmed cell text, with a null value read as an empty string, so parsing fails instead
        /// of throwing.
        /// </summary>
        private static string CellS(DataGridViewRow r, int i) { return (Convert.ToString(r.Cells[i].Value) ?? "").Trim(); }

        // ---------------- MACHINE page -------------------------------------------

        private readonly TextBox[] _counts = new TextBox[6], _vel = new TextBox[6], _acc = new TextBox[6], _jog = new TextBox[6];
        /// <summary>
        /// The six-element arrays hold one box per axis, indexed like HelmSettings.AxisNames. The
        /// three-element rotary toggles and radii are for A, B and C, which sit at axis indices
        /// 3–5.
        /// </summary>
        private readonly TextBox[] _motorRpm = new TextBox[6], _motorCpr = new TextBox[6];
        private readonly HelmButton[] _degrees = new HelmButton[3];
        private readonly TextBox[] _radius = new TextBox[3];
        private TextBox _breakAngle, _lookahead, _collinear, _corner, _facet;
        private TextBox _maxRpm, _maxRapidFro, _hwFro;

        private void BuildMachinePage()
        {
            Panel p = NewPage(1);
            // uf turns stored inch values into the display unit; the lambdas below apply it field
            // by field.
            double uf = DisplayFactor; // stored inch -> display unit
            Section(p, "AXIS", 0, 0, 200);
            for (int a = 0; a < 6; a++) MakeLabel(p, HelmSettings.AxisNames[a], AxisX(a) + 52, 0, 60, 28, 13, "8A919E");
            // Counts are stored per inch, so the display divides by uf: 50800 counts/inch shows as
            // 2000 counts/mm in mm display. Velocity, acceleration and jog speed are stored per
            // inch and multiply instead: 2 in/s shows as 50.8 mm/s.
            MachineRow(p, "SCALE  counts/" + Units.Label, 40, _counts, i => _cfg.CountsPerInch[i] / uf, "0.####",
                "How many encoder counts one " + Units.Label + " takes on this axis — THE calibration number: speeds, limits and the DRO all hang off it. From the drive/encoder gearing, or measured by the Shepherd's tape-measure calibration. Plain numbers are fine here (1000000, 1 000 000…).");
            MachineRow(p, "MAX VELOCITY  " + Units.Label + "/s", 86, _vel, i => _cfg.MaxVel[i] * uf, "0.###",
                "Speed ceiling for program moves and rapids on this axis. The Autopilot's APPLY writes its PROVEN speed here — raising it by hand past proof invites following-error trips.");
            MachineRow(p, "MAX ACCEL  " + Units.Label + "/s²", 132, _acc, i => _cfg.MaxAccel[i] * uf, "0.###",
                "Ramp ceiling. Set above what the motors can really deliver, direction changes trip the following-error kill — the classic \"it dies on corners\" cause.");
            MachineRow(p, "JOG SPEED  " + Units.Label + "/s", 178, _jog, i => _cfg.JogSpeed[i] * uf, "0.###",
                "Speed of the jog buttons and pendant at 100%. The override slider scales DOWN from here.");
            // per-axis motor speed limit; 0 = unknown
            MachineRow(p, "MOTOR MAX RPM", 224, _motorRpm, i => _cfg.MotorMaxRpm[i], "0.#",
                "The motor's NAMEPLATE speed limit. Together with COUNTS/REV it becomes a hard ceiling the tuner will never suggest past (with a safety margin). 0 = unknown, no ceiling.");
            // Motor RPM and counts per revolution are unit-free and shown without conversion.
            MachineRow(p, "MOTOR COUNTS/REV", 270, _motorCpr, i => _cfg.MotorCountsPerRev[i], "0.#",
                "Encoder counts per motor REVOLUTION as the board counts them (quadrature counts x4). 0 = unknown. Pairs with MOTOR MAX RPM to cap speed suggestions at what the motor can turn.");

            MakeLabel(p, "ROTARY  (A/B/C)  DEGREES", 0, 322, 240, 28, 14, "C8CCD2");
            // The rotary toggles and radius boxes sit under the A, B and C columns through AxisX(3
            // + a). The radius is a stored inch length converted like the other lengths.
            for (int a = 0; a < 3; a++) _degrees[a] = Toggle(p, AxisX(3 + a), 316, _cfg.DegreesAxis[a], MarkMachineDirty);
            MakeLabel(p, "ROTARY RADIUS  " + Units.Label, 0, 366, 240, 28, 14, "C8CCD2");
            for (int a = 0; a < 3; a++)
                _radius[a] = NumBox(p, AxisX(3 + a), 360, (_cfg.RadiusABC[a] * uf).ToString("0.###", CultureInfo.InvariantCulture), 100, MarkMachineDirty);

            Section(p, "PLANNER", 0, 414, 380);
            // Break angle, lookahead, facet angle, spindle RPM and the two override factors are
            // unit-free; only the collinear and corner tolerances are lengths and go through uf.
            _breakAngle = PlannerRow(p, "BREAK ANGLE  °", 0, 454, _cfg.BreakAngle, "0.###",
                "Corners sharper than this many degrees get a full stop instead of a blended sweep. Lower = crisper corners, more stopping; higher = smoother flow, more rounding.");
            _lookahead = PlannerRow(p, "LOOKAHEAD  s", 0, 498, _cfg.TPLookahead, "0.###",
                "How many seconds of path the planner reads ahead to shape speed. More = smoother dense 3D toolpaths; the cost is a slightly slower response to overrides and feed hold.");
            _collinear = PlannerRow(p, "COLLINEAR TOL  " + Units.Label, 0, 542, _cfg.CollinearTol * uf, "0.#####",
                "Neighbouring segments straighter than this are merged into one line before planning — CAD exports full of micro-segments plan and run dramatically smoother.");
            _corner = PlannerRow(p, "CORNER TOL  " + Units.Label, 0, 586, _cfg.CornerTol * uf, "0.#####",
                "How far the blended path may deviate inside a corner. Bigger = faster through corners, at the price of that much corner rounding.");
            Section(p, "LIMITS", 560, 414, 380);
            _facet = PlannerRow(p, "FACET ANGLE  °", 560, 454, _cfg.FacetAngle, "0.###",
                "Arcs are cut into facets of this many degrees for planning and preview — smaller = rounder arcs, more segments to plan.");
            _maxRpm = PlannerRow(p, "SPINDLE MAX  RPM", 560, 498, _cfg.SpindleMaxRpm, "0",
                "The spindle's ceiling: S-words clamp here and the spindle % readout is relative to it.");
            _maxRapidFro = PlannerRow(p, "MAX RAPID FRO  ×", 560, 542, _cfg.MaxRapidFRO, "0.###",
                "How far the override dial may push RAPIDS past programmed speed. 1 = rapids never run faster than programmed — the safe default.");
            _hwFro = PlannerRow(p, "HW FRO RANGE  ×", 560, 586, _cfg.HardwareFRORange, "0.###",
                "Leave at 1: feed override then works as a pure percentage in the planner (the TorveFen way). Other values hand override authority to the board's hardware scaler.");
        }

        /// <summary>
        /// Column x in design px: 250 for the first axis up to 920 for the sixth, 134 apart.
        /// </summary>
        private static double AxisX(int i) { return 250 + i * 134; }

        /// <summary>
        /// Builds one label and six boxes, where get(a) supplies the value shown for axis a.
        /// Formatting is invariant, so a comma-decimal locale still shows a dot. The same tooltip
        /// goes on the label and on every box.
        /// </summary>
        private void MachineRow(Panel page, string label, double y, TextBox[] boxes, Func<int, double> get, string fmt, string tip = null)
        {
            HelmButton lab = MakeLabel(page, label, 0, y + 4, 240, 28, 14, "C8CCD2");
            if (tip != null) HelmTip.Set(lab, tip, TipPx);
            for (int a = 0; a < 6; a++)
            {
                boxes[a] = NumBox(page, AxisX(a), y, get(a).ToString(fmt, CultureInfo.InvariantCulture), 124, MarkMachineDirty);
                if (tip != null) HelmTip.Set(boxes[a], tip, TipPx);
            }
        }

        private TextBox PlannerRow(Panel page, string label, double x, double y, double val, string fmt, string tip = null)
        {
            HelmButton lab = MakeLabel(page, label, x, y + 4, 230, 28, 14, "C8CCD2");
            TextBox t = NumBox(page, x + 240, y, val.ToString(fmt, CultureInfo.InvariantCulture), 120, MarkMachineDirty);
            if (tip != null) { HelmTip.Set(lab, tip, TipPx); HelmTip.Set(t, tip, TipPx); }
            return t;
        }

        // shared Setup-tip size: every SETUP explanation uses this one size
        private float TipPx { get { return (float)(11.5 * _s); } }

        /// <summary>
        /// Parses every box first and writes to the settings only when all pass, so a bad value
        /// leaves this page's settings unchanged. Counts, velocities, accelerations, jog speeds,
        /// radii and the planner fields must be strictly positive; motor RPM and counts per
        /// revolution may be zero.
        /// </summary>
        private bool ValidateMachine()
        {
            double uf = DisplayFactor; // display -> inch for stored inch-based fields
            double[] counts = new double[6], vel = new double[6], acc = new double[6], jog = new double[6];
            double[] motorRpm = new double[6], motorCpr = new double[6];
            double[] rad = new double[3];
            for (int a = 0; a < 6; a++)
            {
                if (!(P1(_counts[a], out counts[a]) && P1(_vel[a], out vel[a]) &&
                      P1(_acc[a], out acc[a]) && P1(_jog[a], out jog[a])))
                { MErr(); return false; }
                if (!(P0(_motorRpm[a], out motorRpm[a]) && P0(_motorCpr[a], out motorCpr[a])))
                { MErr(); return false; }
            }
            for (int r = 0; r < 3; r++) if (!P1(_radius[r], out rad[r])) { MErr(); return false; }
            double bk, la, ct, cr, fa, sr, mr, hw;
            if (!(P1(_breakAngle, out bk) && P1(_lookahead, out la) && P1(_collinear, out ct) &&
                  P1(_corner, out cr) && P1(_facet, out fa) && P1(_maxRpm, out sr) &&
                  P1(_maxRapidFro, out mr) && P1(_hwFro, out hw)))
            { MErr(); return false; }

            // commit (display-unit values go through the conversion factor)
            for (int a = 0; a < 6; a++)
            {
                // Reverses the display conversion: 2000 counts/mm × 25.4 = 50800 counts/inch, and
                // 50.8 mm/s ÷ 25.4 = 2 in/s. In inch display uf is 1, so values pass through
                // unchanged.
                _cfg.CountsPerInch[a] = counts[a] * uf;
                _cfg.MaxVel[a] = vel[a] / uf;
                _cfg.MaxAccel[a] = acc[a] / uf;
                _cfg.JogSpeed[a] = jog[a] / uf;
                _cfg.MotorMaxRpm[a] = motorRpm[a];          // 0 = unknown
                _cfg.MotorCountsPerRev[a] = motorCpr[a];
            }
            for (int r = 0; r < 3; r++) { _cfg.DegreesAxis[r] = _degrees[r].Latched; _cfg.RadiusABC[r] = rad[r] / uf; }
            _cfg.BreakAngle = bk; _cfg.TPLookahead = la; _cfg.CollinearTol = ct / uf;
            _cfg.CornerTol = cr / uf; _cfg.FacetAngle = fa; _cfg.SpindleMaxRpm = sr;
            // HW FRO RANGE is capped at 1 with no message, so an entry of 1.5 is stored as 1; it
            // still had to be positive to pass P1.
            _cfg.MaxRapidFRO = mr; _cfg.HardwareFRORange = Math.Min(hw, 1.0);
            return true;
        }

        private void MErr() { HelmDialog.Alert(this, "TORVEFEN — SETUP", "Invalid machine value", "One of the machine values is not a valid positive number. Nothing was saved.", HelmDialog.Tone.Warn); }
        /// <summary>
        /// P1 accepts only values above zero, while P0 below also accepts zero; both parse through
        /// Units.TryNum and fail on blank text.
        /// </summary>
        private static bool P1(TextBox box, out double d) { return Units.TryNum(box.Text, out d) && d > 0; }
        /// <summary>P0: zero or positive (0 = unknown on the motor speed-limit fields).</summary>
        private static bool P0(TextBox box, out double d) { return Units.TryNum(box.Text, out d) && d >= 0; }

        // ---------------- OPTIONS page -------------------------------------------

        private readonly TextBox[] _stepBox = new TextBox[4];
        private readonly HelmButton[] _jogUnitBtn = new HelmButton[3]; // mm/s mm/min in/s (absolute sub-row)
        /// <summary>
        /// The behaviour toggles are read back through their Latched state in ValidateOptions, in
        /// the same order they are built.
        /// </summary>
        private HelmButton _optArcsSegs, _optRapidsFeeds, _optToolLen, _optM6Table, _optConfirmExit, _optZeroFixture, _optWarnLimits;
        private HelmButton _jogModePct, _jogModeAbs, _jogDefLabel;
        private FlatSlider _jogDefSlider;
        private TextBox _jogDefBox;
        /// <summary>
        /// _jogMode is PERCENTAGE or ABSOLUTE, and _jogUnits is one of mm/s, mm/min or in/s. Both
        /// are working copies that ValidateOptions copies into the settings. _syncingJogRow is
        /// raised while code writes the jog text box, so its change handler does not feed the value
        /// back into the slider.
        /// </summary>
        private string _jogMode, _jogUnits;
        private bool _syncingJogRow;

        private void BuildOptionsPage()
        {
            Panel p = NewPage(2);
            Section(p, "DISPLAY UNITS", 0, 0, 380);
            _unitMm = MakeButton(p, "MM", 250, 40, 100, 34, 12, "8A919E", "121418", "141414", "FFB224", "121418", 0);
            _unitInch = MakeButton(p, "INCH", 358, 40, 100, 34, 12, "8A919E", "121418", "141414", "FFB224", "121418", 0);
            // MM and INCH act as a radio pair. The switch itself is confirmed and stored only on
            // APPLY, in ValidateOptions.
            _unitMm.Latched = !_cfg.DisplayInch; _unitInch.Latched = _cfg.DisplayInch;
            _unitMm.Click += delegate { _unitMm.Latched = true; _unitInch.Latched = false; MarkOptionsDirty(); };
            _unitInch.Click += delegate { _unitInch.Latched = true; _unitMm.Latched = false; MarkOptionsDirty(); };
            MakeLabel(p, "the unit for EVERY screen, readout and input — display + input only, motion is unaffected.\nUsually set once at install; APPLY asks to confirm.", 470, 38, 560, 40, 12, "8A8F98");

            Section(p, "STEP JOG SIZES  " + Units.Label, 0, 96, 380);
            // StepSizesDisplay supplies the four steps for the current display unit;
            // ValidateOptions writes them back into the inch or mm array to match.
            double[] steps = _cfg.StepSizesDisplay();
            for (int i = 0; i < 4; i++)
                _stepBox[i] = NumBox(p, 250 + i * 134, 134, steps[i].ToString("0.####", CultureInfo.InvariantCulture), 124, MarkOptionsDirty);

            Section(p, "BEHAVIOR", 0, 196, 380);
            _optArcsSegs = OptionRow(p, "ARCS AS SEGMENTS", 236, _cfg.ArcsToSegs, "trajectory planner converts arcs to line segments");
            _optRapidsFeeds = OptionRow(p, "RAPIDS AS FEEDS", 270, _cfg.RapidsAsFeeds, "run G0 rapids at feed rate (feed override applies)");
            _optToolLen = OptionRow(p, "TOOL LENGTH IMMEDIATELY", 304, _cfg.ToolLengthImmediately, "apply tool length offset as soon as a tool is selected");
            _optM6Table = OptionRow(p, "M6 APPLIES TOOL TABLE", 338, _cfg.ToolTableDoM6, "tool changes (M6) apply the tool-table offsets");
            _optConfirmExit = OptionRow(p, "CONFIRM ON EXIT", 372, _cfg.ConfirmExit, "ask before closing TorveFen");
            _optZeroFixture = OptionRow(p, "ZERO USES FIXTURE OFFSETS", 406, _cfg.ZeroUsingFixtures,
                "SET/ZERO writes the active fixture (G54…) not G92 — the homed-machine default",
                "ON: SET/ZERO writes the active fixture (G54…) instead of the G92 layer — the right default when homing is configured, because homed fixture origins persist across power-ons. OFF (G92 mode) suits un-homed machines, one-clamp jobs and shift-everything workflows.");
            _optWarnLimits = OptionRow(p, "WARN IF LIMITS NOT ARMED", 440, _cfg.WarnIfLimitsUnset,
                "OFF: no travel-check warning at program start",
                "With soft limits not armed (machine not homed, or no limits set) a program start normally warns that the travel check cannot protect the run. OFF silences that warning — for machines without homing/limit switches. The separate not-homed warning lives in HOMING → REQUIRE HOMING.");

            Section(p, "JOG SPEED", 0, 478, 240);
            _jogModePct = MakeButton(p, "PERCENTAGE", 250, 486, 128, 34, 11, "8A919E", "121418", "141414", "FFB224", "121418", 0);
            _jogModeAbs = MakeButton(p, "ABSOLUTE", 384, 486, 106, 34, 11, "8A919E", "121418", "141414", "FFB224", "121418", 0);
            string[] units = { "mm/s", "mm/min", "in/s" };
            for (int i = 0; i < 3; i++)
            {
                _jogUnitBtn[i] = MakeButton(p, units[i], 508 + i * 70, 486, 66, 34, 10, "8A919E", "121418", "141414", "FFB224", "121418", 0);
                int u = i;
                _jogUnitBtn[i].Click += delegate { SetJogUnits(units[u]); };
            }
            _jogDefSlider = new FlatSlider { Accent = Theme.Amber, Ux = (float)_s, BackColor = Theme.Page };
            _jogDefSlider.Bounds = new Rectangle(S(740), S(486), S(200), S(34));
            // A slider move refreshes the text box and unit label without re-latching the buttons,
            // then marks the page.
            _jogDefSlider.ValueChanged += delegate { SyncJogSpeedRow(false); MarkOptionsDirty(); };
            p.Controls.Add(_jogDefSlider);
            _jogDefBox = NumBox(p, 948, 487, "", 64, delegate
            {
                // Typed text that parses moves the slider; text that does not parse is left alone
                // until it does. The guard skips this handler while SyncJogSpeedRow rewrites the
                // box itself.
                if (_syncingJogRow) return;
                double v;
                if (!Units.TryNum(_jogDefBox.Text, out v)) return;
                _syncingJogRow = true; _jogDefSlider.Value = v; _syncingJogRow = false;
                MarkOptionsDirty();
            });
            _jogDefLabel = MakeLabel(p, "", 1020, 490, 80, 26, 13, "FFB224");
            _jogModePct.Click += delegate { SetJogMode("PERCENTAGE"); };
            _jogModeAbs.Click += delegate { SetJogMode("ABSOLUTE"); };

            // Mode and units come from the settings and are then made to fit the display unit:
            // inch display offers only in/s, mm display only mm/s and mm/min. In ABSOLUTE mode
            // SetJogUnits converts the slider value to the new unit; otherwise only the unit
            // string changes.
            _jogMode = _cfg.JogSpeedMode; _jogUnits = _cfg.JogSpeedUnits;
            ConfigureJogDefaultSlider();
            if (_cfg.DisplayInch)
            {
                if (_jogMode == "ABSOLUTE" && _jogUnits != "in/s") SetJogUnits("in/s");
                else _jogUnits = "in/s";
                _jogUnitBtn[0].Visible = false; _jogUnitBtn[1].Visible = false; _jogUnitBtn[2].Visible = true;
            }
            else
            {
                if (_jogUnits == "in/s")
                {
                    if (_jogMode == "ABSOLUTE") SetJogUnits("mm/s"); else _jogUnits = "mm/s";
                }
                _jogUnitBtn[0].Visible = true; _jogUnitBtn[1].Visible = true; _jogUnitBtn[2].Visible = false;
            }
            SyncJogSpeedRow(true);
        }

        /// <summary>
        /// Inches per second represented by one unit: mm/s = 1/25.4 ≈ 0.03937, mm/min = 1/1524 ≈
        /// 0.000656, in/s = 1. Any other string is treated as mm/s.
        /// </summary>
        private double JogUnitInPerSec(string u) { return u == "mm/min" ? 1.0 / Units.MmPerInch / 60.0 : (u == "in/s" ? 1.0 : 1.0 / Units.MmPerInch); }
        /// <summary>
        /// Slider step per unit: 10 for mm/min, 0.05 for in/s and 1 otherwise.
        /// </summary>
        private double JogUnitSnap(string u) { return u == "mm/min" ? 10.0 : (u == "in/s" ? 0.05 : 1.0); }
        private double MaxJogAbs(string u)
        {
            // Takes the largest stored jog speed (in/s) over at least the first three and at most
            // six axes, floored at 0.1 in/s, and expresses it in unit u. Example: jog speeds of 2,
            // 2 and 1 in/s in mm/s give 2 ÷ (1/25.4) = 50.8.
            double m = 0.1;
            for (int a = 0; a < Math.Max(3, Math.Min(6, _cfg.ActiveAxes)); a++) if (_cfg.JogSpeed[a] > m) m = _cfg.JogSpeed[a];
            return m / JogUnitInPerSec(u);
        }
        private void SetJogMode(string mode)
        {
            // Switching mode rebuilds the slider range and value from the saved settings instead
            // of converting the current slider value.
            if (_jogMode == mode) return;
            _jogMode = mode; ConfigureJogDefaultSlider(); MarkOptionsDirty();
        }
        private void SetJogUnits(string u)
        {
            // Acts only in ABSOLUTE mode and only for a different unit. The current value goes
            // through in/s, is snapped to the new step and is capped at the new maximum. Example:
            // 50 mm/s → 1.9685 in/s → 3000 mm/min, already a multiple of 10.
            if (_jogMode != "ABSOLUTE" || _jogUnits == u) return;
            double ips = _jogDefSlider.Value * JogUnitInPerSec(_jogUnits);
            _jogUnits = u;
            double hi = MaxJogAbs(u), snap = JogUnitSnap(u);
            _jogDefSlider.SetFlatLinear(Math.Max(0.01, hi / 100.0), hi, snap);
            _jogDefSlider.Value = Math.Min(hi, Math.Round(ips / JogUnitInPerSec(u) / snap) * snap);
            SyncJogSpeedRow(true);
            MarkOptionsDirty();
        }
        private void ConfigureJogDefaultSlider()
        {
            // In ABSOLUTE the slider is given hi/100 (at least 0.01), hi and the unit's step. The
            // saved default is reused only if it was saved in ABSOLUTE mode; otherwise
            // JogSlowPercent of hi is used. Example: 20% of 50.8 mm/s = 10.16, snapped to 10.
            if (_jogMode == "ABSOLUTE")
            {
                double hi = MaxJogAbs(_jogUnits), snap = JogUnitSnap(_jogUnits);
                _jogDefSlider.SetFlatLinear(Math.Max(0.01, hi / 100.0), hi, snap);
                double v = _cfg.DefaultJogSpeed > 0 && _cfg.JogSpeedMode == "ABSOLUTE" ? _cfg.DefaultJogSpeed : _cfg.JogSlowPercent / 100.0 * hi;
                _jogDefSlider.Value = Math.Min(hi, Math.Round(v / snap) * snap);
            }
            else
            {
                // PERCENTAGE runs 1–100 in whole steps, reusing a saved percentage capped at 100,
                // or else JogSlowPercent.
                _jogDefSlider.SetFlatLinear(1, 100, 1);
                _jogDefSlider.Value = (_cfg.DefaultJogSpeed > 0 && _cfg.JogSpeedMode == "PERCENTAGE") ? Math.Min(100, _cfg.DefaultJogSpeed) : _cfg.JogSlowPercent;
            }
            SyncJogSpeedRow(true);
        }
        private void SyncJogSpeedRow(bool full)
        {
            bool abs = _jogMode == "ABSOLUTE";
            // When full is set, the mode latches and unit latches are refreshed too, and the unit
            // buttons are enabled only in ABSOLUTE.
            if (full)
            {
                _jogModePct.Latched = !abs; _jogModeAbs.Latched = abs;
                for (int i = 0; i < 3; i++)
                {
                    string[] us = { "mm/s", "mm/min", "in/s" };
                    _jogUnitBtn[i].Latched = abs && _jogUnits == us[i];
                    _jogUnitBtn[i].Enabled = abs;
                }
            }
            string txt;
            // Percent rounds half up (19.6 shows 20); in/s shows two decimals, mm units whole
            // numbers.
            if (!abs) txt = ((int)(_jogDefSlider.Value + 0.5)).ToString(CultureInfo.InvariantCulture);
            else { double v = _jogDefSlider.Value; txt = v.ToString(_jogUnits == "in/s" ? "0.00" : "0", CultureInfo.InvariantCulture); }
            // The box is not rewritten while it has focus, so a value being typed is not replaced
            // mid-entry.
            if (_jogDefBox.Text != txt && !_jogDefBox.Focused) { _syncingJogRow = true; _jogDefBox.Text = txt; _syncingJogRow = false; }
            _jogDefLabel.Text = abs ? _jogUnits : "%";
        }

        private HelmButton OptionRow(Panel page, string label, double y, bool state, string hint, string tip = null)
        {
            // Label, toggle and hint share one row, and the optional long tip goes on all three.
            // Only the toggle is returned, since ValidateOptions reads its Latched state.
            HelmButton l = MakeLabel(page, label, 0, y + 4, 240, 28, 14, "C8CCD2");
            HelmButton tg = Toggle(page, 250, y, state, MarkOptionsDirty);
            HelmButton h = MakeLabel(page, hint, 370, y + 4, 660, 26, 12, "8A8F98");
            if (tip != null) { HelmTip.Set(l, tip, TipPx); HelmTip.Set(tg, tip, TipPx); HelmTip.Set(h, tip, TipPx); }
            return tg;
        }

        private bool ValidateOptions()
        {
            double[] steps = new double[4];
            for (int i = 0; i < 4; i++)
            {
                // Every step must parse and be positive, or nothing from this page is stored.
                if (!Units.TryNum(_stepBox[i].Text, out steps[i]) || steps[i] <= 0)
                { HelmDialog.Alert(this, "TORVEFEN — SETUP", "Invalid step size", "Step sizes must be positive numbers (mm). Nothing was saved.", HelmDialog.Tone.Warn); return false; }
            }
            // Steps are written to the array of the unit they were typed in, before any unit
            // switch below.
            if (_cfg.DisplayInch) _cfg.StepSizesInch = steps; else _cfg.StepSizesMm = steps;
            bool wantInch = _unitInch.Latched;
            // A refused or cancelled switch puts the MM/INCH latches back to the current unit and
            // keeps that unit.
            if (wantInch != _cfg.DisplayInch && !ConfirmUnitSwitch(wantInch))
            { _unitMm.Latched = !_cfg.DisplayInch; _unitInch.Latched = _cfg.DisplayInch; wantInch = _cfg.DisplayInch; }
            _cfg.DisplayInch = wantInch;
            _cfg.ArcsToSegs = _optArcsSegs.Latched;
            _cfg.RapidsAsFeeds = _optRapidsFeeds.Latched;
            _cfg.ToolLengthImmediately = _optToolLen.Latched;
            _cfg.ToolTableDoM6 = _optM6Table.Latched;
            _cfg.ConfirmExit = _optConfirmExit.Latched;
            _cfg.ZeroUsingFixtures = _optZeroFixture.Latched;
            _cfg.WarnIfLimitsUnset = _optWarnLimits.Latched;
            _cfg.JogSpeedMode = _jogMode; _cfg.JogSpeedUnits = _jogUnits;
            _cfg.DefaultJogSpeed = _jogDefSlider.Value;
            // In PERCENTAGE mode the slider value also becomes JogSlowPercent; DefaultJogSpeed
            // holds the value in whatever mode and unit are saved alongside it.
            if (_jogMode == "PERCENTAGE") _cfg.JogSlowPercent = _jogDefSlider.Value;
            return true;
        }

        /// <summary>
        /// Set by a confirmed unit switch and read by Commit after a successful save, to rebuild
        /// the pages that carry unit labels.
        /// </summary>
        private bool _unitChangedPending;
        private HelmButton _unitMm, _unitInch;

        /// <summary>
        /// A unit switch is a whole-app display change: confirm loudly, and only on APPLY.
        /// Refused mid-run (loaded G-code and live DRO would re-render in a new unit under a job).
        /// </summary>
        private bool ConfirmUnitSwitch(bool wantInch)
        {
            // A running job or MDI move blocks the switch outright. Unapplied HOMING or PROBE ·
            // LIMITS edits also block it, so those boxes are never parsed in the same APPLY that
            // changes the unit.
            if (_m.ActiveRun == RunKind.Job || _m.ActiveRun == RunKind.Mdi)
            {
                HelmDialog.Alert(this, "TORVEFEN — DISPLAY UNITS", "Not while running",
                    "Display units can't be changed while a program or MDI move is running. Stop the job first — nothing else on this page was saved.",
                    HelmDialog.Tone.Warn);
                return false;
            }
            if (_homingDirty || _probeDirty)
            {
                HelmDialog.Alert(this, "TORVEFEN — DISPLAY UNITS", "Apply other edits first",
                    "You have unsaved HOMING or PROBE·LIMITS changes. APPLY those first, then change the display unit on its own — this keeps machine-limit values exact.",
                    HelmDialog.Tone.Warn);
                return false;
            }
            bool ok = HelmDialog.Confirm(this, "TORVEFEN — DISPLAY UNITS",
                wantInch ? "Switch all displays to inches?" : "Switch all displays to millimetres?",
                "Every screen, readout and input across TorveFen will show and accept " +
                (wantInch ? "INCHES" : "MILLIMETRES") + " from now on. This changes DISPLAY and INPUT only — machine motion, stored work offsets and loaded G-code are unaffected.",
                "OK", HelmDialog.Tone.Warn);
            // Only the flag is set here; the unit-change notice and page rebuild wait until Commit
            // has saved everything.
            if (ok) _unitChangedPending = true;
            return ok;
        }

        // ---------------- M-CODES page -------------------------------------------

        private void BuildMcodePage()
        {
            // Column order is fixed and used by index: 0 code (read-only), 1 label, 2 action, 3–7
            // the parameters P0–P4, 8 hotkey, 9 C program file.
            Panel p = NewPage(3);
            _mgrid = new DataGridView
            {
                Bounds = new Rectangle(0, 0, S(1052), S(470)),
                BackgroundColor = Theme.FromHex("0A0B0C"), BorderStyle = BorderStyle.FixedSingle,
                GridColor = Theme.FromHex("23262B"), EnableHeadersVisualStyles = false,
                RowHeadersVisible = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false, SelectionMode = DataGridViewSelectionMode.CellSelect,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = S(34), RowTemplate = { Height = S(26) },
                Font = Theme.OswaldPx((float)(12 * _s), 500, false)
            };
            StyleGrid(_mgrid);
            _mgrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "CODE", Width = S(62), ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable });
            _mgrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "LABEL", Width = S(104), SortMode = DataGridViewColumnSortMode.NotSortable });
            DataGridViewComboBoxColumn ac = new DataGridViewComboBoxColumn
            {
                HeaderText = "ACTION", Width = S(160), FlatStyle = FlatStyle.Flat,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            // The action combo offers McodeAction.TypeNames. DataError is swallowed below so a
            // stored value outside this list does not bring up the grid's default error dialog.
            ac.Items.AddRange(McodeAction.TypeNames);
            _mgrid.Columns.Add(ac);
            _mgrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "THREAD / BIT", Width = S(92), SortMode = DataGridViewColumnSortMode.NotSortable });
            _mgrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "VAR", Width = S(70), SortMode = DataGridViewColumnSortMode.NotSortable });
            _mgrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "P2", Width = S(56), SortMode = DataGridViewColumnSortMode.NotSortable });
            _mgrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "P3", Width = S(56), SortMode = DataGridViewColumnSortMode.NotSortable });
            _mgrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "P4", Width = S(56), SortMode = DataGridViewColumnSortMode.NotSortable });
            _mgrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "KEY", Width = S(56), SortMode = DataGridViewColumnSortMode.NotSortable });
            _mgrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "C PROGRAM FILE  (relative to \"C Programs\")", Width = S(330), SortMode = DataGridViewColumnSortMode.NotSortable });
            p.Controls.Add(_mgrid);
            _mgrid.CellValueChanged += delegate { MarkMcodesDirty(); };
            _mgrid.CurrentCellDirtyStateChanged += delegate { if (_mgrid.IsCurrentCellDirty) _mgrid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            _mgrid.DataError += new DataGridViewDataErrorEventHandler(delegate { });
            MakeLabel(p, "BTN rows are user buttons: give one a LABEL and it appears on the machine row next to CYCLE START (START shrinks to fit; up to 4 buttons).\nKEY = hotkey virtual-key code (120 = F9). Program actions run a KFLOP C program on THREAD passing the value in persist VAR — change with care.",
                0, 482, 1052, 44, 12, "8A8F98");
            LoadMcodes();
        }

        private void LoadMcodes()
        {
            _mgrid.Rows.Clear();
            foreach (McodeAction a in _cfg.Mcodes)
            {
                // Button entries show BTN plus Index − 10 in the CODE column (Index 11 shows BTN1)
                // and keep their editable name in LABEL. Other entries show their name as the
                // code, with LABEL and KEY left blank and read-only. A hotkey of 0 or less shows
                // as blank.
                string label = a.IsButton ? "BTN" + (a.Index - 10).ToString() : a.Name;
                string name = a.IsButton ? a.Name : "";
                string key = (a.IsButton && a.Hotkey > 0) ? a.Hotkey.ToString(CultureInfo.InvariantCulture) : "";
                int r = _mgrid.Rows.Add(label, name, McodeAction.TypeName(a.ActionType),
                    NumS(a.P0), NumS(a.P1), NumS(a.P2), NumS(a.P3), NumS(a.P4),
                    key, a.File);
                // Tag links the row to the McodeAction object in the settings list, which
                // ValidateMcodes updates in place.
                _mgrid.Rows[r].Tag = a;
                if (!a.IsButton)
                {
                    _mgrid.Rows[r].Cells[1].ReadOnly = true;
                    _mgrid.Rows[r].Cells[8].ReadOnly = true;
                }
            }
        }

        /// <summary>
        /// Up to four decimals, invariant culture, so 1.5 shows as 1.5 and 2 as 2.
        /// </summary>
        private static string NumS(double v) { return v.ToString("0.####", CultureInfo.InvariantCulture); }

        private bool ValidateMcodes()
        {
            // Rows without a Tag are skipped. Blank parameter cells count as 0; any other
            // non-number stops the save, and the message names the row's code. For button rows a
            // blank or non-integer KEY becomes -1.
            foreach (DataGridViewRow row in _mgrid.Rows)
            {
                McodeAction a = row.Tag as McodeAction;
                if (a == null) continue;
                double p0, p1, p2, p3, p4;
                if (!(NumOK(row, 3, out p0) && NumOK(row, 4, out p1) && NumOK(row, 5, out p2) &&
                      NumOK(row, 6, out p3) && NumOK(row, 7, out p4)))
                {
                    HelmDialog.Alert(this, "TORVEFEN — SETUP", "Invalid M-code value", "The " + Convert.ToString(row.Cells[0].Value) + " row has a value that is not a number. Nothing was saved.", HelmDialog.Tone.Warn);
                    return false;
                }
                // The action name is mapped back to its type through McodeAction.TypeFromName.
                a.ActionType = McodeAction.TypeFromName(Convert.ToString(row.Cells[2].Value));
                a.P0 = p0; a.P1 = p1; a.P2 = p2; a.P3 = p3; a.P4 = p4;
                a.File = (Convert.ToString(row.Cells[9].Value) ?? "").Trim();
                if (a.IsButton)
                {
                    a.Name = (Convert.ToString(row.Cells[1].Value) ?? "").Trim();
                    int k;
                    string ks = (Convert.ToString(row.Cells[8].Value) ?? "").Trim();
                    a.Hotkey = ks.Length > 0 && int.TryParse(ks, out k) ? k : -1;
                }
            }
            return true;
        }

        private static bool NumOK(DataGridViewRow r, int col, out double v)
        {
            string s = (Convert.ToString(r.Cells[col].Value) ?? "").Trim();
            // An empty cell is accepted as zero rather than treated as an error.
            if (s.Length == 0) { v = 0; return true; }
            return Units.TryNum(s, out v);
        }

        // ---------------- WIRING page --------------------------------------------

        private readonly TextBox[] _chan = new TextBox[6];
        /// <summary>
        /// _servo holds a comma-separated channel list; the bit boxes hold output bit numbers, and
        /// _tcThread holds the tool-change thread.
        /// </summary>
        private TextBox _servo, _bitSpOn, _bitSpDir, _bitVac, _bitDust, _bitAck, _tcThread, _installDir, _gcodeDir;
        private HelmButton _quietOn, _sleepOn;
        private TextBox _quietMin, _quietBit, _quietDrift, _sleepMin, _quietInhibit;
        private HelmButton _estopAmps;         // drop the amps on E-STOP
        private TextBox _estopBit, _estopLevel; // the chain input, KFLOP Bit() numbering / the pressed level

        private void BuildWiringPage()
        {
            Panel p = NewPage(4);
            Section(p, "AXIS → KFLOP CHANNEL   (0–7, -1 = axis not installed)", 0, 0, 540);
            for (int a = 0; a < 6; a++)
            {
                MakeLabel(p, HelmSettings.AxisNames[a] + " CHANNEL", 0, 40 + a * 42 + 4, 200, 28, 14, "C8CCD2");
                // Shows the stored channel per axis, where -1 marks an axis as not installed;
                // ValidateWiring rejects -1 for X, Y and Z.
                _chan[a] = NumBox(p, 200, 40 + a * 42, _cfg.AxisChannel[a].ToString(CultureInfo.InvariantCulture), 120, MarkWiringDirty);
            }
            MakeLabel(p, "STOP / E-STOP CHANNELS", 0, 296, 200, 28, 14, "C8CCD2");
            // The stop-channel array is shown comma-joined, for example 0,1,2,3, and left-aligned
            // because it is a list.
            _servo = NumBox(p, 200, 292, string.Join(",", Array.ConvertAll(_cfg.ServoChannels, x => x.ToString(CultureInfo.InvariantCulture))), 160, MarkWiringDirty);
            _servo.TextAlign = HorizontalAlignment.Left;

            Section(p, "IO / SPINDLE BITS", 560, 0, 380);
            _bitSpOn = WireBit(p, "SPINDLE ON  bit", 40, _cfg.BitSpindleOn);
            _bitSpDir = WireBit(p, "SPINDLE DIR  bit", 84, _cfg.BitSpindleDir);
            _bitVac = WireBit(p, "VACUUM  bit", 128, _cfg.BitVacuum);
            _bitDust = WireBit(p, "DUST EXTRACT  bit", 172, _cfg.BitDust);
            _bitAck = WireBit(p, "TOOL-CHANGE ACK  bit", 216, _cfg.BitToolChangeAck);
            _tcThread = WireBit(p, "TOOL-CHANGE  thread", 260, _cfg.ToolChangeThread);

            Section(p, "PATHS", 560, 322, 380);
            MakeLabel(p, "KMOTION INSTALL", 560, 366, 200, 28, 14, "C8CCD2");
            _installDir = NumBox(p, 560, 396, _cfg.KMotionInstallDir, 380, MarkWiringDirty);
            _installDir.TextAlign = HorizontalAlignment.Left;
            HelmButton br1 = MakeButton(p, "…", 948, 396, 40, 32, 15, "C8CCD2", "1D2025", "E9EAEC", "2C3138", "2E3238", 1);
            // A cancelled picker returns null and leaves the box alone; a chosen folder changes
            // the text and so marks the page dirty.
            br1.Click += delegate { string d = PickFolder(_installDir.Text); if (d != null) _installDir.Text = d; };
            MakeLabel(p, "G-CODE FOLDER", 560, 440, 200, 28, 14, "C8CCD2");
            _gcodeDir = NumBox(p, 560, 470, _cfg.GCodeDir, 380, MarkWiringDirty);
            _gcodeDir.TextAlign = HorizontalAlignment.Left;
            HelmButton br2 = MakeButton(p, "…", 948, 470, 40, 32, 15, "C8CCD2", "1D2025", "E9EAEC", "2C3138", "2E3238", 1);
            br2.Click += delegate { string d = PickFolder(_gcodeDir.Text); if (d != null) _gcodeDir.Text = d; };

            HelmButton imp = MakeButton(p, "IMPORT FROM KMOTIONCNC…", 560, 522, 428, 40, 14, "FFB224", "1D2025", "FFD37A", "2C3138", "6A5210", 1);
            imp.Click += delegate { RunKMotionImport(); };

            Section(p, "EMERGENCY STOP", 560, 578, 480);
            MakeLabel(p, "DROP AMPS", 800, 582, 108, 28, 13, "C8CCD2");
            _estopAmps = Toggle(p, 914, 574, _cfg.EStopDropsAmps, MarkWiringDirty);
            MakeLabel(p, "E-STOP INPUT  bit", 560, 622, 174, 28, 13, "C8CCD2");
            // the E-stop chain's input bit; -1 = not wired
            _estopBit = NumBox(p, 734, 618, _cfg.EStopBit.ToString(CultureInfo.InvariantCulture), 64, MarkWiringDirty);
            MakeLabel(p, "PRESSED =", 806, 622, 88, 28, 13, "C8CCD2");
            // PRESSED shows 0 for an active-low input and 1 otherwise; ValidateWiring maps it back
            // the same way.
            _estopLevel = NumBox(p, 898, 618, _cfg.EStopActiveLow ? "0" : "1", 64, MarkWiringDirty);

            MakeLabel(p, "A channel is a motor output (0–7), an axis is a G-code letter. List every channel\nSTOP / E-STOP must act on — on this machine 0,1,2,3 includes the Y-gantry slave ch1.\nIO bits are Kanalog outputs (144–167). Channel-map and path changes need a restart.\nE-STOP INPUT is an INPUT (Kanalog 128–143, or KFLOP 0–63): land one auxiliary contact\nof the physical E-stop chain on it and the software can finally see the button.", 0, 340, 540, 108, 12, "8A8F98");

            // QUIET IDLE — two-tier: rest (motors off, amps on), then sleep
            // (also opens the amp power relay). REST in seconds, SLEEP in
            // minutes; the drift tolerance in mm.
            Section(p, "QUIET IDLE — REST, THEN SLEEP", 0, 436, 540);
            MakeLabel(p, "REST", 0, 480, 66, 28, 14, "C8CCD2");
            _quietOn = Toggle(p, 70, 476, _cfg.QuietIdleEnabled, MarkWiringDirty);
            MakeLabel(p, "AFTER  s", 158, 480, 96, 28, 14, "C8CCD2");
            // REST is stored in minutes but edited in whole seconds: 1.5 minutes shows as 90.
            _quietMin = NumBox(p, 258, 476, Math.Round(_cfg.QuietIdleMinutes * 60).ToString("0", CultureInfo.InvariantCulture), 72, MarkWiringDirty);
            MakeLabel(p, "INHIBIT BIT", 348, 480, 116, 28, 14, "C8CCD2");
            _quietInhibit = NumBox(p, 468, 476, _cfg.QuietRestInhibitBit.ToString(CultureInfo.InvariantCulture), 72, MarkWiringDirty);
            MakeLabel(p, "SLEEP", 0, 524, 66, 28, 14, "C8CCD2");
            _sleepOn = Toggle(p, 70, 520, _cfg.QuietSleepEnabled, MarkWiringDirty);
            MakeLabel(p, "AFTER  min", 158, 524, 96, 28, 14, "C8CCD2");
            _sleepMin = NumBox(p, 258, 520, _cfg.QuietSleepMinutes.ToString("0.#", CultureInfo.InvariantCulture), 72, MarkWiringDirty);
            MakeLabel(p, "AMP BIT", 348, 524, 116, 28, 14, "C8CCD2");
            _quietBit = NumBox(p, 468, 520, _cfg.QuietIdleAmpBit.ToString(CultureInfo.InvariantCulture), 72, MarkWiringDirty);
            MakeLabel(p, "DRIFT WAKE  mm", 0, 568, 160, 28, 14, "C8CCD2");
            _quietDrift = NumBox(p, 168, 564, _cfg.QuietIdleDriftMm.ToString("0.###", CultureInfo.InvariantCulture), 72, MarkWiringDirty);
            MakeLabel(p, "REST: motors off, amp power on — most hum gone, instant wake. SLEEP: also opens\nthe AMP BIT power relay (K7 = 152) — dead quiet; the wake waits for the sensor/\nbrake chain and can run INIT itself. INHIBIT BIT: optional output to the amps'\ninhibit inputs = fully quiet REST; add SetBit(bit) beside SetBit(152) in INIT (-1 =\nnot wired). Idle HUM? Usually fixable at the DRIVE — see the Shepherd guide, stage 5.",
                0, 604, 540, 78, 11, "8A8F98");
        }

        private TextBox WireBit(Panel page, string label, double y, int val)
        {
            // A bit or thread row in the right-hand column; only the box is returned, for
            // ValidateWiring.
            MakeLabel(page, label, 560, y + 4, 220, 28, 14, "C8CCD2");
            return NumBox(page, 790, y, val.ToString(CultureInfo.InvariantCulture), 100, MarkWiringDirty);
        }

        private string PickFolder(string start)
        {
            using (FolderBrowserDialog fd = new FolderBrowserDialog())
            {
                // The start path is used only if the folder exists, and a failure while checking
                // it is ignored. Returns null on cancel.
                try { if (Directory.Exists(start)) fd.SelectedPath = start; } catch { }
                return fd.ShowDialog(this) == DialogResult.OK ? fd.SelectedPath : null;
            }
        }

        private void RunKMotionImport()
        {
            // The source folder is the install box when it holds a config, otherwise the first
            // install the import helper finds. A notice names the chosen folder when several are
            // found.
            string dir = _installDir.Text.Trim();
            // If the SETUP path has no config, fall back to an install found on
            // this PC, so the dialog states clearly which folder it imports from.
            if (dir.Length == 0 || KMotionImport.FindConfig(dir) == null)
            {
                List<string> found = KMotionImport.FindInstalls();
                if (found.Count == 0)
                {
                    HelmDialog.Alert(this, "TORVEFEN — IMPORT", "No KMotionCNC setup found",
                        "No KMotion install with a KMotion\\Data\\GCodeConfigCNC.txt was found on this PC.\n" +
                        "Set the KMOTION INSTALL path above to the install you use and try again.", HelmDialog.Tone.Warn);
                    return;
                }
                dir = found[0];
                if (found.Count > 1)
                    HelmDialog.Alert(this, "TORVEFEN — IMPORT", found.Count.ToString() + " KMotion installs found",
                        "Importing from:  " + dir + "\n\nTo use another, set the KMOTION INSTALL path above to it first and press IMPORT again.", HelmDialog.Tone.Warn);
            }
            KMotionImport.Result r = KMotionImport.Parse(dir);
            // A null result means the chosen folder has no readable config, and nothing is
            // changed.
            if (r == null)
            {
                HelmDialog.Alert(this, "TORVEFEN — IMPORT", "Could not read the setup", dir + " has no readable GCodeConfigCNC.txt.", HelmDialog.Tone.Warn);
                return;
            }
            if (!HelmDialog.Confirm(this, "TORVEFEN — IMPORT", "Import the KMotionCNC machine setup?",
                "From:  " + r.ConfigPath + "\n\n" +
                "This imports axis counts / velocities / accelerations, trajectory-planner parameters, the full M-code & button action table, the axis→channel map and gantry slaves (from the INIT program), the tool table and the work offsets (emc.var). Matching TorveFen settings are OVERWRITTEN; replaced data files are backed up under Data\\import-backup-…  Soft limits you have already set are never touched.",
                "IMPORT", HelmDialog.Tone.Warn)) return;
            string report;
            // An exception from Apply stops before the overrides are saved and is shown as a
            // danger alert.
            try { report = KMotionImport.Apply(r, _cfg, _cfg.DataDir); }
            catch (Exception ex) { HelmDialog.Alert(this, "TORVEFEN — IMPORT", "Import failed", ex.Message, HelmDialog.Tone.Danger); return; }
            // The import writes directly into the settings and data folder, outside the dirty
            // flags and Commit, so the overrides are saved and pushed here. Errors from the two
            // controller calls are swallowed, and the closing message asks for a restart.
            _cfg.SaveOverrides();
            try { _m.ReapplyWiring(); _m.ApplyLiveConfig(); } catch { }
            StartupLog.Write("import: KMotionCNC setup imported from " + dir);
            HelmDialog.Alert(this, "TORVEFEN — IMPORT", "KMotionCNC setup imported", report +
                "\n\nRESTART TorveFen now — axis-map and offset changes load at startup.", HelmDialog.Tone.Confirm);
        }

        private bool ValidateWiring()
        {
            int[] ch = new int[6];
            // X, Y and Z channels must be 0 or more; A, B and C may also be -1. Example:
            // 0,1,2,-1,-1,-1 passes, while -1 for Y fails.
            for (int a = 0; a < 6; a++)
                if (!int.TryParse(_chan[a].Text.Trim(), out ch[a]) || (a < 3 ? ch[a] < 0 : ch[a] < -1))
                { WErr(); return false; }
            // Empty entries are dropped, so "0,,1" gives 0 and 1, but a list with no entries
            // fails. Entries must be non-negative integers.
            string[] parts = _servo.Text.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            List<int> servo = new List<int>();
            foreach (string part in parts)
            {
                int v;
                if (!int.TryParse(part.Trim(), out v) || v < 0) { WErr(); return false; }
                servo.Add(v);
            }
            if (servo.Count == 0) { WErr(); return false; }
            int so, sd, vac, dust, ack, thr;
            // The five IO bits must be 0–1055 (see Bit), and the tool-change thread 0 or more.
            if (!(Bit(_bitSpOn, out so) && Bit(_bitSpDir, out sd) && Bit(_bitVac, out vac) && Bit(_bitDust, out dust) && Bit(_bitAck, out ack) &&
                  int.TryParse(_tcThread.Text.Trim(), out thr) && thr >= 0))
            { WErr(); return false; }
            int eBit = -1, eLevel;
            // The E-STOP bit is either -1 or a value EStopWatch.Configured accepts; PRESSED must
            // be 0 or 1, and 0 stores an active-low input.
            if (!int.TryParse(_estopBit.Text.Trim(), out eBit) || !int.TryParse(_estopLevel.Text.Trim(), out eLevel) ||
                eLevel < 0 || eLevel > 1 || (eBit != -1 && !EStopWatch.Configured(eBit)))
            {
                HelmDialog.Alert(this, "TORVEFEN — SETUP", "Invalid E-STOP input",
                    "E-STOP INPUT bit is -1 (not wired), a Kanalog INPUT 128–143, or a KFLOP bit 0–63. It is an input, not an output — 144–167 are outputs and cannot read a switch. PRESSED = is 0 or 1: the level the input reads while the button is IN (0 for the usual wiring, where the contact closes only while the chain is live). Nothing was saved.",
                    HelmDialog.Tone.Warn);
                return false;
            }

            _cfg.AxisChannel = ch;
            _cfg.ServoChannels = servo.ToArray();
            _cfg.EStopBit = eBit;
            _cfg.EStopActiveLow = (eLevel == 0);
            _cfg.EStopDropsAmps = _estopAmps.Latched;
            _cfg.BitSpindleOn = so; _cfg.BitSpindleDir = sd; _cfg.BitVacuum = vac;
            _cfg.BitDust = dust; _cfg.BitToolChangeAck = ack; _cfg.ToolChangeThread = thr;
            // Blank path boxes keep the stored folders instead of clearing them.
            if (_installDir.Text.Trim().Length > 0) _cfg.KMotionInstallDir = _installDir.Text.Trim();
            if (_gcodeDir.Text.Trim().Length > 0) _cfg.GCodeDir = _gcodeDir.Text.Trim();
            // quiet idle — all visible, all bounded; no clamping.
            double qMin, qMinSec, driftMm;
            int qBit, qInhibit;
            // Ranges: REST 5–7200 s, SLEEP 0.5–720 min, AMP and INHIBIT bits -1–167, drift 0.01–5
            // mm. A blank box fails to parse and is refused.
            if (!Units.TryNum(_quietMin.Text, out qMinSec) || qMinSec < 5 || qMinSec > 7200
                || !Units.TryNum(_sleepMin.Text, out qMin) || qMin < 0.5 || qMin > 720
                || !int.TryParse(_quietBit.Text.Trim(), out qBit) || qBit < -1 || qBit > 167
                || !int.TryParse(_quietInhibit.Text.Trim(), out qInhibit) || qInhibit < -1 || qInhibit > 167
                || !Units.TryNum(_quietDrift.Text, out driftMm) || driftMm < 0.01 || driftMm > 5)
            {
                HelmDialog.Alert(this, "TORVEFEN — SETUP", "Invalid QUIET IDLE value",
                    "REST AFTER is seconds (5–7200), SLEEP AFTER is minutes (0.5–720), AMP BIT and INHIBIT BIT are -1 or 0–167 (this machine's amp relay = 152), DRIFT WAKE is 0.01–5 mm. No box may be empty. Nothing was saved.",
                    HelmDialog.Tone.Warn);
                return false;
            }
            if (_sleepOn.Latched && qBit < 0)
            {
                HelmDialog.Alert(this, "TORVEFEN — SETUP", "SLEEP needs the amp relay bit",
                    "SLEEP is the tier that opens the amp POWER relay — without an AMP BIT there is nothing for it to do. Set AMP BIT (this machine: 152), or use REST alone. Nothing was saved.", HelmDialog.Tone.Warn);
                return false;
            }
            // Sleep opens the amp power relay, and cycling it every few seconds
            // wears the relay and the amplifier supplies: refuse anything below
            // 30 s rather than trusting the operator's arithmetic.
            if (_sleepOn.Latched && qMin * 60.0 < 30)
            {
                HelmDialog.Alert(this, "TORVEFEN — SETUP", "SLEEP AFTER too short",
                    "SLEEP opens a POWER relay (amps, brake, sensors), and cycling it every few seconds wears the relay and the amplifier supplies — it must be at least " + 30 + " s (0.5 min). Nothing was saved.", HelmDialog.Tone.Warn);
                return false;
            }
            // Both times are compared in seconds, and only when both tiers are on. REST 600 s with
            // SLEEP 5 min (300 s) is refused; REST 90 s with SLEEP 2 min passes.
            if (_sleepOn.Latched && _quietOn.Latched && qMin * 60.0 < qMinSec)
            {
                HelmDialog.Alert(this, "TORVEFEN — SETUP", "SLEEP must come after REST",
                    "The machine rests first, then sleeps: SLEEP AFTER (" + qMin.ToString("0.#") + " min) must not be shorter than REST AFTER (" + qMinSec.ToString("0") + " s). Nothing was saved.", HelmDialog.Tone.Warn);
                return false;
            }
            // Two unwired bits (-1) do not clash; one wired bit used for both does, for example
            // 152 and 152.
            if (qInhibit >= 0 && qInhibit == qBit)
            {
                HelmDialog.Alert(this, "TORVEFEN — SETUP", "INHIBIT BIT clashes with AMP BIT",
                    "The amp-inhibit signal must be its own output — the AMP BIT power relay already uses bit " + qBit.ToString() + ". Nothing was saved.", HelmDialog.Tone.Warn);
                return false;
            }
            _cfg.QuietIdleEnabled = _quietOn.Latched;
            // Seconds back to stored minutes: 90 s becomes 1.5.
            _cfg.QuietIdleMinutes = qMinSec / 60.0;
            _cfg.QuietIdleAmpBit = qBit;
            _cfg.QuietIdleDriftMm = driftMm;
            _cfg.QuietSleepEnabled = _sleepOn.Latched;
            _cfg.QuietSleepMinutes = qMin;
            _cfg.QuietRestInhibitBit = qInhibit;
            return true;
        }

        /// <summary>
        /// Output bit numbers from 0 to 1055; blank, negative or larger values fail.
        /// </summary>
        private static bool Bit(TextBox t, out int v) { return int.TryParse(t.Text.Trim(), out v) && v >= 0 && v <= 1055; }
        private void WErr() { HelmDialog.Alert(this, "TORVEFEN — SETUP", "Invalid wiring value", "One of the wiring values is invalid (X/Y/Z channels must be ≥ 0; A/B/C may be -1). Nothing was saved.", HelmDialog.Tone.Warn); }

        // ---------------- HOMING page ---------------------------------------------

        private HelmButton _homeActiveLow, _homeRequired, _confirmHoming, _zeroOnHome;
        /// <summary>
        /// The watchdog thread and heartbeat boxes start hidden behind ADVANCED…, but they are
        /// built with their saved values and validated either way.
        /// </summary>
        private TextBox _homeFast, _homeSlow, _homeBackoff, _homePark, _homeThread, _homedVar;
        private TextBox _wdThread, _wdVar;
        private HelmButton _wdOn, _wdAdvanced, _wdThreadLbl, _wdVarLbl;

        private void BuildHomingPage()
        {
            Panel p = NewPage(5);
            Section(p, "HOMING — PER AXIS   (enable an axis and describe its switch)", 0, 0, 1052);
            BuildHomeGrid(p);

            Section(p, "APPROACH", 0, 284, 380);
            MakeLabel(p, "SWITCH ACTIVE LOW", 0, 328, 200, 24, 13, "C8CCD2");
            _homeActiveLow = Toggle(p, 210, 324, _cfg.HomeSwitchActiveLow, MarkHomingDirty);
            // FAST and SLOW show the stored mm/s in the display unit (in/s for inch display), and
            // BACK-OFF and PARK show the stored mm as a display length. ValidateHoming converts
            // them back with ToMmU.
            _homeFast = NumSpeed(p, "FAST", 330, 320, 110, _cfg.HomeFastMmSec, false);
            _homeSlow = NumSpeed(p, "SLOW", 452, 320, 110, _cfg.HomeSlowMmSec, false);
            _homeBackoff = NumLen(p, "BACK-OFF", 574, 320, 110, _cfg.HomeBackoffMm);
            _homePark = NumLen(p, "PARK", 696, 320, 110, _cfg.HomeParkMm);
            HelmTip.Set(_homeFast, "Shared first-pass seek speed (mm/s) toward the switch. A long axis at a timid speed can time out — per-axis FAST in the grid overrides this.", TipPx);
            HelmTip.Set(_homeSlow, "Second-pass speed (mm/s): back off, then re-approach slowly for a repeatable trip point. This pass defines homing accuracy.", TipPx);
            HelmTip.Set(_homeBackoff, "How far (mm) to retreat off the tripped switch before the slow re-approach.", TipPx);
            HelmTip.Set(_homePark, "Where to sit after homing, measured off the switch (mm) — clear of the switch so a jog can't re-trip it.", TipPx);
            MakeLabel(p, "Built-in homing does a fast then slow two-stage approach, parks off the switch and sets machine zero.\n" +
                "The HOME button homes all enabled axes SIMULTANEOUSLY (any that fault or time out stop them all).\n" +
                "A gantry: enable the master axis and set its SLAVE CH (the slave follows and is zeroed with it).\n" +
                "MAX SEEK stops a seek that never finds its switch — blank derives it from the soft limits (+25%);\n" +
                "with neither set the seek is UNLIMITED. CUSTOM PROGRAM overrides the built-in for that axis\n" +
                "(your own KFLOP homing .c, rel to \"C Programs\").", 0, 378, 820, 132, 11, "8A8F98");
            MakeLabel(p, "Commissioning a new machine? The live home-switch read-out (polarity, stale-read test)\nis under DIAG on the nav rail — it commands no motion.", 0, 520, 820, 44, 11, "8A8F98");

            Section(p, "OPTIONS", 828, 280, 224);
            // The home thread and homed-variable boxes are plain integers, later checked against
            // 1–7 and -1–199.
            _homeThread = HomeNum(p, "HOME THREAD 1–7", 312, _cfg.HomeThread);
            _homedVar = HomeNum(p, "HOMED VAR (-1=auto)", 380, _cfg.HomedVar);
            HelmTip.Set(_homeThread, "Which KFLOP thread runs the homing program. Must not collide with the watchdog / probe / guard threads — validation checks, but so should you.", TipPx);
            HelmTip.Set(_homedVar, "Persist variable the homing program sets when done, so the app knows the machine is referenced across reconnects. -1 picks a safe one automatically.", TipPx);
            _homeRequired = OptToggle(p, "REQUIRE HOMING", 446, _cfg.HomeRequired,
                "ON: cutting programs refuse to start until the machine is homed — soft limits and stored work offsets only mean anything in a referenced frame.");
            _confirmHoming = OptToggle(p, "CONFIRM HOMING", 484, _cfg.ConfirmHoming,
                "ON: pressing HOME asks once before the machine moves on its own.");
            _zeroOnHome = OptToggle(p, "ZERO DRO ON HOME", 522, _cfg.ZeroWorkOffsetOnHome,
                "ON: homing also zeroes the work DRO at the home position. OFF keeps your stored work offsets — the usual choice once fixtures are taught.");

            Section(p, "JOG DEAD-MAN WATCHDOG", 828, 564, 224);
            _wdOn = OptToggle(p, "WATCHDOG", 602, _cfg.JogWatchdog,
                "A board-side dead-man for jogs: if the app stops feeding its heartbeat mid-jog (PC hang, crash), the KFLOP itself stops the motion within a fraction of a second.");
            _wdAdvanced = MakeButton(p, "ADVANCED…", 828, 640, 150, 30, 10, "8A919E", "121418", "141414", "FFB224", "121418", 0);
            _wdThreadLbl = MakeLabel(p, "WD THREAD 1–7", 828, 640, 220, 22, 12, "9AA0A8");
            _wdThread = NumBox(p, 828, 664, _cfg.JogWatchdogThread.ToString(CultureInfo.InvariantCulture), 150, MarkHomingDirty);
            _wdVarLbl = MakeLabel(p, "HEARTBEAT VAR 0–199", 828, 710, 220, 22, 12, "9AA0A8");
            _wdVar = NumBox(p, 828, 734, _cfg.JogWatchdogVar.ToString(CultureInfo.InvariantCulture), 150, MarkHomingDirty);
            _wdThreadLbl.Visible = _wdThread.Visible = _wdVarLbl.Visible = _wdVar.Visible = false;
            // ADVANCED… works one way only: the button hides and the two boxes stay visible until
            // the page is rebuilt.
            _wdAdvanced.Click += delegate
            {
                _wdAdvanced.Visible = false;
                _wdThreadLbl.Visible = _wdThread.Visible = _wdVarLbl.Visible = _wdVar.Visible = true;
            };
        }

        private HelmButton OptToggle(Panel page, string label, double y, bool state, string tip = null)
        {
            // Toggle rows for the narrow right column; each one marks the homing page dirty.
            HelmButton l = MakeLabel(page, label, 828, y + 6, 122, 24, 11, "AAB1BD");
            l.SpacingEm = 0.5f;
            HelmButton tg = Toggle(page, 952, y, state, MarkHomingDirty);
            if (tip != null)
            {
                HelmTip.Set(l, tip, TipPx);
                HelmTip.Set(tg, tip, TipPx);
            }
            return tg;
        }

        private void BuildHomeGrid(Panel page)
        {
            _hgrid = new DataGridView
            {
                Bounds = new Rectangle(0, S(34), S(1052), S(240)),
                ScrollBars = ScrollBars.None,   // all six rows visible — no scroll needed
                BackgroundColor = Theme.FromHex("0A0B0C"), BorderStyle = BorderStyle.FixedSingle,
                GridColor = Theme.FromHex("23262B"), EnableHeadersVisualStyles = false,
                RowHeadersVisible = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false, SelectionMode = DataGridViewSelectionMode.CellSelect,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = S(34), RowTemplate = { Height = S(34) },
                Font = Theme.OswaldPx((float)(12 * _s), 500, false)
            };
            StyleGrid(_hgrid);
            _hgrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "AXIS", Width = S(56), ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable });
            _hgrid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "HOME", Width = S(60), SortMode = DataGridViewColumnSortMode.NotSortable });
            _hgrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "SWITCH BIT", Width = S(92), SortMode = DataGridViewColumnSortMode.NotSortable });
            DataGridViewComboBoxColumn dirCol = new DataGridViewComboBoxColumn
            {
                HeaderText = "SEEK DIR", Width = S(106), SortMode = DataGridViewColumnSortMode.NotSortable,
                FlatStyle = FlatStyle.Flat,
                DisplayStyle = DataGridViewComboBoxDisplayStyle.Nothing   // only the glyph shows
            };
            dirCol.Items.Add("DRO + (up)");
            dirCol.Items.Add("DRO - (down)");
            _hgrid.Columns.Add(dirCol);
            _hgrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "SLAVE CH (-1 none)", Width = S(112), SortMode = DataGridViewColumnSortMode.NotSortable });
            // per-axis seek speed + seek distance cap. Blank = shared.
            _hgrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "FAST mm/s (blank = shared)", Width = S(112), SortMode = DataGridViewColumnSortMode.NotSortable });
            _hgrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "SLOW mm/s (blank = shared)", Width = S(112), SortMode = DataGridViewColumnSortMode.NotSortable });
            _hgrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "MAX SEEK mm (blank = auto)", Width = S(122), SortMode = DataGridViewColumnSortMode.NotSortable });
            _hgrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "CUSTOM PROGRAM  (optional — overrides built-in)", Width = S(280), SortMode = DataGridViewColumnSortMode.NotSortable });
            page.Controls.Add(_hgrid);
            for (int a = 0; a < 6; a++)
            {
                // One row per axis in AxisNames order, and ValidateHoming reads rows 0–5 by that
                // index. Column order: 0 axis, 1 enable, 2 switch bit, 3 seek direction, 4 slave
                // channel, 5–7 per-axis fast, slow and max seek, 8 custom program. A negative bit
                // shows blank, and a zero per-axis value shows blank, meaning the shared or
                // automatic value.
                int r = _hgrid.Rows.Add(HelmSettings.AxisNames[a], _cfg.HomeAxisEnabled[a],
                    _cfg.HomeBit[a] >= 0 ? _cfg.HomeBit[a].ToString(CultureInfo.InvariantCulture) : "",
                    _cfg.HomeDir[a] >= 0 ? "DRO + (up)" : "DRO - (down)",
                    _cfg.HomeSlaveCh[a].ToString(CultureInfo.InvariantCulture),
                    _cfg.HomeFastMmSecAxis[a] > 0 ? _cfg.HomeFastMmSecAxis[a].ToString(CultureInfo.InvariantCulture) : "",
                    _cfg.HomeSlowMmSecAxis[a] > 0 ? _cfg.HomeSlowMmSecAxis[a].ToString(CultureInfo.InvariantCulture) : "",
                    _cfg.HomeSeekMaxMm[a] > 0 ? _cfg.HomeSeekMaxMm[a].ToString(CultureInfo.InvariantCulture) : "",
                    _cfg.HomeProgram[a] ?? "");
                // Axes with a negative channel are greyed but stay editable; validation refuses to
                // enable them.
                bool installed = _cfg.AxisChannel[a] >= 0;
                _hgrid.Rows[r].Cells[0].Style.ForeColor = installed ? Theme.Amber : Theme.FromHex("5A6270");
                if (!installed) _hgrid.Rows[r].DefaultCellStyle.ForeColor = Theme.FromHex("5A6270");
            }
            // custom checkbox: framed box, amber fill when ON
            _hgrid.CellPainting += new DataGridViewCellPaintingEventHandler(delegate(object s2, DataGridViewCellPaintingEventArgs e)
            {
                // Handlers run in the order they were attached, so the StyleGrid handler has
                // already painted the cell, stock checkbox included. That is why column 1 refills
                // the background and border before drawing its own box.
                if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.Graphics == null) return;
                if (e.ColumnIndex == 1)
                {
                    // erase the default checkbox first, then draw ours:
                    // a framed box, filled amber when ON
                    Color bg = (e.State & DataGridViewElementStates.Selected) != 0 ? e.CellStyle.SelectionBackColor : e.CellStyle.BackColor;
                    using (SolidBrush sb = new SolidBrush(bg)) e.Graphics.FillRectangle(sb, e.CellBounds);
                    e.Paint(e.ClipBounds, DataGridViewPaintParts.Border);
                    int sz = S(16);
                    Rectangle box = new Rectangle(e.CellBounds.X + (e.CellBounds.Width - sz) / 2,
                        e.CellBounds.Y + (e.CellBounds.Height - sz) / 2, sz, sz);
                    using (Pen p = new Pen(Theme.BorderCol)) e.Graphics.DrawRectangle(p, box);
                    // The cell value may be a bool or its text form, and both are accepted as ON.
                    bool on = e.Value is bool ? (bool)e.Value : Convert.ToString(e.Value) == "True";
                    if (on)
                    {
                        using (SolidBrush sb = new SolidBrush(Theme.Amber))
                            e.Graphics.FillRectangle(sb, Rectangle.Inflate(box, -S(4), -S(4)));
                    }
                    e.Handled = true;
                    return;
                }
                if (e.ColumnIndex == 3)
                {
                    // the direction column shows a muted down-triangle at the right edge
                    int mid = e.CellBounds.Top + e.CellBounds.Height / 2;
                    // Column 3 keeps the text painted by the earlier handler and only adds a small
                    // triangle 10 px from the right edge, because the combo column shows no
                    // drop-down button of its own.
                    int rx = e.CellBounds.Right - S(10);
                    Point[] tri = { new Point(rx - S(8), mid - S(2)), new Point(rx, mid - S(2)), new Point(rx - S(4), mid + S(3)) };
                    using (SolidBrush sb = new SolidBrush(Theme.TextMutedC))
                        e.Graphics.FillPolygon(sb, tri);
                }
            });
            _hgrid.CellValueChanged += delegate { MarkHomingDirty(); };
            _hgrid.CurrentCellDirtyStateChanged += delegate { if (_hgrid.IsCurrentCellDirty) _hgrid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            _hgrid.DataError += new DataGridViewDataErrorEventHandler(delegate { });
        }

        private TextBox NumAt(Panel page, string label, double x, double y, double w, string val,
            Action markDirty = null)
        {
            MakeLabel(page, label, x, y, w + 10.0, 22, 12, "9AA0A8");
            // Places the label above and the box 24 design px below it. MarkHomingDirty is the
            // default when no dirty action is passed, which is why the probe page passes
            // MarkProbeDirty explicitly.
            return NumBox(page, x, y + 24, val, w, markDirty ?? MarkHomingDirty);
        }

        /// <summary>Display-unit length (mm or inch per SETUP) to stored mm, speed to mm/s.</summary>
        private static double ToMmU(double disp) { return Units.Inch ? disp * Units.MmPerInch : disp; }

        /// <summary>Length box — labelled in WHATEVER unit SETUP uses (value comes from / goes to mm settings).</summary>
        private TextBox NumLen(Panel page, string baseLabel, double x, double y, double w, double mmVal,
            Action dirty = null)
        {
            // Stored mm are shown in inches when the display is inch: 25.4 mm shows as 1.
            return NumAt(page, baseLabel + "  " + Units.Label, x, y, w, Fmt(Units.Inch ? mmVal / Units.MmPerInch : mmVal), dirty);
        }

        private TextBox NumSpeed(Panel page, string baseLabel, double x, double y, double w, double mmSpeed, bool perMin,
            Action dirty = null)
        {
            // The probe page uses per-minute speeds (mm/min or in/min) and the homing page
            // per-second ones. Both divide by 25.4 in inch display, so ToMmU reverses either.
            string u = Units.Inch ? (perMin ? "in/min" : "in/s") : (perMin ? "mm/min" : "mm/s");
            return NumAt(page, baseLabel + "  " + u, x, y, w, Fmt(Units.Inch ? mmSpeed / Units.MmPerInch : mmSpeed), dirty);
        }

        private TextBox HomeNum(Panel page, string label, double y, int val)
        {
            MakeLabel(page, label, 828, y, 220, 22, 12, "9AA0A8");
            return NumBox(page, 828, y + 24, val.ToString(CultureInfo.InvariantCulture), 150, MarkHomingDirty);
        }

        private static string Fmt(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }

        private bool ValidateHoming()
        {
            // Thread and variable numbers are checked first, then the shared approach values, then
            // each axis row. All parsing finishes before anything is written to the settings.
            int hthr, hvar, wthr, wvar;
            if (!int.TryParse(_homeThread.Text.Trim(), out hthr) || hthr < 1 || hthr > 7 ||
                !int.TryParse(_homedVar.Text.Trim(), out hvar) || hvar < -1 || hvar > 199 ||
                !int.TryParse(_wdThread.Text.Trim(), out wthr) || wthr < 1 || wthr > 7 ||
                !int.TryParse(_wdVar.Text.Trim(), out wvar) || wvar < 0 || wvar > 199)
            { HErr("Threads must be 1–7, homed var -1–199, heartbeat var 0–199."); return false; }
            // The thread clash counts only while the watchdog is on, but the variable clash is
            // checked whenever a homed variable is set. Example: homed var 20 with heartbeat var
            // 20 fails even with the watchdog off.
            if (_wdOn.Latched && wthr == hthr) { HErr("The jog watchdog and homing must use DIFFERENT KFLOP threads."); return false; }
            if (hvar >= 0 && hvar == wvar) { HErr("The homed var and the watchdog heartbeat var must differ."); return false; }
            double fast, slow, back, park;
            if (!(DblPos(_homeFast, out fast) && DblPos(_homeSlow, out slow) && DblPos(_homeBackoff, out back) && DblPos(_homePark, out park)))
            { HErr("Approach speeds and distances must be positive numbers (mm/s and mm)."); return false; }

            // The shared values are converted to mm here. The per-axis grid columns are typed in
            // mm and mm/s and stored as typed.
            fast = ToMmU(fast); slow = ToMmU(slow); back = ToMmU(back); park = ToMmU(park);

            bool[] en = new bool[6]; int[] bit = new int[6], dir = new int[6]; int[] slave = new int[6];
            string[] prog = new string[6];
            double[] fastMmS = new double[6], slowMmS = new double[6], smax = new double[6];
            for (int a = 0; a < 6; a++)
            {
                DataGridViewRow r = _hgrid.Rows[a];
                // A checkbox cell may hold a bool or the text True.
                en[a] = Convert.ToString(r.Cells[1].Value) == "True" || (r.Cells[1].Value is bool && (bool)r.Cells[1].Value);
                prog[a] = (Convert.ToString(r.Cells[8].Value) ?? "").Trim();
                string bs = (Convert.ToString(r.Cells[2].Value) ?? "").Trim();
                string ds = (Convert.ToString(r.Cells[3].Value) ?? "").Trim();
                string slaveText = (Convert.ToString(r.Cells[4].Value) ?? "").Trim();
                string fs = (Convert.ToString(r.Cells[5].Value) ?? "").Trim();
                string slowText = (Convert.ToString(r.Cells[6].Value) ?? "").Trim();
                string ms = (Convert.ToString(r.Cells[7].Value) ?? "").Trim();
                fastMmS[a] = 0; slowMmS[a] = 0; smax[a] = 0;
                if (fs.Length > 0 && !(Units.TryNum(fs, out fastMmS[a]) && fastMmS[a] > 0)) { HErr(HelmSettings.AxisNames[a] + ": FAST mm/s must be a positive number (or blank to use the shared speed)."); return false; }
                if (slowText.Length > 0 && !(Units.TryNum(slowText, out slowMmS[a]) && slowMmS[a] > 0)) { HErr(HelmSettings.AxisNames[a] + ": SLOW mm/s must be a positive number (or blank to use the shared speed)."); return false; }
                if (ms.Length > 0 && !(Units.TryNum(ms, out smax[a]) && smax[a] > 0)) { HErr(HelmSettings.AxisNames[a] + ": MAX SEEK must be a positive distance in mm (or blank = auto from the soft limits)."); return false; }
                if (fastMmS[a] > 0 && slowMmS[a] > 0 && slowMmS[a] > fastMmS[a]) { HErr(HelmSettings.AxisNames[a] + ": SLOW must not be faster than FAST — the second pass is the accurate one."); return false; }
                // Any text containing a minus sign seeks negative; blank or anything else seeks
                // positive.
                dir[a] = ds.Contains("-") ? -1 : 1;   // "DRO +" default
                slave[a] = -1;
                if (slaveText.Length > 0 && !int.TryParse(slaveText, out slave[a])) { HErr(HelmSettings.AxisNames[a] + ": SLAVE CH must be an integer (-1 for none)."); return false; }
                bit[a] = -1;
                if (bs.Length > 0)
                {
                    if (!int.TryParse(bs, out bit[a]) || bit[a] < 0) { HErr(HelmSettings.AxisNames[a] + ": SWITCH BIT must be a non-negative integer."); return false; }
                }
                // An enabled axis needs a switch bit unless it has a custom program, and it needs
                // a wiring channel in any case. Commit validates WIRING before HOMING, so a
                // channel changed in the same APPLY is already in _cfg.
                if (en[a] && prog[a].Length == 0 && bit[a] < 0) { HErr(HelmSettings.AxisNames[a] + ": enable needs a SWITCH BIT (or a CUSTOM PROGRAM)."); return false; }
                if (en[a] && _cfg.AxisChannel[a] < 0) { HErr(HelmSettings.AxisNames[a] + " has no channel (WIRING tab) — can't home it."); return false; }
            }

            // the shared seek speeds may not exceed the slowest built-in homing
            // axis's MAX VELOCITY (stored in/s, compared in mm/s)
            double maxSpeed = double.MaxValue;
            // MaxVel is in in/s, so × 25.4 gives mm/s. Only enabled axes without a custom program
            // count, and ValidateMachine runs earlier in Commit, so an edited MAX VELOCITY already
            // applies. Example: 4 in/s on X and 1.5 in/s on Z cap the speed at 38.1 mm/s, so a
            // FAST of 50 is refused. With no such axis there is no cap.
            for (int a = 0; a < 6; a++)
                if (en[a] && prog[a].Length == 0 && _cfg.MaxVel[a] > 0) maxSpeed = Math.Min(maxSpeed, _cfg.MaxVel[a] * Units.MmPerInch);
            if (maxSpeed < double.MaxValue && (fast > maxSpeed || slow > maxSpeed))
            {
                HErr("FAST/SLOW are in mm per SECOND (not mm/min). The maximum here is " + maxSpeed.ToString("0", CultureInfo.InvariantCulture) + " mm/s — the slowest homing axis's MAX VELOCITY (MACHINE tab).");
                return false;
            }
            // The shared SLOW may equal FAST but not exceed it.
            if (slow > fast) { HErr("SLOW must not exceed FAST — SLOW is the careful final approach, FAST the long travel."); return false; }

            for (int a = 0; a < 6; a++)
            {
                _cfg.HomeAxisEnabled[a] = en[a];
                _cfg.HomeBit[a] = bit[a];
                _cfg.HomeDir[a] = dir[a];
                _cfg.HomeSlaveCh[a] = slave[a];
                _cfg.HomeProgram[a] = prog[a];
                _cfg.HomeFastMmSecAxis[a] = fastMmS[a];
                _cfg.HomeSlowMmSecAxis[a] = slowMmS[a];
                _cfg.HomeSeekMaxMm[a] = smax[a];
            }
            _cfg.HomeSwitchActiveLow = _homeActiveLow.Latched;
            _cfg.HomeFastMmSec = fast; _cfg.HomeSlowMmSec = slow;
            _cfg.HomeBackoffMm = back; _cfg.HomeParkMm = park;
            _cfg.HomeThread = hthr; _cfg.HomedVar = hvar;
            _cfg.HomeRequired = _homeRequired.Latched;
            _cfg.ConfirmHoming = _confirmHoming.Latched;
            _cfg.ZeroWorkOffsetOnHome = _zeroOnHome.Latched;
            _cfg.JogWatchdog = _wdOn.Latched; _cfg.JogWatchdogThread = wthr; _cfg.JogWatchdogVar = wvar;
            return true;
        }

        /// <summary>
        /// Set just before the window closes, for the owner to read afterwards.
        /// </summary>
        public bool ProbeRequested { get; private set; }

        private void OpenProbe()
        {
            // Needs the board controller type and no unapplied edits, because the probe works from
            // the saved settings.
            if (!(_m is KflopController)) { HErr("The switch probe needs the KFLOP controller."); return; }
            if (AnyDirty) { HErr("Press APPLY first — the probe watches the saved settings."); return; }
            ProbeRequested = true;
            Close();
        }

        private void HErr(string msg)
        {
            HelmDialog.Alert(this, "TORVEFEN — SETUP", "Check the homing settings", msg, HelmDialog.Tone.Warn);
        }

        /// <summary>
        /// Strictly positive number; zero or blank fails.
        /// </summary>
        private static bool DblPos(TextBox t, out double v) { return Units.TryNum(t.Text, out v) && v > 0; }

        // ---------------- PROBE · LIMITS page -------------------------------------

        // soft limits (machine mm)
        private readonly TextBox[] _slMin = new TextBox[6], _slMax = new TextBox[6];
        // probe + touch-off (work mm where stated)
        private TextBox _prBit, _prFeed, _prMaxDist, _prRetract, _prPlate;
        // safe Z and resume plunge
        private TextBox _prSafeZ, _prPlunge;
        /// <summary>
        /// _prTravelCheck is the SAFE-TRAVEL GATE toggle and _prActiveLow the CONTACT READS LOW
        /// toggle; like the boxes, both mark this page dirty.
        /// </summary>
        private HelmButton _prTravelCheck;
        private HelmButton _prActiveLow;
        // tool-length probe position (machine mm)
        private TextBox _tpX, _tpY, _tpZ;
        private HelmButton _tpSet;
        // Z floor guard (work mm)
        private TextBox _zFloorVal, _zFloorPct;
        private HelmButton _zFloorOn;

        private void BuildProbeLimitsPage()
        {
            Panel p = NewPage(6);

            // ---- soft limits -----------------------------------------------------
            Section(p, "SOFT LIMITS   (machine " + Units.Label + " — set slightly INSIDE true mechanical travel)", 0, 0, 700);
            MakeLabel(p, "Pushed to the KFLOP on connect. Axes that home arm only once HOMED (the machine frame only exists then). MAX must exceed MIN; leave 0 / 0 = no limit for that axis.", 0, 30, 1052, 26, 11, "8A8F98");
            MakeLabel(p, "AXIS", 0, 60, 60, 24, 12, "8A919E");
            MakeLabel(p, "MIN " + Units.Label, 250, 60, 100, 24, 12, "8A919E");
            MakeLabel(p, "MAX " + Units.Label, 384, 60, 100, 24, 12, "8A919E");
            MakeLabel(p, "AXIS", 540, 60, 60, 24, 12, "8A919E");
            MakeLabel(p, "MIN " + Units.Label, 750, 60, 100, 24, 12, "8A919E");
            MakeLabel(p, "MAX " + Units.Label, 884, 60, 100, 24, 12, "8A919E");
            // two columns of three
            for (int a = 0; a < 6; a++)
            {
                // Axes 0–2 fill the left column and 3–5 the right, 36 design px per row; for
                // example axis 4 lands at x 540, y 124.
                int col = (a / 3), row = a % 3;
                double x = col == 0 ? 0 : 540, y = 88 + row * 36;
                bool installed = _cfg.AxisChannel[a] >= 0;
                MakeLabel(p, HelmSettings.AxisNames[a] + (installed ? "" : "  (not installed)"), x, y + 4, 240, 28, 13, installed ? "C8CCD2" : "5A6270");
                // Stored mm are shown in the display unit. Axes that are not installed keep their
                // values, but their boxes are disabled.
                _slMin[a] = NumBox(p, x + 250, y, Fmt(Units.Inch ? _cfg.SoftLimitMinMm[a] / Units.MmPerInch : _cfg.SoftLimitMinMm[a]), 118, MarkProbeDirty);
                _slMax[a] = NumBox(p, x + 384, y, Fmt(Units.Inch ? _cfg.SoftLimitMaxMm[a] / Units.MmPerInch : _cfg.SoftLimitMaxMm[a]), 118, MarkProbeDirty);
                if (!installed) { _slMin[a].Enabled = false; _slMax[a].Enabled = false; }
                else
                {
                    string lim = "Soft travel limit in MACHINE coordinates (0 = home). Set slightly INSIDE true mechanical travel so the software stops the axis before steel does. Armed once the axis is homed; jogs clamp to it, program starts are gated against it.";
                    HelmTip.Set(_slMin[a], lim, TipPx); HelmTip.Set(_slMax[a], lim, TipPx);
                }
            }

            // the off switch on the same page as the boxes it gates
            MakeLabel(p, "SAFE-TRAVEL GATE (ALL STARTS)", 0, 204, 330, 24, 13, "C8CCD2");
            _prTravelCheck = Toggle(p, 344, 200, _cfg.TravelCheckEnabled, MarkProbeDirty);
            MakeLabel(p, "REFUSES out-of-travel jobs and gates STEP / resume / MDI / GO\nagainst these limits — OFF disables all of it", 460, 196, 592, 40, 11, "8A8F98");

            // ---- probe + touch-off -----------------------------------------------
            Section(p, "Z PROBE / TOUCH-OFF", 0, 236, 380);
            MakeLabel(p, "PROBE INPUT BIT (-1 = off)", 0, 280, 240, 24, 13, "C8CCD2");
            _prBit = NumBox(p, 250, 276, _cfg.ProbeBit.ToString(CultureInfo.InvariantCulture), 100, MarkProbeDirty);
            MakeLabel(p, "CONTACT READS LOW", 384, 280, 190, 24, 13, "C8CCD2");
            _prActiveLow = Toggle(p, 578, 276, _cfg.ProbeActiveLow, MarkProbeDirty);
            _prFeed = NumSpeed(p, "PROBE FEED", 0, 320, 110, _cfg.ProbeFeedMmMin, true, MarkProbeDirty);
            _prMaxDist = NumLen(p, "MAX SEARCH", 134, 320, 110, _cfg.ProbeMaxDistMm, MarkProbeDirty);
            _prRetract = NumLen(p, "RETRACT", 268, 320, 110, _cfg.ProbeRetractMm, MarkProbeDirty);
            _prPlate = NumLen(p, "PLATE THICKNESS", 402, 320, 130, _cfg.ProbePlateThickMm, MarkProbeDirty);
            HelmTip.Set(_prBit, "KFLOP input bit the probe/touch plate is wired to (-1 = no probe). Kanalog inputs are bits 128-143 — check DIAG to watch it change live.", TipPx);
            HelmTip.Set(_prFeed, "How fast the probe move descends. Slow enough to stop within the switch's travel after contact — accuracy and safety both come from here.", TipPx);
            HelmTip.Set(_prMaxDist, "Give-up distance: if nothing is touched within this travel the probe move aborts instead of driving on forever.", TipPx);
            HelmTip.Set(_prRetract, "Lift after contact before any further move.", TipPx);
            HelmTip.Set(_prPlate, "Exact thickness of your touch plate — work Z0 lands at contact minus this, i.e. at the BED under the plate.", TipPx);
            // SAFE Z and the resume PLUNGE speed
            _prSafeZ = NumLen(p, "SAFE Z mach", 556, 320, 120, _cfg.SafeZMachineMm, MarkProbeDirty);
            _prPlunge = NumSpeed(p, "RESUME PLUNGE", 700, 320, 160, _cfg.ReapproachPlungeFeedMmMin, true, MarkProbeDirty);
            MakeLabel(p, "Touch-off: plate ON the spoilboard → probe down → work Z0 = contact − plate (Z0 at BED height by design:\na wrong stock thickness costs a shallow cut, never a trenched bed). SAFE Z is the machine-frame height every re-approach retracts to first.", 0, 372, 1052, 40, 11, "8A8F98");

            // ---- tool-length probe position --------------------------------------
            Section(p, "TOOL-LENGTH PROBE   (fixed plate position, machine " + Units.Label + ")", 0, 424, 640);
            _tpX = NumLen(p, "PROBE X", 0, 464, 110, _cfg.ToolProbeXMm, MarkProbeDirty);
            _tpY = NumLen(p, "PROBE Y", 134, 464, 110, _cfg.ToolProbeYMm, MarkProbeDirty);
            _tpZ = NumLen(p, "SEARCH START Z", 268, 464, 120, _cfg.ToolProbeStartZMm, MarkProbeDirty);
            MakeLabel(p, "POSITION SET", 412, 464, 120, 22, 12, "9AA0A8");
            _tpSet = Toggle(p, 412, 488, _cfg.ToolProbeSet, MarkProbeDirty);
            MakeLabel(p, "Per-tool PROBE buttons (tool table) use this: insert tool →\nZ to SAFE Z → rapid to PROBE X/Y → down to START Z → probe →\nLENGTH = contact (machine frame) → back to SAFE Z.\nRequires homing — lengths need a repeatable machine frame.", 540, 448, 500, 82, 11, "8A8F98");

            // ---- Z floor guard ---------------------------------------------------
            Section(p, "Z FLOOR — BED GUARD   (work " + Units.Label + ", relative to YOUR Z zero)", 0, 544, 700);
            MakeLabel(p, "ENABLED", 0, 588, 110, 24, 13, "C8CCD2");
            _zFloorOn = Toggle(p, 120, 584, _cfg.ZFloorEnabled, MarkProbeDirty);
            _zFloorVal = NumLen(p, "FLOOR work", 240, 584, 130, _cfg.ZFloorWorkMm, MarkProbeDirty);
            _zFloorPct = NumAt(p, "BELOW-FLOOR JOG %", 400, 584, 130, Fmt(_cfg.ZFloorCrossPercent), MarkProbeDirty);
            MakeLabel(p, "Jogging glides to a stop AT this work-Z (usually 0 or -0.04);\nMDI/GO/programs below it are refused. Arms once Z is zeroed —\nre-zero after tool swaps. BELOW-FLOOR JOG: release, then press\nDOWN again to descend below at this % of the Z jog speed.", 560, 578, 492, 88, 11, "8A8F98");
        }

        private bool ValidateProbeLimits()
        {
            // Parses and converts everything to mm before writing; the first bad value shows its
            // message and leaves this page's settings unchanged.
            double[] mins = new double[6], maxs = new double[6];
            for (int a = 0; a < 6; a++)
            {
                if (!Dbl(_slMin[a], out mins[a]) || !Dbl(_slMax[a], out maxs[a])) { PErr(HelmSettings.AxisNames[a] + " soft limits must be numbers (machine mm)."); return false; }
                mins[a] = ToMmU(mins[a]); maxs[a] = ToMmU(maxs[a]);
                // Limits are parsed for every axis, but MAX below MIN is refused only for
                // installed axes. MAX equal to MIN passes, including 0 / 0 for no limit.
                if (_cfg.AxisChannel[a] >= 0 && maxs[a] < mins[a]) { PErr(HelmSettings.AxisNames[a] + ": soft limit MAX must not be below MIN."); return false; }
            }
            int probeBit;
            // The probe bit uses the same 0–1055 range as the output bits, plus -1 for none.
            if (!int.TryParse(_prBit.Text.Trim(), out probeBit) || probeBit < -1 || probeBit > 1055) { PErr("PROBE INPUT BIT must be a bit number (or -1 for none)."); return false; }
            double feed, maxDist, retract, plate, safeZ, plunge;
            if (!(DblPos(_prFeed, out feed) && DblPos(_prMaxDist, out maxDist) && DblPos(_prRetract, out retract) && DblPos(_prPlunge, out plunge)))
            { PErr("Probe feed, max search, retract and plunge feed must be positive numbers."); return false; }
            feed = ToMmU(feed); maxDist = ToMmU(maxDist); retract = ToMmU(retract); plunge = ToMmU(plunge);
            // Plate thickness may be zero, unlike feed, search distance, retract and plunge feed.
            if (!Dbl(_prPlate, out plate) || plate < 0) { PErr("Plate thickness must be zero or positive (mm)."); return false; }
            plate = ToMmU(plate);
            // SAFE Z and the tool-probe X, Y and start Z may be any number, including negative
            // machine coordinates.
            if (!(Dbl(_prSafeZ, out safeZ) && Dbl(_tpX, out double tx) && Dbl(_tpY, out double ty) && Dbl(_tpZ, out double tz)))
            { PErr("Safe Z and the tool-probe position must be numbers (machine mm)."); return false; }
            safeZ = ToMmU(safeZ); tx = ToMmU(tx); ty = ToMmU(ty); tz = ToMmU(tz);
            // The start-Z check applies only when POSITION SET is on. With SAFE Z at -5 mm, a
            // start Z of -3 mm is refused and -20 mm passes.
            if (_tpSet.Latched && tz > safeZ) { PErr("SEARCH START Z is above SAFE Z — the search must start at or below the safe height."); return false; }
            if (!Dbl(_zFloorVal, out double floor)) { PErr("Z FLOOR must be a number (work mm — usually 0 or slightly negative, e.g. -0.04)."); return false; }
            floor = ToMmU(floor);
            // The plausibility window, -50 to 5, is in mm after conversion and applies only with
            // the guard on; -0.04 in becomes -1.016 mm and passes.
            if (_zFloorOn.Latched)
            {
                // the floor is WORK-relative: refuse implausible values loudly
                if (floor > 5.0 || floor < -50.0) { PErr("Z FLOOR " + Fmt(floor) + " looks wrong — it is WORK mm around your Z zero (e.g. -0.04)."); return false; }
            }
            // The below-floor percentage is checked whether or not the guard is on.
            if (!Dbl(_zFloorPct, out double pct) || pct < 1 || pct > 100) { PErr("BELOW-FLOOR JOG must be a percent of the Z jog speed, 1–100 (e.g. 10)."); return false; }

            for (int a = 0; a < 6; a++) { _cfg.SoftLimitMinMm[a] = mins[a]; _cfg.SoftLimitMaxMm[a] = maxs[a]; }
            _cfg.ZFloorEnabled = _zFloorOn.Latched; _cfg.ZFloorWorkMm = floor; _cfg.ZFloorCrossPercent = pct;
            _cfg.ProbeBit = probeBit; _cfg.ProbeActiveLow = _prActiveLow.Latched;
            _cfg.ProbeFeedMmMin = feed; _cfg.ProbeMaxDistMm = maxDist; _cfg.ProbeRetractMm = retract; _cfg.ProbePlateThickMm = plate;
            _cfg.SafeZMachineMm = safeZ; _cfg.TravelCheckEnabled = _prTravelCheck.Latched;
            _cfg.ReapproachPlungeFeedMmMin = plunge;
            _cfg.ToolProbeXMm = tx; _cfg.ToolProbeYMm = ty; _cfg.ToolProbeStartZMm = tz; _cfg.ToolProbeSet = _tpSet.Latched;
            return true;
        }

        private void PErr(string msg)
        {
            HelmDialog.Alert(this, "TORVEFEN — SETUP", "Check the probe / limit settings", msg, HelmDialog.Tone.Warn);
        }

        private static bool Dbl(TextBox t, out double v) { return Units.TryNum(t.Text, out v); }

        // ---------------- action buttons / persistence ---------------------------

        private void BuildActionButtons()
        {
            Controls.Add(new Panel { BackColor = Theme.Seam, Bounds = new Rectangle(0, S(812), S(1100), 1) });
            _btnApply = MakeButton(this, "APPLY", 724, 812, 150, 46, 12, "AAB1BD", "16181D", "E7EAF0", "1E2128", "16181D", 0);
            // APPLY keeps the window open and refreshes the buttons after a successful commit.
            // SAVE & CLOSE closes only on success, so a failed validation leaves the window open
            // on the failing page.
            _btnApply.Click += delegate { if (Commit()) UpdateDirtyButtons(); };
            _btnSaveClose = MakeButton(this, "SAVE & CLOSE", 886, 812, 190, 46, 12, "FFB224", "221B0F", "FFB224", "3B2C11", "785617", 1);
            _btnSaveClose.Click += delegate { if (Commit()) Close(); };
        }

        /// <summary>
        /// Validates the dirty tabs, persists them and applies them live.
        /// Returns false the moment a tab fails validation —
        /// and jumps to the offending tab so the operator sees why.
        /// </summary>
        private bool Commit()
        {
            // With nothing dirty it returns true at once. Otherwise every dirty page is validated
            // in tab order before anything is written, and the first failure shows its tab and
            // returns false with the dirty flags still set.
            if (!AnyDirty) return true;
            List<ToolRow> toolRows = null;
            if (_toolsDirty && !ValidateTools(out toolRows)) { SelectTab(0); return false; }
            if (_machineDirty && !ValidateMachine()) { SelectTab(1); return false; }
            if (_optionsDirty && !ValidateOptions()) { SelectTab(2); return false; }
            if (_mcodesDirty && !ValidateMcodes()) { SelectTab(3); return false; }
            if (_wiringDirty && !ValidateWiring()) { SelectTab(4); return false; }
            if (_homingDirty && !ValidateHoming()) { SelectTab(5); return false; }
            if (_probeDirty && !ValidateProbeLimits()) { SelectTab(6); return false; }

            // If any page other than the tool table is dirty, one SaveOverrides call writes the
            // settings.
            bool overridesChanged = _machineDirty || _optionsDirty || _mcodesDirty || _wiringDirty || _homingDirty || _probeDirty;
            try
            {
                // The tool table goes to its file and to the controller. Machine or options edits
                // reapply the live configuration, M-code, wiring or homing edits reapply wiring,
                // and probe edits push soft limits. A failure in any step shows its message and
                // returns false with the flags still set, so APPLY stays enabled for another try.
                if (_toolsDirty)
                {
                    ToolTableFile.Save(Path.Combine(_cfg.DataDir, "Tool.tbl"), toolRows);
                    _m.PushToolTable(toolRows);
                }
                if (overridesChanged) _cfg.SaveOverrides();
                if (_machineDirty || _optionsDirty) _m.ApplyLiveConfig();   // axis constants etc. to the live board
                if (_mcodesDirty || _wiringDirty || _homingDirty) _m.ReapplyWiring();
                if (_probeDirty) _m.PushSoftLimits();   // new limits reach the board now
            }
            catch (Exception ex)
            {
                HelmDialog.Alert(this, "TORVEFEN — SETUP", "Save failed", ex.Message, HelmDialog.Tone.Warn);
                return false;
            }
            // Flags are cleared only after every save and push has succeeded.
            _toolsDirty = _machineDirty = _optionsDirty = _mcodesDirty = _wiringDirty = _homingDirty = _probeDirty = false;
            if (_unitChangedPending)
            {
                _unitChangedPending = false;
                Units.RaiseChanged();
                // The pages that show lengths and speeds are built again, so their boxes and unit
                // labels read the new unit and a later APPLY converts them with it.
                int tab = Array.FindIndex(_tabs, t => t.Latched);
                // Pages 1, 2, 5 and 6 carry unit labels and converted values. The new panels start
                // visible, so SelectTab must run after the rebuild to show only the tab that was
                // open.
                foreach (int i in new[] { 1, 2, 5, 6 }) _pages[i].Dispose();
                // _loading covers the rebuild so filling the new boxes does not flag those pages
                // dirty again.
                _loading = true;
                BuildMachinePage(); BuildOptionsPage(); BuildHomingPage(); BuildProbeLimitsPage();
                SelectTab(tab);
                _loading = false;
            }
            _loading = true;
            // Reloading both grids from the saved data shows what was stored and gives tool rows
            // fresh Tag objects from the file; _loading keeps the refill from re-marking them.
            LoadTools(); LoadMcodes();
            _loading = false;
            UpdateDirtyButtons();
            return true;
        }

        private void CloseWithPrompt()
        {
            // Asks only when something is dirty; declining keeps the window open with the edits
            // intact.
            if (AnyDirty && !HelmDialog.Confirm(this, "TORVEFEN — SETUP", "Discard unsaved changes?",
                "There are edits that have not been applied. Closing now throws them away.", "DISCARD", HelmDialog.Tone.Warn))
                return;
            Close();
        }
    }
}
