/*
 * Decides whether a cycle start or resume may go ahead, handles E-STOP, runs the Z touch-off and
 * tool-probe flows, and covers viewer toggles, keyboard shortcuts and shutdown. TravelGatePassed
 * checks in a fixed order: the bed-guard floor, then the CAUTION cases (no limits, or limits not
 * armed), then a proven travel overrun, then an advisory; CautionConfirm stores the last accepted
 * situation in _cautionAckSig so that situation is not asked about again. BuildFinalGate captures
 * the bounds and limits as they are now and returns a closure that re-judges them against an
 * origin supplied later. The probe flows set _probeFlowBusy on the UI thread, run the blocking
 * controller calls on a background thread, and clear their state through SafeInvoke. Shutdown sets
 * _closing, which the probe workers poll as their cancel signal.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using TorveFen.Controls;
using TorveFen.Pendant;

namespace TorveFen
{
    public partial class MainForm : Form
    {
        // ========================================================= //
        //  TRAVEL CHECK — acknowledgement bookkeeping + override plumbing
        // ========================================================= //
        /// <summary>CAUTION branch (no limits / limits unarmed): if this exact situation was already acknowledged, pass silently; otherwise ask once and remember the signature for "accept once".</summary>
        private bool CautionConfirm(MachineSnapshot s, string heading, string body)
        {
            // The heading is part of the signature, so accepting "No soft limits configured" does
            // not cover a later "Limits not armed" prompt. Only one signature is kept, so
            // situations that alternate are asked about each time.
            string sig = heading + "\u00A7" + GateSituationSig(s);
            if (sig == _cautionAckSig) return true;
            bool ok = HelmDialog.Confirm(this, "TORVEFEN — TRAVEL CHECK", heading,
                body + "\n\nStart anyway? (asked once per situation — a new file, zero or limit change asks again)",
                "START ANYWAY", HelmDialog.Tone.Danger);
            // The signature is stored only on acceptance; a decline leaves the previous
            // acknowledgement in place.
            if (ok) _cautionAckSig = sig;
            return ok;
        }

        /// <summary>Bed-guard floor is armed when it is enabled and the Z work offset (machine Z − work Z) is at least 1 mm.</summary>
        private bool ZFloorArmed(MachineSnapshot s)
            => _cfg.ZFloorEnabled && Math.Abs(s.MachPos[2] - s.Pos[2]) >= 1.0;

        /// <summary>One log line per gate decision — invariant-culture numbers.</summary>
        private void GateLog(string verdict, MachineSnapshot s)
        {
            // Any exception while formatting or writing the log line is swallowed, so logging can
            // never change or block a gate verdict.
            try
            {
                // Invariant culture keeps the decimal point a period whatever the operator's
                // locale, so log lines read the same on every machine.
                var c = System.Globalization.CultureInfo.InvariantCulture;
                // The origin is machine minus work position per axis; for example, machine Z −30
                // and work Z 5 log an origin Z of −35.
                StartupLog.Write("gate: " + verdict
                    + " | bounds=" + (_hasBounds
                        ? ((_boundsStale ? "STALE " : "") + "X " + _minX.ToString("0.#", c) + ".." + _maxX.ToString("0.#", c)
                           + " Y " + _minY.ToString("0.#", c) + ".." + _maxY.ToString("0.#", c)
                           + " Z " + _minZ.ToString("0.#", c) + ".." + _maxZ.ToString("0.#", c))
                        : "NONE")
                    + " | origin (" + (s.MachPos[0] - s.Pos[0]).ToString("0.#", c) + ", " + (s.MachPos[1] - s.Pos[1]).ToString("0.#", c)
                    + ", " + (s.MachPos[2] - s.Pos[2]).ToString("0.#", c) + ")"
                    + " | conn=" + (s.Connected ? 1 : 0) + " armed=" + (s.SoftLimitsArmed ? 1 : 0)
                    + " floor=" + (ZFloorArmed(s) ? _cfg.ZFloorWorkMm.ToString("0.##", c) : "off")
                    + " | " + (_file == null ? "(no file)" : System.IO.Path.GetFileName(_file)));
            }
            catch { }
        }

        /// <summary>The start-gate predicate handed to CycleStart(): re-evaluates the travel check against the origin it is given, using the bounds and limits captured now. Null when the travel check is off or the bounds are missing or stale.</summary>
        private Func<double[], string> BuildFinalGate()
        {
            // A null return means "no gate", which the caller of CycleStart receives when the
            // check is disabled.
            if (!_cfg.TravelCheckEnabled) return null;
            // Bounds are refreshed before they are copied, so the closure judges the file as it is
            // on disk at this moment.
            EnsureFreshBounds();
            // Missing or stale bounds produce no gate at all, not a gate that always passes or
            // always fails.
            if (!_hasBounds || _boundsStale) return null; // no/stale verdict -> no gate
            // The bounds are copied into local arrays so the closure keeps the values from this
            // moment even if the fields change before it runs.
            double[] bmin = new double[] { _minX, _minY, _minZ };
            double[] bmax = new double[] { _maxX, _maxY, _maxZ };
            // When the machine is disconnected or its limits are not armed, every axis is treated
            // as unset. The closure then refuses only on the floor check and whatever
            // TravelGateCheck derives from the bounds alone.
            bool armedOk = _snap.Connected && _snap.SoftLimitsArmed;
            bool[] set = armedOk ? new bool[] { _cfg.SoftLimitAxisSet(0), _cfg.SoftLimitAxisSet(1), _cfg.SoftLimitAxisSet(2) } : new bool[] { false, false, false };
            // The limit arrays are copied element by element, so the closure holds its own arrays
            // and not references into _cfg.
            double[] lmin = new double[] { _cfg.SoftLimitMinMm[0], _cfg.SoftLimitMinMm[1], _cfg.SoftLimitMinMm[2] };
            double[] lmax = new double[] { _cfg.SoftLimitMaxMm[0], _cfg.SoftLimitMaxMm[1], _cfg.SoftLimitMaxMm[2] };
            // The floor is armed per call from the given origin's Z offset.
            bool zfOn = _cfg.ZFloorEnabled;
            // The floor height is captured once, but whether the floor is armed is decided per
            // call from the origin passed in.
            double zf = _cfg.ZFloorWorkMm;
            return originMm =>
            {
                // A null origin yields null, which reads as "fits", so an unknown origin never
                // blocks the start.
                if (originMm == null) return null; // unknown origin -> no opinion
                string why, adv;
                // This mirrors ZFloorArmed, using the given origin's Z in place of machine minus
                // work Z. An origin Z of −0.4 leaves the floor off; −12 arms it. Only the refusal
                // text is returned and the advisory is dropped, so this gate never raises a
                // CAUTION.
                TravelGateCheck(true, bmin, bmax, originMm, set, lmin, lmax,
                    zfOn && Math.Abs(originMm[2]) >= 1.0, zf, out why, out adv);
                return why;
            };
        }

        /// <summary>
        /// The TRAVEL CHECK guarding a cycle start or resume. Advisory, best-effort geometric
        /// estimate; the soft limits remain the true backstop.
        ///
        /// REFUSES when the program cuts below the armed bed-guard floor, or when the check proves
        /// the program exceeds travel; asks once (CAUTION) when no limits are set, the limits are
        /// not armed, or the travel cannot be fully checked; otherwise passes silently. Wholly inert
        /// when _cfg.TravelCheckEnabled is false.
        /// </summary>
        /// <param name="allowOverrideOnRefusal">true only for the mid-cut resume path, where a refusal
        /// offers an operator override.</param>
        private bool TravelGatePassed(bool allowOverrideOnRefusal)
        {
            // Cleared first so a caller reading _lastGateWasOverride afterwards sees only this
            // call's outcome, including on early returns.
            _lastGateWasOverride = false;
            if (!_cfg.TravelCheckEnabled)
            {
                GateLog("SKIP (travel check disabled in Setup)", _snap);
                return true;
            }
            // Every later step and log line reads s, so the whole decision is judged against a
            // single poll even if _snap is replaced meanwhile.
            MachineSnapshot s = _snap; // one atomic poll copy

            // ---- (1) BED-GUARD FLOOR ----
            if (ZFloorArmed(s))
            {
                // Bounds are refreshed before the floor comparison because the program file may
                // have been edited since it was loaded.
                EnsureFreshBounds(); // on-disk state before judging (file may have been edited)
                // The 0.005 mm tolerance absorbs rounding: with a floor of 0, a lowest Z of −0.004
                // passes and −0.01 refuses. When the bounds are missing or stale this test is
                // skipped and control falls through to the later steps.
                if (_hasBounds && !_boundsStale && _minZ < _cfg.ZFloorWorkMm - 0.005)
                {
                    var c = System.Globalization.CultureInfo.InvariantCulture;
                    string why = "Z cuts to work " + _minZ.ToString("0.##", c)
                        + " — below the BED-GUARD floor (work " + _cfg.ZFloorWorkMm.ToString("0.##", c)
                        + "). The floor protects the bed relative to your Z zero (SETTINGS → PROBE · LIMITS).";
                    GateLog("REFUSE (bed-guard floor)", s);
                    // Only the mid-cut resume path may override; a fresh start is refused
                    // outright.
                    if (!allowOverrideOnRefusal)
                    {
                        HelmDialog.Alert(this, "TORVEFEN — TRAVEL CHECK", "Job refused — below the bed-guard floor",
                            why, HelmDialog.Tone.Danger);
                        return false;
                    }
                    bool ok = HelmDialog.Confirm(this, "TORVEFEN — TRAVEL CHECK", "Resume cuts below the bed-guard floor",
                        why, "RESUME ANYWAY", HelmDialog.Tone.Danger);
                    // The override flag is set only when the operator accepts, so callers can tell
                    // an overridden pass from a clean one.
                    if (ok) { _lastGateWasOverride = true; GateLog("OVERRIDDEN by operator (bed-guard floor)", s); }
                    return ok;
                }
                // verified-clear bed floor falls through to (2): there may still be no limits
            }

            // ---- (2) CAUTION branches: no limits / limits not armed ----
            if (!_cfg.AnySoftLimitSet)
            {
                // With warnings turned off, a machine with no limits passes silently; the log
                // still records that the check was skipped.
                if (!_cfg.WarnIfLimitsUnset) { GateLog("SKIP (no limits set, warn off)", s); return true; }
                bool ok = CautionConfirm(s, "No soft limits configured",
                    "The machine has no soft limits set — the program's travel cannot be checked (SETTINGS → PROBE · LIMITS).");
                GateLog(ok ? "CAUTION accepted (no limits set)" : "CAUTION declined (no limits set)", s);
                return ok;
            }
            // This branch is reached only when at least one soft limit is configured, so any
            // prompt here concerns arming, not configuration.
            if (!HomedWithArmedLimits(s))
            {
                if (!_cfg.WarnIfLimitsUnset) { GateLog("SKIP (limits not armed, warn off)", s); return true; }
                bool ok = CautionConfirm(s, "Limits not armed",
                    "Soft limits are configured but NOT ARMED (machine not homed) — the program's"
                    + " travel cannot be checked against real travel. Home first.");
                GateLog(ok ? "CAUTION accepted (limits not armed)" : "CAUTION declined (limits not armed)", s);
                return ok;
            }

            // ---- (3) proven bad: the check says the program exceeds travel ----
            EnsureFreshBounds();
            // The axis flags come straight from the configuration, because step (2) has already
            // established that the limits are armed.
            bool[] set = new bool[] { _cfg.SoftLimitAxisSet(0), _cfg.SoftLimitAxisSet(1), _cfg.SoftLimitAxisSet(2) };
            // The live origin is machine minus work position, the same offset GateLog reports, so
            // a refusal can be matched to the logged origin.
            double[] liveOrigin = new double[] { s.MachPos[0] - s.Pos[0], s.MachPos[1] - s.Pos[1], s.MachPos[2] - s.Pos[2] };
            // The first argument tells TravelGateCheck whether the bounds are present and fresh;
            // the floor is armed from the same snapshot used in step (1).
            TravelGateCheck(_hasBounds && !_boundsStale,
                new double[] { _minX, _minY, _minZ }, new double[] { _maxX, _maxY, _maxZ },
                liveOrigin, set, _cfg.SoftLimitMinMm, _cfg.SoftLimitMaxMm,
                ZFloorArmed(s), _cfg.ZFloorWorkMm,
                out string refusal, out string advisory);
            if (refusal != null)
            {
                // Newlines are flattened so each gate decision stays on a single log line.
                GateLog("REFUSE — " + refusal.Replace('\n', ' '), s);
                if (!allowOverrideOnRefusal)
                {
                    HelmDialog.Alert(this, "TORVEFEN — TRAVEL CHECK", "Job refused — outside machine travel",
                        refusal + "\n\nFix the work zero (or the program) and try again. "
                        + "(If the LIMITS themselves are wrong, correct them in SETTINGS → PROBE · LIMITS; the SAFE-TRAVEL toggle there disables this gate entirely.)",
                        HelmDialog.Tone.Danger);
                    return false;
                }
                bool ok = HelmDialog.Confirm(this, "TORVEFEN — TRAVEL CHECK", "Resume exceeds machine travel",
                    refusal + "\n\nThe job is mid-cut, so an override is offered — but the machine WILL fault if this is real.",
                    "RESUME ANYWAY", HelmDialog.Tone.Danger);
                if (ok) { _lastGateWasOverride = true; GateLog("OVERRIDDEN by operator (resume)", s); }
                return ok;
            }

            // ---- (4) CAUTION: inside the proven travel but the file cannot be checked fully ----
            if (advisory != null)
            {
                // An advisory goes through CautionConfirm, so an "accept once" on an unchanged
                // situation passes silently the next time.
                bool ok = CautionConfirm(s, "Travel not fully checked", advisory);
                GateLog(ok ? "CAUTION accepted — " + advisory.Replace('\n', ' ') : "CAUTION declined", s);
                return ok;
            }
            // Reaching this point means no refusal and no advisory, so the start proceeds without
            // any dialog.
            GateLog("PASS", s);
            return true;
        }

        /// <summary>
        /// Effective per-axis machine bounds used by the travel checker: the configured soft limits,
        /// plus the BED-GUARD floor when armed, converted to machine Z with the current Z offset.
        /// </summary>
        private void EffectiveGateBounds(MachineSnapshot s, out bool[] set, out double[] mins, out double[] maxs)
        {
            // New arrays are built so that the floor adjustment below never writes into the
            // configured limit arrays.
            set = new bool[] { _cfg.SoftLimitAxisSet(0), _cfg.SoftLimitAxisSet(1), _cfg.SoftLimitAxisSet(2) };
            mins = new double[] { _cfg.SoftLimitMinMm[0], _cfg.SoftLimitMinMm[1], _cfg.SoftLimitMinMm[2] };
            maxs = new double[] { _cfg.SoftLimitMaxMm[0], _cfg.SoftLimitMaxMm[1], _cfg.SoftLimitMaxMm[2] };
            if (ZFloorArmed(s))
            {
                // the floor makes Z a checked axis even without a configured Z limit
                double floorMach = _cfg.ZFloorWorkMm + (s.MachPos[2] - s.Pos[2]); // floor in machine coordinates
                // With no configured Z limit, the floor becomes the minimum and 1e9 stands in as
                // an effectively unbounded maximum. With a configured minimum of −60 and a floor
                // at −50, Math.Max keeps −50.
                if (!set[2]) { set[2] = true; mins[2] = floorMach; maxs[2] = 1e9; }
                else mins[2] = Math.Max(mins[2], floorMach); // floor OR the configured limit, whichever is stricter
            }
        }

        /// <summary>
        /// Checks a MACHINE target point against the soft limits. Null = fits. NaN target axes
        /// (unknown state — fail open) or unset limit axes never refuse.
        /// </summary>
        public static string TargetGateCheck(double[] targetMach, bool[] axisLimitSet, double[] limMinMm, double[] limMaxMm)
        {
            // Invariant culture keeps the numbers in the message in the same format on every
            // locale.
            var c = System.Globalization.CultureInfo.InvariantCulture;
            // At most three axes are checked, and fewer if the target array is shorter;
            // axisLimitSet and the limit arrays must cover each index the target reaches.
            for (int a = 0; a < 3 && a < targetMach.Length; a++)
            {
                // NaN axes and axes without a limit are skipped, so they can never cause a
                // refusal.
                if (double.IsNaN(targetMach[a]) || !axisLimitSet[a]) continue;
                string an = HelmSettings.AxisNames[a];
                // The 0.005 mm tolerance applies at both ends; with a 300 mm maximum, a target of
                // 300.004 fits and 300.01 is refused. Axes are checked X, Y, Z in order and only
                // the first violation is reported.
                if (targetMach[a] > limMaxMm[a] + 0.005)
                    return an + " target machine " + targetMach[a].ToString("0.##", c) + " is past the " + an + "+ limit (" + limMaxMm[a].ToString("0.#", c) + ").";
                if (targetMach[a] < limMinMm[a] - 0.005)
                    return an + " target machine " + targetMach[a].ToString("0.##", c) + " is past the " + an + "− limit (" + limMinMm[a].ToString("0.#", c) + ").";
            }
            // Null means every checked axis is within its limits.
            return null;
        }

        // ------------------------------------------------------ E-STOP ---
        private void DoEStop()
        {
            // Flags any running Z-clear lift to stop before the controller is halted.
            _liftAbort = true; // cancel a running Z-clear lift
            StopWind();
            // The running state must be read before EStop, which clears it; AnchorEStopResume
            // needs it to decide whether to rewind.
            bool wasRunning = _m.IsExecuting; // read before EStop clears the running state
            _m.EStop();
            // The anchor is set before the re-approach flag and the recovery form, so both see the
            // rewound line.
            AnchorEStopResume(wasRunning);
            // Any resume from a line past the start requires a re-approach, whether or not the
            // anchor was rewound.
            _resumeNeedsReapproach = _currentLine > 0;
            ShowEStopRecovery();
        }

        /// <summary>Resume anchor at the ABORT. The controller executes ahead of the dispatch cursor,
        /// so after ABORT the resume line is moved back to the physical execution line
        /// (see HaltResumeLine); the rewind is logged and shown in the editor.</summary>
        private void AnchorEStopResume(bool runWasLive)
        {
            // No rewind happens when nothing was running or no line has been dispatched yet.
            if (!runWasLive || _currentLine <= 0) return;
            int cursor = _currentLine;
            _currentLine = HaltResumeLine(cursor, _m.PhysExecLine, false);
            // When the line did not move there is nothing to log or redraw.
            if (_currentLine == cursor) return;
            StartupLog.Write("estop: resume anchor — dispatch cursor " + cursor.ToString()
                + " rewound to physical line " + _currentLine.ToString() + " — the buffered lookahead between them was never cut");
            // The red tint marks the rewound resume line in the editor.
            _editor.SetExecutionLine(_currentLine, GCodeEditor.ExecTint.Red);
        }

        /// <summary>Recovery form shown after E-STOP; only one instance at a time.</summary>
        private void ShowEStopRecovery()
        {
            // A second E-STOP brings the existing recovery form to the front instead of opening
            // another one.
            if (_estopForm != null && !_estopForm.IsDisposed) { _estopForm.BringToFront(); return; }
            // The form receives the current resume line and whether homing is supported; its
            // callback triggers action button 11.
            _estopForm = new TorveFen.Controls.EStopRecoveryForm(
                this,
                () => InvokeActionButton(11),
                _m.HomingSupported,
                _currentLine);
            // Clearing the field on close lets the next E-STOP create a fresh form.
            _estopForm.FormClosed += (a, b) => _estopForm = null;
            _estopForm.Show(this);
            // The position is set after Show: centred horizontally over the main window, at a
            // scaled 140 px below its top edge.
            _estopForm.Location = new Point(Left + (Width - _estopForm.Width) / 2, Top + S(140));
        }

        // Z TOUCH OFF and TOOL PROBE: the blocking controller calls run on a worker thread;
        // the UI thread only starts the flow and shows the result.
        private void DoZTouchOff()
        {
            // _probeFlowBusy is set and cleared only on the UI thread, so this check and the set
            // below cannot race.
            if (_probeFlowBusy) return; // re-entrancy guard (on UI thread)
            // Probing is refused with a beep while disconnected or while a program is executing.
            if (!_snap.Connected || _m.IsExecuting) { Beep(); return; }
            if (!_m.ProbeConfigured)
            {
                AlertRun("Probe not configured", "Set the probe input bit (and feed/limits) in SETUP → PROBE · LIMITS first.");
                return;
            }
            // En[2] is the Z axis enable bit; probing with Z disabled is stopped here, before any
            // dialog.
            if (!_snap.En[2])
            {
                AlertRun("Z axis not enabled", "Run INIT (F9) first — the Z axis is disabled.");
                return;
            }
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            if (!HelmDialog.Confirm(this, "TORVEFEN — Z TOUCH OFF", "Probe down to the plate?",
                "Place the touch plate ON THE SPOILBOARD under the tool and clip the probe wire to the tool.\n\nZ moves DOWN up to "
                + _cfg.ProbeMaxDistMm.ToString("0.#", ci) + " mm at " + _cfg.ProbeFeedMmMin.ToString("0", ci)
                + " mm/min and stops at contact (it aborts cleanly if the plate is already touching or never reached).\n\nAt contact, work Z0 is set at BED height (contact − "
                + _cfg.ProbePlateThickMm.ToString("0.##", ci) + " mm plate), then Z lifts " + _cfg.ProbeRetractMm.ToString("0.#", ci) + " mm.",
                "PROBE DOWN", HelmDialog.Tone.Warn)) return;

            // The busy flag, the probe flag and the button latch are all set before the worker
            // starts, so a second press is ignored immediately.
            _probeFlowBusy = true;
            _m.ProbeSequenceActive = true;
            _btnTouchOff.Latched = true; _btnTouchOff.Invalidate();
            new System.Threading.Thread(() =>
            {
                string error = null;
                double contactWork = 0;
                try
                {
                    double stopWork, contact;
                    // The cancel callback reads _closing, so shutting down the form aborts the
                    // wait for probe contact.
                    error = _m.ProbeZDownAndWait(_cfg.ProbeMaxDistMm, _cfg.ProbeFeedMmMin,
                        out stopWork, out contact, () => _closing);
                    // The probe moves are over: the controller refuses an offset write while a
                    // probe sequence counts as executing.
                    _m.ProbeSequenceActive = false;
                    // The offset is written only when the probe reported no error.
                    if (string.IsNullOrEmpty(error))
                    {
                        contactWork = contact;
                        // A fresh poll supplies the current work Z after the retract, not the
                        // position at contact.
                        MachineSnapshot s = _m.Poll();
                        double[] mm = new double[6];
                        // For example, a plate of 12.7 mm, a current work Z of 3.0 and a contact
                        // at −2.0 give 12.7 + 5.0 = 17.7. Only index 2 is filled and the other
                        // entries stay 0.
                        mm[2] = _cfg.ProbePlateThickMm + (s.Pos[2] - contact); // Z offset = bed height
                        if (!_m.SetWorkOffsets(4, mm, false))
                            error = "Probe succeeded but writing the Z offset failed: " + _m.LastError;
                    }
                }
                catch (Exception ex) { error = KflopController.Describe(ex); }
                finally
                {
                    // The probe flag and the button latch clear on every worker exit path.
                    _m.ProbeSequenceActive = false;
                    // All UI changes are marshalled back to the UI thread; the busy flag is
                    // released there too, so a new flow cannot start until this result is shown.
                    SafeInvoke(() =>
                    {
                        _probeFlowBusy = false;
                        _btnTouchOff.Latched = false; _btnTouchOff.Invalidate();
                        if (string.IsNullOrEmpty(error))
                            HelmDialog.Alert(this, "TORVEFEN — Z TOUCH OFF", "Z zero set at bed height",
                                "Contact at work Z " + contactWork.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                                + " → bed is now work Z0 (plate " + _cfg.ProbePlateThickMm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
                                + " mm subtracted automatically). Program depths below 0 cut into the spoilboard.",
                                HelmDialog.Tone.Confirm);
                        else
                            HelmDialog.Alert(this, "TORVEFEN — Z TOUCH OFF", "Touch-off did not complete", error, HelmDialog.Tone.Warn);
                    });
                }
            }) { IsBackground = true, Name = "ZTouchOff" }.Start();
        }

        private void RunToolProbe(int slot)
        {
            if (_probeFlowBusy) return;
            // The tool table is re-read from disk on each probe, and the same rows list is written
            // back after a successful measurement.
            string tblPath = System.IO.Path.Combine(_cfg.DataDir, "Tool.tbl");
            var rows = ToolTableFile.Load(tblPath);
            ToolRow tool = null;
            // The first row whose slot matches is used.
            foreach (var t in rows) if (t.Slot == slot) { tool = t; break; }
            if (tool == null)
            {
                AlertRun("Tool probe", "Tool slot " + slot + " was not found in the tool table.");
                return;
            }

            // ManualToolAcquire receives this form, so the operator prompt to insert the tool
            // comes from the sequence itself.
            var seq = new ToolProbeSequence(_m, _cfg, new ManualToolAcquire(this));
            // A non-null preflight result is an error message; in that case nothing moves and no
            // confirmation is asked.
            string pre = seq.Preflight(_snap);
            if (pre != null) { AlertRun("Tool probe", pre); return; }

            var ci = System.Globalization.CultureInfo.InvariantCulture;
            if (!HelmDialog.Confirm(this, "TORVEFEN — TOOL PROBE", "Measure T" + slot + " length?",
                "The machine WILL MOVE, in this order:\n"
                + "1)  you insert T" + slot + " (prompt follows)\n"
                + "2)  Z rises to safe height (machine " + _cfg.SafeZMachineMm.ToString("0.##", ci) + ")\n"
                + "3)  rapid to the tool probe  X" + _cfg.ToolProbeXMm.ToString("0.##", ci)
                + "  Y" + _cfg.ToolProbeYMm.ToString("0.##", ci) + "\n"
                + "4)  down to search start Z" + _cfg.ToolProbeStartZMm.ToString("0.##", ci) + "\n"
                + "5)  probe down max " + _cfg.ProbeMaxDistMm.ToString("0.#", ci)
                + " mm at " + _cfg.ProbeFeedMmMin.ToString("0", ci) + " mm/min\n"
                + "6)  LENGTH ← this insertion's contact height; Z returns to safe height\n\n"
                + "The length is valid ONLY until the tool leaves the collet.",
                "START", HelmDialog.Tone.Warn)) return;

            // The busy flag is set only after the operator confirms, so a cancelled dialog leaves
            // no state behind.
            _probeFlowBusy = true;
            new System.Threading.Thread(() =>
            {
                double lenIn = 0;
                string error = null;
                try
                {
                    // Progress messages are marshalled onto the UI thread; the cancel callback is
                    // the same _closing check the touch-off flow uses.
                    error = seq.Run(tool,
                        msg => SafeInvoke(() => MdiMessage(msg, false)),
                        () => _closing, out lenIn);
                    if (string.IsNullOrEmpty(error))
                    {
                        // The length is stored in inches, the table's unit, whatever the display
                        // setting.
                        tool.Length = lenIn;                       // table unit = inches
                        // The file is saved first, then the table goes to the controller, then the
                        // slot is marked probed. An exception at any step lands in the catch, so
                        // the later steps are skipped.
                        ToolTableFile.Save(tblPath, rows);
                        _m.PushToolTable(rows);
                        ToolLengthState.MarkProbed(slot);
                    }
                }
                catch (Exception ex) { error = KflopController.Describe(ex); }
                finally
                {
                    SafeInvoke(() =>
                    {
                        _probeFlowBusy = false;
                        // The file info is refreshed on every exit path, including failures, after
                        // the busy flag is cleared.
                        UpdateFileInfo(); // refresh the loaded file's info after the new length
                        if (string.IsNullOrEmpty(error))
                        {
                            // Converts to millimetres only for display; the table keeps inches.
                            double shown = _cfg.DisplayInch ? lenIn : lenIn * Units.MmPerInch;
                            HelmDialog.Alert(this, "TORVEFEN — TOOL PROBE", "T" + slot + " measured",
                                "LENGTH = " + shown.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                                + (_cfg.DisplayInch ? " in" : " mm")
                                + " (machine-frame contact) written to the tool table. "
                                + "Valid for THIS insertion only — it goes stale when the tool leaves the collet.",
                                HelmDialog.Tone.Confirm);
                        }
                        else if (!error.StartsWith("Cancelled"))
                            HelmDialog.Alert(this, "TORVEFEN — TOOL PROBE", "T" + slot + " probe did not complete",
                                error, HelmDialog.Tone.Warn);
                    });
                }
            }) { IsBackground = true, Name = "ToolProbe" }.Start();
        }

        // ------------------------------------------------ viewer toggles
        private void OnViewButton(int i)
        {
            // Every button press, including Fit and PERSP, marks the view as the operator's own.
            _viewer.NoteUserView(); // the view is now the operator's
            switch (i)
            {
                // Only the four orientation buttons update _lastOrientIdx; Fit leaves the previous
                // orientation selected.
                case 0: _viewer.ViewIso(); _lastOrientIdx = 0; break;
                case 1: _viewer.ViewTop(); _lastOrientIdx = 1; break;
                case 2: _viewer.ViewFront(); _lastOrientIdx = 2; break;
                case 3: _viewer.ViewSide(); _lastOrientIdx = 3; break;
                case 4: _viewer.Fit(); break;
                case 5: // PERSP — a projection toggle, not an orientation: the selection returns to the last orientation
                    // The setting is flipped first and the viewer follows it, so both always
                    // agree.
                    _cfg.ViewerPerspective = !_cfg.ViewerPerspective;
                    _viewer.Perspective = _cfg.ViewerPerspective;
                    // A failure to save the overrides is ignored; the toggle still takes effect
                    // for this session.
                    try { _cfg.SaveOverrides(); } catch { }
                    // The segment selection goes back to the last orientation because PERSP is a
                    // projection toggle, not a view.
                    _viewSeg.SelectedIndex = _lastOrientIdx;
                    SyncPerspSeg();
                    break;
            }
        }

        private void SyncPerspSeg()
        {
            // The dot prefix marks perspective as on in the segment label.
            string want = _cfg.ViewerPerspective ? "● PERSP" : "PERSP";
            // The label is rewritten and repainted only when it differs from the wanted text and
            // the segment has at least six items.
            if (_viewSeg.Items.Length > 5 && _viewSeg.Items[5] != want)
            {
                _viewSeg.Items[5] = want; _viewSeg.Invalidate();
            }
        }

        private void OpenViewOptions()
        {
            // A borderless, manually placed popup that does not appear in the taskbar, sized in
            // scaled units.
            var pop = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.Manual,
                ShowInTaskbar = false,
                BackColor = Theme.BgPanel,
                ClientSize = new Size(S(250), S(188)),
            };
            // The popup sits 2 px below the button, with its right edge aligned to the button's
            // right edge.
            var p = _btnViewOpts.PointToScreen(new Point(0, _btnViewOpts.Height + 2));
            pop.Location = new Point(p.X + _btnViewOpts.Width - pop.Width, p.Y);
            // Draws a one-pixel border inset to the client area, since the form has no border of
            // its own.
            pop.Paint += (s2, pe) =>
            {
                using (var pen = new Pen(Theme.BorderCol))
                    pe.Graphics.DrawRectangle(pen, 0, 0, pop.ClientSize.Width - 1, pop.ClientSize.Height - 1);
            };
            // Clicking anywhere else deactivates the popup and closes it; Escape closes it too.
            pop.Deactivate += (a, b) => pop.Close();
            pop.KeyPreview = true;
            pop.KeyDown += (s2, ke) => { if (ke.KeyCode == Keys.Escape) pop.Close(); };

            // Each row pairs a clickable label with an ON/OFF latch button; both call the same
            // toggle, and the getter supplies the initial state.
            Action<string, int, Func<bool>, Action> row = (label, y, get, toggle) =>
            {
                var lb = new HelmButton
                {
                    Text = label, Align = TorveFen.Controls.HAlign.Left, Weight = 600, SpacingEm = 1.0f,
                    TextPx = (float)(12 * _s), Ux = (float)_s,
                    BackN = Color.Empty, BackH = Theme.BgControlHover,
                    TextN = Theme.TextSecondary, TextH = Theme.TextPrimary,
                    BackColor = Theme.BgPanel, BorderPx = 0,
                    Bounds = new Rectangle(S(12), y, pop.ClientSize.Width - S(24) - S(66), S(34)),
                };
                var chk = new HelmButton
                {
                    Text = get() ? "ON" : "OFF", Weight = 700, SpacingEm = 1.0f,
                    TextPx = (float)(10 * _s), Ux = (float)_s,
                    BackN = Theme.BgControl, BackH = Theme.BgControlHover,
                    TextN = Theme.TextMutedC, TextH = Theme.TextSecondary,
                    BackColor = Theme.BgPanel,
                    LatchBack = Theme.Over(Theme.BgPanel, Theme.Amber, 0.14), LatchText = Theme.Amber,
                    LatchBorder = Theme.Over(Theme.BgPanel, Theme.Amber, 0.55),
                    Latched = get(),
                    Bounds = new Rectangle(pop.ClientSize.Width - S(74), y + S(3), S(60), S(28)),
                };
                // The state is re-read through the getter after toggling, so the button always
                // shows the stored value; each flip saves the overrides at once.
                Action flip = () => { toggle(); chk.Latched = get(); chk.Text = get() ? "ON" : "OFF"; try { _cfg.SaveOverrides(); } catch { } };
                lb.Click += (a, b) => flip();
                chk.Click += (a, b) => flip();
                pop.Controls.Add(lb);
                pop.Controls.Add(chk);
            };

            var hdr = new HelmButton
            {
                Text = "TOOLPATH OVERLAYS", IsLabel = true, Align = TorveFen.Controls.HAlign.Left, Weight = 700,
                SpacingEm = 2.0f, TextPx = (float)(10 * _s), Ux = (float)_s,
                TextN = Theme.TextLabel, TextH = Theme.TextLabel,
                BackN = Color.Empty, BackColor = Theme.BgPanel, BorderPx = 0,
                Bounds = new Rectangle(S(12), S(8), S(220), S(20)),
            };
            // The rows sit 38 scaled pixels apart beneath the header.
            pop.Controls.Add(hdr);
            // These toggles change only the config flags; none of them updates the viewer
            // directly.
            row("SOFT-LIMIT BOUNDARY", S(32), () => _cfg.ViewerShowLimits, () => _cfg.ViewerShowLimits = !_cfg.ViewerShowLimits);
            row("ORIGIN · ACTIVE WCS", S(70), () => _cfg.ViewerShowOrigin, () => _cfg.ViewerShowOrigin = !_cfg.ViewerShowOrigin);
            row("HOME POSITION", S(108), () => _cfg.ViewerShowHome, () => _cfg.ViewerShowHome = !_cfg.ViewerShowHome);
            row("PERSPECTIVE VIEW", S(146), () => _cfg.ViewerPerspective, () => _cfg.ViewerPerspective = !_cfg.ViewerPerspective);
            pop.Show(this);
        }

        // ------------------------------------------------------- helpers
        private static void Beep()
        {
            // Plays the system beep used for rejected actions.
            System.Media.SystemSounds.Beep.Play();
        }

        private void ShowAlarm(string title, string hint)
        {
            // The title and hint are kept in fields as well as shown on the banner.
            _alarmTitle = title; _alarmHint = hint;
            _banner.ShowAlarm(title, hint);
        }

        private void AlertRun(string heading, string body)
        {
            // An empty body falls back to the heading, so the dialog never shows a blank message.
            HelmDialog.Alert(this, "TORVEFEN", heading, string.IsNullOrEmpty(body) ? heading : body, HelmDialog.Tone.Warn);
        }

        // ------------------------------------------------------- undo/redo accelerator
        // Ctrl+Z / Ctrl+Shift+Z drive the editor's undo stack, unless the focused control is a
        // text box — there the standard text-box handling wins.
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Only Ctrl+Z and Ctrl+Shift+Z are intercepted; every other key goes to the base
            // handler.
            if (keyData == (Keys.Z | Keys.Control) ||
                keyData == (Keys.Z | Keys.Shift | Keys.Control))
            {
                // Walks down through nested containers to the innermost focused control, so a text
                // box inside a panel is still recognised.
                Control f = ActiveControl;
                while (f is ContainerControl cc && cc.ActiveControl != null)
                    f = cc.ActiveControl;
                // The undo stack is driven only when the focused control is not a text box and an
                // editor exists.
                if (!(f is TextBoxBase) && _editor != null)
                {
                    if ((keyData & Keys.Shift) != 0) _editor.Redo();
                    else _editor.Undo();
                    // Returning true stops the key from reaching the focused control as well.
                    return true; // consumed
                }
            }
            // Any key not handled above keeps the standard form processing.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void OnKey(object sender, KeyEventArgs e)
        {
            // F6, F7 and F8 toggle the demo run and hold states and raise a sample alarm, but only
            // in UI demo mode.
            if (UiDemo)
            {
                if (e.KeyCode == Keys.F6) { _demoRunning = !_demoRunning; e.Handled = true; return; }
                if (e.KeyCode == Keys.F7) { _demoHeld = !_demoHeld; e.Handled = true; return; }
                if (e.KeyCode == Keys.F8)
                {
                    ShowAlarm("ALARM — X AXIS LIMIT SWITCH TRIPPED",
                        "Motion stopped. Jog X away from the switch, then reset. Position is retained.");
                    e.Handled = true; return;
                }
            }
            // named-button hotkeys
            foreach (var a in _cfg.NamedButtons())
            {
                // Hotkeys match on the raw key value; the first named button with a matching
                // hotkey wins and the scan stops.
                if (a.Hotkey > 0 && e.KeyValue == a.Hotkey)
                {
                    _m.InvokeAction(a.Index);
                    e.Handled = true; return;
                }
            }
            // Escape always asks for confirmation before E-STOP, so a stray keypress cannot halt
            // the machine.
            if (e.KeyCode == Keys.Escape)
            {
                if (HelmDialog.Confirm(this, "TORVEFEN — ABORT", "ABORT?",
                    "E-STOP: all motion stops, user threads are killed and the axes are disabled. Re-INIT afterwards.",
                    "ABORT", HelmDialog.Tone.Danger))
                    DoEStop();
                // The key is marked handled even when the operator declines the abort.
                e.Handled = true;
            }
        }

        // Confirm before exit.
        private void OnClosingForm(object sender, FormClosingEventArgs e)
        {
            // The prompt appears only for user or unspecified closes, and only once: after
            // _closing is set, a repeated close skips it.
            if (!_closing && _cfg.ConfirmExit &&
                (e.CloseReason == CloseReason.UserClosing || e.CloseReason == CloseReason.None))
            {
                // The wording changes when a program is running, because the board keeps executing
                // it after the application exits.
                string extra = _m.IsExecuting ? "A program is RUNNING. The board keeps executing it under its own control if you exit." : "Close the TorveFen control screen?";
                if (!HelmDialog.Confirm(this, "TORVEFEN — EXIT", "Exit TorveFen?", extra, "EXIT", HelmDialog.Tone.Warn))
                {
                    e.Cancel = true;
                    return;
                }
            }
            // _closing is set before any teardown so the probe workers' cancel callbacks see it
            // and stop waiting.
            _closing = true;
            // Each teardown step has its own try, so one failure does not skip the steps after it.
            try { _timer.Stop(); } catch { }
            try { HelmDialog.Mirror = null; } catch { }                 // stop mirroring dialogs to the pendant
            try { if (_pendant != null) _pendant.Dispose(); } catch { }
            try { if (_probeForm != null && !_probeForm.IsDisposed) _probeForm.Close(); } catch { }
            try { _m.StopAllJogs(); } catch { }
            // Dispose the controller on a background thread, waiting at most 5 s, so a hung
            // shutdown cannot block the exit.
            try
            {
                // The controller is disposed on its own thread so a hung dispose cannot freeze the
                // window.
                var dispose = new Thread(() =>
                {
                    try { if (_m != null) _m.Dispose(); } catch { }
                })
                { IsBackground = true, Name = "ControllerDispose" };
                dispose.Start();
                // Waits at most 5000 ms; after that, exit proceeds whether or not the dispose
                // finished.
                dispose.Join(5000);
            }
            catch { }
            StartupLog.Write("exit: clean shutdown");
            // Environment.Exit ends the process outright, taking any remaining worker threads with
            // it.
            Environment.Exit(0);
        }

    }
}
