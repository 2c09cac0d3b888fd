/*
 * Runs a borderless live-tuning panel for one axis at a time. It reads that axis's servo and
 * motion parameters from the board into text boxes and writes committed edits back, reading each
 * one again. It also runs step or profiled test moves with a chart and metrics, and can revert
 * changes or save them into the INIT program file. Selecting an axis resolves its master and
 * optional slave channel, clears the per-channel entry anchors and loads every row; the side chips
 * then pick whether commits reach both channels or one. Revert and save compare live board
 * readings against those anchors rather than against the boxes. Every board action goes through
 * the rig object, and when there is none the boxes become read-only.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    // "MANUAL TUNE" -- drive the machine's servo loops BY HAND, live, so a
    // number can be proven on the air (jog the slide, watch the chip scope)
    // instead of only written to init.c and hoped. Every commit is WRITE-
    // VERIFIED (written, then read back); edits live in the board's RAM until
    // SAVE TO INIT.C, and REVERT ALL puts each channel back to what it was
    // when selected.
    public sealed class ManualTuneForm : Form
    {
        /// <summary>
        /// Used only to build the rig; every read, write, enable and capture afterwards goes
        /// through _rig.
        /// </summary>
        private readonly KflopController _k;
        private readonly HelmSettings _cfg;
        /// <summary>
        /// Busy probe checked before any write, test, enable or revert; when it returns true the
        /// action is refused and _busyWhy supplies the reason text.
        /// </summary>
        private readonly Func<bool> _busy;
        private readonly Func<string> _busyWhy;
        /// <summary>
        /// UI scale factor, never below 0.5; every pixel figure passes through S() and every font
        /// size is multiplied by it.
        /// </summary>
        private readonly double _s;
        /// <summary>
        /// Board access for all reads, writes, enables and captures; null means no ready
        /// controller, which turns the panel read-only.
        /// </summary>
        private readonly IShepherdRig _rig;

        /// <summary>
        /// One parameter's label, box and unit caption, plus its per-channel state.
        /// </summary>
        private sealed class Row
        {
            public string Name;
            public Label Lab;
            public TextBox Box;
            public Label Unit;
            /// <summary>
            /// True when the displayed channel's live value differs from its entry anchor; drives
            /// the amber highlight on label and box.
            /// </summary>
            public bool Dirty;
            /// <summary>
            /// Last value read, or verified after a write, for the displayed channel; NaN means
            /// unreadable and shows as "?".
            /// </summary>
            public double Loaded = double.NaN;
            /// <summary>
            /// Entry anchors keyed by channel: the value each channel had when first anchored after
            /// an axis selection, a revert or a clean save. Revert and save walk this map, so each
            /// channel only ever gets its own value back.
            /// </summary>
            public readonly Dictionary<int, double> Entry = new Dictionary<int, double>();
            /// <summary>
            /// The slave channel's live value for this parameter, used to flag a pair whose two
            /// sides disagree.
            /// </summary>
            public double SlaveLive = double.NaN;
        }

        private readonly List<Row> _rows = new List<Row>();
        private readonly FlatButton[] _axisBtns = new FlatButton[3];
        private readonly FlatButton[] _sideBtns = new FlatButton[3];   // both / master / slave
        private int _axis = -1;                 // logical axis index (X/Y/Z)
        private int _ch = -1;                   // its MASTER channel
        private int _slaveCh = -1;              // its SLAVE channel, -1 = single-motor axis
        private int _target = -1;               // write target: -1 = BOTH sides, else a channel
        private ShepherdChart _chart;
        private Label _lStatus, _lPair, _lLiveWarn, _lMetrics;
        private TextBox _stepBox;
        private FlatButton _bStepPlus, _bStepMinus, _bMovePlus, _bMoveMinus, _bRevert, _bSave, _bEnable;

        // Servo-loop parameters, live-settable from the first instant.
        private static readonly string[] LoopParams =
            { "P", "I", "D", "MaxI", "FFVel", "FFAccel", "DeadBandGain", "DeadBandRange" };
        // Limits and motion, same mechanism.
        private static readonly string[] LimitMotionParams =
            { "MaxErr", "MaxOutput", "MaxFollowingError", "OutputOffset", "Vel", "Accel", "Jerk" };

        /// <summary>
        /// Hover texts for the row labels, looked up by parameter name in BuildRows; a name missing
        /// here simply gets no tip.
        /// </summary>
        private static readonly Dictionary<string, string> Tips = new Dictionary<string, string>
        {
            {"P", "Proportional gain — the muscle. Higher holds position stiffer but rings sooner. The Autopilot raises this until stiffness stops paying."},
            {"I", "Integral gain — pulls out steady standing error over time. Almost always 0 on this machine class: it fights drag that FFVel already cancels, and winds up."},
            {"D", "Derivative gain — the damper. Calms the ringing that P causes. Too much amplifies encoder noise into a buzz."},
            {"MaxI", "Ceiling on the integrator's stored correction. Meaningless while I = 0."},
            {"FFVel", "Velocity feed-forward — output added per count/s of commanded speed, cancelling drag BEFORE error builds. The Autopilot measures it from the machine's own drag (~0.0003 here)."},
            {"FFAccel", "Acceleration feed-forward — output per count/s² of commanded ramp. 0 until measured: a guessed value shakes the machine at every speed change."},
            {"DeadBandGain", "Gain used inside the dead band instead of P. 0 = no force at rest (kills hum) but also no damping for anything crossing the band. 1 = unchanged."},
            {"DeadBandRange", "Error window (counts) treated as 'close enough' at rest — kills idle hum from dither. This machine runs 10."},
            {"MaxErr", "Ceiling on the error the servo loop is allowed to correct per cycle. Must be ABOVE the FE kill below, or the axis is killed before it may pull itself back."},
            {"MaxOutput", "Hard ceiling on servo output (DAC counts on this wiring). The drive's authority limit."},
            {"MaxFollowingError", "THE KILL: follow error (counts) that instantly disables the axis. Must cover the drive's soft-launch transient on a cold jog (this machine's history says 320 on Y) or healthy jogs nuisance-trip."},
            {"OutputOffset", "Constant added to the output — trims a drive whose 0 V is not quite standstill."},
            {"Vel", "Max speed in counts/s for jogs and rapids on this channel. 1000000 is a perfectly good number to type here."},
            {"Accel", "Max ramp in counts/s². The speed ladder proves what the ramp can hold — a ramp above proof trips on the first hard jog."},
            {"Jerk", "Ramp-of-the-ramp in counts/s³ — how snappily accel builds. Proven swings and jogs must share this number or jogs ring where proofs did not."},
        };

        /// <summary>
        /// Lays out every control at fixed unscaled coordinates passed through S(), then selects
        /// the first mapped axis, which performs the first load.
        /// </summary>
        public ManualTuneForm(KflopController k, HelmSettings cfg, double scale,
            Func<bool> busy, Func<string> busyWhy, IShepherdRig rigOverride = null)
        {
            _k = k;
            _cfg = cfg;
            // Null delegates fall back to "never busy" and a generic reason, so later calls need
            // no null checks.
            _busy = busy ?? (() => false);
            _busyWhy = busyWhy ?? (() => "the machine is busy");
            // Example: scale 1.25 makes the 1000×700 client area 1250×875; a scale of 0.3 is
            // raised to 0.5.
            _s = Math.Max(0.5, scale);
            // BOARD TWIN: a rig override (tests only) stands in for the real
            // board, so the connected panel runs end-to-end with no KFLOP.
            _rig = rigOverride ?? ((k != null && k.Ready) ? (IShepherdRig)new KflopShepherdRig(k) : null);

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.Page;
            ShowInTaskbar = false;
            // KeyPreview lets the form see Escape before the focused text box does, so Escape
            // closes the panel from anywhere.
            KeyPreview = true;
            KeyDown += (sd, e) => { if (e.KeyCode == Keys.Escape) Close(); };
            ClientSize = new Size(S(1000), S(700));

            Lab("MANUAL TUNE — LIVE ON THE BOARD", 24, 14, 520, 30, 20, Theme.Text);
            FlatButton bx = Btn("✕", 940, 12, 40, 34);
            bx.TextPx = (float)(16 * _s);
            bx.Click += (a, b) => Close();
            Lab("Committed values (Enter, or leave the box) write to the KFLOP immediately, verified. Nothing touches init.c until SAVE. Boxes take plain numbers — 1000000, 1 000 000, 0,5 or 1e6 all work.", 24, 46, 560, 34, 10.5f, Theme.TextMuted);

            // Whole-pair versus one-motor editing: BOTH is the normal writing
            // mode; the chips beside it edit one motor alone. Hidden until a
            // pair is actually selected.
            string[] sideNames = { "BOTH", "", "" };
            // Three chips: index 0 writes both sides, 1 the master, 2 the slave; the two blank
            // captions are filled with channel numbers in SelectAxis.
            for (int q = 0; q < 3; q++)
            {
                FlatButton sb = Btn(sideNames[q], 600 + q * 74, 46, 68, 34);
                // Copies the loop variable so each handler keeps its own index instead of sharing
                // the loop's final value.
                int idx = q;
                sb.Click += (a, b) => SelectSide(idx);
                sb.Visible = false;
                _sideBtns[q] = sb;
            }
            HelmTip.Set(_sideBtns[0],
                "Edits write the SAME value to both motors of the pair — the pair-law for limits and motion (Vel/Accel/kills must never disagree).",
                (float)(11 * _s));
            // One chip per logical axis; the click passes the axis index, not a channel number.
            for (int a = 0; a < 3; a++)
            {
                FlatButton ab = Btn(HelmSettings.AxisNames[a], 828 + a * 52, 46, 44, 34);
                int idx = a;
                ab.Click += (s, e) => SelectAxis(idx);
                _axisBtns[a] = ab;
            }
            _lPair = Lab("", 24, 84, 950, 18, 10.5f, Theme.Amber);

            // Two columns of rows, loop parameters on the left and limits and motion on the right.
            BuildRows(LoopParams, 24, 110);
            BuildRows(LimitMotionParams, 516, 110);

            _lLiveWarn = Lab("", 24, 470, 950, 18, 10.5f, Theme.Amber);

            _chart = new ShepherdChart
            {
                Bounds = new Rectangle(S(24), S(494), S(600), S(150)),
            };
            Controls.Add(_chart);

            Lab("TEST MOVE", 640, 494, 200, 20, 12, Theme.TextLabel);
            Lab("size mm", 640, 522, 60, 20, 10.5f, Theme.TextMuted);
            _stepBox = MakeBox(704, 518, 70);
            // Default test size; RunTest also falls back to 0.5 when the text is unreadable or not
            // positive.
            _stepBox.Text = "0.5";
            _bStepPlus = Btn("STEP +", 640, 550, 90, 34);
            _bStepMinus = Btn("STEP −", 736, 550, 90, 34);
            _bMovePlus = Btn("MOVE +", 640, 590, 90, 34);
            _bMoveMinus = Btn("MOVE −", 736, 590, 90, 34);
            _bStepPlus.Click += (a, b) => RunTest(step: true, dir: 1);
            _bStepMinus.Click += (a, b) => RunTest(step: true, dir: -1);
            _bMovePlus.Click += (a, b) => RunTest(step: false, dir: 1);
            _bMoveMinus.Click += (a, b) => RunTest(step: false, dir: -1);
            _bEnable = Btn("ENABLE AXIS", 832, 550, 148, 34);
            _bEnable.Click += (a, b) => EnableSelected();
            _lMetrics = Lab("", 640, 630, 350, 60, 10f, Theme.TextSecondary);

            HelmTip.Set(_bStepPlus, "A raw square step of the size above — the classic KMotion.exe step response. Watch overshoot and ring on the chart. Steps excite what a real jerk-limited move never does.", (float)(11 * _s));
            HelmTip.Set(_bMovePlus, "A profiled there-and-back move using the channel's own Vel/Accel/Jerk — the service condition. Follow error here is what jogs and cuts will see.", (float)(11 * _s));
            HelmTip.Set(_stepBox, "Test move size in mm (clamped 0.05…5 mm and to 20000 counts).", (float)(11 * _s));

            _bRevert = Btn("REVERT ALL (ENTRY SNAPSHOT)", 24, 656, 260, 38);
            _bRevert.Click += (a, b) => RevertAll();
            _bSave = Btn("SAVE TO INIT.C", 296, 656, 180, 38);
            _bSave.BgColor = Theme.FromHex("123B16");
            _bSave.TextColor = Theme.FromHex("8AFF6E");
            _bSave.PressedBg = Theme.FromHex("1B5A20");
            _bSave.PressedText = Theme.FromHex("C8FFB8");
            _bSave.BorderColor = Theme.FromHex("2E6B33");
            _bSave.Click += (a, b) => SaveToInit();
            HelmTip.Set(_bRevert, "Writes back every value as it was when you selected this axis or side — each motor gets ITS OWN entry value back, never its twin's.", (float)(11 * _s));
            HelmTip.Set(_bSave, "Patches the changed chN-> lines in your machine's INIT program (backup written first). Until saved, live values die with the next INIT or power cycle.", (float)(11 * _s));
            _lStatus = Lab("", 490, 660, 500, 30, 10.5f, Theme.TextSecondary);

            // The boxes therefore already show live values when the form first opens.
            SelectAxis(FirstMappedAxis());
        }

        /// <summary>
        /// Picks the first axis with a mapped channel; if none is mapped it returns 0, and
        /// SelectAxis then shows that axis as unmapped with read-only boxes.
        /// </summary>
        private int FirstMappedAxis()
        {
            for (int a = 0; a < 3; a++)
                if (_cfg.AxisChannel[a] >= 0) return a;
            return 0;
        }

        private void BuildRows(string[] names, double x, double y0)
        {
            for (int i = 0; i < names.Length; i++)
            {
                // Rows are spaced 44 px apart; for example, the fourth loop row sits at y = 110 +
                // 3·44 = 242 before scaling.
                Row r = new Row { Name = names[i] };
                double y = y0 + i * 44;
                r.Lab = Lab(names[i], x, y + 6, 118, 20, 11.5f, Theme.TextSecondary);
                string tip;
                if (Tips.TryGetValue(names[i], out tip)) HelmTip.Set(r.Lab, tip, (float)(11 * _s));
                // Copy handed to both handlers so each box commits its own row.
                Row captured = r;
                r.Box = MakeBox(x + 124, y + 2, 176);
                r.Box.KeyDown += (sd, e) =>
                {
                    // SuppressKeyPress keeps the Enter from also reaching the text box after the
                    // commit.
                    if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; CommitBox(captured); }
                };
                // Commit on LEAVE as well as Enter. Leave only ever commits a
                // value that really changed, and CommitBox dedups, so an idle
                // Tab through the boxes sends nothing.
                r.Box.Leave += (a, b) => CommitBox(captured);
                // Filled on every redraw by PresentRow with the units and the pair-split marker.
                r.Unit = Lab("", x + 308, y + 6, 120, 20, 9.5f, Theme.TextMutedC);
                _rows.Add(r);
            }
        }

        // The channel whose values the boxes are showing.
        private int DisplayCh => _target >= 0 ? _target : _ch;

        // The channels a commit must reach.
        private int[] WriteChannels()
        {
            // With no channel mapped nothing is written. Example: master 2 with slave 3 gives
            // {2,3} in BOTH mode and {3} when the slave chip is chosen; a single-motor axis on
            // channel 2 gives {2}.
            if (_ch < 0) return new int[0];
            if (_target >= 0) return new int[] { _target };
            return _slaveCh >= 0 ? new[] { _ch, _slaveCh } : new[] { _ch };
        }

        private void SelectAxis(int a)
        {
            _axis = a;
            // AxisChannel and HomeSlaveCh are indexed by logical axis; a negative value means no
            // channel, or no slave.
            _ch = _cfg.AxisChannel[a];
            _slaveCh = _cfg.HomeSlaveCh[a];
            _target = -1; // a fresh axis always edits BOTH sides until told otherwise
            for (int i = 0; i < 3; i++)
            {
                _axisBtns[i].TextColor = i == a ? Theme.FromHex("FFC24B") : Theme.TextSecondary;
                _axisBtns[i].BorderColor = i == a ? Theme.FromHex("6B5A2E") : Theme.BorderCol;
            }
            bool pair = _slaveCh >= 0;
            // Side chips only apply to a pair, so a single-motor axis hides all three.
            _sideBtns[0].Visible = _sideBtns[1].Visible = _sideBtns[2].Visible = pair;
            if (pair)
            {
                _sideBtns[1].Text = "ch" + _ch;
                _sideBtns[2].Text = "ch" + _slaveCh;
                HelmTip.Set(_sideBtns[1],
                    "Edit ONLY the master motor's servo loop (KFLOP channel " + _ch + ").",
                    (float)(11 * _s));
                HelmTip.Set(_sideBtns[2],
                    "Edit ONLY the slave motor's servo loop (KFLOP channel " + _slaveCh + "). Each side of a gantry is its own motor and drive — loop values may legitimately differ; limits should not.",
                    (float)(11 * _s));
            }
            PresentSideChips();
            SetLabel(_lPair, pair
                ? HelmSettings.AxisNames[a] + " is a GANTRY PAIR (master ch" + _ch + " + slave ch" + _slaveCh
                  + "): BOTH writes the two motors together; the ch chips tune one motor alone. Tests always move the pair through the service gearing. Enables stay with INIT (both sides or neither)."
                : _ch >= 0 ? HelmSettings.AxisNames[a] + " = KFLOP channel " + _ch + "."
                  : HelmSettings.AxisNames[a] + " has no channel mapped.");
            // A new axis discards every anchor and re-anchors from live values, so revert and save
            // only concern changes made since this selection.
            LoadAll(entry: true, resetAnchors: true);
            // The enable button and the disabled-pair notice depend on the new channel's state.
            RefreshTestUi();
        }

        // Switch which motor's channel the boxes edit. Entry anchors are KEPT
        // (they are per channel), so REVERT ALL still walks back the real
        // original of whichever side you moved.
        private void SelectSide(int idx)
        {
            // Maps the chip index to a write target: 0 → -1 (both), 1 → master, 2 → slave.
            // Clicking the chip that is already active returns early with no re-read.
            int target = idx == 1 ? _ch : idx == 0 ? -1 : _slaveCh;
            if (target == _target) return;
            _target = target;
            PresentSideChips();
            // Anchors the newly shown channel only if it has no anchor yet; anchors from earlier
            // edits are kept.
            LoadAll(entry: true, resetAnchors: false);
            SetLabel(_lStatus, _target < 0
                ? "editing BOTH motors — one number writes the pair"
                : "editing ch" + _target + " ONLY — its twin keeps its own values");
        }

        // The highlighted chip IS the target the boxes write to — the same
        // highlight the axis chips use — so "am I editing the pair or one
        // motor?" is readable at a glance.
        private void PresentSideChips()
        {
            for (int i = 0; i < 3; i++)
            {
                // The >= 0 guards matter when _slaveCh and _target are both -1; without them chip
                // 2 would light up together with BOTH.
                bool on = (i == 0 && _target < 0)
                    || (i == 1 && _target == _ch && _target >= 0)
                    || (i == 2 && _target == _slaveCh && _target >= 0);
                _sideBtns[i].TextColor = on ? Theme.FromHex("FFC24B") : Theme.TextSecondary;
                _sideBtns[i].BorderColor = on ? Theme.FromHex("6B5A2E") : Theme.BorderCol;
            }
        }

        // Read the DISPLAYED channel's live values into the boxes. entry
        // (anchor a channel not yet anchored) and resetAnchors (a different
        // axis) are independent: a side toggle re-reads but keeps the entry
        // anchors.
        private void LoadAll(bool entry, bool resetAnchors)
        {
            // Names of rows whose two sides differ while editing BOTH, reported together in the
            // status line.
            List<string> split = new List<string>();
            foreach (Row r in _rows)
            {
                // NaN when there is no board or no channel; the row then shows "?" and stays
                // read-only.
                double v = _rig != null && DisplayCh >= 0 ? _rig.ReadParam(DisplayCh, r.Name) : double.NaN;
                r.Loaded = v;
                // Clearing drops the slave's anchors as well, because the anchors live in the row,
                // not per channel list.
                if (resetAnchors) { r.Entry.Clear(); r.Dirty = false; }
                if (entry)
                {
                    // First anchor wins: switching back to a channel already seen keeps its
                    // original entry value, not the edited one.
                    if (!r.Entry.ContainsKey(DisplayCh)) r.Entry[DisplayCh] = v;
                    // Anchor the other motor too, so REVERT ALL can walk a
                    // pair-write back per side even after a one-sided edit.
                    if (_target < 0 && _slaveCh >= 0 && _rig != null && !r.Entry.ContainsKey(_slaveCh))
                        r.Entry[_slaveCh] = _rig.ReadParam(_slaveCh, r.Name);
                }
                // The twin's live value: a limit silently different on one
                // side of a pair is the exact fault the pair-law exists to
                // stop, so it is shown beside the box, not hidden behind
                // this one edit.
                if (_slaveCh >= 0 && _rig != null)
                {
                    r.SlaveLive = _rig.ReadParam(_slaveCh, r.Name);
                    // The 1e-12 tolerance treats readback noise as equal; a NaN on either side is
                    // never reported as a split.
                    if (_target < 0 && !double.IsNaN(v) && !double.IsNaN(r.SlaveLive)
                        && Math.Abs(v - r.SlaveLive) > 1e-12)
                        split.Add(r.Name);
                }
                double entryVal;
                // No anchor, or an unreadable one, counts as clean here.
                r.Dirty = r.Entry.TryGetValue(DisplayCh, out entryVal)
                    && !double.IsNaN(entryVal) && !double.IsNaN(v)
                    && Math.Abs(v - entryVal) > 1e-12;
                PresentRow(r);
            }
            // Only these two cases write the status line; in every other case the previous message
            // stays.
            if (_rig == null) SetLabel(_lStatus, "no board connected — values shown for reading only");
            else if (split.Count > 0)
                SetLabel(_lStatus, "sides differ: " + string.Join(", ", split.ToArray())
                    + " — the boxes show ch" + _ch + "; pick a ch chip to see or edit one motor");
        }

        /// <summary>
        /// Renders one row from its stored state without touching the board.
        /// </summary>
        private void PresentRow(Row r)
        {
            bool ok = !double.IsNaN(r.Loaded);
            r.Box.Text = ok ? Units.Num(r.Loaded) : "?";
            r.Box.ForeColor = r.Dirty ? Theme.AmberBright : Theme.TextPrimary;
            r.Lab.ForeColor = r.Dirty ? Theme.AmberBright : Theme.TextSecondary;
            // A box accepts typing only when there is a board and a displayed channel.
            r.Box.ReadOnly = _rig == null || DisplayCh < 0;
            string units = UnitOf(r.Name);
            // Example: in BOTH mode with ch2 MaxErr 400 and slave ch3 at 380, the caption reads
            // "cts  ch3 ≠" in amber.
            bool split = _target < 0 && _slaveCh >= 0 && !double.IsNaN(r.Loaded)
                && !double.IsNaN(r.SlaveLive) && Math.Abs(r.Loaded - r.SlaveLive) > 1e-12;
            r.Unit.Text = split
                ? (units.Length > 0 ? units + "  " : "") + "ch" + _slaveCh + " ≠"
                : units;
            r.Unit.ForeColor = split ? Theme.AmberBright : Theme.TextMutedC;
        }

        /// <summary>
        /// Unit captions; gains and feed-forwards have none and show blank.
        /// </summary>
        private string UnitOf(string p)
        {
            switch (p)
            {
                case "Vel": return "c/s";
                case "Accel": return "c/s2";
                case "Jerk": return "c/s3";
                case "MaxErr": case "MaxFollowingError": case "DeadBandRange": return "cts";
                case "MaxOutput": case "OutputOffset": return "out";
                default: return "";
            }
        }

        // Commit fires on Enter and on LEAVE, so it must no-op a box that says
        // what the channel already is (a Tab through the panel must be silent
        // and send nothing). Applies the value to every write channel and reads
        // its own write back, so a failed write shows as its value unchanged.
        private void CommitBox(Row r)
        {
            double v;
            // Unreadable text restores the last loaded value; a box still showing "?" (an
            // unreadable channel) is put back without a message.
            if (!Units.TryNum(r.Box.Text, out v))
            {
                // A silent revert here is how a typed "1e6" used to vanish; say why.
                if (r.Box.Text.Trim() != "?")
                    SetLabel(_lStatus, r.Name + ": \"" + r.Box.Text + "\" is not a number I can read");
                PresentRow(r);
                return;
            }
            // A value equal to the loaded one sends nothing, which keeps Leave-on-Tab silent; when
            // Loaded is NaN, any number is written.
            if (!double.IsNaN(r.Loaded) && Math.Abs(v - r.Loaded) < 1e-12) { PresentRow(r); return; }
            Commit(r, v);
        }

        private void Commit(Row r, double v)
        {
            // No board or no mapped channel: the edit is discarded by redrawing the row.
            if (_rig == null || _ch < 0) { PresentRow(r); return; }
            if (_busy())
            {
                SetLabel(_lStatus, "refused: " + _busyWhy() + " — nothing was written");
                PresentRow(r);
                return;
            }
            // In BOTH mode the master is written before the slave; a refusal stops the loop, so
            // any later channel is never tried.
            int[] chs = WriteChannels();
            int took = 0;
            foreach (int ch in chs)
            {
                if (_rig.WriteParam(ch, r.Name, v)) took++;
                else
                {
                    // Example: in BOTH mode ch2 accepts and ch3 refuses, so took is 1 and the
                    // message warns that the sides now differ.
                    SetLabel(_lStatus, "ch" + ch + " " + r.Name + ": the board REFUSED the write"
                        + (took > 0 ? " (its twin took it — sides now DIFFER)" : " — value unchanged"));
                    // Re-reads without anchoring, so the boxes show what actually landed on the
                    // board.
                    LoadAll(false, false);
                    return;
                }
            }
            // Verify step: the displayed channel is read back and that reading, not the typed
            // number, is shown; an unreadable readback falls back to the typed value.
            double got = _rig.ReadParam(DisplayCh, r.Name);
            r.Loaded = double.IsNaN(got) ? v : got;
            if (_slaveCh >= 0) r.SlaveLive = _rig.ReadParam(_slaveCh, r.Name);
            double entryVal;
            // Unlike LoadAll, a missing or NaN anchor counts as dirty here, since a value was just
            // written.
            r.Dirty = !r.Entry.TryGetValue(DisplayCh, out entryVal)
                || double.IsNaN(entryVal) || Math.Abs(r.Loaded - entryVal) > 1e-12;
            PresentRow(r);
            // Names both channels only when two were written.
            string who = chs.Length == 2
                ? "ch" + chs[0] + "+ch" + chs[1]
                : "ch" + chs[0];
            SetLabel(_lStatus, who + " " + r.Name + " = " + Units.Num(r.Loaded) + "  (live, verified)");
            // Stays up until a revert with no refusals, or a save with no skipped lines, clears
            // it.
            SetLabel(_lLiveWarn, "LIVE values differ from init.c — SAVE TO INIT.C to keep them after a restart or INIT.");
        }

        private void RefreshTestUi()
        {
            // Enable state is read from the master channel only.
            bool enabled = _rig != null && _ch >= 0 && _rig.IsEnabled(_ch);
            // A gantry pair is never enabled by a button: both sides must
            // arrive together. INIT enables the pair as a unit.
            _bEnable.Visible = _rig != null && _ch >= 0 && !enabled && _slaveCh < 0;
            // A disabled pair gets only a status-line explanation; no button is offered for it.
            if (_rig != null && _ch >= 0 && !enabled && _slaveCh >= 0)
                SetLabel(_lStatus, "the pair is disabled — run INIT to enable both sides together, then test here");
        }

        private void EnableSelected()
        {
            // Repeats the visibility rule so a pair is never enabled from here, even if this
            // method is called directly.
            if (_rig == null || _ch < 0 || _slaveCh >= 0) return;
            if (_busy()) { SetLabel(_lStatus, "refused: " + _busyWhy()); return; }
            bool ok = _rig.EnableAxis(_ch);
            SetLabel(_lStatus, ok ? ("channel " + _ch + " enabled (Dest pinned to Position — no lunge)") : "the board refused the enable");
            RefreshTestUi();
        }

        // A profiled move there-and-back (service gearing) or a raw step. The
        // channel itself must be enabled.
        private void RunTest(bool step, int dir)
        {
            if (_rig == null || _ch < 0) { SetLabel(_lStatus, "no board"); return; }
            if (_busy()) { SetLabel(_lStatus, "refused: " + _busyWhy() + " — no test motion"); return; }
            // Tests need the master enabled; the message points to INIT for a pair and to the
            // button for a single motor.
            if (!_rig.IsEnabled(_ch))
            { SetLabel(_lStatus, _slaveCh >= 0 ? "the pair is disabled — run INIT first (both sides enable together)" : "axis disabled — ENABLE AXIS first"); return; }
            double mm;
            if (!Units.TryNum(_stepBox.Text, out mm) || mm <= 0) mm = 0.5;
            // Example: "abc" or "-1" becomes 0.5 mm, "12" becomes 5 mm and "0.01" becomes 0.05 mm.
            mm = Math.Max(0.05, Math.Min(5.0, mm));
            // Logical axis index (X=0/Y=1/Z=2), NOT the channel number: a Z axis
            // on ch6 would otherwise read cpm[6] and size its test move wrongly.
            double cpm = _cfg.CountsPerMm != null && _cfg.CountsPerMm[_axis] > 1
                ? _cfg.CountsPerMm[_axis] : 1000.0;
            // Example: 0.5 mm at 2000 c/mm is 1000 counts; 5 mm at 8000 c/mm would be 40000 and is
            // clamped to 20000; dir -1 negates after the clamp. A missing or ≤1 counts-per-mm
            // entry falls back to 1000.
            double counts = Math.Min(20000.0, mm * cpm) * dir;
            _rig.FePeakReset();
            // Captures always drive the master channel, whichever side chip is chosen.
            ServoCapture cap = step ? _rig.StepCapture(_ch, counts, 4000) : _rig.MoveCapture(_ch, counts, 6000);
            if (cap == null) { SetLabel(_lStatus, "the board refused the capture — check the axis state"); RefreshTestUi(); return; }

            // Added only when the slave chip is selected, so the metrics are not mistaken for a
            // slave-only test.
            string pairNote = _target >= 0 && _target != _ch
                ? "  (pair driven via master ch" + _ch + ")" : "";
            // The chart title carries the signed size, for example "step ch2 +1000 cts".
            _chart.ShowCapture((step ? "step " : "move ") + "ch" + _ch + " " + (counts >= 0 ? "+" : "") + Units.Num(Math.Round(counts)) + " cts",
                cap, double.NaN, double.NaN);
            if (step)
            {
                // A null analysis is reported as unusable; invariant culture keeps "." as the
                // decimal point in the metrics whatever the system locale.
                StepMetrics sm = AutopilotMath.AnalyzeStep(cap);
                SetLabel(_lMetrics, sm == null ? "capture unusable" + pairNote
                    : "overshoot " + sm.OvershootPct.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%   settle " + (sm.SettleSec * 1000).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " ms   "
                    + (sm.OscFreqHz > 0 ? "ring " + sm.OscFreqHz.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " Hz decay x" + sm.DecayRatio.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "   " : "")
                    + (sm.SatFrac > 0.05 ? "output saturated " + (sm.SatFrac * 100).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "% of the time   " : "")
                    + (sm.ReturnSustained ? "RETURN RINGS " + sm.ReturnOscFreqHz.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " Hz undying   " : "")
                    + (sm.Diverged ? "DIVERGED" : sm.Stalled ? "STALLED" : "") + pairNote);
            }
            else
            {
                MoveMetrics mm2 = AutopilotMath.AnalyzeMove(cap);
                SetLabel(_lMetrics, mm2 == null ? "capture unusable" + pairNote
                    : "FE peak " + mm2.MovePeakFeCounts.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " cts (mean " + mm2.MoveMeanFeCounts.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + ")   tail settles " + (mm2.TailSettleSec * 1000).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " ms"
                    + (mm2.TailRingFreqHz > 0 ? "   ring " + mm2.TailRingFreqHz.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " Hz" : "")
                    + pairNote);
            }
            // The channel was enabled before the test (checked above), so a disabled channel now
            // is reported as a trip during the move.
            if (!_rig.IsEnabled(_ch))
                SetLabel(_lStatus,
                    "the axis FE-TRIPPED during the test — the setting is too aggressive for this move, or the move too big. REVERT ALL restores the entry values; re-enable and try smaller.");
            RefreshTestUi();
        }

        // Put every touched value back to what it was when its channel was
        // selected -- per side, so each motor gets its own entry value back.
        private void RevertAll()
        {
            if (_rig == null || _ch < 0) return;
            if (_busy()) { SetLabel(_lStatus, "refused: " + _busyWhy()); return; }
            int reverted = 0, refused = 0;
            // Walks every anchored channel of every row, including the side not currently shown.
            foreach (Row r in _rows)
                foreach (KeyValuePair<int, double> kv in r.Entry)
                {
                    // NaN anchors were unreadable at entry and cannot be restored; values already
                    // at their anchor are skipped and not counted.
                    if (double.IsNaN(kv.Value)) continue;
                    double now = _rig.ReadParam(kv.Key, r.Name);
                    if (!double.IsNaN(now) && Math.Abs(now - kv.Value) < 1e-12) continue;
                    if (_rig.WriteParam(kv.Key, r.Name, kv.Value)) reverted++;
                    else refused++;
                }
            // Re-anchors from the values now on the board; a channel that refused keeps its live
            // value as its new anchor.
            LoadAll(entry: true, resetAnchors: true);
            SetLabel(_lStatus, "entry snapshot restored: " + reverted + " value(s) written back, each side its own" + (refused > 0 ? ", " + refused + " REFUSED" : ""));
            // The warning is cleared only when every write back succeeded.
            if (refused == 0) SetLabel(_lLiveWarn, "");
        }

        // Batch every changed value into init.c. A channel whose INIT line
        // does not carry that parameter cannot be saved by substitution, and
        // says so instead of appending a line by guess.
        private void SaveToInit()
        {
            if (_ch < 0 || _rig == null) return;
            // Resolves the file of the action registered under code 11; a relative file name is
            // combined with CProgramsDir.
            McodeAction act = _cfg.FindMcode(11);
            string path = act != null && !string.IsNullOrEmpty(act.File)
                ? (Path.IsPathRooted(act.File) ? act.File : Path.Combine(_cfg.CProgramsDir, act.File)) : null;
            if (path == null || !File.Exists(path))
            { SetLabel(_lStatus, "no INIT program is configured — values stay live only. Wire one under SETTINGS → ACTIONS → INIT, or run the Autopilot once to generate it."); return; }
            try
            {
                // All substitutions are applied to this one in-memory text, which is written once
                // at the end.
                string text = File.ReadAllText(path);
                int written = 0;
                List<string> skipped = new List<string>();
                List<Row> touched = new List<Row>();
                foreach (Row r in _rows)
                {
                    bool changed = false;
                    foreach (KeyValuePair<int, double> kv in r.Entry)
                    {
                        if (double.IsNaN(kv.Value)) continue;
                        // Compares live board values with the entry anchors, not the box text, so
                        // edits on the hidden side of a pair are saved too.
                        double now = _rig.ReadParam(kv.Key, r.Name);
                        if (double.IsNaN(now) || Math.Abs(now - kv.Value) < 1e-12) continue;
                        // Null means the file has no line for that channel and parameter; the
                        // change is listed as skipped and the text stays untouched.
                        string next = ShepherdInitFile.ReplaceServoParam(text, kv.Key, r.Name, now);
                        if (next == null) skipped.Add("ch" + kv.Key + "->" + r.Name);
                        else { text = next; written++; changed = true; }
                    }
                    if (changed) touched.Add(r);
                }
                // Nothing differs from its anchor, so no backup is made and the file is not
                // touched.
                if (written == 0 && skipped.Count == 0) { SetLabel(_lStatus, "nothing changed — nothing to save"); return; }
                if (written > 0)
                {
                    // The backup name appends ".manual", a month-day-hour-minute stamp and ".bak";
                    // because overwrite is allowed, two saves within one minute keep only the
                    // later backup. The copy is made before the write.
                    string bak = path + ".manual" + DateTime.Now.ToString("MMddHHmm") + ".bak";
                    File.Copy(path, bak, true);
                    File.WriteAllText(path, text);
                }
                string msg = written + " value(s) saved to " + Path.GetFileName(path);
                if (skipped.Count > 0) msg += " — NO LINE for " + string.Join(", ", skipped.ToArray()) + " (add by hand; value stays live)";
                SetLabel(_lStatus, msg);
                // Only a complete save clears the warning and re-anchors, making the saved values
                // the new revert point; with skipped lines the anchors stay, so the unsaved
                // changes are still reported next time.
                if (skipped.Count == 0) { SetLabel(_lLiveWarn, ""); LoadAll(true, true); }
            }
            catch (Exception ex) { SetLabel(_lStatus, "save failed: " + ex.Message); }
        }

        // ---- debug twin hooks (panel self-test) ---------------------------
        internal void DebugSelectAxis(int a) { SelectAxis(a); }
        /// <summary>
        /// Same path as a chip click, including the early return when that side is already active.
        /// </summary>
        internal void DebugSelectSide(int idx) { SelectSide(idx); }
        /// <summary>
        /// Reports whether the axis has a slave channel, the same condition SelectAxis uses to show
        /// the chips.
        /// </summary>
        internal bool DebugSideChipsVisible { get { return _slaveCh >= 0; } }
        internal string DebugStatus { get { return _lStatus.Text; } }
        internal int[] DebugWriteChannels() { return WriteChannels(); }

        // Type a value into a row's box and COMMIT it exactly as Enter does --
        // the same write-verify law the hands on the panel trigger.
        internal bool DebugSetAndCommit(string param, string text)
        {
            // Returns false for an unknown name; otherwise it goes through CommitBox, so parse
            // errors, the no-change skip and busy refusal all apply.
            foreach (Row r in _rows)
                if (r.Name == param)
                {
                    r.Box.Text = text;
                    CommitBox(r);
                    return true;
                }
            return false;
        }
        internal void DebugRevertAll() { RevertAll(); }
        internal void DebugSaveToInit() { SaveToInit(); }
        internal string DebugBoxText(string param)
        {
            // Returns null when no row carries that parameter name.
            foreach (Row r in _rows) if (r.Name == param) return r.Box.Text;
            return null;
        }

        // ---------------------------------------------------------------

        private int S(double px) { return (int)Math.Round(px * _s); }

        /// <summary>
        /// Labels use the page background and fixed bounds; position, size and font all scale by
        /// _s.
        /// </summary>
        private Label Lab(string text, double x, double y, double w, double h, float px, Color c)
        {
            Label l = new Label
            {
                Text = text,
                ForeColor = c,
                BackColor = Theme.Page,
                AutoSize = false,
                Font = Theme.BarlowPx((float)(px * _s), 600),
                Bounds = new Rectangle(S(x), S(y), S(w), S(h)),
            };
            Controls.Add(l);
            return l;
        }

        private FlatButton Btn(string text, double x, double y, double w, double h)
        {
            FlatButton b = new FlatButton
            {
                Text = text,
                Bounds = new Rectangle(S(x), S(y), S(w), S(h)),
                TextPx = (float)(11.5 * _s),
            };
            Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Fixed at 28 px height before scaling; the monospaced font keeps digits aligned from row
        /// to row.
        /// </summary>
        private TextBox MakeBox(double x, double y, double w)
        {
            TextBox t = new TextBox
            {
                BackColor = Theme.BgControl,
                ForeColor = Theme.TextPrimary,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Consolas", (float)(11 * _s)),
                Bounds = new Rectangle(S(x), S(y), S(w), S(28)),
            };
            Controls.Add(t);
            return t;
        }

        // Flicker guard: never repaint a label whose text is unchanged;
        // assigning the same text again still invalidates the control.
        private static void SetLabel(Label l, string s)
        {
            if (l.Text != s) l.Text = s;
        }
    }
}
