/*
 * Runs a measured jog test of X, Y and Z from a borderless window, driven by a 100 ms timer and a
 * state machine. Step1 polls readiness and standstill jitter. ConfirmZ then switches the spindle
 * off, arms the test envelope and records the Z floor, after which BeginStroke plans each axis and
 * Tick jogs it through Out, HoldA and, for Z only, Back and HoldB. EndStroke stores the board's
 * peaks, NextStep climbs the three swing speeds and then the axes, and FinishReport concludes
 * every axis into the report and its suggestions. In hands-off mode, AutoAxisDone, ApplyAxisAuto
 * and RunInitAndWait loop one axis through apply, INIT and re-measure, with WaitInit resuming at
 * BeginStroke. Per-axis arrays indexed by _axis and _speedIx carry the results, and Abort and
 * CloseSafely stop all jogs and restore the envelope on every exit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    // ========================================================================
    //  AXIS TUNE — a measurement of the machine's own jog path.
    //
    //  Each axis moves to a clear stretch and then swings around it — every swing faster
    //  than the last, always inside the soft limits — while the board's following error is
    //  sampled at 10 Hz. Z strokes up from the operator-confirmed safe height.
    //
    //  Reported per axis: peak following error at each swing speed, standstill jitter,
    //  gantry-slave peaks, command-profile stutter, and suggested jog speed / FFVel / Vel.
    //  Hands-off mode applies those suggestions, re-runs INIT and re-measures, up to
    //  MaxPass passes per axis.
    // ========================================================================
    public sealed class AxisTuneForm : Form
    {
        /// <summary>
        /// Controller used for jogging, polling, peak reads, servo-parameter access and INIT; when
        /// it is null, the tune-floor button is hidden and its handler refuses to run.
        /// </summary>
        private readonly KflopController _k;
        private readonly HelmSettings _cfg;
        /// <summary>
        /// Snapshot source read on every tick; a null or disconnected snapshot aborts a running
        /// test and shows as "no board connected" while idle at Step1.
        /// </summary>
        private readonly Func<MachineSnapshot> _snap;
        /// <summary>
        /// Servo limits keyed by board channel; when the caller passes a dictionary, this is that
        /// same instance, and RefreshLims clears and refills it after every apply.
        /// </summary>
        private readonly Dictionary<int, KMotionImport.ServoLimits> _lims;
        /// <summary>
        /// UI scale, raised to at least 0.5, multiplied into every position, size and font through
        /// S.
        /// </summary>
        private readonly double _s;

        // Swing speeds, as a fraction of the planned swing speed.
        private static readonly double[] _fracs = { 0.50, 0.75, 1.00 };

        /// <summary>
        /// Step1 is the idle confirm screen and SpinDown the pre-move wait; Out, HoldA, Back and
        /// HoldB are the phases of one stroke or repositioning leg, and WaitInit is the post-apply
        /// INIT wait. In Done and Aborted, Tick does nothing.
        /// </summary>
        private enum St { Step1, SpinDown, Out, HoldA, Back, HoldB, WaitInit, Done, Aborted }

        private St _st = St.Step1;
        /// <summary>
        /// One tick is 0.1 s, so every tick count in this class divides by ten into seconds: 15
        /// settled ticks are 1.5 s, and the 600-tick INIT limit is 60 s.
        /// </summary>
        private readonly Timer _timer = new Timer { Interval = 100 };
        /// <summary>
        /// Counted in ticks as seconds × 10; zero means the first stroke starts without waiting.
        /// </summary>
        private int _spinDownTicks;                 // first-move wait for the spindle to wind down

        /// <summary>
        /// Reaching 3 in AdvanceAxis ends the run and builds the report.
        /// </summary>
        private int _axis;          // 0=X 1=Y 2=Z
        /// <summary>
        /// Index into _fracs and into the plan's target and speed arrays, and the column of _peak
        /// and _speedRun for the stroke under way.
        /// </summary>
        private int _speedIx;
        /// <summary>
        /// Either +1 or -1; it multiplies every jog command and each sampled following error, so
        /// both travel directions share one sign convention.
        /// </summary>
        private double _dir = 1.0;
        /// <summary>
        /// Acceleration captured at BeginStroke; it is NaN when neither the board limits nor the
        /// configuration give one, and is then passed as NaN into the coast and timeout helpers.
        /// </summary>
        private double _axisAccelNow = double.NaN;
        /// <summary>
        /// Start and target of the measured stroke in machine mm; the Z Back phase returns toward
        /// _startMm.
        /// </summary>
        private double _startMm, _targetMm;
        /// <summary>
        /// The Back phase stops this far short of the start: 0.3 mm for X/Y, and the coast distance
        /// plus 1 mm for Z, set per stroke in BeginMeasuredStroke.
        /// </summary>
        private double _backStopMm = 0.3;
        /// <summary>
        /// Ticks since the current leg began, compared with _legTimeout; SpinDown and WaitInit
        /// reuse it as their elapsed counter.
        /// </summary>
        private int _phaseTick;
        /// <summary>
        /// Ticks spent holding a zero jog; three ticks end a hold.
        /// </summary>
        private int _holdTicks;

        /// <summary>
        /// Cruise speed in mm/s of the current measured stroke; Tick converts it to inches per
        /// second for every jog command.
        /// </summary>
        private double _vMmS;
        /// <summary>
        /// Following-error samples from the Out phase only, signed by direction; the middle half of
        /// the last swing's samples gives the cruise median.
        /// </summary>
        private readonly List<double> _samples = new List<double>();
        /// <summary>
        /// Tick-to-tick changes of the commanded destination, in counts, during Out; after the last
        /// swing they feed StutterRatio and GenuineCruiseTicks.
        /// </summary>
        private readonly List<double> _destDeltas = new List<double>();
        /// <summary>
        /// Previous destination; NaN means the next sample only primes it, so the first tick of a
        /// stroke adds no delta.
        /// </summary>
        private double _lastDest = double.NaN;
        // Per axis: the commanded profile's stutter ratio and its genuine cruise ticks.
        private readonly bool[] _motorCapped = new bool[3];
        /// <summary>
        /// NaN and -1 mean no last swing has been measured yet; the FFVel checks treat a -1 cruise
        /// count as not thin, unlike counts of 0 to 4.
        /// </summary>
        private readonly double[] _stutter = { double.NaN, double.NaN, double.NaN };
        private readonly int[] _cruiseTicks = { -1, -1, -1 };

        // peaks[axis][speedIx] — 10 Hz samples.
        private readonly double[][] _peak = { new double[3], new double[3], new double[3] };
        // The speed each stroke actually ran at.
        private readonly double[][] _speedRun = { new double[3], new double[3], new double[3] };
        /// <summary>
        /// Set only after the last swing, and only when it has at least eight samples; otherwise it
        /// keeps its reset or earlier value.
        /// </summary>
        private readonly double[] _cruise = new double[3];     // median following error mid-swing
        private readonly double[] _cruiseV = new double[3];    // cruise speed of that swing, mm/s
        /// <summary>
        /// True when the planned cruise could not reach the jog speed within the travel; for Z,
        /// when the planned speed falls under 98 % of the ceiling.
        /// </summary>
        private readonly bool[] _travelLimited = new bool[3];
        // Z strokes up from the confirmed safe height.
        private double _zFloorMm = double.NaN;
        /// <summary>
        /// Anchor of the current X/Y pendulum; after the last swing the axis settles back here if
        /// it ended more than 1 mm away.
        /// </summary>
        private double _axisHomeMm;
        /// <summary>
        /// Coast distance at the stroke's speed: the jog is released this far before the target, so
        /// deceleration ends near it.
        /// </summary>
        private double _outStopMm;
        // Gantry slave: the peak of its own following-error channel across each pass.
        private readonly double[] _slavePeak = new double[3];
        // Standstill jitter, sampled at idle before the run.
        private readonly double[] _jitMin = new double[3];
        /// <summary>
        /// Together with _jitMin, this gives the idle range that Jit halves; both are rewritten
        /// from the first sample after _jitSeeded is cleared.
        /// </summary>
        private readonly double[] _jitMax = new double[3];
        private readonly double[] _jitSum = new double[3];
        /// <summary>
        /// Sum and count give the mean idle error passed to RestAdvice in the report.
        /// </summary>
        private readonly int[] _jitN = new int[3];
        /// <summary>
        /// False until the first connected idle sample; while false, the next sample overwrites min
        /// and max instead of widening them, and Jit shows a dash.
        /// </summary>
        private bool _jitSeeded;
        /// <summary>
        /// Empty until FinishReport; COPY does nothing while it is empty.
        /// </summary>
        private string _report = "";
        /// <summary>
        /// Set by a successful APPLY so the same suggestions cannot be written twice; RUN AGAIN
        /// clears it.
        /// </summary>
        private bool _applied;

        // The test envelope, armed at confirm time and restored on every end path.
        private TuningEnvelope _env;

        // ---- hands-off automatic tune ----------------------------------------------------------
        private bool _auto;
        /// <summary>
        /// _pass starts at 1 and AutoAxisDone applies only while _pass is below MaxPass, so with 3
        /// the third measured pass of an axis only concludes.
        /// </summary>
        private const int MaxPass = 3;          // total measured passes per axis in hands-off mode
        /// <summary>
        /// Incremented by each hands-off apply and by the drop retry; reset to 1 when the next axis
        /// starts or the results are cleared.
        /// </summary>
        private int _pass = 1;
        /// <summary>
        /// Hands-off journal; its lines appear in the final report and in the abort text.
        /// </summary>
        private readonly StringBuilder _autoLog = new StringBuilder();
        // One drop retry per axis: if the board disables the axis mid-ladder, its speed steps down
        // and the axis re-measures.
        private bool _dropRetried;
        /// <summary>
        /// Consecutive WaitInit ticks with the board idle and all axes enabled; any unsettled tick
        /// resets it to zero.
        /// </summary>
        private int _initOkTicks;

        // Suggestions per axis, carried into the hands-off apply and APPLY.
        private readonly double[] _sugVel = { double.NaN, double.NaN, double.NaN };
        private readonly double[] _sugFF = { double.NaN, double.NaN, double.NaN };
        private readonly double[] _sugVelCounts = { double.NaN, double.NaN, double.NaN };

        // The chained-FFVel ledger state.
        private double[] _ffMisAtSuggest = { double.NaN, double.NaN, double.NaN };
        /// <summary>
        /// True when the current FFVel suggestion restores an earlier value; such a suggestion
        /// bypasses the lock and the walk alarm, and is written to the ledger as a revert.
        /// </summary>
        private bool[] _ffIsRevert = new bool[3];
        // Once a walk has been observed or an apply was not confirmed, FFVel is held for this run.
        private readonly bool[] _ffLocked = new bool[3];
        // The FFVel in place before the last hands-off apply, restored if that apply cannot be confirmed.
        private readonly double[] _ffAutoOld = { double.NaN, double.NaN, double.NaN };

        // Repositioning leg.
        private bool _repoLeg;
        /// <summary>
        /// Target of the repositioning leg, its speed, and whether reaching it advances to the next
        /// step (the settle-back) or starts the current swing (the anchor move).
        /// </summary>
        private double _repoTargetMm;
        private double _repoVMmS;
        private bool _repoThenNext;
        /// <summary>
        /// Tick limit for the current leg; repositioning legs get at least 300 ticks (30 s).
        /// </summary>
        private int _legTimeout = 80;
        /// <summary>
        /// Built at the first swing of X or Y, and cleared whenever an axis starts over, so each
        /// axis and each pass plans its own pendulum.
        /// </summary>
        private AxisTuneMath.PendulumPlan _plan;

        private Label _lStep;
        private Label _lBody;
        private Label _lGate;
        private Label _lLive;
        private Label _lReport;
        private FlatButton _bConfirm;
        private FlatButton _bStop;
        private FlatButton _bCopy;
        private FlatButton _bAgain;
        private FlatButton _bApply;
        private FlatButton _bGuide;
        private FlatButton _bSwitches;
        private FlatButton _bClose;
        private FlatButton _bAuto;
        private FlatButton _bZeroZ;
        private FlatButton _bFloor;
        /// <summary>
        /// Pins Z's soft-limit minimum while armed; it is created on first use and restored in
        /// OnFormClosing.
        /// </summary>
        private TuneFloorHold _floorHold;
        /// <summary>
        /// Set by Ready when Z sits below the bed floor; it swaps the guide buttons for the
        /// zero-here button and gates ZeroZHereAndStart.
        /// </summary>
        private bool _floorConflict;

        /// <summary>
        /// Invoked by the home-switch button when assigned; nothing happens while it is null.
        /// </summary>
        public Action OpenHomeSwitchGuide;

        public AxisTuneForm(KflopController k, HelmSettings cfg, Func<MachineSnapshot> snap,
                            Dictionary<int, KMotionImport.ServoLimits> servoLimits, double scale)
        {
            _k = k; _cfg = cfg; _snap = snap;
            // A null map becomes an empty one, so every TryGetValue lookup simply misses and
            // leaves the limits null.
            _lims = servoLimits ?? new Dictionary<int, KMotionImport.ServoLimits>();
            // Scales below 0.5 are raised to 0.5.
            _s = Math.Max(0.5, scale);

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.Page;
            ShowInTaskbar = false;
            KeyPreview = true;
            // Esc aborts any running test and then closes; Abort changes state only when a run is
            // active.
            KeyDown += (sd, e) => { if (e.KeyCode == Keys.Escape) { Abort("Esc"); Close(); } };

            // Layout uses unscaled design units that S scales, so at scale 1.25 the window is 950
            // × 700.
            ClientSize = new Size(S(760), S(560));
            Lab("AXIS TUNE (MEASURED)", 24, 14, 420, 30, 20f, Theme.Text);
            _lStep = Lab("", 24, 48, 710, 24, 13f, Theme.Amber);
            _lBody = Lab("", 24, 80, 710, 196, 12.5f, Theme.TextMuted);
            _lGate = Lab("", 24, 282, 710, 40, 12f, Theme.Amber);
            _lLive = Lab("", 24, 328, 710, 26, 14f, Theme.Text);
            // The report label covers the body area; ShowOnly decides which of the two is visible
            // in each step.
            _lReport = Lab("", 24, 80, 710, 384, 12f, Theme.TextMuted);

            // Confirm, STOP, COPY and SET TUNE FLOOR share the bottom row; ShowOnly picks which of
            // them appear in each step.
            _bConfirm = Btn("✓  CONFIRM Z HEIGHT — START THE TEST", 24, 480, 560, 52);
            _bConfirm.BgColor = Theme.FromHex("123B16");
            _bConfirm.TextColor = Theme.FromHex("8AFF6E");
            _bConfirm.PressedBg = Theme.FromHex("1B5A20");
            _bConfirm.PressedText = Theme.FromHex("C8FFB8");
            _bConfirm.BorderColor = Theme.FromHex("2E6B33");
            _bConfirm.Click += (a, b) => ConfirmZ();

            _bZeroZ = Btn("ZERO Z AT THIS HEIGHT — START", 24, 408, 560, 44);
            _bZeroZ.TextColor = Theme.FromHex("FFC24B");
            _bZeroZ.BorderColor = Theme.FromHex("6B5A2E");
            _bZeroZ.Visible = false;
            _bZeroZ.Click += (a, b) => ZeroZHereAndStart();

            _bAuto = Btn("", 24, 358, 712, 44);
            // Toggling only flips the flag and the button texts; the mode is read when the run
            // starts and again at the end of each axis.
            _bAuto.Click += (a, b) => { _auto = !_auto; UpdateModeUi(); };
            _bGuide = Btn("NEW MACHINE? — GUIDE", 24, 408, 280, 44);
            _bGuide.Click += (a, b) => { using (var g = new ShepherdGuideForm(_s)) { g.StartPosition = FormStartPosition.CenterParent; g.ShowDialog(this); } };
            _bSwitches = Btn("HOME SWITCHES — GUIDED", 316, 408, 300, 44);
            _bSwitches.Click += (a, b) => { var h = OpenHomeSwitchGuide; if (h != null) h(); };
            _bStop = Btn("■  STOP TEST", 24, 480, 200, 52);
            _bStop.TextColor = Theme.FromHex("FF8589");
            _bStop.BorderColor = Theme.FromHex("6B2E30");
            _bStop.Click += (a, b) => Abort("STOP pressed");

            _bCopy = Btn("COPY REPORT", 24, 480, 180, 52);
            // Clipboard failures are swallowed, so a busy clipboard cannot throw out of the click.
            _bCopy.Click += (a, b) => { try { if (_report.Length > 0) Clipboard.SetText(_report); } catch { } };
            _bApply = Btn("✓  APPLY SUGGESTIONS", 220, 480, 250, 52);
            _bApply.BgColor = Theme.FromHex("123B16");
            _bApply.TextColor = Theme.FromHex("8AFF6E");
            _bApply.PressedBg = Theme.FromHex("1B5A20");
            _bApply.PressedText = Theme.FromHex("C8FFB8");
            _bApply.BorderColor = Theme.FromHex("2E6B33");
            _bApply.Click += (a, b) => ApplySuggestions();
            _bAgain = Btn("RUN AGAIN", 486, 480, 120, 52);
            // Clears every measurement, suggestion and ledger flag; values already applied to the
            // machine stay as they are.
            _bAgain.Click += (a, b) => EnterStep1(keepResults: false);
            _bClose = Btn("CLOSE", 620, 480, 116, 52);
            _bClose.Click += (a, b) => CloseSafely();
            _bFloor = Btn("SET TUNE FLOOR HERE (Z)", 24, 480, 280, 52);
            _bFloor.Click += (a, b) => SetTuneFloorHere();

            // Close glyph at the top right; it takes the same path as CLOSE.
            var x = Btn("✕", 700, 12, 40, 34);
            x.TextPx = (float)(16 * _s);
            x.Click += (a, b) => CloseSafely();

            // The timer runs for the whole life of the window, so Tick also polls readiness and
            // jitter while idle at Step1.
            _timer.Tick += (a, b) => Tick();
            _timer.Start();
            EnterStep1();
        }

        /// <summary>
        /// Rounds a design value by the scale: at scale 1.5, S(24) is 36 and S(4) is 6.
        /// </summary>
        private int S(double v) { return (int)Math.Round(v * _s); }

        private Label Lab(string t, double x, double y, double w, double h, float px, Color c)
        {
            // Fixed-size label with a scaled font; each one is added to the form as it is made.
            var l = new Label { Text = t, ForeColor = c, BackColor = Theme.Page,
                Font = Theme.BarlowPx((float)(px * _s), 600),
                Bounds = new Rectangle(S(x), S(y), S(w), S(h)), AutoSize = false };
            // Right-clicking a label that has text offers a COPY TEXT menu, built on demand.
            l.MouseUp += (sd, e) =>
            {
                if (e.Button == MouseButtons.Right && !string.IsNullOrEmpty(l.Text))
                {
                    var f = Theme.BarlowPx(12f, 600);
                    var m = new ContextMenuStrip { BackColor = Theme.BgControl, ForeColor = Theme.TextPrimary, ShowImageMargin = false, Font = f };
                    var copy = new ToolStripMenuItem("COPY TEXT");
                    copy.Click += (a, b) => { try { Clipboard.SetText(l.Text); } catch { } };
                    m.Items.Add(copy);
                    // The menu and its font are disposed when the menu closes, so repeated
                    // right-clicks do not accumulate them.
                    m.Closed += (a, b) => { m.Dispose(); f.Dispose(); };
                    m.Show(l, e.Location);
                }
            };
            Controls.Add(l);
            return l;
        }
        private FlatButton Btn(string t, double x, double y, double w, double h)
        {
            // Shared button style; callers override the colours for the green and red actions.
            var b = new FlatButton
            {
                Text = t, TextColor = Theme.FromHex("C8CCD2"), BgColor = Theme.FromHex("1D2025"),
                PressedText = Theme.FromHex("E9EAEC"), PressedBg = Theme.FromHex("2C3138"),
                BorderColor = Theme.FromHex("2E3238"), BorderWidth = 1, TextPx = (float)(14 * _s),
                Bounds = new Rectangle(S(x), S(y), S(w), S(h))
            };
            Controls.Add(b);
            return b;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Draws a one-pixel border and the scaled accent bar beside the title.
            base.OnPaint(e);
            using (var p = new Pen(Theme.FromHex("2A2D33")))
                e.Graphics.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            using (var am = new SolidBrush(Theme.Amber))
                e.Graphics.FillRectangle(am, S(24), S(20), S(4), S(20));
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Abort always zeroes every jog and restores the envelope, even when no test is
            // running.
            Abort("window closed");
            _timer.Stop();
            // The field is cleared before Restore, so a second closing call finds nothing to
            // restore; restore errors are ignored so that closing goes ahead.
            var fh = _floorHold;
            _floorHold = null;
            if (fh != null)
                try { fh.Restore(); } catch { }
            base.OnFormClosing(e);
        }

        // The ✕ and CLOSE both come through here: stop any running test, restore the envelope.
        private void CloseSafely()
        {
            // Only running states need the abort; the envelope is restored either way.
            if (_st != St.Step1 && _st != St.Done && _st != St.Aborted) Abort("window closed");
            RestoreEnvelope();
            Close();
        }

        private void ShowOnly(params Control[] on)
        {
            // Every listed control is hidden unless it is passed in; the step heading is outside
            // the list and stays visible.
            foreach (var c in new Control[] { _lBody, _lGate, _lLive, _lReport, _bConfirm, _bStop,
                _bCopy, _bAgain, _bApply, _bGuide, _bSwitches, _bClose, _bAuto, _bZeroZ, _bFloor })
                c.Visible = Array.IndexOf(on, c) >= 0;
        }

        // The two action buttons change meaning with the mode.
        private void UpdateModeUi()
        {
            // The toggle also rewrites the confirm button, so its text names the mode that will
            // run.
            if (_auto)
            {
                _bAuto.Text = "MODE: HANDS-OFF — applies each axis's results and re-measures until stable. Press to switch.";
                _bAuto.TextColor = Theme.FromHex("8AFF6E");
                _bAuto.BorderColor = Theme.FromHex("2E6B33");
                _bConfirm.Text = "✓  CONFIRM Z HEIGHT — START HANDS-OFF TUNE";
            }
            else
            {
                _bAuto.Text = "MODE: MEASURE + REPORT — nothing changes until you press APPLY. Press to switch.";
                _bAuto.TextColor = Theme.FromHex("C8CCD2");
                _bAuto.BorderColor = Theme.FromHex("2E3238");
                _bConfirm.Text = "✓  CONFIRM Z HEIGHT — START THE TEST";
            }
        }

        // RUN AGAIN starts over and forgets the results; keepResults keeps the measurements
        // already taken (used when Z has no room and the X/Y results stand).
        private void EnterStep1(bool keepResults = false)
        {
            // With keepResults, the axis index, peaks and suggestions survive; the speed index,
            // plan, Z floor and jitter seed are always reset, so the next confirm re-reads the Z
            // height.
            _st = St.Step1;
            if (!keepResults)
            {
                for (int a = 0; a < 3; a++)
                    for (int i = 0; i < 3; i++) { _peak[a][i] = double.NaN; _speedRun[a][i] = 0; }
                _report = "";
                _axis = 0;
                for (int a = 0; a < 3; a++)
                {
                    _slavePeak[a] = 0;
                    _sugVel[a] = double.NaN; _sugFF[a] = double.NaN; _sugVelCounts[a] = double.NaN;
                    _stutter[a] = double.NaN; _travelLimited[a] = false; _cruiseTicks[a] = -1;
                    _ffMisAtSuggest[a] = double.NaN; _ffIsRevert[a] = false; _ffLocked[a] = false;
                    _ffAutoOld[a] = double.NaN;
                    _motorCapped[a] = false;
                }
                _autoLog.Length = 0;
                _pass = 1; _dropRetried = false;
                _applied = false;
            }
            _speedIx = 0;
            _repoLeg = false; _repoThenNext = false;
            _plan = null;
            _zFloorMm = double.NaN;
            _jitSeeded = false;
            _lStep.Text = "STEP 1 OF 3 — SET THE SAFE Z HEIGHT";
            _lBody.Text = "This test moves X, Y and Z for real: each axis moves to a clear stretch, then\n"
                + "swings back and forth around it — every swing longer and faster, always inside\n"
                + "the soft limits, on the normal jog path with the dead-man armed.\n"
                + "The spindle is switched off before the first move. Hands clear, E-STOP in reach.\n\n"
                + "Jog Z NOW, with the normal jog controls, to a height that is BOTH:\n"
                + "   · high enough that the tool clears everything across the whole table\n"
                + "     (X and Y swing at exactly this height), and\n"
                + "   · as low as is safe — Z is measured stroking UP from here, never below.\n\n"
                + "Then press the green button. The test runs on its own from there.";
            _lGate.Text = "";
            _lLive.Text = "";
            UpdateModeUi();
            ShowOnly(_lBody, _lGate, _lLive, _bConfirm, _bGuide, _bSwitches, _bClose, _bAuto, _bFloor);
            // The floor button needs a controller to poll, so it stays hidden without one even
            // though ShowOnly listed it.
            _bFloor.Visible = _bFloor.Visible && _k != null;
            Invalidate();
        }

        private void EnterStep2()
        {
            // Out is set first; when a spindle wait is pending, the state becomes SpinDown
            // instead, and Tick calls BeginStroke after the wait.
            _st = St.Out;
            _lStep.Text = _auto ? "STEP 2 OF 3 — HANDS-OFF TUNE (automatic)"
                                : "STEP 2 OF 3 — MEASURING (automatic)";
            _lBody.Text = _auto
                ? "The machine tunes itself: measure, apply, measure again — one axis at a time,\n"
                  + "until an axis stops improving (at most " + MaxPass + " passes each). Every change is\n"
                  + "written the moment it is decided, then proven by the next pass.\n\n"
                  + "STOP, Esc or the E-STOP end it at any time."
                : "The machine measures on its own. Positioning moves are not measurements;\n"
                  + "the growing swings are.\n\n"
                  + "STOP, Esc or the E-STOP end it at any time. Nothing is changed by measuring.";
            _lGate.Text = "";
            ShowOnly(_lBody, _lGate, _lLive, _bStop, _bClose);
            if (_spinDownTicks > 0)
            {
                _st = St.SpinDown;
                _phaseTick = 0;
                // (ticks + 9) / 10 rounds up to whole seconds: 25 ticks and 30 ticks both show 3
                // s.
                _lLive.Text = "spindle stopping — first move in " + ((_spinDownTicks + 9) / 10) + " s";
            }
            else BeginStroke();
        }

        private void EnterStep3(string headline)
        {
            _lStep.Text = "STEP 3 OF 3 — RESULTS";
            // With an empty headline, the report is shown alone.
            _lReport.Text = headline.Length > 0 ? headline + "\n\n" + _report : _report;
            ShowOnly(_lReport, _bCopy, _bAgain, _bClose);
        }

        private bool Ready(out string why)
        {
            // Checks run in order and return the first failure: connection, executing program,
            // then per axis mapping, homing and soft limits, then board-side limit arming, and
            // last the bed floor.
            var s = _snap();
            if (s == null || !s.Connected) { why = "no board connected"; return false; }
            if (_k.IsExecuting) { why = "machine is executing"; return false; }
            for (int a = 0; a < 3; a++)
            {
                if (_cfg.AxisChannel[a] < 0) { why = HelmSettings.AxisNames[a] + " is unmapped"; return false; }
                if (!s.Homed[a]) { why = HelmSettings.AxisNames[a] + " is not homed"; return false; }
                if (!_cfg.SoftLimitAxisSet(a)) { why = HelmSettings.AxisNames[a] + " has no soft limits"; return false; }
            }
            if (!s.SoftLimitsArmed) { why = "soft limits not armed on the board"; return false; }
            // Z below the bed floor: the bed guard blocks downward Z jogs, so the Z test's
            // return legs could not run. Refuse up front with the remedy.
            _floorConflict = false;
            // NaN means no bed floor is set, and the floor check is skipped; the 0.05 mm tolerance
            // keeps a Z resting on the floor from being flagged.
            double floorMach = _k.ZBedFloorMachMm();
            if (!double.IsNaN(floorMach))
            {
                if (s.MachPos[2] < floorMach - 0.05)
                {
                    // The flag is cleared at the top of each call, so it reflects only the latest
                    // check.
                    _floorConflict = true;
                    why = "Z is BELOW the bed floor (floor at work "
                        + _cfg.ZFloorWorkMm.ToString("0.0#", CultureInfo.InvariantCulture)
                        + " = machine " + floorMach.ToString("0.0", CultureInfo.InvariantCulture)
                        + " mm; Z is at machine " + s.MachPos[2].ToString("0.0", CultureInfo.InvariantCulture)
                        + " mm — usually a Z zero from an old setup). The bed guard blocks downward "
                        + "Z jogs here, so the Z test's return legs cannot run. Press the amber "
                        + "button to make THIS the working height, or jog Z above the floor first";
                    return false;
                }
            }
            why = null;
            return true;
        }

        // The unblock for the bed-floor conflict above: zero the work offsets at this height,
        // then start the test as if Z had been zeroed here from the start.
        private void ZeroZHereAndStart()
        {
            // Valid only at Step1, while the floor conflict is active and the board is connected.
            if (_st != St.Step1 || !_floorConflict) return;
            var s = _snap();
            if (s == null || !s.Connected) return;
            var offs = new double[6];
            // Writes an all-zero six-value set through SetWorkOffsets with the arguments shown; a
            // refusal shows the controller's last error and stops here.
            if (!_k.SetWorkOffsets(4, offs, true))
            {
                _lGate.Text = "Could not zero Z: " + _k.LastError;
                return;
            }
            StartupLog.Write("axis tune: operator zeroed Z at machine "
                + s.MachPos[2].ToString("0.0", CultureInfo.InvariantCulture)
                + " mm from the tune screen (bed-floor conflict) — bed floor now "
                + _cfg.ZFloorWorkMm.ToString("0.0#", CultureInfo.InvariantCulture)
                + " mm below this height");
            _lGate.Text = "";
            // ConfirmZ runs Ready again, so the start proceeds only if the new offsets cleared the
            // conflict.
            ConfirmZ();
        }

        // Pins a tune floor for Z at the current height; restored when this window closes.
        private void SetTuneFloorHere()
        {
            // Allowed only at Step1 with a controller; it polls the controller directly rather
            // than through the snapshot delegate.
            if (_st != St.Step1 || _k == null)
                return;
            var s = _k.Poll();
            if (s == null || !s.Connected)
            {
                _lGate.Text = "Cannot set the tune floor: no controller connection.";
                return;
            }
            // Built once, with delegates that read, write and push the configured soft-limit
            // minimum, so later Arm calls reuse the same hold and its saved value.
            if (_floorHold == null)
                _floorHold = new TuneFloorHold(
                    a => _cfg.SoftLimitMinMm[a],
                    (a, v) => _cfg.SoftLimitMinMm[a] = v,
                    () => { try { _k.PushSoftLimits(); } catch { } },
                    StartupLog.Write);
            // Arms axis index 2 (Z) at the current machine Z; the returned message is both logged
            // and shown.
            string msg = _floorHold.Arm(2, s.MachPos[2]);
            StartupLog.Write("axis tune: tune floor — " + msg);
            _lGate.Text = "TUNE FLOOR: " + msg + "  Restored when this window closes.";
        }

        private void ConfirmZ()
        {
            // Runs only from Step1, so a second press cannot start a second run.
            if (_st != St.Step1) return;
            string why;
            if (!Ready(out why)) { _lGate.Text = "Cannot start: " + why + "."; return; }
            // The spindle goes off before the first move; if it was running, the first move
            // waits for it to wind down.
            var pre = _snap();
            bool spindleWasOn = pre != null && pre.SpindleOn;
            if (!SpindleOffForRun()) return;
            // The envelope is armed after the spindle is off and before any motion.
            ArmEnvelope();
            // Z's floor = here, confirmed. X/Y run AT this height; Z only strokes UP from it.
            _zFloorMm = pre.MachPos[2];
            StartupLog.Write("axis tune: operator confirmed safe Z at "
                + _zFloorMm.ToString("0.0", CultureInfo.InvariantCulture)
                + " mm (machine) — X/Y run at this height; Z strokes up from it");
            // Seconds become ticks: a 4 s setting gives 40 ticks, and a negative setting gives no
            // wait.
            _spinDownTicks = spindleWasOn ? Math.Max(0, _cfg.TuneSpindleSpinDownSec) * 10 : 0;
            if (_spinDownTicks > 0)
                StartupLog.Write("axis tune: spindle was running — waiting " + _cfg.TuneSpindleSpinDownSec
                    + " s for it to wind down before the first move");
            StartupLog.Write("axis tune: run started");
            EnterStep2();
        }

        // Switches the spindle off for the run. A refused command stops the test; where no
        // spindle output is wired, the operator is told to switch it off and the run proceeds.
        private bool SpindleOffForRun()
        {
            bool delivered;
            // Three outcomes: delivered and accepted starts normally, delivered and refused stops
            // the start, and not delivered starts with a warning to the operator.
            bool ok = _k.ForceSpindleOffForTuning(out delivered);
            if (delivered && !ok)
            {
                _lGate.Text = "Cannot start: the controller refused the spindle-off command. This test will not "
                    + "run a machine whose tool cannot be proven stopped — check the link and the spindle output "
                    + "in Setup > WIRING.";
                return false;
            }
            if (!delivered)
                _lLive.Text = "No spindle output is wired to the controller — switch the spindle off yourself; "
                    + "TorveFen cannot do it on this machine.";
            return true;
        }

        private void ArmEnvelope()
        {
            // Created once per window with read, write and log delegates, so later Arm calls reuse
            // the same instance.
            if (_env == null)
                _env = new TuningEnvelope(
                    (ch, name) => _k.ReadServoParam(ch, name),
                    (ch, name, v) => _k.WriteServoParam(ch, name, v),
                    line => StartupLog.Write("axis tune: " + line));

            var chs = new List<int>();
            var sp = new List<double>();
            for (int a = 0; a < 3; a++)
            {
                int ch = _cfg.AxisChannel[a];
                if (ch < 0) continue;
                // Jog speed in in/s times counts per inch gives counts per second: 3 in/s at 2000
                // counts/in is 6000 counts/s. A gantry slave gets the same value as its axis.
                double counts = _cfg.JogSpeed[a] * _cfg.CountsPerInch[a];
                chs.Add(ch); sp.Add(counts);
                int sl = _cfg.HomeSlaveCh[a];
                if (sl >= 0) { chs.Add(sl); sp.Add(counts); }
            }
            // A refused envelope is only logged and the run goes on; FinishReport prints an
            // envelope summary only when it is armed.
            if (!_env.Arm(chs, sp))
                StartupLog.Write("axis tune: the board would not take the test envelope — running on the "
                    + "machine's own limits, and the report says so");
        }

        private void RestoreEnvelope()
        {
            // Does nothing before the first arm.
            if (_env != null) _env.Restore();
        }

        // Distances and speeds are derived from the axis's acceleration, its travel and its
        // configured jog speed.
        private void BeginStroke()
        {
            // The snapshot is read without a null check; the stroke starts from the current
            // machine position.
            var s = _snap();
            int a = _axis;
            double here = s.MachPos[a];
            double low = _cfg.SoftLimitMinMm[a], high = _cfg.SoftLimitMaxMm[a];
            // Samples and deltas are kept per stroke, so each swing is graded on its own data.
            _samples.Clear(); _destDeltas.Clear(); _lastDest = double.NaN;
            _repoLeg = false;

            // The commanded cruise never exceeds the machine's own jog speed.
            double accel = AxisAccelMmS2(a);     // mm/s²
            _axisAccelNow = accel;
            // Jog speed in in/s times mm per inch: 4 in/s is 101.6 mm/s.
            double serviceCeilMmS = _cfg.JogSpeed[a] * Units.MmPerInch;

            // A jog speed above the motor's RPM ceiling is capped to that ceiling.
            double motorCeil = _cfg.MotorCeilMmS(a);
            // A motor ceiling of 80.7 mm/s caps 101.6 to 80 mm/s, never below 5; the log line
            // appears once per axis because the flag stays set for the run.
            if (serviceCeilMmS > motorCeil)
            {
                serviceCeilMmS = Math.Max(5.0, Math.Floor(motorCeil));
                if (!_motorCapped[a])
                    StartupLog.Write("axis tune: " + HelmSettings.AxisNames[a]
                        + " ladder capped at " + serviceCeilMmS.ToString("0", CultureInfo.InvariantCulture)
                        + " mm/s by MOTOR FACTS (motor RPM ceiling)");
                _motorCapped[a] = true;
            }

            double span = high - low;

            if (a == 2)
            {
                // Z strokes UP from the confirmed floor, limited by the room below the top limit.
                double coast; double zReal;
                // PlanStroke yields the speed that fits the travel span for this ceiling and
                // acceleration; a result under 98 % of the ceiling counts as travel-limited.
                AxisTuneMath.PlanStroke(serviceCeilMmS, accel, span, 0.9, out zReal, out coast);
                _travelLimited[a] = zReal < serviceCeilMmS * 0.98;
                _vMmS = zReal * _fracs[_speedIx];
                // The stroke is the reach needed to accelerate, cruise for 0.9 s and coast at this
                // swing's speed, cut down to the room between the confirmed floor and the top
                // limit less a stop reserve.
                double reserve = AxisTuneMath.StopReserveMm(zReal, accel);
                double outReach = AxisTuneMath.AccelDistMm(_vMmS, accel) + _vMmS * 0.9 + AxisTuneMath.CoastMm(_vMmS, accel);
                double zRoomAbove = high - reserve - _zFloorMm;
                double stroke = Math.Min(outReach, zRoomAbove);
                // With under 5 mm of room, the run returns to Step1 with the X/Y results kept and
                // _axis set to Z, so the next confirm measures only Z.
                if (stroke < 5)
                {
                    EnterStep1(true);
                    _lGate.Text = "Z: not enough room ABOVE the confirmed height to measure (needs ~"
                        + (reserve + 5).ToString("0", CultureInfo.InvariantCulture)
                        + " mm below the top limit). X/Y results are kept — jog Z lower ONLY if that is "
                        + "genuinely safe, and confirm again to finish the Z part.";
                    // The next confirm continues with the Z part.
                    _axis = 2;
                    return;
                }
                // Z always strokes upward from the floor and returns to it in the Back phase.
                BeginMeasuredStroke(_zFloorMm, stroke, +1);
                return;
            }

            // ---- X / Y: a pendulum around an anchor, planned once at the first swing ----------
            if (_speedIx == 0)
            {
                // The plan fixes an anchor, plus a target and a speed for every fraction, in one
                // call; later swings reuse it.
                _plan = AxisTuneMath.PlanPendulum(here, low, high,
                    serviceCeilMmS, accel, _fracs, 0.9);
                _travelLimited[a] = _plan.TravelLimited;
                if (_travelLimited[a])
                    StartupLog.Write("axis tune: " + HelmSettings.AxisNames[a] + " measured up to "
                        + _plan.VCapMmS.ToString("0", CultureInfo.InvariantCulture)
                        + " mm/s only — travel too short for a real "
                        + serviceCeilMmS.ToString("0", CultureInfo.InvariantCulture)
                        + " mm/s cruise stroke");
                // The planned positions go through the pre-flight check against the limits.
                string why;
                // A refused target list aborts the run before any swing starts.
                if (!TestEnvelope.PreflightTargets(low, high, _plan.TargetMm, _plan.ReserveMm, out why))
                {
                    Abort(HelmSettings.AxisNames[a] + " pre-flight refused the planned swings: " + why);
                    return;
                }
                _axisHomeMm = _plan.AnchorMm;
                StartupLog.Write("axis tune: " + HelmSettings.AxisNames[a] + " pendulum anchored at "
                    + _plan.AnchorMm.ToString("0.0", CultureInfo.InvariantCulture) + " mm (reserve "
                    + _plan.ReserveMm.ToString("0", CultureInfo.InvariantCulture) + " mm, positioning move "
                    + Math.Abs(_plan.AnchorMm - here).ToString("0.0", CultureInfo.InvariantCulture) + " mm)"
                    + (_auto ? " pass " + _pass : ""));
                // Starting more than 2 mm from the anchor triggers a repositioning leg first; Tick
                // then starts this swing from wherever the leg stopped.
                if (Math.Abs(_plan.AnchorMm - here) > 2.0)
                {
                    BeginRepoLeg(_plan.AnchorMm, false,
                        HelmSettings.AxisNames[a] + " · moving to a clear stretch");
                    return;
                }
            }
            // Each swing runs from the current position to the plan's next target, so swings
            // alternate around the anchor; a distance under 1 mm skips the swing.
            double tPos = _plan.TargetMm[_speedIx];
            double r = Math.Abs(tPos - here);
            if (r < 1.0) { NextStep(false); return; }    // a swing that resolved to nothing measurable

            _vMmS = _plan.SpeedMmS[_speedIx];
            BeginMeasuredStroke(here, r, tPos > here ? +1 : -1);
        }

        // A repositioning leg: a plain move to a known start, at half the jog speed (capped by
        // the plan's speed and the motor ceiling); sampled but never graded.
        private void BeginRepoLeg(double targetMm, bool thenNext, string liveText)
        {
            int a = _axis;
            var s = _snap();
            // Without a snapshot, here equals the target, which sets the direction to -1 and the
            // distance to zero.
            double here = s != null ? s.MachPos[a] : targetMm;

            _repoLeg = true;
            _repoThenNext = thenNext;
            _repoTargetMm = targetMm;
            // Half the jog speed, capped at the plan's cap (at least 20) when a plan exists, and
            // never below 10 mm/s: 4 in/s gives 50.8, and a 30 mm/s cap makes the leg run at 30.
            _repoVMmS = Math.Max(10.0, Math.Min(_cfg.JogSpeed[a] * Units.MmPerInch * 0.5,
                _plan != null ? Math.Max(_plan.VCapMmS, 20.0) : double.MaxValue));
            double motorCeil = _cfg.MotorCeilMmS(a);
            if (_repoVMmS > motorCeil)
                _repoVMmS = Math.Max(5.0, Math.Floor(motorCeil));
            _dir = targetMm > here ? +1.0 : -1.0;
            _phaseTick = 0;

            // At least 300 ticks, however short the move.
            _legTimeout = Math.Max(300, AxisTuneMath.LegTimeoutTicks(Math.Abs(targetMm - here), _repoVMmS, _axisAccelNow));
            // Legs reuse the Out state; Tick checks _repoLeg before the stroke phases.
            _st = St.Out;
            _lLive.Text = liveText;
        }

        private void BeginMeasuredStroke(double start, double stroke, int dir = +1)
        {
            int a = _axis;
            _repoLeg = false;
            _dir = dir;
            _startMm = start;
            _targetMm = start + dir * stroke;
            // Z stops its Back phase its coast distance plus 1 mm short of the start; X/Y never
            // enter Back.
            _backStopMm = a == 2 ? AxisTuneMath.CoastMm(_vMmS, _axisAccelNow) + 1.0 : 0.3;
            _outStopMm = AxisTuneMath.CoastMm(_vMmS, _axisAccelNow);
            // Recorded before the move, so an aborted stroke still reports the speed it was
            // started at.
            _speedRun[a][_speedIx] = _vMmS;     // the cruise this stroke ACTUALLY ran at
            // Peaks are cleared so that the values read in EndStroke cover only this stroke and
            // its hold.
            _k.ResetFePeaks();
            _phaseTick = 0;
            // Tick aborts the stroke after this many ticks.
            _legTimeout = AxisTuneMath.LegTimeoutTicks(stroke, _vMmS, _axisAccelNow);
            _st = St.Out;
            StartupLog.Write("axis tune: " + HelmSettings.AxisNames[a] + " swing " + (_speedIx + 1) + "/" + _fracs.Length
                + " -> " + _targetMm.ToString("0.0", CultureInfo.InvariantCulture)
                + " mm at " + _vMmS.ToString("0", CultureInfo.InvariantCulture) + " mm/s");
        }

        private void Tick()
        {
            // Step1 only polls: it updates the readiness text, swaps the buttons and samples idle
            // jitter; no jog is sent.
            if (_st == St.Step1)
            {
                string why;
                // Only a "Waiting:" message is cleared once ready, so other gate messages, such as
                // a start refusal or the tune floor note, stay until replaced.
                if (!Ready(out why)) _lGate.Text = "Waiting: " + why + ".";
                else if (_lGate.Text.StartsWith("Waiting:")) _lGate.Text = "";
                // The zero-here option replaces the guide buttons only while the bed-floor
                // conflict is what blocks the start.
                _bZeroZ.Visible = _floorConflict;
                _bGuide.Visible = !_floorConflict;
                _bSwitches.Visible = !_floorConflict;

                // Standstill jitter: a machine at rest should not move at all.
                var idle = _snap();
                if (idle != null && idle.Connected)
                {
                    for (int a = 0; a < 3; a++)
                    {
                        // A NaN following error skips that axis for this tick.
                        double idleFe = idle.FollowErrCounts[a];
                        if (double.IsNaN(idleFe)) continue;
                        if (!_jitSeeded) { _jitMin[a] = idleFe; _jitMax[a] = idleFe; }
                        else { if (idleFe < _jitMin[a]) _jitMin[a] = idleFe; if (idleFe > _jitMax[a]) _jitMax[a] = idleFe; }
                        _jitSum[a] += idleFe; _jitN[a]++;
                    }
                    _jitSeeded = true;
                    _lLive.Text = "Z is at " + idle.MachPos[2].ToString("0.00", CultureInfo.InvariantCulture)
                        + " mm (machine)    standstill jitter: X ±" + Jit(0) + "  Y ±" + Jit(1)
                        + "  Z ±" + Jit(2) + " counts";
                }
                return;
            }
            // Terminal states ignore the timer.
            if (_st == St.Done || _st == St.Aborted) return;

            var s = _snap();
            int ax = _axis;
            // From SpinDown onward, every tick aborts on a lost connection.
            if (s == null || !s.Connected) { Abort("board disconnected"); return; }

            if (_st == St.SpinDown)
            {
                // Waiting for the spindle to stop before the first move.
                _phaseTick++;
                // If the spindle re-latched during the wait, switch it off again and restart the wait.
                if (s.SpindleOn)
                {
                    // A spindle that latches on again is switched off, and the full wait restarts;
                    // a refusal aborts.
                    if (!SpindleOffForRun())
                    {
                        Abort("the controller refused the spindle-off command");
                        return;
                    }
                    _phaseTick = 0;
                    StartupLog.Write("axis tune: spindle re-latched during the coast-down wait — re-asserted off, wait restarted");
                }
                // With 40 wait ticks and 25 elapsed, 15 remain and the text shows 2 s.
                int remaining = _spinDownTicks - _phaseTick;
                if (remaining > 0)
                {
                    _lLive.Text = "spindle stopping — first move in " + ((remaining + 9) / 10) + " s";
                    return;
                }
                _spinDownTicks = 0;
                BeginStroke();
                return;
            }

            if (_st == St.WaitInit)
            {
                _phaseTick++;
                // Settled means no program executing and X, Y and Z all enabled.
                bool settled = !_k.IsExecuting && s.En[0] && s.En[1] && s.En[2];
                _initOkTicks = settled ? _initOkTicks + 1 : 0;
                _lLive.Text = "applying · INIT running…";
                // Several settled samples in a row, not one.
                if (_initOkTicks >= 15)
                {
                    // INIT can leave an axis un-homed; the tune would then measure nothing.
                    if (!s.Homed[0] || !s.Homed[1] || !s.Homed[2])
                    {
                        // Any of the three axes left un-homed after INIT ends the run.
                        Abort("INIT cleared homing — home the machine, then run the tune again");
                        return;
                    }
                    // Continue this pass without confirming again: spindle off, envelope re-armed.
                    if (!SpindleOffForRun())
                    {
                        Abort("the controller refused the spindle-off command after INIT");
                        return;
                    }
                    // Forget is called first; ArmEnvelope then arms again from the current jog
                    // speeds, which an apply may just have changed.
                    if (_env != null) _env.Forget();
                    ArmEnvelope();
                    // BeginStroke restarts the axis at swing 1, because the apply reset the speed
                    // index.
                    BeginStroke();
                    return;
                }
                // 600 ticks is 60 s, counted from when INIT was invoked.
                if (_phaseTick > 600) Abort("machine did not settle after applying (INIT still busy after 60 s)");
                return;
            }

            // An axis the board disabled during a leg ends that leg here.
            if (!s.En[ax])
            {
                // Hands-off: one retry per axis at a lower speed, if only this axis dropped.
                if (_auto && !_dropRetried && OtherAxesEnabled(s, ax))
                {
                    _dropRetried = true;
                    // A failure at swing 3, with swing 2 run at 47 mm/s, floors to 45 mm/s; a
                    // failure on swing 1 at 60 mm/s halves to 30. Every result is a multiple of 5
                    // and at least 10.
                    double failedMmS = _repoLeg ? _repoVMmS : _vMmS;
                    double peakBefore = _speedIx > 0 ? _speedRun[ax][_speedIx - 1]
                        : Math.Max(10.0, failedMmS * 0.5);
                    double stepped = Math.Max(10.0, Math.Floor(peakBefore / 5.0) * 5.0);
                    // The stepped speed is written into both jog speed and MaxVel, in inches per
                    // second, and saved.
                    _cfg.JogSpeed[ax] = stepped / Units.MmPerInch;
                    _cfg.MaxVel[ax] = stepped / Units.MmPerInch;
                    _cfg.SaveOverrides();
                    _autoLog.AppendLine(HelmSettings.AxisNames[ax] + " pass " + _pass
                        + ": the BOARD killed the axis at "
                        + failedMmS.ToString("0", CultureInfo.InvariantCulture)
                        + " mm/s (following error past "
                        + ((_env != null && _env.Armed) ? "the test envelope's tightened kill" : "MaxFollowingError")
                        + ") — speed set to " + stepped.ToString("0", CultureInfo.InvariantCulture)
                        + " mm/s, one re-INIT + verify pass.");
                    StartupLog.Write("axis tune: " + HelmSettings.AxisNames[ax] + " dropped at "
                        + failedMmS.ToString("0", CultureInfo.InvariantCulture)
                        + " mm/s — hands-off recovery: jog/MaxVel "
                        + stepped.ToString("0", CultureInfo.InvariantCulture)
                        + " mm/s, INIT, verify pass");
                    // All three jogs are zeroed before INIT.
                    for (int a = 0; a < 3; a++)
                        try { _k.SetAxisJog(a, 0, JogSource.Panel); } catch { }
                    // The retry consumes a pass, so it counts toward MaxPass.
                    _pass++;
                    ResetAxisData(ax);
                    _speedIx = 0;
                    // Without MCode 11 the retry cannot run INIT, and the run aborts.
                    if (!RunInitAndWait()) Abort("cannot re-run INIT (no INIT action configured)");
                    return;
                }
                // Outside hands-off, after the one retry, or when another axis also dropped, the
                // run aborts.
                Abort(HelmSettings.AxisNames[ax] + " dropped mid-stroke — the BOARD disabled it: "
                    + "following error exceeded " + ((_env != null && _env.Armed)
                        ? "this test's own tightened kill threshold ("
                            + (70.0).ToString("0", CultureInfo.InvariantCulture)
                            + "% of the machine's MaxFollowingError — the test never uses the last third of "
                            + "your limit, so this is a failing tune, not a near miss)"
                        : "MaxFollowingError")
                    + " at ~" + (_repoLeg ? _repoVMmS : _vMmS).ToString("0", CultureInfo.InvariantCulture)
                    + " mm/s. The tune as applied cannot hold this speed (drive strain, "
                    + "FF shortfall, or a mechanical bind). Lower "
                    + "this axis's speed, or run the HANDS-OFF tune — it steps back to the "
                    + "last healthy speed by itself.");
                return;
            }

            double here = s.MachPos[ax];
            double fe = s.FollowErrCounts[ax];
            _phaseTick++;

            // A leg that cannot reach its target must not run unbounded.
            if (_phaseTick > _legTimeout)
            {
                // The message tells a stuck positioning leg apart from a stuck measured stroke.
                Abort(_repoLeg
                    ? "could not reach the positioning point on " + HelmSettings.AxisNames[ax]
                    : "leg timeout on " + HelmSettings.AxisNames[ax] + " (axis crawling? check for a limit taper or a mechanical bind)");
                return;
            }

            // The jog call takes inches per second: 50.8 mm/s is 2 in/s.
            double stepIps = _vMmS / Units.MmPerInch;     // IPS for SetAxisJog

            // ---- repositioning leg: a plain move to a known start; sampled but never graded --
            if (_repoLeg)
            {
                double remR = Math.Abs(_repoTargetMm - here);
                // Reached, or within the coast distance of the target.
                bool reachedR = (_dir > 0 && here >= _repoTargetMm - 0.5)
                    || (_dir < 0 && here <= _repoTargetMm + 0.5)
                    || remR <= AxisTuneMath.CoastMm(_repoVMmS, _axisAccelNow) + 0.5;
                // A leg counts as reached when it has arrived within 0.5 mm, or is within its
                // coast distance plus 0.5 mm, so the jog is released before it overshoots.
                if (reachedR)
                {
                    _k.SetAxisJog(ax, 0.0, JogSource.Panel);
                    // The settle-back leg goes on to the next step; the anchor leg starts the
                    // current swing.
                    if (_repoThenNext)
                    {
                        _repoLeg = false; _repoThenNext = false;
                        NextStep(false);    // the stroke that needed this clear spot
                        return;
                    }
                    // Start the swing from where the axis actually is.
                    _repoLeg = false;
                    // The swing uses the plan's target for the current index and the axis's actual
                    // position after the leg.
                    double rem = Math.Abs(_plan.TargetMm[_speedIx] - here);
                    _vMmS = _plan.SpeedMmS[_speedIx];
                    if (rem < 1.0) { NextStep(false); return; }
                    BeginMeasuredStroke(here, rem, _plan.TargetMm[_speedIx] > here ? +1 : -1);
                    return;
                }
                // Until the leg is reached, the jog command is resent on every tick.
                _k.SetAxisJog(ax, _repoVMmS / Units.MmPerInch * _dir, JogSource.Panel);
                return;
            }

            _lLive.Text = HelmSettings.AxisNames[ax] + " · swing " + (_speedIx + 1) + "/" + _fracs.Length
                + " · " + _vMmS.ToString("0", CultureInfo.InvariantCulture) + " mm/s · FE "
                + (double.IsNaN(fe) ? "—" : fe.ToString("0", CultureInfo.InvariantCulture)) + " counts"
                + (_auto ? " · pass " + _pass : "");

            switch (_st)
            {
                case St.Out:
                {
                    // Samples are taken only during the outward run, never in holds or on the Z
                    // return.
                    if (!double.IsNaN(fe)) _samples.Add(fe * _dir);
                    // Out ends once the axis is within the coast distance of the target; a NaN
                    // destination breaks the delta chain for one tick.
                    double dest = s.DestCounts[ax];
                    if (!double.IsNaN(dest) && !double.IsNaN(_lastDest)) _destDeltas.Add(dest - _lastDest);
                    _lastDest = dest;
                    if ((_dir > 0 && here >= _targetMm - _outStopMm)
                     || (_dir < 0 && here <= _targetMm + _outStopMm))
                    {
                        _k.SetAxisJog(ax, 0.0, JogSource.Panel);     // lands on the next tick
                        _st = St.HoldA; _holdTicks = 0;
                    }
                    else _k.SetAxisJog(ax, stepIps * _dir, JogSource.Panel);
                    break;
                }
                case St.HoldA:
                    // Zero every tick the swing holds.
                    _k.SetAxisJog(ax, 0.0, JogSource.Panel);
                    // Three zero-jog ticks (0.3 s) let the axis settle before the next phase.
                    if (++_holdTicks >= 3)
                    {
                        // Z goes into its Back phase; X/Y swings end in place, and the next swing
                        // starts from there toward the next plan target.
                        if (ax == 2)
                        {
                            // Z: return down to the start.
                            _st = St.Back; _phaseTick = 0;
                        }
                        else
                        {
                            // X/Y: the swing ends here.
                            EndStroke();
                        }
                    }
                    break;
                case St.Back:
                    // Back ends within _backStopMm of the start, with the jog sign reversed from
                    // Out.
                    if ((_dir > 0 && here <= _startMm + _backStopMm)
                     || (_dir < 0 && here >= _startMm - _backStopMm))
                    {
                        _k.SetAxisJog(ax, 0.0, JogSource.Panel);
                        _st = St.HoldB; _holdTicks = 0;
                    }
                    else _k.SetAxisJog(ax, -stepIps * _dir, JogSource.Panel);
                    break;
                case St.HoldB:
                    _k.SetAxisJog(ax, 0.0, JogSource.Panel);   // every tick the swing holds
                    if (++_holdTicks >= 3) EndStroke();
                    break;
            }
        }

        // Half the range of standstill following error, in counts.
        private string Jit(int i)
        {
            if (!_jitSeeded) return "—";
            // Idle errors from -3 to 4 counts give ±3.5.
            double r = (_jitMax[i] - _jitMin[i]) / 2.0;
            return r.ToString("0.#", CultureInfo.InvariantCulture);
        }

        private void EndStroke()
        {
            int a = _axis;
            // The board's peak for this stroke; swings skipped for lack of distance keep NaN and
            // show as a dash.
            _peak[a][_speedIx] = _k.FePeaks()[a];
            // The slave keeps its largest peak over all strokes of the pass.
            _slavePeak[a] = Math.Max(_slavePeak[a], _k.FeSlavePeaks()[a]);
            if (_speedIx == _fracs.Length - 1)
            {
                _stutter[a] = AxisTuneMath.StutterRatio(_destDeltas);
                double cpi = _cfg.CountsPerInch[a] / Units.MmPerInch;
                // Expected advance per tick is speed × counts per mm × 0.1 s: 50 mm/s at 100
                // counts/mm is 500 counts per tick.
                _cruiseTicks[a] = AxisTuneMath.GenuineCruiseTicks(_destDeltas, _vMmS * cpi * 0.1);
            }
            if (_speedIx == _fracs.Length - 1 && _samples.Count >= 8)
            {
                // The middle half of the samples leaves out acceleration and deceleration: with 20
                // samples, indexes 5 to 14 are kept, and the sorted element at index 5 is taken.
                var mid = _samples.GetRange(_samples.Count / 4, _samples.Count / 2);
                mid.Sort();
                _cruise[a] = mid[mid.Count / 2];
                _cruiseV[a] = _vMmS;
            }
            // X/Y: after the last swing, return to the anchor if the axis ended away from it.
            if (a != 2 && _speedIx == _fracs.Length - 1)
            {
                var ns = _snap();
                double now = ns != null ? ns.MachPos[a] : _axisHomeMm;
                // More than 1 mm from the anchor triggers the settle-back leg, which calls
                // NextStep itself when it arrives.
                if (Math.Abs(now - _axisHomeMm) > 1.0)
                {
                    BeginRepoLeg(_axisHomeMm, true, HelmSettings.AxisNames[a] + " · settling back");
                    return;
                }
            }
            NextStep(false);
        }

        private void NextStep(bool skipAxis)
        {
            // Advances in order: the next swing of the same axis, then the axis decision in
            // hands-off mode, otherwise the next axis.
            if (!skipAxis && _speedIx < _fracs.Length - 1)
            {
                _speedIx++;
                BeginStroke();
                return;
            }
            if (_auto && !skipAxis) { AutoAxisDone(); return; }
            AdvanceAxis();
        }

        private void AdvanceAxis()
        {
            // Resets the per-axis counters for the next axis; at _axis 3 the report is built.
            _speedIx = 0;
            _pass = 1; _dropRetried = false;
            _plan = null;     // the next axis gets its own plan at its first stroke
            _axis++;
            if (_axis <= 2) BeginStroke(); else FinishReport();
        }

        // ---- hands-off machine tune — one axis decision, then re-measure or move on ----
        private void AutoAxisDone()
        {
            int a = _axis;
            // A pass without a genuine cruise cannot confirm the last FFVel apply: revert it.
            bool thinCruise = _cruiseTicks[a] >= 0 && _cruiseTicks[a] < 5;
            // A pre-apply FFVel is recorded only by a hands-off FFVel apply; when this pass cannot
            // confirm that apply, the old value is written back, FFVel is locked for the run, and
            // the axis measures again.
            if (!double.IsNaN(_ffAutoOld[a]) && thinCruise)
            {
                double restoreOld = _ffAutoOld[a];
                _ffAutoOld[a] = double.NaN;
                _ffLocked[a] = true;
                _ffIsRevert[a] = true;
                _sugFF[a] = restoreOld; _sugVel[a] = double.NaN; _sugVelCounts[a] = double.NaN;
                _autoLog.AppendLine(HelmSettings.AxisNames[a] + " pass " + _pass
                    + ": the applied FFVel could NOT be confirmed (no genuine cruise this pass) — "
                    + "REVERTING to " + restoreOld.ToString("0.######", CultureInfo.InvariantCulture)
                    + " and locking FFVel for this run.");
                ApplyAxisAuto(a);
                return;
            }
            // Reaching here clears the saved pre-apply value, so no later pass can revert the last
            // apply.
            _ffAutoOld[a] = double.NaN;
            var v = ConcludeAxis(a);
            string row = "";
            // Builds the journal row as speed→peak for each swing, for example "40→120  60→210
            // 80→—".
            for (int i = 0; i < _fracs.Length; i++)
                row += _speedRun[a][i].ToString("0", CultureInfo.InvariantCulture) + "→"
                    + (double.IsNaN(_peak[a][i]) ? "—" : _peak[a][i].ToString("0", CultureInfo.InvariantCulture))
                    + (i < _fracs.Length - 1 ? "  " : "");

            // Speed suggestion: when the peak is above 60% of the limit, scale the fastest
            // measured speed down (by at most half), capped at the motor ceiling.
            double suggestedMmS = double.NaN;
            if (!double.IsNaN(v.PeakPctOfLimit) && v.PeakPctOfLimit > 60.0)
            {
                // Falls back to the configured jog speed when the fastest swing never ran.
                double measuredPeak = _speedRun[a][_fracs.Length - 1] > 0
                    ? _speedRun[a][_fracs.Length - 1]
                    : _cfg.JogSpeed[a] * Units.MmPerInch;
                {
                    double pkm = v.PeakPctOfLimit;
                    // Since peak × factor² = 33, the factor would bring a peak that grows with
                    // speed squared down to 33 %, and it is never below one half. At 75 % the
                    // factor is 0.66, so 100 mm/s becomes 66 and then 65; at 132 % or more it is
                    // 0.5.
                    double factor = Math.Max(0.5, Math.Sqrt(33.0 / pkm));
                    suggestedMmS = Math.Max(10.0, Math.Floor(measuredPeak * factor / 5.0) * 5.0);
                    double motorCeil = _cfg.MotorCeilMmS(a);
                    // The motor ceiling, also floored to a multiple of 5, bounds the result.
                    if (suggestedMmS > motorCeil)
                        suggestedMmS = Math.Max(5.0, Math.Floor(motorCeil / 5.0) * 5.0);
                }
            }
            // A suggestion from ConcludeAxis or from this speed check both count.
            bool haveSugg = !double.IsNaN(_sugVel[a]) || !double.IsNaN(_sugFF[a])
                || !double.IsNaN(_sugVelCounts[a]) || !double.IsNaN(suggestedMmS);

            // An apply happens only while passes remain; only here does the computed speed replace
            // ConcludeAxis's own speed suggestion.
            if (haveSugg && _pass < MaxPass)
            {
                if (!double.IsNaN(suggestedMmS)) _sugVel[a] = suggestedMmS;
                _autoLog.AppendLine(HelmSettings.AxisNames[a] + " pass " + _pass + ": " + row + "  → applying"
                    + (!double.IsNaN(_sugVel[a]) ? " speed " + _sugVel[a].ToString("0", CultureInfo.InvariantCulture) + " mm/s" : "")
                    + (!double.IsNaN(_sugFF[a]) ? " FFVel " + _sugFF[a].ToString("0.######", CultureInfo.InvariantCulture) : "")
                    + (!double.IsNaN(_sugVelCounts[a]) ? " boardVel " + _sugVelCounts[a].ToString("0", CultureInfo.InvariantCulture) : "")
                    + ", re-measuring");
                ApplyAxisAuto(a);
                return;
            }
            // With no suggestion or no passes left, the row is journaled with its outcome and the
            // next axis starts.
            _autoLog.AppendLine(HelmSettings.AxisNames[a] + " pass " + _pass + ": " + row + "  → "
                + (haveSugg ? "suggestions remain after " + MaxPass + " passes — stopping here honestly (see verdict)"
                            : _pass > 1 ? "stable — nothing further to change"
                                        : "healthy as measured — nothing to change"));
            AdvanceAxis();
        }

        private void ResetAxisData(int a)
        {
            // Clears the axis's measurements and suggestions; _ffLocked, _ffAutoOld, _ffIsRevert
            // and _motorCapped are kept, so locks and the pre-apply FFVel carry into the next
            // pass.
            for (int i = 0; i < 3; i++) { _peak[a][i] = double.NaN; _speedRun[a][i] = 0; }
            _slavePeak[a] = 0; _cruise[a] = 0; _cruiseV[a] = 0; _stutter[a] = double.NaN;
            _travelLimited[a] = false;
            _sugVel[a] = double.NaN; _sugFF[a] = double.NaN; _sugVelCounts[a] = double.NaN;
            _cruiseTicks[a] = -1;
            _ffMisAtSuggest[a] = double.NaN;
            _plan = null;
        }

        private static bool OtherAxesEnabled(MachineSnapshot s, int ax)
        {
            // True when every other axis is still enabled; the drop retry runs only for a
            // single-axis drop.
            for (int x = 0; x < 3; x++) if (x != ax && !s.En[x]) return false;
            return true;
        }

        // Conclude one axis: measured peaks, cruise, limits and slave, with the suggestions.
        // The verdict is drawn at the speed each stroke actually ran.
        private AxisTuneMath.Verdict ConcludeAxis(int a, out double[] speeds)   // per-stroke ACTUAL speeds
        {
            // A missing channel leaves lim null, and the math then receives null.
            int ch = _cfg.AxisChannel[a];
            KMotionImport.ServoLimits lim; _lims.TryGetValue(ch, out lim);
            double countsPerMm = _cfg.CountsPerInch[a] / Units.MmPerInch;
            // The array is copied so the fallback leaves _speedRun unchanged; unrun strokes (0)
            // take jog speed × fraction, for example 101.6 mm/s × 0.5 = 50.8.
            speeds = (double[])_speedRun[a].Clone();
            for (int i = 0; i < 3; i++)
                if (speeds[i] <= 0) speeds[i] = _cfg.JogSpeed[a] * Units.MmPerInch * _fracs[i];
            // The fastest entry is passed as the headline speed; the slave peak is NaN when the
            // axis has no slave.
            var v = AxisTuneMath.Conclude(HelmSettings.AxisNames[a], countsPerMm,
                speeds[2], speeds, _peak[a], _cruise[a], _cruiseV[a],
                lim, _cfg.HomeSlaveCh[a] >= 0 ? _slavePeak[a] : double.NaN, _cruiseTicks[a],
                _cfg.MotorCeilMmS(a));
            // The implied FFVel mismatch of this pass, only when the pass had a genuine cruise.
            _ffMisAtSuggest[a] = _cruiseTicks[a] >= 0 && _cruiseTicks[a] < 5
                ? double.NaN
                : AxisTuneMath.FFImpliedMismatch(
                    lim != null ? lim.P : double.NaN, _cruise[a], _cruiseV[a] * countsPerMm);
            // The revert flag is recomputed on every conclusion.
            _ffIsRevert[a] = false;
            // Ledger history for this channel; its last row is the most recent apply.
            var hist = ReadFFHistory(ch);
            var last = hist.Count > 0 ? hist[hist.Count - 1] : null;
            // The last row counts as live only when the loaded FFVel matches its new value within
            // 0.01 % (at least 1e-9): for 0.0025 the tolerance is 2.5e-7.
            bool lastApplied = last != null && lim != null && !double.IsNaN(lim.FFVel)
                && Math.Abs(lim.FFVel - last.New)
                   <= Math.Max(1e-9, 0.0001 * Math.Abs(last.New));
            // A live revert is held, and no new FFVel is suggested over it.
            if (lastApplied && last.Revert)
            {
                // The last apply was a revert — hold it.
                if (!double.IsNaN(v.SuggestedFFVel))
                {
                    v.SuggestedFFVel = double.NaN; v.FFVelClamped = false;
                    v.FFVelNote = "FFVel: held — the previous apply was REVERTED (measured worse). This screen's "
                        + "correction has no more to say; SHEPHERD measures the drag directly.";
                }
            }
            else if (lastApplied && !double.IsNaN(_ffMisAtSuggest[a])
                     && !double.IsNaN(last.Old) && last.Old > 0
                     && AxisTuneMath.FFVerifyWorse(last.Mis, _ffMisAtSuggest[a]))
            {
                // The last apply measured worse: suggest restoring the old value.
                v.SuggestedFFVel = last.Old; v.FFVelClamped = false;
                // When the last live apply measured worse, its old value is suggested back and
                // marked as a revert.
                _ffIsRevert[a] = true;
                v.FFVelNote = "⚠ FFVel VERIFY: the last apply ("
                    + last.Old.ToString("0.######", CultureInfo.InvariantCulture) + " → "
                    + last.New.ToString("0.######", CultureInfo.InvariantCulture)
                    + ") measured WORSE (cruise mismatch " + last.Mis.ToString("0.########", CultureInfo.InvariantCulture)
                    + " → " + _ffMisAtSuggest[a].ToString("0.########", CultureInfo.InvariantCulture)
                    + ") — the suggestion below RESTORES "
                    + last.Old.ToString("0.######", CultureInfo.InvariantCulture) + ".";
            }
            // The lock removes every non-revert suggestion, so a revert can still go through.
            if (_ffLocked[a] && !_ffIsRevert[a] && !double.IsNaN(v.SuggestedFFVel))
            {
                v.SuggestedFFVel = double.NaN; v.FFVelClamped = false;
                v.FFVelNote = "FFVel: locked for this run (walk alarm / unconfirmed apply) — measure with SHEPHERD.";
            }
            // Every call overwrites the stored suggestions, including the calls made by
            // FinishReport.
            _sugFF[a] = v.SuggestedFFVel;       // carries into AutoAxisDone and APPLY
            _sugVel[a] = v.SuggestedMaxVelMmS;
            _sugVelCounts[a] = v.SuggestedVelCounts;
            return v;
        }

        private AxisTuneMath.Verdict ConcludeAxis(int a)
        {
            double[] _;
            // For callers that need only the verdict.
            return ConcludeAxis(a, out _);
        }

        private void FinishReport()
        {
            // Done is set before the report is built, so Tick stops driving motion.
            _st = St.Done;
            // The summary is read before RestoreEnvelope, while the envelope is still armed.
            string envSummary = _env != null && _env.Armed ? _env.Summary : null;
            RestoreEnvelope();
            var b = new StringBuilder();
            b.AppendLine("AXIS TUNE — jog-path check  (peaks are 10 Hz samples: LOWER BOUNDS, not measurements)");
            if (envSummary != null) b.AppendLine(envSummary);
            if (_auto && _autoLog.Length > 0)
            {
                b.AppendLine("HANDS-OFF JOURNAL — every line below was applied the moment it was decided:");
                b.Append(_autoLog);
                b.AppendLine();
            }
            if (_jitSeeded)
            {
                b.AppendLine("standstill jitter: X ±" + Jit(0) + "  Y ±" + Jit(1) + "  Z ±" + Jit(2) + " counts");
                for (int a = 0; a < 3; a++)
                {
                    double halfR = (_jitMax[a] - _jitMin[a]) / 2.0;
                    double mean = _jitN[a] > 0 ? _jitSum[a] / _jitN[a] : double.NaN;
                    // The advice uses half the idle range and the mean idle error; an empty string
                    // adds no line.
                    string adv = AxisTuneMath.RestAdvice(HelmSettings.AxisNames[a], halfR, mean);
                    if (adv.Length > 0) b.AppendLine("   " + adv);
                }
            }
            for (int a = 0; a < 3; a++)
            {
                int ch = _cfg.AxisChannel[a];
                KMotionImport.ServoLimits lim; _lims.TryGetValue(ch, out lim);
                double[] runSpeeds;
                // Each axis is concluded again here, so the stored suggestions reflect that axis's
                // final measurement.
                var v = ConcludeAxis(a, out runSpeeds);
                b.Append(HelmSettings.AxisNames[a]).Append(": ");
                for (int i = 0; i < _fracs.Length; i++)
                {
                    b.Append(runSpeeds[i].ToString("0", CultureInfo.InvariantCulture)).Append("mm/s→")
                     .Append(double.IsNaN(_peak[a][i]) ? "—" : _peak[a][i].ToString("0", CultureInfo.InvariantCulture));
                    b.Append(i < _fracs.Length - 1 ? "  " : "  |  ");
                }
                b.AppendLine(v.Text);
                if (_travelLimited[a])
                    b.AppendLine("   (travel-limited: measured only up to "
                        + runSpeeds[_fracs.Length - 1].ToString("0", CultureInfo.InvariantCulture)
                        + " mm/s — a real cruise at the configured jog max does not fit this axis's travel)");
                if (_motorCapped[a])
                    b.AppendLine("   (motor-limited: the ladder was capped at "
                        + Math.Floor(_cfg.MotorCeilMmS(a)).ToString("0", CultureInfo.InvariantCulture)
                        + " mm/s by MOTOR FACTS — the motor's max RPM; speeds above it are not testable)");

                // The FFVel line is printed only when limits are known, because it shows the
                // current value.
                if (!double.IsNaN(v.SuggestedFFVel) && lim != null)
                    b.AppendLine("   suggested ch" + ch + "->FFVel=" + v.SuggestedFFVel.ToString("0.######", CultureInfo.InvariantCulture)
                        + "  (now " + lim.FFVel.ToString("0.######", CultureInfo.InvariantCulture)
                        + ") — a CORRECTION toward the right value from 10 Hz samples, not a measurement of it. "
                        + "SHEPHERD identifies this axis's drag directly from 90 µs captures at several positions and speeds, and reports how well it knows the answer.");
                if (!double.IsNaN(v.SuggestedFFVel) && v.FFVelClamped)
                    b.AppendLine("   (FFVel step clamped to ±"
                        + (15.0).ToString("0", CultureInfo.InvariantCulture)
                        + "% per apply — the measurement asked for more; apply, re-run, let it converge in steps)");
                if (v.FFVelNote.Length > 0) b.AppendLine("   " + v.FFVelNote);
                if (!double.IsNaN(v.SuggestedMaxVelMmS))
                    b.AppendLine("   suggested jog/MaxVel ≈ " + v.SuggestedMaxVelMmS.ToString("0", CultureInfo.InvariantCulture) + " mm/s");
                if (!double.IsNaN(_stutter[a]))
                {
                    // A largest advance of 2× the median or more counts as a stutter.
                    if (_stutter[a] >= 2.0)
                        b.AppendLine("   ⚠ command profile STUTTERED (max advance "
                            + _stutter[a].ToString("0.0", CultureInfo.InvariantCulture)
                            + "× median) — the commanded motion itself hesitated; software, not mechanics.");
                    else
                        b.AppendLine("   command profile smooth (max advance "
                            + _stutter[a].ToString("0.0", CultureInfo.InvariantCulture)
                            + "× median) — if the axis still LOOKS jerky, the slack is mechanical (belt/rack between motor and axis; the encoder cannot see it).");
                }

                int sl = _cfg.HomeSlaveCh[a];
                if (sl >= 0 && _slavePeak[a] > 0)
                {
                    // The axis's own largest peak over its swings, ignoring NaN.
                    double primaryPeak = 0; for (int i = 0; i < 3; i++) if (!double.IsNaN(_peak[a][i]) && _peak[a][i] > primaryPeak) primaryPeak = _peak[a][i];
                    b.Append("   gantry slave ch").Append(sl).Append(": peak ").Append(_slavePeak[a].ToString("0", CultureInfo.InvariantCulture)).Append(" counts");
                    if (lim != null && !double.IsNaN(lim.MaxFollowingError) && lim.MaxFollowingError > 0)
                        b.Append(" (").Append((100.0 * _slavePeak[a] / lim.MaxFollowingError).ToString("0", CultureInfo.InvariantCulture)).Append("% of limit)");
                    b.AppendLine();
                    // The sides count as uneven when either exceeds twice the other plus 10
                    // counts: 40 and 95 warn (95 > 90), while 40 and 85 do not.
                    if (_slavePeak[a] > 2.0 * primaryPeak + 10 || primaryPeak > 2.0 * _slavePeak[a] + 10)
                        b.AppendLine("   ⚠ the two sides of this gantry work very UNEVENLY — matches a visible double-move. Check for racking/binding on the harder-working side.");
                }
            }
            _report = b.ToString();

            // Each non-empty report line also goes to the startup log.
            foreach (var line in _report.Split('\n'))
            {
                string t = line.Trim();
                if (t.Length > 0) StartupLog.Write("axis tune: " + t);
            }

            // Any remaining suggestion shows APPLY and picks the headline.
            bool anySugg = false;
            for (int a = 0; a < 3; a++)
                if (!double.IsNaN(_sugVel[a]) || !double.IsNaN(_sugFF[a]) || !double.IsNaN(_sugVelCounts[a])) anySugg = true;
            EnterStep3(_auto
                ? (anySugg ? "HANDS-OFF TUNE DONE — journal changes are live. Some suggestions remain (pass cap or a veto stopped further changes); APPLY writes those too if you agree."
                           : "HANDS-OFF TUNE DONE — every change in the journal is already applied and live. "
                             + "The last pass of each axis measured healthy with nothing left to change.")
                : (anySugg ? "Done. Nothing changed yet — APPLY SUGGESTIONS writes these values and re-runs INIT for you."
                           : "Done. Nothing changed on the machine — and nothing needs to: this configuration measures healthy."));
            _bApply.Visible = anySugg;
        }

        // ---- APPLY -----------------------------------------------------------------------------

        // The init program behind MCode 11.
        private string InitFilePath()
        {
            // Relative file names resolve against the C programs folder; with no MCode 11 or an
            // empty file name the result is null, and every FFVel or Vel apply then reports the
            // program as not found.
            var mc = _cfg.FindMcode(11);
            string f = mc != null ? (mc.File ?? "").Trim() : "";
            if (f.Length == 0) return null;
            return Path.IsPathRooted(f) ? f : Path.Combine(_cfg.CProgramsDir, f);
        }

        // ---- the chained-FFVel ledger -------------------------------------------------------
        private string FFHistoryPath { get { return Path.Combine(_cfg.DataDir, "TuneFFVelHistory.txt"); } }

        private List<AxisTuneMath.FFHistoryEntry> ReadFFHistory(int channel)
        {
            try
            {
                // A missing or unreadable ledger yields an empty history, which ConcludeAxis
                // treats as no previous apply.
                if (!File.Exists(FFHistoryPath)) return new List<AxisTuneMath.FFHistoryEntry>();
                return AxisTuneMath.FFHistory(File.ReadAllText(FFHistoryPath), channel);
            }
            catch { return new List<AxisTuneMath.FFHistoryEntry>(); }
        }

        // One written apply = one row; never written on a failure path.
        private void AppendFFHistory(int channel, double oldV, double newV, double mis, bool revert)
        {
            try
            {
                // Each apply appends one CRLF-terminated row carrying the mode and the revert
                // flag; write failures are ignored.
                File.AppendAllText(FFHistoryPath, AxisTuneMath.FFHistoryLine(
                    channel, oldV, newV, mis, _auto, revert, DateTime.Now) + "\r\n");
            }
            catch { }
        }

        private void ApplyOneAxis(int a, string full, StringBuilder did)
        {
            // Speed: the suggested speed becomes both the jog speed and MaxVel.
            if (!double.IsNaN(_sugVel[a]))
            {
                // mm/s to in/s: 65 mm/s is about 2.56 in/s, written to both jog speed and MaxVel.
                _cfg.JogSpeed[a] = _sugVel[a] / Units.MmPerInch;
                _cfg.MaxVel[a] = _sugVel[a] / Units.MmPerInch;
                _cfg.SaveOverrides();
                did.AppendLine("applied " + HelmSettings.AxisNames[a] + " jog/MaxVel = "
                    + _sugVel[a].ToString("0", CultureInfo.InvariantCulture) + " mm/s");
            }

            // FFVel: replaced in place in the init program, with a backup and a ledger row.
            if (!double.IsNaN(_sugFF[a]))
            {
                if (full == null || !File.Exists(full))
                    did.AppendLine("FFVel NOT applied (init program not found)");
                else
                {
                    // old is the FFVel currently in the init file for this channel; it is NaN when
                    // parsing fails or the channel is absent.
                    var src = File.ReadAllText(full);
                    int ch = _cfg.AxisChannel[a];
                    double old = double.NaN;
                    try
                    {
                        var cur = KMotionImport.ParseServoLimits(src);
                        KMotionImport.ServoLimits lim;
                        if (cur.TryGetValue(ch, out lim)) old = lim.FFVel;
                    }
                    catch { }
                    var history = ReadFFHistory(ch);
                    // The chain combines the ledger with the current and new values; FFWalk
                    // reports whether it broke, along with a text for it.
                    var chainResult = AxisTuneMath.FFChain(history, old, _sugFF[a]);
                    string chainable;
                    bool chainBroke = AxisTuneMath.FFWalk(chainResult, out chainable);
                    // In hands-off mode a broken chain blocks a non-revert write and locks FFVel
                    // for the run; otherwise the value is written and the warning follows it.
                    if (chainBroke && _auto && !_ffIsRevert[a])
                    {
                        // Walk alarm: hold this axis's FFVel for the rest of the run.
                        did.AppendLine("⚠ ch" + ch + "->FFVel NOT applied — " + chainable);
                        _ffLocked[a] = true;
                    }
                    else
                    {
                        // A null result means no FFVel line for this channel was found, and
                        // nothing is written.
                        var newSrc = AxisTuneMath.ReplaceFFVel(src, ch, _sugFF[a]);
                        if (newSrc == null)
                            did.AppendLine("FFVel NOT applied (ch" + ch + "->FFVel line not found)");
                        else
                        {
                            // One backup per minute: the name carries month, day, hour and minute,
                            // and an existing backup for that minute is left untouched, so the
                            // earliest copy is kept.
                            string bak = full + ".tune" + DateTime.Now.ToString("MMddHHmm",
                                CultureInfo.InvariantCulture) + ".bak";
                            if (!File.Exists(bak)) File.Copy(full, bak, true);
                            File.WriteAllText(full, newSrc);
                            // The ledger row is written only after the file write has succeeded.
                            AppendFFHistory(ch, old, _sugFF[a], _ffMisAtSuggest[a], _ffIsRevert[a]);
                            did.AppendLine("applied ch" + ch + "->FFVel = " + _sugFF[a].ToString("0.######", CultureInfo.InvariantCulture)
                                + (_ffIsRevert[a] ? "  (REVERT — the last value measured worse)" : "")
                                + "  (backup " + Path.GetFileName(bak) + ")");
                            if (chainBroke) did.AppendLine("⚠ " + chainable);
                        }
                    }
                }
            }

            // ---- Vel (counts/s), written for the axis channel and its gantry slave. ----
            if (!double.IsNaN(_sugVelCounts[a]))
            {
                if (full == null || !File.Exists(full))
                    did.AppendLine("Vel NOT applied (init program not found)");
                else
                {
                    var channels = new List<int> { _cfg.AxisChannel[a] };
                    int vSlave = _cfg.HomeSlaveCh[a];
                    if (vSlave >= 0) channels.Add(vSlave);
                    foreach (int ch in channels)
                    {
                        // The file is read again for each channel, so the slave's write builds on
                        // the axis channel's write.
                        var newSrc = AxisTuneMath.ReplaceVel(File.ReadAllText(full), ch, _sugVelCounts[a]);
                        if (newSrc == null)
                            did.AppendLine("Vel NOT applied (ch" + ch + "->Vel line not found)");
                        else
                        {
                            string bak = full + ".tune" + DateTime.Now.ToString("MMddHHmm",
                                CultureInfo.InvariantCulture) + ".bak";
                            if (!File.Exists(bak)) File.Copy(full, bak, true);
                            File.WriteAllText(full, newSrc);
                            did.AppendLine("applied ch" + ch + "->Vel = "
                                + _sugVelCounts[a].ToString("0", CultureInfo.InvariantCulture) + " counts/s");
                        }
                    }
                }
            }
        }

        // Refresh the servo-limit model from the init program after an apply, so the report
        // reads the values that are really loaded.
        private void RefreshLims(string full)
        {
            try
            {
                if (full == null || !File.Exists(full)) return;
                // A parse failure leaves the previous map in place.
                var fresh = KMotionImport.ParseServoLimits(File.ReadAllText(full));
                _lims.Clear();
                foreach (var kv in fresh) _lims[kv.Key] = kv.Value;
            }
            catch { /* a stale model is the previous behavior, not a new failure */ }
        }

        // Re-run INIT and wait for the machine to settle.
        private bool RunInitAndWait()
        {
            // Same MCode 11 as the init program; with no action, or an invocation that throws, it
            // returns false without changing state.
            var mc = _cfg.FindMcode(11);
            if (mc == null) return false;
            try { _k.InvokeAction(mc.Index); } catch { return false; }
            // Tick now waits for 15 settled ticks before the next stroke.
            _st = St.WaitInit;
            _phaseTick = 0; _initOkTicks = 0;
            _lLive.Text = "applying · INIT running…";
            return true;
        }

        // HANDS-OFF: apply the axis's values, re-INIT, and go straight into the next pass.
        private void ApplyAxisAuto(int a)
        {
            var did = new StringBuilder();
            string full = InitFilePath();
            // The FFVel in place before this apply, for a later revert.
            if (!double.IsNaN(_sugFF[a]) && !_ffIsRevert[a])
            {
                // The loaded FFVel is saved only for a new, non-revert FFVel apply; AutoAxisDone
                // reverts to it if the next pass has no genuine cruise.
                _ffAutoOld[a] = _lims.TryGetValue(_cfg.AxisChannel[a], out var curLim) ? curLim.FFVel : double.NaN;
            }
            // An exception stops the apply partway, and its message is logged like the other
            // lines.
            try { ApplyOneAxis(a, full, did); }
            catch (Exception ex) { did.AppendLine("apply stopped: " + ex.Message); }
            // Wiring is pushed again after the files change; failures are ignored.
            try { _k.ReapplyWiring(); }
            catch { }
            foreach (var l in did.ToString().Split('\n'))
                if (l.Trim().Length > 0)
                {
                    StartupLog.Write("axis tune: " + l.Trim());
                    // Warnings and refusals also go into the journal.
                    if (l.Contains("⚠") || l.Contains("NOT applied"))
                        _autoLog.AppendLine("   " + l.Trim());
                }
            // Limits are refreshed before the reset, so the next pass concludes against the values
            // just written.
            RefreshLims(full);
            ResetAxisData(a);                // fresh measurement, fresh decision
            _speedIx = 0;
            // The apply consumes a pass.
            _pass++;
            if (!RunInitAndWait()) Abort("cannot re-run INIT (no INIT action configured)");
        }

        private void ApplySuggestions()
        {
            // Works only in Done and only once; an aborted run cannot apply.
            if (_applied || _st != St.Done) return;
            var did = new StringBuilder();
            string full = InitFilePath();
            try
            {
                for (int a = 0; a < 3; a++) ApplyOneAxis(a, full, did);
                try { _k.ReapplyWiring(); }
                catch { }
                var mc = _cfg.FindMcode(11);
                // INIT is started but not waited for.
                if (mc != null) { _k.InvokeAction(mc.Index); did.AppendLine("INIT re-run — values are live"); }
                RefreshLims(full);
                // Set only when nothing threw, so a failed APPLY can be pressed again.
                _applied = true;
                _bApply.Visible = false;
            }
            catch (Exception ex)
            {
                did.AppendLine("APPLY stopped: " + ex.Message);
            }
            foreach (var l in did.ToString().Split('\n'))
                if (l.Trim().Length > 0) StartupLog.Write("axis tune: " + l.Trim());
            // The apply log is shown below the report.
            _lReport.Text = _report + "\n" + did;
        }

        private void Abort(string why)
        {
            // Every call zeroes all three jogs and restores the envelope, whatever the state.
            for (int a = 0; a < 3; a++) { try { _k.SetAxisJog(a, 0, JogSource.Panel); } catch { } }
            RestoreEnvelope();
            // Only a running test moves to Aborted and shows partial results; Step1, Done and
            // Aborted stay as they are.
            if (_st != St.Step1 && _st != St.Done && _st != St.Aborted)
            {
                _st = St.Aborted;
                StartupLog.Write("axis tune: aborted — " + why);
                EnterStep3("ABORTED (" + why + "). All jogs stopped. Partial results below."
                    + (_auto && _autoLog.Length > 0
                        ? "\n\nHANDS-OFF JOURNAL — these changes were ALREADY APPLIED and stay live:\n"
                          + _autoLog.ToString()
                        : ""));
            }
        }

        // Axis acceleration in mm/s²: the board's Accel converted by the axis's counts per mm,
        // or the configured MaxAccel if that is smaller; NaN when neither is known.
        private double AxisAccelMmS2(int ax)
        {
            // Board Accel of 200000 counts/s² at 100 counts/mm is 2000 mm/s², and MaxAccel of 30
            // in/s² is 762 mm/s², so the smaller 762 is used.
            double countsPerMm = _cfg.CountsPerInch[ax] / Units.MmPerInch;
            double mapped = double.NaN;
            if (_lims.TryGetValue(_cfg.AxisChannel[ax], out var lim)
                && !double.IsNaN(lim.Accel) && lim.Accel > 0 && countsPerMm > 0)
                mapped = lim.Accel / countsPerMm;
            double typedRaw = _cfg.MaxAccel[ax] * Units.MmPerInch;   // operator knowledge
            // The configured value counts only when it is above 1 mm/s².
            if (!double.IsNaN(mapped) && typedRaw > 1.0) return Math.Min(mapped, typedRaw);
            if (!double.IsNaN(mapped)) return mapped;
            if (typedRaw > 1.0) return typedRaw;
            return double.NaN;
        }
    }
}
