/*
 * Drives MainForm through its own controls, timers and poll thread, with the simulated board from
 * the sample ini, NullController in view mode, or the demo guard. Private fields and methods are
 * read, written and called by name through reflection, and taps are raised by invoking protected
 * OnClick and mouse handlers. Modal windows are answered by a 40 ms WinForms timer that also ticks
 * inside their modal loops: HelmDialog boxes by their last mirrored heading through _answer, any
 * other modal once through _onModal. Until and Pump keep messages flowing while waiting. Stop
 * closes the window without its process-exiting close handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TorveFen;
using TorveFen.Controls;
using TorveFen.GCode;
using TorveFen.Pendant;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace TorveFen.Tests
{
    /// <summary>
    /// The main window's jobs, with the window built as Program.Main builds it: settings from an
    /// ini, Units bound, the controller ControllerFactory gives (NullController in view mode), the
    /// window shown and its own timers and poll thread running. The simulated board is driven
    /// through stubs/TorveFen.ini, the sample the README starts the program with. Dialogs the
    /// window raises are answered from inside their modal loop, as an operator would.
    /// </summary>
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// Repo is five directory levels above the test binaries; StartSim reads stubs/TorveFen.ini
        /// from there.
        /// </summary>
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Repo = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", "..", ".."));
        /// <summary>
        /// Used for every reflection lookup here, so private, public and static members are all
        /// found.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        readonly string _tmp = Path.Combine(Path.GetTempPath(), "mainform-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Filled by HelmDialog.Mirror; read by the answerer, Shown and Until's timeout message,
        /// always under a lock on the list.
        /// </summary>
        readonly List<string> _dialogs = new List<string>();   // headings of the HelmDialogs shown
        /// <summary>
        /// A WinForms timer ticks on the UI thread and keeps ticking inside a modal dialog's loop,
        /// which is how dialogs opened by a test's own call get answered.
        /// </summary>
        readonly Timer _answerer = new Timer { Interval = 40 };
        /// <summary>
        /// Answers every dialog OK by default; a test narrows it to cancel particular headings.
        /// </summary>
        Func<string, bool> _answer = h => true;                // OK (true) or CANCEL, by heading
        /// <summary>
        /// One-shot: the tick clears it before running it, so it handles exactly one non-dialog
        /// modal.
        /// </summary>
        Action<Form> _onModal;                                 // the next other modal window
        HelmSettings _cfg;
        IMotionController _m;
        MainForm _f;

        public MainFormTests()
        {
            Directory.CreateDirectory(_tmp);
            // Only the heading argument is kept.
            HelmDialog.Mirror = (c, h, b, t) => { lock (_dialogs) _dialogs.Add(h); };
            _answerer.Tick += (s, e) =>
            {
                // ToList snapshots the open forms because answering closes them, and changing
                // OpenForms during enumeration would throw.
                foreach (Form d in Application.OpenForms.Cast<Form>().Where(x => x.Modal && x.Visible).ToList())
                {
                    // A DialogForm is answered by the heading mirrored last; setting DialogResult
                    // on a modal form ends its modal loop.
                    if (d.GetType().Name == "DialogForm") { string h; lock (_dialogs) h = _dialogs.Last(); d.DialogResult = _answer(h) ? DialogResult.OK : DialogResult.Cancel; }
                    else if (_onModal != null) { Action<Form> a = _onModal; _onModal = null; a(d); }
                }
            };
            _answerer.Start();
            // The Data folder beside the exe is shared: start with no remembered program, fresh offsets.
            Directory.CreateDirectory(Path.Combine(Bin, "Data"));
            // Missing files are fine: File.Delete does not throw when the file does not exist.
            foreach (string f in new[] { "LastFile.txt", "emc.var", "Tool.tbl", "fixtures.txt" }) File.Delete(Path.Combine(Bin, "Data", f));
        }

        public void Dispose()
        {
            // The window and controller go before the answerer is disposed, while dialogs can
            // still be answered.
            Stop();
            _answerer.Dispose();
            // Cleared so later code does not keep writing into this instance's list.
            HelmDialog.Mirror = null;
            try { Directory.Delete(_tmp, true); } catch { }
        }

        // ---- the program's start, and its end without the process exit OnClosingForm makes ----

        MainForm Start(string ini)
        {
            string path = Path.Combine(_tmp, "TorveFen.ini");
            // With ini null nothing is written, so settings come from loading a path with no file;
            // view-mode and demo tests start this way.
            if (ini != null) File.WriteAllText(path, ini);
            _cfg = HelmSettings.Load(path);
            Units.Bind(_cfg);
            string err;
            _m = ControllerFactory.Create(_cfg, out err);
            // A null controller from the factory means view mode; err goes to the window, which
            // explains it to the operator.
            bool viewMode = _m == null;
            if (viewMode) _m = new NullController();
            // Set by DemoMode_ASyntheticMachineRuns_AndRealMotionIsRefused; the guard wraps
            // whichever controller was made.
            if (Environment.GetEnvironmentVariable("TORVEFEN_UIDEMO") != null) _m = new DemoGuardController(_m);
            _f = new MainForm(_cfg, _m, viewMode, err);
            _f.Show();
            // 300 ms of message pumping lets the window's show handlers and first timer ticks run.
            Pump(300);
            return _f;
        }

        /// <summary>The simulated board with the README's sample settings (plus lines of the test's own).</summary>
        MainForm StartSim(params string[] extra)
        {
            // @REPO@ in the sample is replaced with the repository path; the simulated install
            // folder, ConfirmExit=0 and the test's extra key=value lines follow the sample's own
            // text.
            string ini = File.ReadAllText(Path.Combine(Repo, "stubs", "TorveFen.ini")).Replace("@REPO@", Repo)
                + "\nKMotionInstallDir=" + Path.Combine(Bin, "KMotionSim") + "\nConfirmExit=0\n" + string.Join("\n", extra) + "\n";
            Start(ini);
            // Connected and axis 2 enabled: the startup INIT has run.
            Until(() => Snap.Connected && Snap.En[2], "the link and the startup INIT");
            return _f;
        }

        void Stop()
        {
            if (_f == null) return;
            // A delegate bound to the same target and method compares equal, so RemoveEventHandler
            // detaches the window's own OnClosingForm before it is disposed.
            typeof(Form).GetEvent("FormClosing").RemoveEventHandler(_f,
                Delegate.CreateDelegate(typeof(FormClosingEventHandler), _f, "OnClosingForm"));
            // _closing is set to true before disposal.
            Set("_closing", true);
            PendantServer pendant = Get<PendantServer>("_pendant");
            // The pendant server is disposed along with the window; null when no pendant was
            // started.
            if (pendant != null) pendant.Dispose();
            _f.Dispose();
            _m.Dispose();
            _f = null;
        }

        // ---- the window's state and its controls ----

        T Get<T>(string field) { return (T)typeof(MainForm).GetField(field, Any).GetValue(_f); }
        /// <summary>
        /// A misspelled or renamed member makes GetField or GetMethod return null, so these helpers
        /// fail with a NullReferenceException rather than an assertion.
        /// </summary>
        void Set(string field, object v) { typeof(MainForm).GetField(field, Any).SetValue(_f, v); }
        /// <summary>
        /// Exceptions thrown by the called method arrive wrapped in TargetInvocationException; a
        /// name with several overloads makes GetMethod throw AmbiguousMatchException.
        /// </summary>
        object Call(string method, params object[] args) { return typeof(MainForm).GetMethod(method, Any).Invoke(_f, args); }
        /// <summary>
        /// Reads the field on each access, so it always returns the snapshot the window stored most
        /// recently.
        /// </summary>
        MachineSnapshot Snap { get { return Get<MachineSnapshot>("_snap"); } }
        GCodeEditor Editor { get { return Get<GCodeEditor>("_editor"); } }
        ToolpathControl Viewer { get { return Get<ToolpathControl>("_viewer"); } }
        /// <summary>
        /// The text of the readout button for that axis, formatted to three decimals as the asserts
        /// show.
        /// </summary>
        string Dro(int axis) { return Get<HelmButton[]>("_dro")[axis].Text; }

        /// <summary>
        /// Raises Click directly; no mouse down or up events are produced.
        /// </summary>
        static void Tap(Control c) { typeof(Control).GetMethod("OnClick", Any).Invoke(c, new object[] { EventArgs.Empty }); }
        static void Mouse(Control c, string what)
        {
            // A single left-button click at (5, 5) with no wheel delta, passed to the named
            // protected handler.
            typeof(Control).GetMethod(what, Any).Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) });
        }

        /// <summary>Press the main-window button captioned <paramref name="text"/>.</summary>
        void Press(string text) { Tap(_f.Controls.OfType<HelmButton>().First(b => b.Text == text && !b.IsLabel)); }

        /// <summary>
        /// Unlike Press this does not skip label buttons and searches the given form instead of the
        /// main window.
        /// </summary>
        static void PressIn(Form f, string text) { Tap(f.Controls.OfType<HelmButton>().First(b => b.Text == text)); }

        static void Pump(int ms)
        {
            // Pumps messages every 15 ms until the time is up, whether or not anything happens.
            for (DateTime end = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < end; Thread.Sleep(15)) Application.DoEvents();
        }

        /// <summary>
        /// 15 s by default; a timeout failure lists every dialog heading shown so far.
        /// </summary>
        void Until(Func<bool> cond, string what, int ms = 15000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!cond())
            {
                if (DateTime.UtcNow > end)
                    lock (_dialogs) Assert.True(false, "timed out waiting for " + what + " (dialogs: " + string.Join(" | ", _dialogs) + ")");
                // DoEvents lets the window's timers, marshalled poll updates and dialogs proceed
                // between checks.
                Application.DoEvents();
                Thread.Sleep(15);
            }
        }

        /// <summary>
        /// True if the heading was shown at any time during the test, even if the dialog has since
        /// closed.
        /// </summary>
        bool Shown(string heading) { lock (_dialogs) return _dialogs.Contains(heading); }

        string Gcode(string name, params string[] lines)
        {
            string p = Path.Combine(_tmp, name);
            // "\n" endings plus a trailing newline: two lines of text count as three lines in the
            // file info.
            File.WriteAllText(p, string.Join("\n", lines) + "\n");
            return p;
        }

        /// <summary>OPEN: the file dialog hands the chosen path to LoadFile.</summary>
        void Open(string path) { Call("LoadFile", path, true); }

        void Caret(int line)
        {
            TextBox tb = Editor.Controls.OfType<TextBox>().Single();
            string t = tb.Text;
            int i = 0;
            for (int n = 0; n < line; i++) if (t[i] == '\n') n++;
            tb.SelectionStart = i;
            tb.SelectionLength = 0;
        }

        // =====================================================================================

        [Fact]
        public void ViewMode_WithoutABoard_SaysSoOnce_AndNothingMoves()
        {
            // No ini and no board: the factory returns null and the window runs in view mode.
            Start(null);
            Until(() => Shown("No machine on this PC"), "the view-mode explanation");
            Assert.Equal("VIEW MODE — NO MACHINE", Get<ConnChip>("_connChip").Text);
            Assert.Equal("OFFLINE", Get<StatePill>("_statePill").Text);
            // SubmitMdi returns the reason as text when refused and null when sent.
            Assert.Equal("No board connection — MDI is unavailable.", Call("SubmitMdi", "G0 X10"));
            Press("CYCLE START");
            Pump(300);
            // CYCLE START starts nothing without a board.
            Assert.Equal(RunKind.None, _m.ActiveRun);
            // The explanation is shown exactly once.
            lock (_dialogs) Assert.Equal(1, _dialogs.Count(h => h == "No machine on this PC"));
        }

        [Fact]
        public void SimulatedBoard_Connects_AndTheReadoutsFollowTheMachine()
        {
            StartSim();
            ConnChip chip = Get<ConnChip>("_connChip");
            Assert.True(chip.Connected);
            Assert.StartsWith("KFLOP · ", chip.Text);
            Assert.Equal("IDLE", Get<StatePill>("_statePill").Text);
            // Null means the line was accepted.
            Assert.Null(Call("SubmitMdi", "G0 X12.5"));
            Until(() => Dro(0) == "12.500", "the X readout at the MDI target");
            // No offsets yet, so the machine sub-readout equals the work readout.
            Assert.Equal("MACH 12.500", Get<HelmButton[]>("_droSub")[0].Text);
        }

        [Fact]
        public void Program_NewOpenSave_RestoredAtTheNextStart_ReloadedWhenChangedOnDisk()
        {
            StartSim();
            string p = Gcode("a.ngc", "G21 G90", "G0 X1");
            Open(p);
            // Two lines with the trailing newline written by Gcode count as 3 lines.
            Assert.Equal("a.ngc · 3 lines", Get<HelmButton>("_lblFileInfo").Text);
            TextBox tb = Editor.Controls.OfType<TextBox>().Single();
            tb.AppendText("G0 X3");
            Assert.True(Editor.Modified);
            // Only the discard question is declined; every other dialog is still answered OK.
            _answer = h => h != "Discard unsaved changes?";
            Open(Gcode("b.ngc", "G0 X2"));                        // declined: the edits stay
            Assert.True(Shown("Discard unsaved changes?"));
            Assert.Contains("G0 X3", Editor.ProgramText);
            _answer = h => true;
            Press("SAVE");
            Assert.Contains("G0 X3", File.ReadAllText(p));
            Assert.False(Editor.Modified);

            File.WriteAllText(p, "G21 G90\nG0 X9\n");
            // The write time is set 2 s ahead of now; the window then reloads the file by itself,
            // as the wait on X9 shows.
            File.SetLastWriteTime(p, DateTime.Now.AddSeconds(2));
            Until(() => Editor.ProgramText.Contains("X9"), "the reload of the changed file");

            Press("NEW");
            Assert.Equal("", Editor.ProgramText);
            Open(p);
            // Reopening p before a full stop and start shows the last program is remembered across
            // starts.
            Stop();
            StartSim();
            Until(() => Editor.ProgramText.Contains("X9"), "the last program restored");
            Assert.Equal(p, Get<string>("_file"));
        }

        [Fact]
        public void Preview_WithAndWithoutTheBoard_Views_Options_Clear()
        {
            // Traced: the G2 from (30, 0) with I0 J10 has its centre at (30, 10), radius 10, and
            // ends at (40, 10).
            string p = Gcode("p.ngc", "G21 G90", "G0 X0 Y0 Z5", "G1 Z-1 F300", "G1 X30", "G2 X40 Y10 I0 J10", "G0 Z5");
            Start(null);
            Open(p);
            Assert.True(Viewer.SegmentCount > 0, "the local parse fills the viewer without a board");
            int stamp = Viewer.UserViewStamp;
            // Buttons 0 to 4 change the view and each raises UserViewStamp; button 5 flips
            // perspective.
            for (int i = 0; i <= 4; i++) Call("OnViewButton", i);
            Assert.True(Viewer.UserViewStamp > stamp);
            bool persp = _cfg.ViewerPerspective;
            Call("OnViewButton", 5);
            Assert.Equal(!persp, Viewer.Perspective);
            Call("OpenViewOptions");
            // The options popup is the form opened last.
            Form pop = Application.OpenForms.Cast<Form>().Last();
            bool limits = _cfg.ViewerShowLimits;
            Tap(pop.Controls.OfType<HelmButton>().First(b => b.Text == "SOFT-LIMIT BOUNDARY"));
            Assert.Equal(!limits, _cfg.ViewerShowLimits);
            pop.Close();
            Press("CLEAR");
            Assert.Equal(0, Viewer.SegmentCount);
            // The same file is then opened with the board, whose dry run fills the viewer instead
            // of the local parse.
            Stop();

            StartSim();
            Open(p);
            Until(() => Viewer.SegmentCount > 0, "the board's dry run in the viewer");
            // X spans 0 to 40 over the whole path, so (max - min) - 30 = 10.
            Assert.Equal(10.0, Get<double>("_maxX") - Get<double>("_minX") - 30, 3);
        }

        [Fact]
        public void CycleStart_Runs_PauseResume_Stop_ScrubThenResumeFromTheStopLine()
        {
            // HomeRequired=0 lets the job run unhomed.
            StartSim("HomeRequired=0");
            var lines = new List<int>();
            // Only lines reported during a Job run are kept, so preview lines are left out.
            _m.ExecLineChanged += l => { if (_m.ActiveRun == RunKind.Job) lock (lines) lines.Add(l); };
            // A 60 mm square at 2400 mm/min, about 1.5 s per side, leaves time to pause, resume
            // and stop mid-square.
            string p = Gcode("job.ngc", "G21 G90", "M3 S10000", "G0 X0 Y0 Z-1", "G1 X60 F2400", "G1 Y60", "G1 X0", "G1 Y0", "G0 Z0", "M5", "M30");
            Open(p);
            Until(() => Viewer.SegmentCount > 0, "the preview");
            Press("CYCLE START");
            Until(() => Get<int>("_currentLine") >= 4 && Get<ProgressStrip>("_progress").LastProgress > 0, "the run under way");
            Assert.Equal("RUNNING", Get<StatePill>("_statePill").Text);

            Tap(Get<HelmButton>("_btnGo"));                       // TAP TO PAUSE
            Until(() => Snap.StopImmediateState > 0, "the feed hold");
            Until(() => Get<StatePill>("_statePill").Text == "PAUSED", "PAUSED");
            Tap(Get<HelmButton>("_btnGo"));                       // TAP TO RESUME
            Until(() => Snap.StopImmediateState == 0, "the resume");

            Press("STOP");
            // STOP ends the run but leaves a resume point that needs a re-approach.
            Until(() => _m.ActiveRun == RunKind.None && Get<bool>("_resumeNeedsReapproach"), "the stop with a resume point");
            int stopLine = Get<int>("_currentLine");
            Assert.True(stopLine >= 4, "stopped at line " + stopLine);

            // Scrub: the wind slider picks an earlier resume point.
            Until(() => Get<bool>("_windShown"), "the scrub slider");
            Call("OnWindDeflection", -1.0);                       // held left: the frame timer scrubs back
            Pump(3000);
            Call("OnWindDeflection", 0.0);
            int picked = Get<int>("_currentLine");
            // Three seconds of leftward deflection must pick a line earlier than where the stop
            // left it.
            Assert.True(picked < stopLine, "scrubbed back from " + stopLine + " to " + picked);

            lock (lines) lines.Clear();
            Press("CYCLE START");
            // The heading shows the line one-based, hence picked + 1.
            Until(() => Shown("Resume at line " + (picked + 1) + "?"), "the re-approach plan");
            // The resumed run is over when nothing runs, the re-approach flag is cleared, a job
            // end time exists and at least one line was reported.
            Until(() => _m.ActiveRun == RunKind.None && !Get<bool>("_resumeNeedsReapproach") && Get<double>("_jobEnd") > 0 && lines.Count > 0, "the resumed run to finish");
            lock (lines) Assert.True(lines.All(l => l >= picked), string.Join(",", lines));
            // Work X ends at 0 after the square's G1 X0 line.
            Assert.Equal(0.0, Snap.Pos[0], 3);
        }

        [Fact]
        public void Pause_LiveWindForward_TheEditorLineFollowsTheHead_ResumeFinishes()
        {
            StartSim("HomeRequired=0");
            Open(Gcode("wind.ngc", "G21 G90", "G1 X20 F600", "G1 Y30", "M30"));
            Until(() => Viewer.SegmentCount > 0, "the preview");
            Press("CYCLE START");
            Until(() => Snap.Pos[0] > 1, "the X move under way");
            Tap(Get<HelmButton>("_btnGo"));                       // TAP TO PAUSE
            Until(() => Get<bool>("_windShown"), "the live wind slider");
            Call("OnWindDeflection", 1.0);                        // held right: the board winds on
            Until(() => Snap.Pos[1] > 3, "the head wound on into the Y line");
            Until(() => Get<int>("_windEditorLine") == 2 && _m.PhysExecLine == 2, "the editor and resume line on the Y line");
            Call("OnWindDeflection", 0.0);
            Tap(Get<HelmButton>("_btnGo"));                       // TAP TO RESUME
            Until(() => _m.ActiveRun == RunKind.None && Math.Abs(Snap.Pos[1] - 30) < 1e-3, "the job to finish at its last point");
        }

        [Fact]
        public void Step_Rewind_AndFromLine_WithItsPlanConfirmation()
        {
            StartSim("HomeRequired=0");
            string p = Gcode("s.ngc", "G21 G90", "G0 X5", "G0 Y7", "G0 X11", "G0 Y13", "M30");
            Open(p);
            Until(() => Viewer.SegmentCount > 0, "the preview");
            Caret(1);
            Press("STEP");
            Until(() => Get<int>("_currentLine") == 2 && _m.ActiveRun == RunKind.None, "one line stepped");
            Until(() => Math.Abs(Snap.Pos[0] - 5) < 1e-6, "X at the stepped line's target");
            Assert.Equal(0.0, Snap.Pos[1], 3);
            // REWIND returns the cursor to the top at once.
            Press("REWIND");
            Assert.Equal(0, Get<int>("_currentLine"));

            Caret(3);
            Press("FROM LINE");
            Until(() => Shown("Resume at line 4?"), "the plan confirmation");
            Until(() => _m.ActiveRun == RunKind.None && Snap.Pos[1] > 12.9, "the run from line 4");
            Assert.Equal(11.0, Snap.Pos[0], 3);
        }

        [Fact]
        public void CycleStart_WhileTheMotorsRest_WakesThemAndRunsTheProgram()
        {
            // 0.1 minutes is 6 s of idling before the motors rest, well within the 20 s wait.
            StartSim("HomeRequired=0", "QuietIdleEnabled=1", "QuietIdleMinutes=0.1");
            Open(Gcode("r.ngc", "G21 G90", "G0 X5", "G0 Y7", "M30"));
            Until(() => Viewer.SegmentCount > 0, "the preview");
            Until(() => Snap.QuietSleeping && !Snap.En[0], "the motors resting", 20000);
            Press("CYCLE START");
            Until(() => _m.ActiveRun == RunKind.None && Math.Abs(Snap.Pos[1] - 7) < 1e-6, "the program run to its end");
            Assert.Equal(5.0, Snap.Pos[0], 3);
            // No "Axis disabled" dialog: CYCLE START woke the motors rather than refusing.
            Assert.False(Shown("Axis disabled"));
        }

        [Fact]
        public void ToolChange_M6_HoldsTheRun_TheAmberButtonContinuesItToItsEnd()
        {
            StartSim("HomeRequired=0");
            Open(Gcode("tc.ngc", "G21 G90", "G0 X5", "M6", "G0 X9", "M30"));
            Until(() => Viewer.SegmentCount > 0, "the preview");
            Press("CYCLE START");
            HelmButton tc = Get<HelmButton>("_btnToolChange");
            Until(() => tc.Latched && tc.SubText == "PRESS TO RESUME", "the tool-change wait");
            Assert.Equal("TOOL CHANGE", Get<HelmButton>("_btnGo").Text);
            Pump(500);
            // Still a Job while waiting, with X at 5 from the line before the M6.
            Assert.Equal(RunKind.Job, _m.ActiveRun);               // held at the M6, X at the line before
            Assert.Equal(5.0, Snap.Pos[0], 3);
            Tap(tc);
            Until(() => _m.ActiveRun == RunKind.None && Math.Abs(Snap.Pos[0] - 9) < 1e-6, "the run to its end");
            Until(() => !tc.Latched, "the amber button released");
        }

        [Fact]
        public void PlainM0_PausesTheRun_ItsAcknowledgementContinuesAfterTheM0()
        {
            StartSim("HomeRequired=0");
            var lines = new List<int>();
            _m.ExecLineChanged += l => { if (_m.ActiveRun == RunKind.Job) lock (lines) lines.Add(l); };
            Open(Gcode("m0.ngc", "G21 G90", "G0 X5", "M0 (look at the part)", "G0 X9", "M30"));
            Until(() => Viewer.SegmentCount > 0, "the preview");
            Press("CYCLE START");
            HelmButton tc = Get<HelmButton>("_btnToolChange");
            Until(() => tc.Latched && tc.Text == "PAUSED  M0" && tc.SubText == "PRESS TO CONTINUE", "the M0 pause");
            lock (lines) lines.Clear();
            Tap(tc);
            Until(() => _m.ActiveRun == RunKind.None && Math.Abs(Snap.Pos[0] - 9) < 1e-6 && !Get<bool>("_rflWaiting"), "the program continued to its end");
            lock (lines) Assert.Equal(new[] { 3, 4 }, lines.Distinct());   // from the line after the M0, no second pause
            Assert.False(Snap.ToolChangeDue);
        }

        [Fact]
        public void Jog_PadsAndSteps_Homing_WorkMach_ZeroSetGo()
        {
            StartSim();
            List<JogPadButton> pads = Get<List<JogPadButton>>("_padButtons");
            JogPadButton xPlus = pads.First(b => b.Text == "X+");
            // Press starts the jog and release ends it; the window's per-axis button velocity
            // returns to 0.
            Mouse(xPlus, "OnMouseDown");
            Until(() => Snap.Pos[0] > 0.1, "X jogging");
            Mouse(xPlus, "OnMouseUp");
            Until(() => Get<double[]>("_btnVel")[0] == 0, "the jog released");

            // Step mode on, then index 2 in the step list is set directly.
            Press("STEP · OFF");
            Set("_stepIndex", 2);                                  // 1 mm
            double y0 = Snap.Pos[1];
            Mouse(pads.First(b => b.Text == "Y+"), "OnMouseDown");
            Until(() => Math.Abs(Snap.Pos[1] - y0 - 1.0) < 1e-6, "one 1 mm step");

            // Chip 0 homes X alone, leaving Y unhomed.
            Tap(Get<HelmButton[]>("_axisChip")[0]);               // home X alone
            Until(() => Snap.Homed[0] && !Snap.Homed[1], "X homed");
            Press("HOME");
            Until(() => Snap.Homed[0] && Snap.Homed[1] && Snap.Homed[2], "all axes homed");

            // With 3 as first argument both X and Y are sent to 20 and 10.
            Call("DoGoTargets", 3, new double[] { 20, 10, 0, 0, 0, 0 });
            Until(() => Math.Abs(Snap.Pos[0] - 20) < 1e-6 && Math.Abs(Snap.Pos[1] - 10) < 1e-6, "GO XY");
            // Work X becomes 0 while machine X stays 20, so X's offset is now 20.
            Call("DoZeroConfirmless", 1);                          // per-axis ZERO X
            Until(() => Math.Abs(Snap.Pos[0]) < 1e-6 && Math.Abs(Snap.MachPos[0] - 20) < 1e-6, "X zeroed");
            Get<DarkTextBox[]>("_target")[1].Text = "5";
            // SET makes Y's work position the typed 5.
            Call("DoSetZero", 2, false);                           // SET Y
            Until(() => Math.Abs(Snap.Pos[1] - 5) < 1e-6, "Y set to 5");
            Get<DarkTextBox[]>("_target")[0].Text = "3";
            // GO X to work 3 puts machine X at 3 + 20 = 23.
            Call("DoGoAxes", 1);                                   // GO X
            Until(() => Math.Abs(Snap.Pos[0] - 3) < 1e-6, "X at its target");
            // After this press the X readout shows 23.000, the machine position rather than work
            // 3.
            Press("WORK · G54");
            Pump(250);
            Assert.Equal("23.000", Dro(0));                        // MACH shows machine X
        }

        [Fact]
        public void Mdi_HistoryAndKeypad_Overrides_SpindleAndOutputs_ActionCard()
        {
            // Action 12 comes from the ini with the caption PUMP; pressing PUMP later leaves the
            // console's ReadBit158 at 1.
            StartSim("Action12=1|158|1|0|0|0|-1||PUMP");
            DarkTextBox box = Get<DarkTextBox>("_mdiBox");
            box.Text = "G0 X5";
            // Sending clears the box, and Up recalls the last line sent.
            Call("DoMdiSendFromBox");
            Assert.Equal("", box.Text);
            Until(() => Math.Abs(Snap.Pos[0] - 5) < 1e-6, "the MDI move");
            Call("OnMdiKey", box, new KeyEventArgs(Keys.Up));
            Assert.Equal("G0 X5", box.Text);

            // The keypad builds "G0X7" key by key, sends it and closes itself.
            _onModal = pad =>
            {
                foreach (string k in new[] { "G", "0", "X", "7" }) PressIn(pad, k);
                PressIn(pad, "SEND");
                PressIn(pad, "CLOSE");
            };
            Press("KEYPAD");
            Until(() => Math.Abs(Snap.Pos[0] - 7) < 1e-6, "the keypad's line");

            Get<FlatSlider>("_feedSlider").Value = 1.5;
            Assert.Equal(1.5, _m.GetFeedOverride(), 6);
            Get<FlatSlider>("_spindleSlider").Value = 8000;
            // Setting the slider alone is not a commit; after ApplySpindleRpm the programmed S
            // reads 8000.
            Call("ApplySpindleRpm", 8000.0);                       // the knob's commit
            Tap(Get<AuxToggle>("_togSpindle"));
            Until(() => Snap.SpindleOn && !Snap.SpindleCcw, "the spindle on, CW");
            Assert.Equal(8000.0, _m.GetProgrammedS(), 3);
            // The CW caption arms CCW; while the spindle turns the press is refused and nothing is
            // armed.
            Press("CW");                                           // refused while it turns
            Assert.False(Get<bool>("_spindleCcwArmed"));
            Tap(Get<AuxToggle>("_togSpindle"));
            Until(() => !Snap.SpindleOn, "the spindle off");
            Press("CW");
            Tap(Get<AuxToggle>("_togSpindle"));
            Until(() => Snap.SpindleOn && Snap.SpindleCcw, "the spindle on, CCW");

            Tap(Get<AuxToggle>("_togVacuum"));
            Until(() => Snap.Vacuum, "vacuum on");
            Tap(Get<AuxToggle>("_togDust"));
            Until(() => Snap.Dust, "dust on");
            Press("PUMP");
            Assert.Equal("1", ((KflopController)_m).ConsoleQuery("ReadBit158").Trim());
        }

        [Fact]
        public void SpindleSpeedChange_KeepsTheDirection()
        {
            StartSim();
            var k = (KflopController)_m;
            Press("CW");                                           // arm CCW
            Tap(Get<AuxToggle>("_togSpindle"));
            Until(() => Snap.SpindleOn && Snap.SpindleCcw, "the spindle on, CCW");
            Call("ApplySpindleRpm", 6000.0);                       // the knob's commit while it turns
            Pump(300);
            // The two bits read 1 1 while turning CCW and 1 0 after the CW restart; a speed change
            // keeps each pair, and the direction chip still says CCW.
            Assert.Equal("1 1", k.ConsoleQuery("ReadBit153").Trim() + " " + k.ConsoleQuery("ReadBit154").Trim());
            Assert.Equal("CCW", Get<HelmButton>("_dirChip").Text);
            Tap(Get<AuxToggle>("_togSpindle"));
            Until(() => !Snap.SpindleOn, "the spindle off");
            Press("CCW");                                          // arm CW
            Tap(Get<AuxToggle>("_togSpindle"));
            Until(() => Snap.SpindleOn && !Snap.SpindleCcw, "the spindle on, CW");
            Call("ApplySpindleRpm", 9000.0);
            Assert.Equal("1 0", k.ConsoleQuery("ReadBit153").Trim() + " " + k.ConsoleQuery("ReadBit154").Trim());
        }

        [Fact]
        public void SpindleResetWhileStopped_NextStartTurnsAtTheKnobsSpeed()
        {
            StartSim();
            Call("ApplySpindleRpm", 10000.0);
            Tap(Get<AuxToggle>("_togSpindle"));
            Until(() => Snap.SpindleOn, "the spindle on");
            // 6000 against the 10000 set before gives 6000 / 10000 = 0.6.
            Call("ApplySpindleRpm", 6000.0);                       // the knob while it turns: override 0.6
            Press("STOP");
            Until(() => !Snap.SpindleOn, "the spindle off");
            // RESET puts the knob back to 10000 and the override to 1.0.
            Call("ResetSpindle");
            Assert.Equal(10000.0, Get<FlatSlider>("_spindleSlider").Value, 3);
            Assert.Equal(1.0, _m.GetSpindleOverride(), 6);          // a program's S is not scaled either
            Tap(Get<AuxToggle>("_togSpindle"));
            Until(() => Snap.SpindleOn, "the spindle on again");
            Assert.Equal(10000.0, _m.GetProgrammedS(), 3);
            Call("ApplySpindleRpm", 6000.0);
            Press("STOP");
            Until(() => !Snap.SpindleOn, "the spindle off again");
            Tap(Get<AuxToggle>("_togSpindle"));                     // no RESET: the knob's 6000, unscaled
            Until(() => Snap.SpindleOn, "the spindle on at 6000");
            Assert.Equal(1.0, _m.GetSpindleOverride(), 6);
            Assert.Equal(6000.0, _m.GetProgrammedS(), 3);
        }

        [Fact]
        public void EStop_OpensTheRecoveryWindow_AlarmAndBell()
        {
            StartSim();
            // E-STOP drops the drives and opens the recovery window; RUN INIT there enables them
            // again.
            Tap(Get<EStopControl>("_btnEStop"));
            Until(() => Application.OpenForms.OfType<EStopRecoveryForm>().Any(), "the recovery window");
            EStopRecoveryForm rec = Application.OpenForms.OfType<EStopRecoveryForm>().First();
            Until(() => !Snap.En[0], "the drives off");
            PressIn(rec, "RUN INIT");
            Until(() => Snap.En[0] && Snap.En[2], "INIT from the recovery window");
            rec.Close();

            // The bell hides and shows the alarm banner in turn.
            Call("ShowAlarm", "ALARM — TEST", "a hint");
            AlarmBanner banner = Get<AlarmBanner>("_banner");
            Assert.True(banner.Visible);
            Until(() => Get<StatePill>("_statePill").Text == "ALARM", "the ALARM state");
            Tap(Get<BellButton>("_bell"));
            Assert.False(banner.Visible);
            Tap(Get<BellButton>("_bell"));
            Assert.True(banner.Visible);
        }

        [Fact]
        public void APreviewWithABadLine_AndAHomingWithTheDrivesOff_SayWhyOnScreen()
        {
            StartSim();
            // G77 stops the preview, and the file info names the reason with the code.
            Open(Gcode("bad.ngc", "G21 G90", "G0 X10", "G77 X5", "M30"));
            Until(() => Get<HelmButton>("_lblFileInfo").Text.StartsWith("Preview stopped: ") && Get<HelmButton>("_lblFileInfo").Text.Contains("G77"), "the preview's reason");

            Tap(Get<EStopControl>("_btnEStop"));
            Until(() => Application.OpenForms.OfType<EStopRecoveryForm>().Any() && !Snap.En[0], "the drives off");
            Application.OpenForms.OfType<EStopRecoveryForm>().First().Close();
            // With the drives off HOME is refused and says so in a dialog.
            Press("HOME");
            Until(() => Shown("Homing failed"), "the homing worker's refusal");
        }

        [Fact]
        public void Fixtures_PickG55_OffsetsWindows_ZTouchOff_ToolProbe()
        {
            StartSim("HomeRequired=0", "ProbeFeedMmMin=1200");
            Press("HOME");
            Until(() => Snap.Homed[0] && Snap.Homed[1] && Snap.Homed[2], "homed: the tool setter is in machine coordinates");
            // The picker chooses G55 and confirms with USE.
            _onModal = picker =>
            {
                Tap(picker.Controls.OfType<HelmButton>().First(b => b.Text.StartsWith("G55")));
                PressIn(picker, "USE");
            };
            Tap(Get<WcsChip>("_wcsChip"));
            Until(() => Snap.FixtureIndex == 2, "G55 active");

            Call("OpenOffsetsJog");
            OffsetsJogForm oj = Application.OpenForms.OfType<OffsetsJogForm>().Single();
            // G53 moves in machine coordinates while G55 is active.
            Assert.Null(Call("SubmitMdi", "G53 G0 X30"));
            Until(() => Math.Abs(Snap.MachPos[0] - 30) < 1e-6, "X at machine 30");
            // ZERO in the offsets jog window writes G55's X as the current machine X, 30.
            Tap(oj.Controls.OfType<HelmButton>().First(b => b.Text == "ZERO"));
            Until(() => Math.Abs(_m.GetFixtureOffsetsMm(2)[0] - 30) < 1e-6, "G55 X zero at machine 30");
            oj.Close();

            _onModal = table =>
            {
                // Cells come three per fixture row starting at G54, so index 6 is G56's first
                // cell; G56 is fixture 3.
                table.Controls.OfType<DarkTextBox>().ElementAt(2 * 3).Text = "12.5";   // G56 X
                PressIn(table, "SAVE");
                PressIn(table, "CLOSE");
            };
            Call("ShowOffsetsTable", _f);
            Assert.Equal(12.5, _m.GetFixtureOffsetsMm(3)[0], 6);

            Press("Z TOUCH OFF");
            Until(() => Shown("Z zero set at bed height"), "the touch-off");
            // After touch-off work Z 0 is the plate, and the tool sits at the retract height above
            // it.
            Until(() => Math.Abs(Snap.Pos[2] - _cfg.ProbeRetractMm) < 0.01, "work Z0 on the plate, the tool lifted off it");

            ToolTableFile.Save(Path.Combine(_cfg.DataDir, "Tool.tbl"), new List<ToolRow> { new ToolRow { Slot = 2, Id = 2 } });
            Call("RunToolProbe", 2);
            Until(() => Shown("T2 measured"), "the tool probe");
            // The plate's -12.7 mm divided by 25.4 gives a length of -0.5 stored for T2.
            Assert.Equal(-12.7 / 25.4, ToolTableFile.Load(Path.Combine(_cfg.DataDir, "Tool.tbl")).Single().Length, 3);
        }

        [Fact]
        public void OffsetsTable_ABadCellSavesNoRow_TheCorrectedSaveWritesBoth()
        {
            StartSim();
            double g55z = double.NaN, g56y = double.NaN;
            bool refused = false, saved = false;
            // One bad cell refuses the whole save, so G55 Z and G56 Y stay 0; restoring the cell
            // lets the next save write both edited rows.
            _onModal = table =>
            {
                List<DarkTextBox> cells = table.Controls.OfType<DarkTextBox>().ToList();
                string g57x = cells[3 * 3].Text;
                cells[1 * 3 + 2].Text = "1";     // G55 Z
                cells[2 * 3 + 1].Text = "5";     // G56 Y
                cells[3 * 3].Text = "abc";       // G57 X
                PressIn(table, "SAVE");
                refused = table.Controls.OfType<HelmButton>().Any(b => b.Text == "Not a number: G57 X — nothing was saved.");
                g55z = _m.GetFixtureOffsetsMm(2)[2];
                g56y = _m.GetFixtureOffsetsMm(3)[1];
                cells[3 * 3].Text = g57x;
                PressIn(table, "SAVE");
                saved = table.Controls.OfType<HelmButton>().Any(b => b.Text == "Saved 2 rows.");
                PressIn(table, "CLOSE");
            };
            Call("ShowOffsetsTable", _f);
            Assert.True(refused);
            Assert.Equal(0.0, g55z, 6);
            Assert.Equal(0.0, g56y, 6);
            Assert.True(saved);
            Assert.Equal(1.0, _m.GetFixtureOffsetsMm(2)[2], 6);
            Assert.Equal(5.0, _m.GetFixtureOffsetsMm(3)[1], 6);
        }

        [Fact]
        public void FixturePick_ItsProgramIsOfferedAgainAfterARestart()
        {
            StartSim();
            string err;
            // Binds a program to fixture 2 under the label "G55 JOB".
            FixtureProgram prog = Get<FixtureLibrary>("_fixLib").AddProgram(2, Gcode("g55job.nc", "G0 X1"), "G55 JOB", out err);
            _onModal = picker =>
            {
                Tap(picker.Controls.OfType<HelmButton>().First(b => b.Text.StartsWith("G55")));
                Tap(picker.Controls.OfType<HelmButton>().First(b => b.Text.StartsWith("G55 JOB")));
                PressIn(picker, "USE");
            };
            Tap(Get<WcsChip>("_wcsChip"));
            // Choosing the fixture with its program loads that program.
            Until(() => Snap.FixtureIndex == 2 && Get<string>("_file") == prog.Path, "G55 active, its program loaded");

            Stop();
            StartSim();
            Until(() => Get<string>("_file") == prog.Path, "the program restored at start");
            Open(Gcode("other.nc", "G0 X2"));
            // Switching to G54 and back to G55 offers its program again; the default answer OK
            // loads it.
            foreach (string g in new[] { "G54", "G55" })
            {
                _onModal = picker =>
                {
                    Tap(picker.Controls.OfType<HelmButton>().First(b => b.Text.StartsWith(g)));
                    PressIn(picker, "USE");
                };
                Until(() => !Get<bool>("_previewPending") && !_m.IsExecuting, "the preview done: the picker switches only while nothing runs");
                Tap(Get<WcsChip>("_wcsChip"));
                Until(() => FixtureLibrary.GName(Snap.FixtureIndex) == g, g + " active");
            }
            Until(() => Get<string>("_file") == prog.Path, "the offered G55 program loaded");
            Assert.True(Shown("Load this fixture's G-code?"));
        }

        [Fact]
        public void Rail_OpensOneScreenAtATimeOverTheContent_HomeComesBack()
        {
            StartSim();
            NavRail rail = Get<NavRail>("_rail");
            Func<string, NavItem> item = l => rail.Items.Single(i => i.Label == l);
            // With no licence SHEPHERD is hidden and ENGRAVE is marked soon and disabled.
            Assert.DoesNotContain(rail.Items, i => i.Label == "SHEPHERD");     // no licence: hidden
            Assert.True(item("ENGRAVE").Soon && !item("ENGRAVE").Enabled);
            Call("OnNavItem", item("PARTS"));
            Assert.IsType<QuickPartsForm>(Get<Form>("_featureScreen"));
            Assert.Equal("PARTS", rail.ActiveLabel);
            Call("OnNavItem", item("SUPPORT"));
            Assert.IsType<SupportScreenForm>(Get<Form>("_featureScreen"));
            Call("OnNavItem", item("DIAG"));
            Assert.IsType<SwitchProbeForm>(Get<Form>("_probeForm"));
            // DIAG opens the probe form and closes any feature screen, so only one screen shows at
            // a time.
            Assert.Null(Get<Form>("_featureScreen"));
            Until(() => ((KflopController)_m).ProbeActive, "the switch probe running");
            // HOME closes the probe form and stops the probe.
            Call("OnNavItem", item("HOME"));
            Assert.Null(Get<Form>("_probeForm"));
            Assert.False(((KflopController)_m).ProbeActive);
            Assert.Equal("HOME", rail.ActiveLabel);
            _onModal = setup => { Assert.IsType<SetupForm>(setup); setup.Close(); };
            Call("OnNavItem", item("SETTINGS"));
            // A null _onModal proves SETTINGS opened a modal SetupForm that the handler closed.
            Assert.Null(_onModal);
        }

        [Fact]
        public void Rail_FollowsTheEntitlements_WhenARefreshChangesThem()
        {
            Start(null);
            // _licWhy non-null marks the first licence refresh as done.
            Until(() => Get<string>("_licWhy") != null, "the first licence refresh");
            NavRail rail = Get<NavRail>("_rail");
            Func<NavItem> engrave = () => rail.Items.Single(i => i.Label == "ENGRAVE");
            // Granting both entitlements adds SHEPHERD and enables ENGRAVE; revoking them reverses
            // both.
            Call("SetEntitlements", true, true);
            Until(() => rail.Items.Any(i => i.Label == "SHEPHERD"), "SHEPHERD on the rail");
            Assert.True(engrave().Enabled && !engrave().Soon);
            Call("SetEntitlements", false, false);
            Until(() => rail.Items.All(i => i.Label != "SHEPHERD"), "SHEPHERD off the rail");
            Assert.True(engrave().Soon && !engrave().Enabled);
        }

        [Fact]
        public void PhonePendant_StatusFollowsTheMachine_RailCarriesItsQr()
        {
            // Port 0 makes the OS pick a free port, which is read and released for the pendant to
            // bind.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            StartSim("PendantPort=" + port);
            PendantServer pendant = null;
            Until(() => (pendant = Get<PendantServer>("_pendant")) != null, "the pendant server");
            Open(Gcode("pend.ngc", "G21 G90", "G0 X1"));
            Assert.Null(Call("SubmitMdi", "G0 X4"));
            var json = new System.Web.Script.Serialization.JavaScriptSerializer();
            PendantStatus st = null;
            // A new WebClient fetches /status on each try until it reports X 4 and IDLE.
            Until(() => (st = json.Deserialize<PendantStatus>(new WebClient().DownloadString("http://127.0.0.1:" + port + "/status"))).Pos[0] == 4.0
                && st.State == "IDLE", "the phone's status at X4");
            Assert.Equal("pend.ngc", st.File);
            Assert.True(st.Connected);
            NavRail rail = Get<NavRail>("_rail");
            Assert.Equal(pendant.Url, rail.PendantUrl);
            System.Drawing.Image qr = rail.PendantQr;
            Assert.NotNull(qr);
            Pump(300);
            // The rail keeps the same QR image instance over further refreshes.
            Assert.Same(qr, rail.PendantQr);                       // made once for the address
        }

        [Fact]
        public void DemoMode_ASyntheticMachineRuns_AndRealMotionIsRefused()
        {
            // Process-wide; cleared in finally so later tests get a normal controller.
            Environment.SetEnvironmentVariable("TORVEFEN_UIDEMO", "1");
            try
            {
                Start(null);
                Assert.IsType<DemoGuardController>(_m);
                Until(() => Get<ConnChip>("_connChip").Connected, "the demo machine");
                Press("CYCLE START");
                Until(() => Dro(0) != "0.000" && Get<StatePill>("_statePill").Text == "RUNNING", "the demo run");
                // Real motion is refused under the guard, with LastError starting "DEMO MODE".
                Assert.False(_m.HomeAll());
                Assert.StartsWith("DEMO MODE", _m.LastError);
            }
            finally { Environment.SetEnvironmentVariable("TORVEFEN_UIDEMO", null); }
        }

        [Fact]
        public void RunRules_ResumeLine_StreamAdopt_G92Fold()
        {
            Assert.Equal(7, MainForm.HaltResumeLine(9, 7, true));     // the board is behind the cursor
            Assert.Equal(9, MainForm.HaltResumeLine(9, -1, false));   // no physical line: the cursor
            Assert.Equal(9, MainForm.HaltResumeLine(9, 12, true));    // never past the cursor
            // Preview never adopts; a Job adopts at 0 with false but not at 5.
            Assert.False(MainForm.MayStreamAdopt(RunKind.Preview, 0, true));
            Assert.True(MainForm.MayStreamAdopt(RunKind.Job, 0, false));
            Assert.False(MainForm.MayStreamAdopt(RunKind.Job, 5, false));
            ResumeTgt t = MainForm.ResumeTarget(1, 2, 3, new[] { 4.0, 5, 6 }, true, false);
            Assert.False(t.UsedExactRest);
            Assert.Equal(1.0, t.X);
            // Each fixture row is added to the G92 offset: {10, 0, -5} + {1, 2, 3} = {11, 2, -2},
            // and a zero row becomes {1, 2, 3}.
            double[][] fold = FixtureOps.FoldG92(new[] { new double[] { 10, 0, -5 }, new double[3] }, new double[] { 1, 2, 3 });
            Assert.Equal(new double[] { 11, 2, -2 }, fold[0]);
            bool cut, spindle;
            // "G01" counts as a cut; no M3 or M4 means no spindle.
            MainForm.ProgramSpindleScan("G01 X10 F500\nM30", out cut, out spindle);   // a leading zero still cuts
            Assert.True(cut && !spindle);
            Assert.Equal(new double[] { 1, 2, 3 }, fold[1]);
        }
    }
}
