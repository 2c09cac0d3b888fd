using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using TorveFen.Controls;
using TorveFen.GCode;

namespace TorveFen {
    public partial class MainForm : Form {
        void UpdateCycleButton(bool running, bool held, MachineSnapshot s)
        {
            // a program running on top of a manual MDI verb must not show RUNNING
            if (_m.ActiveRun == RunKind.Mdi) running = false;
            // Tool change is checked before the hold test, because the hold flag does not decide
            // amber styling while a change is due.
            if (running && s.ToolChangeDue)
            {
                _btnGo.Text = _toolWaitIsPlainM0 ? "PAUSED  M0" : "TOOL CHANGE";
                _btnGo.SubText = "USE THE AMBER BUTTON";
                _btnGo.BackN = Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.10);
                _btnGo.BackH = Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.14);
                _btnGo.TextN = Theme.Amber;
                _btnGo.TextH = Theme.Amber;
                _btnGo.BorderN = Theme.Over(Theme.BgPanelDeep, Theme.Amber, 0.40);
                _btnGo.Icon = Glyph.PauseBars; _btnGo.IconSize = 12; _btnGo.IconColor = Theme.Amber;
                _btnGo.IconPulse = false;
                _btnGo.GlowStrength = 0f;
            }
            else if (running && !held)
            {
                _btnGo.Text = "RUNNING"; _btnGo.SubText = "TAP TO PAUSE";
                _btnGo.BackN = Theme.Over(Theme.BgPanelDeep, Theme.RunGreen, 0.10);
                _btnGo.BackH = Theme.Over(Theme.BgPanelDeep, Theme.RunGreen, 0.16);
                _btnGo.TextN = Theme.RunGreenLight; _btnGo.TextH = Theme.RunGreenLight;
                _btnGo.BorderN = Theme.Over(Theme.BgPanelDeep, Theme.RunGreen, 0.40);
                _btnGo.Icon = Glyph.PauseBars; _btnGo.IconSize = 12; _btnGo.IconColor = Theme.RunGreenLight;
                _btnGo.IconPulse = true;
                _btnGo.GlowStrength = 0.25f;
            }
            else if (running)
            {
                _btnGo.Text = "PAUSED"; _btnGo.SubText = "TAP TO RESUME";
                _btnGo.BackN = Theme.RunGreen; _btnGo.BackH = Theme.RunGreen;
                _btnGo.TextN = Theme.OnGreen; _btnGo.TextH = Theme.OnGreen;
                _btnGo.BorderN = Theme.RunGreenLight; _btnGo.BorderH = Theme.RunGreenLight;
                _btnGo.Icon = Glyph.Play; _btnGo.IconSize = 15; _btnGo.IconColor = Theme.OnGreen;
                _btnGo.IconPulse = false;
                _btnGo.GlowStrength = 0.75f;
            }
            else
            {
                _btnGo.Text = "CYCLE START"; _btnGo.SubText = "";
                _btnGo.BackN = Theme.RunGreen; _btnGo.BackH = Theme.RunGreen;
                _btnGo.TextN = Theme.OnGreen; _btnGo.TextH = Theme.OnGreen;
                _btnGo.BorderN = Theme.RunGreenLight; _btnGo.BorderH = Theme.RunGreenLight;
                _btnGo.Icon = Glyph.Play; _btnGo.IconSize = 15; _btnGo.IconColor = Theme.OnGreen;
                _btnGo.IconPulse = false;
                _btnGo.GlowStrength = 0.75f;
            }
        }

        static bool AnyVel(double[] v)
        {
            foreach (double x in v) if (x != 0) return true;
            return false;
        }

        static void SetLabelColor(HelmButton b, Color c)
        {
            if (b.TextN == c) return;
            b.TextN = c; b.TextH = c; b.Invalidate();
        }

        void UpdateViewerOverlays(MachineSnapshot s)
        {
            _viewer.ShowSoftLimits = _cfg.ViewerShowLimits;
            _viewer.ShowOriginMarker = _cfg.ViewerShowOrigin;
            _viewer.ShowHomeMarker = _cfg.ViewerShowHome;
            _viewer.Perspective = _cfg.ViewerPerspective;
            SyncPerspSeg();
            // The work origin in machine coordinates is machine position minus work position, for
            // each of X, Y and Z.
            var o = new[] { s.MachPos[0] - s.Pos[0], s.MachPos[1] - s.Pos[1], s.MachPos[2] - s.Pos[2] };
            _viewer.SetWorkOrigin(o[0], o[1], o[2]);
            if (_cfg.AnySoftLimitSet)
            {
                var lo = new double[3]; var hi = new double[3];
                for (int i = 0; i < 3; i++)
                {
                    // An axis with no soft limit of its own gets a 2 mm slab centred on the work
                    // origin, so the box stays drawable when only some axes are limited.
                    if (_cfg.SoftLimitAxisSet(i)) { lo[i] = _cfg.SoftLimitMinMm[i]; hi[i] = _cfg.SoftLimitMaxMm[i]; }
                    else { lo[i] = o[i] - 1; hi[i] = o[i] + 1; }
                }
                _viewer.SoftLimitsLive = s.Connected && s.SoftLimitsArmed;
                _viewer.SetSoftLimitBox(lo, hi);
            }
            else _viewer.SetSoftLimitBox(null, null);
            _viewer.SetHomePosition(0, 0, 0, s.Connected);
        }

        /// <summary>Origin of the work frame in <b>machine</b> coordinates (Work = Machine − origin).
        /// Taken from the live machine and work positions while the frame is trusted, otherwise
        /// from the stored origin.</summary>
        public static double[] WorkOriginMm(double[] machPos, double[] pos, double[] storedOrigin, bool frameTrusted)
        {
            var o = new double[3];
            for (int i = 0; i < 3; i++)
            {
                // Live positions are used for an axis only when the frame is trusted and both
                // arrays reach that index. Otherwise the stored origin is used, and an axis with
                // neither stays 0.
                if (frameTrusted && machPos != null && pos != null && machPos.Length > i && pos.Length > i)
                    o[i] = machPos[i] - pos[i];
                else if (storedOrigin != null && storedOrigin.Length > i) o[i] = storedOrigin[i];
            }
            return o;
        }

        string UnitIndText() { return "UNITS · " + (Units.Inch ? "IN" : "MM"); }

        /// <summary>The single switch. EVERY millimetre label in the app is built from Units.Len,
        /// every number from Units.Num, so flipping this redraws all of them. Layout sizes stay in
        /// mm — only the text changes — which is what keeps a switch from re-flowing the window.</summary>
        void OnUnitsChanged()
        {
            if (IsDisposed) return;
            // A call from another thread is re-posted to the UI thread. An exception from
            // BeginInvoke, such as the handle being gone during shutdown, is swallowed.
            if (InvokeRequired) { try { BeginInvoke(new Action(OnUnitsChanged)); } catch { } return; }
            if (_unitsInd != null) _unitsInd.Text = UnitIndText();
            if (_viewer != null) _viewer.UnitsLabel = Units.Label;       // Origin / Home / Stock
            if (_stepSeg != null) { _stepSeg.Items = StepLabels(); _stepSeg.Invalidate(); }
            Invalidate(true);
        }

        /// <summary>A DRO / current-line / overrides number, rendered in the switch's units.</summary>
        internal string FmtDro(double mm) { return Units.Len(mm, 4, 3); }
        /// <summary>An MDI / gcode / G28 target typed in the switch's units, back to mm.</summary>
        internal bool TryParseTarget(string text, out double mm) { return Units.TryLen(text, out mm); }

        static string FmtClock(int secs)
        {
            // Negative input is clamped to 0 so it shows as "00:00".
            if (secs < 0) secs = 0;
            // Hours are shown only from one hour up. Example: 3725 s gives "1:02:05", and 125 s
            // gives "02:05".
            if (secs >= 3600) return string.Format("{0}:{1:D2}:{2:D2}", secs / 3600, (secs / 60) % 60, secs % 60);
            return string.Format("{0:D2}:{1:D2}", secs / 60, secs % 60);
        }

        void RestoreFullPathIfLost()
        {
            if (_viewer.SegmentCount > 0) return;                        // nothing to repair
            if (_fullPathSegs == null || _fullPathSegs.Count == 0) return;
            _viewer.SetSegments(_fullPathSegs);
            if (!_viewFitDone)
            {
                // the async build never managed a fit either, and nobody has framed it since
                if (_viewer.UserViewStamp == _viewStamp0) _viewer.ViewIso();
                _viewFitDone = true;
            }
            StartupLog.Write("viewer: full program path restored from cache (segs=" + _fullPathSegs.Count + ")");
        }

        void ResetProgressPlan(System.Collections.Generic.List<PathSeg> segs)
        {
            _planSegs = segs;
            _planFeedTotal = _planRapidTotal = 0;
            if (segs != null) foreach (var s in segs)
                {
                    if (s.Rapid) _planRapidTotal += s.Secs; else _planFeedTotal += s.Secs;
                }
            ResetProgressRun();
        }

        void ResetProgressRun()
        {
            _etaSegPtr = 0; _etaDoneFeed = _etaDoneRapid = 0;
            _etaLastLine = -1; _etaLineFeed = _etaLineRapid = 0; _etaLineElapsed = 0;
            _lastEtaTick = 0;
        }

        /// <summary>The one read of the running line for the ETA, the progress bar and the
        /// line caption.</summary>
        int DisplayExecLine()
        {
            return ChooseDisplayLine(UiDemo ? -1 : _m.PhysExecLine, _currentLine);
        }

        void UpdateEta(bool running, MachineSnapshot s)
        {
            bool jobRun = UiDemo ? running : _m.ActiveRun == RunKind.Job;
            double totalWall = _planFeedTotal + _planRapidTotal;
            // With no plan, or a plan under half a second, the readouts are cleared and
            // _etaLeftSecs is set to -1, which means no estimate.
            if (_planSegs == null || totalWall < 0.5) { _progress.Set(0, ""); _runChip.Visible = false; _lastEtaTick = 0; _etaLeftSecs = -1; _etaFinish = ""; return; }

            // Both overrides have a floor of 0.05 so the divisions stay finite. The rapid override
            // is also capped at 1.0, so rapids are never estimated faster than planned.
            double fro = Math.Max(0.05, UiDemo ? 1.0 : _m.GetFeedOverride());
            double rov = Math.Max(0.05, Math.Min(1.0, _rapidSlider.Value));

            if (!jobRun)
            {
                // dry estimate at the current overrides — clears the instant a run ends
                int wall = (int)(_planFeedTotal / fro + _planRapidTotal / rov + 0.5);
                _progress.Set(0, "EST " + FmtClock(wall));
                _runChip.Visible = false;
                _lastEtaTick = 0;
                _etaLeftSecs = wall;
                _etaFinish = "";
                return;
            }
            int exec1 = DisplayExecLine();
            if (exec1 != _etaLastLine)
            {
                // A lower line than last time means the run went backwards. Without the reset, the
                // already-summed done totals would keep counting lines that will run again.
                if (exec1 < _etaLastLine) ResetProgressRun();          // program restarted from an earlier line
                _etaLastLine = exec1;
                _etaLineElapsed = 0;
                // roll forward, summing the lines/moves that just completed
                while (_etaSegPtr < _planSegs.Count && (_planSegs[_etaSegPtr].Line < 0 || _planSegs[_etaSegPtr].Line < exec1))
                {
                    var ps = _planSegs[_etaSegPtr++];
                    if (ps.Rapid) _etaDoneRapid += ps.Secs; else _etaDoneFeed += ps.Secs;
                }
                _etaLineFeed = _etaLineRapid = 0;
                // This sums only the segments on the executing line itself. Their share of time is
                // added gradually through adv, so the bar moves within a long line instead of
                // jumping when the line ends.
                for (int i = _etaSegPtr; i < _planSegs.Count && _planSegs[i].Line == exec1; i++)
                    if (_planSegs[i].Rapid) _etaLineRapid += _planSegs[i].Secs; else _etaLineFeed += _planSegs[i].Secs;
            }
            // Elapsed time does not accumulate while stopped or waiting at a tool change, so the
            // ETA freezes instead of counting down during a pause.
            bool held = s.StopImmediateState > 0 || s.ToolChangeDue;     // not burning wall off the ETA
            int now = Environment.TickCount;
            // The first tick after a reset only sets the baseline, because _lastEtaTick of 0 means
            // no previous sample. The subtraction also holds across the TickCount sign wrap.
            if (_lastEtaTick != 0 && !held) _etaLineElapsed += (now - _lastEtaTick) / 1000.0;
            _lastEtaTick = now;

            double lineWall = _etaLineFeed / fro + _etaLineRapid / rov;
            // adv is the fraction of the current line treated as done, capped at 1. A line with no
            // estimated time counts as done at once, which avoids dividing by zero.
            double adv = lineWall > 1e-6 ? Math.Min(1.0, _etaLineElapsed / lineWall) : 1.0;
            double feedNow = Math.Min(_planFeedTotal, _etaDoneFeed + _etaLineFeed * adv);
            double rapidNow = Math.Min(_planRapidTotal, _etaDoneRapid + _etaLineRapid * adv);
            double frac = Math.Max(0, Math.Min(1, (feedNow + rapidNow) / totalWall));
            // Remaining time is scaled by the current overrides and reduced by any overrun on the
            // running line. Example: 600 s feed left at 50% feed override gives 1200 s, 60 s rapid
            // left at rov 1.0 adds 60 s, and 20 s of overrun leaves 1240 s.
            int left = EtaWallLeft(_planFeedTotal - feedNow, _planRapidTotal - rapidNow, fro, rov,
                _etaLineElapsed, lineWall);
            _etaLeftSecs = left;
            _etaFinish = DateTime.Now.AddSeconds(left).ToString("HH:mm");
            string txt = "ETA " + FmtClock(left) + " · FIN " + _etaFinish;
            _progress.Set(frac, txt);

            if (s.StopImmediateState == 0 && !s.ToolChangeDue)
            {
                _editor.SetExecutionLine(exec1, GCodeEditor.ExecTint.Green);
                _viewer.SetExecutedLine(exec1);
                _runChip.Visible = true;
                // exec1 is zero-based, so one is added for the operator-facing number.
                _runChip.Text = "CUTTING · LINE " + (exec1 + 1) + " · ETA " + FmtClock(left);   // 1-based (Display)
            }
            else _runChip.Visible = false;
        }

        /// <summary>True when resuming needs the operator to confirm the travel back: no valid
        /// rest point, or any axis has moved more than <paramref name="epsMm"/> away from it.</summary>
        public static bool ResumeTravelConfirmNeeded(double[] curWorkMm, double[] restWorkMm,
                                                     bool restValid, double epsMm)
        {
            if (!restValid || restWorkMm == null || curWorkMm == null) return true;
            for (int i = 0; i < 3 && i < restWorkMm.Length && i < curWorkMm.Length; i++)
                if (Math.Abs(curWorkMm[i] - restWorkMm[i]) > epsMm) return true;
            return false;
        }

        /// <summary>Seconds left on the job at the current overrides. Time already spent on the
        /// running line beyond its own estimate is taken off, and the result never goes below 0.</summary>
        public static int EtaWallLeft(double feedRemaining, double rapidRemaining, double fro,
            double rov, double lineElapsed, double lineWall)
        {
            // Only time spent beyond the line's own estimate is taken off. Elapsed time within the
            // estimate is already counted through feedNow and rapidNow, so subtracting it here
            // would count it twice.
            double heldWall = Math.Max(0, lineElapsed - lineWall);
            // The +0.5 rounds to the nearest second before truncating, and the outer Max keeps the
            // result at 0 or above even when the overrun exceeds what is left.
            return (int)Math.Max(0, feedRemaining / fro + rapidRemaining / rov - heldWall + 0.5);
        }

        void UpdateToolChange(MachineSnapshot s)
        {
            bool due = ToolChangeArmed(s.ToolChangeDue, _m.ActiveRun);
            // This runs only on the rising edge, so the hold point and tool-length mark are
            // recorded once for each pause, not on every poll.
            if (due && !_lastToolChangeDue)
            {
                // the board's line from the poll that saw the wait (the caret's event can still be queued)
                _toolWaitIsPlainM0 = ToolWaitIsPlainM0(_editor.ProgramText.Split('\n'), DisplayExecLine());
                // A plain M0 pause is not a tool change, so tool length is not marked as changed.
                if (!_toolWaitIsPlainM0)
                    ToolLengthState.MarkToolChanged();
                // PAUSE POINT, stored in WORK coordinates
                _toolHoldWork = new[] { s.Pos[0], s.Pos[1], s.Pos[2] };
                StartupLog.Write((_toolWaitIsPlainM0 ? "program pause (M0)" : "tool change")
                    + ": hold point (work) X" + s.Pos[0].ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                    + " Y" + s.Pos[1].ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                    + " Z" + s.Pos[2].ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            }
            _lastToolChangeDue = due;
            if (due)
            {
                // slot for the readout stays honest across manual drop/probe/clear
                int slot = s.SelectedToolSlot > 0 ? s.SelectedToolSlot : s.ToolSlot;
                bool stale = !_toolWaitIsPlainM0 && slot > 0 && !ToolLengthState.IsFresh(slot);
                _btnToolChange.Latched = true;              // due/latched push, lit while pending
                _btnToolChange.Text = _toolWaitIsPlainM0 ? "PAUSED  M0" : "TOOL CHANGE";
                _btnToolChange.SubText = (stale && slot > 0) ? "T" + slot + " LENGTH STALE — PROBE"
                    : _toolWaitIsPlainM0 ? "PRESS TO CONTINUE" : "PRESS TO RESUME";
                _btnToolChange.SubColorL = stale ? Theme.RedSoft : Theme.AmberBright;
                // The phase repeats every 1.8 s. The glow follows a raised cosine from 0.25 up to
                // 0.70 and back.
                double ph = (Environment.TickCount % 1800) / 1800.0;
                _btnToolChange.GlowStrength = (float)(0.25 + 0.45 * (0.5 - 0.5 * Math.Cos(ph * 2 * Math.PI)));
            }
            else
            {
                if (_plainM0GoPending)
                {
                    int age = Environment.TickCount - _plainM0GoArmTick;
                    // Continue fires only when the line the continue was armed for is still the
                    // current line, so a cursor move cannot resume somewhere else, and once the poll
                    // shows the wait released (StartRunFromLine refuses while it is due).
                    if (PlainM0GoFires(true, s.ToolChangeDue, _m.IsExecuting, _ackBusy, _plainM0GoCancel, age)
                        && _currentLine == _plainM0GoLine)
                    {
                        _plainM0GoPending = false;                // one press → one resume
                        StartupLog.Write("program pause (M0): single-press continue from line " + _plainM0GoLine);
                        StartRunFromLine(_plainM0GoLine, false);
                    }
                    else if (_plainM0GoCancel || age > 5000 || _currentLine != _plainM0GoLine)
                    {
                        _plainM0GoPending = false;                // STOP/E-STOP/cursor moved/expired
                        StartupLog.Write("program pause (M0): armed continue dropped ("
                            + (_plainM0GoCancel ? "STOP" : _currentLine != _plainM0GoLine ? "cursor moved" : "expired") + ")");
                    }
                }
                _toolWaitIsPlainM0 = false;
                _btnToolChange.Latched = false;             // clean usable pushbutton again
                _btnToolChange.SubText = null;
                _btnToolChange.Text = "TOOL CHANGE";
                _btnToolChange.GlowStrength = 0f;
            }
        }

        void UpdateGlows()
        {
            foreach (var b in _glowButtons)
            {
                b.GetGlow(out Color c, out float st, out int pr);
                _lastGlow.TryGetValue(b, out float prev);
                // The halo is redrawn only when the glow strength changes by more than 0.02, which
                // limits repaints from small animation steps.
                if (Math.Abs(st - prev) > 0.02f) { _lastGlow[b] = st; InvalidateHalo(b, 30); }
            }
            foreach (var t in new[] { _togSpindle, _togVacuum, _togDust, _togLight })
            {
                if (t == null) continue;
                t.GetGlow(out Color c, out float st, out int pr);
                _lastGlow.TryGetValue(t, out float prev);
                if (Math.Abs(st - prev) > 0.02f) { _lastGlow[t] = st; InvalidateHalo(t, 18); }
            }
        }

        void SyncStepButtons()
        {
            var labels = StepLabels();
            bool changed = false;
            for (int i = 0; i < 4; i++)
            {
                // This compares only the first four labels, so the step segment is expected to
                // hold at least four items.
                if (_stepSeg.Items[i] != labels[i]) { _stepSeg.Items[i] = labels[i]; changed = true; }
            }
            if (_stepSeg.SelectedIndex != _stepIndex) { _stepSeg.SelectedIndex = _stepIndex; changed = true; }
            if (_stepSeg.DimAll != !_stepJogMode) { _stepSeg.DimAll = !_stepJogMode; changed = true; }
            if (changed) _stepSeg.Invalidate();
            _btnStepMode.Latched = _stepJogMode;
            string mt = _stepJogMode ? "STEP · ON" : "STEP · OFF";
            if (_btnStepMode.Text != mt) _btnStepMode.Text = mt;
            // the jog pads follow the step / jog mode
            foreach (var p in _padButtons)
                if (p.StepMode != _stepJogMode) { p.StepMode = _stepJogMode; p.Invalidate(); }
        }

        /// <summary>Slider value (mm/s or in/s) → internal in/s. Pure conversion.</summary>
        double JogUnitToInPerSec()
        {
            switch (_cfg.JogSpeedUnits)
            {
                // 1 mm/min equals 1/1524 in/s.
                case "mm/min": return 1.0 / 1524.0;       // 1 in/s = 25.4 × 60 = 1524 mm/min
                case "in/s": return 1.0;
                default: return 1.0 / Units.MmPerInch;              // mm/s
            }
        }
        double MaxJogAbs()
        {
            double mx = 0.1;
            for (int i = 0; i < _axes; i++) mx = Math.Max(mx, _cfg.JogSpeed[i]);
            // MaxJogAbs converts back to the slider's unit, with a floor of 0.1 in/s. Example:
            // with mm/s units and a top axis speed of 2 in/s, the result is 50.8.
            return mx / JogUnitToInPerSec();
        }
        /// <summary>Snap increment for the slider's live value, in its own unit. Coarser as the
        /// number grows, so one drag gesture still sweeps the whole range rather than
        /// needing hundreds of pixels of travel to cover it.</summary>
        double JogUnitSnap()
        {
            switch (_cfg.JogSpeedUnits)
            {
                case "mm/min": return 10;
                case "in/s": return 0.05;
                default: return 1;             // mm/s
            }
        }
        void ConfigureJogSlider() => ConfigureJogSlider(true);
        void ConfigureJogSlider(bool seedDefault)
        {
            // sameMode is true only when this is not a fresh seed and neither mode nor units
            // changed. Only then is the old slider value kept, since a value in other units would
            // mean something different.
            bool sameMode = !seedDefault && _jogSliderMode == _cfg.JogSpeedMode && _jogSliderUnits == _cfg.JogSpeedUnits;
            double keep = _jogSlider.Value;
            if (_cfg.JogSpeedMode == "ABSOLUTE")
            {
                double max = MaxJogAbs();
                double snap = JogUnitSnap();
                // linear range from max/100 up to max, snapped to the unit's step
                double floor = Math.Max(0.01, max / 100.0);
                _jogSlider.SetFlatLinear(floor, max, snap);
                double defSeed = _cfg.DefaultJogSpeed > 0 ? _cfg.DefaultJogSpeed
                    : (_cfg.JogSlowPercent / 100.0) * max;
                // The seed is snapped to the unit's step, so the first value lands on a slider
                // detent.
                defSeed = Math.Round(defSeed / snap) * snap;
                // a Settings change (count, max speed, mode or units) must never drag the live
                // value somewhere nobody asked for — clamp into range but keep what was chosen.
                _jogSlider.Value = sameMode
                    ? Math.Max(floor, Math.Min(max, keep))
                    : Math.Min(max, defSeed);
            }
            else
            {
                _jogSlider.SetFlatLinear(1, 100, 1);
                double defSeed = _cfg.DefaultJogSpeed > 0 ? Math.Min(100, _cfg.DefaultJogSpeed) : _cfg.JogSlowPercent;
                _jogSlider.Value = sameMode
                    ? Math.Max(1, Math.Min(100, keep))
                    : defSeed;
            }
            _jogSliderMode = _cfg.JogSpeedMode; _jogSliderUnits = _cfg.JogSpeedUnits;
        }

        /// <summary>One axis's own jog speed at the slider's live value: the smaller of the
        /// slider and the axis's configured max, or the axis max scaled by the slider %.</summary>
        double JogAxisVel(int axis)
        {
            if (_cfg.JogSpeedMode == "ABSOLUTE")
            {
                // The slider value is in the displayed unit (mm/s or in/s). Cap at the
                // per-axis jog max (stored in in/s, its native unit) so no axis exceeds
                // its config — full deflection on a fast axis stays at that axis max.
                return Math.Min(_jogSlider.Value * JogUnitToInPerSec(), _cfg.JogSpeed[axis]);
            }
            // In percent mode the slider value is clamped to between 1% and 100%.
            double frac = Math.Max(0.01, Math.Min(1.0, _jogSlider.Value / 100.0));
            return _cfg.JogSpeed[axis] * frac;
        }

        string JogSpeedReadout()
        {
            // Auto mode shows the absolute rate it produces (in/s or mm/s); the % is only
            // the normalized input and has nothing to do with the linear speed itself.
            if (_cfg.JogSpeedMode == "ABSOLUTE")
            {
                double ips = _jogSlider.Value * JogUnitToInPerSec();   // current value, any unit, to internal in/s
                return Units.Inch
                    ? ips.ToString("0.00", CultureInfo.InvariantCulture) + " in/s"
                    : (ips * Units.MmPerInch).ToString("0", CultureInfo.InvariantCulture) + " mm/s";
            }
            return ((int)(_jogSlider.Value + 0.5)).ToString() + "%";
        }

        /// <summary>Non-empty only when some axis runs below the speed the slider asks for —
        /// naming it is what makes the clamp legible.</summary>
        string JogCapReadout()
        {
            string f = Units.Inch ? "0.00" : "0";
            string shown = "";
            if (_cfg.JogSpeedMode != "ABSOLUTE")
            {
                // PERCENT mode scales EVERY axis by the same slider %, so the answer is one number
                // per axis slower than the fastest one.
                double f2 = Math.Max(0.01, Math.Min(1.0, _jogSlider.Value / 100.0));
                double top = 0;
                for (int i = 0; i < _axes; i++) if (_cfg.AxisChannel[i] >= 0) top = Math.Max(top, _cfg.JogSpeed[i]);
                for (int i = 0; i < _axes; i++)
                {
                    // Only axes more than 10% slower than the fastest configured axis are listed.
                    // Axes with a negative channel are not configured and are skipped.
                    if (_cfg.AxisChannel[i] < 0 || _cfg.JogSpeed[i] >= top * 0.9) continue;
                    double v = (Units.Inch ? _cfg.JogSpeed[i] : _cfg.JogSpeed[i] * Units.MmPerInch) * f2;
                    shown += (shown.Length > 0 ? " · " : "") + HelmSettings.AxisNames[i] + " " + v.ToString(f, CultureInfo.InvariantCulture);
                }
                return shown.Length > 0 ? shown + (Units.Inch ? " in/s" : " mm/s") : "";
            }
            for (int i = 0; i < _axes; i++)
            {
                if (_cfg.AxisChannel[i] < 0) continue;
                double cap = _cfg.JogSpeed[i] / JogUnitToInPerSec();       // this axis's ceiling in the displayed unit
                // The 0.1% tolerance keeps an axis whose cap equals the slider value from being
                // listed because of rounding.
                if (_jogSlider.Value <= cap * 1.001) continue;             // this axis is not the one clamping
                double shownCap = Units.Inch ? _cfg.JogSpeed[i] : _cfg.JogSpeed[i] * Units.MmPerInch;
                shown += (shown.Length > 0 ? " · " : "") + HelmSettings.AxisNames[i] + " " + shownCap.ToString(f, CultureInfo.InvariantCulture);
            }
            return shown.Length > 0 ? "MAX " + shown : "";
        }
        // ---------------- Jog ----------------
        bool AnyPadTouchHeld()
        {
            for (int i = 0; i < _padButtons.Count; i++)
                if (TouchInput.HasActiveContact(_padButtons[i])) return true;
            return false;
        }

        /// <summary>One evaluation of the jog gate, used by PadDown, OnStickXY and OnStickZ so
        /// the three can never disagree.</summary>
        bool JogBlocked
        {
            get { return JogGate.Blocked(_snap.Connected, _snap.EStopPressed,
                _liftBusy || _ackBusy, _snap.HomingActive, _m.IsExecuting, _snap.ToolChangeDue);
            }
        }

        string JogBlockReason()
        {
            if (!_snap.Connected) return "No board connection — jog is unavailable.";
            if (_snap.EStopPressed) return "The EMERGENCY STOP is pressed. Release and reset it, then run INIT.";
            if (_liftBusy || _ackBusy) return "The head is returning to position — wait for it to finish.";
            return "A program, homing or probe is executing — jog is locked out.";
        }

        void JogRefused(string reason)
        {
            Beep();
            int now = Environment.TickCount;
            // one alarm per burst of refused presses
            if (TickWindow.Within(now, _jogNoticeTick, 4000)) return;
            _jogNoticeTick = now;
            ShowAlarm("JOG BLOCKED", reason);
        }

        /// <summary>Names of the configured axes among <paramref name="axes"/> that read disabled
        /// in the last poll, joined with "+"; empty when none are.</summary>
        string DisabledAxisNames(params int[] axes)
        {
            // inside the bootup grace the status block is still zeroed, so "false" is an
            // unread axis rather than a confirmed disable
            if (_snap.QuietSleeping) return "";
            string names = "";
            foreach (int i in axes)
            {
                // Indexes outside 0 to 5, including the -1 that PadDown passes for an unused
                // direction, are ignored.
                if (i < 0 || i >= 6) continue;
                if (_cfg.AxisChannel[i] >= 0 && !_snap.En[i])
                {
                    if (names.Length > 0) names += "+";
                    names += HelmSettings.AxisNames[i];
                }
            }
            return names;
        }

        static string AxisDisabledMsg(string dis)
        {
            return dis + " axis is DISABLED. Run INIT to re-enable it. If it disables again the"
                + " instant you jog, it is on a limit switch — jog the OTHER direction to back"
                + " off — or a gantry is racked: HOME to square it.";
        }

        void PadDown(JogPadButton b)
        {
            if (JogBlocked) { JogRefused(JogBlockReason()); return; }
            {
                string dis = b.IsZ
                    ? DisabledAxisNames(VertAxisOf(b))
                    : DisabledAxisNames(b.DirX != 0 ? 0 : -1, b.DirY != 0 ? 1 : -1);
                if (dis.Length > 0) { JogRefused(AxisDisabledMsg(dis)); return; }
            }
            if (_stepJogMode)
            {
                // STEP-mode pad: ONE step of the active increment per press, along
                // the pad's axis(es) — a vertical pad steps Z ONLY, the 45° pads step X and Y
                // diagonally.
                double dMm = _cfg.StepSizesActiveMm()[_stepIndex];
                // Z pads carry their direction in DirY.
                int sgn = Math.Sign(b.DirY);
                if (b.IsZ)
                    _m.StepMove(VertAxisOf(b), sgn, dMm);
                else
                {
                    if (b.DirX != 0) _m.StepMove(0, b.DirX, dMm);
                    if (b.DirY != 0) _m.StepMove(1, b.DirY, dMm);
                }
                return;
            }
            // velocity scaled by the per-axis max jog speed; DirX/DirY/IsZ and the axis
            // come from the pad's own self-description, not from its name or row position.
            if (b.IsZ)
            {
                int vaz = VertAxisOf(b);
                _btnVel[vaz] = JogAxisVel(vaz) * Math.Sign(b.DirY);
            }
            else
            {
                if (b.DirX != 0) _btnVel[0] = JogAxisVel(0) * b.DirX;
                if (b.DirY != 0) _btnVel[1] = JogAxisVel(1) * b.DirY;
            }
            RecomputeJog();
        }

        void PadUp(JogPadButton b)
        {
            if (b.IsZ) _btnVel[VertAxisOf(b)] = 0.0;
            else { if (b.DirX != 0) _btnVel[0] = 0.0; if (b.DirY != 0) _btnVel[1] = 0.0; }
            RecomputeJog();
        }

        void OnStickXY(double nx, double ny)
        {
            // Stick input is dropped when no form of the app is active. A deflected stick then
            // stops the X and Y stick jog instead of moving the machine.
            if (Form.ActiveForm == null && (Math.Abs(nx) > 1e-9 || Math.Abs(ny) > 1e-9)) { _stickVel[0] = _stickVel[1] = 0.0; RecomputeJog(); return; }
            bool centered = Math.Abs(nx) < 1e-9 && Math.Abs(ny) < 1e-9;
            // The refusal alarm fires only when the stick leaves centre, not on every sample while
            // it is held deflected.
            if (JogBlocked) { _stickVel[0] = _stickVel[1] = 0; RecomputeJog(); if (!centered && _stickWasCentered) JogRefused(JogBlockReason()); _stickWasCentered = centered; return; }
            {
                string dis = DisabledAxisNames(0, 1);
                if (dis.Length > 0) { _stickVel[0] = _stickVel[1] = 0; RecomputeJog(); if (!centered && _stickWasCentered) JogRefused(AxisDisabledMsg(dis)); _stickWasCentered = centered; return; }
            }
            _stickWasCentered = centered;
            double mag = Math.Sqrt(nx * nx + ny * ny);
            if (mag > 1.0) mag = 1.0;
            if (mag < 1e-9) { _stickVel[0] = _stickVel[1] = 0.0; }
            else
            {
                // The speed scales with the square of the deflection, so half deflection gives a
                // quarter of the speed. The direction comes from nx/mag and ny/mag, so the curve
                // does not bend the path.
                double s = mag * mag;       // ease-in power curve, length-preserving and monotone
                // an axis pinned at its soft limit drops out; the other axis keeps moving alone
                bool xp = AxisPinned(0, nx), yp = AxisPinned(1, ny);
                // The free axis keeps moving only when it is deflected by more than 5%. Below
                // that, the combined vector is used, and each axis pinned at its limit is not
                // stopped here.
                if (yp && !xp && Math.Abs(nx) > 0.05) { _stickVel[0] = JogAxisVel(0) * s * Math.Sign(nx); _stickVel[1] = 0; }
                else if (xp && !yp && Math.Abs(ny) > 0.05) { _stickVel[0] = 0; _stickVel[1] = JogAxisVel(1) * s * Math.Sign(ny); }
                else
                {
                    _stickVel[0] = JogAxisVel(0) * s * (nx / mag);
                    _stickVel[1] = JogAxisVel(1) * s * (ny / mag);
                }
            }
            RecomputeJog();
        }

        void OnStickZ(double nx, double nz)
        {
            if (Form.ActiveForm == null && Math.Abs(nz) > 1e-9) { _stickVel[2] = 0.0; RecomputeJog(); return; }
            bool centered = Math.Abs(nz) < 1e-9;
            if (JogBlocked) { _stickVel[2] = 0; RecomputeJog(); if (!centered && _stickZWasCentered) JogRefused(JogBlockReason()); _stickZWasCentered = centered; return; }
            { string dis = DisabledAxisNames(2); if (dis.Length > 0) { _stickVel[2] = 0; RecomputeJog(); if (!centered && _stickZWasCentered) JogRefused(AxisDisabledMsg(dis)); _stickZWasCentered = centered; return; } }
            _stickZWasCentered = centered;
            // nz·|nz| keeps the sign and applies the same squared curve as the XY stick.
            _stickVel[2] = JogAxisVel(2) * nz * Math.Abs(nz);   // throttle up = Z+ (out of clamp)
            RecomputeJog();
        }

        /// <summary>True when the axis is within 1 mm of its own soft limit in the direction the
        /// deflection asks for, on a connected board with soft limits armed. A move away from
        /// the limit is never refused.</summary>
        bool AxisPinned(int axis, double deflection)
        {
            if (Math.Abs(deflection) < 1e-9) return false;
            var s = _snap;
            if (s == null || !s.Connected || !s.SoftLimitsArmed) return false;
            if (!_cfg.SoftLimitAxisSet(axis)) return false;
            double pos = s.MachPos[axis];
            // Only movement toward the nearby limit counts as pinned. Within 1 mm of the max
            // limit, a negative deflection is still allowed.
            return deflection > 0
                ? _cfg.SoftLimitMaxMm[axis] - pos < 1.0
                : pos - _cfg.SoftLimitMinMm[axis] < 1.0;
        }

        void RecomputeJog()
        {
            UiDoing("jog assert");
            try { RecomputeJogCore(); }
            finally { UiDoing("idle"); }
        }

        void RecomputeJogCore()
        {
            // panel jogs always own the channel — no arbitration, no ownership model
            for (int i = 0; i < 6; i++)
            {
                // Pad and stick velocities add together. The gate is rechecked for each axis, so a
                // block that appears mid-jog zeroes every axis on the next recompute.
                double v = _btnVel[i] + _stickVel[i];
                if (JogBlocked) v = 0.0;
                _m.SetAxisJog(i, v, JogSource.Panel);
            }
        }

        /// <summary>Fit the START button and the n user buttons inside the available width:
        /// START shrinks first, then the user buttons, then they wrap to two rows.</summary>
        public static void PackRunBar(int n, int availLeft,
                                              out int startW, out int userW, out bool twoRows, out int perRow)
        {
            startW = 272;
            userW = 108;
            perRow = Math.Max(1, n);
            twoRows = false;
            // Each user button takes its width plus a 10 px gap. START shrinks first, down to 186
            // px.
            if (n * (userW + 10) + startW > availLeft)
                startW = Math.Max(186, availLeft - n * (userW + 10));
            if (n > 0 && n * (userW + 10) + startW > availLeft)
                userW = Math.Max(68, (availLeft - startW) / n - 10);
            if (n >= 2 && n * (userW + 10) + startW > availLeft)
            {
                twoRows = true;
                // Two rows split the buttons with the extra one going to the first row. Example: 5
                // buttons give 3 per row. The width is recomputed for one row and capped at 108.
                perRow = (n + 1) / 2;
                userW = Math.Max(68, Math.Min(108, (availLeft - startW) / perRow - 10));
            }
        }
    }
}
