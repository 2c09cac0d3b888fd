using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using TorveFen.Controls;
using TorveFen.GCode;
using TorveFen.Pendant;
#pragma warning disable 169
#pragma warning disable 414

namespace TorveFen
{
    public partial class MainForm : Form
    {
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The desk behind all panels and the seams between groups.
            Graphics g = e.Graphics;
            g.Clear(Theme.BgApp);
            // Below 100 px of width, only the plain background is drawn. The panel geometry is
            // laid out in fixed design units through S(), so it is skipped when the window is this
            // narrow.
            if (ClientRectangle.Width < 100) return;
            using (SolidBrush seam = new SolidBrush(Theme.Seam))
            using (SolidBrush panel = new SolidBrush(Theme.BgPanel))
            using (SolidBrush deep = new SolidBrush(Theme.BgPanelDeep))
            {
                g.FillRectangle(seam, S(92), S(63), S(1828), Math.Max(1, S(1)));
                g.FillRectangle(seam, S(92), S(65), S(1828), S(917));

                g.FillRectangle(panel, S(92), S(65), S(560), S(PosH));
                g.FillRectangle(panel, S(92), S(PosB + 1), S(560), S(ContentB - PosB - 1));

                g.FillRectangle(deep, S(653), S(65), S(1267), S(513));
                g.FillRectangle(panel, S(653), S(579), S(1267), S(342));

                int cw = 421;
                g.FillRectangle(panel, S(653), S(922), S(cw), S(60));
                g.FillRectangle(panel, S(ColRX + cw + 1), S(922), S(cw), S(60));
                g.FillRectangle(panel, S(ColRX + 2 * (cw + 1)), S(922), S(ColRW - 2 * (cw + 1)), S(60));

                g.FillRectangle(seam, S(92), S(983), S(1828), Math.Max(1, S(1)));
                g.FillRectangle(deep, S(92), S(984), S(1828), S(96));

                // Per-axis divider hairlines inside the DRO panel, between the
                // stacked readouts, plus one rule across the centre column.
                using (SolidBrush tick = new SolidBrush(Theme.BgControl))
                {
                    int droTop = 121;
                    int gap = 44;
                    int avail = PosH - (droTop - ContentY) - 2 * gap - 14;
                    int rowH = Math.Min(58, avail / Math.Max(3, _axes));
                    for (int ai = 0; ai < _axes; ai++)
                    {
                        int y = droTop + (ai + 1) * rowH - 1;
                        g.FillRectangle(tick, S(112), S(y), S(520), Math.Max(1, S(1)));
                    }
                    g.FillRectangle(tick, S(653), S(623), S(1267), Math.Max(1, S(1)));
                }

                // Header cut, and the seam beside a RUN chip when one is shown.
                g.FillRectangle(seam, S(304), S(18), Math.Max(1, S(1)), S(28));
                if (_runSeamX > 0)
                    g.FillRectangle(seam, S(_runSeamX), S(1006), Math.Max(1, S(1)), S(52));
            }
            // Soft status halos around the glowing buttons and aux toggles.
            foreach (Controls.HelmButton hb in _glowButtons)
            {
                if (!hb.Visible) continue;
                Color hc; float ha; int hr; hb.GetGlow(out hc, out ha, out hr);
                if (ha > 0.01f && !hc.IsEmpty) GlowPainter.DrawHalo(g, hb.Bounds, hc, ha, hr);
            }
            foreach (AuxToggle at in new AuxToggle[] { _togSpindle, _togVacuum, _togDust, _togLight })
            {
                if (at == null || !at.Visible) continue;
                Color tc; float ta; int tr2; at.GetGlow(out tc, out ta, out tr2);
                if (ta > 0.01f) GlowPainter.DrawHalo(g, at.Bounds, tc, ta, tr2);
            }
        }

        // Named user action buttons, capped at the room left beside the
        // built-in buttons (one less when homing is supported).
        private int CountUserButtons()
        {
            int named = 0;
            foreach (McodeAction a in _cfg.NamedButtons()) named++;
            int available = 3 - (_m.HomingSupported ? 1 : 0);
            // There are three free slots, or two when homing is supported. The result is never
            // negative, and named buttons beyond the free slots are not counted.
            return Math.Min(named, Math.Max(0, available));
        }

        // Repaint the (possibly glow-inflated) bounds of a control, in client px.
        private void InvalidateHalo(Control c, int radius)
        {
            // The inflate uses the scaled halo radius plus a 4 px margin, so the soft edge of the
            // glow is repainted as well, not only the control itself.
            Rectangle r = c.Bounds; r.Inflate(S(radius) + 4, S(radius) + 4);
            Invalidate(r);
        }

        // UI_DEMO only: a synthetic machine for screenshots — gentle Lissajous
        // XY motion and the spindle running — so readouts, axis chips and job
        // progress can be captured without hardware.
        private MachineSnapshot DemoSnapshot()
        {
            MachineSnapshot d = new MachineSnapshot { Connected = true, BoardId = "demo", FixtureIndex = 1 };
            _demoTick++;
            // At the ~10 Hz poll, t advances 0.1 per tick. X swings 180 ± 165, which is 15..345,
            // and Y swings 120 ± 95, which is 25..215. The two different periods keep the path
            // from closing on itself quickly.
            double t = _demoTick / 10.0;   // ~10 Hz poll
            d.En[0] = d.En[1] = d.En[2] = true;
            if (_demoRunning && !_demoHeld)
            {
                d.Pos[0] = 180 + 165 * Math.Sin(t / 4.0);
                d.Pos[1] = 120 + 95 * Math.Sin(t / 6.3);
                d.Pos[2] = -4.25;
            }
            // Machine position is the work position shifted by 25 on X/Y and 12.5 on Z. This gives
            // the WORK and MACH readouts visibly different values.
            for (int i = 0; i < 3; i++) d.MachPos[i] = d.Pos[i] + (i == 2 ? 12.5 : 25);
            d.SpindleOn = _demoRunning;
            d.Vacuum = _demoRunning;
            d.StopImmediateState = _demoHeld ? 1 : 0;
            d.Homed[0] = d.Homed[1] = true;
            return d;
        }

        private void OnTick(object sender, EventArgs e)
        {
            // The beat is stamped before the _closing check, so the watchdog still sees the UI
            // thread alive while the form shuts down.
            _uiBeat = Environment.TickCount;   // UI-thread proof of life (watchdog)
            if (_closing) return;
            _snap = _latestSnap;
            if (UiDemo) _snap = DemoSnapshot();
            MachineSnapshot s = _snap;

            // Connect-time advisories decided by the Connect worker: surface
            // once per newly adopted notice.
            if (_kflop != null)
            {
                // Keep the quiet-idle controller out of the way while a modal
                // UI burst (probe/tune/resume/macro/update) holds the machine.
                _kflop.QuietUiHold = _axisTuneForm != null || _probeFlowBusy || _rflWaiting
                                  || _resumeNeedsReapproach || _liftBusy || _ackBusy
                                  || (_banner != null && _banner.Visible) || _updateBusy
                                  || (_shepherdScreen != null && _shepherdScreen.HoldsMachine);
                // Once the board answers (again after INIT is re-wired): log whether INIT clamps a servo.
                if (s.Connected && _servoClampAdvice == null) ServoClampAdvice();
                // Notices are compared by sequence number, not by text. The same message repeated
                // under a new sequence raises the alarm again, and an empty notice never raises
                // one.
                if (s.QuietNoticeSeq != _quietNoticeSeen && s.QuietNotice.Length > 0)
                { _quietNoticeSeen = s.QuietNoticeSeq; ShowAlarm("QUIET IDLE", s.QuietNotice); }
                if (s.EStopNoticeSeq != _estopNoticeSeen && s.EStopNotice.Length > 0)
                {
                    _estopNoticeSeen = s.EStopNoticeSeq;
                    ShowAlarm("ALARM — EMERGENCY STOP", s.EStopNotice);
                    if (s.EStopPressed)
                    {
                        // Anchor the resume position now so the resume flow can
                        // re-approach the interrupted line.
                        AnchorEStopResume(_m.IsExecuting);
                        // A re-approach is only needed when a program line was in progress at the
                        // stop. At line 0 there is nothing to return to.
                        _resumeNeedsReapproach = _currentLine > 0;
                        ShowEStopRecovery();
                    }
                }
                if (s.QuietRunInitSeq != _quietInitSeen)
                {
                    // The quiet-idle wake asked for INIT: fire it through the
                    // button pipeline (same path as the footer button) once per seq.
                    _quietInitSeen = s.QuietRunInitSeq;
                    // The INIT request is marked as seen even when it cannot run. It is not
                    // retried on later ticks; only the log records why it was dropped.
                    if (s.Connected && !_m.IsExecuting &&
                        _cfg.ActionConfigured(11))
                    { StartupLog.Write("quiet idle: dispatching INIT to recover the wake");
                      InvokeActionButton(11); }
                    else StartupLog.Write("quiet idle: INIT fallback requested but not runnable " +
                                          "(disconnected, executing, or INIT not configured)");
                }
            }

            // License refresh every 30 s while nothing is running.
            if (!_m.IsExecuting && !_rflWaiting && DateTime.UtcNow >= _licNextRefresh)
            { _licNextRefresh = DateTime.UtcNow.AddSeconds(30); RefreshLicenseAsync(); }
            try { UpdateRailPendantQr(); } catch { }

            // Background update check (1-minute cadence) and the armed
            // boot-time apply — both gated on the machine being idle.
            try
            {
                if (MachineIdleForUpdate())
                {
                    if (DateTime.UtcNow >= _updateNextCheck)
                    { _updateNextCheck = DateTime.UtcNow.AddMinutes(1); CheckUpdateAsync(); }
                    MaybeOfferUpdate();
                    MaybeApplyUpdateAtBoot(_updateInfo);
                }
                RefreshUpdateChip();
                _rail.UpdateBand = _updateChip.Visible ? "UPDATE READY" : null;
            }
            catch (Exception ux) { StartupLog.Write("update tick failed (ignored): " + ux.Message); }

            // Native KMotion dialogs: scanned every fifth tick.
            if (++_dlgScanTick >= 5)
            {
                _dlgScanTick = 0;
                NativeDialogWatcher.Scan((title, body, closed) =>
                {
                    StartupLog.Write("native dialog " + (closed ? "AUTO-CANCELLED" : "detected") + ": [" + title + "] " + body);
                    // When the dialog was auto-cancelled, the abort time is recorded so the bounce
                    // that follows it can be masked.
                    if (closed) _underflowAbortTick = Environment.TickCount;   // abort → mask its bounce
                    if (closed)
                        ShowAlarm("MOTION BUFFER UNDERFLOW — RUN STOPPED",
                                  "The motion layer could not be fed in time and the run was aborted the safe way (the raw KMotion dialog was answered CANCEL automatically). If an axis faulted, run INIT, then CYCLE START to resume. Frequent underflows: close heavy programs, or reduce micro-segment density in the post (arc output).");
                    else
                        ShowAlarm("KMOTION SYSTEM DIALOG OPEN", "A KMotion dialog is waiting on the DESKTOP and blocks the controller until answered: “" + (body.Length > 160 ? body.Substring(0, 160) + "…" : body) + "”");
                });
            }

            // Dead-man safety: release a stick that is no longer held.
            _stickXY.SafetyCheck();
            _stickZ.SafetyCheck();
            // Click-latched pad jogs release when the mouse is no longer down
            // (e.g. the button-up message went to another window).
            if (AnyVel(_btnVel) && (Control.MouseButtons & MouseButtons.Left) == 0 && !AnyPadTouchHeld())
            {
                Array.Clear(_btnVel, 0, _btnVel.Length);
                foreach (Controls.JogPadButton pb in _padButtons) pb.ForceRelease();
                RecomputeJog();
            }
            if (JogBlocked && (AnyVel(_btnVel) || AnyVel(_stickVel)))
            {
                Array.Clear(_btnVel, 0, _btnVel.Length);
                Array.Clear(_stickVel, 0, _stickVel.Length);
                _m.StopAllJogs();       // immediate stop button: any moving state cancels
            }
            else if (AnyVel(_btnVel) || AnyVel(_stickVel)) RecomputeJog();

            // Connection chip: the label follows whatever controller is
            // actually connected (KFLOP or Kogna).
            string boardLabel = (s.BoardId != null && s.BoardId.StartsWith("Kogna", StringComparison.OrdinalIgnoreCase)) ? "KOGNA" : "KFLOP";
            _connChip.Set(s.Connected, _viewMode ? "VIEW MODE — NO MACHINE"
                                  : (!s.Connected ? "NO LINK" : (s.ThreadStarved
                                  ? boardLabel + " · NO FREE THREAD — WATCHDOG OFF"
                                  : boardLabel + " · " + _pollMs.ToString() + " ms")));
            // WCS chip
            string wcsName = FixtureName(s.FixtureIndex);
            FixtureEntry wfx = _fixLib != null ? _fixLib.Get(s.FixtureIndex) : null;
            _wcsChip.SetFixture(wcsName,
                _fixLib != null ? FixtureColor(_fixLib.ColorHexOf(s.FixtureIndex)) : Color.Empty,
                wfx != null ? wfx.Name.ToUpperInvariant() : "");
            SyncFileFixtureChip(s.FixtureIndex);
            string tool = (s.ToolSlot > 0 ? "T" + s.ToolSlot.ToString() : "T—");
            // Preselected tool shown after the current one.
            if (s.SelectedToolSlot > 0 && s.SelectedToolSlot != s.ToolSlot)
                tool += "→T" + s.SelectedToolSlot.ToString();
            string softText; bool softMuted;
            // The order matters. With no soft limit configured, the readout is always OFF. Armed
            // wins next. A disconnected board shows OFF rather than WAIT HOME.
            if (!_cfg.AnySoftLimitSet)     { softText = "OFF";       softMuted = true; }
            else if (s.SoftLimitsArmed)    { softText = "ARMED";     softMuted = false; }
            else if (!s.Connected)         { softText = "OFF";       softMuted = true; }
            else                           { softText = "WAIT HOME"; softMuted = true; }
            _modalStrip.Set(tool, s.AbsMode, s.MetricMode, softText, softMuted);

            // CW/CCW latch
            bool dispCcw = s.SpindleOn ? s.SpindleCcw : _spindleCcwArmed;
            if (s.SpindleOn && s.Connected) _spindleCcwArmed = s.SpindleCcw;   // operator-visible only
            _dirChip.Latched = dispCcw;
            string dCap = dispCcw ? "CCW" : "CW";
            if (_dirChip.Text != dCap) _dirChip.Text = dCap;

            // DRO column
            bool useHome = _m.HomingSupported;
            _coordsToggle.Text = _showMach ? "MACH" : "WORK · " + wcsName;
            for (int i = 0; i < _axes; i++)
            {
                double mainV = _showMach ? s.MachPos[i] : s.Pos[i];
                double subV = _showMach ? s.Pos[i] : s.MachPos[i];
                _dro[i].Text = FmtDro(mainV);
                _droSub[i].Text = (_showMach ? "WORK " : "MACH ") + FmtDro(subV);
                // OFF axes read muted in both coordinate systems; homing is green.
                Color droCol = !s.Connected || !s.En[i] ? Theme.TextMutedC : (s.HomingActive ? Theme.RunGreen : Theme.Amber);
                SetLabelColor(_dro[i], droCol);
                if (useHome)
                {
                    bool ho = s.Connected && s.Homed[i];
                    Color was = _axisChip[i].TextN;
                    _axisChip[i].TextN = ho ? Theme.RunGreen : Theme.Amber;
                    _axisChip[i].TextH = _axisChip[i].TextN;
                    _axisChip[i].BackN = ho ? Theme.Over(Theme.BgPanel, Theme.RunGreen, 0.10) : Theme.Over(Theme.BgPanel, Theme.Amber, 0.10);
                    // the colours are plain fields: a changed homed state repaints the chip
                    if (was != _axisChip[i].TextN) _axisChip[i].Invalidate();
                }
                // Homable axes are clickable chips; the rest are plain labels.
                bool isBtn = _m.AxisHomeSupported(i);
                // Chip style is rewritten only when homability flips, which avoids a repaint every
                // tick.
                if (_axisChip[i].IsLabel == isBtn)
                {
                    _axisChip[i].IsLabel = !isBtn;
                    _axisChip[i].BackH = Theme.Over(Theme.BgPanel, Theme.Amber, isBtn ? 0.20 : 0.10);
                    _axisChip[i].Invalidate();
                }
            }
            // Run clock
            bool running = (_m.ActiveRun == RunKind.Job || _m.ActiveRun == RunKind.Mdi);
            if (UiDemo)
            {
                // Scripted run: steps the viewer through a small line list so the
                // executed trail and the current-line highlight can be screenshot.
                running = _demoRunning;
                if (running && !_demoPlanActive)
                {
                    _demoSavedPlan = _planSegs;
                    List<PathSeg> dp = new List<PathSeg>();
                    // This is a fixed 40-segment demo list, and every seventh segment gets the
                    // first flag set. The real plan is saved first so it can be restored when the
                    // demo run ends.
                    for (int i = 0; i < 40; i++) dp.Add(new PathSeg(i % 7 == 0, 0, 0, 0, 10, 0, 0, i, 2));
                    ResetProgressPlan(dp);
                    _jobStart = Environment.TickCount / 1000.0; _demoLineTicks = 0;
                    _demoPlanActive = true;
                }
                else if (!running && _demoPlanActive)
                {
                    _demoPlanActive = false; ResetProgressPlan(_demoSavedPlan); _demoSavedPlan = null;
                }
                if (running && !_demoHeld) _demoLineTicks++;
                // The line advances every 20 ticks, about 2 s at 10 Hz, and wraps after 40 lines.
                // While held, the counter stops, so the highlight freezes.
                if (running) _currentLine = (_demoLineTicks / 20) % 40;
            }
            bool popHeld = s.StopImmediateState > 0;
            UpdateStatePill(s, running, popHeld);
            UpdateCycleButton(running, popHeld, s);
            SyncWindControls(running, popHeld);
            UpdateToolChange(s);

            double now = Environment.TickCount / 1000.0;
            double elapsed = 0;
            // While running, the clock counts up from the job start. After a run it shows the
            // frozen duration from start to end. With no recorded start it reads 0.
            if (running && _jobStart >= 0) elapsed = now - _jobStart;
            else if (_jobStart >= 0 && _jobEnd >= _jobStart) elapsed = _jobEnd - _jobStart;
            _lblClock.Text = FmtClock((int)elapsed);
            UpdateEta(running, s);
            try { PublishPendant(s, running, popHeld); } catch (Exception px) { StartupLog.Write("pendant: publish failed: " + px.Message); }

            // Aux buttons / live cluster (programmed RPM × spindle override;
            // the demo fakes an on state)
            double prog = _m.GetProgrammedS() * _m.GetSpindleOverride();
            if (UiDemo && s.SpindleOn) prog = 12000;
            _togSpindle.Set(s.SpindleOn, s.SpindleOn ? "ON" : "OFF");
            _lastVacuum = s.Vacuum; _lastDust = s.Dust; _lastLight = s.Light;
            _togVacuum.Set(s.Vacuum, s.Vacuum ? "ON" : "OFF");
            _togDust.Set(s.Dust, s.Dust ? "ON" : "OFF");
            if (_togLight != null) _togLight.Set(s.Light, s.Light ? "ON" : "OFF");
            string spindCap = (s.SpindleOn && prog > 0) ? prog.ToString("N0", CultureInfo.InvariantCulture) + " RPM" : "OFF";
            double feedMms = UiDemo ? (s.SpindleOn ? 12000 * (_feedOvrPct / 100.0) : 0)
                                    : _m.ActualFeedMmMin;
            string actualFeed = Units.FeedU(feedMms, 1, 0);
            if (s.SpindleOn && s.SpindleCcw) spindCap += " CCW";
            _liveCluster.Set(spindCap, s.SpindleOn, actualFeed);
            _lblJogPct.Text = JogSpeedReadout();
            _lblJogCap.Text = JogCapReadout();

            // Override readouts: rapid as a rounded percentage, feed as set.
            _lblRapidVal.Text = ((int)(_rapidSlider.Value * 100 + 0.5)).ToString() + "%";
            _lblFeedVal.Text = _feedOvrPct.ToString() + "%";
            // Actual feed, unit-aware like every feed readout.
            string actualCap = Units.FeedU(feedMms, 1, 0);
            _lblFeedActual.Text = actualCap;
            _lblRapidActual.Text = actualCap;

            _lblSpindleActual.Text = (s.SpindleOn && prog > 0) ? prog.ToString("N0", CultureInfo.InvariantCulture) + " RPM" : "OFF";
            double spindleSync = SpindleKnobSync(s.SpindleOn, prog, _spindleSlider.Dragging);
            // NaN means the knob is left where it is, for example while the operator is dragging
            // it.
            if (!double.IsNaN(spindleSync)) _spindleSlider.Value = spindleSync;
            double spindleSetting = _spindleSlider.Value;
            _lblSpindleVal.Text = spindleSetting.ToString("N0", CultureInfo.InvariantCulture);
            _viewer.UnitsLabel = Units.Label;
            _bell.SetCount((_banner.Visible || _alarmTitle != null) ? 1 : 0);

            // Every tenth tick: re-clamp the feed override and refresh the
            // programmed spindle speed tick.
            if (++_refTick >= 10)
            {
                _refTick = 0;
                ReclampFeedOverride();
                double pv = _m.GetProgrammedS();
                // Below 1 RPM the tick is set to NaN, meaning no programmed-speed mark is shown.
                _spindleSlider.TickValue = (pv >= 1) ? pv : double.NaN;   // programmed spindle speed tick
            }
            SyncStepButtons();

            // Toolpath: adopt new path snapshots when streaming allows it.
            if (!_frameVerifyPending && MayStreamAdopt(_m.ActiveRun, _viewer.SegmentCount, _expectJobPathUpdate))
            {
                double stamp;
                List<PathSeg> newPath = _m.GetPathSnapshot(ref _pathRev, out stamp);
                if (newPath != null && newPath.Count > 0)
                {
                    _viewer.SetSegments(newPath);
                    // The viewer is framed isometrically on each new path until the user first
                    // moves the view. After that the user's framing is kept.
                    if (!_viewFitDone)
                    {
                        // Any user interaction with the viewer cancels the
                        // initial framing.
                        if (_viewer.UserViewStamp != _viewStamp0) _viewFitDone = true;
                        else _viewer.ViewIso();
                    }
                }
            }
            _viewer.WcsLabel = wcsName;
            UpdateViewerOverlays(s);


            // Animations
            _btnEStop.AnimateTick();
            if (running && !popHeld) _btnGo.AnimateTick();
            if (_runChip.Visible) _runChip.AnimateTick();
            // Banner pulse only while it is animating.
            if (_banner.Visible && _banner.Animating) _banner.Invalidate();
            UpdateGlows();

            if (_estopForm != null && !_estopForm.IsDisposed)
                _estopForm.UpdateStatus(s, _cfg);
            // Timed rule-line statements clear back to the file identity line.
            if (_mdiMsgTicks > 0 && --_mdiMsgTicks == 0) UpdateFileInfo();
            // Manual-input sends and RUN FROM need a connected, idle machine.
            bool mdiReady = s.Connected && !_m.IsExecuting && !_rflWaiting;
            if (_mdiSend.Enabled != mdiReady) _mdiSend.Enabled = mdiReady;
            if (_btnRunFrom.Enabled != mdiReady) _btnRunFrom.Enabled = mdiReady;
            // Deferred preview: run it once the planner is ready and idle.
            if (_previewPending && s.Connected && _m.Ready && !_m.IsExecuting)
            { _previewPending = false; DoSimulate(false); }

            // VIEW MODE: no machine behind this PC — say so plainly, once.
            if (_viewMode && !_viewModeExplained)
            {
                _viewModeExplained = true;
                // Only the first line of the reason is shown, so a multi-line error does not swamp
                // the dialog.
                string why = string.IsNullOrEmpty(_viewModeReason) ? "" : "\n\n(" + _viewModeReason.Split('\r', '\n')[0] + ")";
                HelmDialog.Alert(this, "TORVEFEN — VIEW MODE", "No machine on this PC",
                    "Have a look around — everything is open: the toolpath viewer, QUICK PARTS, the tool table and all of SETUP. Motion is off because this PC has no KMotion runtime or KFLOP controller, so nothing can cut from here." + why +
                    "\n\nWhen this PC should drive a machine: install KMotion, connect the KFLOP, and restart TorveFen.",
                    HelmDialog.Tone.Info);
            }

            // FIRST RUN: offer, once, to import an existing KMotionCNC setup.
            if (_cfg.FirstRun && !UiDemo && !_viewMode && !_firstRunOffered)
            {
                // The flag is set before the attempt, so a throwing offer is logged once instead
                // of repeating every tick.
                _firstRunOffered = true;
                try { OfferFirstRunImport(); }
                catch (Exception ix) { StartupLog.Write("import: first-run offer failed: " + ix.Message); }
            }

            // More than one board detected and no choice recorded: ask which
            // board this PC should drive.
            if (!UiDemo && !_boardChoiceOffered && !_m.IsExecuting && _m is KflopController kc && kc.BoardChoiceNeeded)
            {
                // The flag is set first. The operator is asked at most once per session, even if
                // the dialog throws or the choice is deferred.
                _boardChoiceOffered = true;
                try { OfferBoardChoice(kc); }
                catch (Exception ib) { StartupLog.Write("board: choice offer failed: " + ib.Message); }
            }

            // Fixture-zeroing normalize: once, with the board ready and idle,
            // fold a leftover G92 layer into the fixture offsets.
            if (!_g92FoldDone && !UiDemo && _cfg.ZeroUsingFixtures &&
                s.Connected && _m.Ready && !_m.IsExecuting && _hasBounds)
            {
                // The fold is tried at most once per session. A failure is only logged, and with
                // no retry.
                _g92FoldDone = true;
                try { AutoFoldG92(); }
                catch (Exception gx) { StartupLog.Write("offsets: G92 normalize failed: " + gx.Message); }
            }

            // Startup INIT: once, the first tick with the board ready and
            // nothing in flight, through the same dispatch as the footer button.
            if (!_autoInitDone && !UiDemo && _cfg.RunInitOnStartup && s.Connected && _m.Ready && !_m.IsExecuting &&
                _m is KflopController && _cfg.ActionConfigured(11))
            {
                // Startup INIT fires at most once, and only through a configured action 11 on a
                // KflopController.
                _autoInitDone = true;
                StartupLog.Write("startup: running INIT so the board matches this machine's INIT program");
                try { InvokeActionButton(11); }
                catch (Exception ex) { StartupLog.Write("startup: INIT failed: " + ex.Message); }
            }

            // Reload the toolpath when the loaded file changes on disk.
            CheckFileReload();
        }

        // Several boards detected: let the operator choose the one this PC
        // drives, and record the choice.
        private void OfferBoardChoice(KflopController kb)
        {
            List<int> dets = new List<int>(kb.DetectedBoards);
            // With fewer than two boards there is nothing to choose. The caller's flag still
            // prevents asking again.
            if (dets.Count < 2) return;
            int chosen;
            using (ChooseBoardForm f = new ChooseBoardForm(dets, _cfg.BoardId, FeatureScreenBounds()))
            { f.ShowDialog(this); chosen = f.SelectedBoardId; }
            // A result of 0 means the operator deferred. Nothing is saved, so the board is not
            // pinned.
            if (chosen == 0) { StartupLog.Write("board: operator deferred the choice (staying on any board)"); return; }
            _cfg.BoardId = chosen;
            _cfg.SaveOverrides();
            StartupLog.Write("board: operator chose " + BoardSelection.Describe(chosen));
            HelmDialog.Alert(this, "TORVEFEN — MACHINE", "Machine saved",
                BoardSelection.Describe(chosen) + " is now the machine this copy of TorveFen controls." +
                "\n\nRESTART TorveFen to connect to it. You can change this later in SETTINGS → WIRING.", HelmDialog.Tone.Confirm);
        }

        private void OfferFirstRunImport()
        {
            // FirstRun is cleared and saved before anything else. The offer is never repeated,
            // whether it is declined, finds no install, or fails.
            _cfg.FirstRun = false;
            _cfg.SaveOverrides();
            var installs = KMotionImport.FindInstalls();
            if (installs.Count == 0) return;
            // Only the first install found is parsed and imported.
            var r = KMotionImport.Parse(installs[0]);
            if (r == null) return;
            if (!HelmDialog.Confirm(this, "TORVEFEN — WELCOME", "Import your KMotionCNC setup?",
                "This PC already runs KMotionCNC:\n  " + installs[0] + "\n\nTorveFen can import the whole machine setup — axis counts / velocities / accelerations, trajectory-planner parameters, the M-code & button action table, the axis→channel map and gantry slaves (from the INIT program), the tool table and the work offsets (emc.var) — so you don't retype anything." +
                "\n\nYou can also run this later from SETTINGS → WIRING → IMPORT FROM KMOTIONCNC.", "IMPORT", HelmDialog.Tone.Warn))
                return;
            string summary;
            try { summary = KMotionImport.Apply(r, _cfg, _cfg.DataDir); }
            catch (Exception ex) { HelmDialog.Alert(this, "TORVEFEN — IMPORT", "Import failed", ex.Message, HelmDialog.Tone.Danger); return; }
            _cfg.SaveOverrides();
            // Live reapply errors are ignored. The dialog asks for a restart because the axis map
            // and offsets load at startup.
            try { _m.ReapplyWiring(); _m.ApplyLiveConfig(); } catch { }   // best-effort; restart recommended
            StartupLog.Write("import: first-run KMotionCNC import from " + installs[0]);
            HelmDialog.Alert(this, "TORVEFEN — IMPORT", "KMotionCNC setup imported",
                summary + "\n\nRESTART TorveFen now — the axis map and work offsets load at startup.", HelmDialog.Tone.Confirm);
        }

        // Fixture-zeroing normalize: fold the leftover shared G92 layer into
        // the fixture offsets and clear the layer, rolling back on any failed
        // write.
        private void AutoFoldG92()
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            double[] g92 = _m.GetAxisOffsetsMm();
            string sum = "";
            // Six axes are checked. Offsets under 0.0005 mm are treated as zero. As an example,
            // X1.2 and Z-0.5 give the summary "X1.2 Z-0.5".
            for (int a = 0; a < 6; a++)
                if (Math.Abs(g92[a]) > 0.0005)
                    sum += (sum.Length > 0 ? " " : "") + HelmSettings.AxisNames[a] + g92[a].ToString("0.###", ci);
            // With no G92 offset, nothing is written and no backup is made.
            if (sum.Length == 0) return;   // nothing to fold

            // Snapshot emc.var before writing.
            try
            {
                string ev = Path.Combine(_cfg.DataDir, "emc.var");
                // Any previous backup is overwritten. A failed copy does not stop the fold.
                if (File.Exists(ev)) File.Copy(ev, ev + ".prefold.bak", true);
            }
            catch { }

            // Raw reads captured first: a write failure mid-loop rolls the
            // already-written fixtures back to exactly these values.
            double[][] snap = new double[6][];
            // All six fixtures are read before any write, so a rollback can restore exact prior
            // values.
            for (int f = 1; f <= 6; f++) snap[f - 1] = _m.GetFixtureOffsetsMm(f);
            double[][] newFix = FixtureOps.FoldG92(snap, g92);
            for (int f = 1; f <= 6; f++)
            {
                // If writing fixture f fails, only fixtures 1..f-1 are restored. The G92 layer is
                // left untouched, so the effective zeros are unchanged when the rollback succeeds.
                if (_m.SetFixtureOffsetsMm(f, newFix[f - 1])) continue;
                string werr = _m.LastError;
                bool rb = true;
                for (int x = 1; x < f; x++) if (!_m.SetFixtureOffsetsMm(x, snap[x - 1])) rb = false;
                StartupLog.Write("offsets: G92 normalize aborted at fixture " + f +
                    " (" + werr + ") — " + (rb ? "rolled back clean, nothing changed" : "ROLLBACK FAILED — verify the offsets table before running"));
                return;
            }
            // The layer is cleared only after all six fixtures are written. Clearing it first
            // would shift every effective zero until the fixtures caught up.
            if (!_m.SetAxisOffsetsMm(new double[6]))
            {
                string werr = _m.LastError;
                bool rb = true;
                // If the clear fails, all six fixtures are restored, because every one of them was
                // already written.
                for (int f = 1; f <= 6; f++) if (!_m.SetFixtureOffsetsMm(f, snap[f - 1])) rb = false;
                StartupLog.Write("offsets: G92 normalize clear failed (" + werr + ") — " +
                    (rb ? "rolled back clean, nothing changed" : "ROLLBACK FAILED — verify the offsets table before running"));
                return;
            }
            StartupLog.Write("offsets: leftover G92 layer [" + sum +
                "] folded into the fixture origins (fixture-zeroing machine; every effective zero identical, layer cleared)");
        }

        // Active-fixture chip for FILE: the origin, its operator NAME, and the
        // user's field colour as a left bar. Empty colour = no bar.
        private void SyncFileFixtureChip(int fixture)
        {
            // The chip is shown only for G54..G59 (fixtures 1..6). G59.x fixtures and a missing
            // file hide it.
            bool show = _file != null && _fixLib != null && fixture >= 1 && fixture <= 6;
            // The rows are sized for at least three axes, so with fewer axes the dividers keep the
            // three-axis spacing. Each row is capped at 58 units.
            if (_fileFixChip.Visible != show) _fileFixChip.Visible = show;
            if (!show) return;
            FixtureEntry e = _fixLib.Get(fixture);
            string txt = "  " + FixtureLibrary.GName(fixture) + (e != null && e.Name.Length > 0 ? " · " + e.Name.ToUpperInvariant() : "");
            Color bar = FixtureColor(_fixLib.ColorHexOf(fixture));   // Empty when unset
            if (_fileFixChip.Text != txt) _fileFixChip.Text = txt;
            // Only a changed bar colour forces a repaint. An empty colour removes the bar.
            if (_fileFixChip.LeftBar != bar) { _fileFixChip.LeftBar = bar; _fileFixChip.Invalidate(); }
        }

        // An unset fixture colour is an empty string: no bar, not a parse of "".
        private static Color FixtureColor(string hex)
        {
            return string.IsNullOrEmpty(hex) ? Color.Empty : Theme.FromHex(hex);
        }

        private static string FixtureName(int f)
        {
            // For example, 1 maps to G54, 6 to G59, and 8 to G59.2. Any value outside 1..9,
            // including 0, reads as G54.
            if (f >= 1 && f <= 6) return "G" + (54 + f - 1).ToString();
            if (f >= 7 && f <= 9) return "G59." + (f - 6).ToString();
            return "G54";
        }

        private void UpdateStatePill(MachineSnapshot s, bool running, bool held)
        {
            // The checks are in priority order. Offline beats alarm, then homing, held, running
            // and jogging. The quiet-idle stages come last, before plain IDLE.
            bool jogging = AnyVel(_btnVel) || AnyVel(_stickVel);
            // Lamp + glyph + one-word label per state.
            if (!s.Connected) _statePill.Set("OFFLINE", Glyph.Warning, Theme.RedSoft, Theme.Over(Theme.BgApp, Theme.Red, 0.15));
            else if (_banner.Visible) _statePill.Set("ALARM", Glyph.Warning, Theme.RedSoft, Theme.Over(Theme.BgApp, Theme.Red, 0.15));
            else if (s.HomingActive)   _statePill.Set("HOMING", Glyph.HomingHouse, Theme.Amber, Theme.Over(Theme.BgApp, Theme.Amber, 0.14));
            else if (held)             _statePill.Set("PAUSED", Glyph.PauseBars, Theme.Amber, Theme.Over(Theme.BgApp, Theme.Amber, 0.14));
            else if (running)          _statePill.Set("RUNNING", Glyph.Play, Theme.RunGreenLight, Theme.Over(Theme.BgApp, Theme.RunGreen, 0.12));
            else if (jogging)          _statePill.Set("JOGGING", Glyph.JogCross, Theme.Amber, Theme.Over(Theme.BgApp, Theme.Amber, 0.14));
            else if (s.QuietStage == 3) _statePill.Set("WAKING", Glyph.Diamond, Theme.Amber, Theme.Over(Theme.BgApp, Theme.Amber, 0.14));
            else if (s.QuietStage == 2) _statePill.Set("SLEEPING", Glyph.Diamond, Theme.TextLabel, Theme.BgElement);
            else if (s.QuietSleeping) _statePill.Set("RESTING", Glyph.Diamond, Theme.TextLabel, Theme.BgElement);
            else _statePill.Set("IDLE", Glyph.Diamond, Theme.TextLabel, Theme.BgElement);
        }

        // ---------------- navigation rail ----------------
        /// <summary>The rail: HOME/CONTROL is the main screen; the feature screens open over the
        /// content area (the run bar with STOP and E-STOP stays visible); SETTINGS, TOOLS and MACROS
        /// are the SETUP dialog on their tab.</summary>
        private void OnNavItem(NavItem it)
        {
            UiDoing("nav " + it.Label);
            try
            {
                switch (it.Label)
                {
                    case "HOME":
                    case "CONTROL":
                        CloseFeatureScreen();
                        _rail.ActiveLabel = it.Label;
                        break;
                    case "FILES":
                        DoOpen();
                        break;
                    case "ENGRAVE":
                        // the licence is asked again at the door, not only when the rail was built
                        if (!EngraveEntitled())
                        {
                            StartupLog.Write("ENGRAVE refused: no 'engrave' entitlement on this install (fail-closed gate, destination check)");
                            AlertRun("Engrave is not licensed", "This install has no Engrave licence for this machine's controller.");
                            return;
                        }
                        ShowFeatureScreen(new EngraveForm(this, _cfg, _fixLib, () => _snap.FixtureIndex, p => LoadFile(p, true),
                            FeatureScreenBounds()), it.Label);
                        break;
                    case "SHEPHERD":
                        if (!ShepherdEntitled())
                        {
                            StartupLog.Write("SHEPHERD refused: no 'shepherd' entitlement on this install (fail-closed gate, destination check)");
                            return;
                        }
                        OpenShepherd();
                        break;
                    case "TOOLS": OpenSetup(0); break;
                    case "MACROS": OpenSetup(3); break;
                    case "SETTINGS": OpenSetup(1); break;
                    case "SUPPORT":
                        ShowFeatureScreen(new SupportScreenForm(this, _cfg,
                            () => _snap.Connected ? "board " + _snap.BoardId : "disconnected",
                            UpdateStatusLine, FeatureScreenBounds(), StartupLog.Write), it.Label);
                        break;
                    case "PARTS":
                        ShowFeatureScreen(new QuickPartsForm(_cfg, p => LoadFile(p, true), FeatureScreenBounds(), StartupLog.Write), it.Label);
                        break;
                    case "DIAG":
                        OpenHomeSwitchGuide();
                        break;
                }
            }
            finally { UiDoing("idle"); }
        }

        /// <summary>DIAG: the live home-switch read-out (also AXIS TUNE's "HOME SWITCHES — GUIDED" and
        /// SETUP's switch probe). It owns the board's probe thread while open.</summary>
        private void OpenHomeSwitchGuide()
        {
            CloseFeatureScreen();
            if (_kflop == null) { AlertRun("Switch read-out", "The switch read-out needs the KFLOP controller."); return; }
            _probeForm = new SwitchProbeForm(_kflop, FeatureScreenBounds(), StartupLog.Write);
            _probeForm.FormClosed += (a, b) => { _probeForm = null; if (!_closing) _rail.ActiveLabel = "CONTROL"; };
            _rail.ActiveLabel = "DIAG";
            _probeForm.Show(this);
        }

        /// <summary>The rail's phone-pendant block follows the pendant server's address; the QR is
        /// made again only when the address changes.</summary>
        private void UpdateRailPendantQr()
        {
            string url = _pendant != null ? _pendant.Url : null;
            if (url == _rail.PendantUrl) return;
            Image old = _rail.PendantQr;
            _rail.PendantQr = url == null ? null : QrCode.Render(url, S(68));
            _rail.PendantUrl = url;
            if (old != null) old.Dispose();
        }

        /// <summary>The pendant's address as a large QR for a phone to scan, with the address as
        /// text (the text alone when it is too long for a QR).</summary>
        private void ShowConnectPhone()
        {
            if (_pendant == null) return;
            using (var f = new PhoneQrForm(this, _pendant.Url)) f.ShowDialog(this);
        }

        /// <summary>What the phone pendant shows, from this tick's snapshot and readouts.</summary>
        private void PublishPendant(MachineSnapshot s, bool running, bool held)
        {
            if (_pendant == null) return;
            var p = new PendantStatus
            {
                Demo = UiDemo, Connected = s.Connected, LatencyMs = _pollMs, State = _statePill.Text,
                Wcs = FixtureName(s.FixtureIndex), MetricDisplay = !Units.Inch,
                Pos = (double[])s.Pos.Clone(), MachPos = (double[])s.MachPos.Clone(),
                Homed = (bool[])s.Homed.Clone(), En = (bool[])s.En.Clone(),
                Line = DisplayExecLine(), File = _file != null ? Path.GetFileName(_file) : "",
                Progress = _progress.LastProgress, Eta = _progress.LastEta ?? "",
                Running = running, Held = held, Alarm = _alarmTitle != null, AlarmText = _alarmTitle ?? "",
                JogLocked = JogBlocked, MotionLocked = _viewMode || UiDemo,
                FeedOverride = _feedOvrPct / 100.0, SpindleOverride = _m.GetSpindleOverride(),
                SpindleOn = s.SpindleOn, Vacuum = s.Vacuum, Dust = s.Dust, BoardId = s.BoardId ?? "",
                HomingSupported = _m.HomingSupported, InitAvailable = _cfg.ActionConfigured(11),
                StepSizesMm = (double[])_cfg.StepSizesMm.Clone(), StepDisp = (double[])_cfg.StepSizesDisplay().Clone(),
                LeftSecs = _etaLeftSecs, FinishAt = _etaFinish ?? "",
                ToolChangeDue = s.ToolChangeDue, ToolChangeText = s.ToolChangeDue ? _btnToolChange.Text : ""
            };
            _pendant.Publish(p);
        }

        /// <summary>Screen rectangle right of the rail, between the top bar and the run bar.</summary>
        private Rectangle FeatureScreenBounds()
        {
            return RectangleToScreen(new Rectangle(S(92), S(ContentY), ClientSize.Width - S(92), S(ContentB) - S(ContentY)));
        }

        /// <summary>One feature screen at a time: the new one replaces the one on show.</summary>
        private void ShowFeatureScreen(Form f, string label)
        {
            CloseFeatureScreen();
            _featureScreen = f;
            f.FormClosed += (a, b) =>
            {
                if (_featureScreen != f) return;
                _featureScreen = null;
                if (!_closing) _rail.ActiveLabel = "CONTROL";
            };
            _rail.ActiveLabel = label;
            f.Show(this);
        }

        /// <summary>Back to the main screen: close the feature screen; the Shepherd screen only
        /// hides, so a running Autopilot keeps its window.</summary>
        private void CloseFeatureScreen()
        {
            Form f = _featureScreen;
            _featureScreen = null;
            if (f != null && !f.IsDisposed) f.Close();
            if (_shepherdScreen != null && !_shepherdScreen.IsDisposed && _shepherdScreen.Visible) _shepherdScreen.Hide();
            if (_probeForm != null && !_probeForm.IsDisposed) _probeForm.Close();
        }

        private void OpenShepherd()
        {
            CloseFeatureScreen();
            _rail.ActiveLabel = "SHEPHERD";
            if (_shepherdScreen != null && !_shepherdScreen.IsDisposed) { _shepherdScreen.Show(); _shepherdScreen.BringToFront(); return; }
            // Without a KFLOP the screen runs its simulation.
            _shepherdScreen = new ShepherdForm(_m as KflopController, _cfg, FeatureScreenBounds(), StartupLog.Write,
                OpenAxisTune, InitProgramText, InvokeActionButton) { OpenManualTune = OpenManualTune };
            _shepherdScreen.FormClosed += (a, b) => { _shepherdScreen = null; if (!_closing) _rail.ActiveLabel = "CONTROL"; };
            // While the Autopilot holds the machine (its E-STOP drill included) the session owns the
            // physical E-STOP input, not the host's handler.
            if (_kflop != null)
                _kflop.ShepherdSessionActive = () => { ShepherdForm sf = _shepherdScreen; return sf != null && !sf.IsDisposed && sf.HoldsMachine; };
            _shepherdScreen.Show(this);
        }

        /// <summary>SETUP on one tab (0 TOOL TABLE, 1 MACHINE, 3 M-CODES, 5 HOMING …); afterwards the tool
        /// probe or switch read-out it asked for, and the jog slider and run bar re-read the settings.</summary>
        private void OpenSetup(int tab)
        {
            int probeSlot;
            bool switchProbe;
            using (SetupForm f = new SetupForm(_cfg, _m, _s, tab))
            {
                f.ShowDialog(this);
                probeSlot = f.ToolProbeSlotRequested;
                switchProbe = f.ProbeRequested;
            }
            ConfigureJogSlider(false);
            SyncRunBarButtons();
            if (probeSlot > 0) RunToolProbe(probeSlot);
            if (switchProbe) OpenHomeSwitchGuide();
        }
    }
}
