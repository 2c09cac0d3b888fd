/*
 * Wraps a KMotion motion board behind IMotionController. Create checks that the native KMotion
 * libraries exist, adds their folder to the DLL search path and builds the controller; the
 * constructor then starts a background thread that runs TryInit. TryInit opens a KM_Controller,
 * picks a board from those found on the bus, points the G-code interpreter at its data files,
 * pushes motion parameters, axis definitions and M-code actions, and attaches the interpreter and
 * coordinated-motion events. Ready becomes true only once the interpreter is stored at the very
 * end. Calls into the board from different threads are serialised through _kmLock. Board console
 * errors are deduplicated into the startup log, kept in a six-entry ring and forwarded through
 * BoardError; ClassifyBoardError turns such a message into heading, banner and detail text.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Runtime.InteropServices;
using KMotion_dotNet;
using TorveFen.GCode;

namespace TorveFen
{
    public partial class KflopController : IMotionController, IDisposable
    {
        /// <summary>
        /// Settings supplied at construction; TryInit, ApplyMotionParams, ApplyMcodeActions and the
        /// axis-definition thread all read from it.
        /// </summary>
        public readonly HelmSettings Cfg;
        /// <summary>
        /// The three KMotion objects stay null until TryInit succeeds, and the catch in TryInit
        /// sets all three back to null.
        /// </summary>
        KM_Controller _km;
        KM_CoordMotion _cm;
        /// <summary>
        /// Assigned last in TryInit, so a non-null value means initialisation finished; Ready reads
        /// exactly this.
        /// </summary>
        KM_Interpreter _gi;

        /// <summary>
        /// ReportWindLine only accepts a line while this is true.
        /// </summary>
        private volatile bool _heldNow;
        private volatile float _actualFeedMmMin;
        /// <summary>
        /// Serialises board calls made off the init thread: axis definitions, motion parameters and
        /// M-code action setup all take it.
        /// </summary>
        private readonly object _kmLock = new object();
        /// <summary>
        /// Starts at -1, which ReportWindLine never stores, so -1 means no line has been reported
        /// yet.
        /// </summary>
        private volatile int _physLine = -1;

        private double _planSecs;
        private bool _havePos;
        private double _lx;
        private double _ly;
        private double _lz;
        private double _ox;
        private double _oy;
        private double _oz;
        private int _pathRev;
        private bool _spindleWasOn;
        private int _softAuditTick;
        private string _boardId;
        private volatile int _pairSplitMask;
        private int _pairSplitWarnTick;
        /// <summary>
        /// Public constant; kept here alongside the six-entry per-axis split counters.
        /// </summary>
        public const int GantryPairSplitPolls = 3;
        private const int QS_ACTIVE = 0;
        private const int QS_RESTING = 1;
        private const int QS_SLEEPING = 2;
        private volatile int _quietState;
        private double[] _quietLastDest;
        private double[] _quietSleepPos;
        private double[] _quietBase;
        private double[] _quietDriftLim;
        private int _quietSleepTick;
        private volatile bool _quietVerifyPending;
        private int _quietVerifyPolls;
        private int _quietVerifyStage;
        private volatile int _quietRunInitSeq;
        private int _quietStrikes;
        private volatile bool _quietLockout;
        private volatile bool _quietSleepLockout;
        private volatile int _quietNoticeSeq;
        private volatile bool _quietUiHold;
        private volatile bool _estopLatched;
        private volatile bool _estopPressed;
        private volatile bool _estopBaseline;
        private volatile int _estopNoticeSeq;
        private string _kognaLicenseSerial;
        private bool _kognaSerialTried;
        private const int JogAssertTimeoutMs = 500;
        private const double BoardWatchdogTimeoutSec = 0.5;
        private int _jogAssertTick;
        private Thread _jogGuardThread;
        private volatile bool _wdLoaded;
        private int _hbCounter;
        private volatile bool _disposed;
        private int _hbStarved;
        private int _wdLastAttempt;
        private int _wdFailCount;
        private volatile bool _threadPlanDone;
        public volatile bool ThreadStarved;
        private int _wdLoading;
        /// <summary>
        /// 600000 ms is ten minutes.
        /// </summary>
        private const int HomingTimeoutMs = 600000;
        private int _homeGeneratedBudgetMs;
        private volatile bool _homingActive;
        private volatile bool _homingAbort;
        private int _sessionHomedMask;
        private int _homedVarMask;
        private int _homedVarTick;
        private bool _lastPollConnected;
        private const double HomingApproachTimeoutSec = 60.0;
        private const double HomingPhaseTimeoutFloorSec = 20.0;
        private const double HomingPhaseTimeoutCeilSec = 600.0;
        private volatile bool _shepherdBusy;
        public Func<bool> ShepherdSessionActive;
        private const int ProbeLive = 180;
        private const int ProbePre = 181;
        private const int ProbePost = 182;
        private const int ProbeSettle = 183;
        private const int ProbeHb = 184;
        private const int ProbeSettled = 185;
        private const int ProbeFlick = 170;
        private volatile bool _probeActive;
        private bool _probeOneShotDone;
        private string _runFile;
        private int _runTotalLines;
        private int _resumeCount;
        private int _lastStopLine;
        private bool _runCollect;
        private bool _collectFrameSuspect;
        public volatile bool PreviewFrameSuspect;
        private int _previewSavedFixture;
        private volatile int _lastThreadActive;
        private volatile int _haltRequestTick;
        private volatile bool _planPending;
        private string _planFile;
        private int _planLine;
        private int _preplanToolIdx;
        private int _preplanSelIdx;
        private double _preplanToolLen;
        private double _preplanToolX;
        private double _preplanToolY;
        private volatile int _runSeq;
        private int _owedCallbacks;
        private int _forcedAtTick;
        private int _runEnabledMask;
        private int _axisFaultPolls;
        private int _lastEnMask;
        private const int PvProbeLatch = 176;
        private const int PvProbeResult = 178;
        private volatile bool _probeSeqActive;
        internal volatile bool _probeSeqAbort;
        private bool _haveFeedSample;
        private double _fpx;
        private double _fpy;
        private double _fpz;
        private const double FeedEmaAlpha = 0.2;
        private int _feedZeroStreak;
        private int _softArmedMask;
        private volatile bool _softPushedOnce;
        private volatile int _seqLineBase;

        /// <summary>
        /// Six slots, one per axis index 0–5, the same count the code uses for AxisChannel and for
        /// the X to C motion parameters.
        /// </summary>
        private double[] _lastJogSent = new double[6];
        private int _lastHomeBits = -1;
        private volatile bool _interpMetricFlag = true;
        private readonly double[] _fePeak = new double[6];
        private readonly double[] _fePeakSlave = new double[6];
        private readonly double[] _feLastGood = new double[6];
        private readonly int[] _pairSplitPolls = new int[6];
        private readonly object _quietWakeLock = new object();
        private volatile int _quietActivityTick = Environment.TickCount;
        private volatile string _quietNotice = "";
        private volatile string _estopNotice = "";
        private readonly object _jogLock = new object();
        private readonly double[] _desiredJog = new double[6];
        private readonly object _machMmLock = new object();
        private readonly double[] _lastMachMm = new double[6];
        private readonly double[] _lastWorkMm = new double[6];
        private int _lastMachMmTick = int.MinValue;
        /// <summary>
        /// Created with the controller and held for its whole lifetime.
        /// </summary>
        private readonly ZFloorCrossGate _zFloorGate = new ZFloorCrossGate();
        private int _jogRefreshTick = Environment.TickCount;
        private string _threadPlanReport = "";
        private readonly StepChain _stepChain = new StepChain(6);
        private List<int> _probeAxes = new List<int>();
        private int _probePre = -1;
        private int _probePost = -1;
        private int _probeSettle = -1;
        private int _probeSettled = -1;
        private int _runEndLine = -1;
        private double _planSafeZMachineMm = double.NaN;
        private readonly object _completeGate = new object();
        private readonly Stopwatch _feedSw = new Stopwatch();
        private int _softPushedHomedMask = -1;
        private readonly object _limitGate = new object();
        private int _liftFenceTick = -1000000;
        private int _lastSnapshotCount = -1;
        private volatile bool _spindleCcw;

        /// <summary>
        /// Stores a physical line only while a job run is active and held; negative lines and calls
        /// in any other state are ignored. The stored value is what PhysExecLine returns.
        /// </summary>
        public void ReportWindLine(int line)
        {
            if (line >= 0 && ActiveRun == RunKind.Job && _heldNow)
            {
                _physLine = line;
            }
        }

        /// <summary>The feed actually produced on the motion thread, in mm/min.</summary>
        public double ActualFeedMmMin
        {
            // The field is a volatile float so reads from other threads see the latest write; it
            // is widened to double on return.
            get { return _actualFeedMmMin; }
        }

        private readonly object _lock = new object();
        private List<PathSeg> _segs = new List<PathSeg>();

        public RunKind ActiveRun { get; private set; }
        /// <summary>True while any board motion is in flight — a program run, the home
        /// sequence or a probe sequence.</summary>
        public bool IsExecuting
        {
            // Any one of the three conditions counts, so a homing or probe sequence reports
            // executing even when ActiveRun is None.
            get { return ActiveRun != RunKind.None || _homingActive || _probeSeqActive; }
        }

        public string LastError { get; private set; }
        public int LastCompletionLine { get; private set; }

        public int PhysExecLine { get { return _physLine; } }

        /// <summary>The run-relative execution line.</summary>
        public event Action<int> ExecLineChanged;
        /// <summary>Fires when a run finishes.
        /// Args: run kind, line reached, reason.</summary>
        public event Action<RunKind, int, string> RunCompleted;
        /// <summary>The accumulated path snapshot and the planned time in seconds.</summary>
        public event Action<List<PathSeg>, double> PathUpdated;

        // ------------------------------------------- spindle command (app's knob)

        /// <summary>The app's current commanded spindle speed (rpm).</summary>
        public double SpindleCmdRpm { get; set; }

        /// <summary>
        /// Goes back to false if TryInit fails, because its catch clears _gi.
        /// </summary>
        public bool Ready { get { return _gi != null; } }

        /// <summary>
        /// On success error stays null and a controller is returned; on any failure the result is
        /// null and error holds text for the user.
        /// </summary>
        public static IMotionController Create(HelmSettings cfg, out string error)
        {
            error = null;
            string rel = cfg.ReleaseDir;
            string dllPath = Path.Combine(rel, "KMotionDLL.dll");
            string interopPath = Path.Combine(rel, "KMotion_dotNet_Interop.dll");
            // Both files must be present in ReleaseDir before anything tries to load them, so a
            // wrong install folder produces this readable message instead of a load exception.
            if (!File.Exists(dllPath) || !File.Exists(interopPath))
            {
                error = "KMotion libraries were not found in:\r\n" + rel +
                        "\r\n\r\nEdit TorveFen.ini next to TorveFen.exe and set\r\n" +
                        "KMotionInstallDir= to your KMotion installation folder.";
                return null;
            }
            // Adds the release folder to the process DLL search path so the native KMotion library
            // can be found when the managed wrapper loads it; it has to happen before the
            // constructor creates any KM_Controller. Its return value is ignored.
            SetDllDirectory(rel);
            try
            {
                // The constructor returns before the board is open, because TryInit runs on its
                // own thread and records its own failures in LastError; only exceptions raised on
                // this thread reach the catch below.
                return new KflopController(cfg);
            }
            catch (Exception ex)
            {
                error = "Failed to initialize the KMotion libraries:\r\n\r\n" + Describe(ex);
                return null;
            }
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetDllDirectory(string lpPathName);

        public KflopController(HelmSettings cfg)
        {
            // LastError starts as an empty string rather than null.
            Cfg = cfg;
            LastError = "";
            // Default commanded spindle speed until the app sets another.
            SpindleCmdRpm = 12000.0;
            // Before any KM_Controller exists or any board I/O: create the data files.
            cfg.EnsureDataFiles();
            // The data files must exist before this, since TryInit points the interpreter at the
            // vars, tool and setup files in DataDir.
            BeginInit();
        }

        /// <summary>
        /// Returns Ready as it stands at that moment, which stays false until the background init
        /// completes, so callers need to poll Ready. While an init is running, or once already
        /// Ready, BeginInit does nothing.
        /// </summary>
        public bool Connect() { _threadPlanDone = false; BeginInit(); return Ready; }

        public event Action<string> BoardError;

        /// <summary>
        /// Two distinct firmware faults have been observed and they must NOT be reported as the same
        /// thing. Exposed as a static classifier so it can be tested without a board: this is the
        /// messaging that decides what a user is told.
        /// </summary>
        public static void ClassifyBoardError(string message, string kmotionInstallDir, double[] countsPerMm,
            out string heading, out string banner, out string detail)
        {
            // Null becomes empty, and all line endings become '\n', so the checks below see one
            // format.
            string raw = (message ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();
            // oneLine is the banner form and also the input to the soft-limit parser; runs of
            // spaces are collapsed so that splitting on single spaces gives aligned tokens.
            string oneLine = raw.Replace('\n', ' ');
            while (oneLine.IndexOf("  ", StringComparison.Ordinal) >= 0) oneLine = oneLine.Replace("  ", " ");

            // The checks run in a fixed order and the first match returns: firmware mismatch (both
            // phrases required, case-insensitive), compile error, load error, soft limit, then the
            // generic fallback.
            if (raw.IndexOf("Doesn't match", StringComparison.OrdinalIgnoreCase) >= 0
                && raw.IndexOf("Firmware", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // With no install dir known the text falls back to a generic phrase instead of
                // building a path from an empty string.
                string releaseDir = string.IsNullOrEmpty(kmotionInstallDir)
                    ? "your KMotion install" : Path.Combine(kmotionInstallDir, "KMotion\\Release");
                heading = "ALARM — CONTROLLER FIRMWARE DOES NOT MATCH KMOTION";
                banner = "The board refuses to load C programs until it is re-flashed — "
                       + "INIT, spindle M-codes and homing will do nothing.";
                detail =
                    "The controller is running a different firmware build from the DSP image in "
                    + (string.IsNullOrEmpty(kmotionInstallDir) ? "this KMotion install"
                                                               : kmotionInstallDir) + ". It therefore "
                    + "refuses to compile or download ANY C program, which is why INIT, the spindle "
                    + "M-codes and homing appear to do nothing at all.\n\n"
                    + "Fix it once:\n"
                    + "  1. Run KMotion.exe from " + releaseDir + "\n"
                    + "  2. Open the Config/Flash screen\n"
                    + "  3. Press \"Download New Version\"\n"
                    + "  4. Power-cycle the controller\n\n"
                    + "The controller reported:\n" + raw;
                return;
            }

            if (raw.IndexOf("Error Compiling", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                heading = "ALARM — MACHINE C PROGRAM DID NOT COMPILE";
                banner = "Nothing was sent to the machine. " + oneLine;
                detail =
                    "The controller could not build the C program this action runs, so nothing "
                    + "reached the machine.\n\n"
                    + "The controller reported:\n" + raw;
                return;
            }

            if (raw.IndexOf("Error Loading", StringComparison.OrdinalIgnoreCase) >= 0
                || raw.IndexOf("error loading file", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                heading = "ALARM — MACHINE PROGRAM COULD NOT BE LOADED";
                banner = "The action did nothing. " + oneLine;
                detail =
                    "The controller refused the compiled program, so the action did nothing.\n\n"
                    + "The controller reported:\n" + raw;
                return;
            }

            // Soft-limit error — the board stops and says which axis ran into which limit. At the
            // current work zero the program does not fit inside the travel, so the work zero has
            // to move. Anything not recognised still gets the exact controller text.
            double actCounts = 0, limCounts = 0;
            char exAxis = '\0', exDir = '\0';
            string where = "";
            // Only messages that begin exactly with this prefix, case-sensitive, go to the parser;
            // everything else takes the generic alarm at the end.
            bool mParsed = oneLine.StartsWith("Soft Limit Actuator ", StringComparison.Ordinal)
                && TryParseSoftLimit(oneLine,
                out actCounts, out limCounts, out exAxis, out exDir, out where);
            // Only X, Y and Z map to a countsPerMm index; axes A to V still parse but get -1 here
            // and fall through to the generic alarm.
            int axIdx = mParsed ? "XYZ".IndexOf(exAxis) : -1;
            double cpmX = (countsPerMm != null && axIdx >= 0 && axIdx < countsPerMm.Length)
                ? countsPerMm[axIdx] : 0.0;
            // Needs a positive counts-per-mm value for the axis, which also keeps a null, short or
            // zero array from reaching the division.
            if (mParsed && cpmX > 1e-9)
            {
                // Machine mm, and how far past the limit the offending move takes the axis.
                var ci = System.Globalization.CultureInfo.InvariantCulture;
                // Example: act 1182609 and limit -1177 with 1000 counts/mm give 1182.609 mm and
                // -1.177 mm, so beyond is |1182.609 + 1.177| = 1183.786, shown as "1183.8".
                double mAct = actCounts / cpmX;
                double mLim = limCounts / cpmX;
                string axStr = exAxis + "" + exDir;
                // Beyond is an absolute distance and is printed without a sign; the axis positions
                // below use "+0.0;-0.0;0.0", which adds '+' for positive values and prints zero
                // unsigned.
                string beyond = Math.Abs(mAct - mLim).ToString("0.0", ci);
                // The tail picks the wording: "Arc" gives an arc, "Straight Feed" a feed move, and
                // anything else, including "Rapid", is reported as a rapid.
                string oneMove = where.IndexOf("Arc", StringComparison.Ordinal) >= 0
                    ? "an arc reaching"
                    : where.IndexOf("Straight Feed", StringComparison.Ordinal) >= 0
                        ? "a feed move to" : "a rapid to";
                string detailMove = oneMove + " machine " + exAxis + " "
                    + mAct.ToString("+0.0;-0.0;0.0", ci) + " mm — " + beyond + " mm past the "
                    + axStr + " soft limit of " + mLim.ToString("+0.0;-0.0;0.0", ci) + " mm";
                // This phrase in the tail marks a simulation pass rather than real motion, so the
                // message says nothing moved.
                if (where.IndexOf("remainder of Simulation", StringComparison.Ordinal) >= 0)
                {
                    // Preview only. Nothing was commanded and nothing moved.
                    heading = "ALARM — PROGRAM EXCEEDS " + axStr + " TRAVEL (PREVIEW)";
                    banner = "The program leaves " + axStr + " travel by at least " + beyond
                           + " mm at this work zero — preview only, nothing moved. Move the work "
                           + "zero or re-place the job, then reload.";
                    detail =
                        "Simulating the program for the preview found " + detailMove + ".\n\n"
                        + "Nothing moved — this was caught before any motion. Only the FIRST "
                        + "offending move is reported, so the overrun may extend further than "
                        + beyond + " mm.\n\n"
                        + "At the current work zero the program does not fit inside " + exAxis
                        + " travel. Move the work zero (or re-place the job) and reload the file. "
                        + "A real run would halt at this move.\n\n"
                        + "The controller reported:\n" + raw;
                }
                else
                {
                    heading = "ALARM — PROGRAM LEFT " + axStr + " TRAVEL — JOB HALTED";
                    banner = "Job halted: " + detailMove + ". The move was not executed.";
                    detail =
                        "The running program commanded " + detailMove + ". The job was halted and "
                        + "the move was not executed.\n\n"
                        + "At the current work zero the program does not fit inside " + exAxis
                        + " travel. Move the work zero (or re-place the job), reload, and start "
                        + "again.\n\n"
                        + "The controller reported:\n" + raw;
                }
                return;
            }

            // Fallback: the controller text is shown unchanged, with the banner on one line.
            heading = "ALARM — CONTROLLER REPORTED AN ERROR";
            banner = oneLine;
            detail = raw;
        }

        /// <summary>Parses the controller's soft-limit strings — e.g.
        /// "Soft Limit Actuator 1182609 Limit -1177 X- Rapid" → act=1182609, limit=-1177,
        /// axis X, '-', tail="Rapid". Returns false if it isn't one of those.</summary>
        private static bool TryParseSoftLimit(string oneLine,
            out double actCounts, out double limCounts,
            out char axis, out char dir, out string tail)
        {
            // All outputs are set first, so a false return leaves zeros, '\0' and an empty tail.
            actCounts = limCounts = 0; axis = dir = '\0'; tail = "";
            string[] p = oneLine.Split(new[] { ' ' });
            // Eight tokens are the minimum: the three fixed words, actual counts, "Limit", limit
            // counts, axis plus sign, and at least one tail token.
            if (p.Length < 8) return false;
            if (p[0] != "Soft" || p[1] != "Limit" || p[2] != "Actuator") return false;
            if (p[4] != "Limit") return false;
            if (!double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out actCounts)) return false;
            if (!double.TryParse(p[5], NumberStyles.Float, CultureInfo.InvariantCulture, out limCounts)) return false;
            // The axis token must be exactly two characters, for example "X-": a letter and then
            // the direction.
            if (p[6].Length != 2) return false;
            axis = p[6][0]; dir = p[6][1];
            // Eight axis letters are accepted here, although ClassifyBoardError converts only X, Y
            // and Z to millimetres.
            if ("XYZABCUV".IndexOf(axis) < 0 || (dir != '+' && dir != '-')) return false;
            // Everything after the axis token is joined back with single spaces to form the tail.
            tail = string.Join(" ", p, 7, p.Length - 7);
            return true;
        }

        /// <summary>
        /// Holds the most recent console messages, at most six, oldest first; guarded by
        /// _errRingLock.
        /// </summary>
        readonly List<string> _errRing = new List<string>();
        readonly object _errRingLock = new object();
        /// <summary>
        /// Returns an empty string when the ring is empty, otherwise the entries oldest first,
        /// joined with " | ".
        /// </summary>
        private string ErrRingText() { lock (_errRingLock) { return _errRing.Count == 0 ? "" : string.Join(" | ", _errRing.ToArray()); } }
        private void ClearErrRing() { lock (_errRingLock) { _errRing.Clear(); } }

        /// <summary>Every board found on the bus.</summary>
        public List<int> DetectedBoards = new List<int>();

        /// <summary>Console/board errors. KMotion reports GetController failure as an error event.</summary>
        void OnConsoleError(string message)
        {
            // Empty and null messages are dropped before they can touch LastError, the log or the
            // ring.
            if (string.IsNullOrEmpty(message)) return;
            string t = message.Trim();
            LastError = t;

            // KMotion can report the same error on every poll while a board is absent. A changed
            // message is written immediately; an identical repeat within the dedupe window is
            // collapsed and counted, and the count is flushed on the next line we DO write.
            int nowMs = Environment.TickCount;
            // The subtraction is unchecked so it stays correct when Environment.TickCount wraps.
            // The tick is refreshed on every call, repeats included, so identical messages
            // arriving less than 3 s apart stay collapsed for as long as the stream continues.
            bool repeat = (t == _lastConsoleErr) && unchecked(nowMs - _lastConsoleErrTick) < 3000;
            _lastConsoleErrTick = nowMs;
            if (repeat)
            {
                _consoleErrRepeat++;
            }
            else
            {
                // The repeat count is written only when a line is next logged, either a different
                // message or the same one after a gap of 3 s or more.
                if (_consoleErrRepeat > 0)
                    StartupLog.Write("BOARD ERROR: (previous error repeated ×" + _consoleErrRepeat + ")");
                _consoleErrRepeat = 0;
                _lastConsoleErr = t;
                StartupLog.Write("BOARD ERROR: " + t);
            }
            // Every console message still joins the alarm diagnostics ring.
            lock (_errRingLock) { _errRing.Add(t); if (_errRing.Count > 6) _errRing.RemoveAt(0); }
            // The handler is copied to a local before the null check, and subscriber exceptions
            // are swallowed so they never propagate back into the caller.
            var h = BoardError; if (h != null) { try { h(t); } catch { } }
        }
        string _lastConsoleErr;
        int _consoleErrRepeat;
        int _lastConsoleErrTick;

        /// <summary>Re-apply every M-code action mapping and axis definition.</summary>
        public void ReapplyWiring()
        {
            // Does nothing before init completes. M-code actions are applied synchronously on the
            // calling thread, while axis definitions go through the background applier.
            if (_gi == null || _cm == null) return;
            try { ApplyMcodeActions(_gi); _axisDefsPending = true; ApplyAxisDefsAsync(); _wdLoaded = false; _wdFailCount = 0; }
            catch (Exception e) { LastError = Describe(e); }
        }

        /// <summary>Applies the axis definitions on a background thread.</summary>
        void ApplyAxisDefsAsync()
        {
            // Returns when nothing is pending, when an applier thread is already running, or when
            // there is no coordinated-motion object, so at most one applier runs at a time.
            if (!_axisDefsPending || _axisDefsApplying || _cm == null) return;
            _axisDefsApplying = true;
            new Thread(() => {
                // Pending is cleared before SetAxisDefinitions runs, so a request arriving meanwhile
                // sets it again and is applied afterwards. A failure sets it back so a later call
                // can retry, and _kmLock serialises the call with other board access.
                bool ok = false;
                try { _axisDefsPending = false; lock (_kmLock) { _cm.SetAxisDefinitions(Cfg.AxisChannel[0], Cfg.AxisChannel[1], Cfg.AxisChannel[2], Cfg.AxisChannel[3], Cfg.AxisChannel[4], Cfg.AxisChannel[5]); } ok = true; }
                catch (Exception ex) { _axisDefsPending = true; LastError = Describe(ex); }
                finally { _axisDefsApplying = false; }
                // After a success it calls itself again; if no new request arrived the pending
                // check returns at once and the chain ends. After a failure it does not retry by
                // itself.
                if (ok) ApplyAxisDefsAsync();
            }) { IsBackground = true, Name = "KflopAxisDefs" }.Start();
        }
        /// <summary>
        /// Pending marks a set of axis definitions not yet on the board; Applying is true while the
        /// applier thread runs.
        /// </summary>
        volatile bool _axisDefsPending, _axisDefsApplying;
        public volatile bool BoardChoiceNeeded;

    private int _reinitTick;
    private int _disconnectTicks;

    /// <summary>The board actually opened.</summary>
    public int ActiveBoardId;

    void BeginInit()
    {
        // A second call during an init, or after a successful one, is ignored.
        if (Ready || _initInFlight) return;
        _initInFlight = true;
        // Exceptions are swallowed and the in-flight flag is cleared in finally, so a later
        // Connect can start another attempt.
        new Thread(() => { try { TryInit(); } catch { } finally { _initInFlight = false; } }) { IsBackground = true, Name = "KflopInit" }.Start();
    }
    volatile bool _initInFlight;

    bool TryInit()
    {
        if (Ready) return true;
        KM_Controller km = null;
        try
        {
            StartupLog.Write("kflop: new KM_Controller (want " + BoardSelection.Describe(Cfg.BoardId) + ")");
            km = new KM_Controller(Cfg.BoardId, true);
            km.ErrorReceived += new KMErrorHandler(OnConsoleError);

            // Enumerate what the bus actually carries and choose deterministically.
            int nboards = 0;
            int[] ids = null;
            // If enumeration throws, the bus is treated as having zero boards.
            try { ids = km.GetBoards(out nboards); } catch { nboards = 0; }
            StartupLog.Write("kflop: boards=" + nboards);
            BoardSelection.Outcome outcome;
            int bid = BoardSelection.Resolve(Cfg.BoardId, ids, nboards, out outcome);
            DetectedBoards = BoardSelection.Trim(ids, nboards);
            // Set from the selection outcome so the UI can ask the user to choose a board.
            BoardChoiceNeeded = (outcome == BoardSelection.Outcome.NeedsChoice);
            if (nboards > 0)
            {
                var present = new List<string>();
                foreach (int d in DetectedBoards) present.Add(BoardSelection.Describe(d));
                StartupLog.Write("kflop: board select " + outcome + " -> "
                    + BoardSelection.Describe(bid) + "  [present: " + string.Join(", ", present.ToArray()) + "]");
            }
            // Configured board absent: drop the first controller and rebind to the resolved
            // board, so there is one controller on exactly one machine.
            if (outcome == BoardSelection.Outcome.ConfiguredMissing)
            {
                StartupLog.Write("kflop: configured board " + BoardSelection.Describe(Cfg.BoardId)
                    + " is NOT present — rebinding to " + BoardSelection.Describe(bid));
                // The handler is detached before Dispose so the discarded controller can no longer
                // raise errors into this object.
                try { km.ErrorReceived -= new KMErrorHandler(OnConsoleError); } catch { }
                try { km.Dispose(); } catch { }
                km = new KM_Controller(bid, true);
                km.ErrorReceived += new KMErrorHandler(OnConsoleError);
            }
            // Records the board that was actually opened, which can differ from Cfg.BoardId after
            // a rebind.
            ActiveBoardId = bid;

            StartupLog.Write("kflop: CoordMotion");
            KM_CoordMotion cm = km.CoordMotion;
            StartupLog.Write("kflop: Interpreter");
            KM_Interpreter gi = cm.Interpreter;
            // These files sit in DataDir, which the constructor populated through EnsureDataFiles.
            gi.VarsFile = Path.Combine(Cfg.DataDir, "emc.var");
            gi.ToolFile = Path.Combine(Cfg.DataDir, "Tool.tbl");
            string setupFile = Path.Combine(Cfg.DataDir, "DefaultKeepOffsetsMM.set");
            // The setup file is optional; when it is missing the interpreter keeps whatever setup
            // it already had.
            if (File.Exists(setupFile)) gi.SetupFile = setupFile;
            gi.ReadToolFile = true;

            // Stored before ApplyMotionParams, which reads _cm.
            _km = km; _cm = cm;

            StartupLog.Write("kflop: motion params");
            ApplyMotionParams();
            // With no boards found, axis definitions are deferred by leaving them pending, and
            // init still completes, so Ready can be true with no board; ReapplyWiring later hands
            // the pending definitions to the async applier.
            if (nboards > 0) {
                StartupLog.Write("kflop: axis defs");
                lock (_kmLock) { cm.SetAxisDefinitions(Cfg.AxisChannel[0], Cfg.AxisChannel[1], Cfg.AxisChannel[2], Cfg.AxisChannel[3], Cfg.AxisChannel[4], Cfg.AxisChannel[5]); }
                _axisDefsPending = false;
            } else {
                _axisDefsPending = true;
                LastError = "No KMotion devices available.";
            }
            StartupLog.Write("kflop: mcode actions");
            ApplyMcodeActions(gi);
            // Events are attached before _gi is published, so callbacks are already wired by the
            // time Ready turns true.
            gi.InterpreterStatusUpdated += new KM_Interpreter.KM_GCodeInterpreterStatusHandler(OnStatusUpdated);
            gi.InterpreterCompleted += new KM_Interpreter.KM_GCodeInterpreterCompleteHandler(OnCompleted);
            cm.CoordMotionStraightTraverse += new KM_CoordMotionStraightTraverseHandler(OnTraverse);
            cm.CoordMotionStraightFeed += new KM_CoordMotionStraightFeedHandler(OnFeed);
            cm.CoordMotionArcFeed += new KM_CoordMotionArcFeedHandler(OnArc);
            _gi = gi;
            StartupLog.Write("kflop: init done");
            return true;
        }
        catch (Exception ex)
        {
            LastError = Describe(ex);
            // All three fields are cleared and the new controller is disposed, so Ready stays
            // false and a later Connect can try again from scratch.
            _km = null; _cm = null; _gi = null;
            try { if (km != null) km.Dispose(); } catch { }
            return false;
        }
    }

        void ApplyMotionParams()
        {
            lock (_kmLock)
            {
                // Indices 0–5 of CountsPerInch, MaxVel and MaxAccel map to X, Y, Z, A, B and C;
                // DegreesAxis and RadiusABC use indices 0–2 for A, B and C.
                KM_MotionParams mp = _cm.MotionParams;
                mp.BreakAngle = Cfg.BreakAngle;
                mp.CollinearTolerance = Cfg.CollinearTol;
                mp.CornerTolerance = Cfg.CornerTol;
                mp.FacetAngle = Cfg.FacetAngle;
                mp.TPLookahead = Cfg.TPLookahead;
                mp.CountsPerInchX = Cfg.CountsPerInch[0];
                mp.CountsPerInchY = Cfg.CountsPerInch[1];
                mp.CountsPerInchZ = Cfg.CountsPerInch[2];
                mp.CountsPerInchA = Cfg.CountsPerInch[3];
                mp.CountsPerInchB = Cfg.CountsPerInch[4];
                mp.CountsPerInchC = Cfg.CountsPerInch[5];
                mp.MaxVelX = Cfg.MaxVel[0];
                mp.MaxVelY = Cfg.MaxVel[1];
                mp.MaxVelZ = Cfg.MaxVel[2];
                mp.MaxVelA = Cfg.MaxVel[3];
                mp.MaxVelB = Cfg.MaxVel[4];
                mp.MaxVelC = Cfg.MaxVel[5];
                mp.MaxAccelX = Cfg.MaxAccel[0];
                mp.MaxAccelY = Cfg.MaxAccel[1];
                mp.MaxAccelZ = Cfg.MaxAccel[2];
                mp.MaxAccelA = Cfg.MaxAccel[3];
                mp.MaxAccelB = Cfg.MaxAccel[4];
                mp.MaxAccelC = Cfg.MaxAccel[5];
                mp.ArcsToSegs = Cfg.ArcsToSegs;
                mp.DoRapidsAsFeeds = Cfg.RapidsAsFeeds;
                mp.DegreesA = Cfg.DegreesAxis[0];
                mp.DegreesB = Cfg.DegreesAxis[1];
                mp.DegreesC = Cfg.DegreesAxis[2];
                mp.RadiusA = Cfg.RadiusABC[0];
                mp.RadiusB = Cfg.RadiusABC[1];
                mp.RadiusC = Cfg.RadiusABC[2];
                // If setting the hardware feed-rate-override range throws, the failure is ignored
                // and the other parameters still stand.
                try { _cm.HardwareFRORange = Cfg.HardwareFRORange; }
                catch { }
            }
        }

        void ApplyMcodeActions(KM_Interpreter gi)
        {
            lock (_kmLock)
            {
                // Each configured M-code is pushed with its action type cast to MCODE_TYPE; a null
                // file name goes through as an empty string.
                foreach (McodeAction a in Cfg.Mcodes)
                    gi.SetMcodeAction(a.Index, (MCODE_TYPE)a.ActionType, a.P0, a.P1, a.P2, a.P3, a.P4, a.File ?? "");
            }
        }
    }
}
