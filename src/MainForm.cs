using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using TorveFen.Controls;
using KMotion_dotNet;
using System.Windows.Forms.VisualStyles;
using TorveFen.GCode;
using TorveFen.Pendant;

namespace TorveFen
{
    public partial class MainForm : Form
    {
        /// <summary>One control of the window with its rectangle on the 1920×1080 design canvas and
        /// its design text size (0 = the control sizes its own text).</summary>
        internal sealed class Lay
        {
            public Control C;
            public Rectangle R;
            public float Px;
        }

        // ---- design-canvas bands (1920×1080); every rectangle below goes through S() ----
        const int BarH = 64;            // top bar
        const int ContentY = BarH + 1;  // first content row under the top-bar seam
        const int ContentB = 983;       // seam above the run bar
        const int RunY = 984;           // run bar
        const int RunH = 96;
        const int ColRX = 653;          // right column (toolpath, program, overrides)
        const int ColRW = 1267;
        const int TpB = ContentY + 513; // bottom of the toolpath viewer
        const int PrgB = 921;           // bottom of the program card
        const int OvY = 922;            // overrides row

        /// <summary>Screenshot mode (env TORVEFEN_UIDEMO): a synthetic machine, no motion.</summary>
        static bool UiDemo { get { return Environment.GetEnvironmentVariable("TORVEFEN_UIDEMO") != null; } }

        // ---- core ----
        readonly HelmSettings _cfg;
        readonly IMotionController _m;
        readonly KflopController _kflop;
        double _s = 1;                          // UI scale: window / design canvas
        MachineSnapshot _snap;                  // the UI thread's copy, refreshed each tick
        volatile MachineSnapshot _latestSnap;   // written by the poll thread
        volatile int _pollMs;
        System.Windows.Forms.Timer _timer, _frameTimer;
        volatile bool _closing;
        volatile int _uiBeat = Environment.TickCount;
        volatile string _uiDoing = "idle";
        readonly object _errGate = new object();
        string _lastBoardErr;
        int _lastBoardErrTick;
        readonly bool _viewMode;
        bool _viewModeExplained;
        readonly string _viewModeReason;
        PendantServer _pendant;
        Form _probeForm, _featureScreen;

        // ---- layout ----
        readonly List<Lay> _layout = new List<Lay>();
        readonly List<Control> _uxControls = new List<Control>();
        int _axes = 3;
        int _runSeamX;

        // ---- top bar ----
        NavRail _rail;
        WordmarkControl _wordmark;
        ConnChip _connChip;
        StatePill _statePill;
        WcsChip _wcsChip;
        HelmButton _unitsInd, _updateChip, _lblClock;
        ModalStrip _modalStrip;
        LiveCluster _liveCluster;
        BellButton _bell;
        AlarmBanner _banner;
        string _alarmTitle, _alarmHint;

        // ---- position ----
        HelmButton _coordsToggle;
        bool _showMach;
        HelmButton[] _dro, _droSub, _axisChip;
        DarkTextBox[] _target;

        // ---- jog ----
        HelmButton _lblJogPct, _lblJogCap, _btnStepMode, _btnTouchOff;
        FlatSlider _jogSlider;
        string _jogSliderMode, _jogSliderUnits;
        bool _stepJogMode;
        SegmentedToggle _stepSeg;
        int _stepIndex;
        readonly List<JogPadButton> _padButtons = new List<JogPadButton>();
        JogStickControl _stickXY, _stickZ;
        readonly double[] _btnVel = new double[6], _stickVel = new double[6];
        bool _stickWasCentered = true, _stickZWasCentered = true;
        int _jogNoticeTick;

        // ---- toolpath viewer ----
        ToolpathControl _viewer;
        SegmentedToggle _viewSeg;
        HelmButton _btnViewOpts, _btnClearPath, _runChip;
        int _lastOrientIdx, _viewStamp0, _pathRev;
        bool _viewFitDone, _frameVerifyPending, _previewPending, _expectJobPathUpdate;
        List<PathSeg> _fullPathSegs, _frameStagedSegs;

        // ---- program + MDI ----
        HelmButton _lblFileInfo, _fileFixChip, _btnRunFrom, _mdiSend, _mdiPad;
        GCodeEditor _editor;
        DarkTextBox _mdiBox;
        readonly List<string> _mdiHistory = new List<string>();
        int _mdiHistCursor = -1, _mdiMsgTicks;
        ProgressStrip _progress;
        string _file, _spindleScanFile, _initText, _servoClampAdvice;
        DateTime _fileMTime, _pendingReloadMTime, _spindleScanMTime;
        bool _operatorTouchedProgram, _fileHasCut, _fileHasSpindleStart;
        FileSystemWatcher _fileWatch;
        volatile bool _fileChangedOnDisk;

        // ---- travel bounds + gates ----
        bool _hasBounds, _boundsStale, _lastGateWasOverride, _gateBusy;
        double _minX, _minY, _minZ, _maxX, _maxY, _maxZ;
        string _cautionAckSig;

        // ---- overrides ----
        FlatSlider _feedSlider, _rapidSlider, _spindleSlider;
        HelmButton _lblFeedVal, _lblFeedActual, _lblRapidVal, _lblRapidActual, _lblSpindleVal, _lblSpindleActual;
        int _feedOvrPct = 100;

        // ---- run bar ----
        readonly List<HelmButton> _userRunButtons = new List<HelmButton>(), _glowButtons = new List<HelmButton>();
        readonly List<int> _userRunButtonIdx = new List<int>();
        bool _runBarGrowthNoted, _lastVacuum, _lastDust, _lastLight, _spindleCcwArmed;
        HelmButton _btnGo, _btnStop, _btnToolChange, _dirChip;
        AuxToggle _togSpindle, _togVacuum, _togDust, _togLight;
        EStopControl _btnEStop;
        readonly Dictionary<Control, float> _lastGlow = new Dictionary<Control, float>();

        // ---- wind / scrub ----
        WindSlider _windSlider;
        bool _windShown, _windLiveMode, _windAtWall;
        double _windRate, _scrubDeflect, _windStallX, _windStallY, _windStallZ;
        int _windTickLast, _windEditorLine = -1, _windStallMs, _jobHighWater = -1;

        // ---- job clock + ETA (seconds) ----
        double _jobStart = -1, _jobEnd = -1;
        int _currentLine, _etaSegPtr, _etaLastLine = -1, _lastEtaTick, _etaLeftSecs = -1;
        List<PathSeg> _planSegs;
        double _planFeedTotal, _planRapidTotal, _etaDoneFeed, _etaDoneRapid, _etaLineFeed, _etaLineRapid, _etaLineElapsed;
        string _etaFinish = "";

        // ---- tool change / M0 / lift ----
        bool _lastToolChangeDue, _toolWaitIsPlainM0, _plainM0GoPending, _plainM0GoCancel, _plainM0AckContinue, _ackBusy, _liftBusy;
        volatile bool _liftAbort;
        double[] _toolHoldWork;
        int _plainM0GoArmTick, _plainM0GoLine;
        int _stepLine = -1;              // the line a STEP runs; -1 = no step in flight

        // ---- resume ----
        bool _resumeNeedsReapproach, _rflWaiting, _rflSilent, _reapproaching, _stopRestValid, _stopRestLineOk, _slrBusy;
        readonly double[] _stopRestWork = new double[3];

        // ---- E-stop and board notices ----
        EStopRecoveryForm _estopForm;
        int _estopNoticeSeen, _quietNoticeSeen, _quietInitSeen, _underflowAbortTick;

        // ---- owned windows ----
        ManualTuneForm _manualTuneForm;
        AxisTuneForm _axisTuneForm;
        ShepherdForm _shepherdScreen;
        OffsetsJogForm _offsetsJog;
        FixtureLibrary _fixLib;
        bool _probeFlowBusy;

        // ---- once-per-session + demo ----
        bool _autoInitDone, _boardChoiceOffered, _firstRunOffered, _g92FoldDone, _demoRunning, _demoHeld, _demoPlanActive;
        int _dlgScanTick, _refTick, _demoTick, _demoLineTicks;
        List<PathSeg> _demoSavedPlan;

        /// <summary>The main window. <paramref name="viewMode"/> = no machine behind this PC (the
        /// controller refuses all motion); the reason is shown once.</summary>
        public MainForm(HelmSettings cfg, IMotionController m, bool viewMode, string viewModeReason)
        {
            _cfg = cfg;
            _m = m;
            _kflop = m as KflopController;
            _viewMode = viewMode;
            _viewModeReason = viewModeReason;
            _snap = _latestSnap = new MachineSnapshot();

            Text = "TorveFen";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = Screen.PrimaryScreen.Bounds;
            WindowState = FormWindowState.Maximized;
            BackColor = Theme.BgApp;
            DoubleBuffered = true;
            KeyPreview = true;

            _fixLib = new FixtureLibrary(_cfg.DataDir);
            SuspendLayout();
            BuildControls();
            ResumeLayout(false);
            Relayout();

            Load += (a, b) => Relayout();
            Resize += (a, b) => Relayout();
            KeyDown += OnKey;
            FormClosing += OnClosingForm;
            // Board events arrive on engine threads; every handler runs on the UI thread.
            _m.ExecLineChanged += line => SafeInvoke(() => OnExecLineChanged(line));
            _m.RunCompleted += (kind, status, err) => SafeInvoke(() => OnRunCompleted(kind, status, err));
            _m.PathUpdated += (segs, secs) => SafeInvoke(() => OnPathUpdated(segs, secs));
            _m.RunFromLinePlanReady += (plan, err) => SafeInvoke(() => OnRflPlanReady(plan, err));
            if (_kflop != null) _kflop.BoardError += OnBoardError;

            _timer = new System.Windows.Forms.Timer { Interval = 100 };
            _timer.Tick += OnTick;
            if (_windSlider != null)
            {
                _frameTimer = new System.Windows.Forms.Timer { Interval = 33 };
                _frameTimer.Tick += (a, b) => { if (!_closing) WindTick(); };
            }
            new Thread(PollLoop) { IsBackground = true, Name = "Poll" }.Start();
            new Thread(StallWatchLoop) { IsBackground = true, Name = "StallWatch" }.Start();

            // Work posted with SafeInvoke needs the window handle, so the restore waits for Shown.
            Shown += (a, b) =>
            {
                _timer.Start();
                if (_frameTimer != null) _frameTimer.Start();
                RestoreLastFile();
                // The phone pendant: read-only, so a port already in use only costs the phone page.
                try { _pendant = new PendantServer(_cfg.PendantPort); StartupLog.Write("pendant: " + _pendant.Url); }
                catch (Exception ex) { StartupLog.Write("pendant: not started — " + ex.Message); }
            };
        }

        /// <summary>Background status poll at ~10 Hz: the UI tick only ever reads the newest
        /// snapshot, so a slow board never stalls the window.</summary>
        void PollLoop()
        {
            while (!_closing)
            {
                int t0 = Environment.TickCount;
                try
                {
                    MachineSnapshot s = _m.Poll();
                    if (s != null) _latestSnap = s;
                }
                catch (Exception ex) { StartupLog.Write("poll failed: " + ex.Message); }
                int took = Environment.TickCount - t0;
                _pollMs = took;
                Thread.Sleep(Math.Max(10, 100 - took));
            }
        }

        /// <summary>Design px → device px at the current window scale.</summary>
        int S(int v) { return (int)Math.Round(v * _s); }

        /// <summary>Scale every laid-out control from its design rectangle to the window.</summary>
        void Relayout()
        {
            Size cs = ClientSize;
            if (cs.Width < 100 || cs.Height < 100) return;
            _s = Math.Min(cs.Width / 1920.0, cs.Height / 1080.0);
            float ux = (float)_s;
            SuspendLayout();
            foreach (Control c in _uxControls)
            {
                if (c is HelmButton hb) hb.Ux = ux;
                else if (c is DarkTextBox tb) tb.Ux = ux;
                else if (c is EStopControl es) es.Ux = ux;
                else if (c is AlarmBanner ab) ab.Ux = ux;
                else if (c is ProgressStrip ps) ps.Ux = ux;
                else if (c is FlatSlider fs) fs.Ux = ux;
                else if (c is SegmentedToggle st) st.Ux = ux;
                else if (c is ChipBase cb) cb.Ux = ux;
            }
            foreach (Lay ly in _layout)
            {
                ly.C.Bounds = new Rectangle(S(ly.R.X), S(ly.R.Y), S(ly.R.Width), S(ly.R.Height));
                if (ly.Px > 0)
                {
                    if (ly.C is HelmButton hb) hb.TextPx = ly.Px * ux;
                    else if (ly.C is DarkTextBox tb) tb.SetFontPx(ly.Px * ux);
                }
            }
            ResumeLayout(false);
            Invalidate(true);
        }

        /// <summary>Name what the UI thread is doing for the stall watchdog; returns the previous
        /// value so nested work can put it back.</summary>
        string UiDoing(string what)
        {
            string prev = _uiDoing;
            _uiDoing = what;
            return prev;
        }

        /// <summary>Stall watchdog: reports (once per stretch) when the UI thread has made no
        /// progress for 1.2 s — the window is then frozen or stuck in a handler.</summary>
        void StallWatchLoop()
        {
            // Zero means "not yet reported in this stretch"; it resets once the beat is fresh
            // again.
            int reportedAt = 0;
            while (!_closing)
            {
                Thread.Sleep(500);
                // _uiBeat is a TickCount value, so the subtraction stays correct across the 32-bit
                // wraparound, e.g. int.MaxValue - 100 to int.MinValue + 100 gives 201.
                int age = Environment.TickCount - _uiBeat;
                if (age < 1200) { reportedAt = 0; continue; }
                // Re-report every 10 s while it persists — one line per stretch hides the ongoing cause.
                if (reportedAt == 0 || age - reportedAt >= 10000)
                {
                    // Storing the age, not a tick, means the next report fires once age has grown
                    // another 10 s, e.g. 1200, 11200, 21200 ms.
                    reportedAt = age;
                    // Read into a local once so the null check and the Connected read see the same
                    // snapshot.
                    var s = _latestSnap;
                    StartupLog.Write("UI STALL: no tick for " + age + " ms — UI thread was doing \"" + _uiDoing
                        + "\"; link=" + (s != null && s.Connected ? "up" : "DOWN") + " run=" + _m.ActiveRun);
                }
            }
        }
        /// <summary>Marshal to the form's GUI thread, discarding work after close starts. Engine-thread
        /// callers (board error callbacks) use this: an unmarshalled UI touch from there crashes.</summary>
        void SafeInvoke(Action a) { if (_closing || !IsHandleCreated) return; try { BeginInvoke(a); } catch { /* closing race */ } }

        // ---- routed board fault (boards fire errors from any thread) --------------------

        void OnBoardError(string message)
        {
            // Null or empty messages carry no cause and are never shown or counted.
            if (string.IsNullOrEmpty(message)) return;
            // Coalesce in the raw engine path: a live fault can repeat at the command-error rate and
            // the UI pump must not inherit that raw alarm storm.
            int now = Environment.TickCount;
            // Errors arrive on any thread, so the compare and the update of both fields must
            // happen together under the lock.
            lock (_errGate)
            {
                // Only an identical text within 5 s is dropped; a different message, or the same
                // one after 5 s, resets the window.
                if (message == _lastBoardErr && now - _lastBoardErrTick < 5000) return;
                _lastBoardErr = message;
                _lastBoardErrTick = now;
            }
            // Classification and display run on the UI thread; after close starts the work is
            // dropped silently.
            SafeInvoke(delegate
            {
                // Plain-English title so the operator gets an actionable cause, not a raw
                // pc_read_error_message string; the device is quoted alone below.
                string title, label, detail;
                KflopController.ClassifyBoardError(message, _cfg.KMotionInstallDir, _cfg.CountsPerMm,
                    out title, out label, out detail);
                ShowAlarm(title, label);
                // Only straight away when idle — mid-cut the alarm strip is the record and the
                // operator is already looking at the machine.
                if (!_m.IsExecuting && detail != label)
                    TorveFen.Controls.HelmDialog.Alert(this, "TORVEFEN — CONTROLLER",
                        title.Replace("ALARM — ", ""), detail, TorveFen.Controls.HelmDialog.Tone.Danger);
            });
        }

        // ---- jog panel y positions — single source of truth so show/hide and relayout never disagree ----
        int PosH => 345 + Math.Max(0, _axes - 3) * 52;  // every axis beyond 3 adds a row
        /// <summary>
        /// Offsetting by ContentY keeps the jog panel's absolute position in step with the height
        /// formula above.
        /// </summary>
        int PosB => ContentY + PosH;

        /// <summary>
        /// Every control placed here joins the layout sweep and _uxControls, so relayout can resize
        /// it from its design rectangle and text size.
        /// </summary>
        HelmButton HB(HelmButton b, int x, int y, int w, int h, float px)
        {
            b.TextPx = px;
            Controls.Add(b);
            _layout.Add(new MainForm.Lay { C = b, R = new Rectangle(x, y, w, h), Px = px });
            _uxControls.Add(b);
            return b;
        }

        /// <summary>Uppercase muted label on a HelmButton (the manual console labels).</summary>
        HelmButton Lbl(int x, int y, int w, int h, float px, string text, Color color, int weight, float spacing,
            HAlign align = HAlign.Left, bool oswald = false)
        {
            // Empty backgrounds and a zero border make the button draw as bare text.
            var l = new HelmButton { Text = text, IsLabel = true, TextN = color, TextH = color,
                BackN = Color.Empty, BackH = Color.Empty, Weight = weight, SpacingEm = spacing,
                Align = align, UseOswald = oswald, BorderPx = 0 };
            return HB(l, x, y, w, h, px);
        }

        /// <summary>Add a plain WinForms control to the layout sweep (user panes, text box).</summary>
        void Place(Control c, int x, int y, int w, int h, float px = 0)
        {
            Controls.Add(c);
            _layout.Add(new MainForm.Lay { C = c, R = new Rectangle(x, y, w, h), Px = px });
            _uxControls.Add(c);
        }

        HelmButton SectionHeader(int x, int y, string text, int w = 200)
        {
            return Lbl(x, y, w, 22, 13f, text, Theme.TextLabel, 700, 3f);
        }
    }
}
