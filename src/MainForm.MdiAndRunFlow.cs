using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using TorveFen.Controls;
using TorveFen.GCode;

namespace TorveFen
{
    public partial class MainForm : Form
    {
        // MDI travel check: resolves the line's X/Y/Z words to machine targets (G53 machine,
        // G91 or modal incremental, else work) and tests them against the armed soft limits / bed floor.
        private string MdiTravelRefusal(string line) {
            // The snapshot is read once here so every position in this check comes from the same
            // moment, even if _snap is replaced while the line is being resolved.
            MachineSnapshot s = _snap;
            if (!_cfg.TravelCheckEnabled) return null;
            if (!HomedWithArmedLimits(s) && !ZFloorArmed(s)) return null;
            string up = StripMdiComments(line).ToUpperInvariant();
            // G10, G92, G28, G30 and G43 words are not plain moves to the coordinates they carry,
            // so such lines are left unchecked instead of being tested as targets.
            if (HasGWord(up, 10) || HasGWord(up, 92) || HasGWord(up, 28) || HasGWord(up, 30) || HasGWord(up, 43)) return null;
            bool machineCoords = HasGWord(up, 53);
            // A line counts as incremental when it says G91, or when the machine is not in
            // absolute mode and the line has no G90 of its own.
            bool incremental = HasGWord(up, 91) || (!_snap.AbsMode && !HasGWord(up, 90));
            double[] target = new double[]{ double.NaN, double.NaN, double.NaN };
            for (int i = 0; i < 3; i++) {
                double v;
                // Only the first letter of each axis name is used as the word letter, and an axis
                // with no word keeps NaN as its target.
                if (!TryMdiWord(up, HelmSettings.AxisNames[i][0], out v)) continue;
                // In inch mode the word value is converted to millimetres first, so 1.5 becomes
                // 38.1 mm.
                if (!_snap.MetricMode) v *= Units.MmPerInch;
                // A work target becomes a machine target by adding the work origin (MachPos minus
                // Pos). For example, with the work origin at machine -200, X10 resolves to machine
                // -190.
                if (machineCoords) target[i] = v;
                else if (incremental) target[i] = s.MachPos[i] + v;
                else target[i] = v + (s.MachPos[i] - s.Pos[i]);
            }
            bool[] limSet;
            double[] limMin, limMax;
            EffectiveGateBounds(s, out limSet, out limMin, out limMax);
            // When only the bed floor is armed, X and Y are not checked, because their soft limits
            // are not in force.
            if (!HomedWithArmedLimits(s)) { limSet[0] = false; limSet[1] = false; }
            return TargetGateCheck(target, limSet, limMin, limMax);
        }

        // G-code word test on a comment-stripped, UPPERCASED line: "G" immediately
        // preceded by a non-alphanumeric (so G54 doesn't match G5 — that left the spindle gate waving
        // through a cuts-but-never-starts program whenever a work offset appeared), code matched
        // exactly, and no digit or decimal point after (so G1 doesn't read inside G10.5)
        public static bool HasGWord(string upperLine, int code) {
            // The scan stops one character before the end, so a trailing "G" with nothing after it
            // is never looked at.
            string digits = code.ToString(CultureInfo.InvariantCulture);
            for (int i = 0; i + digits.Length <= upperLine.Length - 1; i++) {
                if (upperLine[i] != 'G') continue;
                // The letter before the G must not be a letter or digit. This keeps the G inside a
                // word such as "XG1" from counting.
                if (i > 0 && char.IsLetterOrDigit(upperLine[i - 1])) continue;
                // The code is compared with ordinal comparison, so culture settings cannot change
                // a match.
                int j = i + 1;
                // Leading zeros are skipped, so G01 matches code 1.
                while (j + 1 < upperLine.Length && upperLine[j] == '0' && char.IsDigit(upperLine[j + 1])) j++;
                if (string.CompareOrdinal(upperLine, j, digits, 0, digits.Length) != 0) continue;
                int k = j + digits.Length;
                // A digit or '.' right after the code means it is a longer code: G1 is rejected
                // inside G10 and inside G1.5.
                if (k < upperLine.Length && (char.IsDigit(upperLine[k]) || upperLine[k] == '.')) continue;
                return true;
            }
            return false;
        }

        // Remove ( ... ) and ; trailing comments from a GCode line before scanning for program words
        // — a comment containing "M3" / "G1" (common in exported CAM programs) would otherwise
        // register as a live spindle start or cutting move and bypass the gates.
        private static string StripMdiComments(string line) {
            StringBuilder sb = new StringBuilder(line.Length);
            int depth = 0;
            foreach (char ch in line) {
                // Parentheses are counted by depth, so text inside nested comments stays dropped
                // until the outermost ')' closes.
                if (ch == '(') { depth++; continue; }
                // A ')' with no open comment is dropped and never makes the depth negative.
                if (ch == ')') { if (depth > 0) depth--; continue; }
                if (ch == ';') break;   // trailing comment — rest of line is a comment
                if (depth == 0) sb.Append(ch);
            }
            return sb.ToString();
        }

        // Like HasGWord but exact M-code (digit not followed by '.' / another digit)
        // so M30 doesn't also match M3.
        public static bool HasMWord(string upperLine, int code) {
            // Unlike HasGWord, this does not check the character before the M, so an M that
            // follows a letter still counts.
            for (int i = 0; i < upperLine.Length; i++) {
                if (upperLine[i] != 'M') continue;
                int j = i + 1, val = 0, digits = 0;
                // Leading zeros are accepted, so M03 matches code 3. A very long run of digits can
                // overflow val, and the result then simply fails to match.
                while (j < upperLine.Length && upperLine[j] >= '0' && upperLine[j] <= '9') {
                    val = (val * 10) + (upperLine[j] - '0'); digits++; j++;
                }
                if (digits == 0 || val != code) continue;
                // Only a '.' is checked after the digits. A following digit cannot occur here,
                // because the loop above has already consumed every digit.
                if (j < upperLine.Length && (upperLine[j] == '.')) continue;   // M3.1 etc. is NOT M3
                return true;
            }
            return false;
        }

        // Comment-blind text scan for "program cuts" (a G1/G2/G3) and "program starts the
        // spindle" (an M3/M4).
        public static void ProgramSpindleScan(string text, out bool hasCut, out bool hasSpindleStart) {
            hasCut = false; hasSpindleStart = false;
            if (string.IsNullOrEmpty(text)) return;
            using (StringReader sr = new StringReader(text)) {
                string raw;
                while ((raw = sr.ReadLine()) != null) {
                    // Comments are stripped before uppercasing, so "(m3 ...)" inside a comment
                    // never counts.
                    string line = StripMdiComments(raw).ToUpperInvariant();
                    if (line.Length == 0) continue;
                    if (!hasCut && (HasGWord(line, 1) || HasGWord(line, 2) || HasGWord(line, 3))) hasCut = true;
                    if (!hasSpindleStart && (HasMWord(line, 3) || HasMWord(line, 4))) hasSpindleStart = true;
                    // The scan stops as soon as both flags are set, because further lines cannot
                    // change the result.
                    if (hasCut && hasSpindleStart) break;
                }
            }
        }

        // Loads on tool/spindle gate, re-reads the file only when its write time changed —
        // the gates themselves stay cheap. Errs to "program starts the spindle" on a missing,
        // oversized or unreadable file so this never REFUSES on bad information.
        private void EnsureSpindleScan() {
            // With no file loaded, the result is "no cut, spindle starts", which always lets the
            // spindle gate pass.
            if (_file == null) { _fileHasCut = false; _fileHasSpindleStart = true; return; }
            try {
                FileInfo fi = new FileInfo(_file);
                // Files over 4 MB are not read and get the same permissive result as a missing
                // file.
                if (!fi.Exists || fi.Length > 4 * 1024 * 1024) { _fileHasCut = false; _fileHasSpindleStart = true; return; }
                // The cached result is reused only when both the path and the last-write time
                // match the previous scan.
                if (_spindleScanFile == _file && _spindleScanMTime == fi.LastWriteTime) return;
                string text = File.ReadAllText(_file);
                bool cut, spind; ProgramSpindleScan(text, out cut, out spind);
                _fileHasCut = cut; _fileHasSpindleStart = spind;
                // The cache key is stored only after a successful scan. A failed read therefore
                // leaves the old key, and the catch below sets the permissive values.
                _spindleScanFile = _file; _spindleScanMTime = fi.LastWriteTime;
            } catch { _fileHasCut = false; _fileHasSpindleStart = true; }
        }

        // Returns true when the spindle's already running or nothing in the program looks
        // like "cut with the spindle off" — otherwise confirms with a CAUTION dialog.
        private bool SpindleGatePassed() {
            // Demo mode, or a spindle that is already running, skips the file scan entirely.
            if (UiDemo || _snap.SpindleOn) return true;
            EnsureSpindleScan();
            // The caution dialog appears only when the program cuts and never issues M3 or M4.
            if (!_fileHasCut || _fileHasSpindleStart) return true;
            bool proceed = CautionConfirm(_snap, "Spindle never starts",
                "This program has cutting moves but never issues M3, and the spindle is OFF — it would cut with a dead tool.\n\n" +
                "Start the spindle first (SPINDLE button), or regenerate the program — Quick-Parts and Engrave now emit spindle AUTO.");
            GateLog(proceed ? "CAUTION accepted (no spindle start)" : "CAUTION declined (no spindle start)", _snap);
            return proceed;
        }

        // First numeric word for a letter that stands alone (not inside another word) — e.g. "G1 X500" -> X 500.
        public static bool TryMdiWord(string upperLine, char letter, out double value) {
            value = 0;
            for (int i = 0; i < upperLine.Length; i++) {
                if (upperLine[i] != letter) continue;
                // The letter must stand alone, so the X inside a word such as "AX5" is skipped.
                if (i > 0 && char.IsLetterOrDigit(upperLine[i - 1])) continue;
                int j = i + 1;
                while (j < upperLine.Length && (char.IsDigit(upperLine[j]) || upperLine[j] == '.' || upperLine[j] == '-' || upperLine[j] == '+')) j++;
                // A letter with no number after it is skipped, and the search goes on for a later
                // occurrence.
                if (j == i + 1) continue;
                return double.TryParse(upperLine.Substring(i + 1, j - i - 1), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            }
            return false;
        }

        private void MdiMessage(string text, bool error) {
            _lblFileInfo.Text = text;
            _lblFileInfo.TextN = error ? Theme.RedSoft : Theme.RunGreenLight;
            _lblFileInfo.TextH = _lblFileInfo.TextN;
            _lblFileInfo.Invalidate();
            // This sets how long the message stays on the label, counted in ticks by code
            // elsewhere in this class.
            _mdiMsgTicks = 50;
        }

        private void OnMdiKey(object sender, KeyEventArgs e) {
            if (e.KeyCode == Keys.Return) {
                DoMdiSendFromBox();
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down) {
                if (_mdiHistory.Count > 0) {
                    int step = e.KeyCode == Keys.Up ? 1 : -1;
                    // The cursor is clamped to the range -1 to Count-1. Up moves to older entries.
                    // -1 is the empty line below the newest entry.
                    _mdiHistCursor = Math.Max(-1, Math.Min(_mdiHistory.Count - 1, _mdiHistCursor + step));
                    // Index 0 of the cursor is the newest entry, the last item in _mdiHistory.
                    _mdiBox.Text = _mdiHistCursor < 0 ? "" : _mdiHistory[_mdiHistory.Count - 1 - _mdiHistCursor];
                }
                e.Handled = true;
            }
        }

        private void DoOpenMdiPad() {
            using (MdiKeypadForm pad = new MdiKeypadForm(this, new Func<string, string>(SubmitMdi), _mdiHistory, _mdiBox.Text)) {
                pad.ShowDialog(this);
            }
        }

        private void DoMdiSendFromBox() {
            string err = SubmitMdi(_mdiBox.Text);
            if (err == null) { _mdiBox.Text = ""; return; }
            Beep();
            MdiMessage(err, true);
        }

        /// <summary>Send one MDI line (the box and the keypad both come here). Null = sent;
        /// otherwise the reason it was not.</summary>
        private string SubmitMdi(string text) {
            string line = (text ?? "").Trim();
            if (line.Length == 0) return "Type one G-code line first.";
            if (!_snap.Connected) return "No board connection — MDI is unavailable.";
            if (_m.IsExecuting || _rflWaiting) return "The machine is busy — MDI waits until it is idle.";
            string refusal = MdiTravelRefusal(line);
            if (refusal != null) { GateLog("MDI REFUSE — " + refusal, _snap); return "Refused — " + refusal; }
            // the newest line sits last; a repeat of it is not stored twice
            if (_mdiHistory.Count == 0 || _mdiHistory[_mdiHistory.Count - 1] != line) _mdiHistory.Add(line);
            if (_mdiHistory.Count > 50) _mdiHistory.RemoveAt(0);
            _mdiHistCursor = -1;
            if (!_m.RunGCodeLine(line)) return string.IsNullOrEmpty(_m.LastError) ? "The line was not accepted." : _m.LastError;
            MdiMessage("MDI  " + line, false);
            return null;
        }

        private void DoPickFixture() {
            if (_fixLib == null) _fixLib = new FixtureLibrary(_cfg.DataDir);
            bool readOnly = _m.IsExecuting || !_snap.Connected;
            // A fixture index below 1 is shown as fixture 1.
            int current = _snap.FixtureIndex >= 1 ? _snap.FixtureIndex : 1;
            FixturePickResult pick = FixtureSelectorForm.Pick(this, current,
                new Func<int, double[]>(f => _m.GetFixtureOffsetsMm(f)), readOnly, _fixLib);
            if (pick == null) return;
            // Choosing to edit offsets opens the jog window and ignores both the fixture choice
            // and the program choice.
            if (pick.EditOffsets) { OpenOffsetsJog(); return; }
            bool switched = false;
            if (pick.Fixture >= 1 && pick.Fixture != _snap.FixtureIndex && !readOnly)
                switched = SwitchFixtureChecked(pick.Fixture);
            string load = pick.LoadPath;
            // A program tied to a different fixture is loaded only if that fixture switch actually
            // happened. Otherwise it is dropped with a beep, so the job cannot run on the wrong
            // origin.
            if (load != null && pick.Fixture >= 1 && pick.Fixture != _snap.FixtureIndex && !switched) {
                Beep();
                load = null;
            }
            // If the switch happened but no program was picked, the user is offered the program
            // this fixture used last, unless it is missing or already loaded.
            if (load == null && switched) {
                FixtureEntry entry = _fixLib.Get(pick.Fixture);
                if (entry != null && entry.LastSelected.Length > 0 && File.Exists(entry.LastSelected) &&
                    !string.Equals(entry.LastSelected, _file, StringComparison.OrdinalIgnoreCase)) {
                    string label = Path.GetFileName(entry.LastSelected);
                    foreach (FixtureProgram prog in entry.Programs) {
                        // The remembered path is shown by its label from the fixture's program
                        // list, or by its file name if it is not listed there.
                        if (string.Equals(prog.Path, entry.LastSelected, StringComparison.OrdinalIgnoreCase)) { label = prog.Label; break; }
                    }
                    if (HelmDialog.Confirm(this, "TORVEFEN — FIXTURE", "Load this fixture's G-code?",
                            FixtureName(pick.Fixture) + (entry.Name.Length > 0 ? " · " + entry.Name : "") +
                            " remembers \"" + label + "\" (" + Path.GetFileName(entry.LastSelected) + "). Load it into the program panel now?",
                            "LOAD", HelmDialog.Tone.Warn))
                        load = entry.LastSelected;
                }
            }
            // The file is checked again just before loading, and nothing is loaded while a job is
            // executing.
            if (load != null && File.Exists(load) && !_m.IsExecuting) LoadFile(load, true);
        }

        internal bool SwitchFixtureChecked(int fixture) {
            // Only fixtures 1 to 6 are accepted. Choosing the fixture that is already active
            // counts as "not switched".
            if (fixture < 1 || fixture > 6 || fixture == _snap.FixtureIndex) return false;
            if (_m.IsExecuting) { Beep(); return false; }
            // Confirmation is asked only when a program is loaded, because that is when the
            // program's origin moves.
            if (_file != null) {
                FixtureEntry from = _fixLib != null ? _fixLib.Get(_snap.FixtureIndex) : null;
                FixtureEntry to = _fixLib != null ? _fixLib.Get(fixture) : null;
                string fromName = FixtureName(_snap.FixtureIndex) + (from != null && from.Name.Length > 0 ? " · " + from.Name : "");
                string toName = FixtureName(fixture) + (to != null && to.Name.Length > 0 ? " · " + to.Name : "");
                if (!HelmDialog.Confirm(this, "TORVEFEN — FIXTURE", "Switch fixture?",
                        "The loaded job " + Path.GetFileName(_file) + " is on " + fromName + ". Switching to " + toName +
                        " re-reads its origin from the " + FixtureName(fixture) +
                        " zero — the program cuts in a different place. Nothing moves now; check the work zero before CYCLE START.",
                        "SWITCH FIXTURE", HelmDialog.Tone.Warn))
                    return false;
            }
            if (!_m.SetActiveFixture(fixture)) {
                AlertRun("Fixture change failed", _m.LastError);
                return false;
            }
            return true;
        }

        internal void ShowOffsetsTable(IWin32Window owner) {
            using (WorkOffsetsForm form = new WorkOffsetsForm(this, _m, _axes,
                    new Func<int>(() => _snap.FixtureIndex >= 1 ? _snap.FixtureIndex : 1), _fixLib)) {
                form.ShowDialog(owner);
            }
        }

        internal void OpenOffsetsJog() {
            if (_offsetsJog != null && !_offsetsJog.IsDisposed) {
                _offsetsJog.Show();
                _offsetsJog.BringToFront();
                return;
            }
            _offsetsJog = new OffsetsJogForm(this, _cfg, _fixLib, _axes, new Func<MachineSnapshot>(() => _snap));
            _offsetsJog.FormClosed += (sender, args) => { _offsetsJog = null; };
            Rectangle screen = RectangleToScreen(ClientRectangle);
            _offsetsJog.Location = new Point(screen.Right - _offsetsJog.Width - (int)(24 * _s), screen.Top + (int)(110 * _s));
            _offsetsJog.Show(this);
        }

        private void DoRunFromLine() {
            // _rflWaiting blocks a second request while a state rebuild is still pending.
            if (!_snap.Connected || _m.IsExecuting || _rflWaiting) { Beep(); return; }
            // The editor contents are saved first, so the rebuild dry-runs the same text the
            // machine will run.
            if (!EnsureFileSaved() || _file == null) { Beep(); return; }
            int line = _editor.CurrentLine;
            if (line <= 0) {
                AlertRun("Run from line", "Click the program line to start from first (line 1 is just CYCLE START).");
                return;
            }
            StartRunFromLine(line, true);
        }

        /// <summary>The checks every program start passes: the homed confirmation, then the travel
        /// and spindle gates. <paramref name="resume"/> = a mid-cut resume, where a travel refusal
        /// offers an override.</summary>
        private bool StartGatesPassed(bool resume) {
            if (_cfg.HomeRequired && _m.HomingSupported && !AllAxesHomed(_snap) &&
                !HelmDialog.Confirm(this, "TORVEFEN — START", "Machine is NOT homed",
                    "Positions may not match the fixture. Continue anyway?", "CONTINUE", HelmDialog.Tone.Warn))
                return false;
            // _gateBusy keeps the gates from running twice at once, for example from a second
            // click while a dialog is open. The finally block always clears it.
            if (_gateBusy) { Beep(); return false; }
            _gateBusy = true;
            try {
                return TravelGatePassed(resume) && SpindleGatePassed();
            } finally {
                _gateBusy = false;
            }
        }

        private void StartRunFromLine(int line, bool interactive) {
            if (_snap.ToolChangeDue) { Beep(); return; }
            if (interactive && !ProgramRunAllowed()) return;
            // An interactive start drops any stored stop position, so an exact-rest re-approach is
            // used only for non-interactive resumes.
            if (interactive) _stopRestValid = false;
            if (!StartGatesPassed(true)) return;
            double safeZ;
            // Safe Z comes from the preview bounds. Without them the re-approach has no clearance
            // height, so the resume is refused.
            if (!TryProgramSafeZMachine(_snap, out safeZ)) {
                AlertRun("No program travel data",
                    "The resume re-approach lifts Z to the program's own clearance height (its highest Z), but no preview travel exists for this file yet — load it (auto-preview) once first.");
                return;
            }
            // The job-path gate is armed before the plan request, and every failure path after
            // this sends it Abort.
            _expectJobPathUpdate = JobPathGate.Next(_expectJobPathUpdate, JobPathEvent.Arm);
            if (!_m.BeginRunFromLinePlan(_file, line, safeZ)) {
                _expectJobPathUpdate = JobPathGate.Next(_expectJobPathUpdate, JobPathEvent.Abort);
                AlertRun("Run from line", _m.LastError);
                return;
            }
            _rflSilent = !interactive;
            _rflWaiting = true;
            _lblFileInfo.Text = "REBUILDING PROGRAM STATE FOR LINE " + (line + 1).ToString() + "…";
            _lblFileInfo.TextN = Theme.Amber;
            _lblFileInfo.TextH = Theme.Amber;
        }

        /// <summary>
        /// This is called with the rebuilt state. It always clears the waiting flag and resets the
        /// label before acting on the result.
        /// </summary>
        private void OnRflPlanReady(RunFromLinePlan plan, string err) {
            _rflWaiting = false;
            UpdateFileInfo();
            _lblFileInfo.TextN = Theme.TextMutedC;
            _lblFileInfo.TextH = Theme.TextMutedC;
            if (err != null || plan == null) {
                _expectJobPathUpdate = JobPathGate.Next(_expectJobPathUpdate, JobPathEvent.Abort);
                _rflSilent = false;
                AlertRun("Run from line", err ?? "State rebuild failed.");
                return;
            }
            CultureInfo ic = CultureInfo.InvariantCulture;
            // Plan lines are zero-based. One is added wherever a line number is shown.
            int shownLine = plan.StartLine + 1;

            // An arc cannot restart from the middle of its sweep, so for an arc line the stored
            // stop point is ignored and the programmed start is used.
            bool arc = LineIsArc(plan.StartLine);
            if (arc)
                StartupLog.Write("resume: line " + shownLine.ToString() + " is an ARC — using its programmed start, not the exact rest point");

            ResumeTgt tgt = ResumeTarget(plan.StartXmm, plan.StartYmm, plan.StartZmm, _stopRestWork, _stopRestValid, _stopRestLineOk && !arc);
            if (tgt.UsedExactRest) {
                plan.StartXmm = tgt.X;
                plan.StartYmm = tgt.Y;
                plan.StartZmm = tgt.Z;
                // After an exact-rest approach, the plunge feed is raised to at least the Z max
                // velocity in mm/min. For example, 0.5 in/s gives 0.5 × 25.4 × 60 = 762 mm/min.
                plan.PlungeFeedMmMin = Math.Max(plan.PlungeFeedMmMin, _cfg.MaxVel[2] * Units.MmPerInch * 60.0);
                // A stored stop point is used at most once.
                _stopRestValid = false;
                StartupLog.Write("resume: exact-rest re-approach X" + _stopRestWork[0].ToString("0.###", ic) +
                    " Y" + _stopRestWork[1].ToString("0.###", ic) + " Z" + _stopRestWork[2].ToString("0.###", ic) +
                    " plunge@" + plan.PlungeFeedMmMin.ToString("0", ic) + "mm/min");
            }
            // Only a non-interactive resume raises the plunge feed to the job's feed, so the tool
            // re-enters its cut at cutting speed.
            if (_rflSilent && plan.FeedMmMin > plan.PlungeFeedMmMin) {
                StartupLog.Write("resume: plunge feed raised from F" + plan.PlungeFeedMmMin.ToString("0", ic) +
                    " to the job's own F" + plan.FeedMmMin.ToString("0", ic) + " (kerf re-entry)");
                plan.PlungeFeedMmMin = plan.FeedMmMin;
            }

            MachineSnapshot s = _snap;
            // This distance is work XY only and is shown only in the dialog text.
            double dx = plan.StartXmm - s.Pos[0];
            double dy = plan.StartYmm - s.Pos[1];
            double dist = Math.Sqrt(dx * dx + dy * dy);
            string spindle = plan.SpindleDir == 0
                ? "spindle OFF"
                : "spindle " + (plan.SpindleDir > 0 ? "CW" : "CCW — REVERSE") + " " + plan.SpindleRpm.ToString("N0", ic) + " RPM";

            StringBuilder msg = new StringBuilder();
            // The message says "lines 1–StartLine" because that many lines come before the
            // zero-based start line.
            msg.Append("State rebuilt by dry-running lines 1–").Append(plan.StartLine)
               .Append(":  T").Append(plan.ToolSlot > 0 ? plan.ToolSlot.ToString(ic) : "—")
               .Append(" · ").Append(FixtureName(plan.FixtureIndex))
               .Append(" · ").Append(plan.AbsMode ? "G90 abs" : "G91 INCREMENTAL")
               .Append(" · ").Append(plan.MetricMode ? "G21 mm" : "G20 INCH")
               .Append(" · F").Append(plan.FeedMmMin.ToString("0.#", ic))
               .Append(" · ").Append(spindle).Append(".\n\n");
            msg.Append("The machine WILL MOVE, in this order:\n");
            if (plan.SpindleDir != 0)
                msg.Append("1)  SPINDLE STARTS (" + (plan.SpindleDir > 0 ? "CW" : "CCW") + ", " + plan.SpindleRpm.ToString("N0", ic) +
                    " RPM) and waits " + _cfg.SpindleSpinupSec.ToString("0.#", ic) + " s to spin up\n");
            else
                msg.Append("1)  spindle stays OFF (the program hasn't started it)\n");
            msg.Append("2)  Z rises to the program clearance (machine ").Append(plan.SafeZMachineMm.ToString("0.##", ic)).Append(" mm)\n");
            msg.Append("3)  rapid to X").Append(plan.StartXmm.ToString("0.###", ic))
               .Append("  Y").Append(plan.StartYmm.ToString("0.###", ic))
               .Append("  (").Append(dist.ToString("0.#", ic)).Append(" mm from here)\n");
            msg.Append("4)  Z feeds DOWN to Z").Append(plan.StartZmm.ToString("0.###", ic))
               .Append(" (work) at ").Append(plan.PlungeFeedMmMin.ToString("0", ic)).Append(" mm/min\n");
            msg.Append("5)  the program resumes at line ").Append(shownLine);
            if (plan.LineText.Length > 0)
                msg.Append(":  \"").Append(plan.LineText.Length > 46 ? plan.LineText.Substring(0, 46) + "…" : plan.LineText).Append("\"");
            if (plan.ToolSlot > 0)
                msg.Append("\n\nTool T").Append(plan.ToolSlot.ToString(ic)).Append(" must be IN THE SPINDLE and touched off — its table length applies.");
            foreach (string w in plan.Warnings) msg.Append("\n⚠ ").Append(w);

            bool homedOk = !_m.HomingSupported || !_cfg.HomingConfigured || AllAxesHomed(_snap);
            bool inPlace = false;
            try {
                // Safe Z is converted from machine to work coordinates by subtracting the Z work
                // origin, so it can be compared with work positions.
                double safeZWork = plan.SafeZMachineMm - (s.MachPos[2] - s.Pos[2]);
                bool liftLeg, travelLeg, plungeLeg;
                KflopController.ResumeLegsNeeded(s.Pos[0], s.Pos[1], s.Pos[2], safeZWork,
                    plan.StartXmm, plan.StartYmm, plan.StartZmm, 0.5, out liftLeg, out travelLeg, out plungeLeg);
                inPlace = s.Connected && !liftLeg && !travelLeg && !plungeLeg;
            } catch { }

            // The dialog is skipped for a non-interactive resume with no warnings, or when the
            // tool is already in place with the spindle off or the resume is non-interactive. Both
            // cases also require the machine to be homed, or homing not to apply.
            bool silent = (_rflSilent && plan.Warnings.Count == 0 && homedOk) ||
                          (inPlace && homedOk && (_rflSilent || plan.SpindleDir == 0));
            // Warnings that were not shown because the tool was already in place still go to the
            // log.
            if (silent && inPlace && plan.Warnings.Count > 0) {
                foreach (string w in plan.Warnings) StartupLog.Write("resume: (in-place, dialog skipped) ⚠ " + w);
            }
            _rflSilent = false;

            if (silent) {
                StartupLog.Write("resume: silent safe re-approach — Z to machine " + plan.SafeZMachineMm.ToString("0.##", ic) +
                    " mm first, XY to (" + plan.StartXmm.ToString("0.###", ic) + ", " + plan.StartYmm.ToString("0.###", ic) +
                    "), plunge to Z" + plan.StartZmm.ToString("0.###", ic) + " @ F" + plan.PlungeFeedMmMin.ToString("0", ic) +
                    ", resume line " + shownLine.ToString());
            } else if (!HelmDialog.Confirm(this, "TORVEFEN — RUN FROM LINE", "Resume at line " + shownLine.ToString() + "?",
                           msg.ToString(), "RESUME HERE", HelmDialog.Tone.Danger)) {
                // A declined resume must abort the job-path gate and cancel the plan, or the
                // controller would keep a pending plan.
                _expectJobPathUpdate = JobPathGate.Next(_expectJobPathUpdate, JobPathEvent.Abort);
                _m.CancelRunFromLinePlan();
                return;
            }

            _resumeNeedsReapproach = false;
            ResetProgressRun();
            _jobStart = Environment.TickCount / 1000.0;
            _jobEnd = -1;
            _viewer.LiveRun = true;
            _reapproaching = true;
            _viewer.TrailSeedLine = plan.StartLine;
            RestoreFullPathIfLost();
            _expectJobPathUpdate = JobPathGate.Next(_expectJobPathUpdate, JobPathEvent.Arm);
            // Safe Z is never below the current machine Z, so the first leg never lowers the tool.
            plan.SafeZMachineMm = Math.Max(plan.SafeZMachineMm, _snap.MachPos[2]);
            // After a gate override, no final gate is passed, so the override is not undone just
            // before the move.
            Func<double[], string> finalGate = _lastGateWasOverride ? null : BuildFinalGate();
            Thread worker = new Thread(() => {
                bool ok = false;
                // Exceptions count as failure. The UI is updated through SafeInvoke because this
                // runs off the UI thread.
                try { ok = _m.ExecuteRunFromLine(plan, finalGate); } catch { }
                if (!ok) {
                    SafeInvoke(new Action(() => {
                        _expectJobPathUpdate = JobPathGate.Next(_expectJobPathUpdate, JobPathEvent.Abort);
                        _viewer.LiveRun = false;
                        AlertRun("Run from line failed", _m.LastError);
                    }));
                }
            });
            worker.IsBackground = true;
            worker.Name = "ResumeExec";
            worker.Start();
        }

        // Program extremes (work coordinates) over every segment end point.
        private void TrackBounds(List<PathSeg> segs) {
            // An empty or null list clears the bounds, but the stale flag is cleared in every
            // case.
            _hasBounds = segs != null && segs.Count > 0;
            _boundsStale = false;
            if (!_hasBounds) return;
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            foreach (PathSeg seg in segs) {
                // Only segment end points are checked, so an arc that bulges past its ends is not
                // counted in the bounds.
                if (seg.X0 < minX) minX = seg.X0;
                if (seg.X0 > maxX) maxX = seg.X0;
                if (seg.X1 < minX) minX = seg.X1;
                if (seg.X1 > maxX) maxX = seg.X1;
                if (seg.Y0 < minY) minY = seg.Y0;
                if (seg.Y0 > maxY) maxY = seg.Y0;
                if (seg.Y1 < minY) minY = seg.Y1;
                if (seg.Y1 > maxY) maxY = seg.Y1;
                if (seg.Z0 < minZ) minZ = seg.Z0;
                if (seg.Z0 > maxZ) maxZ = seg.Z0;
                if (seg.Z1 < minZ) minZ = seg.Z1;
                if (seg.Z1 > maxZ) maxZ = seg.Z1;
            }
            _minX = minX; _minY = minY; _minZ = minZ;
            _maxX = maxX; _maxY = maxY; _maxZ = maxZ;
        }

        // The program's highest Z in machine coordinates, capped at the Z+ soft limit when one is set.
        private bool TryProgramSafeZMachine(MachineSnapshot s, out double machZ) {
            machZ = 0;
            if (!_hasBounds) return false;
            // Work maxZ plus the Z work origin gives machine Z. For example, with maxZ 5 and
            // origin -80, the result is -75.
            machZ = _maxZ + (s.MachPos[2] - s.Pos[2]);
            // The result is capped at Z+ so the lift never targets a point past the soft limit.
            if (_cfg.SoftLimitAxisSet(2)) machZ = Math.Min(machZ, _cfg.SoftLimitMaxMm[2]);
            return true;
        }

        private bool HomedWithArmedLimits(MachineSnapshot s) {
            return s.Connected && _cfg.AnySoftLimitSet && s.SoftLimitsArmed;
        }

        /// <summary>
        /// The file is parsed again only when there are no bounds or they are stale. Files over 4
        /// MB and parse failures leave the bounds as they were.
        /// </summary>
        private void EnsureFreshBounds() {
            if (_hasBounds && !_boundsStale) return;
            if (_file == null) return;
            try {
                FileInfo fi = new FileInfo(_file);
                if (!fi.Exists) return;
                if (fi.Length > 4 * 1024 * 1024) return;
                string parseErr;
                List<PathSeg> segs = GCodeParser.Parse(File.ReadAllText(_file), out parseErr);
                if (segs != null && segs.Count > 0) TrackBounds(segs);
            } catch { }
        }

        public static void TravelGateCheck(bool hasBounds, double[] boundsMinWork, double[] boundsMaxWork, double[] workOriginMach,
                                           bool[] axisLimitSet, double[] limMinMm, double[] limMaxMm, bool zFloorOn, double zFloorWorkMm,
                                           out string refusal, out string caution) {
            refusal = null;
            caution = null;
            CultureInfo ic = CultureInfo.InvariantCulture;
            // Without bounds, the result is only a caution and never a refusal.
            if (!hasBounds) {
                caution = "The program's travel could not be determined (no preview and the file did not parse) — travel is UNCHECKED.";
                return;
            }
            List<string> refusals = new List<string>();
            List<string> cautions = new List<string>();
            // The 0.005 mm tolerance keeps rounding noise at the floor from causing a refusal.
            if (zFloorOn && boundsMinWork[2] < zFloorWorkMm - 0.005) {
                refusals.Add("Z cuts to work " + boundsMinWork[2].ToString("0.##", ic) + " — below the BED-GUARD floor (work " +
                    zFloorWorkMm.ToString("0.##", ic) + "). The floor protects the bed relative to your Z zero.");
            }
            for (int ax = 0; ax < 3; ax++) {
                string name = HelmSettings.AxisNames[ax];
                double lowMach = boundsMinWork[ax] + workOriginMach[ax];
                double highMach = boundsMaxWork[ax] + workOriginMach[ax];
                // An axis counts as moving if its range or either extreme is more than 0.01 mm
                // from zero. An axis that sits at 0 throughout raises no caution.
                bool moves = boundsMaxWork[ax] - boundsMinWork[ax] > 0.01 || Math.Abs(boundsMaxWork[ax]) > 0.01 || Math.Abs(boundsMinWork[ax]) > 0.01;
                if (!axisLimitSet[ax]) {
                    if (moves)
                        cautions.Add(name + " moves " + boundsMinWork[ax].ToString("0.#", ic) + "…" + boundsMaxWork[ax].ToString("0.#", ic) +
                            " mm but has NO soft limits configured — it CANNOT be checked (SETTINGS → PROBE · LIMITS).");
                    continue;
                }
                double overMax = highMach - limMaxMm[ax];
                double underMin = limMinMm[ax] - lowMach;
                // Travel within 0.005 mm of a limit is accepted. A high overrun is reported in
                // preference to a low one.
                if (overMax <= 0.005 && underMin <= 0.005) continue;
                string line;
                if (overMax > 0.005)
                    line = name + " rises to machine " + highMach.ToString("0.#", ic) + " — " + overMax.ToString("0.#", ic) +
                        " mm past the " + name + "+ limit (" + limMaxMm[ax].ToString("0.#", ic) + ")";
                else
                    line = name + " reaches machine " + lowMach.ToString("0.#", ic) + " — " + underMin.ToString("0.#", ic) +
                        " mm past the " + name + "− limit (" + limMinMm[ax].ToString("0.#", ic) + ")";
                // A work origin at machine 0 usually means the axis was never zeroed, so the
                // message points to that.
                if (Math.Abs(workOriginMach[ax]) < 0.005)
                    line += ".  The " + name + " work zero is at machine 0.000 — did you forget to ZERO " + name + " on the part?";
                else
                    line += ".  (" + name + " work zero is at machine " + workOriginMach[ax].ToString("0.#", ic) + ".)";
                refusals.Add(line);
            }
            if (refusals.Count > 0) refusal = string.Join("\n", refusals.ToArray());
            if (cautions.Count > 0) caution = string.Join("\n", cautions.ToArray());
        }

        // Signature of everything the travel gate depends on: file, bounds, work origins and soft limits.
        private string GateSituationSig(MachineSnapshot s) {
            CultureInfo ic = CultureInfo.InvariantCulture;
            StringBuilder sb = new StringBuilder(_file ?? "");
            sb.Append('|').Append(_hasBounds ? 1 : 0).Append(_boundsStale ? 1 : 0);
            // Values are rounded to 0.1 mm, so smaller changes produce the same signature.
            sb.Append('|').Append(_minX.ToString("0.0", ic)).Append(',').Append(_maxX.ToString("0.0", ic))
              .Append(',').Append(_minY.ToString("0.0", ic)).Append(',').Append(_maxY.ToString("0.0", ic))
              .Append(',').Append(_minZ.ToString("0.0", ic)).Append(',').Append(_maxZ.ToString("0.0", ic));
            for (int ax = 0; ax < 3; ax++) {
                sb.Append('|').Append((s.MachPos[ax] - s.Pos[ax]).ToString("0.0", ic))
                  .Append(',').Append(_cfg.SoftLimitAxisSet(ax) ? 1 : 0)
                  .Append(',').Append(_cfg.SoftLimitMinMm[ax].ToString("0.0", ic))
                  .Append(',').Append(_cfg.SoftLimitMaxMm[ax].ToString("0.0", ic));
            }
            return sb.ToString();
        }

        // ---------------- controller events (UI thread, through SafeInvoke) ----------------
        private void OnExecLineChanged(int line) {
            // previews report their lines too; only a job's line is the run caret
            if (_m.ActiveRun == RunKind.Job && line >= 0) _currentLine = line;
        }

        private void OnRunCompleted(RunKind kind, int status, string err) {
            StartupLog.Write("run completed: " + kind + " status=" + status + " line=" + _currentLine +
                (string.IsNullOrEmpty(err) ? "" : " — " + err));
            if (kind == RunKind.Mdi) {
                if (status != 0) MdiMessage("MDI stopped: " + (string.IsNullOrEmpty(err) ? "status " + status : err), true);
                return;
            }
            // a failed homing or dry run says why on screen, not only in the log
            if (kind == RunKind.Homing && status != 0) AlertRun("Homing failed", err);
            if (kind == RunKind.Preview && status != 0) MdiMessage("Preview stopped: " + (string.IsNullOrEmpty(err) ? "status " + status : err), true);
            if (kind != RunKind.Job) return;
            // the job's own path (if it sent one) arrived before this; none is on its way any more
            _expectJobPathUpdate = JobPathGate.Next(_expectJobPathUpdate, JobPathEvent.Abort);
            _viewer.LiveRun = false;
            _reapproaching = false;
            if (_stepLine >= 0) {
                // a STEP: the caret moves on to the next line when it ran clean
                int next = status == 0 ? _stepLine + 1 : _stepLine;
                _stepLine = -1;
                _currentLine = next;
                _editor.SetExecutionLine(Math.Min(next, Math.Max(0, _editor.LineCount - 1)), GCodeEditor.ExecTint.Green);
                if (status != 0 && !string.IsNullOrEmpty(err)) MdiMessage("STEP stopped: " + err, true);
                return;
            }
            _jobEnd = Environment.TickCount / 1000.0;
            if (status == 0) {
                _resumeNeedsReapproach = false;
                _stopRestValid = false;
                // An acknowledged plain M0 ends the run at the line after it: the continue picks up
                // there (the board's stop line), not at the M0, which would pause again.
                if (_plainM0AckContinue && _m.LastCompletionLine <= _plainM0GoLine + 1) {
                    _plainM0GoPending = true;
                    _currentLine = _plainM0GoLine = _m.LastCompletionLine;
                }
                _plainM0AckContinue = false;
                return;
            }
            // Stopped mid-job: the rest point and the line the head really reached become the
            // resume point for the next CYCLE START.
            // a fresh read: the last poll can be a tenth of a second of travel behind the stop
            MachineSnapshot s = _m.Poll() ?? _latestSnap;
            _stopRestWork[0] = s.Pos[0]; _stopRestWork[1] = s.Pos[1]; _stopRestWork[2] = s.Pos[2];
            _stopRestValid = s.Connected;
            _stopRestLineOk = true;
            _currentLine = HaltResumeLine(_currentLine, _m.PhysExecLine, true);
            _resumeNeedsReapproach = _currentLine > 0;
            if (_currentLine > 0) _editor.SetExecutionLine(_currentLine, GCodeEditor.ExecTint.Amber);
            // a stop the operator asked for needs no alarm; the controller's own abort does,
            // unless it is the bounce of an underflow dialog that was just answered
            bool controllerAbort = status != 1005 || (err ?? "").StartsWith("Aborted by the controller", StringComparison.Ordinal);
            if (controllerAbort && !TickWindow.Within(Environment.TickCount, _underflowAbortTick, 5000))
                ShowAlarm("RUN STOPPED BY THE CONTROLLER", (string.IsNullOrEmpty(err) ? "status " + status : err) +
                    (_resumeNeedsReapproach ? "  ·  CYCLE START resumes at line " + (_currentLine + 1) + "." : ""));
        }

        private void OnPathUpdated(List<PathSeg> segs, double planSecs) {
            if (segs == null) return;
            if (_expectJobPathUpdate) {
                // a run-from-line job collects only its tail: keep the whole program on screen
                _expectJobPathUpdate = JobPathGate.Next(_expectJobPathUpdate, JobPathEvent.Delivered);
                RestoreFullPathIfLost();
                return;
            }
            if (_kflop != null && _kflop.PreviewFrameSuspect && !_frameVerifyPending) {
                // First collection after connect ran before the offsets were live: hold it back
                // and preview once more with the real frame.
                _frameStagedSegs = segs;
                _frameVerifyPending = true;
                _previewPending = true;
                StartupLog.Write("viewer: first path frame unverified — re-previewing once (segs=" + segs.Count + ")");
                return;
            }
            AdoptPath(segs);
        }

        // ---------------- pure rules behind the run flow ----------------
        /// <summary>The line to resume at after a halt: the board executes behind the dispatch
        /// cursor, so the physical line wins when it is known and behind; the same rule for STOP
        /// (notEstop) and E-STOP.</summary>
        public static int HaltResumeLine(int cursor, int phys, bool notEstop) {
            return phys >= 0 && phys < cursor ? phys : cursor;
        }

        /// <summary>The running line shown: the board's physical line when it reports one.</summary>
        public static int ChooseDisplayLine(int phys, int current) {
            return phys >= 0 ? phys : current;
        }

        /// <summary>The amber button is live only for a tool wait inside a job or an MDI line.</summary>
        public static bool ToolChangeArmed(bool due, RunKind run) {
            return due && (run == RunKind.Job || run == RunKind.Mdi);
        }

        /// <summary>True when the wait at <paramref name="line"/> is a plain program pause (M0/M1 on
        /// that line or the one before) and not a tool change (M6).</summary>
        public static bool ToolWaitIsPlainM0(string[] lines, int line) {
            if (lines == null) return false;
            for (int i = line; i >= line - 1 && i >= 0; i--) {
                if (i >= lines.Length) continue;
                string u = StripMdiComments(lines[i]).ToUpperInvariant();
                if (HasMWord(u, 6)) return false;
                if (HasMWord(u, 0) || HasMWord(u, 1)) return true;
            }
            return false;
        }

        /// <summary>A plain-M0 continue restarts the program only once the pause has let go, nothing
        /// runs, no ack is in flight, STOP did not cancel it, and within 5 s of the press.</summary>
        public static bool PlainM0GoFires(bool armed, bool due, bool executing, bool ackBusy, bool cancelled, int ageMs) {
            return armed && !due && !executing && !ackBusy && !cancelled && ageMs <= 5000;
        }

        /// <summary>The viewer follows the board's growing path only for a preview, or while it is
        /// empty — and never while a run-from-line job is armed (its plan and job collect partial
        /// paths).</summary>
        public static bool MayStreamAdopt(RunKind run, int viewerSegs, bool expectJobPath) {
            return !expectJobPath && (run == RunKind.Preview || viewerSegs == 0);
        }

        /// <summary>The resume target: the exact rest point when it is valid for this line,
        /// otherwise the line's programmed start.</summary>
        public static ResumeTgt ResumeTarget(double x, double y, double z, double[] rest, bool restValid, bool restLineOk) {
            if (restValid && restLineOk && rest != null && rest.Length >= 3)
                return new ResumeTgt { UsedExactRest = true, X = rest[0], Y = rest[1], Z = rest[2] };
            return new ResumeTgt { UsedExactRest = false, X = x, Y = y, Z = z };
        }

        /// <summary>True when the program line is an arc move: G2/G3 on it, or modal from an earlier
        /// line, with axis words on the line itself.</summary>
        private bool LineIsArc(int line) {
            string[] lines = _editor.ProgramText.Split('\n');
            if (line < 0 || line >= lines.Length) return false;
            string u0 = StripMdiComments(lines[line]).ToUpperInvariant();
            double v;
            if (!TryMdiWord(u0, 'X', out v) && !TryMdiWord(u0, 'Y', out v) && !TryMdiWord(u0, 'Z', out v)
                && !TryMdiWord(u0, 'I', out v) && !TryMdiWord(u0, 'J', out v)) return false;
            for (int i = line; i >= 0; i--) {
                string u = i == line ? u0 : StripMdiComments(lines[i]).ToUpperInvariant();
                if (HasGWord(u, 2) || HasGWord(u, 3)) return true;
                if (HasGWord(u, 0) || HasGWord(u, 1)) return false;
            }
            return false;
        }
    }
}
