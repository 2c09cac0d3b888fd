/*
 * Builds every control of the main form and places each at a fixed position in a 1920×1080
 * coordinate space through Place, HB and Lbl, wiring clicks to handlers defined elsewhere in the
 * partial class. The areas are the nav rail, the top status bar, the POSITION and JOG cards, the
 * toolpath viewer, the PROGRAM and MDI card, the override row and the run bar. Some geometry comes
 * from configuration: the active axis count sets the DRO row height and the number of vertical jog
 * columns. The named action buttons and the light bit reshape the run bar. After everything is
 * placed, a final pass walks _layout and gives each control the background of the panel that holds
 * its top-left corner, except for a few large controls. Overlay controls are then brought to the
 * front.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using TorveFen.Controls;

namespace TorveFen
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Creates the controls once, in reading order. It reads _cfg and _m throughout, so both
        /// must already be set. Most positions are literal pixel values, and the cards below the
        /// top bar are tied together by shared constants such as ContentY, PosB, RunY and ColRX.
        /// Moving one card usually means moving its neighbours by the same amount.
        /// </summary>
        private void BuildControls()
        {
            _rail = new NavRail();
            // The third NavItem argument is the enabled flag. Items passed false with Soon set
            // appear as inert placeholders, and the rail lists items in the order they are added
            // here.
            _rail.Items.Add(new NavItem("HOME", Glyph.Home, true));
            _rail.Items.Add(new NavItem("CONTROL", Glyph.Control, true));
            _rail.Items.Add(new NavItem("FILES", Glyph.Files, true));
            _rail.Items.Add(new NavItem("PARTS", Glyph.Parts, true));
            _rail.Items.Add(new NavItem("STUDIO", Glyph.Studio, false) { Soon = true });
            // ENGRAVE: enabled when entitled, otherwise the same disabled
            // "SOON" node as the other inert items.
            if (EngraveEntitled())
                _rail.Items.Add(new NavItem("ENGRAVE", Glyph.Engrave, true));
            else
                _rail.Items.Add(new NavItem("ENGRAVE", Glyph.Engrave, false) { Soon = true });
            _rail.Items.Add(new NavItem("VISION", Glyph.Vision, false) { Soon = true });
            // SHEPHERD: shown only when entitled, otherwise left out.
            if (ShepherdEntitled())
                _rail.Items.Add(new NavItem("SHEPHERD", Glyph.Shepherd, true));
            else
                StartupLog.Write("SHEPHERD hidden: no 'shepherd' entitlement on this stable install (fail-closed gate)");
            _rail.Items.Add(new NavItem("TOOLS", Glyph.Tools, true));
            _rail.Items.Add(new NavItem("MACROS", Glyph.Macros, true));
            _rail.Items.Add(new NavItem("SUPPORT", Glyph.Bell, true));
            // DIAG is enabled only when _m is a KflopController. Any other type still gets the
            // item, but disabled.
            _rail.Items.Add(new NavItem("DIAG", Glyph.Diag, _m is KflopController));   // KFLOP-only
            _rail.Items.Add(new NavItem("SETTINGS", Glyph.Settings, true));
            // A dev-channel build appends its build date label to the version text. Stable builds
            // show the plain version.
            _rail.Version = Updating.AppVersion.Display + (Updating.Channel.IsDev ? "  DEV " + Updating.Channel.BuildDateLabel : "");
            // The rail opens with CONTROL highlighted, which matches the screen these controls
            // make up.
            _rail.ActiveLabel = "CONTROL";
            _rail.ItemClicked += OnNavItem;
            _rail.PendantQrClicked += () => ShowConnectPhone();
            _rail.UpdateBandClicked += () => OnUpdateChipClick();
            // The rail is 92 px wide and covers the full 1080 px height. The banner and other
            // content start at x 92 or later, so they do not overlap it.
            Place(_rail, 0, 0, 92, 1080, 0);

            _wordmark = new WordmarkControl { TextPx = 26 };
            Place(_wordmark, 104, 0, 196, BarH, 0);
            _connChip = new ConnChip();
            Place(_connChip, 314, 10, 168, 44, 0);
            _statePill = new StatePill();
            Place(_statePill, 492, 10, 152, 44, 0);
            _wcsChip = new WcsChip();
            _wcsChip.Cursor = Cursors.Hand;
            _wcsChip.Click += (a, b) => DoPickFixture();
            Place(_wcsChip, 654, 10, 104, 44, 0);

            _unitsInd = Lbl(768, 13, 112, 38, 12, UnitIndText(), Theme.Amber, 600, 1, HAlign.Center, false);
            // Units.Changed is removed again when the form closes, so the handler does not keep
            // running after the form is gone.
            Units.Changed += OnUnitsChanged;
            FormClosed += (a, b) => Units.Changed -= OnUnitsChanged;

            _modalStrip = new ModalStrip();
            Place(_modalStrip, 952, 8, 448, 48, 0);

            // Update chip — hidden until an update is ready.
            _updateChip = new HelmButton
            {
                Text = "UPDATE READY\nRESTART TO APPLY",
                UseOswald = true, Weight = 600, SpacingEm = .5f,
                BackN = Theme.Over(Theme.BgControl, Theme.Amber, .14),
                BackH = Theme.Over(Theme.BgControl, Theme.Amber, .22),
                TextN = Theme.AmberBright, TextH = Theme.AmberBright,
                BorderN = Theme.Over(Theme.BgPanel, Theme.Amber, .4), Visible = false
            };
            _updateChip.Click += (a, b) => OnUpdateChipClick();
            // This is the only Place call in the top bar with a last argument of 10. The other
            // top-bar Place calls pass 0.
            Place(_updateChip, 1406, 8, 102, 48, 10);

            _liveCluster = new LiveCluster();
            Place(_liveCluster, 1514, 8, 250, 48, 0);
            _lblClock = Lbl(1772, 0, 66, BarH, 16, "00:00", Theme.TextSecondary, 400, 0, HAlign.Center, true);
            // Bell — reopens a pending alarm in the banner, or hides a
            // visible banner.
            _bell = new BellButton();
            // The bell has three outcomes. If an alarm is pending and the banner is hidden, it
            // reshows that alarm. If the banner is showing, it hides it. With no pending alarm and
            // a hidden banner, the click does nothing.
            _bell.Click += (a, b) =>
            {
                if (_alarmTitle != null && !_banner.Visible) _banner.ShowAlarm(_alarmTitle, _alarmHint);
                else if (_banner.Visible) _banner.Visible = false;
            };
            Place(_bell, 1856, 8, 48, 48, 0);

            _banner = new AlarmBanner();
            // Acknowledging clears the stored title and hint, so the bell can no longer bring that
            // alarm back.
            _banner.Acknowledged += () => { _alarmTitle = null; _alarmHint = null; };
            Place(_banner, 92, ContentY, 1828, 68, 0);

            // ---- POSITION card ----
            SectionHeader(112, 81, "POSITION", 200);
            _coordsToggle = new HelmButton
            {
                Text = "WORK · G54", UseOswald = true, Weight = 600, SpacingEm = 1,
                BackN = Theme.BgControl, BackH = Theme.BgControlHover,
                TextN = Theme.Amber, TextH = Theme.Amber
            };
            // The click only flips _showMach. The button's own text is not changed here.
            _coordsToggle.Click += (a, b) => _showMach = !_showMach;
            HB(_coordsToggle, 482, 77, 150, 36, 12);

            // The axis count is clamped to the range 3..6. ActiveAxes of 2 gives 3 rows and 8
            // gives 6, so every per-axis array below has between three and six entries.
            _axes = Math.Max(3, Math.Min(6, _cfg.ActiveAxes));
            _dro = new HelmButton[_axes];
            _droSub = new HelmButton[_axes];
            _axisChip = new HelmButton[_axes];
            _target = new DarkTextBox[_axes];
            // Bit i stands for axis i, so this mask has one bit per active axis. For example, 4
            // axes gives (1<<4)-1 = 15, binary 1111.
            int allMask = (1 << _axes) - 1;
            int rows = 121;
            int rowH = 44;
            // The vertical space left for axis rows is the position card height minus the header
            // band above row 121, minus the two combined rows (2 × 44) and a 14 px margin.
            int posH = PosH - (rows - ContentY) - 2 * rowH - 14;
            // Row height is capped at 58 px and shrinks with more axes, using integer division.
            // The DRO font and the chip font scale against the 58 px design height: orH 58 gives
            // 36 and 18, and orH 50 gives about 31.0 and 15.5.
            int orH = Math.Min(58, posH / _axes);
            float droPx = 36f * orH / 58f, driftPx = 18f * orH / 58f;

            for (int i = 0; i < _axes; i++)
            {
                int ry = rows + i * orH;
                // This is a per-iteration copy for the click lambdas. A for-loop variable is
                // shared across iterations, so lambdas capturing i would all see the final value
                // _axes.
                int axis = i;
                string nm = HelmSettings.AxisNames[i];
                // homable is read once at build time and only sets the chip's look. The click
                // handler asks AxisHomeSupported again and beeps if homing is unsupported at that
                // moment.
                bool homable = _m.AxisHomeSupported(i);
                // AXIS CHIP — click a homable axis to home it alone;
                // unhomable axes are plain labels.
                _axisChip[i] = new HelmButton
                {
                    Text = nm, Weight = 700, SpacingEm = 0,
                    IsLabel = !homable,
                    BackN = Theme.Over(Theme.BgPanel, Theme.Amber, .1),
                    BackH = Theme.Over(Theme.BgPanel, Theme.Amber, homable ? .2 : .1),
                    TextN = Theme.Amber, TextH = Theme.Amber
                };
                _axisChip[i].Click += (a, b) =>
                {
                    if (!_m.AxisHomeSupported(axis)) { Beep(); return; }
                    DoHomeAxis(axis);
                };
                // The chip is square, with side min(44, orH−12), centred in the row. For orH 58
                // the side is 44 and the top offset is (58−12−44)/2+2 = 3.
                HB(_axisChip[i], 112, ry + (orH - 12 - Math.Min(44, orH - 12)) / 2 + 2, Math.Min(44, orH - 12), Math.Min(44, orH - 12), driftPx);
                _dro[i] = Lbl(170, ry + 2, 142, orH - 22, droPx, "0.000", Theme.TextDro, 600, 0, HAlign.Left, true);
                _droSub[i] = Lbl(170, ry + orH - 22, 142, 16, 11, "", Theme.TextMutedC, 500, 0, HAlign.Left, true);
                // The axis at index 2 starts with a 10.000 target. All other axes start at 0.000.
                _target[i] = new DarkTextBox { Text = (i == 2 ? "10.000" : "0.000") };
                // The 34 px target box is centred like the chip. For orH 58 it sits (58−12−34)/2+2
                // = 8 px below the row top.
                Place(_target[i], 318, ry + (orH - 12 - 34) / 2 + 2, 86, 34, 15);
                var zb = HelmButton.AmberTint("ZERO");
                // Each per-axis button passes a single-bit mask. Axis 2, for example, sends 1<<2 =
                // 4.
                zb.Click += (a, b) => DoZeroConfirmless(1 << axis);
                HB(zb, 410, ry + 4, 70, orH - 14, 11);
                var sb = HelmButton.Grey("SET");
                sb.Click += (a, b) => DoSetZero(1 << axis, false);
                HB(sb, 486, ry + 4, 70, orH - 14, 11);
                var gb = HelmButton.Grey("GO");
                gb.Click += (a, b) => DoGoAxes(1 << axis);
                HB(gb, 562, ry + 4, 70, orH - 14, 11);
            }

            // Combined XY and all-axes rows below the axis rows. The
            // all-axes caption reads "XYZ" on a 3-axis machine.
            int xyY = rows + _axes * orH;
            int allY = xyY + rowH;
            Lbl(150, xyY, 240, rowH, 10, "XY   ·   COMBINED", Theme.TextFaint, 700, 2, HAlign.Right, false);
            var zxy = HelmButton.AmberTint("ZERO XY");
            // Mask 3 has bits 0 and 1 set, so the XY row acts on the axes at indices 0 and 1.
            zxy.TextPx = 10; zxy.Click += (a, b) => DoZeroConfirmless(3);
            HB(zxy, 410, xyY + 4, 70, rowH - 10, 10);
            var sxy = HelmButton.Grey("SET XY");
            sxy.Click += (a, b) => DoSetZero(3, false);
            HB(sxy, 486, xyY + 4, 70, rowH - 10, 10);
            var gxy = HelmButton.Grey("GO XY");
            gxy.Click += (a, b) => DoGoAxes(3);
            HB(gxy, 562, xyY + 4, 70, rowH - 10, 10);

            // With exactly three axes, ALL AXES and XYZ are the same set, so the caption says XYZ.
            // With four or more it says ALL.
            string allWord = _axes <= 3 ? "XYZ" : "ALL";
            Lbl(150, allY, 240, rowH, 10, allWord + "   ·   ALL AXES", Theme.TextFaint, 700, 2, HAlign.Right, false);
            var zall = HelmButton.AmberOutline("ZERO " + allWord);
            zall.Click += (a, b) =>
            {
                // Only the all-axes ZERO asks for confirmation, and it then passes true to
                // DoSetZero. The per-axis and XY ZERO buttons go through DoZeroConfirmless, and
                // every SET button passes false.
                if (HelmDialog.Confirm(this, "TORVEFEN — ZERO", "Zero all axes?",
                        "The work offsets on every axis will be set so the current position reads 0.000. "
                        + "No axis moves.", "OK", HelmDialog.Tone.Warn))
                    DoSetZero(allMask, true);
            };
            HB(zall, 410, allY + 4, 70, rowH - 10, 10);
            var sall = HelmButton.Grey("SET " + allWord);
            sall.Click += (a, b) => DoSetZero(allMask, false);
            HB(sall, 486, allY + 4, 70, rowH - 10, 10);
            var gall = HelmButton.Grey("GO " + allWord);
            gall.Click += (a, b) => DoGoAxes(allMask);
            HB(gall, 562, allY + 4, 70, rowH - 10, 10);

            // ---- JOG card ----
            int jcY = PosB + 1;
            SectionHeader(112, jcY + 14, "JOG", 120);
            Lbl(400, jcY + 10, 120, 30, 11, "SPEED", Theme.TextMutedC, 500, 2, HAlign.Right, false);
            _lblJogPct = Lbl(526, jcY + 4, 106, 40, 22, "", Theme.Amber, 600, 0, HAlign.Right, true);
            _lblJogCap = Lbl(246, jcY + 12, 146, 26, 12, "", Theme.Amber, 600, .5f, HAlign.Right, true);
            _jogSlider = new FlatSlider { Accent = Theme.Amber };
            // The slider is configured before RecomputeJog is attached. Any ValueChanged raised
            // during configuration therefore does not reach RecomputeJog.
            ConfigureJogSlider();
            _jogSlider.ValueChanged += (a, b) => RecomputeJog();
            Place(_jogSlider, 112, jcY + 52, 520, 32, 0);

            // STEP · OFF — latch left of the step-size segments.
            _btnStepMode = new HelmButton
            {
                Text = "STEP · OFF", Weight = 700, SpacingEm = 1,
                BackN = Theme.BgControl, BackH = Theme.BgControlHover,
                TextN = Theme.TextMutedC, TextH = Theme.TextSecondary,
                BorderN = Theme.BorderCol2, BorderH = Theme.BorderCol2,
                LatchBack = Theme.Over(Theme.BgPanel, Theme.Amber, .12),
                LatchText = Theme.Amber,
                LatchBorder = Theme.Over(Theme.BgPanel, Theme.Amber, .5)
            };
            // Active jogs are released before the pad buttons are resynced. This way no pad press
            // started in one mode carries over into the other.
            _btnStepMode.Click += (a, b) => { _stepJogMode = !_stepJogMode; ReleaseAllJogs(); SyncStepButtons(); };
            HB(_btnStepMode, 112, jcY + RunH, 120, 44, 11);
            _stepSeg = new SegmentedToggle
            {
                Items = StepLabels(), SelectedIndex = _stepIndex, UseOswald = true,
                TextPx = 12, Weight = 600, TrackColor = Theme.BgControl
            };
            // The segment index is stored as _stepIndex and is also the index into the StepLabels
            // array.
            _stepSeg.ItemClicked += i => { _stepIndex = i; SyncStepButtons(); };
            Place(_stepSeg, 240, jcY + RunH, 392, 44, 0);

            // D-pad + Z columns + touch-off, vertically centred in the gap
            // above the hint line.
            int dpadR = jcY + 154;
            int actCx = 952;
            // actCx is used as a y value, the top of the hint line at the bottom of the card. The
            // 198 px pad block (three 62 px rows plus two 6 px gaps) is centred in the space
            // between dpadR and 14 px above that line, and it never sits above dpadR. With dpadR
            // at 700: (952−14−700−198)/2 = 20, so actY = 720.
            int actY = dpadR + Math.Max(0, (actCx - 14 - dpadR - 198) / 2);
            // The XY pads form a 3×3 grid with a 68 px pitch and an empty centre cell. Label-less
            // calls are the four diagonals, and each pad's direction is given by its dirX and dirY
            // signs.
            AddPad(112, actY, 62, 62, -1, 1);
            AddPad(180, actY, 62, 62, 0, 1, "Y+");
            AddPad(248, actY, 62, 62, 1, 1);
            AddPad(112, actY + 68, 62, 62, -1, 0, "X-");
            AddPad(248, actY + 68, 62, 62, 1, 0, "X+");
            AddPad(112, actY + 136, 62, 62, -1, -1);
            AddPad(180, actY + 136, 62, 62, 0, -1, "Y-");
            AddPad(248, actY + 136, 62, 62, 1, -1);

            // Axes beyond the third add one vertical column each. Three axes gives 1 column 72 px
            // wide, and five axes gives 3 columns 58 px wide.
            int nZ = 1 + Math.Max(0, _axes - 3);
            int zBase = 324;
            int zW = nZ == 1 ? 72 : 58;
            for (int zi = 0; zi < nZ; zi++)
            {
                int zx = zBase + zi * (zW + 6);
                // Both branches give 2 + zi, so column zi drives the axis at index 2 + zi.
                int ax = zi == 0 ? 2 : 2 + zi; // Z, A…(space-limited)
                string zn = HelmSettings.AxisNames[ax];
                AddPadZ(zx, actY, zW, RunH, ax, 1, zn + "+");
                AddPadZ(zx, actY + 102, zW, RunH, ax, -1, zn + "-");
            }

            // padsEnd is the right edge of the last vertical column plus 8 px. It is 324 + 78 + 8
            // = 410 for one column and 524 for three.
            int padsEnd = zBase + nZ * (zW + 6) + 8;
            _stickXY = new JogStickControl();
            _stickXY.DeflectionChanged += OnStickXY;
            // The 128 px stick is centred on the pad grid. The grid spans x 112..310 and
            // actY..actY+198, so both centres are at x 211 and actY+99.
            Place(_stickXY, 112 + 35, actY + 35, 128, 128, 0);
            _stickZ = new JogStickControl { Vertical = true };
            _stickZ.DeflectionChanged += OnStickZ;
            Place(_stickZ, padsEnd, actY, 60, 198, 0);

            int tbx = padsEnd + 74;
            _btnTouchOff = HelmButton.GreyOutline("Z TOUCH OFF");
            _btnTouchOff.SpacingEm = 1;
            _btnTouchOff.LatchBack = Theme.Over(Theme.BgPanel, Theme.Amber, .16);
            _btnTouchOff.LatchText = Theme.Amber;
            _btnTouchOff.LatchBorder = Theme.Over(Theme.BgPanel, Theme.Amber, .55);
            _btnTouchOff.Click += (a, b) => DoZTouchOff();
            // The touch-off buttons take the width from tbx to the card edge at 632. One vertical
            // column leaves 632 − 484 = 148 px, and three columns leave only 632 − 598 = 34 px.
            HB(_btnTouchOff, tbx, actY, 632 - tbx, RunH, 11);
            var tpb = HelmButton.GreyOutline("TOOL PROBE");
            tpb.SpacingEm = 1; tpb.Click += (a, b) =>
            {
                // The slot is read at click time from _snap. Any value of zero or below stops the
                // probe with an alert before RunToolProbe is called.
                int id = _snap.ToolSlot;
                if (id <= 0) { AlertRun("Tool probe", "No tool slot is active — load/select the tool first (TOOLS screen)."); return; }
                RunToolProbe(id);
            };
            HB(tpb, tbx, actY + 102, 632 - tbx, RunH, 11);

            Lbl(112, actCx, 520, 18, 11, "Hold to jog — release stops motion. Continuous mode obeys the dead-man rule.",
                Theme.TextMutedC, 400, .5f, HAlign.Left, false);

            // ---- Right column: toolpath viewer ----
            _viewer = new ToolpathControl();
            _viewer.ShowMoveArrows = false; // off by default
            // The viewer's top-left falls in the right column above TpB. The tint pass skips the
            // viewer, so the column background comes from the viewer itself.
            Place(_viewer, ColRX, ContentY, ColRW, 513, 0);
            // TOOLPATH section header.
            var tph = SectionHeader(669, 79, "TOOLPATH", 140);
            // The header bar carries no fill; the column owns the background.
            tph.BackN = Color.Empty;
            _viewSeg = new SegmentedToggle
            {
                Items = new[] { "ISO", "TOP", "FRONT", "SIDE", "FIT", "PERSP" },
                SelectedIndex = 0, TextPx = 12, Weight = 600, TrackColor = Theme.Over(Theme.BgPanelDeep, Theme.BgElement, .9)
            };
            _viewSeg.ItemClicked += OnViewButton;
            Place(_viewSeg, 1384, 77, 362, 34, 0);
            _btnViewOpts = HelmButton.Grey("VIEW");
            _btnViewOpts.Icon = Glyph.CaretDown;
            _btnViewOpts.IconSize = 10;
            _btnViewOpts.BackN = Theme.Over(Theme.BgPanelDeep, Theme.BgElement, .9);
            _btnViewOpts.BorderN = Theme.BorderCol2;
            _btnViewOpts.BorderH = Theme.BorderCol2;
            _btnViewOpts.Click += (a, b) => OpenViewOptions();
            HB(_btnViewOpts, 1752, 77, 66, 34, 11);
            _btnClearPath = HelmButton.Grey("CLEAR");
            _btnClearPath.BackN = Theme.Over(Theme.BgPanelDeep, Theme.BgElement, .9);
            _btnClearPath.BorderN = Theme.BorderCol2;
            _btnClearPath.BorderH = Theme.BorderCol2;
            // CLEAR calls ClearPath on the viewer. Nothing else in this layout happens on that
            // click.
            _btnClearPath.Click += (a, b) => _viewer.ClearPath();
            HB(_btnClearPath, 1824, 77, 80, 34, 11);

            // RUNNING — pulsing overlay chip over the toolpath preview.
            _runChip = new HelmButton
            {
                Text = "", IsLabel = true, UseOswald = true, Weight = 400, SpacingEm = 0,
                BackN = Theme.Over(Theme.BgPanelDeep, Theme.RunGreen, .12),
                TextN = Theme.RunGreenLight,
                Icon = Glyph.StopSquare, IconSize = 7,
                IconColor = Theme.RunGreen, IconPulse = true, Visible = false
            };
            // The run chip starts hidden and has empty text, so something else has to fill it in
            // and show it.
            HB(_runChip, 1560, 534, 344, 30, 12);

            // ---- PROGRAM card ----
            int pcY = 579;
            SectionHeader(669, pcY + 12, "PROGRAM", 108);
            _lblFileInfo = Lbl(789, pcY + 12, 420, 22, 12, "no program loaded", Theme.TextMutedC, 400, 0, HAlign.Left, true);
            // Fixture chip beside the file info; hidden by default.
            _fileFixChip = new HelmButton
            {
                UseOswald = true, Weight = 600, SpacingEm = .5f,
                BackN = Theme.BgElement, BackH = Theme.BgControlHover,
                TextN = Theme.TextSecondary, TextH = Theme.TextPrimary,
                Align = HAlign.Left, Visible = false
            };
            _fileFixChip.Click += (a, b) => DoPickFixture();
            HB(_fileFixChip, 1215, pcY + 8, 150, 30, 11);
            var bnew = HelmButton.Grey("NEW"); bnew.Click += (a, b) => DoNew();
            HB(bnew, 1372, pcY + 6, 56, 34, 10);
            var bopen = HelmButton.Grey("OPEN"); bopen.Click += (a, b) => DoOpen();
            HB(bopen, 1434, pcY + 6, 62, 34, 10);
            var bsave = HelmButton.Grey("SAVE"); bsave.Click += (a, b) => DoSave(false);
            HB(bsave, 1502, pcY + 6, 62, 34, 10);
            var brew = HelmButton.Grey("REWIND"); brew.Click += (a, b) => DoRewind();
            HB(brew, 1570, pcY + 6, 74, 34, 10);
            var bstep = HelmButton.Grey("STEP"); bstep.Click += (a, b) => DoSingleStep();
            HB(bstep, 1650, pcY + 6, 58, 34, 10);
            // FROM LINE — run the program from a chosen line.
            _btnRunFrom = new HelmButton
            {
                Text = "FROM LINE", Weight = 700, SpacingEm = 1,
                BackN = Theme.Over(Theme.BgPanel, Theme.Amber, .1),
                BackH = Theme.Over(Theme.BgPanel, Theme.Amber, .18),
                TextN = Theme.Amber, TextH = Theme.Amber,
                BorderN = Theme.Over(Theme.BgPanel, Theme.Amber, .35),
                BorderH = Theme.Over(Theme.BgPanel, Theme.Amber, .5)
            };
            _btnRunFrom.Click += (a, b) => DoRunFromLine();
            HB(_btnRunFrom, 1812, pcY + 6, 92, 34, 10);

            _editor = new GCodeEditor();
            // The editor's height is whatever is left between the program header and PrgB, after
            // 34 px and 42 px are kept free for the MDI row and the progress strip below it.
            Place(_editor, 659, pcY + 46, 1261, PrgB - (pcY + 46) - 34 - 42, 0);

            // MDI row at y 847..885
            int mdY = 847;
            Lbl(669, mdY + 2, 44, 34, 12, "MDI", Theme.TextLabel, 700, 2, HAlign.Left, false);
            _mdiBox = new DarkTextBox { TextAlign = HorizontalAlignment.Left };
            // Key handling, including the history keys named in the caption, lives in OnMdiKey.
            // SEND and KEYPAD go to separate handlers.
            _mdiBox.KeyDown += OnMdiKey;
            Place(_mdiBox, 717, mdY, 632, 38, 15);
            _mdiSend = new HelmButton
            {
                Text = "SEND", Weight = 700, SpacingEm = 2,
                BackN = Theme.Over(Theme.BgPanel, Theme.RunGreen, .12),
                BackH = Theme.Over(Theme.BgPanel, Theme.RunGreen, .2),
                TextN = Theme.RunGreenLight, TextH = Theme.RunGreenLight,
                BorderN = Theme.Over(Theme.BgPanel, Theme.RunGreen, .35),
                BorderH = Theme.Over(Theme.BgPanel, Theme.RunGreen, .5)
            };
            _mdiSend.Click += (a, b) => DoMdiSendFromBox();
            HB(_mdiSend, 1355, mdY, 90, 38, 11);
            _mdiPad = HelmButton.Grey("KEYPAD");
            _mdiPad.Click += (a, b) => DoOpenMdiPad();
            HB(_mdiPad, 1451, mdY, 90, 38, 11);
            Lbl(1555, mdY + 2, 349, 34, 11, "MDI = one G-code line, runs now · ↑↓ history", Theme.TextMutedC, 400, .5f, HAlign.Left, false);

            // progress strip
            _progress = new ProgressStrip();
            Place(_progress, 669, 889, 1235, 30, 0);

            // ---- OVERRIDES: feed, rapid, spindle ----
            int ovW = 421;
            BuildOverrideCell(ColRX, OvY, ovW, "FEED", "MAX 300%", Theme.FeedCyan,
                out _feedSlider, out _lblFeedVal, out _lblFeedActual, ResetFeed);
            // The feed override runs from 0.1 to 3, which is 10 % to 300 %, matching the MAX 300%
            // caption. It starts at 1, with the tick at 100 %.
            _feedSlider.SetFlatLinear(0.1, 3, 0);
            _feedSlider.Value = 1;
            _feedSlider.TickValue = 1;
            _feedSlider.ValueChanged += (a, b) => ApplyFeedPercent(_feedSlider.Value);

            // The three cells are ovW wide with 1 px seams. The spindle cell's width is whatever
            // is left up to x 1920.
            BuildOverrideCell(ColRX + ovW + 1, OvY, ovW, "RAPID", "MAX 100%", Theme.RapidViolet,
                out _rapidSlider, out _lblRapidVal, out _lblRapidActual,
                () => { _rapidSlider.Value = Math.Min(1, _cfg.MaxRapidFRO); _m.SetRapidOverride(_rapidSlider.Value); });
            _rapidSlider.SetFlatLinear(0.1, 1, 0);
            _rapidSlider.Value = 1;
            _rapidSlider.ValueChanged += (a, b) =>
            {
                // Each change is clamped to MaxRapidFRO and rounded to two decimals before it is
                // sent. With a limit of 0.8, a slider value of 0.937 becomes 0.8. With a limit of
                // 1, it becomes 0.94.
                double capped = Math.Min(_rapidSlider.Value, _cfg.MaxRapidFRO);
                _rapidSlider.Value = Math.Round(capped * 100) / 100;
                _m.SetRapidOverride(_rapidSlider.Value);
            };

            BuildOverrideCell(ColRX + 2 * (ovW + 1), OvY, 1920 - (ColRX + 2 * (ovW + 1)), "SPINDLE",
                "MAX " + _cfg.SpindleMaxRpm.ToString("N0", CultureInfo.InvariantCulture), Theme.Amber,
                out _spindleSlider, out _lblSpindleVal, out _lblSpindleActual, ResetSpindle);
            _spindleSlider.SetFlatLinear(0, _cfg.SpindleMaxRpm, 100);
            // The spindle slider starts at 12000 rpm, or at SpindleMaxRpm if that is lower.
            _spindleSlider.Value = Math.Min(12000d, _cfg.SpindleMaxRpm);
            // Spindle speed is sent only when a value is committed, unlike feed and rapid, which
            // are applied on every ValueChanged.
            _spindleSlider.ValueCommitted += (a, b) => ApplySpindleRpm(_spindleSlider.Value);

            // ============================================================
            // Run bar: user action cards, CYCLE START, STOP and TOOL CHANGE,
            // then the spindle/aux toggles and the E-stop at the right.
            int rowY = RunY;

            // rcards holds caption and action pairs. rcardIdx is a parallel list of configured
            // button indices, and the two lists must stay the same length and order.
            var rcards = new List<System.Collections.Generic.KeyValuePair<string, Action>>();
            var rcardIdx = new List<int>();
            rcards.Add(new System.Collections.Generic.KeyValuePair<string, Action>("HOME", () =>
            {
                // HomingSupported is checked on each click, not when the card is built.
                if (_m.HomingSupported) DoHomeAll(); else DoHomeUnconfigured();
            }));
            // The built-in HOME card has index -1, which keeps it apart from the configured button
            // indices.
            rcardIdx.Add(-1);
            foreach (var ab in _cfg.NamedButtons())
            {
                int fi = ab.Index;
                rcards.Add(new System.Collections.Generic.KeyValuePair<string, Action>(
                    ab.Name.ToUpperInvariant(),
                    () => InvokeActionButton(fi)));
                rcardIdx.Add(ab.Index);
            }
            // At most seven cards are kept, HOME plus up to six named buttons. Both lists are
            // trimmed together so that they stay aligned.
            if (rcards.Count > 7) { rcards.RemoveRange(7, rcards.Count - 7); rcardIdx.RemoveRange(7, rcardIdx.Count - 7); }

            // Spindle / Dir sizing
            int estopX = 1662;
            // A negative BitLight means no light output. That removes the LIGHT toggle and
            // switches the toggles from 88 px with 6 px gaps to RunH-sized with 10 px gaps.
            bool hasLU = _cfg.BitLight >= 0;
            int spindleWU = hasLU ? 88 : RunH;
            int spindleHU = hasLU ? 88 : RunH;
            int modeGapU = hasLU ? 6 : 10;

            // The toggle area holds SPINDLE, DIR, VACUUM and DUST, plus LIGHT when configured,
            // with a gap between each pair. With a light that is 5×88 + 4×6 = 464 px.
            int modesAreaWU = spindleWU + modeGapU + spindleHU + modeGapU + spindleWU + modeGapU + spindleWU + (hasLU ? modeGapU + spindleWU : 0);

            // The toggles end 10px left of the E-stop; the run buttons
            // stack leftward from the seam.
            int modesX0 = estopX - 10 - modesAreaWU;
            _runSeamX = modesX0 - 14;
            int tcW = 224;
            int tcXU = _runSeamX - 14 - tcW;
            int stopW = 146;
            int stopXU = tcXU - 12 - stopW;
            int pX = 110;
            int gap = 10;
            // The layout runs right to left from the E-stop at 1662. With a light configured: the
            // toggles start at 1662−10−464 = 1188, the seam is at 1174, TOOL CHANGE at 936, STOP
            // at 778, and 778−12−110 = 656 px are left for the cards and CYCLE START.
            int availW = stopXU - 12 - pX;

            // PackRunBar gets the card count and free width. It returns the CYCLE START width, the
            // card width, whether the cards wrap to two rows, and the number of columns per row.
            PackRunBar(rcards.Count, availW, out int goW, out int cardW, out bool twoRows, out int colsPerRow);

            for (int n = 0; n < rcards.Count; n++)
            {
                var c = rcards[n];
                Action onClick = c.Value;
                // The first card, always HOME, is green. Named buttons are amber.
                var b = n == 0 ? HelmButton.GreenAction(c.Key) : HelmButton.AmberAction(c.Key);
                b.SpacingEm = twoRows || cardW < RunH ? 1 : 2;
                b.Click += (a, e) => onClick();
                // _userRunButtonIdx and _userRunButtons grow together, so entry n of one matches
                // entry n of the other. HOME is recorded as -1.
                _userRunButtonIdx.Add(n == 0 ? -1 : rcardIdx[n]);
                // In two-row mode the buttons are 28 px tall on a 32 px pitch. For example, card 5
                // with 4 columns lands in column 1 of row 1.
                if (twoRows)
                    HB(b, pX + (n % colsPerRow) * (cardW + gap), rowY + 18 + (n / colsPerRow) * 32,
                        cardW, 28, 10);
                else
                    HB(b, pX + n * (cardW + gap), rowY + 18, cardW, 60, cardW < RunH ? 11 : 13);
                _userRunButtons.Add(b);
            }

            // CYCLE START begins right after the last card column. In two-row mode that is after
            // colsPerRow columns, not after every card.
            int goXU = pX + (twoRows ? colsPerRow : rcards.Count) * (cardW + gap);

            // Wind slider — only when the machine supports it; placed in
            // free space beside the run cards.
            if (_m.WindSupported)
            {
                // The wind slider, 182 px wide, is placed in the first spot that fits. The first
                // choice is just left of STOP, if that clears CYCLE START by 12 px. The second is
                // just left of CYCLE START, if that stays right of pX. Otherwise it goes directly
                // right of CYCLE START.
                int wcX = stopXU - 12 - 182 >= goXU + goW + 12 ? stopXU - 12 - 182
                    : (goXU - 12 - 182 >= pX ? goXU - 12 - 182 : goXU + goW + 12);
                _windSlider = new WindSlider { Visible = false };
                _windSlider.Deflection += OnWindDeflection;
                Place(_windSlider, wcX, rowY + 18, 182, 60, 0);
                // The slider is brought forward because the last placement choice can overlap
                // other run-bar controls.
                _windSlider.BringToFront();
            }

            // CYCLE START — green, with a glow.
            _btnGo = new HelmButton
            {
                Text = "CYCLE START", Weight = 700, SpacingEm = 2,
                BackN = Theme.RunGreen,
                BackH = Theme.RunGreen,
                TextN = Theme.OnGreen, TextH = Theme.OnGreen,
                BorderN = Theme.RunGreenLight,
                BorderH = Theme.RunGreenLight,
                Icon = Glyph.Play, IconSize = 15, IconColor = Theme.OnGreen,
                GlowColor = Theme.RunGreen, GlowStrength = 0.75f, GlowRadius = 26
            };
            _btnGo.Click += (a, b) => DoCycleStart();
            // CYCLE START is BarH tall and 2 px higher than its neighbours. Its text drops from 16
            // to 14 px when it is narrower than 240 px.
            HB(_btnGo, goXU, rowY + 16, goW, BarH, goW < 240 ? 14 : 16);
            // _glowButtons collects the run-bar buttons that have a glow, here CYCLE START and
            // TOOL CHANGE.
            _glowButtons.Add(_btnGo);
            _btnStop = new HelmButton
            {
                Text = "STOP", Weight = 700, SpacingEm = 2,
                BackN = Theme.Over(Theme.BgPanelDeep, Theme.Red, .1),
                BackH = Theme.Over(Theme.BgPanelDeep, Theme.Red, .2),
                BorderN = Theme.Over(Theme.BgPanelDeep, Theme.Red, .4),
                BorderH = Theme.Over(Theme.BgPanelDeep, Theme.Red, .4),
                TextN = Theme.RedSoft, TextH = Theme.RedSoft,
                Icon = Glyph.StopSquare, IconSize = 12, IconColor = Theme.RedSoft
            };
            _btnStop.Click += (a, b) => DoStop();
            HB(_btnStop, stopXU, rowY + 18, stopW, 60, 13);

            _btnToolChange = new HelmButton
            {
                Text = "TOOL CHANGE", Weight = 700, SpacingEm = 2,
                BackN = Theme.BgElement,
                BackH = Theme.BgElement,
                TextN = Theme.FromHex("4A4F57"), TextH = Theme.FromHex("4A4F57"),
                BorderN = Theme.BorderCol2, BorderH = Theme.BorderCol2,
                LatchBack = Theme.Over(Theme.BgPanelDeep, Theme.Amber, .14), LatchText = Theme.Amber,
                LatchBorder = Theme.Over(Theme.BgPanelDeep, Theme.Amber, .55),
                GlowColor = Theme.Amber, GlowRadius = 18
            };
            _btnToolChange.Click += (a, b) => DoToolChangeAck();
            HB(_btnToolChange, tcXU, rowY + 18, tcW, 60, 13);
            _glowButtons.Add(_btnToolChange);

            // modesX is a running cursor. Each toggle moves it right by its own width plus the
            // gap, in the same order that modesAreaWU adds them up.
            int modesX = modesX0;
            _togSpindle = new AuxToggle { Label = "SPINDLE" };
            _togSpindle.Click += (a, b) => DoSpindleToggle();
            Place(_togSpindle, modesX, rowY + 18, spindleWU, 60, 0);
            modesX += spindleWU + modeGapU;

            // CW/CCW chip with a DIR sublabel; flips the spindle direction.
            _dirChip = new HelmButton
            {
                Text = "CW", Weight = 700, SpacingEm = .5f, UseOswald = true,
                BackN = Theme.BgElement, BackH = Theme.BgControlHover,
                TextN = Theme.TextMutedC, TextH = Theme.TextSecondary,
                BorderN = Theme.BorderCol2, BorderH = Theme.BorderCol,
                LatchBack = Theme.Over(Theme.BgPanelDeep, Theme.Amber, .16),
                LatchText = Theme.Amber,
                LatchBorder = Theme.Over(Theme.BgPanelDeep, Theme.Amber, .55),
                SubText = "DIR", SubPx = 10
            };
            _dirChip.Click += (a, b) => DoSpindleDirToggle();
            HB(_dirChip, modesX, rowY + 18, spindleHU, 60, 13);
            modesX += spindleHU + modeGapU;

            _togVacuum = new AuxToggle { Label = "VACUUM" };
            // Vacuum, dust and light each write the opposite of the last value seen for their bit
            // (_lastVacuum, _lastDust, _lastLight), not of the button's own state.
            _togVacuum.Click += (a, b) => _m.SetIoBit(_cfg.BitVacuum, !_lastVacuum);
            Place(_togVacuum, modesX, rowY + 18, spindleWU, 60, 0);
            modesX += spindleWU + modeGapU;

            _togDust = new AuxToggle { Label = "DUST" };
            _togDust.Click += (a, b) => _m.SetIoBit(_cfg.BitDust, !_lastDust);
            Place(_togDust, modesX, rowY + 18, spindleWU, 60, 0);
            modesX += spindleWU + modeGapU;

            if (hasLU)
            {
                _togLight = new AuxToggle { Label = "LIGHT" };
                _togLight.Click += (a, b) => _m.SetIoBit(_cfg.BitLight, !_lastLight);
                Place(_togLight, modesX, rowY + 18, spindleWU, 60, 0);
            }

            // E-stop at the right end of the run bar.
            _btnEStop = new EStopControl();
            _btnEStop.Click += (a, b) => DoEStop();
            // The E-stop uses the same 1662 as estopX. The toggle area was sized against that
            // edge, so the two values must move together.
            Place(_btnEStop, 1662, rowY + 2, 250, 92, 0);
            // Z-order: the toolpath header controls, run chip and banner
            // sit above the viewer and content.
            tph.BringToFront();
            _viewSeg.BringToFront();
            _btnViewOpts.BringToFront();
            _btnClearPath.BringToFront();
            _runChip.BringToFront();
            _banner.BringToFront(); // the amber alarm band rides over the content

            // Card tint: each control takes the background of the panel
            // it sits in.
            foreach (var ly in _layout)
            {
                // These four large controls keep their own background. Each of the other controls
                // recorded in _layout is tinted.
                if (ly.C == _rail || ly.C == _viewer || ly.C == _editor || ly.C == _banner)
                    continue;
                // The tint depends only on the control's top-left corner. Above BarH it gets the
                // app background, at or below ContentB the deep panel, and in the right column
                // above TpB also the deep panel. Everything else gets the normal panel colour.
                Color tint = ly.R.Y < BarH ? Theme.BgApp
                    : ly.R.Y >= ContentB ? Theme.BgPanelDeep
                    : (ly.R.X >= ColRX && ly.R.Y < TpB ? Theme.BgPanelDeep : Theme.BgPanel);
                ly.C.BackColor = tint;
            }
        }

        /// <summary>One XY jog pad: press jogs (or steps) along its direction, release stops.
        /// Unlabelled pads are the diagonals.</summary>
        void AddPad(int x, int y, int w, int h, int dirX, int dirY, string label = null)
        {
            // A null label becomes empty text. That is how the diagonal pads end up with no
            // caption.
            var b = new JogPadButton { DirX = dirX, DirY = dirY, Text = label ?? "" };
            WirePad(b, x, y, w, h);
        }

        /// <summary>One vertical jog pad for <paramref name="axis"/> (Z, A…); its direction rides
        /// in DirY like the XY pads.</summary>
        void AddPadZ(int x, int y, int w, int h, int axis, int dir, string label)
        {
            // Vertical pads set IsZ and Axis and reuse DirY for the sign (+1 up, −1 down). DirX is
            // not set here.
            var b = new JogPadButton { IsZ = true, Axis = axis, DirY = dir, Text = label ?? "" };
            WirePad(b, x, y, w, h);
        }

        /// <summary>
        /// Only the left mouse button starts or stops a jog. Each pad is also added to _padButtons,
        /// the collection that all pads are registered in.
        /// </summary>
        void WirePad(JogPadButton b, int x, int y, int w, int h)
        {
            b.MouseDown += (a, e) => { if (e.Button == MouseButtons.Left) PadDown(b); };
            b.MouseUp += (a, e) => { if (e.Button == MouseButtons.Left) PadUp(b); };
            Place(b, x, y, w, h, 0);
            _padButtons.Add(b);
        }

        /// <summary>The axis a vertical pad drives.</summary>
        int VertAxisOf(JogPadButton b) { return b.Axis; }

        /// <summary>The four step sizes in the display unit, as the step segments read them.</summary>
        string[] StepLabels()
        {
            // Always four labels are returned, whatever StepSizesDisplay returns. Missing entries
            // become empty strings, and entries past the fourth are dropped.
            double[] steps = _cfg.StepSizesDisplay();
            var labels = new string[4];
            for (int i = 0; i < 4; i++)
                labels[i] = i < steps.Length ? steps[i].ToString("0.####", CultureInfo.InvariantCulture) : "";
            return labels;
        }

        /// <summary>One override cell of the bottom row: title and live value on the left, the
        /// actual rate and the slider in the middle, the MAX caption and a RESET on the right.</summary>
        void BuildOverrideCell(int x, int y, int w, string title, string maxCap, Color accent,
            out FlatSlider s, out HelmButton valueLbl, out HelmButton actualLbl, Action reset)
        {
            // In a cell w px wide, the title and value sit in the left 112 px. The actual-rate
            // label is w−302 px wide, the slider w−196 px from x+112, and RESET 64 px at the
            // right. For w 421 the slider is 225 px and RESET starts at x+345.
            Lbl(x + 16, y + 6, 90, 18, 11, title, Theme.TextLabel, 700, 2, HAlign.Left, false);
            valueLbl = Lbl(x + 16, y + 24, 90, 32, 20, "", accent, 600, 0, HAlign.Left, true);
            actualLbl = Lbl(x + 112, y + 4, w - 112 - 190, 20, 11, "", Theme.TextMutedC, 500, .5f, HAlign.Left, true);
            Lbl(x + w - 186, y + 4, 174, 20, 10, maxCap, Theme.TextFaint, 600, .5f, HAlign.Right, false);
            s = new FlatSlider { Accent = accent };
            Place(s, x + 112, y + 26, w - 112 - 84, 28, 0);
            var rb = HelmButton.Grey("RESET");
            // reset is the caller's action, invoked on each click. Feed and spindle pass their
            // reset methods, and rapid passes its own lambda.
            rb.Click += (a, b) => reset();
            HB(rb, x + w - 76, y + 26, 64, 28, 10);
        }
    }
}
