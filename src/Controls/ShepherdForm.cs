/*
 * Runs single-button servo commissioning on a WinForms screen: an intake on the worker thread
 * builds per-axis plans, an AutopilotEngine runs them against a real or simulated rig, and
 * captures, parameter writes, swings and journal entries come back to the UI thread through
 * BeginInvoke. The worker blocks in Ask on a ManualResetEvent while the UI thread shows a gate
 * card, and a button click or AbortRun sets the answer and releases it. OnTick polls the engine
 * for its stage and per-axis results, and RefreshButtons works out which buttons show from the
 * worker thread's state, a Done engine and the _applied flag. After a Done run, ApplyResults
 * writes counts and speeds to the settings, patches or generates an init file, and re-runs M-code
 * 11. A separate wiggle-watch thread shares the journal field and the journal box but never the
 * engine.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// The SHEPHERD — single-button commissioning. It asks a short intake
    /// (starting point, which axes, gantry pairs, travel, centre and clear the
    /// machine) and then runs the state machine in <see cref="AutopilotEngine"/>,
    /// which asks the operator its measurement gates through this screen. Every
    /// decision it makes is written to the journal.
    /// </summary>
    public sealed class ShepherdForm : FeatureScreenBase
    {
        /// <summary>
        /// Null selects simulation throughout: IntakeAndRun builds a simulated rig, APPLY and the
        /// floor jog stay unavailable, and WigglePlan builds its own model.
        /// </summary>
        private readonly KflopController _k;
        private readonly HelmSettings _cfg;
        /// <summary>
        /// Both host callbacks are replaced by no-ops in the constructor when null, so the handlers
        /// call them without checks.
        /// </summary>
        private readonly Action _openAxisTune;
        private readonly Action<int> _invokeAction;

        private HelmButton _lMode, _lStage, _lState, _lAxes, _lHint;
        private HelmButton _bStart, _bAbort, _bApply, _bTune, _bGuide, _bExplain;
        /// <summary>
        /// Up to four choice buttons on the gate card; RenderGate shows one per label of the
        /// current gate and hides the rest.
        /// </summary>
        private readonly HelmButton[] _cBtns = new HelmButton[4];
        private Panel _card;
        private HelmButton _cTitle, _cBody;
        private TextBox _cNumber;
        private HelmButton _cNumberOk, _cJogUp, _cJogDown;
        private TextBox _journalBox;

        /// <summary>
        /// Set on the worker thread in IntakeAndRun and read on the UI thread by OnTick,
        /// RefreshButtons and ApplyResults; it stays after the run ends so the results remain on
        /// screen and APPLY can use them.
        /// </summary>
        private AutopilotEngine _engine;

        /// <summary>
        /// The observed rig the engine drives; ReadWiring reads channel parameters back from it at
        /// APPLY time when no init file exists yet.
        /// </summary>
        private IShepherdRig _rig;
        private ShepherdJournal _journal;
        /// <summary>
        /// Cleared by each StartAutopilot and set only when ApplyResults finishes without an
        /// exception, so one run's results are offered for APPLY until they are written once.
        /// </summary>
        private volatile bool _applied;
        /// <summary>
        /// The intake-and-run thread; EngineActive is derived from it, and OnTick clears it once
        /// the thread has died.
        /// </summary>
        private Thread _worker;

        // ---- the gate the user answers (marshalled to the UI thread) ----
        private readonly ManualResetEvent _gateEvent = new ManualResetEvent(false);
        /// <summary>
        /// Written by the worker in Ask and read on the UI thread by RenderGate, AnswerGate and
        /// FloorJog; null means no gate is open.
        /// </summary>
        private ShepherdGate _gate;
        /// <summary>
        /// Written by the UI thread (or AbortRun) before the event is set and read by the worker
        /// after WaitOne returns; a null answer becomes "abort".
        /// </summary>
        private string _gateAnswer;

        // ---- floor jog while the TUNE FLOOR range is open ----
        private TuneFloorHold _floorHold;

        // ---- what "EXPLAIN" shows — the knowledge key of the last journal
        // ---- entry that carried one ----
        private string _lastKnowledge = "capture";
        /// <summary>
        /// The chart and the bracket plot share the same bounds; only one of them is visible at a
        /// time.
        /// </summary>
        private ShepherdChart _chart;
        private ShepherdStageRail _rail;
        private ShepherdRunStrip _runStrip;
        private ShepherdBracketPlot _plot;               // takes the chart's place once it has swings to show
        /// <summary>
        /// Plans of the current run, kept so CpmmOfLabel can turn a capture label's channel into
        /// counts per millimetre.
        /// </summary>
        private List<AutopilotAxisPlan> _planRef;
        private TextBox _ledgerBox;
        /// <summary>
        /// Last value written per parameter, keyed by name followed by channel (P on channel 3 is
        /// "P3"), so the ledger prints old → new and skips repeats.
        /// </summary>
        private readonly Dictionary<string, double> _lastParam = new Dictionary<string, double>();

        /// <summary>
        /// Design units for the left column, which holds two button columns split by ColGap; the
        /// right column starts 20 units past the left one.
        /// </summary>
        private const double LeftX = 18, LeftW = 542, ColGap = 16;
        private const double BtnW = (LeftW - ColGap) / 2.0;      // 263
        private const double BtnBX = LeftX + BtnW + ColGap;      // 297
        private const double RightX = LeftX + LeftW + 20;        // 580
        /// <summary>
        /// Whatever width DW leaves after RightX, minus a right margin equal to LeftX.
        /// </summary>
        private double RightW => DW - RightX - LeftX;
        private const double BannerW = 300;

        // ---- MANUAL TUNE: the older axis tuner, one screen away, supplied
        // ---- by the host.
        private HelmButton _bManual;
        /// <summary>
        /// Toggles between starting and stopping the cable-hunt watch; its text follows
        /// _wiggleActive.
        /// </summary>
        private HelmButton _bWiggle;
        private Thread _wiggleWorker;
        /// <summary>
        /// Set on the UI thread before the wiggle thread starts and cleared in that thread's
        /// finally; it hides most buttons while true.
        /// </summary>
        private volatile bool _wiggleActive;
        /// <summary>
        /// Polled through a delegate by ShepherdWiggleWatch.Run; setting it asks the watch to end.
        /// </summary>
        private volatile bool _wiggleStop;
        private Action _openManualTune;

        /// <summary>Set by the host: opens the manual axis-tuner.</summary>
        public Action OpenManualTune
        {
            get { return _openManualTune; }
            // The setter refreshes the buttons because MANUAL TUNE only shows once the host has
            // supplied this action.
            set { _openManualTune = value; RefreshButtons(); }
        }

        /// <summary>True while a run is in progress — the single-screen rule.</summary>
        public bool EngineActive
        {
            // Copies the field first because OnTick can null _worker between the null check and
            // IsAlive.
            get { var w = _worker; return w != null && w.IsAlive; }
        }
        /// <summary>True while a run is in progress on a real board.</summary>
        public bool HoldsMachine => EngineActive && _k != null;

        /// <summary>
        /// Builds every control in design units scaled through S and _ux: stage text and buttons on
        /// the left, rail, journal, run strip, chart/plot and ledger stacked on the right, and a
        /// gate card created last over the top of the right column.
        /// </summary>
        public ShepherdForm(KflopController k, HelmSettings cfg, Rectangle bounds,
            Action<string> log, Action openAxisTune, Func<string> initText,
            Action<int> invokeAction)
            : base("SHEPHERD", "the machine tunes itself — you hold the E-STOP", bounds, log, 200, 300)
        {
            _k = k; _cfg = cfg;
            _openAxisTune = openAxisTune ?? (() => { });
            _invokeAction = invokeAction ?? (_ => { });  // M-code invoke, to re-run INIT after APPLY

            // The banner reads LIVE only when a controller exists and reports Ready; other paths
            // in this screen test only for a non-null controller.
            bool live = _k != null && _k.Ready;
            _lMode = Lbl(live ? "LIVE — KFLOP CONNECTED" : "SIMULATION — no board, safe to explore",
                HeaderRightX, 14, BannerW, 26, 12f,
                live ? Theme.RunGreenLight : Theme.Amber, 700, 1f, HAlign.Right, false, null);
            _lMode.BringToFront();

            _lStage = Lbl("READY", LeftX, 60, LeftW, 32, 18f, Theme.TextPrimary, 700, 1f, HAlign.Left, true, null);
            // Wrap breaks the text at 62 columns so it fits the label width.
            _lState = Lbl(Wrap("The Autopilot takes a wired machine from zero PID to tuned, quiet and speed-proven — measuring after every adjustment. Start when the machine is powered and you are beside it.", 62),
                LeftX, 100, LeftW, 124, 11.5f, Theme.TextMutedC, 400, 0.5f, HAlign.Left, false, null);
            _lAxes = Lbl("", LeftX, 236, LeftW, DH - 520, 11.5f, Theme.TextSecondary, 400, 0.5f, HAlign.Left, false, null);

            // Buttons sit in two columns, LeftX and BtnBX, on rows measured up from the bottom
            // edge: DH-268, DH-204, DH-140 and DH-84.
            _bManual = Btn("MANUAL TUNE", LeftX, DH - 268, BtnW, 52, 12f, "grey", null);
            _bManual.Click += (o, a) => _openManualTune?.Invoke();
            _bWiggle = Btn("WIGGLE WATCH — CABLE HUNT", BtnBX, DH - 268, BtnW, 52, 11f, "grey", null);
            _bWiggle.Click += (o, a) => ToggleWiggleWatch();
            _bStart = Btn("START AUTOPILOT", LeftX, DH - 204, BtnW, 52, 14f, "green", null);
            _bStart.Click += (o, a) => StartAutopilot();
            _bAbort = Btn("ABORT — STOP EVERYTHING", LeftX, DH - 140, BtnW, 44, 12f, "amber", null);
            _bAbort.Click += (o, a) => AbortRun();
            _bApply = Btn("APPLY RESULTS", BtnBX, DH - 204, BtnW, 52, 13f, "green", null);
            _bApply.Click += (o, a) => ApplyResults();
            _bTune = Btn("AXIS TUNE (MEASURED)", LeftX, DH - 84, BtnW, 40, 11f, "grey", null);
            _bTune.Click += (o, a) => _openAxisTune();
            _bGuide = Btn("NEW MACHINE? — THE GUIDE", BtnBX, DH - 84, BtnW, 40, 11f, "grey", null);
            _bGuide.Click += (o, a) =>
            {
                // The guide is modal and is disposed as soon as it closes.
                using (var guide = new ShepherdGuideForm(_ux)) guide.ShowDialog(this);
            };
            _bExplain = Btn("EXPLAIN THE LAST STEP", BtnBX, DH - 140, BtnW, 44, 11f, "grey", null);
            // EXPLAIN opens whichever knowledge key the journal most recently carried, starting
            // from "capture" before any entry arrives.
            _bExplain.Click += (o, a) => ShowKnowledge(_lastKnowledge);

            // The stage rail runs along the top of the right column, at the same height as the
            // stage label on the left.
            _rail = new ShepherdStageRail
            {
                Name = "shepherdRail", Ux = _ux,
                Bounds = new Rectangle(S(RightX), S(60), S(RightW), S(34))
            };
            Controls.Add(_rail);
            // The journal fills the space between the rail and the run strip; its height shrinks
            // or grows with DH.
            _journalBox = new TextBox
            {
                Name = "shepherdJournal", Multiline = true, ReadOnly = true,
                ScrollBars = ScrollBars.Vertical, BackColor = Theme.BgPanelDeep,
                ForeColor = Theme.TextSecondary, BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Consolas", 9.5f * _ux),
                Bounds = new Rectangle(S(RightX), S(102), S(RightW), S(DH - 700))
            };
            Controls.Add(_journalBox);
            // Run strip, chart/plot and ledger are stacked upward from the bottom of the right
            // column at fixed heights.
            _runStrip = new ShepherdRunStrip
            {
                Name = "shepherdRunStrip",
                Bounds = new Rectangle(S(RightX), S(DH - 586), S(RightW), S(172))
            };
            Controls.Add(_runStrip);
            _chart = new ShepherdChart
            {
                Name = "shepherdChart",
                Bounds = new Rectangle(S(RightX), S(DH - 404), S(RightW), S(228))
            };
            Controls.Add(_chart);
            // Starts hidden; the OnSwing handler swaps it in for the chart once it has data.
            _plot = new ShepherdBracketPlot
            {
                Name = "shepherdBracketPlot",
                Bounds = new Rectangle(S(RightX), S(DH - 404), S(RightW), S(228)),
                Visible = false
            };
            Controls.Add(_plot);
            _ledgerBox = new TextBox
            {
                Name = "shepherdLedger", Multiline = true, ReadOnly = true,
                ScrollBars = ScrollBars.Vertical, BackColor = Theme.BgPanelDeep,
                ForeColor = Theme.TextMutedC, BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Consolas", 8.5f * _ux),
                Bounds = new Rectangle(S(RightX), S(DH - 168), S(RightW), S(120))
            };
            Controls.Add(_ledgerBox);

            // The gate card covers the rail and upper journal while a question is open;
            // BringToFront keeps it above the controls added before it.
            _card = new Panel
            {
                BackColor = Theme.BgPanelDeep,
                Bounds = new Rectangle(S(RightX), S(60), S(RightW), S(330)),
                Visible = false
            };
            Controls.Add(_card);
            _card.BringToFront();
            _cTitle = Lbl("", ColGap, 12, RightW - 32, 30, 15f, Theme.Amber, 700, 1f, HAlign.Left, true, _card);
            _cBody = Lbl("", ColGap, 52, RightW - 32, 150, 12f, Theme.TextSecondary, 400, 0.5f, HAlign.Left, false, _card);
            // Choice buttons sit at x = 16 + i·232, so 16, 248, 480 and 712, each 220 wide; the
            // first is green as the leading choice.
            for (int i = 0; i < 4; i++)
            {
                var b = Btn("", 16 + i * 232, 240, 220, 52, 12f, i == 0 ? "green" : "grey", _card);
                // A C# for loop shares one variable across iterations, so each click handler needs
                // its own copy of the index or every button would answer with 4.
                int idx = i;
                b.Click += (o, a) => AnswerGate(idx);
                b.Visible = false;
                _cBtns[i] = b;
            }
            // Numeric entry for gates that want a number; it is shown in place of the choice
            // buttons.
            _cNumber = new TextBox
            {
                BackColor = Theme.BgControl, ForeColor = Theme.TextPrimary,
                BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 14f * _ux),
                Bounds = new Rectangle(S(ColGap), S(244), S(220), S(40)),
                Visible = false
            };
            _card.Controls.Add(_cNumber);
            _cNumberOk = Btn("OK", 252, 240, 120, 52, 13f, "green", _card);
            _cNumberOk.Visible = false;
            // OK passes the trimmed text as typed and releases the worker; parsing and range
            // checks happen in the code that asked, for example the travel question in
            // IntakeQuestions.
            _cNumberOk.Click += (o, a) => { _gateAnswer = _cNumber.Text.Trim(); _gateEvent.Set(); };
            // Hold-to-jog: pressing starts the floor jog up or down and releasing sends 0, which
            // stops it.
            _cJogUp = Btn("▲ UP", 750, 240, 150, 52, 12f, "grey", _card);
            _cJogDown = Btn("▼ DOWN", 916, 240, 150, 52, 12f, "grey", _card);
            _cJogUp.Visible = _cJogDown.Visible = false;
            _cJogUp.MouseDown += (o, a) => FloorJog(1);
            _cJogUp.MouseUp += (o, a) => FloorJog(0);
            _cJogDown.MouseDown += (o, a) => FloorJog(-1);
            _cJogDown.MouseUp += (o, a) => FloorJog(0);

            _lHint = Lbl("", RightX, DH - 44, RightW, 24, 9.5f, Theme.TextMutedC, 400, 0.5f, HAlign.Left, false, null);

            // The form refuses to close while the worker thread is alive, since the worker may be
            // blocked waiting for an answer from this screen.
            FormClosing += (s, e) =>
            {
                if (EngineActive)
                {
                    e.Cancel = true;
                    FlashHint("ABORT the Autopilot before leaving this screen.");
                }
            };
            RefreshButtons();
        }

        /// <summary>
        /// Content refresh from the base class only recomputes which buttons show.
        /// </summary>
        protected override void RefreshContent() { RefreshButtons(); }

        protected override void OnTick()
        {
            // Reads the field once so a concurrent assignment from the worker cannot change the
            // engine mid-tick.
            var engine = _engine;
            if (engine != null)
            {
                // The stage text prefers the engine's StageNow and falls back to the upper-case
                // state name; Failed and Aborted show amber, Done shows green.
                SetLabel(_lStage,
                    engine.StageNow.Length > 0 ? engine.StageNow : engine.State.ToString().ToUpperInvariant(),
                    engine.State == AutopilotState.Failed || engine.State == AutopilotState.Aborted ? Theme.Amber
                    : engine.State == AutopilotState.Done ? Theme.RunGreenLight : Theme.TextPrimary);
                _rail.SetStage(engine.StageNow, engine.State);
                var sb = new StringBuilder();
                // One block per axis result: tuned values when Ok, otherwise the failure reason,
                // otherwise "working…"; NaN and non-positive figures are left out.
                foreach (var r in engine.Results)
                {
                    sb.Append(r.Name).Append("  ch").Append(r.Ch);
                    if (r.SlaveCh >= 0) sb.Append("+").Append(r.SlaveCh).Append(" (gantry)");
                    if (r.Ok)
                    {
                        sb.Append("   TUNED  P ").Append(F(r.P)).Append("  D ").Append(F(r.D))
                          .Append("  rest ").Append(F(r.RestAmpCounts)).Append(" cts");
                        if (!double.IsNaN(r.RestOutAcRms))
                            sb.Append("  out AC ").Append(F(r.RestOutAcRms));
                        // Speed is shown in mm/s only when counts per mm is known and above 1: a
                        // Vel of 50000 counts/s with 500 counts/mm prints 100 mm/s.
                        if (r.Vel > 0 && !double.IsNaN(r.CountsPerMm) && r.CountsPerMm > 1)
                            sb.Append('\n').Append("   speed ").Append(F(r.Vel / r.CountsPerMm)).Append(" mm/s")
                              .Append(r.RampLimited ? " (ramp-limited)" : "");
                        if (!double.IsNaN(r.FFVel) && r.FFVel > 0)
                            sb.Append('\n').Append("   FFVel ").Append(Units.Num(Math.Round(r.FFVel, 7)));
                        if (!double.IsNaN(r.FFAccel) && r.FFAccel > 0)
                            sb.Append("   FFAccel ").Append(Units.Num(Math.Round(r.FFAccel, 7)));
                        if (!double.IsNaN(r.Accel) && r.Accel > 0 && !double.IsNaN(r.CountsPerMm) && r.CountsPerMm > 1)
                            sb.Append("   ramp ").Append(F(r.Accel / r.CountsPerMm)).Append(" mm/s2");
                        if (!double.IsNaN(r.MaxFollowingError) && r.MaxFollowingError > 0)
                            sb.Append("   trip ").Append(F(r.MaxFollowingError)).Append(" cts");
                        if (r.SpeedLimiter.Length > 0)
                            sb.Append('\n').Append("   ceiling: ").Append(Wrap(r.SpeedLimiter, 58));
                    }
                    else if (r.FailWhy.Length > 0)
                        sb.Append("   ").Append(Wrap(r.FailWhy, 58));
                    else sb.Append("   working…");
                    sb.Append('\n');
                }
                SetLabel(_lAxes, sb.ToString(), Theme.TextSecondary);
            }

            // Picks up the end of a run here as well, because the worker's own refresh in its
            // finally can reach the UI thread before the thread has actually exited.
            if (!EngineActive && _worker != null)
            {
                _worker = null;
                RefreshButtons();
            }
        }

        /// <summary>
        /// Derives every button's visibility from three facts: whether the worker is alive, whether
        /// the wiggle watch is active, and whether a finished Done run has results still to apply.
        /// </summary>
        private void RefreshButtons()
        {
            bool running = EngineActive;
            bool done = _engine != null && _engine.State == AutopilotState.Done && !running;
            bool anyOk = false;
            if (done)
                foreach (var r in _engine.Results) if (r != null && r.Ok) { anyOk = true; break; }

            _bStart.Visible = !running && !_wiggleActive;
            _bAbort.Visible = running;
            // APPLY only when the run produced something to write.
            _bApply.Visible = done && anyOk && !_applied && _k != null && !_wiggleActive;
            _bTune.Visible = !running && !_wiggleActive;
            _bGuide.Visible = !running && !_wiggleActive;
            _bManual.Visible = !running && OpenManualTune != null && !_wiggleActive;
            _bExplain.Visible = true;
            _bWiggle.Visible = !running;
            _bWiggle.Text = _wiggleActive ? "STOP THE WIGGLE WATCH" : "WIGGLE WATCH — CABLE HUNT";
            // The idle READY text is set only before any run has created an engine; afterwards
            // OnTick owns the stage label.
            if (!running && _engine == null)
                SetLabel(_lStage, _k != null ? "READY" : "READY (SIMULATION)", Theme.TextPrimary);
        }

        /// <summary>
        /// A second press while the worker lives is ignored.
        /// </summary>
        private void StartAutopilot()
        {
            if (EngineActive) return;
            _applied = false;
            // Each run gets a fresh journal whose entries are echoed into the on-screen box on the
            // UI thread.
            _journal = new ShepherdJournal(_cfg.DataDir);
            _journal.OnEntry += entry =>
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        // remember the capture the engine committed to last, for EXPLAIN
                        if (entry.Knowledge != null) _lastKnowledge = entry.Knowledge;
                        _journalBox.AppendText("[" + entry.Stage + "]"
                            + (entry.Axis.Length > 0 ? " " + entry.Axis : "") + "  "
                            + entry.Text + Environment.NewLine + Environment.NewLine);
                    }));
                }
                catch { }
            };
            _journalBox.Clear();
            // Every display panel and the ledger history are reset before the new run, with the
            // chart shown and the plot hidden until swings arrive.
            _chart.ShowCapture("", null, double.NaN, double.NaN);
            _plot.Clear();
            _plot.Visible = false;
            _chart.Visible = true;
            _rail.ResetRail();
            _runStrip.Clear();
            _ledgerBox.Clear();
            _lastParam.Clear();
            _ledgerBox.AppendText("PARAMETER LEDGER — every value this run writes (old → new)" + Environment.NewLine);
            // A background thread, so it does not keep the process alive on exit.
            _worker = new Thread(IntakeAndRun) { IsBackground = true, Name = "ShepherdUI" };
            _worker.Start();
            RefreshButtons();
        }

        /// <summary>
        /// Two steps are needed: the engine is told to abort, and any gate the worker is blocked on
        /// is answered "abort", which also cancels an intake that has no engine yet.
        /// </summary>
        private void AbortRun()
        {
            var e = _engine;
            if (e != null) e.Abort();
            // release any gate the worker is waiting on
            _gateAnswer = "abort";
            // A set left over when no gate is waiting does no harm, because Ask resets the event
            // before it opens its next gate.
            _gateEvent.Set();
            FlashHint("aborting — everything rolls back to the entry snapshot…");
        }

        /* -------------------- WIGGLE WATCH: cable-hunt lab -------------------- */

        private void ToggleWiggleWatch()
        {
            // A second press only raises the stop flag; the wiggle thread clears _wiggleActive
            // itself when it ends.
            if (_wiggleActive) { _wiggleStop = true; FlashHint("stopping the wiggle watch…"); return; }
            // No wiggle watch while an Autopilot run is alive.
            if (EngineActive) return;
            IShepherdRig rigUsed;
            var plan = WigglePlan(out rigUsed);
            if (plan == null) { FlashHint("no mapped axis to watch — SETUP → MACHINE first"); return; }

            // Replaces _journal with a new one, so the field then points at the wiggle watch's
            // journal rather than the last run's.
            _journal = new ShepherdJournal(_cfg.DataDir);
            _journal.OnEntry += entry =>
            {
                try
                {
                    BeginInvoke(new Action(() =>
                        _journalBox.AppendText("[" + entry.Stage + "]"
                            + (entry.Axis.Length > 0 ? " " + entry.Axis : "") + "  "
                            + entry.Text + Environment.NewLine + Environment.NewLine)));
                }
                catch { }
            };
            _journalBox.Clear();
            // The stop flag is cleared before the watch is marked active, so a stale stop from the
            // previous watch cannot end this one at once.
            _wiggleStop = false;
            _wiggleActive = true;
            RefreshButtons();
            // Locals are captured so the thread keeps this rig and plan even if another start runs
            // meanwhile.
            var rigRun = rigUsed; var planRun = plan;
            _wiggleWorker = new Thread(() =>
            {
                try { ShepherdWiggleWatch.Run(rigRun, planRun, _journal, () => _wiggleStop, 180); }
                catch (Exception ex) { _log("wiggle watch: " + ex.Message); }
                finally { _wiggleActive = false;
                    try { BeginInvoke((Action)RefreshButtons); } catch { } }
            }) { IsBackground = true, Name = "WiggleWatch" };
            _wiggleWorker.Start();
        }

        /// <summary>Live machine: first mapped axis (a gantry pair preferred),
        /// channel(s) from SETTINGS. Sim: a two-motor gantry with a mirrored
        /// slave and a coupled beam.</summary>
        private AutopilotAxisPlan WigglePlan(out IShepherdRig rig)
        {
            // Chooses the rig and one plan: a coupled simulated gantry without a board, otherwise
            // a KflopShepherdRig on a mapped axis.
            rig = null;
            if (_k == null)
            {
                var sim = new SimShepherdRig();
                var a = sim.Sim.Ch[0]; var b = sim.Sim.Ch[1];
                // Both simulated channels get identical gains and limits, the second is mirrored
                // in encoder sign and input gain and slaved to channel 0, and the two are coupled,
                // then both are enabled.
                a.P = 0.5; a.D = 1.0; a.MaxOutput = 200; a.MaxErr = 350; a.MaxFollowingError = 320;
                b.P = 0.5; b.D = 1.0; b.MaxOutput = 200; b.MaxErr = 350; b.MaxFollowingError = 320;
                b.EncSign = -1; b.InputGain0 = -1; b.MasterAxis = 0; b.SlaveGain = 1.0;
                sim.Sim.CoupleA = 0; sim.Sim.CoupleB = 1;
                sim.Sim.CouplingKs = 5.0; sim.Sim.CouplingCs = 0.01;
                sim.Sim.EnableAxis(0); sim.Sim.EnableAxis(1);
                rig = sim;
                return new AutopilotAxisPlan { AxisIndex = 1, Name = "Y", Ch = 0, SlaveCh = 1, CountsPerMm = 500 };
            }
            // Prefers the first of X, Y, Z that has both a channel and a slave channel, then falls
            // back to the first with any channel; with none mapped it returns null.
            int i = -1;
            for (int ax = 0; ax < 3; ax++)
                if (_cfg.AxisChannel[ax] >= 0 && _cfg.HomeSlaveCh[ax] >= 0) { i = ax; break; }
            if (i < 0) for (int ax = 0; ax < 3; ax++) if (_cfg.AxisChannel[ax] >= 0) { i = ax; break; }
            if (i < 0) return null;
            rig = new KflopShepherdRig(_k);
            return new AutopilotAxisPlan
            {
                AxisIndex = i,
                Name = i == 0 ? "X" : i == 1 ? "Y" : "Z",
                Ch = _cfg.AxisChannel[i], SlaveCh = _cfg.HomeSlaveCh[i],
                CountsPerMm = _cfg.CountsPerMm[i] > 1 ? _cfg.CountsPerMm[i] : double.NaN,
            };
        }

        /* -------------------- the run -------------------- */

        private void IntakeAndRun()
        {
            // Runs on the worker thread: intake or simulation setup, then the engine's blocking
            // Run; an early return from the intake still passes through the finally.
            try
            {
                List<AutopilotAxisPlan> plans;
                if (_k != null)
                {
                    // On a real board the operator answers the intake before any rig is created,
                    // so cancelling there touches nothing.
                    plans = IntakeQuestions();
                    if (plans == null || plans.Count == 0) return;
                    _rig = Observe(new KflopShepherdRig(_k));
                }
                else
                {
                    // Simulation builds the plans and rig first and then asks the intro gate,
                    // which must come back "go".
                    plans = SimPlan(out _rig);
                    _rig = Observe(_rig);
                    if (Ask(SimIntroGate()) != "go") return;
                }
                // Stored before the engine starts so captures arriving during the run can be
                // scaled by CpmmOfLabel.
                _planRef = plans;
                // Ask is handed to the engine as its gate callback, so the engine blocks this
                // worker thread while the operator answers on the card.
                _engine = new AutopilotEngine(_rig, plans,
                    new AutopilotOptions { QuietIdleArmed = _cfg.QuietIdleEnabled }, _journal, Ask);
                _engine.OnSwing = sw =>
                {
                    try
                    {
                        BeginInvoke(new Action(() =>
                        {
                            _plot.Add(sw);
                            // The plot replaces the chart the first time it holds data; later
                            // swings only add points.
                            if (!_plot.Visible && _plot.HasData)
                            {
                                _plot.Visible = true;
                                _chart.Visible = false;
                            }
                        }));
                    }
                    catch { }
                };
                _engine.Run();
            }
            catch (Exception ex) { _log("shepherd ui: " + ex.Message); }
            finally
            {
                // Any tune-floor hold armed during the run is restored here on every exit path,
                // and the field is cleared first so it is restored once.
                var hold = _floorHold;
                _floorHold = null;
                if (hold != null)
                {
                    try { hold.Restore(); }
                    catch (Exception ex) { _log("shepherd tune floor restore: " + ex.Message); }
                }
                // Refreshes the buttons on the UI thread once the worker is finishing; OnTick
                // makes a second pass after the thread has died.
                BeginInvoke((Action)RefreshButtons);
            }
        }

        /// <summary>
        /// Wraps a rig so each capture updates the chart and run strip and each parameter write
        /// lands in the ledger, both marshalled to the UI thread.
        /// </summary>
        private IShepherdRig Observe(IShepherdRig real)
        {
            return new ObservedRig(real,
                (label, cap, kill) =>
                {
                    try
                    {
                        BeginInvoke(new Action(() =>
                        {
                            _chart.ShowCapture(label, cap, kill, CpmmOfLabel(label));
                            _runStrip.AddCapture(label, cap, kill);
                        }));
                    }
                    catch { }
                },
                (ch, name, v) =>
                {
                    try { BeginInvoke(new Action(() => LedgerWrite(ch, name, v))); }
                    catch { }
                });
        }

        /// <summary>
        /// Finds the first "ch" in the label and reads the digits after it as a channel, then
        /// returns that plan's counts per mm, matching master or slave.
        /// </summary>
        private double CpmmOfLabel(string label)
        {
            var plans = _planRef;
            if (plans == null || label == null) return double.NaN;
            int at = label.IndexOf("ch", StringComparison.Ordinal);
            if (at < 0) return double.NaN;
            int ch = -1;
            // Digits accumulate left to right: "ch12" gives 1, then 1·10 + 2 = 12; with no digit
            // after "ch" the channel stays -1 and the result is NaN.
            for (int i = at + 2; i < label.Length && char.IsDigit(label[i]); i++)
                ch = (ch < 0 ? 0 : ch * 10) + (label[i] - '0');
            if (ch < 0) return double.NaN;
            foreach (var p in plans)
                if (p.Ch == ch || p.SlaveCh == ch) return p.CountsPerMm;
            return double.NaN;
        }

        /// <summary>
        /// Runs on the UI thread for each parameter write and always records the new value, but
        /// prints a line only for first writes and changes above 1e-12.
        /// </summary>
        private void LedgerWrite(int ch, string name, double v)
        {
            string key = name + ch;
            double old;
            bool had = _lastParam.TryGetValue(key, out old);
            _lastParam[key] = v;
            if (had && Math.Abs(old - v) < 1e-12) return;
            var inv = CultureInfo.InvariantCulture;
            // A first write prints "→ v", a change prints "old  →  new", both with up to six
            // decimals in invariant culture.
            _ledgerBox.AppendText("ch" + ch + "  " + name.PadRight(18)
                + (had ? old.ToString("0.######", inv) + "  →  " : "→  ")
                + v.ToString("0.######", inv) + Environment.NewLine);
            // Past 20000 characters the ledger keeps only its last 10000, so the box cannot grow
            // without limit during a long run.
            if (_ledgerBox.TextLength > 20000)
                _ledgerBox.Text = _ledgerBox.Text.Substring(_ledgerBox.TextLength - 10000);
        }

        /// <summary>
        /// Asks the starting point, then per mapped axis whether to tune it, how many motors it has
        /// and its travel, then the centring and clear-machine checks; any cancel or refusal
        /// returns null and nothing moves.
        /// </summary>
        private List<AutopilotAxisPlan> IntakeQuestions()
        {
            string start = Ask(new ShepherdGate
            {
                Stage = "INTAKE", Title = "WHAT IS THE STARTING POINT?",
                Body = "FROM SCRATCH is for a machine that has never moved under this controller: PID at zero, no working init program. It probes each motor's feedback sign and direction with half-millimetre moves under a hair-trigger kill before anything else.\nREFINE keeps the current signs and wiring and re-measures gains, hum, feed-forward and speeds.",
                ChoiceKeys = new[] { "scratch", "refine", "abort" },
                ChoiceLabels = new[] { "FROM SCRATCH", "REFINE CURRENT TUNE", "CANCEL" },
            });
            // Any answer other than the two start keys, including "abort" from AbortRun, ends the
            // intake.
            if (start != "scratch" && start != "refine") return null;
            bool fromScratch = start == "scratch";

            var plans = new List<AutopilotAxisPlan>();
            MachineSnapshot snap = null;
            // A failed poll leaves the snapshot null, and every plan then reports Homed false.
            try { if (_k != null) snap = _k.Poll(); } catch { }

            for (int ax = 0; ax < 3; ax++)
            {
                int ch = _cfg.AxisChannel[ax];
                if (ch < 0) continue;
                string name = HelmSettings.AxisNames[ax];
                int slave = _cfg.HomeSlaveCh[ax];
                string pairText = null;
                if (slave >= 0)
                {
                    // Counts per mm comes from counts per inch here: 12700 counts/inch ÷ 25.4 =
                    // 500, and the divergence limit in counts is divided by it to show
                    // millimetres.
                    double cpmm = _cfg.CountsPerInch[ax] / Units.MmPerInch;
                    string limit = cpmm > 1
                        ? F(AutopilotMath.PairDivergenceLimitCounts(cpmm) / cpmm) + " mm"
                        : "a fraction of a millimetre";
                    pairText = name + " = TWO MOTORS: KFLOP channel " + ch + " (master) + channel " + slave
                        + " (slave) — your machine setup declares this gantry pair, so the Shepherd does not ask 'one motor or two' here: it already knows, and it treats the pair as one axis at every step.\nThe protections, spelled out: both sides enable TOGETHER or not at all; the board-side guard compares the two encoders every servo cycle and kills BOTH motors if they diverge more than "
                        + limit
                        + " — even if this PC hangs; the pair is verified moving together before anything fast; and the speed ladder refuses to go faster the moment the slave strains against the master. A FROM-SCRATCH run additionally probes each motor's feedback direction separately with half-millimetre moves under a hair-trigger kill before the pair ever moves as one.\nConfirm this matches the physical machine — a wrongly-declared pair is how gantries get racked.";
                }
                string tune = Ask(new ShepherdGate
                {
                    Stage = "INTAKE",
                    Title = slave >= 0 ? name + ": TWO MOTORS, TUNED AS ONE?" : "TUNE THE " + name + " AXIS?",
                    Body = (pairText ?? name + " = KFLOP channel " + ch + ".") + "\nSkip axes you do not want touched today.",
                    ChoiceKeys = new[] { "yes", "skip", "abort" },
                    ChoiceLabels = new[] { "TUNE " + name, "SKIP " + name, "CANCEL" },
                });
                // "skip" and any other answer except "yes" move on to the next axis; only "abort"
                // cancels the whole intake.
                if (tune == "abort") return null;
                if (tune != "yes") continue;

                // An axis with no declared slave must be confirmed as single-motor; answering
                // "two" shows the declare-the-slave gate and ends the intake.
                if (slave < 0)
                {
                    string motors = Ask(new ShepherdGate
                    {
                        Stage = "INTAKE", Title = name + ": ONE MOTOR OR TWO?",
                        Body = "Look at the machine, not the config: is the " + name + " axis physically driven by TWO motors (one on each side of a gantry beam)?\nAn undeclared second motor is exactly how gantries get twisted — the Shepherd refuses to run one.",
                        ChoiceKeys = new[] { "one", "two", "abort" },
                        ChoiceLabels = new[] { "ONE MOTOR", "TWO MOTORS", "CANCEL" },
                    });
                    if (motors == "abort") return null;
                    if (motors == "two")
                    {
                        Ask(new ShepherdGate
                        {
                            Stage = "INTAKE", Title = "DECLARE THE SLAVE FIRST",
                            Body = name + " has two motors but no slave channel is configured. Open SETTINGS → HOMING and set SLAVE CH for " + name + " to the second motor's KFLOP channel, then start the Autopilot again. It will not move a two-motor axis it cannot guard as a pair.",
                            ChoiceKeys = new[] { "ok" },
                            ChoiceLabels = new[] { "UNDERSTOOD" },
                        });
                        return null;
                    }
                }

                // Z (index 2) is marked vertical; counts per mm of 1 or less becomes NaN.
                var plan = new AutopilotAxisPlan
                {
                    AxisIndex = ax, Name = name, Ch = ch, SlaveCh = slave, FromScratch = fromScratch,
                    CountsPerMm = _cfg.CountsPerMm[ax] > 1 ? _cfg.CountsPerMm[ax] : double.NaN,
                    IsVertical = ax == 2,
                };
                // Motor ceiling in counts per second is rpm ÷ 60 × counts per rev: 3000 rpm at
                // 4000 counts/rev gives 200000 counts/s.
                if (_cfg.MotorMaxRpm[ax] > 0 && _cfg.MotorCountsPerRev[ax] > 0)
                    plan.MotorCeilCountsPerSec = _cfg.MotorMaxRpm[ax] / 60.0 * _cfg.MotorCountsPerRev[ax];
                plan.Homed = snap != null && snap.Homed[ax];
                // With soft limits set, travel is their span; for Z on a board, a bed floor above
                // the soft minimum raises the low limit first, which shortens the travel.
                if (_cfg.SoftLimitAxisSet(ax))
                {
                    plan.LimitLoMm = _cfg.SoftLimitMinMm[ax];
                    plan.LimitHiMm = _cfg.SoftLimitMaxMm[ax];
                    if (ax == 2 && _k != null)
                    {
                        double floor = _k.ZBedFloorMachMm();
                        if (!double.IsNaN(floor) && floor > plan.LimitLoMm) plan.LimitLoMm = floor;
                    }
                    plan.TravelMm = Math.Abs(plan.LimitHiMm - plan.LimitLoMm);
                }
                else
                {
                    // Without soft limits the operator types the travel; text that is not a
                    // number, or a value under 50, cancels the intake.
                    double travel;
                    if (!Units.TryNum(Ask(new ShepherdGate
                    {
                        Stage = "INTAKE", Title = name + ": APPROXIMATE TRAVEL",
                        Body = "No soft limits exist for " + name + " yet, so safety comes from geometry: enter the APPROXIMATE total travel of the axis in millimetres (a tape-measure guess is fine — all commissioning motion stays inside a third of it around centre).",
                        WantsNumber = true,
                    }), out travel) || travel < 50)
                        return null;
                    plan.TravelMm = travel;
                }
                plans.Add(plan);
            }
            // Nothing chosen to tune ends the intake before the centring and clearing questions.
            if (plans.Count == 0) return null;

            if (Ask(new ShepherdGate
            {
                Stage = "INTAKE", Title = "CENTRE EVERY AXIS BY HAND",
                Body = "With drives DISABLED (or power off), physically move every axis being tuned to roughly the MIDDLE of its travel. Centre is the least-risk place: every test move happens around it, far from both ends. Confirm when every axis sits near mid-travel.",
                ChoiceKeys = new[] { "done", "abort" },
                ChoiceLabels = new[] { "ALL AXES CENTRED", "CANCEL" },
            }) != "done") return null;

            if (Ask(new ShepherdGate
            {
                Stage = "INTAKE", Title = "CLEAR THE MACHINE",
                Body = "Nothing on the table, nobody near the axes, tools and clamps away, E-STOP within reach of where you stand. The Autopilot moves the machine on its own from here — your job is to watch and be ready.",
                ChoiceKeys = new[] { "clear", "abort" },
                ChoiceLabels = new[] { "MACHINE CLEAR — GO", "CANCEL" },
            }) != "clear") return null;

            return plans;
        }

        /// <summary>
        /// Intro gate for simulation mode; the run continues only on "go".
        /// </summary>
        private static ShepherdGate SimIntroGate()
        {
            return new ShepherdGate
            {
                Stage = "SIMULATION", Title = "SIMULATED MACHINE",
                Body = "No board is connected, so the Autopilot will commission a PHYSICS MODEL: X (one motor) and a two-motor Y gantry whose slave is deliberately mirrored — you will see the sign probe, the pair lock, the gain ladder and the hum ladder exactly as they run on steel. Nothing here touches a real machine.",
                ChoiceKeys = new[] { "go", "abort" },
                ChoiceLabels = new[] { "RUN THE SIMULATION", "CANCEL" },
            };
        }

        /// <summary>
        /// Simulated machine: encoder noise on channels 0 to 2, channel 1 mirrored and coupled to
        /// channel 0, with X on channel 2 and a Y gantry on channels 0 and 1, both planned from
        /// scratch, homed, 0–400 mm.
        /// </summary>
        private static List<AutopilotAxisPlan> SimPlan(out IShepherdRig rig)
        {
            var sim = new SimShepherdRig();
            sim.Sim.Ch[2].EncNoise = 0.5;
            sim.Sim.Ch[0].EncNoise = 0.5;
            sim.Sim.Ch[1].EncNoise = 0.5;
            sim.Sim.Ch[1].EncSign = -1;
            sim.Sim.CoupleA = 0; sim.Sim.CoupleB = 1;
            sim.Sim.CouplingKs = 5.0; sim.Sim.CouplingCs = 0.01;
            rig = sim;
            return new List<AutopilotAxisPlan>
            {
                new AutopilotAxisPlan { AxisIndex = 0, Name = "X", Ch = 2, SlaveCh = -1, CountsPerMm = 500,
                    TravelMm = 400, FromScratch = true, Homed = true, LimitLoMm = 0, LimitHiMm = 400 },
                new AutopilotAxisPlan { AxisIndex = 1, Name = "Y", Ch = 0, SlaveCh = 1, CountsPerMm = 500,
                    TravelMm = 400, FromScratch = true, Homed = true, LimitLoMm = 0, LimitHiMm = 400 },
            };
        }

        /* -------------------- gates -------------------- */

        private string Ask(ShepherdGate g)
        {
            // Must be called off the UI thread, since the UI thread draws the card and sets the
            // event; the event is reset before the gate is published so an earlier set cannot
            // release this wait.
            _gateEvent.Reset();
            _gate = g;
            _gateAnswer = null;
            // If the card cannot be shown (the window is gone), the gate answers "abort" at once
            // instead of waiting forever.
            try { BeginInvoke((Action)RenderGate); }
            catch { return "abort"; }
            // No timeout: only an answer on the card or AbortRun releases the worker.
            _gateEvent.WaitOne();
            _gate = null;
            // Clearing the gate and re-rendering hides the card until the next question.
            try { BeginInvoke((Action)RenderGate); } catch { }
            return _gateAnswer ?? "abort";
        }

        /// <summary>
        /// Rebuilds the card for the current gate on the UI thread, or hides it when none is open.
        /// </summary>
        private void RenderGate()
        {
            var g = _gate;
            if (g == null) { _card.Visible = false; return; }
            SetLabel(_cTitle, g.Title ?? "", Theme.Amber);
            SetLabel(_cBody, Wrap(g.Body ?? "", 110), Theme.TextSecondary);
            // Number gates show the entry box and OK instead of choices, with the box emptied and
            // focused.
            bool number = g.WantsNumber;
            _cNumber.Visible = number;
            _cNumberOk.Visible = number;
            if (number) { _cNumber.Text = ""; _cNumber.Focus(); }
            for (int i = 0; i < 4; i++)
            {
                // Only as many buttons as the gate has labels show, at most four; a fifth label
                // would not appear.
                bool show = !number && g.ChoiceLabels != null && i < g.ChoiceLabels.Length;
                _cBtns[i].Visible = show;
                if (show) _cBtns[i].Text = g.ChoiceLabels[i];
            }
            // Jog buttons appear only on TUNE FLOOR gates with a real board.
            bool jog = g.Stage == "TUNE FLOOR" && _k != null;
            _cJogUp.Visible = _cJogDown.Visible = jog;
            _card.Visible = true;
            _card.BringToFront();
        }

        /// <summary>
        /// Turns a click on choice button idx into the gate's key; clicks with no open gate or past
        /// the last key are ignored.
        /// </summary>
        private void AnswerGate(int idx)
        {
            var g = _gate;
            if (g == null || g.ChoiceKeys == null || idx >= g.ChoiceKeys.Length) return;
            string key = g.ChoiceKeys[idx];
            if (g.Stage == "TUNE FLOOR")
            {
                // Any answer to a TUNE FLOOR gate stops all jogs first, so the machine is never
                // left moving after the card closes.
                try { if (_k != null) _k.StopAllJogs(); } catch { }
                if (key == "set" && _k != null)
                {
                    try
                    {
                        // The gate's channel picks the axis; an unmapped channel falls back to Z
                        // (index 2).
                        int ax = AxisIndexOf(g.Ch);
                        if (ax < 0) ax = 2;
                        var snap = _k.Poll();
                        double pos = snap != null ? snap.MachPos[ax] : double.NaN;
                        if (!double.IsNaN(pos))
                        {
                            // The hold is created once, with accessors for the soft-limit minimum
                            // and a push to the board, and IntakeAndRun's finally restores it.
                            if (_floorHold == null)
                                _floorHold = new TuneFloorHold(
                                    a => _cfg.SoftLimitMinMm[a],
                                    (a, v) => _cfg.SoftLimitMinMm[a] = v,
                                    () => { try { _k.PushSoftLimits(); } catch { } },
                                    _log);
                            _log("shepherd " + _floorHold.Arm(ax, pos));
                            // The answer carries the position with up to three decimals in
                            // invariant culture, for example "set -42.5".
                            _gateAnswer = "set " + pos.ToString("0.###", CultureInfo.InvariantCulture);
                            _gateEvent.Set();
                            return;
                        }
                        // Without a machine position, or on any error, the gate answers "keep" so
                        // the run continues with the existing floor.
                        _log("shepherd tune floor: no machine position available — answering KEEP");
                        _gateAnswer = "keep";
                        _gateEvent.Set();
                    }
                    catch (Exception ex)
                    {
                        _log("shepherd tune floor: " + ex.Message + " — answering KEEP");
                        _gateAnswer = "keep";
                        _gateEvent.Set();
                    }
                    return;
                }
            }
            _gateAnswer = key;
            _gateEvent.Set();
        }

        /// <summary>
        /// Jogs the gate's axis (Z when none or unmapped) at 5 divided by MmPerInch times dir; a
        /// dir of 0 stops it.
        /// </summary>
        private void FloorJog(int dir)
        {
            var g = _gate;
            if (_k == null) return;
            int ax = g != null ? AxisIndexOf(g.Ch) : 2;
            if (ax < 0) ax = 2;
            try { _k.SetAxisJog(ax, dir * 5.0 / Units.MmPerInch, JogSource.Panel); }
            catch (Exception ex) { _log("shepherd tune floor jog: " + ex.Message); }
        }

        /* -------------------- APPLY -------------------- */

        private void ApplyResults()
        {
            // Works only once per Done run on a real board; every other state returns without
            // writing.
            if (_applied || _engine == null || _engine.State != AutopilotState.Done || _k == null) return;
            var results = _engine.Results;
            var sb = new StringBuilder();
            try
            {
                bool iniChanged = false;
                var inv = CultureInfo.InvariantCulture;
                foreach (var r in results)
                {
                    // Failed results and channels not mapped to an axis are skipped.
                    if (!r.Ok) continue;
                    int ax = AxisIndexOf(r.Ch);
                    if (ax < 0) continue;
                    // Stage-A-only results are still written, with a note asking for homing, soft
                    // limits and another run.
                    if (r.StageAOnly)
                        sb.AppendLine(r.Name + ": STAGE A values (conservative — the axis moves; identification stayed locked: "
                            + r.StageGateWhy + "). Home the machine and set soft limits, then run the Autopilot again.");
                    if (!double.IsNaN(r.CountsPerMm) && r.CountsPerMm > 1)
                    {
                        // Counts per inch are stored: 500 counts/mm × 25.4 = 12700.
                        _cfg.CountsPerInch[ax] = r.CountsPerMm * Units.MmPerInch;
                        iniChanged = true;
                    }
                    if (!double.IsNaN(r.Vel) && r.Vel > 0 && !double.IsNaN(r.CountsPerMm) && r.CountsPerMm > 1)
                    {
                        // Vel in counts/s ÷ counts per mm gives mm/s, saved in inches as both max
                        // velocity and jog speed: 50000 ÷ 500 = 100 mm/s, about 3.94 in/s; accel
                        // is saved only when it is positive.
                        double mmS = r.Vel / r.CountsPerMm;
                        _cfg.MaxVel[ax] = mmS / Units.MmPerInch;
                        _cfg.JogSpeed[ax] = mmS / Units.MmPerInch;
                        double accel = !double.IsNaN(r.Accel) && r.Accel > 0 ? r.Accel / r.CountsPerMm : double.NaN;
                        if (!double.IsNaN(accel)) _cfg.MaxAccel[ax] = accel / Units.MmPerInch;
                        iniChanged = true;
                        sb.AppendLine(r.Name + ": max speed + jog " + mmS.ToString("0", inv) + " mm/s"
                            + (double.IsNaN(accel) ? "" : ", accel " + accel.ToString("0", inv) + " mm/s2"));
                    }
                }

                // Axis indices run parallel to the results, with -1 for unmapped channels, so
                // MatchXY can pair X and Y.
                var axes = new List<int>();
                foreach (var r in results) axes.Add(AxisIndexOf(r.Ch));
                var match = ShepherdHarmonize.MatchXY(results, axes);
                if (match.Applied)
                {
                    // When MatchXY applies, X and Y (indices 0 and 1) both get the matched speed,
                    // and the matched accel unless it is NaN, overwriting the per-axis values
                    // above.
                    for (int axis = 0; axis <= 1; axis++)
                    {
                        _cfg.MaxVel[axis] = match.MatchedMmS / Units.MmPerInch;
                        _cfg.JogSpeed[axis] = match.MatchedMmS / Units.MmPerInch;
                        if (!double.IsNaN(match.MatchedAccelMmS2))
                            _cfg.MaxAccel[axis] = match.MatchedAccelMmS2 / Units.MmPerInch;
                    }
                    iniChanged = true;
                }
                if (match.Why.Length > 0) sb.AppendLine(match.Why);
                if (iniChanged)
                {
                    // Settings are saved once, after every axis has been written.
                    _cfg.SaveOverrides();
                    sb.AppendLine("TorveFen.ini updated");
                }

                // M-code 11 holds the INIT program; a relative file name is resolved against
                // CProgramsDir.
                McodeAction init = _cfg.FindMcode(11);
                string initPath = init != null && !string.IsNullOrEmpty(init.File)
                    ? (Path.IsPathRooted(init.File) ? init.File : Path.Combine(_cfg.CProgramsDir, init.File))
                    : null;
                if (initPath != null && File.Exists(initPath))
                {
                    // The existing init file is rewritten only when the patch yields text, after a
                    // copy saved as a timestamped .bak; a second apply in the same minute
                    // overwrites that copy.
                    var patch = ShepherdInitFile.PatchExisting(File.ReadAllText(initPath), results);
                    if (patch.Text != null)
                    {
                        string backup = initPath + ".shepherd" + DateTime.Now.ToString("MMddHHmm") + ".bak";
                        File.Copy(initPath, backup, true);
                        File.WriteAllText(initPath, patch.Text);
                        sb.AppendLine("init.c: " + patch.Patched + " values written (backup " + Path.GetFileName(backup) + ")");
                    }
                    // Values the file has no line for are listed for manual entry.
                    foreach (string missing in patch.Missing)
                        sb.AppendLine("init.c has no line for " + missing + " — add it by hand (value is live on the board)");
                }
                else
                {
                    // With no init file on disk, a fresh one is built from the live wiring read
                    // off the rig; the fourth channel is -1 when only three axes are configured.
                    var wiring = ReadWiring(results);
                    string fresh = ShepherdInitFile.BuildFresh(results, wiring, new[]
                    {
                        _cfg.AxisChannel[0], _cfg.AxisChannel[1], _cfg.AxisChannel[2],
                        _cfg.AxisChannel.Length > 3 ? _cfg.AxisChannel[3] : -1
                    });
                    if (fresh != null)
                    {
                        string path = Path.Combine(_cfg.CProgramsDir, "HelmShepherdInit.c");
                        // Overwrites any HelmShepherdInit.c generated earlier.
                        File.WriteAllText(path, fresh);
                        sb.AppendLine("generated " + path);
                        sb.AppendLine("wire it up: SETTINGS -> ACTIONS -> INIT -> select HelmShepherdInit.c");
                    }
                }

                // Wiring is reapplied on the board, with its failures ignored.
                try { _k.ReapplyWiring(); } catch { }
                // INIT is re-run only when an M-code 11 action exists; a freshly generated file is
                // not run until it is wired up in SETTINGS.
                if (init != null)
                {
                    _invokeAction(11);
                    sb.AppendLine("INIT re-run — values verified live");
                }
                // Reached only without an exception; after a failure APPLY stays offered, and
                // settings already changed above stay changed.
                _applied = true;
            }
            catch (Exception ex) { sb.AppendLine("APPLY stopped: " + ex.Message); }
            // The summary, including any failure, is journalled under the "rollback" knowledge
            // key, which EXPLAIN then opens.
            if (_journal != null) _journal.Add("APPLY", "", sb.ToString().TrimEnd(), "rollback");
            RefreshButtons();
        }

        /// <summary>
        /// Reads 12 wiring parameters from the rig for each master and slave channel of every Ok
        /// result, each channel once; with no rig the map is empty.
        /// </summary>
        private Dictionary<int, Dictionary<string, double>> ReadWiring(AutopilotAxisResult[] results)
        {
            var wiring = new Dictionary<int, Dictionary<string, double>>();
            var rig = _rig;
            if (rig == null) return wiring;
            foreach (var r in results)
            {
                if (!r.Ok) continue;
                foreach (int ch in new[] { r.Ch, r.SlaveCh })
                {
                    if (ch < 0 || wiring.ContainsKey(ch)) continue;
                    var values = new Dictionary<string, double>();
                    foreach (string p in new[] { "InputMode", "OutputMode", "InputChan0", "InputChan1",
                        "OutputChan0", "OutputChan1", "InputGain0", "InputOffset0", "OutputGain",
                        "OutputOffset", "InvDistPerCycle", "Lead" })
                        values[p] = rig.ReadParam(ch, p);
                    wiring[ch] = values;
                }
            }
            return wiring;
        }

        /// <summary>
        /// Returns the first axis whose master channel matches, or -1; a slave channel gives -1
        /// unless it is also some axis's master.
        /// </summary>
        private int AxisIndexOf(int ch)
        {
            for (int i = 0; i < _cfg.AxisChannel.Length; i++)
                if (_cfg.AxisChannel[i] == ch) return i;
            return -1;
        }

        /// <summary>
        /// An unknown key shows nothing; otherwise a borderless modal centred on this screen,
        /// closed by CLOSE or Enter.
        /// </summary>
        private void ShowKnowledge(string key)
        {
            var entry = ShepherdKnowledge.Get(key);
            if (entry == null) return;
            using (var f = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.CenterParent,
                BackColor = Theme.BgPanel,
                Size = new Size(S(640), S(360)),
                ShowInTaskbar = false,
            })
            {
                var title = new Label
                {
                    Text = entry.Title, ForeColor = Theme.Amber, BackColor = Theme.BgPanel,
                    Font = new Font("Segoe UI", 13f * _ux, FontStyle.Bold),
                    Bounds = new Rectangle(S(20), S(ColGap), S(600), S(34))
                };
                var body = new Label
                {
                    Text = entry.Body, ForeColor = Theme.TextSecondary, BackColor = Theme.BgPanel,
                    Font = new Font("Segoe UI", 10f * _ux),
                    Bounds = new Rectangle(S(20), S(56), S(600), S(240))
                };
                var close = new Button
                {
                    Text = "CLOSE", DialogResult = DialogResult.OK,
                    BackColor = Theme.BgControl, ForeColor = Theme.TextPrimary,
                    FlatStyle = FlatStyle.Flat,
                    Bounds = new Rectangle(S(20), S(304), S(140), S(40))
                };
                f.Controls.Add(title);
                f.Controls.Add(body);
                f.Controls.Add(close);
                f.AcceptButton = close;
                f.ShowDialog(this);
            }
        }

        private void FlashHint(string s) { SetLabel(_lHint, s, Theme.Amber); }

        /// <summary>
        /// NaN prints "?", other values with up to three decimals: 0.12345 prints "0.123", 2 prints
        /// "2".
        /// </summary>
        private static string F(double v)
        {
            return double.IsNaN(v) ? "?" : v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Greedy word wrap that keeps existing line breaks; a word longer than cols stays whole on
        /// its own line.
        /// </summary>
        private static string Wrap(string text, int cols)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new StringBuilder();
            foreach (string line in text.Split('\n'))
            {
                int col = 0;
                foreach (string word in line.Split(' '))
                {
                    // Trace of Wrap("aa bb cc", 5): "aa" ends at col 2, "bb" fits since 2+2+1 = 5
                    // is not over 5, "cc" would need 8, so the result is "aa bb\ncc".
                    if (col > 0 && col + word.Length + 1 > cols) { sb.Append('\n'); col = 0; }
                    else if (col > 0) { sb.Append(' '); col++; }
                    sb.Append(word);
                    col += word.Length;
                }
                sb.Append('\n');
            }
            // Trailing newlines, including the one added after the last line, are trimmed.
            return sb.ToString().TrimEnd('\n');
        }
    }
}
