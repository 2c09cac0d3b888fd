using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using TorveFen.Controls;
using TorveFen.GCode;

namespace TorveFen {
    public partial class MainForm : Form {
        private void OnWindDeflection(double d) {
            if (_windShown && _windLiveMode) {
                if (d == 0.0) {
                    if (_windRate != 0.0) {
                        _windRate = 0.0;
                        // A failed zero of the wind rate is retried once; if the retry also fails,
                        // _windRate is already 0 and no further retry happens.
                        if (!_m.SetWindRate(0.0)) _m.SetWindRate(0.0);
                    }
                    return;
                }
                // Live wind takes only while the job is held; otherwise the press just beeps.
                if (_snap.StopImmediateState <= 0 || _m.ActiveRun != RunKind.Job) Beep();
                else {
                    _windRate = d;
                    // When the controller refuses the rate, the local rate is cleared, so WindTick
                    // does not act as if the wind were live.
                    if (!_m.SetWindRate(d)) { _windRate = 0.0; return; }
                }
            } else if (_windShown) {
                // Scrub mode: WindTick moves the trail by this deflection.
                _scrubDeflect = d;
            } else if (d == 0.0 && _windRate != 0.0) {
                _windRate = 0.0;
                _m.SetWindRate(0.0);
            }
        }

        /// <summary>Release the wind: clear the scrub deflection, force the slider back and zero the
        /// controller's wind rate. Safe to call any time.</summary>
        private void StopWind() {
            _scrubDeflect = 0.0;
            if (_windSlider != null) _windSlider.ForceRelease();
            if (_windRate != 0.0) {
                _windRate = 0.0;
                if (!_m.SetWindRate(0.0)) _m.SetWindRate(0.0);   // one retry
            }
        }

        /// <summary>Per-frame wind step. In live wind the editor follows the viewer's trail line and a
        /// stalled reverse wind lights the wall glow; in scrub mode the trail moves by the deflection
        /// over the elapsed time.</summary>
        private void WindTick() {
            int now = Environment.TickCount;
            // Environment.TickCount wraps, but the int subtraction still gives the right small
            // positive gap across the wrap. A negative or over-200 ms gap means a pause or the
            // first frame, so it is treated as one 33 ms frame and a scrub never jumps by a huge
            // step.
            int dt = now - _windTickLast;
            _windTickLast = now;
            if (dt < 0 || dt > 200) dt = 33;     // paused process / first frame

            if (_windShown && _windLiveMode && _windRate != 0.0) {
                // LIVE wind: the trail follows the head along the path, and the editor the line
                // the trail is on.
                _viewer.FollowHead(_snap.WorkX, _snap.WorkY, _snap.WorkZ);
                int vl = _viewer.TrailLine;
                if (vl >= 0) {
                    _m.ReportWindLine(vl);
                    if (vl != _windEditorLine) {
                        _windEditorLine = vl;
                        _editor.SetExecutionLine(vl, GCodeEditor.ExecTint.Amber);
                    }
                }
                // Wall detection: a reverse wind that stops moving for 700 ms has reached the start of
                // the retrace buffer; the slider shows a glow until it moves again.
                MachineSnapshot ws = _snap;
                double dx = ws.WorkX - _windStallX, dy = ws.WorkY - _windStallY, dz = ws.WorkZ - _windStallZ;
                // The threshold compares squared distances: 0.0004 mm² is a 0.02 mm radius, so any
                // move over 20 µm since the last tick counts as motion.
                bool moved = (dx * dx + dy * dy + dz * dz) > 0.0004;    // >20 µm since the last tick
                _windStallX = ws.WorkX; _windStallY = ws.WorkY; _windStallZ = ws.WorkZ;
                // Only a reverse wind can stall at the buffer start; a forward stall, or any
                // movement, resets the stall timer below.
                if (_windRate < 0.0 && !moved) {
                    _windStallMs += dt;
                    // The wall glow and log line fire once per stall, because _windAtWall stays
                    // set until the machine moves again or the wind is released.
                    if (_windStallMs >= 700 && !_windAtWall) {
                        _windAtWall = true;
                        _windSlider.ShowWallGlow(true);
                        StartupLog.Write("wind: reverse stalled at the retrace buffer start (line " + (vl + 1) + ") — STOP hands the wind to the stopped scrub");
                    }
                } else {
                    _windStallMs = 0;
                    if (_windAtWall) { _windAtWall = false; _windSlider.ShowWallGlow(false); }
                }
                return;
            }

            if (_windShown && !_windLiveMode && _scrubDeflect != 0.0) {
                // The scrub step is deflection times the elapsed seconds, so its speed does not
                // depend on frame rate. For example, a deflection of 0.5 over a 33 ms frame scrubs
                // 0.0165 s. The trail is bounded to lines 0 through _jobHighWater, so a scrub
                // never goes past where the job physically reached.
                int t = _viewer.ScrubBySecs(_scrubDeflect * (dt / 1000.0), 0, _jobHighWater);
                if (t >= 0 && t != _currentLine) {
                    _currentLine = t;
                    _windEditorLine = t;
                    _editor.SetExecutionLine(t, GCodeEditor.ExecTint.Amber);
                    // A scrub moves the resume point, so any stored rest position or rest line no
                    // longer matches.
                    _stopRestValid = false; _stopRestLineOk = false;
                }
                return;
            }
            if (_windAtWall) {   // wind released: clear the glow
                _windAtWall = false; _windStallMs = 0;
                if (_windSlider != null) _windSlider.ShowWallGlow(false);
            }
        }

        /// <summary>True when every axis wired to the controller is enabled; unwired axes
        /// are ignored.</summary>
        private bool InstalledAxesEnabled() {
            MachineSnapshot s = _snap;
            // The loop is capped at six axes and at the snapshot's length, so a shorter En array
            // cannot index out of range. An axis with a negative channel is unwired and is
            // skipped.
            int n = 6; if (n > s.En.Length) n = s.En.Length;
            for (int ax = 0; ax < n; ax++)
                if (_cfg.AxisChannel[ax] >= 0 && !s.En[ax]) return false;
            return true;
        }

        /// <summary>Show the wind slider while a job is feed-held (live wind) or stopped with a
        /// resumable position (scrub), and hide the named run buttons while it shows.</summary>
        private void SyncWindControls(bool running, bool held) {
            if (_windSlider == null) return;
            bool feedHeld = running && held && _m.ActiveRun == RunKind.Job;
            // Track the furthest line the job physically reached.
            if (running && _m.ActiveRun == RunKind.Job) {
                int pel = _m.PhysExecLine;
                if (pel > _jobHighWater) _jobHighWater = pel;
            }
            // Scrub at rest needs an idle, connected, enabled machine with no other panel sequence
            // pending. It also needs a resumable job with at least one line run and a drawn path.
            bool restScrub = !feedHeld && !running && !_m.IsExecuting
                && _resumeNeedsReapproach && _snap.Connected && !_snap.EStopPressed
                && !_liftBusy && !_ackBusy && !_slrBusy && !_rflWaiting
                && _jobHighWater > 0 && _viewer.SegmentCount > 0
                && InstalledAxesEnabled();
            bool scrubbing = feedHeld || restScrub;
            _viewer.WindScrub = feedHeld;
            // Live wind and scrub are different modes: when the mode flips
            // under an active deflection, release it.
            if (scrubbing && feedHeld != _windLiveMode) StopWind();
            _windLiveMode = feedHeld;
            if (restScrub && !_viewer.ScrubActive) {
                // A negative _currentLine is clamped to 0 when the scrub starts.
                _viewer.ScrubBegin(Math.Max(0, _currentLine));
                _windEditorLine = -1;    // the next wind step repaints the editor line
            } else if (!restScrub && _viewer.ScrubActive) {
                _viewer.ScrubEnd();
            }
            _windSlider.ScrubMode = restScrub;
            bool want = scrubbing;
            if (want != _windShown) {
                _windShown = want;
                _windSlider.Visible = want;
                // WIND owns the run-bar slot: named buttons step
                // aside while it winds, then return.
                foreach (HelmButton ub in _userRunButtons)
                    ub.Visible = !want && !string.IsNullOrEmpty(ub.Text);
                if (!want) {
                    StopWind();      // leaving wind mode always releases
                }
            }
            // This also catches a live rate left set while the slider visibility did not change.
            if (!want && _windRate != 0) StopWind();   // safety net on any state change
        }

        /// <summary>Keep the run-bar buttons in step with the configured action names: rename them,
        /// hide the unnamed ones, and tell the operator once when more buttons are named than the
        /// row has slots for.</summary>
        private void SyncRunBarButtons() {
            if (_userRunButtons.Count == 0 || _userRunButtonIdx.Count
                != _userRunButtons.Count) return;   // before the first build
            List<McodeAction> named = _cfg.NamedButtons();
            int showable = 0, shown = 0;
            for (int i = 0; i < _userRunButtons.Count; i++) {
                int mi = _userRunButtonIdx[i];
                if (mi < 0) continue;            // slot without an action
                showable++;
                McodeAction act = _cfg.FindMcode(mi);
                string nm = act != null ? (act.Name ?? "").Trim() : "";
                HelmButton b = _userRunButtons[i];
                if (nm.Length == 0) {
                    if (b.Visible) b.Visible = false;
                    continue;
                }
                shown++;
                nm = nm.ToUpperInvariant();
                if (b.Text != nm) { b.Text = nm; b.Invalidate(); }
                // While the wind slider shows, buttons stay hidden; SyncWindControls shows them
                // again when it leaves.
                if (!b.Visible && !_windShown) b.Visible = true;
            }
            // The alert shows once per overflow. It re-arms only after the named count fits the
            // laid-out slots again.
            if (named.Count > showable && !_runBarGrowthNoted) {
                _runBarGrowthNoted = true;
                StartupLog.Write("run bar: " + named.Count + " named buttons but " + showable +
                    " laid-out slots — restart to lay the row out again");
                HelmDialog.Alert(this, "TORVEFEN — BUTTONS", "Restart to show the new button",
                    "The machine row was laid out for " + showable + " button" + (showable == 1 ? "" : "s") +
                    " and you now have " + named.Count + ". Restart TorveFen and the row is rebuilt with all of them.",
                    HelmDialog.Tone.Info);
            }
            // Re-arm the notice once all named buttons fit the row again.
            if (named.Count <= showable) _runBarGrowthNoted = false;
        }

        // ---------------- actions ----------------
        /// <summary>Release every panel-driven jog: zero the held arrow / wheel and virtual-joystick
        /// velocities and stop the board's jogs (or just clear the jog intent when the board
        /// may not be written).</summary>
        private void ReleaseAllJogs() {
            Array.Clear(_btnVel, 0, _btnVel.Length);
            Array.Clear(_stickVel, 0, _stickVel.Length);
            try {
                // JogGate decides whether the board may be commanded. If it may not, only the
                // intent is cleared, so nothing is written to the board.
                if (JogGate.MayWriteBoardJogs(JogBlocked)) _m.StopAllJogs();
                else _m.ClearJogIntent();
            } catch {
                // ignore — STOP's own verb already ran
            }
        }

        /// <summary>True while any panel control still holds motion — an arrow, wheel, or
        /// virtual-joystick velocity.</summary>
        private bool AnyPanelJogActive() {
            foreach (double v in _btnVel) if (v != 0) return true;
            foreach (double v in _stickVel) if (v != 0) return true;
            return false;
        }

        /// <summary>STOP, panel side: cancel a pending plain-M0 continue, make a waiting lift stand
        /// down, release the wind, halt the controller, run action 5 while a board is connected,
        /// and release every panel jog.</summary>
        private void DoStop() {
            StartupLog.Write("STOP pressed | run=" + _m.ActiveRun + " toolWait=" + _snap.ToolChangeDue + " held=" + (_snap.StopImmediateState > 0));
            _plainM0AckContinue = false;
            // Both M0 flags are set so a pending plain-M0 continue neither fires nor waits.
            _plainM0GoCancel = true;
            _liftAbort = true;     // a waiting lift stands down instead of going on after STOP
            // The wind is released before Halt, so the slider cannot send a new rate after the
            // stop.
            StopWind();            // release the wind before halting
            UiDoing("STOP");
            _m.Halt();
            // Action 5 is invoked only while connected, and its failure is swallowed so STOP
            // always goes on to release the jogs.
            if (_snap.Connected) { try { _m.InvokeAction(5); } catch { } }
            ReleaseAllJogs();
            UiDoing("idle");
        }

        /// <summary>FEED HOLD, panel side: refused while homing or without a board; otherwise
        /// toggles the controller's feed hold.</summary>
        private void DoFeedHold() {
            if (_snap.HomingActive) { Beep(); return; }   // hold is for RUN, not HOME
            if (!_snap.Connected) { Beep(); return; }
            _m.FeedHoldToggle();
        }

        /// <summary>CYCLE START: pause/resume a running job, resume a stopped one through the safe
        /// re-approach, or start the loaded program from its first line behind the gates.</summary>
        private void DoCycleStart() {
            if (UiDemo) { _demoRunning = !_demoRunning; return; }
            if (_m.ActiveRun == RunKind.Job) {
                // a due tool change owns the run: only the amber button continues it
                if (_snap.ToolChangeDue) { Beep(); return; }
                DoFeedHold();
                return;
            }
            if (!_snap.Connected || _m.IsExecuting || _rflWaiting || _slrBusy) { Beep(); return; }
            if (!EnsureFileSaved() || _file == null) { Beep(); return; }
            if (_resumeNeedsReapproach && _currentLine > 0) {
                // Stopped mid-job: resume at the stop line. The head still at its rest point
                // re-approaches silently; moved (or no rest point) shows the move list first.
                double[] cur = { _snap.Pos[0], _snap.Pos[1], _snap.Pos[2] };
                bool confirm = ResumeTravelConfirmNeeded(cur, _stopRestWork, _stopRestValid, 0.5);
                if (!confirm && !ProgramRunAllowed()) return;
                StartupLog.Write("CYCLE START: resume at line " + (_currentLine + 1) + (confirm ? " (travel confirm)" : " (silent re-approach)"));
                StartRunFromLine(_currentLine, confirm);
                return;
            }
            if (!ProgramRunAllowed() || !StartGatesPassed(false)) return;
            ResetProgressRun();
            _jobStart = Environment.TickCount / 1000.0;
            _jobEnd = -1;
            _jobHighWater = -1;
            _currentLine = 0;
            _stopRestValid = false;
            _viewer.LiveRun = true;
            _viewer.TrailSeedLine = 0;
            RestoreFullPathIfLost();
            // the job re-collects the program it runs, stopped short if it is: the viewer keeps the full path
            _expectJobPathUpdate = JobPathGate.Next(_expectJobPathUpdate, JobPathEvent.Arm);
            StartupLog.Write("CYCLE START: " + Path.GetFileName(_file));
            if (!_m.Run(_file, 0, RunKind.Job, -1, BuildFinalGate())) {
                _expectJobPathUpdate = JobPathGate.Next(_expectJobPathUpdate, JobPathEvent.Abort);
                _viewer.LiveRun = false;
                AlertRun("Program did not start", _m.LastError);
            }
        }

        /// <summary>The machine-side preconditions of a run, each refused with its own reason: link,
        /// E-stop, a wired axis disabled, an axis past its soft limit (offering the 1 mm recovery
        /// moves), a pending tool change.</summary>
        private bool ProgramRunAllowed() {
            MachineSnapshot s = _snap;
            if (!s.Connected) {
                AlertRun("No machine link", "No board is connected (the status chip reads NO LINK). Check the machine's power and cable.");
                return false;
            }
            if (s.EStopPressed) {
                AlertRun("EMERGENCY STOP is pressed", "Release and reset the E-STOP, run INIT, then start again.");
                return false;
            }
            // resting motors are disabled on purpose: the start wakes them before it moves
            if (!s.QuietSleeping && !InstalledAxesEnabled()) {
                string dis = DisabledAxisNames(0, 1, 2, 3, 4, 5);
                AlertRun("Axis disabled", AxisDisabledMsg(dis.Length > 0 ? dis : "An"));
                return false;
            }
            if (s.ToolChangeDue) {
                AlertRun("Tool change pending", "Finish the tool change with the amber TOOL CHANGE button first.");
                return false;
            }
            if (_cfg.AnySoftLimitSet && s.SoftLimitsArmed) {
                SlrPlan plan = SoftLimitRecovery.Plan(_axes, ax => _cfg.SoftLimitAxisSet(ax), ax => s.En[ax],
                    s.MachPos, _cfg.SoftLimitMinMm, _cfg.SoftLimitMaxMm);
                CultureInfo ic = CultureInfo.InvariantCulture;
                string bad = HelmSettings.AxisNames[plan.BadAxis];
                if (plan.Kind == SlrKind.Refuse) {
                    AlertRun(bad + " is far past its soft limit", bad + " sits " + plan.OverMm.ToString("0.#", ic) +
                        " mm past its limit — more than the " + SoftLimitRecovery.MaxRecoverMm.ToString("0", ic) +
                        " mm the recovery moves. Jog it back inside (or re-home), then start again.");
                    return false;
                }
                if (plan.Kind == SlrKind.NotEnabled) {
                    AlertRun(bad + " is at its soft limit and disabled", "Run INIT to enable it, then start again — the recovery moves it back inside.");
                    return false;
                }
                if (plan.Kind == SlrKind.Seek) {
                    StringBuilder mv = new StringBuilder();
                    foreach (SlrAxisMove m in plan.Moves)
                        mv.Append("\n  ").Append(HelmSettings.AxisNames[m.Axis]).Append(" → machine ").Append(m.TargetMm.ToString("0.###", ic));
                    if (HelmDialog.Confirm(this, "TORVEFEN — SOFT LIMIT", "Axis at its soft limit",
                            "A program cannot start with an axis on its soft limit. Move it " + SoftLimitRecovery.InsideMm.ToString("0", ic) +
                            " mm back inside now?" + mv + "\n\nThen press CYCLE START again.", "MOVE INSIDE", HelmDialog.Tone.Warn))
                        RunSoftLimitRecovery(plan, s.StopImmediateState > 0);
                    return false;
                }
            }
            return true;
        }

        /// <summary>The recovery moves on a worker (each blocks until the axis settles); the UI only
        /// hears the outcome.</summary>
        private void RunSoftLimitRecovery(SlrPlan plan, bool held) {
            _slrBusy = true;
            new Thread(() => {
                string err = null;
                try {
                    // a tripped limit leaves the board's stop latched; moves run only once it is clear
                    if (held) { err = _m.ClearFeedHoldForRetract(3000); if (err == "") err = null; }
                    foreach (SlrAxisMove mv in plan.Moves) {
                        if (err != null) break;
                        string r = _m.MachineMoveAndWait(mv.Axis, mv.TargetMm, _cfg.JogSpeed[mv.Axis] * Units.MmPerInch, () => _closing);
                        if (!string.IsNullOrEmpty(r)) err = HelmSettings.AxisNames[mv.Axis] + ": " + r;
                    }
                } catch (Exception ex) { err = KflopController.Describe(ex); }
                StartupLog.Write("soft-limit recovery: " + (err ?? "done"));
                SafeInvoke(() => {
                    _slrBusy = false;
                    if (err != null) AlertRun("Soft-limit recovery did not complete", err);
                });
            }) { IsBackground = true, Name = "SoftLimitRecovery" }.Start();
        }

        /// <summary>STEP: run the caret line alone, then move the caret to the next line.</summary>
        private void DoSingleStep() {
            if (UiDemo || !_snap.Connected || _m.IsExecuting || _rflWaiting) { Beep(); return; }
            if (!EnsureFileSaved() || _file == null) { Beep(); return; }
            if (!ProgramRunAllowed()) return;
            int line = Math.Max(0, _editor.CurrentLine);
            if (line >= _editor.LineCount) { Beep(); return; }
            _stepLine = line;
            _currentLine = line;
            _resumeNeedsReapproach = false;
            _editor.SetExecutionLine(line, GCodeEditor.ExecTint.Green);
            _expectJobPathUpdate = JobPathGate.Next(_expectJobPathUpdate, JobPathEvent.Arm);
            if (!_m.Run(_file, line, RunKind.Job, line)) {
                _expectJobPathUpdate = JobPathGate.Next(_expectJobPathUpdate, JobPathEvent.Abort);
                _stepLine = -1;
                AlertRun("Step did not start", _m.LastError);
            }
        }

        /// <summary>REWIND: back to line 1 — caret, resume point, trail and clock.</summary>
        private void DoRewind() {
            if (_m.IsExecuting || _rflWaiting) { Beep(); return; }
            _currentLine = 0;
            _stepLine = -1;
            _resumeNeedsReapproach = false;
            _stopRestValid = false; _stopRestLineOk = false;
            _jobHighWater = -1;
            _jobStart = -1; _jobEnd = -1;
            _editor.SetExecutionLine(0, GCodeEditor.ExecTint.Green);
            _editor.ClearExecutionLine();
            _viewer.LiveRun = false;
            _viewer.TrailSeedLine = 0;
            _viewer.SetExecutedLine(-1);
            ResetProgressRun();
        }

        /// <summary>The amber TOOL CHANGE / M0 button. A plain M0 arms a single-press continue; an M6
        /// first brings a head that was jogged away back to the hold point (Z up, XY over, Z down),
        /// then lets the program go on.</summary>
        private void DoToolChangeAck() {
            MachineSnapshot s = _snap;
            if (!ToolChangeArmed(s.ToolChangeDue, _m.ActiveRun) || _ackBusy) { Beep(); return; }
            if (_toolWaitIsPlainM0) {
                // M0 stops the program once its pause lets go; that stop (OnRunCompleted) arms the continue.
                _plainM0GoLine = _currentLine;
                _plainM0GoArmTick = Environment.TickCount;
                _plainM0GoCancel = false;
                _plainM0AckContinue = true;
                StartupLog.Write("program pause (M0): acknowledged at line " + _plainM0GoLine);
                _m.ToolChangeAck();
                return;
            }
            int slot = s.SelectedToolSlot > 0 ? s.SelectedToolSlot : s.ToolSlot;
            if (slot > 0 && !ToolLengthState.IsFresh(slot))
                MdiMessage("T" + slot + " length is STALE — probe it (TOOL PROBE) before the next cut that depends on it.", true);
            double[] hold = _toolHoldWork;
            // Off the hold point by more than 0.05 mm on any axis: the head goes back before the ack.
            bool off = hold != null && (Math.Abs(s.Pos[0] - hold[0]) > 0.05 || Math.Abs(s.Pos[1] - hold[1]) > 0.05
                                        || Math.Abs(s.Pos[2] - hold[2]) > 0.05);
            _ackBusy = true;
            _liftBusy = off;
            _liftAbort = false;
            StartupLog.Write("tool change: acknowledged" + (off ? " — returning to the hold point first" : ""));
            new Thread(() => {
                string err = null;
                try {
                    if (off) {
                        if (s.StopImmediateState > 0) { err = _m.ClearFeedHoldForRetract(3000); if (err == "") err = null; }
                        // work → machine with the origin the hold point was taken in
                        double ox = s.MachPos[0] - s.Pos[0], oy = s.MachPos[1] - s.Pos[1], oz = s.MachPos[2] - s.Pos[2];
                        double safeZ = Math.Max(_cfg.SafeZMachineMm, _latestSnap.MachPos[2]);
                        int[] axes = { 2, 0, 1, 2 };
                        double[] to = { safeZ, hold[0] + ox, hold[1] + oy, hold[2] + oz };
                        for (int i = 0; i < axes.Length && err == null; i++) {
                            string r = _m.MachineMoveAndWait(axes[i], to[i], _cfg.JogSpeed[axes[i]] * Units.MmPerInch, () => _liftAbort || _closing);
                            if (!string.IsNullOrEmpty(r)) err = HelmSettings.AxisNames[axes[i]] + ": " + r;
                        }
                    }
                    if (err == null && !_liftAbort) _m.ToolChangeAck();
                } catch (Exception ex) { err = KflopController.Describe(ex); }
                SafeInvoke(() => {
                    _ackBusy = false;
                    _liftBusy = false;
                    if (err != null && !_liftAbort)
                        AlertRun("Tool change — return to the hold point failed", err +
                            "\n\nThe program is still waiting. Jog the head back and press TOOL CHANGE again, or STOP.");
                });
            }) { IsBackground = true, Name = "ToolChangeAck" }.Start();
        }

        private void DoSpindleToggle() {
            if (!_snap.Connected) { Beep(); return; }
            _m.SpindleToggle(_snap.SpindleOn, _spindleCcwArmed);
        }

        /// <summary>CW/CCW arms the direction for the next spindle start; never flips a turning spindle.</summary>
        private void DoSpindleDirToggle() {
            if (_snap.SpindleOn || _m.IsExecuting) { Beep(); return; }
            _spindleCcwArmed = !_spindleCcwArmed;
        }

        // ---------------- overrides ----------------
        private void ApplyFeedPercent(double f) {
            _feedOvrPct = (int)Math.Round(f * 100);
            _m.SetFeedOverride(f);
        }

        private void ResetFeed() {
            _feedSlider.Value = 1;
            ApplyFeedPercent(1);
        }

        /// <summary>The board's feed override can be changed behind the panel (a program, the
        /// pendant): re-read it, keep it inside the slider's 10–300 %, and follow it.</summary>
        private void ReclampFeedOverride() {
            if (_feedSlider.Dragging || !_snap.Connected) return;
            double f = _m.GetFeedOverride();
            if (double.IsNaN(f) || f <= 0) return;
            double c = Math.Max(0.1, Math.Min(3.0, f));
            if (c != f) _m.SetFeedOverride(c);
            if (Math.Abs(c - _feedSlider.Value) > 0.005) _feedSlider.Value = c;
            _feedOvrPct = (int)Math.Round(c * 100);
        }

        /// <summary>The spindle knob sets the speed of the next start; on a turning spindle with a
        /// programmed S it becomes the spindle override. On a stopped spindle the override goes back
        /// to 1, so an old factor does not scale the next start.</summary>
        private void ApplySpindleRpm(double rpm) {
            _m.SpindleCmdRpm = rpm;
            double progS = _m.GetProgrammedS();
            if (_snap.SpindleOn && progS >= 1) _m.ApplySpindleOverride(rpm / progS, true);
            else if (!_snap.SpindleOn && _m.GetSpindleOverride() != 1) _m.ApplySpindleOverride(1, false);
        }

        private void ResetSpindle() {
            double progS = _m.GetProgrammedS();
            double rpm = progS >= 1 ? progS : Math.Min(12000d, _cfg.SpindleMaxRpm);
            _spindleSlider.Value = rpm;
            ApplySpindleRpm(rpm);
        }

        /// <summary>Where the spindle knob should sit: the actual speed while the spindle turns,
        /// NaN (leave it) while stopped or while the operator drags it.</summary>
        public static double SpindleKnobSync(bool on, double rpm, bool dragging) {
            if (dragging || !on || !(rpm > 0)) return double.NaN;
            return rpm;
        }

        /// <summary>Text of the machine's init C program (action 11's file), read once and cached;
        /// empty when none is configured or it can't be read.</summary>
        private string InitProgramText() {
            if (_initText != null) return _initText;
            // The cache is set to empty before the read, so a failed or missing read is cached too
            // and is not retried. AdoptActionFile clears the cache to null to force a re-read.
            _initText = "";
            try {
                McodeAction n = _cfg.FindMcode(11);
                string f = n != null ? (n.File ?? "").Trim() : "";
                if (f.Length > 0) {
                    // A relative file name is resolved under the C programs folder.
                    string full = Path.IsPathRooted(f) ? f : Path.Combine(_cfg.CProgramsDir, f);
                    if (File.Exists(full)) _initText = File.ReadAllText(full);
                }
            } catch { }
            return _initText;
        }

        private string ServoClampAdvice() {
            if (_servoClampAdvice != null) return _servoClampAdvice;
            // Empty means no advice. Like the init text, it is computed once until AdoptActionFile
            // resets it.
            _servoClampAdvice = "";
            try { _servoClampAdvice = KMotionImport.ServoClampWarning(InitProgramText(), _cfg.AxisChannel); }
            catch { }
            if (_servoClampAdvice.Length > 0)
                StartupLog.Write("servo limits: " + _servoClampAdvice.Replace("\n\n", " — ").Replace("\n", " · "));
            return _servoClampAdvice;
        }

        /// <summary>MANUAL TUNE — open (or raise) the manual tuning window for the KFLOP controller.
        /// Gated on the 'shepherd' entitlement; the window is told when a program, homing or the
        /// Autopilot is running.</summary>
        private void OpenManualTune() {
            if (!ShepherdEntitled()) {
                StartupLog.Write("MANUAL TUNE refused: no 'shepherd' entitlement on this install (fail-closed gate, destination check)");
                return;
            }
            KflopController kflop = _m as KflopController;
            if (kflop == null) { AlertRun("Manual tune", "Manual tuning needs the KFLOP controller."); return; }
            // The board is woken before the early return, so raising an already-open window also
            // wakes it.
            kflop.QuietWakeAsync("manual tune");
            if (_manualTuneForm != null && !_manualTuneForm.IsDisposed) { _manualTuneForm.BringToFront(); return; }
            _manualTuneForm = new ManualTuneForm(kflop, _cfg, _s,
                () => _m.IsExecuting || _snap.HomingActive
                    || (_shepherdScreen != null && !_shepherdScreen.IsDisposed && _shepherdScreen.EngineActive),
                () => _m.IsExecuting ? "a program is running"
                    : _snap.HomingActive ? "homing is running" : "the Autopilot is running",
                null);
            _manualTuneForm.FormClosed += delegate { _manualTuneForm = null; };
            _manualTuneForm.Show(this);
            Rectangle wa = Screen.FromControl(this).WorkingArea;
            // The window sits near the form's top-right, then is clamped to the working area so it
            // stays on the screen.
            _manualTuneForm.Location = new Point(
                Math.Max(wa.Left, Math.Min(Right - _manualTuneForm.Width - S(20), wa.Right - _manualTuneForm.Width)),
                Math.Max(wa.Top, Math.Min(Top + S(40), wa.Bottom - _manualTuneForm.Height)));
        }

        /// <summary>TUNING SHEPHERD — open (or raise) the axis tuning window for the KFLOP controller,
        /// seeded with the servo limits parsed from the init program. Gated on the 'shepherd'
        /// entitlement.</summary>
        private void OpenAxisTune() {
            if (!ShepherdEntitled()) {
                StartupLog.Write("AXIS TUNE refused: no 'shepherd' entitlement on this install (fail-closed gate, destination check)");
                return;
            }
            // The tuning window works on the live KFLOP board only.
            KflopController kflop = _m as KflopController;
            if (kflop == null) { AlertRun("Tuning Shepherd", "The Tuning Shepherd needs the KFLOP controller."); return; }
            kflop.QuietWakeAsync("axis tune");

            if (_axisTuneForm != null && !_axisTuneForm.IsDisposed) {
                _axisTuneForm.BringToFront();
                return;
            }
            // The limits are parsed from the cached init text, so they reflect the file wired at
            // the last cache reset.
            Dictionary<int, KMotionImport.ServoLimits> probe = KMotionImport.ParseServoLimits(InitProgramText());
            _axisTuneForm = new AxisTuneForm(kflop, _cfg, () => _snap, probe, _s);
            _axisTuneForm.OpenHomeSwitchGuide = OpenHomeSwitchGuide;
            _axisTuneForm.FormClosed += delegate { _axisTuneForm = null; };
            _axisTuneForm.Show(this);
            Rectangle wa = Screen.FromControl(this).WorkingArea;
            _axisTuneForm.Location = new Point(
                Math.Max(wa.Left, Math.Min(Right - _axisTuneForm.Width - S(20), wa.Right - _axisTuneForm.Width)),
                Math.Max(wa.Top, Math.Min(Top + S(60), wa.Bottom - _axisTuneForm.Height)));
        }

        /// <summary>Run a configured M-code action button. Needs a connected board; an unwired
        /// button first offers to wire it, and a C-program action must find its file.</summary>
        private void InvokeActionButton(int index) {
            McodeAction act = _cfg.FindMcode(index);
            string nm = act != null && !string.IsNullOrEmpty(act.Name) ? act.Name : "This button";
            if (!_snap.Connected) {
                AlertRun(nm + " needs the controller",
                    "No board is connected (the status chip reads NO LINK). Check the machine's power and cable — the panel reconnects on its own within a second or two.");
                return;
            }
            // If the operator wires the action, the press is retried through recursion. Because of
            // the check above, this can recurse only while wiring succeeds and the action is still
            // reported unconfigured.
            if (!_cfg.ActionConfigured(index)) { if (OfferToWireAction(index, nm)) InvokeActionButton(index); return; }
            // C-program actions (ActionType 4/5/6) need their program file on this PC.
            if (act.ActionType == 4 || act.ActionType == 5 || act.ActionType == 6) {
                string relf = (act.File ?? "").Trim();
                string full = Path.IsPathRooted(relf) ? relf : Path.Combine(_cfg.CProgramsDir, relf);
                if (!File.Exists(full)) { AlertRun(nm + " program not found", "The configured C program does not exist:\n" + full +
                    "\n\nEither the KMotion folder in SETTINGS → PATHS is wrong for this machine, or the file moved — point " + nm + " at the right .c in SETTINGS → ACTIONS."); return; }
            }
            string prev = UiDoing("action " + nm);
            // The previous status is restored even if the action throws.
            try { _m.InvokeAction(index); } finally { UiDoing(prev); }
        }

        /// <summary>Offer to wire an action from this machine's own KMotion folder and return whether
        /// one got wired: first the program KMotionCNC runs for it, otherwise a program the operator
        /// picks from the C programs folder.</summary>
        private bool OfferToWireAction(int index, string label) {
            string inst = (_cfg.KMotionInstallDir ?? "").Trim();
            string progDir = _cfg.CProgramsDir;
            bool dirOk = false;
            // The install folder must be set and the programs folder must exist; any exception
            // counts as not OK.
            try { dirOk = inst.Length > 0 && Directory.Exists(progDir); } catch { }
            if (!dirOk) {
                AlertRun(label + " needs a KMotion folder first",
                    "TorveFen can't look for machine programs because the KMotion install folder isn't set (or doesn't exist):\n" +
                    (inst.Length > 0 ? inst : "(not set)") +
                    "\n\nSet it in SETTINGS → PATHS, then press " + label + " again.");
                return false;
            }
            string folder = ""; try { folder = KMotionImport.ActionFileFromInstall(inst, index); } catch { }
            if (folder.Length > 0) {
                bool have = File.Exists(Path.IsPathRooted(folder) ? folder : Path.Combine(progDir, folder));
                if (have && HelmDialog.Confirm(this, "TORVEFEN — " + label, label + " is not set up yet",
                        "Every machine has its own " + label + " program, so TorveFen does not ship one.\n\n" +
                        "KMotionCNC on this PC runs:\n  " + folder + "\n\n" +
                        "Use that? (You can change it any time in SETTINGS → ACTIONS.)",
                        "USE IT", HelmDialog.Tone.Info))
                    return AdoptActionFile(index, label, folder);
            }
            // Otherwise list the candidate init programs and let the operator pick one.
            List<string> cands;
            try { cands = KMotionImport.FindInitCandidates(inst); } catch { cands = new List<string>(); }
            string why;
            if (cands.Count == 0) why = "No machine setup program was found under:\n  " + progDir +
                "\n\nPick the .c file that initialises your machine."; else {
                StringBuilder sb = new StringBuilder("Every machine has its own " + label + " program, so TorveFen does not ship one.\n\n");
                sb.Append("These programs in " + progDir + " set up a coordinate system, so one of them is probably yours:\n");
                // At most six candidates are listed, and the rest are summarised as a count.
                for (int i = 0; i < cands.Count && i < 6; i++)
                    sb.Append("  ").Append(cands[i]).Append('\n');
                if (cands.Count > 6) sb.Append("  …and ").Append(cands.Count - 6).Append(" more\n");
                why = sb.ToString();
            }
            if (!HelmDialog.Confirm(this, "TORVEFEN — " + label, label + " is not set up yet",
                    why + "\nOpening " + progDir + " so you can pick it.",
                    "CHOOSE THE PROGRAM", HelmDialog.Tone.Info)) return false;
            OpenFileDialog ofd = new OpenFileDialog() {
                Title = "Choose the " + label + " program", Filter = "KFLOP C programs|*.c|All files|*.*",
                InitialDirectory = progDir,
                FileName = cands.Count > 0 ? Path.Combine(progDir, cands[0]) : "" };
            using (ofd) {
                if (ofd.ShowDialog(this) != DialogResult.OK) return false;
                string throughFull = ofd.FileName, through = throughFull;
                // A pick inside the programs folder is stored relative to it, with the leading
                // separators stripped. A pick outside it keeps the full path.
                try { if (throughFull.StartsWith(progDir, StringComparison.OrdinalIgnoreCase))
                          through = throughFull.Substring(progDir.Length).TrimStart('\\', '/'); } catch { }
                return AdoptActionFile(index, label, through);
            }
        }

        /// <summary>Wire the action to the given program file, save the settings and re-apply the
        /// wiring on the controller.</summary>
        private bool AdoptActionFile(int index, string label, string relPath) {
            McodeAction act = _cfg.FindMcode(index);
            if (act == null) return false;
            act.File = relPath;
            // Type 0 is treated as unset and becomes 4, a C-program action. A P0 outside 1–7 is
            // forced to 1.
            if (act.ActionType == 0) act.ActionType = 4;
            if (act.P0 <= 0 || act.P0 > 7) act.P0 = 1;
            _cfg.SaveOverrides();
            // Both caches are dropped so the newly wired file's program and limits get re-read.
            _initText = null;            // re-read from the newly wired file
            _servoClampAdvice = null;
            try { _m.ReapplyWiring(); }
            catch (Exception ex) { StartupLog.Write("action " + label + ": reapply failed — " + ex.Message); }
            StartupLog.Write("action " + label + " wired to " + relPath);
            return true;
        }

        private void DoHomeAll() {
            if (!_snap.Connected || _m.IsExecuting) { Beep(); return; }
            if (!ConfirmHoming("Home all axes?")) return;
            if (!_m.HomeAll()) AlertRun("Homing failed to start", _m.LastError);
        }
        /// <summary>Nothing is configured to home: offer to open SETTINGS → HOMING, where the axes
        /// and their switches are set up.</summary>
        private void DoHomeUnconfigured() {
            if (!HelmDialog.Confirm(this, "TORVEFEN — HOMING", "No homing is configured yet",
                    "Set up which axes home and their limit switches in SETTINGS → HOMING " +
                    "(the KMotionCNC import doesn't carry homing). Open it now?", "OPEN SETTINGS", HelmDialog.Tone.Warn)) return;
            OpenSetup(5);   // the settings may have changed the axes; its switch probe opens DIAG
        }
        private void DoHomeAxis(int axis) {
            if (!_snap.Connected || _m.IsExecuting) { Beep(); return; }
            if (!ConfirmHoming("Home the " + HelmSettings.AxisNames[axis] + " axis?")) return;
            if (!_m.HomeAxis(axis)) AlertRun("Homing failed to start", _m.LastError);
        }
        private bool ConfirmHoming(string what) {
            if (!_cfg.ConfirmHoming) return true;
            return HelmDialog.Confirm(this, "TORVEFEN — HOMING", what,
                "Homing moves toward the limit switches. Make sure the Z axis is raised and the table is clear before continuing.", "OK", HelmDialog.Tone.Warn);
        }
        /// <summary>True when every homable, configured axis reports homed.</summary>
        private bool AllAxesHomed(MachineSnapshot s) {
            for (int ax = 0; ax < _axes; ax++)
                if (_cfg.AxisChannel[ax] >= 0 && _cfg.AxisHomeConfigured(ax) && !s.Homed[ax]) return false;
            return true;
        }
        /// <summary>SET: zero=true sets the masked axes to zero; zero=false uses the values in
        /// their target boxes.</summary>
        private void DoZeroConfirmless(int mask) { DoSetZero(mask, true); }
        private void DoSetZero(int mask, bool zero) {
            double[] targetsMm = new double[6];
            if (!zero) {
                for (int ax = 0; ax < _axes; ax++) {
                    if ((mask & (1 << ax)) == 0) continue;
                    double v;
                    if (!TryParseTarget(_target[ax].Text, out v)) { Beep(); return; }
                    targetsMm[ax] = v;
                }
            }
            DoSetZeroTargets(mask, targetsMm, zero);
        }

        /// <summary>Set the work offsets of the masked axes to the given targets.</summary>
        internal void DoSetZeroTargets(int mask, double[] targetsMm, bool zero) {
            if (!_m.SetWorkOffsets(mask, targetsMm, zero)) AlertRun("Offset failed", _m.LastError);
        }
        private void DoGoAxes(int mask) {
            double[] v = new double[6];
            // Any unparsable target on a masked axis aborts the whole move with a beep, before
            // anything is sent.
            for (int ax = 0; ax < _axes; ax++) { if ((mask & (1 << ax)) != 0 && !TryParseTarget(_target[ax].Text, out v[ax])) { Beep(); return; } }
            DoGoTargets(mask, v);
        }
        /// <summary>Rapid move of the masked axes to the given work targets, refused when a target
        /// lies outside the armed machine travel.</summary>
        internal void DoGoTargets(int mask, double[] targetsMm) {
            if (!_snap.Connected) { Beep(); return; }
            if (_m.IsExecuting) { Beep(); return; }
            // With travel checking on and limits armed, the machine-space targets are checked
            // against the travel bounds first.
            if (_cfg.TravelCheckEnabled && (HomedWithArmedLimits(_snap) || ZFloorArmed(_snap))) { MachineSnapshot s = _snap;
                double[] abs = new double[] { double.NaN, double.NaN, double.NaN };
                for (int ax = 0; ax < 3; ax++)
                    if ((mask & (1 << ax)) != 0) abs[ax] = targetsMm[ax] + (s.MachPos[ax] - s.Pos[ax]);
                bool[] hard; double[] lo, hi; EffectiveGateBounds(s, out hard, out lo, out hi);
                // With only the Z floor armed, X and Y are not bounded.
                if (!HomedWithArmedLimits(s)) { hard[0] = false; hard[1] = false; }   // Z floor only: X and Y are not bounded
                string refusal = TargetGateCheck(abs, hard, lo, hi);
                if (refusal != null) { AlertRun("GO refused — outside machine travel", refusal); return; } }
            string line = "G21 G90 G0";
            for (int ax = 0; ax < _axes; ax++)
                if ((mask & (1 << ax)) != 0) line += " " + HelmSettings.AxisNames[ax] + targetsMm[ax].ToString("F4", System.Globalization.CultureInfo.InvariantCulture);
            if (!_m.RunGCodeLine(line)) AlertRun("GO failed", _m.LastError);
        }

        private string LastFileStore { get { return Path.Combine(_cfg.DataDir, "LastFile.txt"); } }

        // Restore cascade decision, pure (file probes are the callers' I/O). 'S' = the stored path
        // exists: load it, silently. 'M' = a path is remembered but the file is gone: nothing is
        // loaded. 'F' = no path stored: fall back to GFilesCNC.
        public static char ClassifyRestore(bool storeHasPath, bool storedExists) {
            // A missing path goes to 'F', and a path whose file is gone goes to 'M'. 'M'
            // deliberately does not fall back to GFilesCNC.
            if (!storeHasPath) return 'F';
            if (!storedExists) return 'M';
            return 'S';
        }

        // The most plausible replacement for a missing stored file: the NEWEST sibling with the same
        // extension, by last-write time. Ties keep the earlier index. -1: no sibling.
        public static int PickNewestSibling(string[] names, long[] writeTicks, string missingName) {
            if (names == null || writeTicks == null) return -1;
            string ext = null;
            try { ext = System.IO.Path.GetExtension(missingName); } catch { }
            // With no extension on the missing name, .ngc is assumed.
            if (string.IsNullOrEmpty(ext)) ext = ".ngc";
            int best = -1;
            int n = Math.Min(names.Length, writeTicks.Length);
            for (int i = 0; i < n; i++) {
                string nm = names[i];
                if (nm == null || !nm.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(nm, missingName, StringComparison.OrdinalIgnoreCase)) continue;   // the dead reference itself
                // The strict greater-than keeps the earlier index on equal times.
                if (best < 0 || writeTicks[i] > writeTicks[best]) best = i;
            }
            return best;
        }

        /// <summary>Reload the last NC file on startup. A remembered file that is gone loads nothing;
        /// the operator is told where it went, with the newest sibling as a hint. Only when no path
        /// was ever stored does the GFilesCNC list supply the first existing program. The probing
        /// runs off the UI thread; the result is applied on the UI thread.</summary>
        private void RestoreLastFile() {
            string store = LastFileStore;
            string gfiles = System.IO.Path.Combine(_cfg.KMotionDataDir, "GFilesCNC.txt");
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object won) {
                try {
                    // Phase 1: store-first, trusting the store's own path.
                    string loadPath = null;
                    if (File.Exists(store)) {
                        string fromStore = File.ReadAllText(store).Trim();
                        // A stored path of three characters or fewer is treated as nothing stored.
                        if (fromStore.Length > 3) loadPath = fromStore;
                    }
                    char cls = ClassifyRestore(loadPath != null, loadPath != null && File.Exists(loadPath));
                    if (cls == 'S') { RestoreConclude(loadPath, null, null, false); return; }
                    if (cls == 'M') {
                        // Remembered but gone: nothing loads. Hint the newest sibling in the old
                        // folder only if the folder is reachable; no GFilesCNC fallback here.
                        string hint = null; bool folderSeen = false;
                        try {
                            string old = Path.GetDirectoryName(loadPath);
                            if (old != null && Directory.Exists(old)) {
                                folderSeen = true;
                                string[] fn = Directory.GetFiles(old);
                                string[] nm = new string[fn.Length];
                                long[] tk = new long[fn.Length];
                                for (int i = 0; i < fn.Length; i++) {
                                    nm[i] = Path.GetFileName(fn[i]);
                                    tk[i] = File.GetLastWriteTime(fn[i]).Ticks;
                                }
                                int bi = PickNewestSibling(nm, tk, Path.GetFileName(loadPath));
                                if (bi >= 0) hint = nm[bi] + "   (" + new System.DateTime(tk[bi]).ToString("MM-dd HH:mm", CultureInfo.InvariantCulture) + ")";
                            }
                        } catch { }
                        RestoreConclude(null, loadPath, hint, folderSeen);
                        return;
                    }
                    // Phase 2 (nothing stored): GFilesCNC fallback.
                    if (File.Exists(gfiles)) foreach (string l in File.ReadAllLines(gfiles)) {
                        string p = l.Trim();
                        if (p.Length > 3 && File.Exists(p)) { RestoreConclude(p, null, null, false); return; }
                    }
                } catch (Exception ex) { StartupLog.Write("restore: probe failed: " + ex.Message); }
            });
        }

        /// <summary>Runs on the UI thread: unless the operator already has a program, touched one,
        /// or a run is executing, load the winner or — for a remembered file that is missing — log
        /// it and tell the operator where it went.</summary>
        private void RestoreConclude(string loadPath, string missingPath, string hint, bool folderSeen) {
            // Every conclusion is marshalled to the UI thread. The operator's state is checked
            // there, because it may have changed during the background probe.
            SafeInvoke(delegate {
                // A file that is loaded or touched, or a job that is running, always beats the
                // startup restore.
                if (_file != null || _operatorTouchedProgram || _m.IsExecuting) return;   // the operator won
                if (loadPath != null) { LoadFile(loadPath, false); return; }
                if (missingPath == null) return;                                           // nothing to restore
                StartupLog.Write("restore: last file missing, nothing loaded: " + missingPath +
                    (hint != null ? " | newest sibling: " + hint : "") + (folderSeen ? "" : " | folder unreachable"));
                string msg = folderSeen
                    ? Path.GetFileName(missingPath) + "\nis gone from\n" + Path.GetDirectoryName(missingPath) +
                      (hint != null ? "\n\nNewest program in that folder:\n" + hint : "") + "\n\nNothing was loaded — open the file you want yourself."
                    : Path.GetDirectoryName(missingPath) + "\nis unreachable (share still offline?), so the last program\n" +
                      Path.GetFileName(missingPath) + "\ncould not be reloaded.\n\nNothing was loaded — open it yourself once the share is back.";
                AlertRun("Last program not found", msg);
            });
        }
        private void UpdateFileInfo() {
            if (_file == null) { _lblFileInfo.Text = "no program loaded"; return; }
            int n = _editor.LineCount;
            _lblFileInfo.Text = Path.GetFileName(_file) + " · " + n.ToString("N0", CultureInfo.InvariantCulture) + " lines";
        }
        /// <summary>Load a program into the editor and remember it. operatorGesture = the operator
        /// asked for it: marks the program as touched and resets feed and rapid overrides. A
        /// different file re-fits the view; a reload of the same file keeps the operator's frame.</summary>
        private void LoadFile(string path, bool operatorGesture = true) {
            if (_m.IsExecuting) {
                AlertRun("Load refused", "A program is running — STOP it before loading another file.");
                return;
            }
            if (_editor.Modified && !HelmDialog.Confirm(this, "TORVEFEN — OPEN PROGRAM", "Discard unsaved changes?",
                    "The current program has edits that have not been saved. They will be lost.", "OK", HelmDialog.Tone.Warn)) return;
            try {
                // The path comparison ignores case, matching Windows path semantics.
                bool sameFile = _file != null && string.Equals(path, _file, StringComparison.OrdinalIgnoreCase);
                _editor.ProgramText = File.ReadAllText(path);
                // The path is stored before the state is reset; a failed store is ignored so the
                // load still happens.
                try { File.WriteAllText(LastFileStore, path); } catch { }
                _file = path;
                if (operatorGesture) _operatorTouchedProgram = true;   // the explicit gesture (startup restore loads with the flag clear)
                if (!sameFile) ArmFileWatch(path);   // a different program means a different watch target (reloads don't re-arm)
                _fileMTime = File.GetLastWriteTime(path);
                _pendingReloadMTime = DateTime.MinValue;
                _currentLine = 0;   // reset the run caret and the viewer's executed-path colouring
                _resumeNeedsReapproach = false;
                _jobHighWater = -1;
                if (operatorGesture) {
                    ResetFeed();
                    // The rapid override is capped at 100% and at the configured maximum.
                    double frame = Math.Min(1.0, _cfg.MaxRapidFRO);
                    _rapidSlider.Value = frame;
                    _m.SetRapidOverride(frame);
                }
                _editor.SetExecutionLine(0, GCodeEditor.ExecTint.Green);  // caret back to line 1
                _hasBounds = false; _boundsStale = false;           // the readout belongs to the file it was parsed from
                _frameVerifyPending = false; _frameStagedSegs = null;   // the old file's trace is void
                _editor.ClearExecutionLine();
                _viewer.SetExecutedLine(-1);
                _viewer.LiveRun = false;
                UpdateFileInfo();
                ResetProgressPlan(null);
                _fullPathSegs = null;
                if (sameFile) { _viewFitDone = true; }
                else { _viewFitDone = false; _viewStamp0 = _viewer.UserViewStamp; }   // new file fits; a same-file reload keeps the operator's frame
                RequestPreview();
            } catch (Exception ex) { AlertRun("Open failed", ex.Message); }
        }
        private void DoOpen() {
            using (OpenFileDialog dlg = new OpenFileDialog()) {
                dlg.Filter = "G-code files (*.ngc;*.nc;*.tap;*.txt)|*.ngc;*.nc;*.tap;*.txt|All files (*.*)|*.*";
                try { dlg.InitialDirectory = (_file != null) ? Path.GetDirectoryName(_file) : _cfg.GCodeDir; } catch { }
                if (dlg.ShowDialog(this) == DialogResult.OK) LoadFile(dlg.FileName, true);
            }
        }
        private void DoNew() {
            if (_editor.Modified && !HelmDialog.Confirm(this, "TORVEFEN — NEW PROGRAM", "Discard unsaved changes?",
                    "The current program has edits that have not been saved. They will be lost.", "OK", HelmDialog.Tone.Warn)) return;
            _editor.ProgramText = "";
            _file = null; _operatorTouchedProgram = true;
            _lblFileInfo.Text = "(new)";
            _currentLine = 0; _jobHighWater = -1;
            _viewer.ClearPath();
            ResetProgressPlan(null);
            _fullPathSegs = null;
        }
        private bool DoSave(bool silent) {
            if (_file == null) {
                using (SaveFileDialog dlg = new SaveFileDialog()) {
                    dlg.Filter = "G-code files (*.ngc)|*.ngc|All files (*.*)|*.*";
                    try { dlg.InitialDirectory = _cfg.GCodeDir; } catch { }
                    if (dlg.ShowDialog(this) != DialogResult.OK) return false;
                    _file = dlg.FileName; _operatorTouchedProgram = true;
                }
            }
            try {
                File.WriteAllText(_file, _editor.ProgramText);
                _editor.MarkSaved();
                _fileMTime = File.GetLastWriteTime(_file);
                UpdateFileInfo();
                // A save after edits marks the parsed bounds as stale rather than clearing them.
                if (_hasBounds) _boundsStale = true;   // edits change what the file will cut
                return true;
            } catch (Exception ex) { AlertRun("Save failed", ex.Message); return false; }
        }
        private bool EnsureFileSaved() {
            // With no file, DoSave opens a save dialog; cancelling it returns false.
            if (_file == null || _editor.Modified) return DoSave(true);
            return true;
        }

        // ---------------- toolpath preview ----------------
        /// <summary>Ask for the loaded program's toolpath: the board's dry run once it is ready
        /// (OnTick starts it), or the local parser when no machine is behind this PC.</summary>
        private void RequestPreview() {
            if (_file == null) return;
            if (!_viewMode) { _previewPending = true; return; }
            string err = null;
            List<PathSeg> segs = null;
            try { segs = GCodeParser.Parse(_editor.ProgramText, out err); } catch (Exception ex) { err = ex.Message; }
            if (segs == null) { StartupLog.Write("preview: local parse failed — " + err); return; }
            AdoptPath(segs);
        }

        /// <summary>The board's dry run of the loaded program (no metal moves); its path arrives
        /// through PathUpdated.</summary>
        private void DoSimulate(bool interactive) {
            if (_file == null) return;
            if (!_m.Ready || _m.IsExecuting) { if (interactive) Beep(); return; }
            if (!_m.Run(_file, 0, RunKind.Preview)) {
                StartupLog.Write("preview: dry run did not start — " + _m.LastError);
                // a staged first-frame path beats an empty viewer
                if (_frameVerifyPending && _frameStagedSegs != null) AdoptPath(_frameStagedSegs);
                if (interactive) AlertRun("Preview failed", _m.LastError);
            }
        }

        /// <summary>Make this path the program's full path: viewer, travel bounds, ETA plan, and
        /// the first fit of a new file.</summary>
        private void AdoptPath(List<PathSeg> segs) {
            _frameVerifyPending = false;
            _frameStagedSegs = null;
            _fullPathSegs = segs;
            _viewer.SetSegments(segs);
            TrackBounds(segs);
            ResetProgressPlan(segs);
            if (!_viewFitDone) {
                if (_viewer.UserViewStamp == _viewStamp0) _viewer.ViewIso();
                _viewFitDone = true;
            }
        }

        // ---------------- reload on disk change ----------------
        /// <summary>Watch the loaded file; the watcher only raises a flag, the tick does the rest.</summary>
        private void ArmFileWatch(string path) {
            try {
                if (_fileWatch != null) { _fileWatch.EnableRaisingEvents = false; _fileWatch.Dispose(); _fileWatch = null; }
                _fileWatch = new FileSystemWatcher(Path.GetDirectoryName(Path.GetFullPath(path)), Path.GetFileName(path)) {
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName };
                FileSystemEventHandler flag = (a, b) => _fileChangedOnDisk = true;
                _fileWatch.Changed += flag;
                _fileWatch.Created += flag;
                _fileWatch.Renamed += (a, b) => _fileChangedOnDisk = true;
                _fileWatch.EnableRaisingEvents = true;
            } catch (Exception ex) { StartupLog.Write("reload: cannot watch " + path + " — " + ex.Message); }
        }

        /// <summary>Per tick: a new write time on the loaded file that holds still for one tick
        /// reloads it, once the machine is idle and the editor holds no unsaved edits.</summary>
        private void CheckFileReload() {
            if (_file == null || (!_fileChangedOnDisk && _pendingReloadMTime == DateTime.MinValue)) return;
            _fileChangedOnDisk = false;
            DateTime mt;
            try { if (!File.Exists(_file)) return; mt = File.GetLastWriteTime(_file); } catch { return; }
            // our own save (DoSave records its stamp) or nothing new
            if (mt == _fileMTime) { _pendingReloadMTime = DateTime.MinValue; return; }
            // an editor writes in steps: wait until the stamp stops moving
            if (mt != _pendingReloadMTime) { _pendingReloadMTime = mt; return; }
            if (_m.IsExecuting || _rflWaiting || _editor.Modified) return;
            StartupLog.Write("reload: " + Path.GetFileName(_file) + " changed on disk — reloaded");
            LoadFile(_file, false);
        }
    }
}
