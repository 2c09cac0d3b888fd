/*
 * Runs an operator-supervised servo commissioning session through an IShepherdRig. Run checks the
 * plan, forces the spindle off, snapshots every planned channel's parameters, arms a board-side
 * guard, and proves the E-stop and live drives before any tuning. It then tunes each axis in plan
 * order: topology checks, optional first-contact probing and pair locking, a gain ladder closed by
 * a step witness, rest-noise trimming, and, when limits allow, feed-forward identification plus
 * ramp and speed pendulums, with Finalize setting the kill thresholds. Operator decisions go
 * through Ask, which blocks on the callback while a helper thread feeds the guard heartbeat. The
 * volatile _abort flag is polled at every loop top, and failed axes or aborted runs are written
 * back from the snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace TorveFen
{
    /// <summary>
    /// One instance drives one session. Construct it with the plan and callbacks, then call Run
    /// (blocking) or RunAsync once. State, StageNow and Results are safe to poll from another
    /// thread while the worker runs.
    /// </summary>
    public sealed class AutopilotEngine
    {
        /// <summary>
        /// Every hardware read, write, move and guard command goes through this object. The
        /// constructor does not null-check it, so a null rig fails on the first call inside Run.
        /// </summary>
        private readonly IShepherdRig _rig;
        /// <summary>
        /// The plan list is mutated during the run: CalibrateCounts writes CountsPerMm and a tune
        /// floor writes LimitLoMm. Anyone holding the same list sees those changes afterwards.
        /// </summary>
        private readonly List<AutopilotAxisPlan> _axes;
        private readonly AutopilotOptions _opt;
        private readonly ShepherdJournal _journal;
        /// <summary>
        /// Operator callback. It receives a gate and returns a choice key, or text for numeric
        /// gates. When it is null, Ask auto-selects the first choice key, so every gate passes on
        /// its first option.
        /// </summary>
        private readonly Func<ShepherdGate, string> _ask;

        /// <summary>
        /// Set by Abort from any thread and by operator ABORT answers. It is volatile so loops on
        /// the worker see it at their next check without locking.
        /// </summary>
        private volatile bool _abort;
        /// <summary>
        /// Polled by other threads. Ask flips it to WaitingOnOperator for the duration of a gate
        /// and back to Running afterwards.
        /// </summary>
        private volatile AutopilotState _state;
        /// <summary>
        /// Last label passed to Stage, exposed through StageNow for a progress display.
        /// </summary>
        private volatile string _stageNow = "";
        /// <summary>
        /// The plan most recently handed to GuardStart, replaced on every arm. ArenaOf reads slot
        /// radii from it and DecodeFault uses it to explain faults. While it is null, Ask starts no
        /// heartbeat pump.
        /// </summary>
        private GuardPlan _guardPlan;
        /// <summary>
        /// Set once by RunAsync. Its non-null value is what makes a second RunAsync call a no-op.
        /// </summary>
        private Thread _worker;

        // Entry value of every snapped parameter per channel — the rollback anchor.
        private readonly Dictionary<int, Dictionary<string, double>> _snapshot =
            new Dictionary<int, Dictionary<string, double>>();
        /// <summary>
        /// Locked on every access because Results may be read from the caller's thread while Run
        /// appends to it.
        /// </summary>
        private readonly List<AutopilotAxisResult> _results = new List<AutopilotAxisResult>();

        /// <summary>
        /// Each axis works on its own copy held in _targets, created at the start of TuneAxis and
        /// possibly adapted by VerifyTopology. Before the first axis starts, the option defaults
        /// are used directly.
        /// </summary>
        private AutopilotMath.GainTargets Targets => _targets ?? _opt.Targets;
        private AutopilotMath.GainTargets _targets;

        // Live per-swing marks for the chart behind the Shepherd dialog:
        // every judged excitation, coloured by its verdict.
        public Action<ShepherdSwing> OnSwing;

        /// <summary>
        /// These names are read for every channel at snapshot time and written back by
        /// RollbackChannel. A parameter outside this list is neither captured nor restored by
        /// rollback.
        /// </summary>
        private static readonly string[] SnapParams =
        {
            "P", "I", "D", "FFVel", "FFAccel", "MaxI", "MaxErr", "MaxOutput", "MaxFollowingError",
            "DeadBandGain", "DeadBandRange", "InputGain0", "OutputGain", "OutputOffset",
            "Vel", "Accel", "Jerk", "MasterAxis", "SlaveGain"
        };

        /// <summary>
        /// A null plan becomes an empty list, which Validate then refuses. Null options become
        /// defaults. journal and askOperator may stay null, because Note and Ask check them before
        /// use.
        /// </summary>
        public AutopilotEngine(IShepherdRig rig, List<AutopilotAxisPlan> axes, AutopilotOptions opt,
                               ShepherdJournal journal, Func<ShepherdGate, string> askOperator)
        {
            _rig = rig;
            _axes = axes ?? new List<AutopilotAxisPlan>();
            _opt = opt ?? new AutopilotOptions();
            _journal = journal;
            _ask = askOperator;
        }

        public AutopilotState State { get { return _state; } }
        public string StageNow { get { return _stageNow; } }

        /// <summary>
        /// Builds one chart mark per judged excitation. The handler is copied to a local so that an
        /// unsubscribe on another thread between the null check and the call cannot produce a null
        /// invocation.
        /// </summary>
        private void EmitSwing(AutopilotAxisPlan ax, string stage, double x, double fePeak, double slavePeak, string verdict)
        {
            var handler = OnSwing;
            if (handler == null)
                return;
            // Exceptions thrown by the chart handler are swallowed, so a display fault can never
            // interrupt a move sequence on the board.
            try
            {
                // KillCounts is the speed-stage kill budget. JudgeCounts is one third of it, the
                // same line RampDiscovery and SpeedDiscovery use to call a swing refused.
                handler(new ShepherdSwing
                {
                    Axis = ax.Name,
                    Stage = stage,
                    X = x,
                    FePeak = fePeak,
                    SlavePeak = slavePeak,
                    KillCounts = _opt.SpeedFeCounts,
                    JudgeCounts = _opt.SpeedFeCounts / 3.0,
                    CountsPerMm = ax.CountsPerMm,
                    Verdict = verdict
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns a copy taken under the lock, so the caller can enumerate it while Run keeps
        /// adding axes.
        /// </summary>
        public AutopilotAxisResult[] Results { get { lock (_results) { return _results.ToArray(); } } }

        /// <summary>
        /// Only raises the flag. A move already in flight finishes or trips on its own, and the
        /// next loop check unwinds the run.
        /// </summary>
        public void Abort() { _abort = true; }

        /// <summary>
        /// Starts Run on a background thread, so a host shutting down is not held open by it. The
        /// bool result of Run is dropped here, and callers read State and Results instead.
        /// </summary>
        public void RunAsync()
        {
            // A second call after the first has started does nothing. There is no way to restart a
            // used engine.
            if (_worker != null)
                return;
            _worker = new Thread(() => Run()) { IsBackground = true, Name = "ShepherdAutopilot" };
            _worker.Start();
        }

        /// <summary>
        /// Returns true only when every axis that started finished Ok and no abort was raised.
        /// Validate and SpindleOff fail before anything is written, so they only set Failed. From
        /// EStopDrill onward the amplifiers may be live, so failures there go through
        /// Teardown(true).
        /// </summary>
        public bool Run()
        {
            // Set first, so a poller sees Running even during validation.
            _state = AutopilotState.Running;
            var ok = false;
            try
            {
                // Refusals here happen before the snapshot, so there is nothing to roll back.
                if (!Validate()) { _state = AutopilotState.Failed; return false; }
                if (!SpindleOff()) { _state = AutopilotState.Failed; return false; }
                // Taken before the guard is armed and before any tuning write, so rollback always
                // returns channels to the machine's entry state.
                TakeSnapshot();
                // An arm failure leaves parameters untouched; only the snapshot has been read so
                // far.
                if (!ArmGuard()) { _state = AutopilotState.Failed; return false; }
                // The drill can leave the amplifiers enabled, so an abort here tears down with
                // full rollback.
                if (!EStopDrill()) { Teardown(true); _state = AutopilotState.Aborted; return false; }
                if (!VerifyDrivesLive()) { Teardown(true); _state = AutopilotState.Aborted; return false; }

                // Axes are tuned strictly in plan order. An abort stops further axes but lets the
                // current one unwind first.
                foreach (var d in _axes)
                {
                    if (_abort) break;
                    // The result object is registered before tuning, so a failed or aborted axis
                    // still appears in Results with its FailWhy.
                    var r = new AutopilotAxisResult { Name = d.Name, Ch = d.Ch, SlaveCh = d.SlaveCh };
                    lock (_results) { _results.Add(r); }

                    try
                    {
                        // A false return with FailWhy still empty means the axis unwound on an
                        // abort path, so a generic reason is filled in.
                        if (!TuneAxis(d, r))
                        {
                            if (r.FailWhy.Length == 0) r.FailWhy = "stopped before completion";
                            // Per-axis rollback is skipped on abort because the Teardown(_abort)
                            // call after the loop restores every channel anyway.
                            if (!_abort)
                            {
                                RollbackAxis(d);
                                Note("TEARDOWN", d.Name, d.Name + " restored to its entry snapshot and parked disabled — nothing from the failed attempt stays on the board", "rollback");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from WriteChecked, RearmGuard or the rig land here. The axis
                        // is marked failed and rolled back, and the loop moves to the next axis
                        // unless _abort was set, as RearmGuard does before it throws.
                        r.Ok = false;
                        r.FailWhy = "internal fault: " + ex.Message;
                        Note("FAULT", d.Name, "internal fault — axis rolled back: " + ex.Message, "rollback");
                        RollbackAxis(d);
                    }
                }

                // If the loop broke before any axis started, the results list is empty and ok
                // stays true. The final return still folds in _abort.
                ok = true;
                foreach (var r in Results) if (!r.Ok) ok = false;

                // On a normal finish the tuned values stay on the board with the channels
                // disabled, for a later APPLY. Only an abort rolls everything back here.
                Teardown(_abort);
                _state = _abort ? AutopilotState.Aborted : AutopilotState.Done;
            }
            catch (Exception ex)
            {
                // Catches faults outside the per-axis try, for example from the E-stop drill or
                // drive check. Everything is restored and the run is marked Failed.
                Note("FAULT", "", "engine fault — everything rolled back: " + ex.Message, "rollback");
                Teardown(true);
                _state = AutopilotState.Failed;
            }

            return ok && !_abort;
        }

        // ---------------------------------------------------------------
        // Intake and safety before motion
        // ---------------------------------------------------------------

        private bool Validate()
        {
            // No board link means nothing can be read or snapshotted, so the plan is refused
            // outright.
            if (!_rig.Connected)
            {
                Note("INTAKE", "", "no controller link — nothing to tune", null);
                return false;
            }
            if (_axes.Count == 0)
            {
                Note("INTAKE", "", "no axes planned", null);
                return false;
            }
            // One set spans the whole plan, so a channel reused as master or slave by any two axes
            // is refused.
            var used = new HashSet<int>();
            foreach (var ax in _axes)
            {
                // The master channel must lie in 0..7. Unset plans carry a negative value and are
                // caught here.
                if (ax.Ch < 0 || ax.Ch > 7)
                {
                    Note("INTAKE", ax.Name, "channel not set", null);
                    return false;
                }
                // The slave is only added when it is configured (non-negative), so single-motor
                // axes do not collide on the shared -1 marker.
                if (!used.Add(ax.Ch) || (ax.SlaveCh >= 0 && !used.Add(ax.SlaveCh)))
                {
                    Note("INTAKE", ax.Name, "channel used twice in the plan — refusing", null);
                    return false;
                }
                if (ax.SlaveCh == ax.Ch)
                {
                    Note("INTAKE", ax.Name, "slave channel equals master", null);
                    return false;
                }
            }
            return true;
        }

        private bool SpindleOff()
        {
            // Spindle handling runs before the snapshot and the guard, because later prompts
            // assume the tool cannot turn.
            Stage("SPINDLE");
            // Captured before the force-off call. It decides only whether the operator must
            // confirm the spindle by hand; the force-off command is sent in both cases.
            var wired = _rig.SpindleOnBit >= 0 || _rig.SpindleDirBit >= 0;
            // A refused off command aborts the session whether or not any spindle bit is
            // configured.
            if (!_rig.SpindleForceOff())
            {
                Note("SPINDLE", "", "the controller would not accept the spindle-off command — refusing to commission anything. Everything that follows assumes the tool cannot turn, and that assumption just failed.", "spindle");
                return false;
            }
            // With no spindle output configured the board cannot hold the spindle off, so the
            // session depends on the operator's confirmation alone.
            if (!wired)
            {
                // Any answer other than "confirmed" aborts. With a null callback Ask returns the
                // first key, which here is "confirmed".
                if (Ask("SPINDLE", "SWITCH THE SPINDLE OFF",
                        "This machine has no spindle output configured in TorveFen (Setup > WIRING), so the Shepherd cannot switch the tool off or hold it off — it can only ask. Turn the spindle off at the panel/VFD and confirm. Nothing in this session needs it turning, and an untuned axis moving under a spinning tool is how people get hurt.",
                        new[] { "confirmed", "abort" }, new[] { "IT IS OFF", "ABORT" }) != "confirmed")
                {
                    // Setting _abort as well as returning false makes the final return of Run
                    // false and stops any later loop check.
                    _abort = true;
                    return false;
                }
                Note("SPINDLE", "", "no spindle output is wired to the controller — operator confirmed the spindle is off at the panel. The board cannot hold it off, so it stays the operator's responsibility for this session.", "spindle");
                return true;
            }
            // The bit numbers are journaled so the record shows which outputs the guard will hold.
            Note("SPINDLE", "", "spindle commanded OFF (bit " + _rig.SpindleOnBit.ToString() +
                 (_rig.SpindleDirBit >= 0 ? " + direction bit " + _rig.SpindleDirBit.ToString() : "") +
                 ") before anything enables. The board-side guard then holds those bits down every servo cycle for the whole session — an M3 from anywhere owns the relay for at most 90 microseconds.", "spindle");
            // Even with the bits held, the operator must confirm the spindle has coasted to a stop
            // before anything is enabled.
            if (Ask("SPINDLE", "WAIT FOR THE SPINDLE TO STOP",
                    "The spindle has been switched off and the controller will hold it off for the whole session. If it was turning, it is coasting down now — wait until it has COMPLETELY stopped, then continue. Nothing moves until you do.",
                    new[] { "stopped", "abort" }, new[] { "IT HAS STOPPED", "ABORT" }) != "stopped")
            {
                _abort = true;
                return false;
            }
            return true;
        }

        private void TakeSnapshot()
        {
            // One value per SnapParams name per channel, for every master and slave in the plan.
            Stage("SNAPSHOT");
            // AllChannels yields masters and slaves in plan order. Validate already refused
            // duplicates, so each channel is read once.
            foreach (var ch in AllChannels())
            {
                var values = new Dictionary<string, double>();
                foreach (var name in SnapParams)
                    values[name] = _rig.ReadParam(ch, name);
                // NaN reads are stored as they come; RollbackChannel skips NaN values instead of
                // writing them back.
                _snapshot[ch] = values;
            }
            Note("SNAPSHOT", "", "saved " + _snapshot.Count.ToString() + " channel parameter sets — the rollback anchor. Nothing the Autopilot does is permanent until APPLY.", "rollback");
        }

        private bool ArmGuard(AutopilotAxisPlan stageCAxis = null)
        {
            // Builds a fresh guard plan from the current axis data. It runs at session start and
            // again through RearmGuard after calibration, after a pair retry and before stage C.
            Stage("GUARD");
            // Thread and RunStamp identify this arm to the board. The spindle bits travel with the
            // plan so the guard can hold them down.
            var plan = new GuardPlan
            {
                Thread = 3,
                RunStamp = Environment.TickCount & 134217727,
                SpindleOnBit = _rig.SpindleOnBit,
                SpindleDirBit = _rig.SpindleDirBit
            };
            // Tracks the smallest positive per-channel radius, which becomes the plan-wide
            // fallback radius.
            var smallest = double.MaxValue;
            foreach (var ax in _axes)
            {
                // Only the axis passed as stageCAxis gets its radius from the soft limits alone;
                // every other axis keeps the capped radius.
                var radius = ArenaRadiusFor(ax, ReferenceEquals(ax, stageCAxis));
                // Channels and ArenaCountsPerChannel are parallel lists: index i of one describes
                // index i of the other, and a slave inherits its master's radius.
                plan.Channels.Add(ax.Ch);
                plan.ArenaCountsPerChannel.Add(radius);
                // Zero radii, possible when a stage-C window has no room left, are kept in their
                // slot but excluded from the plan-wide minimum.
                if (radius > 0 && radius < smallest)
                    smallest = radius;
                if (ax.SlaveCh >= 0)
                {
                    plan.Channels.Add(ax.SlaveCh);
                    plan.ArenaCountsPerChannel.Add(radius);
                    // Every gantry pair is registered with a divergence limit derived from
                    // counts/mm and a nominal slave gain of 1.0. The live gearing is written
                    // separately in PairLock.
                    plan.Pairs.Add(new GuardPair
                    {
                        MasterCh = ax.Ch,
                        SlaveCh = ax.SlaveCh,
                        SlaveGain = 1.0,
                        DivergenceLimitCounts = AutopilotMath.PairDivergenceLimitCounts(ax.CountsPerMm)
                    });
                }
            }
            // With no positive radius at all, the plan-wide radius falls to 0.
            plan.ArenaCounts = smallest < double.MaxValue ? smallest : 0.0;
            // Stored before GuardStart, so a fault raised during start-up can still be decoded
            // against this plan.
            _guardPlan = plan;

            // Both the start and the alive check must pass. Run turns a false here into Failed;
            // RearmGuard turns it into an exception.
            if (!_rig.GuardStart(plan))
            {
                Note("GUARD", "", "could not arm the board-side guard — refusing to move anything", "guard");
                return false;
            }
            if (!_rig.GuardAlive())
            {
                Note("GUARD", "", "guard program is not running — refusing to move anything", "guard");
                return false;
            }
            // The guard is put into mode 6 and fed once straight away, the same mode
            // EnablePairTogether selects before enabling anything.
            _rig.GuardMode(6);
            _rig.GuardHeartbeat();
            Note("GUARD", "", "board-side guard armed on its own KFLOP thread: pair lock, divergence watch, travel arena, dead-man" +
                 (plan.SpindleOnBit >= 0 ? ", spindle held off" : "") +
                 ". It kills every commissioning axis at servo rate — even if this PC hangs.", "guard");
            return true;
        }

        /// <summary>
        /// Radius in counts for one axis. It starts at 50000 and is capped at 30 percent of travel,
        /// then tightened by the room left to the soft limits when the axis can be identified. For
        /// example, at 1000 counts/mm and 100 mm travel the cap is 30000; homed at 50 mm between
        /// limits 0 and 200, the limit room is 48000, so 30000 is returned, or 48000 for stage C.
        /// </summary>
        private double ArenaRadiusFor(AutopilotAxisPlan ax, bool forStageC)
        {
            var radius = 50000.0;
            // The travel cap applies only when both counts/mm and travel are known and positive.
            if (!double.IsNaN(ax.CountsPerMm) && !double.IsNaN(ax.TravelMm) && ax.CountsPerMm > 0 && ax.TravelMm > 0)
                radius = Math.Min(radius, ax.TravelMm * 0.3 * ax.CountsPerMm);

            var fromLimits = double.NaN;
            if (!double.IsNaN(ax.CountsPerMm) && ax.CountsPerMm > 0)
            {
                string why;
                // Limit room is computed only when the Gauntlet accepts the homing and limit
                // facts, the same gate TuneAxis uses to allow stage C.
                if (Gauntlet.CanIdentify(new Gauntlet.Facts { Homed = ax.Homed, LimitLoMm = ax.LimitLoMm, LimitHiMm = ax.LimitHiMm }, out why))
                {
                    // A NaN position makes posMm and room NaN; Math.Max then propagates NaN, and
                    // the code falls back to the travel-based radius.
                    var posMm = _rig.Position(ax.Ch) / ax.CountsPerMm;
                    // Room is the distance to the nearer limit, because a swing may start in
                    // either direction.
                    var room = Math.Min(posMm - ax.LimitLoMm, ax.LimitHiMm - posMm);
                    // The margin is 2 mm or 2 percent of the room, whichever is larger. For
                    // example, 48 mm of room becomes 46 mm, and 300 mm becomes 294 mm.
                    room -= Math.Max(2.0, room * 0.02);
                    fromLimits = Math.Max(0.0, room) * ax.CountsPerMm;
                }
            }
            // For stage C the limit window wins outright, even when it is larger than the travel
            // cap or smaller than 1000 counts.
            if (forStageC && !double.IsNaN(fromLimits))
                return fromLimits;
            // Outside stage C a limit window under 1000 counts is ignored, and a larger one can
            // only shrink the radius.
            if (!double.IsNaN(fromLimits) && fromLimits >= 1000)
                return Math.Min(radius, fromLimits);
            return radius;
        }

        private double ArenaOf(AutopilotAxisPlan ax)
        {
            // Read once into a local, because RearmGuard can replace the field.
            var plan = _guardPlan;
            // Before the first arm there is no window. Callers treat 0 as too small for a profiled
            // measurement.
            if (plan == null)
                return 0.0;
            var slot = plan.Channels.IndexOf(ax.Ch);
            // A channel not in the plan falls back to the plan-wide smallest radius.
            if (slot < 0)
                return plan.ArenaCounts;
            // The slot index matches the order ArmGuard used when filling Channels and
            // ArenaCountsPerChannel.
            return ShepherdGuard.ArenaRadiusOfSlot(plan, slot);
        }

        private bool EStopDrill()
        {
            // Proves this session that pressing the E-stop is visible to the board, or has the
            // operator vouch for it, and may learn the input bit. It then re-enables the
            // amplifiers.
            Stage("E-STOP DRILL");
            bool live0;
            int inputs0;
            long raw0;
            // The baseline is read before the operator is asked to press, so any later difference
            // can be credited to the button.
            _rig.ReadWitness(out live0, out inputs0, out raw0);
            if (Ask("E-STOP DRILL", "PRESS THE EMERGENCY STOP",
                    "Before anything moves: press the physical E-STOP now. The Shepherd is watching for it to actually bite (axes dropping, an input changing, or the board going quiet). An emergency stop that has never been proven THIS SESSION does not count as one.",
                    new[] { "pressed", "abort" }, new[] { "I PRESSED IT", "ABORT" }) != "pressed")
            {
                _abort = true;
                return false;
            }

            // Start equal to the baseline so that, if no read changes them, the comparison finds
            // nothing.
            var live = live0;
            var inputs = inputs0;
            var raw = raw0;
            var bit = false;
            // Polls up to 100 times with 100 ms waits, about ten seconds, stopping at the first
            // change.
            for (var i = 0; i < 100 && !bit; i++)
            {
                // Pump waits by sampling the board, falling back to a sleep.
                Pump(100);
                _rig.ReadWitness(out live, out inputs, out raw);
                // A change is counted when the live flag flips, when any input set at baseline has
                // cleared, or when the raw input word differs at all. An input rising from 0 to 1
                // shows up only through the raw word.
                if (live != live0 || (inputs0 & ~inputs) != 0 || raw != raw0)
                    bit = true;
            }

            // Bit numbers that differ between the baseline and the final raw word; the
            // classification below depends on how many there are.
            var changed = EStopWatch.ChangedKanalogInputs((int)raw0, (int)raw);
            var known = _rig.EStopBit;
            // A configured E-stop bit that changed counts as verified through its input.
            if (known >= 0 && changed.Contains(known))
            {
                Note("E-STOP DRILL", "", "E-STOP verified on input bit " + known.ToString() + " — the controller sees this button, and will stop the program by itself whenever it goes in.", "estop");
            }
            else if (changed.Count == 1 && known < 0)
            {
                // Exactly one changed bit and no configured bit: that bit is offered to the
                // operator to be learned.
                var found = changed[0];
                // Polarity is learned from the bit's reading while the button is still pressed.
                var activeLow = EStopWatch.LearnActiveLow(EStopWatch.RawFromKanalog((int)raw, found));
                // The short-circuit && calls SaveEStopBit only after the operator picks "save". A
                // failed save falls through to the not-saved note.
                if (Ask("E-STOP DRILL", "FOUND IT — INPUT BIT " + found.ToString(),
                        "Input bit " + found.ToString() + " changed the instant you pressed, and nothing else did. That is the E-stop chain reaching the controller. Save it as this machine's E-STOP input? From then on TorveFen stops the running program, refuses CYCLE START and says so on screen the moment that button goes in — instead of carrying on blind.",
                        new[] { "save", "skip" }, new[] { "SAVE IT", "NOT NOW" }) == "save" && _rig.SaveEStopBit(found, activeLow))
                {
                    Note("E-STOP DRILL", "", "E-STOP verified and LEARNED: input bit " + found.ToString() + ", pressed reads " + (activeLow ? "0" : "1") + ". Saved to this machine's setup.", "estop");
                }
                else
                {
                    Note("E-STOP DRILL", "", "E-STOP verified on input bit " + found.ToString() + " (not saved — set E-STOP INPUT in Setup > WIRING to make it stick).", "estop");
                }
            }
            else if (changed.Count > 1)
            {
                // Several simultaneous changes are reported but nothing is learned.
                Note("E-STOP DRILL", "", "E-STOP verified — but " + changed.Count.ToString() + " inputs changed together (" +
                     string.Join(", ", changed.ConvertAll(b => b.ToString())) +
                     "), so the Shepherd will not guess which one is the E-stop. Set E-STOP INPUT in Setup > WIRING.", "estop");
            }
            else if (bit)
            {
                // Something bit, for example the live flag or the raw word, but no single input
                // identifies the chain.
                Note("E-STOP DRILL", "", "E-STOP verified — the controller saw it bite (the axes dropped), though no input reports the chain itself. Landing one auxiliary contact of the E-stop chain on a spare input lets the software see the button directly.", "estop");
            }
            else
            {
                // Nothing changed at all. Only the operator's YES lets the session continue.
                if (Ask("E-STOP DRILL", "THE CONTROLLER DID NOT SEE IT",
                        "Nothing changed at the KFLOP while the E-STOP was in. That is NORMAL for a chain that cuts drive power on its own contactor: it works on the electricity, not through the controller, so there is nothing for the board to notice. It still protects you — but only you can confirm it, and the software stays blind to it until one auxiliary contact of that chain is wired to a spare input (Setup > WIRING > E-STOP INPUT). Does pressing it physically cut power to the drives?",
                        new[] { "yes", "abort" }, new[] { "YES — IT CUTS DRIVE POWER", "ABORT" }) != "yes")
                {
                    _abort = true;
                    return false;
                }
                Note("E-STOP DRILL", "", "operator confirmed the E-STOP cuts drive power directly; no input reports it, so the software cannot see this button (wire an auxiliary contact to a spare input to change that).", "estop");
            }

            // The single choice's answer is ignored; only an external Abort during the prompt
            // stops the drill here.
            Ask("E-STOP DRILL", "RELEASE THE E-STOP",
                "Release / reset the E-STOP so the drives can power. Do it in THIS order, before continuing: 1) release the button, 2) if the cabinet has a START / RESET for its main contactor, press it and wait for the drives to light up, 3) THEN continue here. The next step commands a tiny test move and will not start tuning until the machine actually answers it.",
                new[] { "done" }, new[] { "IT IS RELEASED — MACHINE IS LIVE" });
            if (_abort)
                return false;

            string ampsWhy;
            // The explanatory text from AmpsEnable is journaled whether the enable succeeded or
            // not.
            var ampsOk = _rig.AmpsEnable(out ampsWhy);
            Note("E-STOP DRILL", "", ampsWhy, "estop");
            // A failed enable sets _abort, so Run tears down with rollback.
            if (!ampsOk)
            {
                _abort = true;
                return false;
            }
            // Returns false if Abort was called from outside while the amplifiers came up.
            return !_abort;
        }

        private bool VerifyDrivesLive()
        {
            // The first axis not built from scratch serves as the probe. A scratch axis is proven
            // by FirstContact's own stall ladder instead.
            AutopilotAxisPlan probe = null;
            foreach (var ax in _axes)
            {
                if (!ax.FromScratch)
                {
                    probe = ax;
                    break;
                }
            }
            // A plan made only of scratch axes skips this check entirely.
            if (probe == null)
                return true;

            Stage("DRIVES LIVE?");
            var ch = probe.Ch;
            // Loops until motion is seen, a guard fault appears, the operator aborts or overrides,
            // or six attempts have failed.
            for (var attempt = 1; ; attempt++)
            {
                var moved = false;
                // EnablePairTogether also enables the slave, so a gantry probe moves as a pair.
                if (EnablePairTogether(probe))
                {
                    var before = _rig.Position(ch);
                    bool tripped;
                    // The move's own success and trip flags are not used; only the measured
                    // displacement counts as evidence.
                    _rig.MoveRelWait(ch, 300, 5, out tripped);
                    var after = _rig.Position(ch);
                    _rig.MoveRelWait(ch, -300, 5, out tripped);
                    // Motion counts only when both positions read and they differ by more than 50
                    // counts on a 300-count command.
                    moved = !double.IsNaN(before) && !double.IsNaN(after) && Math.Abs(after - before) > 50;
                }
                // Channels are disabled after every attempt, so the next attempt gets a fresh
                // enable.
                foreach (var c in AxisChannels(probe))
                    _rig.DisableAxis(c);

                if (moved)
                {
                    Note("DRIVES", probe.Name, "drives witnessed LIVE — " + probe.Name + " answered a tiny test move and returned. Tuning proceeds.", "estop");
                    return true;
                }

                // A guard fault ends the session with its decoded reason rather than being
                // retried.
                var fault = _rig.GuardFault();
                if (fault != 0)
                {
                    Note("DRIVES", probe.Name, ShepherdGuard.DecodeFault(fault, _guardPlan), "estop");
                    _abort = true;
                    return false;
                }

                Note("DRIVES", probe.Name, "commanded a tiny test move and NOTHING moved (attempt " + attempt.ToString() + ") — the drives look dead.", "estop");
                // Checked after the note for the current attempt, so the sixth dead test is
                // journaled before the stop.
                if (attempt >= 6)
                {
                    Note("DRIVES", probe.Name, "six dead tests in a row — stopping honestly. Check drive power (main contactor / START button) and start the Autopilot again.", "estop");
                    _abort = true;
                    return false;
                }

                // The probe channel is passed to the gate, so the dialog can relate it to that
                // axis.
                var answer = Ask("DRIVES", "THE DRIVES LOOK DEAD",
                    "A tiny test move on " + probe.Name + " produced no motion. On most cabinets this means the MAIN CONTACTOR is still open: press the cabinet's START / RESET button now (the one you use after an E-STOP), wait for the drives to light up, then TEST AGAIN — the amp-enable relay is cycled each try so the drives get a fresh enable edge. Tuning will not start until this move succeeds.",
                    new[] { "again", "anyway", "abort" }, new[] { "TEST AGAIN", "CONTINUE ANYWAY", "ABORT" }, false, ch);
                if (answer == "abort")
                {
                    _abort = true;
                    return false;
                }
                // The operator may override. Tuning then proceeds without proof that the drives
                // respond.
                if (answer == "anyway")
                {
                    Note("DRIVES", probe.Name, "continuing on the operator's word — if the ladder stalls at full authority, this is why.", "estop");
                    return true;
                }
                // The amplifier enable is cycled before the next attempt, as the prompt text
                // describes.
                _rig.AmpsCycle();
            }
        }

        // ---------------------------------------------------------------
        // Per-axis stages
        // ---------------------------------------------------------------

        private bool TuneAxis(AutopilotAxisPlan ax, AutopilotAxisResult r)
        {
            // Recorded first, so even an early failure carries the plan's scale.
            r.CountsPerMm = ax.CountsPerMm;
            // A fresh copy per axis, so a torque-like adaptation made by VerifyTopology for one
            // axis does not carry over to the next.
            _targets = _opt.Targets.Copy();

            // Drive-kind refusal happens before any probe move.
            if (!CheckTopology(ax, r))
                return false;

            // A scratch axis proves the master, then the slave, each de-slaved, and only then
            // gears them. A refine axis goes straight to verifying its existing gearing.
            if (ax.FromScratch)
            {
                if (!FirstContact(ax, r, ax.Ch, false)) return false;
                if (ax.SlaveCh >= 0 && !FirstContact(ax, r, ax.SlaveCh, true)) return false;
                if (ax.SlaveCh >= 0 && !PairLock(ax, r)) return false;
            }
            else if (ax.SlaveCh >= 0 && !PairLock(ax, r))
            {
                return false;
            }
            // Each stage can return true while an abort was requested during it, so the flag is
            // rechecked between stages.
            if (_abort) return false;

            if (!GainLadder(ax, r)) return false;
            if (_abort) return false;

            // The hum ladder returns nothing. Its findings land in the result and the journal, and
            // only _abort can stop the sequence after it.
            HumLadder(ax, r);
            if (_abort) return false;

            string gateWhy;
            // Without the facts the Gauntlet needs, the axis stops after stage A and Finalize
            // ships what the gain and hum stages proved, with no speed result.
            if (!Gauntlet.CanIdentify(new Gauntlet.Facts { Homed = ax.Homed, LimitLoMm = ax.LimitLoMm, LimitHiMm = ax.LimitHiMm }, out gateWhy))
            {
                Stage("STAGE GATE " + ax.Name);
                r.StageAOnly = true;
                r.StageGateWhy = gateWhy;
                Note("STAGE GATE", ax.Name, Gauntlet.StageACompleteCard(gateWhy), "stage-a");
                return Finalize(ax, r);
            }

            Stage("STAGE GATE " + ax.Name);
            // The stage-C card is journaled from the current limits before any tune floor tightens
            // them.
            Note("STAGE GATE", ax.Name, Gauntlet.StageCOpenCard(ax.LimitLoMm, ax.LimitHiMm), "stage-c");
            // StageCSetup re-arms the guard with this axis's limit-derived window, so every
            // stage-C measurement runs in that window.
            if (!StageCSetup(ax, r)) return false;
            if (_abort) return false;
            if (!FeedForward(ax, r)) return false;
            if (_abort) return false;
            if (!RampDiscovery(ax, r)) return false;
            if (_abort) return false;
            if (!SpeedDiscovery(ax, r)) return false;
            // Finalize always marks r.Ok on return, for both the stage-A and the full path.
            return Finalize(ax, r);
        }

        private bool StageCSetup(AutopilotAxisPlan ax, AutopilotAxisResult r)
        {
            // Centres the axis in its referenced travel and re-arms the guard around it, after an
            // optional operator-set tune floor for a vertical axis.
            var ch = ax.Ch;
            var cpm = ax.CountsPerMm;
            // With counts/mm unknown, mm limits cannot be turned into counts. The stages that
            // follow use the window ArmGuard already derived.
            if (double.IsNaN(cpm) || cpm <= 0)
            {
                Note("STAGE C", ax.Name, "counts/mm is unknown, so strokes cannot be planned from the soft limits — identification runs inside the stage-A window.", "arena");
                return true;
            }
            var inv = CultureInfo.InvariantCulture;
            // The travel mode is 4, plus 1 when the axis has a slave. It is applied before the
            // operator jogs and before travel legs.
            var travelMode = 4 | (ax.SlaveCh >= 0 ? 1 : 0);

            if (ax.IsVertical)
            {
                // The mode is set before the prompt, because the operator is asked to jog the axis
                // while the gate is open.
                _rig.GuardMode(travelMode);
                var answer = Ask("TUNE FLOOR", ax.Name + ": SET THE TUNE FLOOR",
                    "Identification swings " + ax.Name + " across its travel. Jog it DOWN to just above the table (or the lowest height that is safe today), then press SET TUNE FLOOR HERE — that height becomes the axis's REAL lower soft limit for the rest of the run: jog clamp, stroke planner and the board all enforce the same number, and it is restored when the run ends. Current lower bound: machine " + ax.LimitLoMm.ToString("0.#", inv) + " mm.",
                    new[] { "set", "keep", "abort" }, new[] { "SET TUNE FLOOR HERE", "KEEP CURRENT BOUND", "ABORT" }, false, ch);
                // ABORT ends the session; every other answer continues.
                if (answer == "abort")
                {
                    _abort = true;
                    return false;
                }
                // A "set" answer may carry the measured height after its first three characters.
                // For example, "set-12.5" yields -12.5 mm; a bare "set" yields NaN and keeps the
                // bound.
                if (answer != null && answer.StartsWith("set"))
                {
                    // Signed parsing is used because a machine-coordinate floor can be negative or
                    // zero.
                    var floorMm = ParseMmSigned(answer.Length > 3 ? answer.Substring(3) : "");
                    // The floor can only tighten the lower bound: NaN, heights at or above the
                    // upper limit, and heights at or below the current lower limit are all
                    // rejected.
                    if (double.IsNaN(floorMm))
                        Note("TUNE FLOOR", ax.Name, "no measured height arrived with the answer — keeping the current lower bound.", "arena");
                    else if (floorMm >= ax.LimitHiMm)
                        Note("TUNE FLOOR", ax.Name, "the height (" + floorMm.ToString("0.#", inv) + " mm) is at or above the upper limit (" + ax.LimitHiMm.ToString("0.#", inv) + " mm) — ignored, keeping the current bound.", "arena");
                    else if (floorMm > ax.LimitLoMm)
                    {
                        // Written to the shared plan object, so later arena calculations and the
                        // stage-C re-arm use the new floor.
                        ax.LimitLoMm = floorMm;
                        Note("TUNE FLOOR", ax.Name, "TUNE FLOOR set: machine " + floorMm.ToString("0.#", inv) + " mm is now " + ax.Name + "'s real lower soft limit for the rest of the run — one number for the jog clamp, the stroke planner and the board, restored when the run ends.", "arena");
                    }
                    else
                        Note("TUNE FLOOR", ax.Name, "the height (" + floorMm.ToString("0.#", inv) + " mm) is at or below the existing lower bound (" + ax.LimitLoMm.ToString("0.#", inv) + " mm) — the tighter bound stays.", "arena");
                }
                else
                {
                    Note("TUNE FLOOR", ax.Name, "keeping the current lower bound (machine " + ax.LimitLoMm.ToString("0.#", inv) + " mm).", "arena");
                }
            }

            var lo = ax.LimitLoMm;
            var hi = ax.LimitHiMm;
            var span = hi - lo;
            // Converted to mm to compare against the limit midpoint.
            var posMm = _rig.Position(ch) / cpm;
            var midMm = (lo + hi) / 2.0;
            // Movement happens only if the axis sits more than 5 percent of the span from the
            // middle. For example, with limits 0..400, positions within 180..220 mm stay put.
            if (span > 0 && Math.Abs(posMm - midMm) > span * 0.05)
            {
                // The fallback speed is 20 mm/s in counts, held between 2000 and 25000 counts/s;
                // ServiceTravelVel may raise it to half the entry velocity on a refine axis.
                var vel = ServiceTravelVel(ax, Math.Max(2000.0, Math.Min(20.0 * cpm, 25000.0)));
                Note("STAGE C", ax.Name, "positioning leg: moving " + ax.Name + " from machine " + posMm.ToString("0.#", inv) + " mm to the middle of its referenced travel (" + midMm.ToString("0.#", inv) + " mm) at " + (vel / cpm).ToString("0.#", inv) + " mm/s so identification has symmetric room. A planned move, not a fault; the runaway net hands over to the FE kill for this one leg.", "arena");
                _rig.GuardMode(travelMode);
                // TravelTo retries up to three times at halving speed before this stage gives up.
                if (!TravelTo(ax, ch, midMm * cpm, vel, "STAGE C", travelMode))
                {
                    r.FailWhy = "could not reach the middle of the referenced travel for identification (the retries and their reasons are in the journal)";
                    Note("STAGE C", ax.Name, r.FailWhy, "arena");
                    return false;
                }
            }

            // Re-arming with this axis as the stage-C axis swaps its radius for the limit window.
            // It also disables every channel, hence EnsureAlive next.
            RearmGuard(ax);
            if (!EnsureAlive(ax))
            {
                r.FailWhy = "axis will not re-enable after the guard re-arm";
                return false;
            }
            // Read after the re-arm, so the note reports the window the guard now enforces.
            var arena = ArenaOf(ax);
            Note("STAGE C", ax.Name, "identification window armed: ±" + (arena / cpm).ToString("0.#", inv) + " mm around the working position, derived from the soft limits (" + lo.ToString("0.#", inv) + ".." + hi.ToString("0.#", inv) + " mm) — the guard and the stroke planner run on the same frame.", "arena");
            return true;
        }

        private bool CheckTopology(AutopilotAxisPlan ax, AutopilotAxisResult r)
        {
            // Every channel of the axis must be a supported drive kind, and a slave must match its
            // master.
            Stage("TOPOLOGY " + ax.Name);
            var masterKind = Topology.Kind.Unknown;
            // AxisChannels yields the master first, so masterKind is set before any slave is
            // compared against it.
            foreach (var ch in AxisChannels(ax))
            {
                var inputMode = _rig.ReadParam(ch, "InputMode");
                var outputMode = _rig.ReadParam(ch, "OutputMode");
                // Classification uses only the configured input and output modes; the feedback and
                // character witnesses come later in VerifyTopology.
                var kind = Topology.Classify(inputMode, outputMode);
                if (ch == ax.Ch)
                {
                    r.Topo = kind;
                    masterKind = kind;
                }
                Note("TOPOLOGY", ax.Name, Topology.Describe(ch, kind, Topology.Feedback.Unknown, Topology.Character.Unknown, inputMode, outputMode), "topology");
                if (!Topology.Supported(kind))
                {
                    r.FailWhy = Topology.RefusalCard(kind);
                    Note("TOPOLOGY", ax.Name, r.FailWhy, "topology");
                    return false;
                }
                if (ch != ax.Ch && kind != masterKind)
                {
                    r.FailWhy = "STOP — the two motors of this axis are configured as different kinds of drive (" + Topology.Name(masterKind) + " on channel " + ax.Ch.ToString() + ", " + Topology.Name(kind) + " on channel " + ch.ToString() + "). A gantry pair has to be two of the same thing before anything can be said about how they share a load.";
                    Note("TOPOLOGY", ax.Name, r.FailWhy, "topology");
                    return false;
                }
            }
            return true;
        }

        private bool FirstContact(AutopilotAxisPlan ax, AutopilotAxisResult r, int ch, bool isSlaveSide)
        {
            // Proves a single motor from scratch under tiny authority: encoder sign, the ability
            // to follow a step, a stall-driven authority ladder, topology, direction, and scale if
            // unknown.
            Stage("FIRST CONTACT " + ax.Name + (isSlaveSide ? " (slave motor)" : ""));
            var who = ax.Name + (isSlaveSide ? "/slave" : "");
            if (ax.SlaveCh >= 0)
            {
                // On a gantry the slave is de-geared first with MasterAxis -1, so each motor is
                // probed alone. This raw write is not read back.
                _rig.WriteParam(ax.SlaveCh, "MasterAxis", -1.0);
                _rig.GuardMode(6);
                Note("FIRST CONTACT", who, "probing one motor at a time, de-slaved: half a millimetre of single-side motion proves sign and direction without stressing the beam.", "gantry-probe");
            }

            // The probe step is a fraction of the probe kill, with a 10-count minimum.
            var step = Math.Max(10.0, _opt.ProbeFeCounts * _opt.ProbeSignStepFrac);
            var authority = _opt.ProbeMaxOutput;
            // Probe settings: P only, with no integral, derivative or feed-forward, a deadband
            // gain of 1 and zero range, so the deadband has no effect.
            WriteChecked(ch, "P", _opt.ProbeP);
            WriteChecked(ch, "I", 0);
            WriteChecked(ch, "D", 0);
            WriteChecked(ch, "FFVel", 0);
            WriteChecked(ch, "FFAccel", 0);
            WriteChecked(ch, "MaxI", 0);
            WriteChecked(ch, "DeadBandGain", 1);
            WriteChecked(ch, "DeadBandRange", 0);
            // MaxErr sits 10 counts above the kill trip.
            WriteChecked(ch, "MaxErr", _opt.ProbeFeCounts + 10.0);
            WriteChecked(ch, "MaxOutput", authority);
            WriteChecked(ch, "MaxFollowingError", _opt.ProbeFeCounts);
            // The slow profile keeps any probe move gentle.
            WriteChecked(ch, "Vel", 2000);
            WriteChecked(ch, "Accel", 20000);
            WriteChecked(ch, "Jerk", 4e6);
            // Resets the IIR filter to pass-through: a1 and a2 are 0, b0 is 1 and b1, b2 are 0,
            // matching the argument order HumLadder uses when it writes a real filter.
            _rig.WriteIir(ch, 0, 0, 0, 1, 0, 0);
            Note("FIRST CONTACT", who, "probe settings armed: authority " + F0(authority) + " (motor can barely creep), kill trip at " + F0(_opt.ProbeFeCounts) + " counts — a runaway dies in milliseconds having moved a hair.", "maxoutput");

            // Set when the input sign was inverted at least once during the loop.
            var flipped = false;
            ServoCapture lastCap = null;
            StepMetrics lastMetrics = null;
            // Two sign attempts: the native sign, then the flipped one. Authority raises decrement
            // the counter, so they never consume a sign attempt.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                if (_abort) return false;

                // A channel that cannot hold still gets its input sign flipped. A second failure
                // means neither sign works.
                if (!HoldsStill(ch))
                {
                    if (attempt == 1)
                    {
                        r.FailWhy = "channel " + ch.ToString() + " runs away with either encoder sign — wiring or drive fault";
                        Note("FIRST CONTACT", who, r.FailWhy, "diverge");
                        return false;
                    }
                    FlipInput(ch, who);
                    flipped = true;
                    continue;
                }

                // The last capture and its metrics are kept for VerifyTopology after the loop.
                var cap = _rig.StepCapture(ch, step, _opt.CaptureSamples);
                var metrics = AutopilotMath.AnalyzeStep(cap);
                lastCap = cap;
                lastMetrics = metrics;
                r.Captures++;
                // A null capture, a diverged step or an axis the board disabled is treated like
                // runaway: flip once, then fail.
                if (cap == null || metrics == null || metrics.Diverged || !_rig.IsEnabled(ch))
                {
                    if (attempt == 1)
                    {
                        r.FailWhy = "channel " + ch.ToString() + " cannot follow a tiny step with either sign";
                        Note("FIRST CONTACT", who, r.FailWhy, "diverge");
                        return false;
                    }
                    FlipInput(ch, who);
                    flipped = true;
                    continue;
                }
                // Any non-stalled follow ends the loop with the sign proven.
                if (!metrics.Stalled)
                    break;
                // A stall doubles authority up to OutputCap; the 0.001 slack tolerates
                // floating-point error at the cap. For example, 100 goes to 200, 400 and 800 with
                // a cap of 800; the next doubling fails.
                if (authority * 2 <= _opt.OutputCap + 0.001)
                {
                    authority *= 2;
                    WriteChecked(ch, "MaxOutput", authority);
                    Note("FIRST CONTACT", who, "no motion — authority raised to " + F0(authority) + " (ladder, cap " + F0(_opt.OutputCap) + ")", "maxoutput");
                    // Repeats the same sign attempt at the higher authority.
                    attempt--;
                }
                else
                {
                    r.FailWhy = "channel " + ch.ToString() + " does not move at the authority cap — brake, drive enable, or jam";
                    Note("FIRST CONTACT", who, r.FailWhy, "stall");
                    return false;
                }
            }

            // Only the master's flip is recorded in the result; a slave flip still sits on the
            // board.
            if (flipped && !isSlaveSide)
                r.InputFlipped = true;
            Note("FIRST CONTACT", who, "motor follows a " + F0(step) + "-count step — feedback sign proven" + (flipped ? " (encoder sign was reversed and has been corrected)" : "") + ".", "capture");

            if (!VerifyTopology(ax, r, ch, who, lastCap, lastMetrics))
                return false;
            if (!AskDirection(ax, r, ch, who))
                return false;
            // Scale is measured once, on the master only, and only when the plan does not supply
            // it.
            if (!isSlaveSide && (double.IsNaN(ax.CountsPerMm) || ax.CountsPerMm <= 0))
            {
                if (!CalibrateCounts(ax, r, ch, who))
                    return false;
            }
            // The channel is left disabled, so the next probe or PairLock starts from a known
            // state.
            _rig.DisableAxis(ch);
            return true;
        }

        private bool VerifyTopology(AutopilotAxisPlan ax, AutopilotAxisResult r, int ch, string who, ServoCapture cap, StepMetrics m)
        {
            // Feedback and loop character are witnessed from the probe capture, then checked
            // against the configured drive kind.
            var feedback = Topology.Witness(cap);
            var character = Topology.CharacterFromPOnlyStep(m, 0.0);
            // Only the master's witnesses are stored; a slave is still checked for contradictions.
            if (ch == ax.Ch)
            {
                r.FeedbackWitness = feedback;
                r.LoopChar = character;
            }
            var contradiction = Topology.Contradiction(r.Topo, feedback, character);
            if (contradiction != null)
            {
                r.FailWhy = contradiction;
                Note("TOPOLOGY", who, contradiction, "topology");
                return false;
            }
            Note("TOPOLOGY", who, Topology.Describe(ch, r.Topo, feedback, character, _rig.ReadParam(ch, "InputMode"), _rig.ReadParam(ch, "OutputMode")), "topology");
            // Only a torque-like master adapts the targets, and only this axis's copy.
            if (ch == ax.Ch && character == Topology.Character.TorqueLike)
            {
                Topology.AdaptTargets(_targets, character);
                Note("TOPOLOGY", who, "this drive takes a TORQUE command, so proportional gain alone can only ring — the ladder will add damping at " + F0(Targets.OvershootPct) + "% overshoot instead of waiting for " + F0(_opt.Targets.OvershootPct) + "%.", "d-gain");
            }
            return true;
        }

        private bool HoldsStill(int ch)
        {
            // A channel that refuses to enable counts as not still.
            if (!_rig.EnableAxis(ch))
                return false;
            // 0.4 s of following error at rest. The channel must still be enabled afterwards,
            // because a runaway gets killed by the trip.
            var series = _rig.RestFeSeries(ch, 0.4);
            if (!_rig.IsEnabled(ch))
                return false;
            double amp, rms;
            AutopilotMath.RestJitter(series, out amp, out rms);
            // A NaN amplitude, meaning nothing readable, counts as not still.
            return !double.IsNaN(amp) && amp < _opt.ProbeFeCounts;
        }

        private void FlipInput(int ch, string who)
        {
            // Disabled before the gain write, so the loop never runs with a half-applied sign
            // change.
            _rig.DisableAxis(ch);
            var gain = _rig.ReadParam(ch, "InputGain0");
            // A NaN or zero gain is treated as 1, so the flip always yields a usable -1 at worst.
            if (double.IsNaN(gain) || gain == 0)
                gain = 1.0;
            WriteChecked(ch, "InputGain0", -gain);
            // The guard is rebased after the sign change, because the position it reads has been
            // mirrored.
            _rig.GuardRebase();
            Note("FIRST CONTACT", who, "runaway under the hair trigger — encoder sign flipped (InputGain0 " + F2(gain) + " -> " + F2(-gain) + "), retrying", "diverge");
        }

        private bool AskDirection(AutopilotAxisPlan ax, AutopilotAxisResult r, int ch, string who)
        {
            // The move is in mm when the scale is known, otherwise in raw counts.
            var knownScale = !double.IsNaN(ax.CountsPerMm) && ax.CountsPerMm > 0;
            var dist = knownScale ? _opt.DirectionMoveMm * ax.CountsPerMm : _opt.DirectionMoveCounts;
            // At most four rounds. "SHOW ME AGAIN" uses up a round, and four reruns end in
            // failure.
            for (var round = 0; round < 4; round++)
            {
                bool tripped;
                // The out-and-back must complete untripped with the axis still enabled before the
                // operator is asked.
                var ok = _rig.MoveRelWait(ch, dist, 20, out tripped) && !tripped;
                // The pause between legs lets the operator see two separate motions.
                Pump(250);
                // & binds tighter than &&, so this is (return-leg result & outward result) && not
                // tripped.
                ok = _rig.MoveRelWait(ch, -dist, 20, out tripped) & ok && !tripped;
                if (!ok || !_rig.IsEnabled(ch))
                {
                    r.FailWhy = "axis dropped during the direction move";
                    return false;
                }

                var answer = Ask("FIRST CONTACT", ax.Name + ": WHICH WAY DID IT MOVE?",
                    "Watch the " + ax.Name + " axis" + (who.EndsWith("/slave") ? " (slave motor side)" : "") +
                    ". It just made one small move out and back (about " +
                    (knownScale ? F1(dist / ax.CountsPerMm) + " mm" : F0(dist) + " counts") +
                    "). Did the FIRST (outward) move go in the machine's POSITIVE " + ax.Name + " direction?",
                    new[] { "pos", "neg", "rerun", "abort" }, new[] { "YES — POSITIVE", "NO — NEGATIVE", "SHOW ME AGAIN", "ABORT" }, false, ch);
                if (answer == "abort")
                {
                    _abort = true;
                    return false;
                }
                if (answer == "rerun")
                    continue;

                // A negative answer inverts input and output gain together, so loop polarity is
                // unchanged while machine positive and command positive come to agree.
                if (answer == "neg")
                {
                    _rig.DisableAxis(ch);
                    var inGain = _rig.ReadParam(ch, "InputGain0");
                    // NaN or zero gains fall back to 1 before being negated.
                    if (double.IsNaN(inGain) || inGain == 0) inGain = 1.0;
                    var outGain = _rig.ReadParam(ch, "OutputGain");
                    if (double.IsNaN(outGain) || outGain == 0) outGain = 1.0;
                    WriteChecked(ch, "InputGain0", -inGain);
                    WriteChecked(ch, "OutputGain", -outGain);
                    // Rebased for the same reason as in FlipInput: the reported position has been
                    // mirrored.
                    _rig.GuardRebase();
                    r.DirectionFlipped = true;
                    Note("FIRST CONTACT", who, "direction flipped the safe way (InputGain0 AND OutputGain together) — machine positive now matches command positive.", "slave-sign");
                    // The flipped loop must hold still and follow a probe step again before
                    // direction counts as confirmed.
                    if (!HoldsStill(ch))
                    {
                        r.FailWhy = "axis unstable after the direction flip — wiring inconsistent";
                        return false;
                    }
                    var step = Math.Max(10.0, _opt.ProbeFeCounts * _opt.ProbeSignStepFrac);
                    var cap = _rig.StepCapture(ch, step, _opt.CaptureSamples);
                    r.Captures++;
                    var metrics = AutopilotMath.AnalyzeStep(cap);
                    if (cap == null || metrics == null || metrics.Diverged || metrics.Stalled || !_rig.IsEnabled(ch))
                    {
                        r.FailWhy = "axis cannot follow after the direction flip";
                        return false;
                    }
                }
                // A "pos" answer, or a neg answer that re-proved itself, ends here.
                return true;
            }
            r.FailWhy = "direction never confirmed";
            return false;
        }

        private bool CalibrateCounts(AutopilotAxisPlan ax, AutopilotAxisResult r, int ch, string who)
        {
            // Two operator-measured moves: 1000 counts for a first estimate, then a longer
            // refinement sized from it.
            Stage("COUNTS " + ax.Name);
            var firstMove = 1000.0;
            bool tripped;
            // The calibration move must complete untripped, or the numbers entered would not
            // describe a known count.
            if (!_rig.MoveRelWait(ch, firstMove, 20, out tripped) || tripped)
            {
                r.FailWhy = "calibration move failed";
                return false;
            }
            // The gate asks for a number. A blank or non-positive entry parses as NaN and aborts
            // the session.
            var firstMm = ParseMm(Ask("COUNTS", ax.Name + ": MEASURE THE MOVE",
                "The axis just moved by " + F0(firstMove) + " encoder counts. Measure how far it physically moved (tape measure / caliper) and enter it in millimetres.",
                null, null, true));
            if (double.IsNaN(firstMm))
            {
                _abort = true;
                return false;
            }
            // CommissionMath turns the commanded counts and measured mm into counts/mm; NaN means
            // the pair is not usable.
            var firstCpm = CommissionMath.CountsPerMmFromMeasured(firstMove, firstMm);
            if (double.IsNaN(firstCpm))
            {
                r.FailWhy = "measured distance does not make sense against " + F0(firstMove) + " counts";
                Note("COUNTS", who, r.FailWhy, null);
                return false;
            }
            // The return leg's outcome is not checked.
            _rig.MoveRelWait(ch, -firstMove, 20, out tripped);

            // The refinement covers 15 mm at the first estimate, capped at half the arena. For
            // example, at 1000 counts/mm it is 15000 counts unless the arena is under 30000.
            var secondMove = Math.Min(15.0 * firstCpm, ArenaOf(ax) * 0.5);
            if (!_rig.MoveRelWait(ch, secondMove, 30, out tripped) || tripped)
            {
                r.FailWhy = "calibration refinement move failed";
                return false;
            }
            var secondMm = ParseMm(Ask("COUNTS", ax.Name + ": MEASURE ONCE MORE",
                "One refinement: it moved " + F0(secondMove) + " counts this time. Enter the measured millimetres.",
                null, null, true));
            if (double.IsNaN(secondMm))
            {
                _abort = true;
                return false;
            }
            // A NaN second estimate is accepted here and replaced by the first one below.
            var secondCpm = CommissionMath.CountsPerMmFromMeasured(secondMove, secondMm);
            _rig.MoveRelWait(ch, -secondMove, 30, out tripped);

            // The longer refinement is preferred, because a fixed measuring error matters less
            // over more counts.
            var cpm = double.IsNaN(secondCpm) ? firstCpm : secondCpm;
            // Written into the shared plan object, so every later stage in this run uses the
            // measured scale.
            ax.CountsPerMm = cpm;
            r.CountsPerMm = cpm;
            Note("COUNTS", who, "counts per mm measured: " + F1(cpm) + " (first pass " + F1(firstCpm) + ").", "arena");
            // Re-armed with the new scale, so the arena radii are recomputed. Every channel is
            // disabled by this, which suits FirstContact's final disable.
            RearmGuard();
            return true;
        }

        private void RearmGuard(AutopilotAxisPlan stageCAxis = null)
        {
            // The guard is stopped and every channel disabled before re-arming, so no axis is
            // enabled while the guard is down.
            _rig.GuardStop();
            foreach (var ch in AllChannels())
                _rig.DisableAxis(ch);
            if (!ArmGuard(stageCAxis))
            {
                _abort = true;
                // Thrown rather than returned so the whole axis unwinds through Run's per-axis
                // catch with _abort already set.
                throw new InvalidOperationException("the board-side guard could not be re-armed");
            }
        }

        private bool PairLock(AutopilotAxisPlan ax, AutopilotAxisResult r)
        {
            // Gears a pair and proves it moves as one, with a second settled attempt before
            // blaming one side.
            Stage("PAIR LOCK " + ax.Name);
            var master = ax.Ch;
            var slave = ax.SlaveCh;
            // A scratch pair is geared fresh, and the slave copies the master's proven loop and
            // kill settings.
            if (ax.FromScratch)
            {
                // The gain comes from the normalisation helper with both arguments true.
                var gain = AutopilotMath.SlaveGainAfterNormalize(true, true);
                WriteChecked(slave, "SlaveGain", gain);
                // MasterAxis is written after SlaveGain, so when gearing takes effect the gain is
                // already in place.
                WriteChecked(slave, "MasterAxis", master);
                r.SlaveGainLive = gain;
                foreach (var name in new[] { "P", "I", "D", "FFVel", "FFAccel", "MaxI", "MaxErr", "MaxOutput", "MaxFollowingError", "DeadBandGain", "DeadBandRange" })
                    WriteChecked(slave, name, _rig.ReadParam(master, name));
            }
            else
            {
                // A refine pair must already be geared to this master with a usable gain; nothing
                // is rewritten.
                var masterAxis = _rig.ReadParam(slave, "MasterAxis");
                var slaveGain = _rig.ReadParam(slave, "SlaveGain");
                // Any mismatch, a NaN gain or a zero gain refuses the pair.
                if ((int)masterAxis != master || double.IsNaN(slaveGain) || slaveGain == 0)
                {
                    r.FailWhy = ax.Name + "'s slave (channel " + slave.ToString() + ") is not geared to its master in the machine's own setup right now (MasterAxis " + F0(masterAxis) + ", SlaveGain " + F1(slaveGain) + ") — refusing to move the pair. Run INIT so the service gearing is live, or run FROM SCRATCH to rebuild it from probes.";
                    Note("PAIR LOCK", ax.Name, r.FailWhy, "gantry");
                    return false;
                }
                r.SlaveGainLive = slaveGain;
                Note("PAIR LOCK", ax.Name, "refine: the pair keeps its service gearing (slave ch" + slave.ToString() + " follows ch" + master.ToString() + " at gain " + F1(slaveGain) + ") and each side keeps its own proven loop — verifying co-motion, changing nothing.", "gantry");
            }

            if (!EnsureAlive(ax))
            {
                r.FailWhy = "pair would not enable together";
                Note("PAIR LOCK", ax.Name, r.FailWhy, "gantry");
                return false;
            }

            // The round-trip distance follows the same mm-or-counts rule as AskDirection.
            var dist = !double.IsNaN(ax.CountsPerMm) && ax.CountsPerMm > 0 ? _opt.DirectionMoveMm * ax.CountsPerMm : _opt.DirectionMoveCounts;
            // At most two iterations: the first failure settles and retries, the second returns
            // false.
            for (var attempt = 1; ; attempt++)
            {
                // Latched peaks are cleared so the ones read below belong to this round trip.
                _rig.FePeakReset();
                bool tripped;
                // The return leg runs only when the outward leg succeeded untripped, because &&
                // short-circuits.
                var moved = _rig.MoveRelWait(master, dist, 20, out tripped) && !tripped &&
                            _rig.MoveRelWait(master, -dist, 20, out tripped) && !tripped;
                var fault = _rig.GuardFault();
                // Success needs both legs, no guard fault, and both motors still enabled.
                if (moved && fault == 0 && _rig.IsEnabled(master) && _rig.IsEnabled(slave))
                    break;

                var peakMaster = _rig.FePeakOf(master);
                var peakSlave = _rig.FePeakOf(slave);
                var killMaster = _rig.ReadParam(master, "MaxFollowingError");
                var killSlave = _rig.ReadParam(slave, "MaxFollowingError");
                // Each side's share is its peak over its own kill. For example, master 120 of 400
                // is 0.3 and slave 300 of 400 is 0.75, so the slave is named. A tie names the
                // master.
                var shareMaster = !double.IsNaN(peakMaster) && killMaster > 0 ? peakMaster / killMaster : 0.0;
                var shareSlave = !double.IsNaN(peakSlave) && killSlave > 0 ? peakSlave / killSlave : 0.0;
                var masterFirst = shareMaster >= shareSlave;
                var culprit = masterFirst ? "channel " + master.ToString() + " (the MASTER motor)" : "channel " + slave.ToString() + " (the SLAVE motor)";
                var story = culprit + " tripped first: its follow error peaked at " + F1(masterFirst ? peakMaster : peakSlave) + " counts against its " + F0(masterFirst ? killMaster : killSlave) + "-count kill, while its twin peaked at " + F1(masterFirst ? peakSlave : peakMaster) + ". The board killed both the same servo cycle — the beam never saw a one-sided push.";

                if (attempt == 1)
                {
                    Note("PAIR LOCK", ax.Name, story + " This was the first paired move moments after the E-STOP drill's power-chain reset — a drive can still be in its soft-launch state. Settling for a few seconds, then verifying once more.", "gantry");
                    _rig.DisableAxis(master);
                    _rig.DisableAxis(slave);
                    // The pair is waited to rest before re-arming, so the guard rebases on a still
                    // machine.
                    WaitPairAtRest(ax);
                    RearmGuard();
                    // A further three-second settle before the retry.
                    Pump(3000);
                    // EnablePairTogether enables the slave before the master and restores pair
                    // mode.
                    if (!EnablePairTogether(ax))
                    {
                        r.FailWhy = "pair would not re-enable for the second verification attempt";
                        return false;
                    }
                }
                else
                {
                    // A second failure blames the same side's drive rather than the pairing.
                    r.FailWhy = story + " Twice in a row on the same gentle probe — that is " + culprit + "'s own problem, not a pairing problem: check that motor's drive power and readiness, then run the Autopilot again.";
                    Note("PAIR LOCK", ax.Name, r.FailWhy, "gantry");
                    _rig.DisableAxis(master);
                    _rig.DisableAxis(slave);
                    return false;
                }
            }

            var slavePeak = _rig.FePeakOf(slave);
            Note("PAIR LOCK", ax.Name, "pair moves as one: slave follow error peaked at " + F1(slavePeak) + " counts over a " + F0(dist) + "-count round trip. Divergence watch and pair lock stay armed for everything that follows.", "gantry");
            return true;
        }

        private bool GainLadder(AutopilotAxisPlan ax, AutopilotAxisResult r)
        {
            // The master is tuned with every gain write mirrored to the slave, so the coupled pair
            // climbs as one.
            Stage("GAIN LADDER " + ax.Name);
            if (!TuneChannelGains(ax, r, ax.Ch, "", ax.SlaveCh))
                return false;
            if (ax.SlaveCh >= 0)
            {
                // The final loop values are copied to the slave again, because WitnessGains and
                // the ladder may leave them on the master after the mirrored writes.
                foreach (var name in new[] { "P", "D", "MaxOutput", "MaxErr", "MaxFollowingError" })
                    WriteChecked(ax.SlaveCh, name, _rig.ReadParam(ax.Ch, name));
                // The copied pair must then share load evenly under a slaved round trip.
                if (!VerifySlaveTwin(ax, r))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// A move-judged P/D ladder: profiled judge moves, speeding up until the move becomes hard
        /// to track, then a step phase with a bounded number of raises, and finally WitnessGains.
        /// The ladder falls back to TuneChannelGainsByStep when the arena cannot hold a judge move.
        /// </summary>
        private bool TuneChannelGains(AutopilotAxisPlan ax, AutopilotAxisResult r, int ch, string tag, int mirrorCh = -1)
        {
            var who = ax.Name + tag;
            // The tune kill and MaxErr are written to both motors before enabling, so the first
            // judge move already runs under them.
            WriteMirrored(ch, mirrorCh, "MaxFollowingError", _opt.TuneFeCounts);
            WriteMirrored(ch, mirrorCh, "MaxErr", AutopilotMath.FinalMaxErr(_opt.TuneFeCounts));
            if (!EnsureAlive(ax))
            {
                r.FailWhy = "channel " + ch.ToString() + " will not enable for the gain ladder";
                return false;
            }

            // Starts from the gains on the board; unusable values fall back to the probe defaults.
            var gainP = _rig.ReadParam(ch, "P");
            if (double.IsNaN(gainP) || gainP <= 0) gainP = _opt.ProbeP;
            var gainD = _rig.ReadParam(ch, "D");
            if (double.IsNaN(gainD) || gainD < 0) gainD = 0.0;
            var maxOut = _rig.ReadParam(ch, "MaxOutput");
            if (double.IsNaN(maxOut) || maxOut <= 0) maxOut = _opt.ProbeMaxOutput;

            // Set each time a raise follows a clean measurement; it is the value kept if the
            // capture budget runs out.
            var lastStableP = double.NaN;
            var prevP = gainP;
            var prevD = gainD;
            var backedOff = false;
            var cpm = !double.IsNaN(ax.CountsPerMm) && ax.CountsPerMm > 0 ? ax.CountsPerMm : double.NaN;
            var arena = ArenaOf(ax);
            // The upper speed for judge moves: in mm/s times scale when the scale is known,
            // otherwise a counts limit.
            var vCap = double.IsNaN(cpm) ? _opt.JudgeMoveMaxCounts : _opt.JudgeMoveMaxMmS * cpm;
            var entryVel = SnapshotOf(ch, "Vel");
            var entryAccel = SnapshotOf(ch, "Accel");
            // A refine axis may judge at a fraction of its own service speed, if that is higher.
            if (!ax.FromScratch && !double.IsNaN(entryVel) && entryVel > 0)
                vCap = Math.Max(vCap, entryVel * _opt.JudgeMoveServiceFrac);
            // A refine axis keeps its own entry acceleration as a cap when that exceeds 20000;
            // otherwise acceleration is unbounded here.
            var accelCap = !ax.FromScratch && !double.IsNaN(entryAccel) && entryAccel > 20000 ? entryAccel : double.PositiveInfinity;
            // Never above the motor's ceiling from the plan.
            if (vCap > ax.MotorCeilCountsPerSec)
                vCap = ax.MotorCeilCountsPerSec;
            if (arena > 0)
            {
                // Shrinks the cap by 20 percent at a time, at most 40 times, until a judge move
                // fits in 70 percent of the arena.
                for (var i = 0; i < 40 && JudgeDist(vCap, accelCap) > arena * 0.7; i++)
                    vCap *= 0.8;
            }
            // The floor is at least 300 counts/s and at least 0.8 mm/s when the scale is known.
            var vFloor = Math.Max(300.0, double.IsNaN(cpm) ? 500.0 : 0.8 * cpm);
            if (vCap < vFloor)
                vCap = vFloor;
            // The first judge speed is 4 mm/s, or 2500 counts/s without a scale, held between the
            // floor and the cap.
            var vJudge = Math.Min(vCap, Math.Max(vFloor, double.IsNaN(cpm) ? 2500.0 : 4.0 * cpm));
            // If even the floor speed does not fit, the whole axis is tuned on steps instead.
            if (arena > 0 && JudgeDist(vFloor, accelCap) > arena * 0.7)
            {
                Note("GAIN LADDER", who, "arena too small for a profiled judge move — falling back to step-judged gains for this axis (conservative: a step over-excites structure)", "gain-move");
                return TuneChannelGainsByStep(ax, r, ch, tag, mirrorCh);
            }

            // Best peak so far and the count of consecutive flat raises. Together they find the
            // knee where more P stops buying tracking.
            var bestPeak = double.NaN;
            var plateau = 0;
            var kneeP = double.NaN;
            // False while gains are judged by profiled moves, true once the fastest allowed move
            // is tracked too easily to judge.
            var stepPhase = false;
            var stepRaises = 0;
            // The P and D last proven by moves. The step phase never ships anything lower.
            var movedP = double.NaN;
            var movedD = 0.0;
            // The step is 0.4 mm with an 80-count minimum, capped at half the tune kill, and
            // further reduced by PairStepFrac on a gantry.
            var stepCounts = !double.IsNaN(cpm) ? Math.Max(80.0, 0.4 * cpm) : _opt.TuneStepCounts;
            stepCounts = Math.Min(stepCounts, _opt.TuneFeCounts * 0.5);
            if (mirrorCh >= 0)
                stepCounts = Math.Min(stepCounts, _opt.TuneFeCounts * 0.5 * Targets.PairStepFrac);

            var settled = false;
            // Every loop pass consumes one capture, including passes that only retune the judge
            // speed.
            for (var capture = 0; capture < _opt.MaxCapturesPerAxis; capture++)
            {
                if (_abort) return false;
                // The guard heartbeat is fed on each pass, because analysis and decisions between
                // captures take time.
                _rig.GuardHeartbeat();

                AutopilotMath.GainDecision decision;
                MoveMetrics move = null;
                StepMetrics step = null;
                double restAmp, restRms;

                if (!stepPhase)
                {
                    // The judge acceleration is four times the speed with a 20000 floor, capped by
                    // accelCap, matching JudgeDist.
                    var accel = Math.Min(Math.Max(vJudge * 4.0, 20000.0), accelCap);
                    var dist = JudgeDist(vJudge, accelCap);
                    WriteChecked(ch, "Vel", vJudge);
                    WriteChecked(ch, "Accel", accel);
                    WriteChecked(ch, "Jerk", Math.Max(accel * 10.0, 4e6));
                    // The capture covers out and back at cruise, plus four ramp times and 0.9 s of
                    // settle, capped at 38000 samples. For example, at 4000 counts/s, 20000
                    // counts/s^2 and 2200 counts that is 2.8 s.
                    var samples = Math.Min(38000, (int)((dist / vJudge * 2.0 + 4.0 * (vJudge / accel) + 0.9) / _rig.ServoDtSec));
                    // Latched peaks are cleared only for a pair, because only the pair checks and
                    // TripStory read them.
                    if (mirrorCh >= 0)
                        _rig.FePeakReset();
                    var moveCap = _rig.MoveCapture(ch, dist, samples);
                    r.Captures++;
                    // A lost capture or dropped axis restores the previous P and D and fails the
                    // axis with the guard's or the peaks' explanation.
                    if (moveCap == null || !_rig.IsEnabled(ch))
                    {
                        r.FailWhy = TripStory(ch, mirrorCh);
                        Note("GAIN LADDER", who, r.FailWhy, "fe-kill");
                        WriteMirrored(ch, mirrorCh, "P", prevP);
                        WriteMirrored(ch, mirrorCh, "D", prevD);
                        return false;
                    }
                    move = AutopilotMath.AnalyzeMove(moveCap);
                    // Only a clean move, neither stalled nor diverged, can retune the judge speed.
                    var clean = move != null && !move.Stalled && !move.Diverged;
                    // Tracking error above the safety fraction of the kill slows the judge by 0.6,
                    // never below the floor. Gains are left alone and the pass is spent.
                    if (clean && move.MovePeakFeCounts > _opt.TuneFeCounts * Targets.MoveFeSafetyFrac && vJudge > vFloor * 1.01)
                    {
                        vJudge = Math.Max(vFloor, vJudge * 0.6);
                        Note("GAIN LADDER", who, move.ToString() + " -> the judge move demands more tracking than this stiffness has — slowing the excitation to " + F0(vJudge) + " counts/s (the ambition stays)", "gain-move");
                        continue;
                    }
                    // Saturated output means authority, not gains, is limiting, so the excitation
                    // slows instead.
                    if (clean && move.SatFrac > Targets.MaxSatFrac && vJudge > vFloor * 1.01)
                    {
                        vJudge = Math.Max(vFloor, vJudge * 0.6);
                        Note("GAIN LADDER", who, move.ToString() + " -> the move outruns the output authority, not the gains — slowing the excitation to " + F0(vJudge) + " counts/s", "gain-move");
                        continue;
                    }
                    // An error under max(6, 4x noise) is too small to judge. The move speeds up if
                    // the cap allows, otherwise the ladder switches to steps.
                    if (clean && move.MovePeakFeCounts < Math.Max(6.0, move.NoiseCounts * 4.0))
                    {
                        if (vJudge < vCap * 0.99)
                        {
                            // Room is half the safe tracking budget.
                            var room = _opt.TuneFeCounts * Targets.MoveFeSafetyFrac * 0.5;
                            // The hop lies between 1.5 and QuickenHopMax. For example, 100 counts
                            // of room over a 10-count peak asks for 10, clipped to the maximum.
                            var hop = Math.Max(1.5, Math.Min(_opt.QuickenHopMax, room / Math.Max(0.5, move.MovePeakFeCounts)));
                            vJudge = Math.Min(vCap, vJudge * hop);
                            Note("GAIN LADDER", who, move.ToString() + " -> tracking outran the excitation — judge move quickens x" + F1(hop) + " to " + F0(vJudge) + " counts/s before any further raise", "gain-move");
                            // Peaks at a new speed do not compare with the old ones, so knee
                            // tracking restarts.
                            bestPeak = double.NaN;
                            plateau = 0;
                            kneeP = double.NaN;
                            continue;
                        }
                        // At the cap the move-proven P and D are frozen as the floor for the step
                        // phase.
                        stepPhase = true;
                        movedP = gainP;
                        movedD = gainD;
                        Note("GAIN LADDER", who, move.ToString() + " -> tracking beat the fastest judge move the arena and motor allow (P " + F2(gainP) + " proven by moves) — climbing the rest of the way on step evidence under bounded-decay rules", "gain-move");
                    }
                }

                if (stepPhase)
                {
                    // The pair peaks are reset so the strain check below reads only this step's
                    // peaks.
                    if (mirrorCh >= 0)
                        _rig.FePeakReset();
                    var stepCap = _rig.StepCapture(ch, stepCounts, _opt.CaptureSamples);
                    r.Captures++;
                    // A step trip in the step phase ends the ladder at the move-proven gains
                    // rather than failing the axis.
                    if (stepCap == null || !_rig.IsEnabled(ch))
                    {
                        var story = TripStory(ch, mirrorCh);
                        Note("GAIN LADDER", who, story + " — the step phase ends here: the move-proven gains stand (P " + F2(movedP) + " / D " + F2(movedD) + ") and face the witness", "fe-kill");
                        WriteMirrored(ch, mirrorCh, "P", movedP);
                        WriteMirrored(ch, mirrorCh, "D", movedD);
                        gainP = movedP;
                        gainD = movedD;
                        // Flagged because the ladder stopped on a trip rather than on a clean
                        // verdict.
                        r.StrainLimited = true;
                        // The pair is recovered before the witness, which needs the axis enabled.
                        RecoverPair(ax);
                        if (!_rig.IsEnabled(ch))
                        {
                            r.FailWhy = story + " — and the pair would not re-enable afterwards";
                            return false;
                        }
                        settled = true;
                        break;
                    }
                    step = AutopilotMath.AnalyzeStep(stepCap);
                    // Rest jitter is measured after each step so the decision can veto gains that
                    // make the axis hum.
                    AutopilotMath.RestJitter(_rig.RestFeSeries(ch, 0.4), out restAmp, out restRms);
                    decision = AutopilotMath.DecideGainsStepPhase(step, gainP, gainD, maxOut, lastStableP, restAmp, Targets);
                    // On a pair, a raise is overruled when the slave's latched peak exceeds 1.5x
                    // the master's plus 10, or the strain fraction of the kill. For example, a
                    // master peak of 40 allows the slave up to 70.
                    if (mirrorCh >= 0 && decision.Action == AutopilotMath.GainAction.RaiseP)
                    {
                        var peakMaster = _rig.FePeakOf(ch);
                        var peakMirror = _rig.FePeakOf(mirrorCh);
                        if (peakMirror > 1.5 * Math.Max(peakMaster, 1.0) + 10.0 || peakMirror > _opt.TuneFeCounts * Targets.PairStepStrainFrac)
                        {
                            decision.Action = AutopilotMath.GainAction.Accept;
                            decision.Why = "the slaved partner answered that step at a latched FE peak of " + F0(peakMirror) + " counts (master " + F0(peakMaster) + ", its kill " + F0(_opt.TuneFeCounts) + ") — a coupled pair climbs no further than this: more stiffness racks the beam, it does not buy tracking (P " + F2(gainP) + " / D " + F2(gainD) + ")";
                            decision.Knowledge = "gantry";
                            r.StrainLimited = true;
                        }
                    }
                }
                else
                {
                    AutopilotMath.RestJitter(_rig.RestFeSeries(ch, 0.4), out restAmp, out restRms);
                    // The move phase passes the best peak and whether two flat raises have
                    // accumulated, so the decision can recognise a plateau.
                    decision = AutopilotMath.DecideGainsFromMove(move, gainP, gainD, maxOut, lastStableP, restAmp, bestPeak, plateau >= 2, Targets);
                }

                // After any back-off, a request to raise again is turned into acceptance, so the
                // ladder cannot climb back into the ceiling it just found.
                if (backedOff && decision.Action == AutopilotMath.GainAction.RaiseP)
                {
                    decision.Action = AutopilotMath.GainAction.Accept;
                    decision.Why = "clean after backing off the plant's ceiling — settled at P " + F2(gainP) + " / D " + F2(gainD);
                    decision.Knowledge = "osc-onset";
                }
                // The counter increments only on step-phase raises; the && short-circuits before
                // ++ otherwise.
                if (stepPhase && decision.Action == AutopilotMath.GainAction.RaiseP && ++stepRaises > Targets.StepPhaseMaxRaises)
                {
                    decision.Action = AutopilotMath.GainAction.Accept;
                    decision.Why = Targets.StepPhaseMaxRaises.ToString() + " raises above the move-proven point and nothing objected — stopping at that stated margin (P " + F2(gainP) + " / D " + F2(gainD) + ") rather than crediting the step with more proof than it carries";
                    decision.Knowledge = "gain-move";
                }

                var lead = stepPhase
                    ? (step != null ? step.ToString() + " -> " : "")
                    : (move != null ? move.ToString() + " -> " : "");
                Note("GAIN LADDER", who, lead + decision.Why, decision.Knowledge);

                var done = false;
                switch (decision.Action)
                {
                    case AutopilotMath.GainAction.RaiseP:
                        // Plateau tracking runs in the move phase only, before bestPeak takes this
                        // move's peak.
                        if (!stepPhase && move != null)
                        {
                            if (!double.IsNaN(bestPeak) && bestPeak > 0)
                            {
                                // A raise is flat when it improved on the best peak by less than
                                // KneeImprovePct. For example, 100 down to 97 is 3 percent.
                                var flat = (1.0 - move.MovePeakFeCounts / bestPeak) * 100.0 < Targets.KneeImprovePct;
                                // The first flat raise marks the knee at the P that produced the
                                // previous measurement.
                                if (flat && plateau == 0)
                                    kneeP = prevP;
                                // Any real improvement clears the knee; a later plateau must start
                                // fresh.
                                if (!flat)
                                    kneeP = double.NaN;
                                plateau = flat ? plateau + 1 : 0;
                            }
                            if (double.IsNaN(bestPeak) || move.MovePeakFeCounts < bestPeak)
                                bestPeak = move.MovePeakFeCounts;
                        }
                        // The P just measured clean becomes the fallback before the raise is
                        // applied.
                        lastStableP = gainP;
                        prevP = gainP;
                        gainP = decision.NewP;
                        WriteMirrored(ch, mirrorCh, "P", gainP);
                        break;
                    case AutopilotMath.GainAction.BackOffP:
                        // In the step phase a retreat below the move-proven P is refused, and
                        // those gains stand.
                        if (stepPhase && decision.NewP < movedP)
                        {
                            Note("GAIN LADDER", who, "the step ring asked to settle at P " + F2(decision.NewP) + " — BELOW the move-proven P " + F2(movedP) + ". A step excites what no jerk-limited service move ever runs, so the retreat is refused: the move-proven gains stand (P " + F2(movedP) + " / D " + F2(movedD) + ") and face the witness.", "gain-move");
                            WriteMirrored(ch, mirrorCh, "P", movedP);
                            WriteMirrored(ch, mirrorCh, "D", movedD);
                            gainP = movedP;
                            gainD = movedD;
                            done = true;
                            break;
                        }
                        prevP = gainP;
                        gainP = decision.NewP;
                        WriteMirrored(ch, mirrorCh, "P", gainP);
                        // Remembered so any later raise request is accepted instead, as handled
                        // above.
                        backedOff = true;
                        break;
                    case AutopilotMath.GainAction.RaiseD:
                    case AutopilotMath.GainAction.TrimD:
                        prevD = gainD;
                        gainD = decision.NewD;
                        WriteMirrored(ch, mirrorCh, "D", gainD);
                        break;
                    case AutopilotMath.GainAction.RaiseOutput:
                        maxOut = decision.NewMaxOutput;
                        WriteMirrored(ch, mirrorCh, "MaxOutput", maxOut);
                        break;
                    case AutopilotMath.GainAction.VetoJitter:
                        // A jitter veto rolls back to the previous P and D and ends the ladder as
                        // hum-limited.
                        WriteMirrored(ch, mirrorCh, "P", prevP);
                        WriteMirrored(ch, mirrorCh, "D", prevD);
                        gainP = prevP;
                        gainD = prevD;
                        r.HumLimited = true;
                        done = true;
                        break;
                    case AutopilotMath.GainAction.Accept:
                        // A decision may retreat to the knee, but only if a knee below the current
                        // P was recorded.
                        if (decision.RetreatToKnee && !double.IsNaN(kneeP) && kneeP > 0 && kneeP < gainP)
                        {
                            Note("GAIN LADDER", who, "the plateau began at P " + F2(kneeP) + " — settling there, not at the top of it (the raises past the knee bought under " + F0(Targets.KneeImprovePct) + "% each)", "gain-move");
                            gainP = kneeP;
                            WriteMirrored(ch, mirrorCh, "P", gainP);
                        }
                        // Saturation at acceptance marks the axis as authority-limited, using the
                        // measurement from whichever phase decided.
                        if (!stepPhase && move != null && move.SatFrac > Targets.MaxSatFrac)
                            r.AuthorityLimited = true;
                        if (stepPhase && step != null && step.SatFrac > Targets.MaxSatFrac)
                            r.AuthorityLimited = true;
                        done = true;
                        break;
                    case AutopilotMath.GainAction.FailUnstable:
                    case AutopilotMath.GainAction.FailStalled:
                        // Hard failures return at once; the outer Run loop rolls the axis back.
                        r.FailWhy = decision.Why;
                        return false;
                }
                if (done)
                {
                    settled = true;
                    break;
                }
            }

            // With the budget spent and no acceptance, the last P measured clean is restored when
            // one exists.
            if (!settled)
            {
                Note("GAIN LADDER", who, "capture budget reached — keeping the last stable point", "osc-onset");
                if (!double.IsNaN(lastStableP))
                {
                    gainP = lastStableP;
                    WriteMirrored(ch, mirrorCh, "P", gainP);
                }
            }

            // The witness may lower P further and writes what it settles on.
            if (!WitnessGains(ax, r, ch, mirrorCh, who, ref gainP, ref gainD))
                return false;

            // The result is read back from the board, so it reflects exactly what the channel now
            // holds.
            r.P = _rig.ReadParam(ch, "P");
            r.D = _rig.ReadParam(ch, "D");
            r.MaxOutput = _rig.ReadParam(ch, "MaxOutput");
            Note("GAIN LADDER", who, "gains settled: P " + F2(r.P) + ", D " + F2(r.D) + ", authority " + F0(r.MaxOutput), "p-gain");
            return true;
        }

        /// <summary>
        /// Profile length for a judge move: acceleration follows the ladder's rule, and distance is
        /// v²/a plus 0.35 s of cruise. For example, v = 4000 gives a = 20000 and 800 + 1400 = 2200
        /// counts.
        /// </summary>
        private static double JudgeDist(double v, double aCap = double.PositiveInfinity)
        {
            var accel = Math.Min(Math.Max(v * 4.0, 20000.0), aCap);
            return v * v / accel + v * 0.35;
        }

        /// <summary>
        /// Kicks the axis with steps at the current P and accepts the first clean verdict.
        /// Otherwise P walks down by the configured factors until a clean step appears, the ring is
        /// shown not to depend on P, or P would drop below the floor. p holds the final value on a
        /// true return.
        /// </summary>
        private bool WitnessGains(AutopilotAxisPlan ax, AutopilotAxisResult r, int ch, int mirrorCh, string who, ref double p, ref double d)
        {
            // The same step-size rule as the ladder's step phase, so the witness kicks no harder
            // than the ladder did.
            var stepCounts = !double.IsNaN(ax.CountsPerMm) && ax.CountsPerMm > 0 ? Math.Max(80.0, 0.4 * ax.CountsPerMm) : _opt.TuneStepCounts;
            stepCounts = Math.Min(stepCounts, _opt.TuneFeCounts * 0.5);
            if (mirrorCh >= 0)
                stepCounts = Math.Min(stepCounts, _opt.TuneFeCounts * 0.5 * Targets.PairStepFrac);
            // At least 0.9 s of samples, so a slow ring can show whether it dies. The 1e-5 floor
            // avoids a division by zero, and the total is capped at 38000.
            var samples = Math.Min(38000, Math.Max(_opt.CaptureSamples, (int)(0.9 / Math.Max(1e-5, _rig.ServoDtSec))));
            var startP = p;
            // The floor is the start divided by at least 2, but not below 2 percent of the probe
            // P. For example, a start of 10 with a divisor of 8 gives 1.25.
            var floorP = Math.Max(startP / Math.Max(2.0, Targets.WitnessFloorDiv), _opt.ProbeP * 0.02);
            // One row per ringing verdict: P, frequency, decay ratio and amplitude.
            var rings = new List<double[]>();
            var ringHz = double.NaN;
            var attempts = 0;

            for (var i = 0; i < Targets.WitnessMaxAttempts; i++)
            {
                if (_abort) return false;
                _rig.GuardHeartbeat();
                // Earlier trips may have dropped the pair, so it is recovered before each kick.
                if (!EnsureAlive(ax))
                {
                    r.FailWhy = "axis will not re-enable for the stability witness";
                    return false;
                }
                if (mirrorCh >= 0)
                    _rig.FePeakReset();
                var cap = _rig.StepCapture(ch, stepCounts, samples);
                r.Captures++;
                attempts++;

                double factor;
                // A trip is recovered and backs off by the trip factor, which is stronger than the
                // ordinary back-off.
                if (cap == null || !_rig.IsEnabled(ch))
                {
                    Note("GAIN LADDER", who, TripStory(ch, mirrorCh) + " — the witness kick at P " + F2(p) + " was far over this structure's ceiling, halving the stiffness", "fe-kill");
                    RecoverPair(ax);
                    factor = Targets.WitnessTripBackOffFactor;
                }
                else
                {
                    var metrics = AutopilotMath.AnalyzeStep(cap);
                    // The verdict combines the step metrics with the axis's targets.
                    var verdict = AutopilotMath.StepWitness(metrics, Targets);
                    Note("GAIN LADDER", who, verdict.Why, verdict.Knowledge);
                    if (verdict.Action == AutopilotMath.GainAction.Accept)
                    {
                        // The walk-down is only journaled when P actually moved; the 0.999 factor
                        // ignores rounding.
                        if (p < startP * 0.999)
                            Note("GAIN LADDER", who, "stiffness settled at P " + F2(p) + " — the witness walked it down from " + F2(startP) + ": above here a " + (double.IsNaN(ringHz) ? "" : F0(ringHz) + " Hz ") + "ring will not die when kicked. A real jerk-limited move never kicks like a step — tracking stays what the ladder measured. This is the machine's honest ceiling, not a fault", "osc-onset");
                        return true;
                    }
                    // Stalls and instabilities end the witness immediately.
                    if (verdict.Action == AutopilotMath.GainAction.FailStalled || verdict.Action == AutopilotMath.GainAction.FailUnstable)
                    {
                        r.FailWhy = verdict.Why;
                        return false;
                    }
                    if (metrics != null)
                    {
                        if (!double.IsNaN(metrics.OscFreqHz))
                            ringHz = metrics.OscFreqHz;
                        // The ring amplitude in counts is the overshoot percentage of the step.
                        // For example, 20 percent of 160 is 32 counts.
                        var ringAmp = double.IsNaN(metrics.OvershootPct) ? double.NaN : Math.Abs(metrics.OvershootPct) / 100.0 * Math.Abs(stepCounts);
                        rings.Add(new[] { p, metrics.OscFreqHz, metrics.DecayRatio, ringAmp });
                    }
                    factor = Targets.WitnessBackOffFactor;
                }

                // If the recorded rings keep their character while P drops, lowering P further
                // cannot help, so the axis fails with the frequency to look for.
                if (AutopilotMath.RingIgnoresStiffness(rings))
                {
                    var firstP = rings[0][0];
                    var lastP = rings[rings.Count - 1][0];
                    r.FailWhy = "a " + (double.IsNaN(ringHz) ? "" : F0(ringHz) + " Hz ") + "ring survived every stiffness the witness tried — P " + F2(firstP) + " down to " + F2(lastP) + ", same frequency, same refusal to die. That oscillation is not commanded by this loop: it lives in the drive's own tuning or the machine's structure, and only the test kick excites it this hard — real cutting moves do not. " + ax.Name + " has been restored to its entry settings and parked disabled; your saved configuration is untouched (INIT reloads it). Next: check the drive's internal gain/filter settings on this axis, then run the Autopilot again — " + (double.IsNaN(ringHz) ? "the ring's frequency" : F0(ringHz) + " Hz") + " is the number to hunt.";
                    return false;
                }

                // The next P must stay at or above the floor; below it the loop no longer
                // meaningfully holds position.
                var nextP = p * factor;
                if (nextP < floorP)
                {
                    r.FailWhy = "the witness never saw a clean step, even near floor stiffness (P " + F2(p) + ", walked down from " + F2(startP) + " over " + attempts.ToString() + " attempts) — softer than this the loop is not meaningfully holding position, so what moves under the kick is coming from outside it. " + ax.Name + " has been restored to its entry settings and parked disabled; your saved configuration is untouched (INIT reloads it). Next: check the drive's internal tuning and the mechanics of this axis, then run the Autopilot again" + (double.IsNaN(ringHz) ? "." : " — the ring sits at " + F0(ringHz) + " Hz.");
                    return false;
                }
                p = nextP;
                // Mirrored, so the slave walks down with the master.
                WriteMirrored(ch, mirrorCh, "P", p);
                Note("GAIN LADDER", who, "witness retry at P " + F2(p), "gain-move");
            }

            // Reached only when WitnessMaxAttempts passes produced neither an acceptance nor a
            // proven cause.
            r.FailWhy = "the witness was still failing after " + attempts.ToString() + " attempts (P " + F2(startP) + " walked to " + F2(p) + ") without proving why. " + ax.Name + " has been restored to its entry settings and parked disabled; your saved configuration is untouched (INIT reloads it). Next: run the Autopilot again with the machine idle" + (double.IsNaN(ringHz) ? "." : " — the recurring ring sits at " + F0(ringHz) + " Hz.");
            return false;
        }

        /// <summary>
        /// The fallback ladder judged only on steps, for arenas too small for a profiled move. The
        /// action handling matches the move ladder without knee or phase logic, and it returns
        /// without a witness pass.
        /// </summary>
        private bool TuneChannelGainsByStep(AutopilotAxisPlan ax, AutopilotAxisResult r, int ch, string tag, int mirrorCh)
        {
            var who = ax.Name + tag;
            // The step-size rule is shared with the main ladder and the witness.
            var stepCounts = !double.IsNaN(ax.CountsPerMm) && ax.CountsPerMm > 0 ? Math.Max(80.0, 0.4 * ax.CountsPerMm) : _opt.TuneStepCounts;
            stepCounts = Math.Min(stepCounts, _opt.TuneFeCounts * 0.5);
            if (mirrorCh >= 0)
                stepCounts = Math.Min(stepCounts, _opt.TuneFeCounts * 0.5 * Targets.PairStepFrac);

            // Starts from the board's gains, with the same fallbacks as the main ladder.
            var gainP = _rig.ReadParam(ch, "P");
            if (double.IsNaN(gainP) || gainP <= 0) gainP = _opt.ProbeP;
            var gainD = _rig.ReadParam(ch, "D");
            if (double.IsNaN(gainD) || gainD < 0) gainD = 0.0;
            var maxOut = _rig.ReadParam(ch, "MaxOutput");
            if (double.IsNaN(maxOut) || maxOut <= 0) maxOut = _opt.ProbeMaxOutput;

            var lastStableP = double.NaN;
            var prevP = gainP;
            var prevD = gainD;
            var backedOff = false;
            var settled = false;

            // One step per pass, up to the per-axis capture budget.
            for (var capture = 0; capture < _opt.MaxCapturesPerAxis; capture++)
            {
                if (_abort) return false;
                _rig.GuardHeartbeat();
                if (mirrorCh >= 0)
                    _rig.FePeakReset();
                var cap = _rig.StepCapture(ch, stepCounts, _opt.CaptureSamples);
                r.Captures++;
                // A trip restores the previous P and D and fails the axis.
                if (cap == null || !_rig.IsEnabled(ch))
                {
                    r.FailWhy = TripStory(ch, mirrorCh);
                    Note("GAIN LADDER", who, r.FailWhy, "fe-kill");
                    WriteMirrored(ch, mirrorCh, "P", prevP);
                    WriteMirrored(ch, mirrorCh, "D", prevD);
                    return false;
                }
                var step = AutopilotMath.AnalyzeStep(cap);
                double restAmp, restRms;
                AutopilotMath.RestJitter(_rig.RestFeSeries(ch, 0.4), out restAmp, out restRms);
                var decision = AutopilotMath.DecideGains(step, gainP, gainD, maxOut, lastStableP, restAmp, Targets);
                // The same pair-strain overrule as the step phase of the main ladder.
                if (mirrorCh >= 0 && decision.Action == AutopilotMath.GainAction.RaiseP)
                {
                    var peakMaster = _rig.FePeakOf(ch);
                    var peakMirror = _rig.FePeakOf(mirrorCh);
                    if (peakMirror > 1.5 * Math.Max(peakMaster, 1.0) + 10.0 || peakMirror > _opt.TuneFeCounts * Targets.PairStepStrainFrac)
                    {
                        decision.Action = AutopilotMath.GainAction.Accept;
                        decision.Why = "the slaved partner answered that step at a latched FE peak of " + F0(peakMirror) + " counts (master " + F0(peakMaster) + ", its kill " + F0(_opt.TuneFeCounts) + ") — a coupled pair climbs no further (P " + F2(gainP) + " / D " + F2(gainD) + ")";
                        decision.Knowledge = "gantry";
                        r.StrainLimited = true;
                    }
                }
                // After a back-off, a raise request becomes acceptance, so the ladder cannot climb
                // back up.
                if (backedOff && decision.Action == AutopilotMath.GainAction.RaiseP)
                {
                    decision.Action = AutopilotMath.GainAction.Accept;
                    decision.Why = "clean after backing off the oscillation ceiling — settled at P " + F2(gainP) + " / D " + F2(gainD);
                    decision.Knowledge = "osc-onset";
                }
                Note("GAIN LADDER", who, (step != null ? step.ToString() + " -> " : "") + decision.Why, decision.Knowledge);

                var done = false;
                // The same action handling as the main ladder, minus knee tracking and the
                // move-proven floor.
                switch (decision.Action)
                {
                    case AutopilotMath.GainAction.RaiseP:
                        lastStableP = gainP;
                        prevP = gainP;
                        gainP = decision.NewP;
                        WriteMirrored(ch, mirrorCh, "P", gainP);
                        break;
                    case AutopilotMath.GainAction.BackOffP:
                        prevP = gainP;
                        gainP = decision.NewP;
                        WriteMirrored(ch, mirrorCh, "P", gainP);
                        backedOff = true;
                        break;
                    case AutopilotMath.GainAction.RaiseD:
                    case AutopilotMath.GainAction.TrimD:
                        prevD = gainD;
                        gainD = decision.NewD;
                        WriteMirrored(ch, mirrorCh, "D", gainD);
                        break;
                    case AutopilotMath.GainAction.RaiseOutput:
                        maxOut = decision.NewMaxOutput;
                        WriteMirrored(ch, mirrorCh, "MaxOutput", maxOut);
                        break;
                    case AutopilotMath.GainAction.VetoJitter:
                        WriteMirrored(ch, mirrorCh, "P", prevP);
                        WriteMirrored(ch, mirrorCh, "D", prevD);
                        gainP = prevP;
                        gainD = prevD;
                        r.HumLimited = true;
                        done = true;
                        break;
                    case AutopilotMath.GainAction.Accept:
                        if (step != null && step.SatFrac > Targets.MaxSatFrac)
                            r.AuthorityLimited = true;
                        done = true;
                        break;
                    case AutopilotMath.GainAction.FailUnstable:
                    case AutopilotMath.GainAction.FailStalled:
                        r.FailWhy = decision.Why;
                        return false;
                }
                if (done)
                {
                    settled = true;
                    break;
                }
            }

            if (!settled)
            {
                Note("GAIN LADDER", who, "capture budget reached — keeping the last stable point", "osc-onset");
                if (!double.IsNaN(lastStableP))
                {
                    gainP = lastStableP;
                    WriteMirrored(ch, mirrorCh, "P", gainP);
                }
            }

            // The result is read back from the board after the optional budget fallback.
            r.P = _rig.ReadParam(ch, "P");
            r.D = _rig.ReadParam(ch, "D");
            r.MaxOutput = _rig.ReadParam(ch, "MaxOutput");
            Note("GAIN LADDER", who, "gains settled: P " + F2(r.P) + ", D " + F2(r.D) + ", authority " + F0(r.MaxOutput), "p-gain");
            return true;
        }

        private bool VerifySlaveTwin(AutopilotAxisPlan ax, AutopilotAxisResult r)
        {
            Stage("TWIN CHECK " + ax.Name);
            var slave = ax.SlaveCh;
            var master = ax.Ch;
            if (!EnsureAlive(ax))
            {
                r.FailWhy = "pair will not enable for the twin check";
                return false;
            }
            // A slaved round trip under an identical command, comparing the two motors' latched
            // peaks.
            var knownScale = !double.IsNaN(ax.CountsPerMm) && ax.CountsPerMm > 0;
            var dist = knownScale ? _opt.DirectionMoveMm * ax.CountsPerMm : _opt.DirectionMoveCounts;
            // Speed is 20 mm/s in counts between 2000 and 25000, or 10000 counts/s without a
            // scale.
            var vel = Math.Max(2000.0, knownScale ? Math.Min(20.0 * ax.CountsPerMm, 25000.0) : 10000.0);
            WriteChecked(master, "Vel", vel);
            // Acceleration follows the travel rule, capped by the entry acceleration on a refine
            // axis.
            WriteChecked(master, "Accel", TravelAccelFor(ax, vel));
            // Peaks are cleared so both readings belong to this round trip.
            _rig.FePeakReset();
            bool tripped;
            // The return leg runs only if the outward leg succeeded untripped.
            var moved = _rig.MoveRelWait(master, dist, 20, out tripped) && !tripped &&
                        _rig.MoveRelWait(master, -dist, 20, out tripped) && !tripped;
            r.Captures++;
            var peakMaster = _rig.FePeakOf(master);
            var peakSlave = _rig.FePeakOf(slave);
            // Any fault or dropout fails certification, and both peaks go into the reason.
            if (!moved || !_rig.IsEnabled(master) || !_rig.IsEnabled(slave))
            {
                r.FailWhy = "the twin-check move itself faulted (master FE " + F1(peakMaster) + ", slave FE " + F1(peakSlave) + ") — the pair cannot be certified";
                Note("TWIN CHECK", ax.Name, r.FailWhy, "gantry");
                return false;
            }
            // The slave is blamed if either test passes: more than 1.5x the master's peak plus 10,
            // or over a quarter of the tune kill.
            var slaveStrains = peakSlave > 1.5 * Math.Max(peakMaster, 1.0) + 10.0 || peakSlave > 0.25 * _opt.TuneFeCounts;
            // The master is blamed only if both tests pass. For example, with a kill of 400, a
            // master peak of 150 against a slave peak of 20 exceeds both 40 and 100.
            var masterStrains = peakMaster > 1.5 * Math.Max(peakSlave, 1.0) + 10.0 && peakMaster > 0.25 * _opt.TuneFeCounts;
            if (slaveStrains || masterStrains)
            {
                // A straining slave takes precedence when both sides fail.
                var culprit = slaveStrains ? "the SLAVE motor (channel " + slave.ToString() + ")" : "the MASTER motor (channel " + master.ToString() + ")";
                r.FailWhy = culprit + " strains against its twin under the identical command: master FE peak " + F1(peakMaster) + ", slave FE peak " + F1(peakSlave) + " over a " + F0(dist) + "-count slaved round trip. The twins do not share the work evenly — check " + culprit + "'s drive power, readiness and tuning before running the Autopilot again.";
                Note("TWIN CHECK", ax.Name, r.FailWhy, "gantry");
                return false;
            }
            Note("TWIN CHECK", ax.Name, "twins verified SLAVED, as they actually run: master FE peak " + F1(peakMaster) + ", slave " + F1(peakSlave) + " counts under the identical command — the pair shares the work. (The old solo-step check blamed healthy slaves for dragging the beam alone.)", "gantry");
            return true;
        }

        private void HumLadder(AutopilotAxisPlan ax, AutopilotAxisResult r)
        {
            Stage("HUM LADDER " + ax.Name);
            // Each enabled motor of the axis is examined at rest in turn: deadband from dither,
            // offset trim, ring filter, the deadband return crossing (master only), and a final
            // output witness.
            foreach (var ch in AxisChannels(ax))
            {
                var who = ax.Name + (ch == ax.SlaveCh ? "/slave" : "");
                // A motor that dropped earlier is skipped rather than re-enabled here.
                if (!_rig.IsEnabled(ch))
                    continue;
                double restAmp, restRms;
                // Nothing is tuned on an unreadable rest measurement.
                AutopilotMath.RestJitter(_rig.RestFeSeries(ch, _opt.RestSeconds), out restAmp, out restRms);
                if (double.IsNaN(restAmp))
                    continue;

                // Dither above the goal gets a deadband sized from it, with zero gain inside, so
                // small errors produce no output.
                if (restAmp > _opt.JitterGoalCounts)
                {
                    var band = AutopilotMath.DeadBandFromDither(restAmp);
                    WriteChecked(ch, "DeadBandRange", band);
                    WriteChecked(ch, "DeadBandGain", 0);
                    double afterAmp, afterRms;
                    AutopilotMath.RestJitter(_rig.RestFeSeries(ch, _opt.RestSeconds), out afterAmp, out afterRms);
                    Note("HUM LADDER", who, "rest dither " + F1(restAmp) + " counts -> deadband " + F0(band) + " with zero gain inside; dither now " + F1(afterAmp) + " counts. The fix that silenced this machine's own hum, applied from measurement.", "deadband");
                }

                // Up to three trims while the mean rest output stays at 1.5 or more.
                for (var i = 0; i < 3; i++)
                {
                    var meanOut = _rig.RestOutputMean(ch, 0.6);
                    if (double.IsNaN(meanOut) || Math.Abs(meanOut) < 1.5)
                        break;
                    var outGain = _rig.ReadParam(ch, "OutputGain");
                    if (double.IsNaN(outGain) || outGain == 0) outGain = 1.0;
                    var offset = _rig.ReadParam(ch, "OutputOffset");
                    if (double.IsNaN(offset)) offset = 0.0;
                    // The trim is the mean output scaled by OutputGain, added to the current
                    // offset. For example, a mean of 3.0 with a gain of -1 moves the offset by
                    // -3.0.
                    var trim = meanOut * outGain;
                    WriteChecked(ch, "OutputOffset", offset + trim);
                    Note("HUM LADDER", who, "rest bias: servo holding a mean output of " + F1(meanOut) + " — OutputOffset trimmed by " + F1(trim) + ". If this trim is large the drive's own auto-offset (SANMOTION: Ad.00) is the permanent fix.", "offset");
                }

                // One rest capture feeds the ring search and, unless the deadband changes later,
                // the output witness.
                var rest = _rig.RestCapture(ch, 8000);
                if (rest != null)
                {
                    // Following error is command minus position, sample by sample.
                    var fe = new double[rest.Length];
                    for (var i = 0; i < rest.Length; i++)
                        fe[i] = rest.Cmd[i] - rest.Pos[i];
                    var ringHz = AutopilotMath.RestOscFreqHz(fe, rest.Dt);
                    // Only rings above 120 Hz are filtered here.
                    if (!double.IsNaN(ringHz) && ringHz > 120)
                    {
                        double feAmp, feRms;
                        AutopilotMath.RestJitter(fe, out feAmp, out feRms);
                        var pBefore = _rig.ReadParam(ch, "P");
                        var servoHz = 1.0 / _rig.ServoDtSec;
                        // The cutoff is 70 percent of the ring frequency, at most 150 Hz. For
                        // example, 180 Hz gives 126 and 300 Hz gives 150.
                        var cutoff = Math.Min(150.0, ringHz * 0.7);
                        double b0, b1, b2, a1, a2;
                        // The coefficients come from CommissionMath for the board's servo rate.
                        CommissionMath.ButterworthLp2(servoHz, cutoff, out b0, out b1, out b2, out a1, out a2);
                        // The pair is disabled before the filter write and re-enabled together
                        // afterwards, so no motor runs with a half-written filter.
                        _rig.GuardMode(6);
                        _rig.DisableAxis(ax.Ch);
                        if (ax.SlaveCh >= 0)
                            _rig.DisableAxis(ax.SlaveCh);
                        _rig.WriteIir(ch, 0, a1, a2, b0, b1, b2);
                        EnablePairTogether(ax);
                        Note("HUM LADDER", who, "residual " + F0(ringHz) + " Hz ring -> 2nd-order low-pass at " + F0(cutoff) + " Hz (the same filter KMotion's own designer would produce). Re-proving stability with the filter in.", "lp-filter");

                        // The re-proof step is 0.4 mm with an 80-count minimum, or 150 counts
                        // without a scale.
                        var probeStep = !double.IsNaN(ax.CountsPerMm) && ax.CountsPerMm > 0 ? Math.Max(80.0, 0.4 * ax.CountsPerMm) : 150.0;
                        var cap = _rig.StepCapture(ch, probeStep, _opt.CaptureSamples);
                        r.Captures++;
                        var metrics = AutopilotMath.AnalyzeStep(cap);
                        // A null analysis, sustained oscillation or overshoot above 1.5x target
                        // backs P off by 20 percent.
                        if (metrics == null || metrics.SustainedOsc || metrics.OvershootPct > Targets.OvershootPct * 1.5)
                        {
                            var pNow = _rig.ReadParam(ch, "P");
                            WriteChecked(ch, "P", pNow * 0.8);
                            Note("HUM LADDER", who, "filter phase lag ate stability margin — P backed off 20% to " + F2(pNow * 0.8), "lp-filter");
                        }
                        // The filtered loop is judged at rest against the amplitude measured
                        // before filtering.
                        double filteredAmp, filteredRms;
                        AutopilotMath.RestJitter(_rig.RestFeSeries(ch, 0.5), out filteredAmp, out filteredRms);
                        // The filter is removed if either motor dropped, rest is unreadable, or
                        // rest amplitude exceeds max(6, 2x the pre-filter amplitude).
                        if (!_rig.IsEnabled(ch) || (ax.SlaveCh >= 0 && !_rig.IsEnabled(ax.SlaveCh)) || double.IsNaN(filteredAmp) ||
                            filteredAmp > Math.Max(6.0, (double.IsNaN(feAmp) ? 0.0 : feAmp) * 2.0))
                        {
                            _rig.GuardMode(6);
                            _rig.DisableAxis(ax.Ch);
                            if (ax.SlaveCh >= 0)
                                _rig.DisableAxis(ax.SlaveCh);
                            // The filter goes back to pass-through and P to its pre-filter value.
                            _rig.WriteIir(ch, 0, 0, 0, 1, 0, 0);
                            if (!double.IsNaN(pBefore) && pBefore > 0)
                                WriteChecked(ch, "P", pBefore);
                            EnablePairTogether(ax);
                            Note("HUM LADDER", who, "the filter made this loop WORSE at rest (" + (double.IsNaN(filteredAmp) ? "axis dropped" : F1(filteredAmp) + " counts vs " + F1(feAmp) + " before") + ") — filter REMOVED, P restored to " + F2(pBefore) + ". The residual ring stays in the journal as a mechanical finding; a fix that costs more than it buys never stays.", "lp-filter");
                        }
                    }
                }

                // Set when the deadband gain changed, so the final witness needs a fresh capture.
                var recaptured = false;
                if (ch == ax.Ch)
                {
                    var dbRange = _rig.ReadParam(ch, "DeadBandRange");
                    var dbGain = _rig.ReadParam(ch, "DeadBandGain");
                    // The return-crossing exam runs only when a deadband is in place with exactly
                    // zero gain inside it.
                    if (!double.IsNaN(dbRange) && dbRange > 0 && !double.IsNaN(dbGain) && dbGain == 0)
                    {
                        var examStep = !double.IsNaN(ax.CountsPerMm) && ax.CountsPerMm > 0 ? Math.Max(80.0, 0.4 * ax.CountsPerMm) : _opt.TuneStepCounts;
                        var cap = _rig.StepCapture(ch, examStep, _opt.CaptureSamples);
                        r.Captures++;
                        var metrics = AutopilotMath.AnalyzeStep(cap);
                        // Only a return crossing that does not die triggers the exam.
                        if (metrics != null && metrics.ReturnSustained)
                        {
                            Note("HUM LADDER", who, "the RETURN crossing rings at " + F0(metrics.ReturnOscFreqHz) + " Hz and does not die (decay x" + F2(metrics.ReturnDecayRatio) + "): inside the ±" + F0(dbRange) + "-count deadband the loop has zero force and zero damping, so a through-crossing can sustain. Examining a small in-band gain (" + F2(_opt.DeadBandExamGain) + ") — damping for the crossing, still no force to hum with.", "deadband");
                            // The small in-band gain is mirrored to the slave so both sides behave
                            // alike inside the band.
                            WriteChecked(ch, "DeadBandGain", _opt.DeadBandExamGain);
                            if (ax.SlaveCh >= 0)
                                WriteChecked(ax.SlaveCh, "DeadBandGain", _opt.DeadBandExamGain);
                            var examCap = _rig.StepCapture(ch, examStep, _opt.CaptureSamples);
                            r.Captures++;
                            var exam = AutopilotMath.AnalyzeStep(examCap);
                            double examAmp, examRms;
                            AutopilotMath.RestJitter(_rig.RestFeSeries(ch, _opt.RestSeconds), out examAmp, out examRms);
                            var ringDies = exam != null && !exam.ReturnSustained;
                            var restQuiet = !double.IsNaN(examAmp) && examAmp <= _opt.JitterGoalCounts;
                            // The gain stays only if the return ring dies and rest stays within
                            // the jitter goal.
                            if (ringDies && restQuiet)
                            {
                                recaptured = true;
                                Note("HUM LADDER", who, "verified: the return ring now DIES (" + (exam.ReturnAlternations >= 2 ? "decay x" + F2(exam.ReturnDecayRatio) + ", settled in " + F0(exam.ReturnSettleSec * 1000.0) + " ms" : "no ring left to speak of") + ") and rest stays quiet at " + F1(examAmp) + " counts — the crossing has damping, the hum keeps its silence. DeadBandGain " + F2(_opt.DeadBandExamGain) + " stays.", "deadband");
                            }
                            else
                            {
                                // Otherwise both sides go back to zero in-band gain.
                                WriteChecked(ch, "DeadBandGain", 0);
                                if (ax.SlaveCh >= 0)
                                    WriteChecked(ax.SlaveCh, "DeadBandGain", 0);
                                Note("HUM LADDER", who, "the in-band gain did NOT earn its keep (" + (!ringDies ? "return ring survived it" : "rest rose to " + F1(examAmp) + " counts") + ") — DeadBandGain back to 0. The return ring stays in the journal as a finding: it lives in the structure or the drive, not in this loop.", "deadband");
                            }
                        }
                    }
                }

                double finalAmp, finalRms;
                AutopilotMath.RestJitter(_rig.RestFeSeries(ch, _opt.RestSeconds), out finalAmp, out finalRms);
                // The final rest amplitude and the deadband and offset values are read back for
                // the result.
                r.RestAmpCounts = finalAmp;
                r.DeadBandRange = _rig.ReadParam(ch, "DeadBandRange");
                r.DeadBandGain = _rig.ReadParam(ch, "DeadBandGain");
                r.OutputOffset = _rig.ReadParam(ch, "OutputOffset");
                Note("HUM LADDER", who, "at rest: " + F1(finalAmp) + " counts of dither" + (finalAmp <= _opt.JitterGoalCounts ? " — quiet." : " — as quiet as gains allow; see the journal for the next mechanical step."), "hum");

                // A new capture is taken only when the deadband gain changed; otherwise the
                // earlier rest capture is reused.
                var witness = recaptured ? _rig.RestCapture(ch, 8000) : rest;
                // Needs output samples and more than 200 of them to judge anything.
                if (witness != null && witness.Out != null && witness.Length > 200)
                {
                    var n = witness.Length;
                    // The mean output is removed first, so only AC content is measured.
                    var mean = 0.0;
                    for (var i = 0; i < n; i++)
                        mean += witness.Out[i];
                    mean /= n;
                    var sumSq = 0.0;
                    for (var i = 0; i < n; i++)
                    {
                        var dev = witness.Out[i] - mean;
                        sumSq += dev * dev;
                    }
                    var acRms = Math.Sqrt(sumSq / n);
                    // The hysteresis band is half the AC RMS, at least 0.25, so noise inside it
                    // cannot count as a crossing.
                    var band = Math.Max(0.25, acRms * 0.5);
                    var crossings = 0;
                    var lastSign = 0;
                    for (var i = 0; i < n; i++)
                    {
                        var dev = witness.Out[i] - mean;
                        // Samples inside the band have sign 0 and keep the last non-zero sign.
                        var sign = dev > band ? 1 : dev < -band ? -1 : 0;
                        // A crossing is a full swing from one band edge to the opposite one.
                        if (sign != 0 && lastSign != 0 && sign != lastSign)
                            crossings++;
                        if (sign != 0)
                            lastSign = sign;
                    }
                    var seconds = n * witness.Dt;
                    // Two crossings make one cycle. For example, 40 crossings over one second give
                    // 20 Hz; two or fewer give no frequency.
                    var hz = crossings > 2 && seconds > 0 ? crossings / (2.0 * seconds) : double.NaN;
                    r.RestOutAcRms = acRms;
                    // The size of the AC output decides which of the two explanations is
                    // journaled.
                    if (acRms > _opt.RestOutAcGoal)
                    {
                        Note("REST WITNESS", who, "at rest the drive is being fed a MOVING command: output AC " + F1(acRms) + " DAC counts about a mean of " + F1(mean) + (double.IsNaN(hz) ? "" : " at ~" + F0(hz) + " Hz") + " — this is the signal a velocity drive turns into sound. The deadband and offset steps above are the software knobs; what remains of this number is encoder jitter passing through, and quiet idle is the off-switch for it.", "hum");
                    }
                    else
                    {
                        Note("REST WITNESS", who, "at rest the board's command is FLAT: output AC " + F1(acRms) + " DAC counts (mean " + F1(mean) + ") — quieter than the drive can hear. Any hum still audible at standstill is born INSIDE the drive: its analog stage amplifies its own input noise at KVP1-class gain, and no servo parameter on this side of the connector reaches it. Permanent fixes live drive-side — SANMOTION auto-offset Ad.00 (run it 3x), then its input filter — and QUIET IDLE " + (_opt.QuietIdleArmed ? "is armed: after idle the axes rest and the hum stops with them." : "(SETTINGS → MACHINE, currently OFF on this panel) rests the axes after idle — the one measure ear-verified to fully silence this machine at standstill."), "hum");
                    }
                }
            }
        }

        private bool FeedForward(AutopilotAxisPlan ax, AutopilotAxisResult r)
        {
            Stage("FEED FORWARD " + ax.Name);
            var ch = ax.Ch;
            // Cruise runs need the pair enabled; EnsureAlive recovers it first when needed.
            if (!EnsureAlive(ax))
            {
                r.FailWhy = "axis will not enable for feed-forward";
                return false;
            }
            var cpm = !double.IsNaN(ax.CountsPerMm) && ax.CountsPerMm > 0 ? ax.CountsPerMm : double.NaN;
            var arena = ArenaOf(ax);
            // Cruise is 20 mm/s in counts, or 6000 counts/s without a scale, limited to 80 percent
            // of the arena.
            var vCruise = Math.Min(arena * 0.8, double.IsNaN(cpm) ? 6000.0 : 20.0 * cpm);
            // A refine axis may cruise at a quarter of its entry velocity, if that is faster.
            if (!ax.FromScratch)
            {
                var entryVel = SnapshotOf(ch, "Vel");
                if (!double.IsNaN(entryVel) && entryVel * 0.25 > vCruise)
                    vCruise = Math.Min(arena * 0.8, entryVel * 0.25);
            }
            // The stroke is 0.8 s of cruise, limited to 80 percent of the arena. For example, an
            // arena of 50000 at 20000 counts/s gives 16000.
            var stroke = Math.Min(arena * 0.8, vCruise * 0.8);
            // Under 200 counts the cruise is too short to fit; FFVel keeps its value.
            if (stroke < 200)
            {
                Note("FEED FORWARD", ax.Name, "arena too small for a cruise measurement — skipping FFVel", "ffvel");
                return true;
            }

            WriteChecked(ch, "Vel", vCruise);
            WriteChecked(ch, "Accel", Math.Max(vCruise * 5.0, 20000.0));
            var fits = new List<Identify.CruiseFit>();
            // All three positions are relative to where the axis stands now.
            var home = _rig.Position(ch);
            // Positions are the centre and ±35 percent of the arena, each at a different pace, so
            // the fit sees several speeds and places.
            var offset = arena * 0.35;
            var offsets = new[] { 0.0, -offset, offset };
            var paces = new[] { 1.0, 0.6, 1.4 };

            for (var i = 0; i < offsets.Length; i++)
            {
                var pos = offsets[i];
                if (_abort) return false;
                _rig.GuardHeartbeat();
                // Paces of 1.0, 0.6 and 1.4 of cruise.
                var vel = vCruise * paces[i];
                if (Math.Abs(pos) > 1)
                {
                    // A position is skipped when its offset plus stroke would pass 90 percent of
                    // the arena. For example, 17500 plus 16000 fits an arena of 50000.
                    if (Math.Abs(pos) + stroke > arena * 0.9)
                        continue;
                    // The travel speed follows ServiceTravelVel, so a refine axis can move at half
                    // its entry speed.
                    if (!TravelTo(ax, ch, home + pos, ServiceTravelVel(ax, vel), "FEED FORWARD"))
                    {
                        Note("FEED FORWARD", ax.Name, "could not reach the next measuring position — identifying from the positions already measured", "ffvel");
                        // A failed travel stops measuring; the fits gathered so far still go to
                        // Combine.
                        EnsureAlive(ax);
                        break;
                    }
                }
                WriteChecked(ch, "Vel", vel);
                WriteChecked(ch, "Accel", Math.Max(vel * 5.0, 20000.0));
                // The capture covers out and back at this pace plus 0.6 s, capped at 38000
                // samples.
                var samples = Math.Min(38000, (int)((stroke / vel * 2.0 + 0.6) / _rig.ServoDtSec));
                var cap = _rig.MoveCapture(ch, stroke, samples);
                r.Captures++;
                if (cap == null || !_rig.IsEnabled(ch))
                {
                    Note("FEED FORWARD", ax.Name, TripStory(ch, ax.SlaveCh) + " — during the cruise measurement at " + F0(vel) + " counts/s; recovering and re-measuring this position at half pace", "ffvel");
                    // A trip gets one retry at half pace at the same position.
                    RecoverPair(ax);
                    if (!EnsureAlive(ax))
                    {
                        r.FailWhy = "the pair would not re-enable after the cruise trip";
                        return false;
                    }
                    vel *= 0.5;
                    WriteChecked(ch, "Vel", vel);
                    WriteChecked(ch, "Accel", Math.Max(vel * 5.0, 20000.0));
                    samples = Math.Min(38000, (int)((stroke / vel * 2.0 + 0.6) / _rig.ServoDtSec));
                    cap = _rig.MoveCapture(ch, stroke, samples);
                    r.Captures++;
                    if (cap == null || !_rig.IsEnabled(ch))
                    {
                        // A second trip fails the stage, with the decoded guard fault when one is
                        // latched.
                        var fault = _rig.GuardFault();
                        r.FailWhy = fault != 0 ? ShepherdGuard.DecodeFault(fault, _guardPlan) : "axis tripped during the cruise measurement";
                        return false;
                    }
                }
                // The fit is computed from the capture with the listed thresholds.
                var fit = Identify.Cruise(cap, 0.85, 100, 15.0);
                // The position is recorded after the capture, since Combine may use where each fit
                // was taken.
                fit.PositionCounts = _rig.Position(ch);
                fits.Add(fit);
                Note("FEED FORWARD", ax.Name, "position " + fits.Count.ToString() + ": " + fit.Why, "ffvel");
            }

            // The axis returns to the start when it is more than 10 counts away and still enabled.
            if (_rig.IsEnabled(ch))
            {
                var back = home - _rig.Position(ch);
                if (Math.Abs(back) > 10)
                {
                    bool tripped;
                    _rig.MoveRelWait(ch, back, 30, out tripped);
                }
            }

            // Combine judges the fits together; if they are not trusted, FFVel is left as it was.
            var combined = Identify.Combine(fits, 25.0, 60.0);
            r.FFVelFitR2 = combined.WorstR2;
            r.FFVelPrecisionPct = combined.WorstPrecisionPct;
            r.FFVelSpreadPct = combined.SpreadPct;
            if (!combined.Trusted)
            {
                Note("FEED FORWARD", ax.Name, "FFVel NOT changed — " + combined.Why, "ffvel");
                r.FFVel = _rig.ReadParam(ch, "FFVel");
                return true;
            }
            var oldFf = _rig.ReadParam(ch, "FFVel");
            if (double.IsNaN(oldFf)) oldFf = 0.0;
            // Written to the master and, on a pair, the slave, so both sides feed forward alike.
            WriteChecked(ch, "FFVel", combined.FFVel);
            if (ax.SlaveCh >= 0)
                WriteChecked(ax.SlaveCh, "FFVel", combined.FFVel);
            Note("FEED FORWARD", ax.Name, combined.Why + " -> FFVel " + F4(oldFf) + " -> " + F4(combined.FFVel) + ". Identified from the machine's own drag at board rate, not corrected toward it step by step.", "ffvel");
            // A standing output bias shows up in the fit's offset and is only journaled here.
            if (Math.Abs(combined.OffsetOut) > 1.5)
                Note("FEED FORWARD", ax.Name, "the same fit shows a standing output bias of " + F1(combined.OffsetOut) + " — something pushes this axis even when it is not being asked to move (drive analog offset, or gravity on a vertical axis). The hum ladder trims it; the drive's own auto-offset (SANMOTION: Ad.00) is the permanent fix.", "offset");
            r.FFVel = _rig.ReadParam(ch, "FFVel");
            return true;
        }

        private bool RampDiscovery(AutopilotAxisPlan ax, AutopilotAxisResult r)
        {
            Stage("RAMP " + ax.Name);
            var ch = ax.Ch;
            // The ramp stage runs under the speed kill, as the speed stage does, and both sides
            // get it.
            WriteChecked(ch, "MaxFollowingError", _opt.SpeedFeCounts);
            WriteChecked(ch, "MaxErr", AutopilotMath.FinalMaxErr(_opt.SpeedFeCounts));
            if (ax.SlaveCh >= 0)
            {
                WriteChecked(ax.SlaveCh, "MaxFollowingError", _opt.SpeedFeCounts);
                WriteChecked(ax.SlaveCh, "MaxErr", AutopilotMath.FinalMaxErr(_opt.SpeedFeCounts));
            }
            if (!EnsureAlive(ax))
            {
                r.FailWhy = "axis will not enable for the ramp round";
                return false;
            }

            // A missing FFVel counts as zero in the velocity ceiling.
            var ffVel = _rig.ReadParam(ch, "FFVel");
            if (double.IsNaN(ffVel)) ffVel = 0.0;
            // The authority ceiling depends on MaxOutput, FFVel and a 0.3 factor.
            var vCeil = AxisTuneMath.VelocityCeilingCounts(_rig.ReadParam(ch, "MaxOutput"), ffVel, 0.3);
            var arena = ArenaOf(ax);
            // The top speed is limited by authority, 1.2x the arena, and 85 percent of the motor
            // ceiling.
            var vTop = Math.Min(double.IsInfinity(vCeil) ? 1e6 : vCeil, arena * 1.2);
            vTop = Math.Min(vTop, ax.MotorCeilCountsPerSec * 0.85);
            // Fit ramps run at an eighth of the top speed. For example, a top of 80000 gives
            // 10000. Under 500 counts/s, or an arena smaller than that speed, the stage is
            // skipped.
            var vFit = vTop * 0.125;
            if (vFit < 500 || arena < vFit)
            {
                Note("RAMP", ax.Name, "arena too small for a ramp round — the speed ladder keeps its own pacing", "arena");
                return true;
            }
            // The base ramp is four times the fit speed, at least 20000.
            var accelBase = Math.Max(vFit * 4.0, 20000.0);
            // The acceleration that reaches the fit speed in 60 servo samples. A faster ramp would
            // be too short to judge.
            var accelShortest = vFit / (60.0 * _rig.ServoDtSec);
            // Swings stay within 85 percent of the arena around the starting position.
            var reach = arena * 0.85;
            var centre = _rig.Position(ch);

            var fits = new List<Identify.RampFit>();
            // Two fit ramps: the base, and twice the base unless that falls under 60 samples.
            foreach (var accel in new[] { accelBase, Math.Min(accelBase * 2.0, accelShortest) })
            {
                if (_abort) return false;
                _rig.GuardHeartbeat();
                // Ramp distance is v²/2a. The length adds both ramps and half a second of cruise,
                // capped at 80 percent of the arena. For example, 10000 counts/s at 40000
                // counts/s^2 gives 1250 and 7500 counts.
                var rampDist = vFit * vFit / (2.0 * accel);
                var len = Math.Min(arena * 0.8, rampDist * 2.0 + vFit * 0.5);
                if (len < 200)
                    break;
                WriteChecked(ch, "Vel", vFit);
                WriteChecked(ch, "Accel", accel);
                WriteChecked(ch, "Jerk", Math.Max(accel * 10.0, 4e6));
                // The capture covers out and back at cruise plus 0.8 s, capped at 38000 samples.
                var samples = Math.Min(38000, (int)((len / vFit * 2.0 + 0.8) / _rig.ServoDtSec));
                var cap = _rig.MoveCapture(ch, len, samples);
                r.Captures++;
                if (cap == null || !_rig.IsEnabled(ch))
                {
                    Note("RAMP", ax.Name, TripStory(ch, ax.SlaveCh) + " — during the " + F0(accel) + " counts/s^2 fit ramp; FFAccel keeps what the completed fits earned and the bracket below measures the wall honestly", "ffaccel");
                    RecoverPair(ax);
                    // A fit-ramp trip keeps any earlier fit; the pendulum below still measures the
                    // ceiling.
                    if (_rig.IsEnabled(ch))
                        break;
                    r.FailWhy = "the axis would not re-enable after the ramp fit tripped";
                    return false;
                }
                // The fit is computed from the capture with the listed thresholds.
                var fit = Identify.Ramp(cap, 60, 20.0, 2.0);
                fits.Add(fit);
                Note("RAMP", ax.Name, "ramp " + fits.Count.ToString() + ": " + fit.Why, "ffaccel");
            }

            var ffAccel = double.NaN;
            // FFAccel is written only when both fits are trusted and agree.
            if (fits.Count == 2 && fits[0].Trusted && fits[1].Trusted)
            {
                var none0 = fits[0].NoMeasurableInertia;
                var none1 = fits[1].NoMeasurableInertia;
                // Both fits seeing no inertia means FFAccel stays as it was.
                if (none0 && none1)
                {
                    Note("RAMP", ax.Name, "both ramps agree: acceleration costs this axis no measurable output — FFAccel stays 0 and the bracket below does the honest work.", "ffaccel");
                }
                else if (!none0 && !none1)
                {
                    var ideal0 = fits[0].FFAccelIdeal;
                    var ideal1 = fits[1].FFAccelIdeal;
                    var mean = (ideal0 + ideal1) / 2.0;
                    // The spread is relative to the mean. For example, 0.010 and 0.013 differ by
                    // 26 percent of 0.0115, within the 40 percent limit.
                    var spread = Math.Abs(ideal0 - ideal1) / Math.Max(1e-12, mean);
                    if (spread <= 0.4 && mean > 0)
                    {
                        WriteChecked(ch, "FFAccel", mean);
                        if (ax.SlaveCh >= 0)
                            WriteChecked(ax.SlaveCh, "FFAccel", mean);
                        ffAccel = mean;
                        Note("RAMP", ax.Name, "FFAccel " + F4(mean) + " written (two ramps agree within " + F0(spread * 100.0) + "%) — acceleration is now fed forward instead of paid for in following error.", "ffaccel");
                    }
                    else
                    {
                        Note("RAMP", ax.Name, "the two ramps disagree by " + F0(spread * 100.0) + "% — no single accel law describes them, so FFAccel is NOT written. The bracket below still measures what the machine does.", "ffaccel");
                    }
                }
                else
                {
                    Note("RAMP", ax.Name, "the two ramps disagree about whether acceleration costs output at all — FFAccel is NOT written; the bracket below still measures what the machine does.", "ffaccel");
                }
            }
            else if (fits.Count > 0)
            {
                // A single believable fit is not enough to write anything.
                Note("RAMP", ax.Name, "fewer than two believable ramp fits — FFAccel is NOT written (one measurement cannot tell a law from a coincidence).", "ffaccel");
            }
            // FFAccel is read back only when it was written.
            if (!double.IsNaN(ffAccel))
                r.FFAccel = _rig.ReadParam(ch, "FFAccel");

            var plan = new List<double[]>();
            // Acceleration and speed double together while speed is under the top, so the ramp
            // time stays constant. Once speed is clamped the ramps shorten, and the plan stops at
            // the first one shorter than RampServiceSec.
            for (var k = 0; k < 8; k++)
            {
                var accel = accelBase * Math.Pow(2.0, k);
                var vel = Math.Min(vTop, vFit * Math.Pow(2.0, k));
                if (accel > vel / _opt.RampServiceSec)
                    break;
                plan.Add(new[] { accel, vel });
            }
            // A refine axis also tries its own entry ramp, with speed scaled in proportion.
            if (!ax.FromScratch)
            {
                var entryAccel = SnapshotOf(ch, "Accel");
                if (!double.IsNaN(entryAccel) && entryAccel > accelBase * 1.05)
                {
                    var entryVel = Math.Min(vTop, vFit * entryAccel / accelBase);
                    if (entryAccel <= entryVel / _opt.RampServiceSec)
                    {
                        plan.Add(new[] { entryAccel, entryVel });
                        Note("RAMP", ax.Name, "refine: the ladder is seeded with the machine's own entry ramp " + F0(entryAccel) + " counts/s^2 — re-prove the known state, then explore above it", "capture");
                    }
                }
            }
            // Sorted by acceleration, so the entry rung lands in order.
            plan.Sort((x, y) => x[0].CompareTo(y[0]));
            var rungs = new List<double[]>();
            foreach (var entry in plan)
            {
                // Rungs within 5 percent of the previous one are dropped.
                if (rungs.Count == 0 || entry[0] > rungs[rungs.Count - 1][0] * 1.05)
                    rungs.Add(entry);
            }

            // The bracket: bestAccel is the highest healthy ramp and refusedAccel the lowest
            // refused one.
            var bestAccel = double.NaN;
            var bestVel = double.NaN;
            var refusedAccel = double.NaN;
            var refusedFe = double.NaN;
            // The acceleration last sent for a confirmation swing, so a marginal verdict is
            // repeated only once.
            var confirmAccel = double.NaN;
            // A pending confirmation rerun of the same acceleration and speed.
            double[] retry = null;
            // Swings only grow, so the pendulum keeps stretching.
            var lastSwing = 0.0;
            // Alternates after each judged swing, so the axis sweeps both sides of the centre.
            var dir = 1;
            var swings = 0;
            var rung = 0;
            string limiter = null;
            // Divergence strikes: the first two are recovered and bracketed, and the third ends
            // the stage.
            var divStrikes = 0;
            string divWhy = null;
            var divAccel = double.NaN;

            Note("RAMP", ax.Name, "acceleration gets its own pendulum: every swing ramps ALL THE WAY to its reach — ramp and reach double together, so each verdict covers a full service-length ramp, not a brief blip a drive's peak-torque window would forgive. A failure closes a bracket bisection squeezes shut; the answer is measured, not inherited from rung order.", "capture");

            // Each pass picks a ramp from the retry, the rung list or bisection, swings once, and
            // judges the swing.
            while (true)
            {
                if (_abort) return false;
                _rig.GuardHeartbeat();
                // The swing budget caps the stage; the limiter records the bracket reached.
                if (swings >= _opt.RampMaxSwings)
                {
                    if (limiter == null)
                        limiter = "the swing budget (" + _opt.RampMaxSwings.ToString() + ") ran out — ramp healthy at " + F0(bestAccel) + (double.IsNaN(refusedAccel) ? "" : ", refused at " + F0(refusedAccel));
                    break;
                }

                double accel, vel;
                // A confirmation reruns exactly the previous acceleration and speed.
                if (retry != null)
                {
                    accel = retry[0];
                    vel = retry[1];
                    retry = null;
                }
                else
                {
                    accel = double.NaN;
                    vel = double.NaN;
                    while (rung < rungs.Count)
                    {
                        var next = rungs[rung];
                        // Rungs at or below the best plus 2 percent are already proven and
                        // skipped.
                        if (!double.IsNaN(bestAccel) && next[0] <= bestAccel * 1.02)
                        {
                            rung++;
                            continue;
                        }
                        // Reaching a rung at or above 98 percent of the refused ramp ends the rung
                        // list.
                        if (!double.IsNaN(refusedAccel) && next[0] >= refusedAccel * 0.98)
                        {
                            rung = rungs.Count;
                            break;
                        }
                        rung++;
                        accel = next[0];
                        vel = next[1];
                        break;
                    }
                    // With rungs exhausted and a refusal known, either bisection continues or the
                    // limiter is named.
                    if (double.IsNaN(accel) && !double.IsNaN(refusedAccel))
                    {
                        // Refused with nothing healthy: the baseline itself failed.
                        if (double.IsNaN(bestAccel))
                        {
                            if (limiter == null)
                                limiter = "the baseline ramp " + F0(refusedAccel) + " counts/s^2 itself was refused (FE " + (double.IsNaN(refusedFe) ? "over the kill budget" : F1(refusedFe)) + ") — the speed ladder keeps its own pacing";
                        }
                        else if (refusedAccel / bestAccel > _opt.RampConvergeRatio && refusedAccel - bestAccel > Math.Max(20000.0, 0.05 * bestAccel))
                        {
                            // Bisection continues while the gap is above both the converge ratio
                            // and max(20000, 5 percent of best). For example, 200000 and 300000
                            // give 250000.
                            accel = (bestAccel + refusedAccel) / 2.0;
                            vel = Math.Min(vTop, vFit * accel / accelBase);
                        }
                        else if (limiter == null)
                        {
                            // The ceiling is named by divergence only when the refusal standing is
                            // the one the divergence set.
                            limiter = divWhy != null && refusedAccel == divAccel
                                ? "measured ceiling — ramp healthy at " + F0(bestAccel) + ", refused at " + F0(refusedAccel) + " counts/s^2 by " + divWhy + "; bracket closed to " + F0((refusedAccel / bestAccel - 1.0) * 100.0) + "%. The pair holds lock at every ramp proven below this line"
                                : "measured ceiling — ramp healthy at " + F0(bestAccel) + ", refused at " + F0(refusedAccel) + " counts/s^2 (FE " + (double.IsNaN(refusedFe) ? "over the kill budget" : F1(refusedFe)) + " vs kill " + F0(_opt.SpeedFeCounts) + "), bracket closed to " + F0((refusedAccel / bestAccel - 1.0) * 100.0) + "%" + (divWhy != null ? ". Above that, " + divWhy : "");
                        }
                    }
                    // Nothing left to try ends the loop.
                    if (double.IsNaN(accel))
                    {
                        // Every rung healthy and nothing refused means the rung plan, not the
                        // machine, set the cap.
                        if (limiter == null && !double.IsNaN(bestAccel) && double.IsNaN(refusedAccel))
                            limiter = "every planned ramp up to " + F0(bestAccel) + " counts/s^2 ran healthy at full reach — the ladder's cap is the measurable-ramp floor (under ~60 board samples a ramp cannot be judged), not the machine";
                        break;
                    }
                }

                // Speed is lowered so that 1.15 ramps plus a quarter second of cruise fit in the
                // reach. The speed term uses the pre-reduction speed, so the fit is approximate.
                if (vel * vel / accel * 1.15 + 0.25 * vel > reach)
                    vel = Math.Sqrt(Math.Max(0.0, reach - 0.25 * vel) * accel / 1.15);
                // A ramp shorter than RampServiceSec, or a speed under 500, cannot count as
                // service-length.
                if (vel < 500 || vel / accel < _opt.RampServiceSec)
                {
                    limiter = "the arena cannot hold a service-length ramp at " + F0(accel) + " counts/s^2";
                    Note("RAMP", ax.Name, limiter + " — keeping " + F0(bestAccel), "arena");
                    break;
                }
                // The swing is ramp distance with 15 percent margin plus a quarter second of
                // cruise.
                var swing = vel * vel / accel * 1.15 + 0.25 * vel;
                // Swings never shrink and never pass the reach.
                if (swing < lastSwing) swing = lastSwing;
                if (swing > reach) swing = reach;
                lastSwing = swing;

                WriteChecked(ch, "Vel", vel);
                WriteChecked(ch, "Accel", accel);
                WriteChecked(ch, "Jerk", Math.Max(accel * 10.0, 4e6));
                _rig.FePeakReset();
                // The target is the centre plus or minus the swing, expressed relative to the
                // current position, so the pendulum stays centred after a recovery.
                var rel = centre + dir * swing - _rig.Position(ch);
                bool tripped;
                // The third argument is the time budget passed to MoveRelWait.
                var moved = _rig.MoveRelWait(ch, rel, 30, out tripped) && !tripped;
                swings++;
                r.Captures++;
                var peakM = _rig.FePeakOf(ch);
                // No slave means a NaN slave peak, which the verdicts treat as absent.
                var peakS = ax.SlaveCh >= 0 ? _rig.FePeakOf(ax.SlaveCh) : double.NaN;

                // A dropout or failed move is judged on the guard fault.
                if (!moved || !_rig.IsEnabled(ch) || (ax.SlaveCh >= 0 && !_rig.IsEnabled(ax.SlaveCh)))
                {
                    var fault = _rig.GuardFault();
                    // A non-divergence fault, or a third divergence after two recoveries, ends the
                    // stage with the decoded reason.
                    if (fault != 0 && (!ShepherdGuard.IsDivergenceFault(fault) || divStrikes >= 2))
                    {
                        limiter = ShepherdGuard.DecodeFault(fault, _guardPlan);
                        if (ShepherdGuard.IsDivergenceFault(fault))
                            limiter = limiter + " The split came back after " + divStrikes.ToString() + " clean recoveries at gentler ramps — the " + LagSideStory(ax, peakM, peakS) + ". That side needs eyes on it (rail, pinion, lube, drive), not more ramp.";
                        EmitSwing(ax, "RAMP", accel, peakM, peakS, "trip");
                        Note("RAMP", ax.Name, limiter + " — keeping the last healthy ramp " + F0(bestAccel), "fe-kill");
                        RecoverPair(ax);
                        break;
                    }
                    // A divergence under three strikes is recovered, recentred, and bracketed.
                    if (fault != 0)
                    {
                        divStrikes++;
                        // A pending confirmation is forgotten, so the next marginal verdict gets
                        // its own rerun.
                        confirmAccel = double.NaN;
                        EmitSwing(ax, "RAMP", accel, peakM, peakS, "trip");
                        Note("RAMP", ax.Name, "the pair split past its divergence limit at ramp " + F0(accel) + " counts/s^2 (on the way to " + F0(vel) + " counts/s) — the " + LagSideStory(ax, peakM, peakS) + ". Every gentler rung held lock, so the split is this ramp's own refusal (divergence strike " + divStrikes.ToString() + " of 2): recovering the pair and bracketing between " + (double.IsNaN(bestAccel) ? "the floor" : F0(bestAccel)) + " and " + F0(accel), "fe-kill");
                        RecoverPair(ax);
                        // RecoverPair already re-enables; this second attempt runs only when that
                        // left a motor off.
                        if (!_rig.IsEnabled(ch) || (ax.SlaveCh >= 0 && !_rig.IsEnabled(ax.SlaveCh)))
                        {
                            if (!EnablePairTogether(ax))
                            {
                                limiter = "the pair would not re-enable after the split at ramp " + F0(accel);
                                break;
                            }
                        }
                        // A failed recentring leg ends the stage; its reason becomes the limiter.
                        if (!RecentreGently(ax, ch, centre, vel, vFit, ref limiter, "RAMP"))
                            break;
                        // A split at or above the standing refusal does not move the bracket, and
                        // the loop simply continues.
                        if (!double.IsNaN(refusedAccel) && !(accel < refusedAccel))
                            continue;
                        // The refused FE is the larger of the two peaks, with NaN treated as zero.
                        refusedAccel = accel;
                        refusedFe = Math.Max(double.IsNaN(peakM) ? 0.0 : peakM, double.IsNaN(peakS) ? 0.0 : peakS);
                        divAccel = accel;
                        divWhy = "the pair-divergence watch: the sides split at ramp " + F0(accel) + " counts/s^2 (" + LagSideStory(ax, peakM, peakS) + ")";
                    }
                    else
                    {
                        // A plain trip without a guard fault is recovered and bracketed.
                        RecoverPair(ax);
                        if (!_rig.IsEnabled(ch) && !EnablePairTogether(ax))
                        {
                            limiter = "the axis would not re-enable after the trip at ramp " + F0(accel);
                            break;
                        }
                        if (!RecentreGently(ax, ch, centre, vel, vFit, ref limiter, "RAMP"))
                            break;
                        // Only a lower refusal moves the bracket down.
                        if (double.IsNaN(refusedAccel) || accel < refusedAccel)
                        {
                            refusedAccel = accel;
                            refusedFe = peakM;
                        }
                        EmitSwing(ax, "RAMP", accel, peakM, peakS, "trip");
                        Note("RAMP", ax.Name, "trip at ramp " + F0(accel) + " counts/s^2 (FE " + F1(peakM) + " hit the kill " + F0(_opt.SpeedFeCounts) + " on the way to " + F0(vel) + " counts/s) — bracketing between " + (double.IsNaN(bestAccel) ? "the floor" : F0(bestAccel)) + " and " + F0(accel), "fe-kill");
                    }
                }
                else
                {
                    // The gantry strain veto ends the stage outright, keeping the best ramp so
                    // far.
                    if (AutopilotMath.GantryStrainVeto(peakM, peakS, _opt.SpeedFeCounts))
                    {
                        r.StrainLimited = true;
                        limiter = "gantry strain veto at ramp " + F0(accel) + " counts/s^2: slave FE " + F1(peakS) + " vs master " + F1(peakM) + " — never 'ramp harder' on a straining pair";
                        EmitSwing(ax, "RAMP", accel, peakM, peakS, "strain");
                        Note("RAMP", ax.Name, limiter + ". Keeping " + F0(bestAccel), "gantry");
                        break;
                    }
                    // An error over a third of the kill refuses the ramp.
                    if (!double.IsNaN(peakM) && peakM > _opt.SpeedFeCounts / 3.0)
                    {
                        dir = -dir;
                        // Close to the line (within MarginalConfirmBand of it), the same ramp is
                        // swung once more before the refusal counts; confirmAccel prevents a third
                        // try of the same ramp.
                        if (peakM <= _opt.SpeedFeCounts / 3.0 * _opt.MarginalConfirmBand &&
                            (double.IsNaN(confirmAccel) || Math.Abs(confirmAccel - accel) > accel * 0.001))
                        {
                            confirmAccel = accel;
                            retry = new[] { accel, vel };
                            EmitSwing(ax, "RAMP", accel, peakM, peakS, "confirm");
                            Note("RAMP", ax.Name, "FE " + F1(peakM) + " at ramp " + F0(accel) + " counts/s^2 is within the margin of the judgement line (" + F0(_opt.SpeedFeCounts / 3.0) + ") — one verdict is a coin toss, so the same ramp swings once more before anything closes.", "fe-kill");
                            continue;
                        }
                        if (double.IsNaN(refusedAccel) || accel < refusedAccel)
                        {
                            refusedAccel = accel;
                            refusedFe = peakM;
                        }
                        EmitSwing(ax, "RAMP", accel, peakM, peakS, "refused");
                        Note("RAMP", ax.Name, "FE " + F1(peakM) + " at ramp " + F0(accel) + " counts/s^2 (ramped to " + F0(vel) + " counts/s) crossed a third of the kill budget — the honest line. Bracketing between " + (double.IsNaN(bestAccel) ? "the floor" : F0(bestAccel)) + " and " + F0(accel), "fe-kill");
                    }
                    else
                    {
                        // A healthy swing raises the best if it is the fastest ramp so far.
                        if (double.IsNaN(bestAccel) || accel > bestAccel)
                        {
                            bestAccel = accel;
                            bestVel = vel;
                        }
                        EmitSwing(ax, "RAMP", accel, peakM, peakS, "healthy");
                        Note("RAMP", ax.Name, "swing " + (dir > 0 ? "+" : "-") + F0(swing) + " counts healthy at ramp " + F0(accel) + " counts/s^2, full ramps to " + F0(vel) + " counts/s (FE peak " + F1(peakM) + (double.IsNaN(peakS) ? "" : ", slave " + F1(peakS)) + ") — next swing ramps harder", "capture");
                        dir = -dir;
                    }
                }
            }

            // The axis returns to the centre at half the fit speed, at least 2000.
            if (_rig.IsEnabled(ch))
            {
                var back = centre - _rig.Position(ch);
                if (Math.Abs(back) > 10)
                {
                    WriteChecked(ch, "Vel", Math.Max(2000.0, vFit * 0.5));
                    bool tripped;
                    _rig.MoveRelWait(ch, back, 30, out tripped);
                }
            }

            // A re-fit is tried when no FFAccel was written and the proven ramp exceeds three
            // times the second fit's ramp.
            if (double.IsNaN(ffAccel) && !double.IsNaN(bestAccel) && bestAccel > 3.0 * Math.Min(accelBase * 2.0, accelShortest) && _rig.IsEnabled(ch))
            {
                var refits = new List<Identify.RampFit>();
                // The re-fits run at 70 and 50 percent of the proven ramp, with speed scaled from
                // the fit speed.
                foreach (var accel in new[] { bestAccel * 0.7, bestAccel * 0.5 })
                {
                    if (_abort) return false;
                    _rig.GuardHeartbeat();
                    // The scaled speed is capped at the top speed.
                    var vel = Math.Min(vTop, vFit * accel / accelBase);
                    var rampDist = vel * vel / (2.0 * accel);
                    var len = Math.Min(arena * 0.8, rampDist * 2.0 + vel * 0.5);
                    if (len < 200)
                        break;
                    WriteChecked(ch, "Vel", vel);
                    WriteChecked(ch, "Accel", accel);
                    WriteChecked(ch, "Jerk", Math.Max(accel * 10.0, 4e6));
                    var samples = Math.Min(38000, (int)((len / vel * 2.0 + 0.8) / _rig.ServoDtSec));
                    var cap = _rig.MoveCapture(ch, len, samples);
                    r.Captures++;
                    if (cap == null || !_rig.IsEnabled(ch))
                        break;
                    var fit = Identify.Ramp(cap, 60, 20.0, 2.0);
                    refits.Add(fit);
                    Note("RAMP", ax.Name, "re-fit at the proven ramp " + F0(accel) + ": " + fit.Why, "ffaccel");
                }
                // The same agreement rule as the first fit pair, with no-inertia results excluded.
                if (refits.Count == 2 && refits[0].Trusted && refits[1].Trusted && !refits[0].NoMeasurableInertia && !refits[1].NoMeasurableInertia)
                {
                    var ideal0 = refits[0].FFAccelIdeal;
                    var ideal1 = refits[1].FFAccelIdeal;
                    var mean = (ideal0 + ideal1) / 2.0;
                    var spread = Math.Abs(ideal0 - ideal1) / Math.Max(1e-12, mean);
                    if (spread <= 0.4 && mean > 0)
                    {
                        WriteChecked(ch, "FFAccel", mean);
                        if (ax.SlaveCh >= 0)
                            WriteChecked(ax.SlaveCh, "FFAccel", mean);
                        ffAccel = mean;
                        r.FFAccel = _rig.ReadParam(ch, "FFAccel");
                        Note("RAMP", ax.Name, "FFAccel " + F4(mean) + " written from the re-fit — this axis's accel law only becomes visible at the ramps it actually proved (two ramps agree within " + F0(spread * 100.0) + "%).", "ffaccel");
                    }
                }
            }

            // AccelProven is what SpeedDiscovery uses as its ramp; with nothing proven it stays
            // unset.
            if (!double.IsNaN(bestAccel))
            {
                r.AccelProven = bestAccel;
                // The limiter may be null when the loop ended without naming one, so it is stored
                // as empty.
                r.RampLimiter = limiter ?? "";
                EmitSwing(ax, "RAMP", bestAccel, double.NaN, double.NaN, "shipped");
                Note("RAMP", ax.Name, "ramp proven: " + F0(bestAccel) + " counts/s^2" +
                     (!double.IsNaN(ax.CountsPerMm) && ax.CountsPerMm > 0 ? " = " + F1(bestAccel / ax.CountsPerMm) + " mm/s^2" : "") +
                     (double.IsNaN(bestVel) ? "" : ", with full service-length ramps to " + F0(bestVel) + " counts/s") +
                     (double.IsNaN(ffAccel) ? "" : " and FFAccel " + F4(ffAccel)) +
                     " — every speed swing now runs this ramp. The ceiling: " + limiter + ".", "capture");
            }
            else
            {
                Note("RAMP", ax.Name, "no ramp proved healthy above the baseline — the speed ladder keeps its own pacing" + (limiter != null ? ". " + limiter : "."), "fe-kill");
            }
            return true;
        }

        private bool SpeedDiscovery(AutopilotAxisPlan ax, AutopilotAxisResult r)
        {
            Stage("SPEED " + ax.Name);
            var ch = ax.Ch;
            // The speed kill and MaxErr are written to both sides before the swings.
            WriteChecked(ch, "MaxFollowingError", _opt.SpeedFeCounts);
            WriteChecked(ch, "MaxErr", AutopilotMath.FinalMaxErr(_opt.SpeedFeCounts));
            if (ax.SlaveCh >= 0)
            {
                WriteChecked(ax.SlaveCh, "MaxFollowingError", _opt.SpeedFeCounts);
                WriteChecked(ax.SlaveCh, "MaxErr", AutopilotMath.FinalMaxErr(_opt.SpeedFeCounts));
            }

            var ffVel = _rig.ReadParam(ch, "FFVel");
            if (double.IsNaN(ffVel)) ffVel = 0.0;
            // The same authority ceiling as the ramp stage.
            var vCeil = AxisTuneMath.VelocityCeilingCounts(_rig.ReadParam(ch, "MaxOutput"), ffVel, 0.3);
            var arena = ArenaOf(ax);
            // A top speed capped by authority and 1.2x the arena.
            var vTop = Math.Min(double.IsInfinity(vCeil) ? 1e6 : vCeil, arena * 1.2);
            var motorCapped = false;
            // The authority cap is binding only if it is at or below the arena cap.
            var authorityCapped = !double.IsInfinity(vCeil) && vCeil <= arena * 1.2;
            // The motor cap overrides, and the limiter explanation then names the motor.
            var motorLimit = ax.MotorCeilCountsPerSec * 0.85;
            if (vTop > motorLimit)
            {
                vTop = motorLimit;
                motorCapped = true;
                authorityCapped = false;
                Note("SPEED", ax.Name, "ladder capped at " + F0(vTop) + " counts/s — 85% of the motor's own ceiling from MOTOR FACTS (max RPM x counts/rev); torque thins near rated speed, so the margin is deliberate" + (!double.IsNaN(ax.CountsPerMm) && ax.CountsPerMm > 0 ? " (= " + F1(vTop / ax.CountsPerMm) + " mm/s)" : ""), "motor");
            }

            // Swings stay within 85 percent of the arena around the starting position.
            var reach = arena * 0.85;
            var centre = _rig.Position(ch);
            // The highest healthy speed; 0 means none yet.
            var best = 0.0;
            // The largest healthy peak over both sides, used by Finalize to size the kill.
            var worstPeak = 0.0;
            var bestAccel = double.NaN;
            var refused = double.NaN;
            var refusedFe = double.NaN;
            // Set when a trip is retried on the last healthy ramp, to tell ramp from cruise.
            var useProvenRamp = false;
            var provenRampTried = false;
            var provenRampTrial = false;
            var retryV = double.NaN;
            // The proven ramp from RampDiscovery. When it is present, every swing uses it unless a
            // slack trial overrides.
            var ramp = r.AccelProven;
            // A one-shot halved ramp that tests whether ramp or speed is limiting.
            var slackAccel = double.NaN;
            var slackTrial = false;
            var slackTried = false;
            // The speed last sent for a confirmation, so a marginal verdict repeats only once.
            var confirmV = double.NaN;
            var dir = 1;
            // The number of times half the refused speed was tried while nothing was healthy.
            var halvings = 0;
            var swings = 0;
            string limiter = null;
            var divStrikes = 0;
            string divWhy = null;
            var divV = double.NaN;

            Note("SPEED", ax.Name, "speed ladder runs as one continuous pendulum: every swing longer and faster than the last, judged at each turnaround — a failed swing closes a bracket that bisection squeezes to ten percent, and the reason the climb stops is always named.", "capture");

            var plan = new List<double>();
            // Rungs are 1/16 up to 1 of the top speed. For example, a top of 64000 gives 4000,
            // 8000, 16000, 32000, 48000 and 64000.
            foreach (var frac in new[] { 0.0625, 0.125, 0.25, 0.5, 0.75, 1.0 })
                plan.Add(vTop * frac);
            // A refine axis re-proves half and all of its entry speed.
            if (!ax.FromScratch)
            {
                var entryVel = SnapshotOf(ch, "Vel");
                if (!double.IsNaN(entryVel) && entryVel > 500)
                {
                    plan.Add(Math.Min(vTop, entryVel * 0.5));
                    plan.Add(Math.Min(vTop, entryVel));
                    Note("SPEED", ax.Name, "refine: the plan is seeded with the machine's own entry speed " + F0(Math.Min(vTop, entryVel)) + " counts/s — re-prove the known state first, then explore above it", "capture");
                }
            }
            plan.Sort();
            var rungs = new List<double>();
            foreach (var v in plan)
            {
                // Rungs under 500 or within 5 percent of the previous one are dropped.
                if (v >= 500 && (rungs.Count == 0 || v > rungs[rungs.Count - 1] * 1.05))
                    rungs.Add(v);
            }
            var rung = 0;

            // Each pass chooses a speed, fits a swing in the reach, swings, and judges.
            while (true)
            {
                if (_abort) return false;
                _rig.GuardHeartbeat();
                if (swings >= _opt.SpeedMaxSwings)
                {
                    if (limiter == null)
                        limiter = "the swing budget (" + _opt.SpeedMaxSwings.ToString() + ") ran out — healthy at " + F0(best) + (double.IsNaN(refused) ? "" : ", refused at " + F0(refused));
                    break;
                }

                double v;
                // A retry reuses the same speed once.
                if (!double.IsNaN(retryV))
                {
                    v = retryV;
                    retryV = double.NaN;
                }
                else
                {
                    v = double.NaN;
                    while (rung < rungs.Count)
                    {
                        var next = rungs[rung];
                        // Rungs at or below the best plus 2 percent are skipped.
                        if (next <= best * 1.02)
                        {
                            rung++;
                            continue;
                        }
                        // Reaching 98 percent of the refused speed ends the rung list.
                        if (!double.IsNaN(refused) && next >= refused * 0.98)
                        {
                            rung = rungs.Count;
                            break;
                        }
                        rung++;
                        v = next;
                        break;
                    }
                    if (double.IsNaN(v) && !double.IsNaN(refused))
                    {
                        // Refused with nothing healthy: halve the refused speed, at most twice,
                        // and not below 500.
                        if (best <= 0)
                        {
                            if (halvings < 2 && refused / 2.0 >= 500)
                            {
                                halvings++;
                                v = refused / 2.0;
                            }
                            else if (limiter == null)
                            {
                                limiter = "refused its lowest rung " + F0(refused) + " counts/s (FE " + (double.IsNaN(refusedFe) ? "over the kill budget" : F1(refusedFe)) + ") and half of it — the axis cannot cruise at all under these gains";
                            }
                        }
                        else if (refused / best > _opt.SpeedConvergeRatio && refused - best > Math.Max(2000.0, 0.02 * best))
                        {
                            // Bisection continues while the gap exceeds the converge ratio and
                            // max(2000, 2 percent of best).
                            v = (best + refused) / 2.0;
                        }
                        else if (limiter == null)
                        {
                            limiter = divWhy != null && refused == divV
                                ? "measured ceiling — healthy at " + F0(best) + ", refused at " + F0(refused) + " counts/s by " + divWhy + "; bracket closed to " + F0((refused / best - 1.0) * 100.0) + "%. The pair holds lock at everything proven below this line"
                                : "measured ceiling — healthy at " + F0(best) + ", refused at " + F0(refused) + " counts/s (FE " + (double.IsNaN(refusedFe) ? "over the kill budget" : F1(refusedFe)) + " vs kill " + F0(_opt.SpeedFeCounts) + "), bracket closed to " + F0((refused / best - 1.0) * 100.0) + "%" + (divWhy != null ? ". Above that, " + divWhy : "");
                        }
                    }
                    // Nothing left to try ends the loop.
                    if (double.IsNaN(v))
                        break;
                }

                // Acceleration priority: the proven ramp, else the last healthy ramp during a
                // proven-ramp trial, else four times the speed with a 20000 floor.
                var accel = !double.IsNaN(ramp) ? ramp : useProvenRamp && !double.IsNaN(bestAccel) ? bestAccel : Math.Max(v * 4.0, 20000.0);
                // A pending slack ramp overrides once and is cleared.
                if (!double.IsNaN(slackAccel))
                {
                    accel = slackAccel;
                    slackAccel = double.NaN;
                }
                // Ramp distance at this speed and acceleration.
                var rampDist = v * v / (2.0 * accel);
                // The tail is half a ramp plus 0.15 s of cruise.
                var tail = rampDist * 0.5 + 0.15 * v;
                // A swing holds two ramps, 0.5 s of cruise and the tail. For example, 20000
                // counts/s at 100000 gives 2000, 4000 and 18000 counts.
                var swing = rampDist * 2.0 + v * 0.5 + tail;
                // Too long for the reach: the swing is either trimmed or the speed is lowered.
                if (swing > reach)
                {
                    // Less than 0.15 s of cruise left in the reach means the speed is lowered.
                    if ((reach - 2.0 * rampDist - tail) / v < 0.15)
                    {
                        var fitV = v;
                        var found = false;
                        // The speed drops by 15 percent per step until it fits, but never to
                        // within 2 percent of the best.
                        while (fitV > best * 1.05)
                        {
                            fitV *= 0.85;
                            if (fitV <= best * 1.02)
                                break;
                            var fitRamp = fitV * fitV / (2.0 * accel);
                            var fitTail = fitRamp * 0.5 + 0.15 * fitV;
                            if ((reach - 2.0 * fitRamp - fitTail) / fitV >= 0.15)
                            {
                                found = true;
                                break;
                            }
                        }
                        // Nothing fits above the best.
                        if (!found)
                        {
                            // A slack trial with no room counts as a refusal of the speed itself.
                            if (slackTrial)
                            {
                                slackTrial = false;
                                if (double.IsNaN(refused) || v < refused)
                                    refused = v;
                                Note("SPEED", ax.Name, "no room to test the slack ramp at " + F0(v) + " counts/s — counting the refusal as the speed's own and bracketing.", "fe-kill");
                                continue;
                            }
                            // Without room, the limiter names the arena and notes whether the ramp
                            // is already proven.
                            limiter = double.IsNaN(ramp)
                                ? "the arena has no room to cruise above " + F0(best) + " counts/s at this ramp — more travel, or a faster PROVEN ramp (the accel feed-forward round), would test higher"
                                : "the arena has no room to cruise above " + F0(best) + " counts/s — the ramp is already at its measured ceiling, so only more travel would test higher";
                            Note("SPEED", ax.Name, limiter + ".", "arena");
                            break;
                        }
                        Note("SPEED", ax.Name, F0(v) + " counts/s does not fit the arena — testing " + F0(fitV) + ", the fastest swing this travel can hold", "arena");
                        // The fitted speed replaces the request, and the geometry is recomputed.
                        v = fitV;
                        rampDist = v * v / (2.0 * accel);
                        tail = rampDist * 0.5 + 0.15 * v;
                        swing = rampDist * 2.0 + v * 0.5 + tail;
                    }
                    // The swing is trimmed to the reach; the cruise may shorten but stays at least
                    // 0.15 s.
                    if (swing > reach)
                        swing = reach;
                }

                WriteChecked(ch, "Vel", v);
                WriteChecked(ch, "Accel", accel);
                WriteChecked(ch, "Jerk", Math.Max(accel * 10.0, 4e6));
                _rig.FePeakReset();
                // The target is the centre plus or minus the swing, relative to the current
                // position.
                var rel = centre + dir * swing - _rig.Position(ch);
                bool tripped;
                var moved = _rig.MoveRelWait(ch, rel, 30, out tripped) && !tripped;
                swings++;
                r.Captures++;
                var peakM = _rig.FePeakOf(ch);
                var peakS = ax.SlaveCh >= 0 ? _rig.FePeakOf(ax.SlaveCh) : double.NaN;

                if (!moved || !_rig.IsEnabled(ch) || (ax.SlaveCh >= 0 && !_rig.IsEnabled(ax.SlaveCh)))
                {
                    // Dropouts are judged on the guard fault, as in the ramp stage.
                    var fault = _rig.GuardFault();
                    // A non-divergence fault, or a third divergence, ends the stage.
                    if (fault != 0 && (!ShepherdGuard.IsDivergenceFault(fault) || divStrikes >= 2))
                    {
                        limiter = ShepherdGuard.DecodeFault(fault, _guardPlan);
                        if (ShepherdGuard.IsDivergenceFault(fault))
                            limiter = limiter + " The split came back after " + divStrikes.ToString() + " clean recoveries at lower speeds — the " + LagSideStory(ax, peakM, peakS) + ". That side needs eyes on it (rail, pinion, lube, drive), not more speed.";
                        EmitSwing(ax, "SPEED", v, peakM, peakS, "trip");
                        Note("SPEED", ax.Name, limiter + " — keeping the last healthy speed " + F0(best), "fe-kill");
                        RecoverPair(ax);
                        break;
                    }
                    // A divergence under three strikes is recovered, recentred, and bracketed.
                    if (fault != 0)
                    {
                        divStrikes++;
                        // Pending trials are reset so their one-shot retries are available again.
                        if (slackTrial || provenRampTrial || !double.IsNaN(confirmV))
                        {
                            slackTrial = false;
                            slackTried = false;
                            provenRampTrial = false;
                            provenRampTried = false;
                            confirmV = double.NaN;
                        }
                        EmitSwing(ax, "SPEED", v, peakM, peakS, "trip");
                        Note("SPEED", ax.Name, "the pair split past its divergence limit at " + F0(v) + " counts/s — the " + LagSideStory(ax, peakM, peakS) + ". Every slower swing held lock, so the split is this speed's own refusal (divergence strike " + divStrikes.ToString() + " of 2): recovering the pair and bracketing between " + F0(best) + " and " + F0(v), "fe-kill");
                        RecoverPair(ax);
                        if (!_rig.IsEnabled(ch) || (ax.SlaveCh >= 0 && !_rig.IsEnabled(ax.SlaveCh)))
                        {
                            if (!EnablePairTogether(ax))
                            {
                                limiter = "the pair would not re-enable after the split at " + F0(v) + " counts/s";
                                break;
                            }
                        }
                        // Recentring happens at half the best speed, or an eighth of this speed,
                        // at least 2000.
                        if (!RecentreGently(ax, ch, centre, v, best, ref limiter, "SPEED"))
                            break;
                        // A split at or above the standing refusal does not move the bracket.
                        if (!double.IsNaN(refused) && !(v < refused))
                            continue;
                        refused = v;
                        refusedFe = Math.Max(double.IsNaN(peakM) ? 0.0 : peakM, double.IsNaN(peakS) ? 0.0 : peakS);
                        divV = v;
                        divWhy = "the pair-divergence watch: the sides split at " + F0(v) + " counts/s (" + LagSideStory(ax, peakM, peakS) + ")";
                    }
                    else
                    {
                        // A plain trip is recovered and re-enabled.
                        RecoverPair(ax);
                        if (!_rig.IsEnabled(ch) && !EnablePairTogether(ax))
                        {
                            limiter = "the axis would not re-enable after the trip at " + F0(v) + " counts/s";
                            break;
                        }
                        if (!RecentreGently(ax, ch, centre, v, best, ref limiter, "SPEED"))
                            break;
                        // The first trip with a proven ramp retries the same speed on half the
                        // ramp.
                        if (!double.IsNaN(ramp) && !slackTried && !slackTrial)
                        {
                            slackTried = true;
                            slackTrial = true;
                            retryV = v;
                            // The slack ramp is half the proven ramp, at least 20000.
                            slackAccel = Math.Max(20000.0, ramp / 2.0);
                            EmitSwing(ax, "SPEED", v, peakM, peakS, "trip");
                            Note("SPEED", ax.Name, "trip at " + F0(v) + " counts/s (FE " + F1(peakM) + " hit the kill " + F0(_opt.SpeedFeCounts) + "). The ramp was proven at a lower speed, and authority thins as speed climbs — testing the same speed once on half the ramp (" + F0(slackAccel) + ") to see which of the two ran out.", "fe-kill");
                        }
                        else if (slackTrial)
                        {
                            // A slack trial that also tripped refuses the speed.
                            slackTrial = false;
                            if (double.IsNaN(refused) || v < refused)
                            {
                                refused = v;
                                refusedFe = peakM;
                            }
                            EmitSwing(ax, "SPEED", v, peakM, peakS, "refused");
                            Note("SPEED", ax.Name, "the slack ramp did not save it — the speed itself is the limit. Bracketing between " + F0(best) + " and " + F0(v), "fe-kill");
                        }
                        else if (!provenRampTried && !double.IsNaN(bestAccel) && bestAccel < accel * 0.99)
                        {
                            // Without a proven ramp, one retry on the last healthy ramp separates
                            // ramp from cruise.
                            provenRampTried = true;
                            useProvenRamp = true;
                            provenRampTrial = true;
                            retryV = v;
                            EmitSwing(ax, "SPEED", v, peakM, peakS, "confirm");
                            Note("SPEED", ax.Name, "trip at " + F0(v) + " counts/s (FE " + F1(peakM) + " hit the kill " + F0(_opt.SpeedFeCounts) + ") — but this rung also raised the ramp to " + F0(accel) + " counts/s^2, and nothing feeds acceleration forward yet. Testing the same speed on the last PROVEN ramp (" + F0(bestAccel) + ") to tell the ramp from the cruise.", "fe-kill");
                        }
                        else
                        {
                            // Otherwise the speed is refused, with the proven-ramp outcome noted.
                            var lead = provenRampTrial ? "the proven ramp did not save it — the speed itself is the limit. " : "";
                            provenRampTrial = false;
                            if (double.IsNaN(refused) || v < refused)
                            {
                                refused = v;
                                refusedFe = peakM;
                            }
                            EmitSwing(ax, "SPEED", v, peakM, peakS, "trip");
                            Note("SPEED", ax.Name, lead + "trip at " + F0(v) + " counts/s (FE " + F1(peakM) + " vs kill " + F0(_opt.SpeedFeCounts) + ") — bracketing between " + F0(best) + " and " + F0(v), "fe-kill");
                        }
                    }
                }
                else
                {
                    // The gantry strain veto ends the stage.
                    if (AutopilotMath.GantryStrainVeto(peakM, peakS, _opt.SpeedFeCounts))
                    {
                        r.StrainLimited = true;
                        limiter = "gantry strain veto at " + F0(v) + " counts/s: slave FE " + F1(peakS) + " vs master " + F1(peakM) + " — never 'go faster' on a straining pair";
                        EmitSwing(ax, "SPEED", v, peakM, peakS, "strain");
                        Note("SPEED", ax.Name, limiter + ". Keeping " + F0(best), "gantry");
                        break;
                    }
                    // An error over a third of the kill refuses the speed, with the same trial
                    // cascade as a trip.
                    if (!double.IsNaN(peakM) && peakM > _opt.SpeedFeCounts / 3.0)
                    {
                        dir = -dir;
                        // A marginal verdict is confirmed once, but not during a slack trial.
                        if (peakM <= _opt.SpeedFeCounts / 3.0 * _opt.MarginalConfirmBand && !slackTrial &&
                            (double.IsNaN(confirmV) || Math.Abs(confirmV - v) > v * 0.001))
                        {
                            confirmV = v;
                            retryV = v;
                            EmitSwing(ax, "SPEED", v, peakM, peakS, "confirm");
                            Note("SPEED", ax.Name, "FE " + F1(peakM) + " at " + F0(v) + " counts/s is within the margin of the judgement line (" + F0(_opt.SpeedFeCounts / 3.0) + ") — one noisy reversal must not be the whole verdict, so the same speed swings once more before anything closes.", "fe-kill");
                            continue;
                        }
                        // Slack trial first when a proven ramp exists.
                        if (!double.IsNaN(ramp) && !slackTried && !slackTrial)
                        {
                            slackTried = true;
                            slackTrial = true;
                            retryV = v;
                            slackAccel = Math.Max(20000.0, ramp / 2.0);
                            EmitSwing(ax, "SPEED", v, peakM, peakS, "confirm");
                            Note("SPEED", ax.Name, "FE " + F1(peakM) + " at " + F0(v) + " counts/s crossed a third of the kill budget. The ramp was proven at a lower speed, and authority thins as speed climbs — testing the same speed once on half the ramp (" + F0(slackAccel) + ") to see which of the two ran out.", "fe-kill");
                        }
                        else if (slackTrial)
                        {
                            slackTrial = false;
                            if (double.IsNaN(refused) || v < refused)
                            {
                                refused = v;
                                refusedFe = peakM;
                            }
                            EmitSwing(ax, "SPEED", v, peakM, peakS, "refused");
                            Note("SPEED", ax.Name, "the slack ramp did not save it — the speed itself is the limit. Bracketing between " + F0(best) + " and " + F0(v), "fe-kill");
                        }
                        else if (!provenRampTried && !double.IsNaN(bestAccel) && bestAccel < accel * 0.99)
                        {
                            // Otherwise a proven-ramp trial, if the last healthy ramp is lower
                            // than this one.
                            provenRampTried = true;
                            useProvenRamp = true;
                            provenRampTrial = true;
                            retryV = v;
                            EmitSwing(ax, "SPEED", v, peakM, peakS, "confirm");
                            Note("SPEED", ax.Name, "FE " + F1(peakM) + " at " + F0(v) + " counts/s crossed a third of the kill budget — before blaming the speed, testing it again on the last PROVEN ramp (" + F0(bestAccel) + " counts/s^2; this rung used " + F0(accel) + ").", "fe-kill");
                        }
                        else
                        {
                            // Otherwise refused.
                            var lead = provenRampTrial ? "the proven ramp did not save it — the speed itself is the limit. " : "";
                            provenRampTrial = false;
                            if (double.IsNaN(refused) || v < refused)
                            {
                                refused = v;
                                refusedFe = peakM;
                            }
                            EmitSwing(ax, "SPEED", v, peakM, peakS, "refused");
                            Note("SPEED", ax.Name, lead + "FE " + F1(peakM) + " counts at " + F0(v) + " counts/s reached a third of the kill budget — the honest line. Bracketing between " + F0(best) + " and " + F0(v), "fe-kill");
                        }
                    }
                    else if (slackTrial)
                    {
                        // Healthy on the slack ramp means the ramp was limiting.
                        slackTrial = false;
                        EmitSwing(ax, "SPEED", v, peakM, peakS, "diag");
                        // The ramp floor is a quarter of the speed, at least 20000.
                        var rampFloor = Math.Max(20000.0, v * 0.25);
                        // The service ramp steps down by 30 percent and the same speed is retried.
                        if (ramp * 0.7 >= rampFloor)
                        {
                            ramp *= 0.7;
                            slackTried = false;
                            retryV = v;
                            r.RampLimited = true;
                            Note("SPEED", ax.Name, "healthy on half the ramp — at " + F0(v) + " counts/s the RAMP runs out of authority, not the cruise. Stepping the service ramp down to " + F0(ramp) + " counts/s^2 and putting the same speed back on trial: the shipped pair is the fastest cruise AND ramp this machine holds together (jog-range bursts to " + F0(r.AccelProven) + " stay measured in the journal).", "fe-kill");
                        }
                        else
                        {
                            // Below the floor, the speed is refused instead.
                            if (double.IsNaN(refused) || v < refused)
                            {
                                refused = v;
                                refusedFe = peakM;
                            }
                            Note("SPEED", ax.Name, "healthy on half the ramp — the ramp is implicated at " + F0(v) + " counts/s, but stepping it further would soften the machine below its own floor. The speed line is drawn here instead.", "fe-kill");
                        }
                        dir = -dir;
                    }
                    else
                    {
                        // A healthy swing records the best speed and the ramp it ran on.
                        if (v > best)
                        {
                            best = v;
                            bestAccel = accel;
                        }
                        EmitSwing(ax, "SPEED", v, peakM, peakS, "healthy");
                        // Worst peak across both sides, with NaN treated as zero.
                        worstPeak = Math.Max(worstPeak, Math.Max(double.IsNaN(peakM) ? 0.0 : peakM, double.IsNaN(peakS) ? 0.0 : peakS));
                        // Healthy on the proven ramp: ramp-limited, with the ramp frozen.
                        if (provenRampTrial)
                        {
                            provenRampTrial = false;
                            r.RampLimited = true;
                            Note("SPEED", ax.Name, "healthy at " + F0(v) + " counts/s on the proven ramp — the RAMP was the limit, not the cruise. Acceleration stays frozen at " + F0(accel) + " counts/s^2 (a faster ramp needs a measured accel feed-forward, not a guess) and the speed climb continues.", "capture");
                        }
                        else
                        {
                            Note("SPEED", ax.Name, "swing " + (dir > 0 ? "+" : "-") + F0(swing) + " counts healthy at " + F0(v) + " counts/s (FE peak " + F1(peakM) + (double.IsNaN(peakS) ? "" : ", slave " + F1(peakS)) + ") — next swing goes further the other way", "capture");
                        }
                        dir = -dir;
                    }
                }
            }

            // The axis returns to the centre at half the best speed, at least 2000.
            if (_rig.IsEnabled(ch))
            {
                var back = centre - _rig.Position(ch);
                if (Math.Abs(back) > 10)
                {
                    WriteChecked(ch, "Vel", Math.Max(2000.0, best * 0.5));
                    bool tripped;
                    _rig.MoveRelWait(ch, back, 30, out tripped);
                }
            }

            // No healthy speed fails the axis.
            if (best <= 0)
            {
                r.FailWhy = "no healthy speed found" + (limiter != null ? " — " + limiter : "");
                return false;
            }
            // The limiter defaults to motor, authority or arena, in that order.
            if (limiter == null)
            {
                limiter = motorCapped
                    ? "85% of the motor's rated ceiling (MOTOR FACTS) at " + F0(best) + " counts/s — the honest cruising margin"
                    : authorityCapped
                        ? "the output-authority ceiling: at " + F0(best) + " counts/s drag already uses most of MaxOutput — going faster needs more authority, not more courage"
                        : "the arena: " + F0(best) + " counts/s is the fastest this travel can prove at this ramp";
            }

            // The shipped ramp is the one the best speed ran on, or four times that speed with a
            // 20000 floor.
            var shipAccel = double.IsNaN(bestAccel) ? Math.Max(best * 4.0, 20000.0) : bestAccel;
            WriteChecked(ch, "Vel", best);
            WriteChecked(ch, "Accel", shipAccel);
            WriteChecked(ch, "Jerk", Math.Max(shipAccel * 10.0, 4e6));
            r.Vel = best;
            r.Accel = _rig.ReadParam(ch, "Accel");
            r.Jerk = _rig.ReadParam(ch, "Jerk");
            r.WorstHealthyFePeak = worstPeak;
            r.SpeedLimiter = limiter;
            EmitSwing(ax, "SPEED", best, double.NaN, double.NaN, "shipped");
            Note("SPEED", ax.Name, "speed proven: " + F0(best) + " counts/s" +
                 (!double.IsNaN(ax.CountsPerMm) && ax.CountsPerMm > 0 ? " = " + F1(best / ax.CountsPerMm) + " mm/s" : "") +
                 " with ramp " + F0(shipAccel) + " counts/s^2" +
                 (r.RampLimited ? " (ramp-limited — the cruise goes faster than the ramp does)" : "") +
                 " — every healthy swing ran the exact Vel/Accel/Jerk this result ships. The ceiling: " + limiter + ".", "capture");
            return true;
        }

        // ---------------------------------------------------------------
        // Motion helpers
        // ---------------------------------------------------------------

        private bool EnsureAlive(AutopilotAxisPlan ax)
        {
            // Both motors already enabled means nothing to do.
            if (_rig.IsEnabled(ax.Ch) && (ax.SlaveCh < 0 || _rig.IsEnabled(ax.SlaveCh)))
                return true;
            // Otherwise a full recovery runs, and the enable state is re-read.
            RecoverPair(ax);
            return _rig.IsEnabled(ax.Ch) && (ax.SlaveCh < 0 || _rig.IsEnabled(ax.SlaveCh));
        }

        private bool TravelTo(AutopilotAxisPlan ax, int ch, double targetCounts, double vFirst, string stage, int guardMode = -1)
        {
            // Travel never runs below 2000 counts/s.
            var vel = Math.Max(2000.0, vFirst);
            // Three attempts, each at half the previous speed.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                if (!EnsureAlive(ax))
                    return false;
                // A negative guard mode leaves the guard's mode unchanged.
                if (guardMode >= 0)
                    _rig.GuardMode(guardMode);
                // Retries pause 0.6 s, sampling, and re-enable if needed.
                if (attempt > 0)
                {
                    _rig.RestFeSeries(ch, 0.6);
                    if (!_rig.IsEnabled(ch) && !EnsureAlive(ax))
                        return false;
                }
                WriteChecked(ch, "Vel", vel);
                WriteChecked(ch, "Accel", TravelAccelFor(ax, vel));
                // The relative move is computed from the current position on each attempt.
                var rel = targetCounts - _rig.Position(ch);
                // Within 5 counts counts as arrived.
                if (Math.Abs(rel) < 5)
                    return true;
                bool tripped;
                // The time budget is 1.5x the travel time plus 10 s.
                if (_rig.MoveRelWait(ch, rel, Math.Abs(rel) / vel * 1.5 + 10.0, out tripped) && !tripped && _rig.IsEnabled(ch))
                    return true;
                Note(stage, ax.Name, TripStory(ch, ax.SlaveCh) + " — during a travel leg at " + F0(vel) + " counts/s; recovering and retrying at half pace", "fe-kill");
                // Each retry halves the speed, with the same 2000 floor.
                vel = Math.Max(2000.0, vel * 0.5);
            }
            // Three failures return false; the caller names the stage reason.
            return false;
        }

        private double ServiceTravelVel(AutopilotAxisPlan ax, double fallback)
        {
            // A scratch axis has no trusted entry speed.
            if (ax.FromScratch)
                return fallback;
            var entryVel = SnapshotOf(ax.Ch, "Vel");
            // A refine axis may travel at half its entry speed, if that is faster.
            if (!double.IsNaN(entryVel) && entryVel * 0.5 > fallback)
                return entryVel * 0.5;
            return fallback;
        }

        private double TravelAccelFor(AutopilotAxisPlan ax, double v)
        {
            // Travel acceleration is five times the speed, at least 20000. For example, 20000
            // counts/s gives 100000.
            var accel = Math.Max(v * 5.0, 20000.0);
            var entryAccel = SnapshotOf(ax.Ch, "Accel");
            // A refine axis caps it at the entry acceleration when that exceeds 20000.
            if (!ax.FromScratch && !double.IsNaN(entryAccel) && entryAccel > 20000)
                accel = Math.Min(accel, entryAccel);
            return accel;
        }

        private double SnapshotOf(int ch, string name)
        {
            Dictionary<string, double> values;
            // A missing channel or name yields NaN.
            if (!_snapshot.TryGetValue(ch, out values))
                return double.NaN;
            double value;
            if (!values.TryGetValue(name, out value))
                return double.NaN;
            return value;
        }

        private bool RecentreGently(AutopilotAxisPlan ax, int ch, double centre, double vTripped, double bestV, ref string limiter, string stageTag = "SPEED")
        {
            // An unreadable position, or one within 10 counts of the centre, needs no move.
            var pos = _rig.Position(ch);
            if (double.IsNaN(pos) || Math.Abs(centre - pos) <= 10)
                return true;
            // Half the best speed, or an eighth of the tripped speed, at least 2000.
            var vel = Math.Max(2000.0, bestV > 0 ? bestV * 0.5 : vTripped * 0.125);
            // Gentle acceleration of twice the speed, at least 20000.
            var accel = Math.Max(vel * 2.0, 20000.0);
            WriteChecked(ch, "Vel", vel);
            WriteChecked(ch, "Accel", accel);
            WriteChecked(ch, "Jerk", Math.Max(accel * 10.0, 4e6));
            Note(stageTag, ax.Name, "recovering: returning gently to the pendulum's centre at " + F0(vel) + " counts/s before the next swing", "capture");
            bool tripped;
            // The time budget for the recentring leg is 120 s.
            var ok = _rig.MoveRelWait(ch, centre - pos, 120, out tripped) && !tripped && _rig.IsEnabled(ch);
            if (!ok)
            {
                limiter = "the gentle recovery leg itself faulted at " + F0(vel) + " counts/s — stopping; the machine needs eyes on it before more speed is asked of it";
                Note(stageTag, ax.Name, limiter + ". Keeping " + F0(bestV), "fe-kill");
                RecoverPair(ax);
                return false;
            }
            // The guard is rebased after a clean return.
            _rig.GuardRebase();
            return true;
        }

        private string TripStory(int ch, int mirrorCh)
        {
            // A latched guard fault has priority and is decoded.
            var fault = _rig.GuardFault();
            if (fault != 0)
                return ShepherdGuard.DecodeFault(fault, _guardPlan);
            // A single-channel trip gets the plain message.
            if (mirrorCh < 0)
                return "axis tripped during a gain capture — rolled back to last stable";
            // The kill falls back to the tune kill when unreadable.
            var kill = _rig.ReadParam(ch, "MaxFollowingError");
            if (double.IsNaN(kill) || kill <= 0)
                kill = _opt.TuneFeCounts;
            var peakMaster = _rig.FePeakOf(ch);
            var peakMirror = _rig.FePeakOf(mirrorCh);
            // The slave is blamed at 90 percent or more of the kill and at or above the master's
            // peak.
            if (!double.IsNaN(peakMirror) && peakMirror >= kill * 0.9 && (double.IsNaN(peakMaster) || peakMirror >= peakMaster))
                return "the board killed the pair mid-capture: the SLAVE motor (channel " + mirrorCh.ToString() + ") met its " + F0(kill) + "-count tune kill — its latched FE peak reads " + F0(peakMirror) + " counts against the master's " + (double.IsNaN(peakMaster) ? "unreadable peak" : F0(peakMaster)) + " — the raw excitation racked the beam against its weaker side";
            // Otherwise the master, if it reached 90 percent.
            if (!double.IsNaN(peakMaster) && peakMaster >= kill * 0.9)
                return "the board killed the MASTER motor (channel " + ch.ToString() + ") mid-capture at its " + F0(kill) + "-count tune kill — latched FE peak " + F0(peakMaster) + " counts" + (double.IsNaN(peakMirror) ? "" : " (its twin peaked " + F0(peakMirror) + ")");
            // Otherwise the disable came from outside the tune budgets.
            return "axis tripped during a gain capture — rolled back to last stable (latched FE peaks " + (double.IsNaN(peakMaster) ? "unreadable" : F0(peakMaster)) + " / twin " + (double.IsNaN(peakMirror) ? "unreadable" : F0(peakMirror)) + " against the " + F0(kill) + "-count tune kill, neither at it: the disable came from outside the tune budgets)";
        }

        private string LagSideStory(AutopilotAxisPlan ax, double pkMaster, double pkSlave)
        {
            // Either peak unreadable means the side is unknown.
            if (double.IsNaN(pkMaster) || double.IsNaN(pkSlave))
                return "lagging side unreadable (latched FE " + (double.IsNaN(pkMaster) ? "?" : F0(pkMaster)) + " / " + (double.IsNaN(pkSlave) ? "?" : F0(pkSlave)) + ")";
            // Equal peaks name the slave.
            if (pkSlave < pkMaster)
                return "MASTER side (channel " + ax.Ch.ToString() + ") fell behind, latched FE " + F0(pkMaster) + " vs slave " + F0(pkSlave) + " counts";
            return "SLAVE side (channel " + ax.SlaveCh.ToString() + ") fell behind, latched FE " + F0(pkSlave) + " vs master " + F0(pkMaster) + " counts";
        }

        private void RecoverPair(AutopilotAxisPlan ax)
        {
            // Both sides are disabled before waiting.
            _rig.DisableAxis(ax.Ch);
            if (ax.SlaveCh >= 0)
                _rig.DisableAxis(ax.SlaveCh);
            // Waits for motion to stop before re-enabling.
            WaitPairAtRest(ax);
            // Enables slave then master, then restores pair mode.
            EnablePairTogether(ax);
            // A latched fault has been consumed by this recovery, so it is logged and cleared.
            var fault = _rig.GuardFault();
            if (fault != 0)
            {
                _rig.Log("recover: clearing consumed guard fault " + fault.ToString() + " — " + ShepherdGuard.DecodeFault(fault, _guardPlan));
                _rig.GuardFaultClear();
            }
        }

        private void WaitPairAtRest(AutopilotAxisPlan ax)
        {
            // Each motor of the axis is checked in turn.
            foreach (var ch in AxisChannels(ax))
            {
                // Up to twenty 0.2 s windows, about 4 s, per motor.
                for (var i = 0; i < 20; i++)
                {
                    _rig.GuardHeartbeat();
                    var before = _rig.Position(ch);
                    _rig.RestFeSeries(ch, 0.2);
                    var after = _rig.Position(ch);
                    // Still means under 3 counts of motion across one window.
                    if (!double.IsNaN(before) && !double.IsNaN(after) && Math.Abs(after - before) < 3)
                        break;
                }
            }
        }

        private bool EnablePairTogether(AutopilotAxisPlan ax)
        {
            // Mode 6 is selected before the enables.
            _rig.GuardMode(6);
            var ok = true;
            // The slave is enabled first.
            if (ax.SlaveCh >= 0 && !_rig.IsEnabled(ax.SlaveCh))
                ok = _rig.EnableAxis(ax.SlaveCh);
            // & runs the master enable even when the slave enable failed.
            if (!_rig.IsEnabled(ax.Ch))
                ok = _rig.EnableAxis(ax.Ch) & ok;
            // The guard is rebased after enabling.
            _rig.GuardRebase();
            // Pairs return to mode 7.
            if (ax.SlaveCh >= 0)
                _rig.GuardMode(7);
            return ok;
        }

        private bool Finalize(AutopilotAxisPlan ax, AutopilotAxisResult r)
        {
            Stage("FINALIZE " + ax.Name);
            // The entry kill is used only on a refine axis.
            var entryKill = ax.FromScratch ? double.NaN : EntryKillOf(ax);

            // A cold jog runs only when the axis has a speed result and is enabled.
            if (r.Vel > 0 && _rig.IsEnabled(ax.Ch))
            {
                var accel = _rig.ReadParam(ax.Ch, "Accel");
                if (double.IsNaN(accel) || accel <= 0)
                    accel = Math.Max(r.Vel * 4.0, 20000.0);
                // The cold stroke is one ramp plus a quarter second of cruise, capped at 60
                // percent of the arena. For example, 20000 at 100000 gives 7000.
                var coldStroke = Math.Min(ArenaOf(ax) * 0.6, r.Vel * r.Vel / (2.0 * accel) + 0.25 * r.Vel);
                // Under 200 counts there is no jog.
                if (coldStroke < 200)
                {
                    Note("FINALIZE", ax.Name, "no room for a cold-start witness jog — kill thresholds come from the warm swings alone.", "maxerr");
                }
                else
                {
                    // The jog runs with four times the largest of the speed kill, the floor and
                    // the entry kill, so the jog itself is measured rather than killed.
                    var room = 4.0 * Math.Max(_opt.SpeedFeCounts, Math.Max(_opt.FinalKillFloorCounts, double.IsNaN(entryKill) ? 0.0 : entryKill));
                    foreach (var ch in AxisChannels(ax))
                    {
                        WriteChecked(ch, "MaxFollowingError", room);
                        WriteChecked(ch, "MaxErr", AutopilotMath.FinalMaxErr(room));
                    }
                    // The pair is dropped and re-enabled to mimic a cold start.
                    foreach (var ch in AxisChannels(ax))
                        _rig.DisableAxis(ch);
                    WaitPairAtRest(ax);
                    EnablePairTogether(ax);
                    // Peaks are cleared so the cold jog's peaks are read.
                    _rig.FePeakReset();

                    bool tripped;
                    // Out and back, combined with & so the return still runs after a failed
                    // outward leg.
                    var moved = _rig.MoveRelWait(ax.Ch, coldStroke, 30, out tripped) && !tripped;
                    moved = _rig.MoveRelWait(ax.Ch, -coldStroke, 30, out tripped) & moved && !tripped;
                    // The tap is the smaller of the stroke, v²/a and 0.15 s of cruise. For
                    // example, 4000 counts/s for 20000 gives 3000.
                    var tap = Math.Min(coldStroke, Math.Min(r.Vel * r.Vel / accel, r.Vel * 0.15));
                    var taps = 0;
                    // Taps need at least 50 counts.
                    if (tap >= 50)
                    {
                        var sign = 1.0;
                        // Up to six alternating taps, stopping on a failure.
                        for (var i = 0; i < 6 && moved && _rig.IsEnabled(ax.Ch); i++)
                        {
                            moved = _rig.MoveRelWait(ax.Ch, sign * tap, 30, out tripped) & moved && !tripped;
                            sign = -sign;
                            taps++;
                        }
                    }
                    // Peaks from the cold jog feed the kill calculation.
                    var peakMaster = _rig.FePeakOf(ax.Ch);
                    var peakSlave = ax.SlaveCh >= 0 ? _rig.FePeakOf(ax.SlaveCh) : double.NaN;
                    r.ColdJogPeakMaster = peakMaster;
                    r.ColdJogPeakSlave = peakSlave;
                    // The larger of the two, or the master's alone when there is no slave.
                    var peak = double.IsNaN(peakSlave) ? peakMaster : Math.Max(peakMaster, peakSlave);
                    r.ColdJogPeak = peak;
                    var peaks = "master " + F1(peakMaster) + (double.IsNaN(peakSlave) ? "" : " / slave " + F1(peakSlave)) + " counts";
                    // A tripped cold jog is recovered, and the kill is still set to clear the
                    // peak.
                    if (!moved || !_rig.IsEnabled(ax.Ch))
                    {
                        RecoverPair(ax);
                        Note("FINALIZE", ax.Name, "the cold-start jog itself tripped (FE " + peaks + " against the witness room of " + F0(room) + ") — a legitimate-motion transient this size is not healable by thresholds alone; the kill threshold is set to clear the measured peak, and the drive's soft-launch behaviour deserves a service look.", "maxerr");
                    }
                    else
                    {
                        Note("FINALIZE", ax.Name, "cold-start witness: pair dropped, re-enabled, jogged the full service triple straight away" + (taps > 0 ? ", then " + taps.ToString() + " jog-shaped taps with reversals" : " (no room for jog-shaped taps)") + " — FE peaked at " + peaks + ". The first jog of a shop morning is now a measured case, not a hope.", "maxerr");
                    }
                }
            }

            string basis;
            // The ship kill is chosen from the worst healthy peak, the cold peak, the entry kill
            // and the floor; basis names which.
            var kill = AutopilotMath.FinalMaxFollowingErrorShip(double.IsNaN(r.WorstHealthyFePeak) ? _opt.TuneFeCounts : r.WorstHealthyFePeak,
                                                                r.ColdJogPeak, entryKill, _opt.FinalKillFloorCounts, out basis);
            // MaxErr derives from the kill.
            var maxErr = AutopilotMath.FinalMaxErr(kill);
            var entryMaxErr = double.IsNaN(entryKill) ? double.NaN : EntryMaxErrOf(ax);
            // Never tighter than the entry MaxErr.
            var heldAtEntry = !double.IsNaN(entryMaxErr) && entryMaxErr > maxErr;
            if (heldAtEntry)
                maxErr = entryMaxErr;
            // Both motors get the shipped thresholds.
            foreach (var ch in AxisChannels(ax))
            {
                WriteChecked(ch, "MaxFollowingError", kill);
                WriteChecked(ch, "MaxErr", maxErr);
            }

            r.MaxFollowingError = kill;
            r.MaxErr = maxErr;
            r.P = _rig.ReadParam(ax.Ch, "P");
            r.D = _rig.ReadParam(ax.Ch, "D");
            r.FFVel = _rig.ReadParam(ax.Ch, "FFVel");
            r.MaxOutput = _rig.ReadParam(ax.Ch, "MaxOutput");
            r.DeadBandRange = _rig.ReadParam(ax.Ch, "DeadBandRange");
            r.DeadBandGain = _rig.ReadParam(ax.Ch, "DeadBandGain");
            r.OutputOffset = _rig.ReadParam(ax.Ch, "OutputOffset");
            r.Vel = _rig.ReadParam(ax.Ch, "Vel");
            r.Accel = _rig.ReadParam(ax.Ch, "Accel");
            r.Jerk = _rig.ReadParam(ax.Ch, "Jerk");
            r.Ok = true;

            // The worst healthy peak for the explanation, falling back to the tune kill.
            var worst = double.IsNaN(r.WorstHealthyFePeak) ? _opt.TuneFeCounts : r.WorstHealthyFePeak;
            string why;
            // The basis string selects the journal explanation.
            switch (basis)
            {
                case "witness":
                    why = F1(1.5) + "x the worst peak legitimate motion produced in the cold witness (" + F1(r.ColdJogPeak) + " counts" + (!double.IsNaN(r.ColdJogPeakSlave) && r.ColdJogPeakSlave >= r.ColdJogPeakMaster ? ", the gantry SLAVE side" : "") + ") — a jog can never be a kill";
                    break;
                case "entry":
                    why = "floored at the machine's own entry law of " + F0(entryKill) + " counts — the tuner never ships a kill tighter than what the machine already ran (the 2026-08-09 doctrine)";
                    break;
                case "hand":
                    why = "floored at the hand-proven law of " + F0(_opt.FinalKillFloorCounts) + " counts — the measured envelopes came in under a floor a hand tune already proved live";
                    break;
                default:
                    why = worst * 2.5 < 100 ? "the 100-count floor — 2.5x the worst healthy peak is only " + F0(worst * 2.5) : "2.5x the worst healthy peak";
                    break;
            }
            Note("FINALIZE", ax.Name, "kill threshold set from measurement: MaxFollowingError " + F0(kill) + " (" + why + "), MaxErr " + F0(maxErr) + (heldAtEntry ? " (held at the machine's entry clamp — never tighter than what ran)" : " (1.1x above it — the axis can always out-pull its own trip)") + ".", "maxerr");
            return true;
        }

        private double EntryKillOf(AutopilotAxisPlan ax)
        {
            return EntrySnapOf(ax, "MaxFollowingError");
        }

        private double EntryMaxErrOf(AutopilotAxisPlan ax)
        {
            return EntrySnapOf(ax, "MaxErr");
        }

        private double EntrySnapOf(AutopilotAxisPlan ax, string param)
        {
            // The largest plausible snapshot value across the axis's motors.
            var largest = double.NaN;
            // Values must be positive and under 1e6 to count.
            foreach (var ch in AxisChannels(ax))
            {
                Dictionary<string, double> values;
                double value;
                // NaN and implausible values are skipped.
                if (_snapshot.TryGetValue(ch, out values) && values.TryGetValue(param, out value) &&
                    !double.IsNaN(value) && value > 0 && value < 1e6)
                {
                    if (double.IsNaN(largest) || value > largest)
                        largest = value;
                }
            }
            return largest;
        }

        // ---------------------------------------------------------------
        // Teardown and rollback
        // ---------------------------------------------------------------

        private void Teardown(bool rollback)
        {
            Stage("TEARDOWN");
            try
            {
                // All motion is stopped first.
                _rig.StopAll();
                // Rollback restores every snapshotted channel.
                if (rollback)
                {
                    foreach (var entry in _snapshot)
                        RollbackChannel(entry.Key);
                    Note("TEARDOWN", "", "aborted — every channel restored to its entry snapshot and disabled.", "rollback");
                }
                // Every planned channel is disabled.
                foreach (var ch in AllChannels())
                    _rig.DisableAxis(ch);
                // The guard stops last; exceptions are swallowed so Run can still set its state.
                _rig.GuardStop();
            }
            catch
            {
            }
        }

        private void RollbackAxis(AutopilotAxisPlan ax)
        {
            // Writes each motor's snapshot back.
            foreach (var ch in AxisChannels(ax))
                RollbackChannel(ch);
            // Then disables both motors.
            foreach (var ch in AxisChannels(ax))
                _rig.DisableAxis(ch);
        }

        private void RollbackChannel(int ch)
        {
            Dictionary<string, double> values;
            if (!_snapshot.TryGetValue(ch, out values))
                return;
            // The channel is disabled before the writes.
            _rig.DisableAxis(ch);
            foreach (var entry in values)
            {
                // NaN snapshot values are skipped; the writes are raw, with no readback.
                if (!double.IsNaN(entry.Value))
                    _rig.WriteParam(ch, entry.Key, entry.Value);
            }
        }

        // ---------------------------------------------------------------
        // Plumbing
        // ---------------------------------------------------------------

        private IEnumerable<int> AllChannels()
        {
            // Lazy iteration: masters and slaves in plan order.
            foreach (var ax in _axes)
            {
                yield return ax.Ch;
                // A slave follows its master.
                if (ax.SlaveCh >= 0)
                    yield return ax.SlaveCh;
            }
        }

        private static IEnumerable<int> AxisChannels(AutopilotAxisPlan ax)
        {
            // The master comes first.
            yield return ax.Ch;
            if (ax.SlaveCh >= 0)
                yield return ax.SlaveCh;
        }

        private void WriteMirrored(int ch, int mirrorCh, string name, double value)
        {
            // Written to the master, and mirrored to the slave when one is given.
            WriteChecked(ch, name, value);
            if (mirrorCh >= 0)
                WriteChecked(mirrorCh, name, value);
        }

        private void WriteChecked(int ch, string name, double value)
        {
            // NaN values are skipped silently.
            if (double.IsNaN(value))
                return;
            // A refused write throws.
            if (!_rig.WriteParam(ch, name, value))
                throw new InvalidOperationException("board refused " + name + ch.ToString() + "=" + value.ToString(CultureInfo.InvariantCulture));
            // Tolerance is 1e-4 relative, at least 6e-7. For example, a value of 2000 allows 0.2.
            var tolerance = Math.Max(6e-7, Math.Abs(value) * 1e-4);
            // One rewrite is allowed before throwing.
            for (var rewrites = 0; ; rewrites++)
            {
                var readBack = _rig.ReadParam(ch, name);
                // A NaN readback is accepted.
                if (double.IsNaN(readBack) || Math.Abs(readBack - value) <= tolerance)
                    return;
                // A second mismatch throws.
                if (rewrites >= 1)
                    throw new InvalidOperationException(name + ch.ToString() + " read back " + readBack.ToString(CultureInfo.InvariantCulture) + " after writing " + value.ToString(CultureInfo.InvariantCulture));
                // Rewrites once.
                _rig.WriteParam(ch, name, value);
            }
        }

        private string Ask(string stage, string title, string body, string[] keys, string[] labels, bool wantsNumber = false, int ch = -1)
        {
            // The gate carries the stage, text, choices and channel.
            var gate = new ShepherdGate
            {
                Stage = stage,
                Title = title,
                Body = body,
                ChoiceKeys = keys,
                ChoiceLabels = labels,
                WantsNumber = wantsNumber,
                Ch = ch
            };
            // The state shows WaitingOnOperator while the gate is open.
            _state = AutopilotState.WaitingOnOperator;

            // Keep the board-side dead-man fed while the operator reads.
            Thread pump = null;
            ManualResetEvent stop = null;
            // The heartbeat pump runs only once a guard plan exists.
            if (_guardPlan != null)
            {
                var stopSignal = stop = new ManualResetEvent(false);
                // The pump feeds the heartbeat every 400 ms until stopped.
                pump = new Thread(() =>
                {
                    // Heartbeat exceptions are swallowed so the pump keeps running.
                    while (!stopSignal.WaitOne(400))
                    {
                        try { _rig.GuardHeartbeat(); } catch { }
                    }
                }) { IsBackground = true, Name = "ShepherdGatePump" };
                pump.Start();
            }

            try
            {
                // A null callback picks the first key, or empty.
                if (_ask == null)
                    return keys != null && keys.Length != 0 ? keys[0] : "";
                // A null answer becomes empty.
                return _ask(gate) ?? "";
            }
            finally
            {
                // The finally block stops the pump.
                if (stop != null)
                {
                    stop.Set();
                    // It waits up to one second for the pump to exit.
                    pump.Join(1000);
                }
                // The state returns to Running.
                _state = AutopilotState.Running;
            }
        }

        private static double ParseMm(string s)
        {
            double value;
            // Comma decimals are accepted, and only positive values pass.
            if (s != null && double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value > 0)
                return value;
            return double.NaN;
        }

        private static double ParseMmSigned(string s)
        {
            double value;
            // Trimmed and signed; any finite value passes.
            if (s != null && double.TryParse(s.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !double.IsInfinity(value))
                return value;
            return double.NaN;
        }

        private void Stage(string s)
        {
            // Sets the label returned by StageNow.
            _stageNow = s;
        }

        private void Note(string stage, string axis, string text, string knowledge)
        {
            // The journal is optional.
            if (_journal != null)
                _journal.Add(stage, axis, text, knowledge);
            // The rig log always gets the line.
            _rig.Log("shepherd: [" + stage + "]" + (!string.IsNullOrEmpty(axis) ? " " + axis : "") + " " + text);
        }

        private void Pump(int ms)
        {
            // Waits by sampling rest FE on the first axis's channel, or channel 0 with no axes.
            var ch = _axes.Count > 0 ? _axes[0].Ch : 0;
            // Falls back to a sleep if sampling returns null.
            if (_rig.RestFeSeries(ch, ms / 1000.0) == null)
                Thread.Sleep(ms);
        }

        private static string F0(double v)
        {
            // Whole-number formatting.
            return v.ToString("0", CultureInfo.InvariantCulture);
        }

        private static string F1(double v)
        {
            // At most one decimal.
            return v.ToString("0.#", CultureInfo.InvariantCulture);
        }

        private static string F2(double v)
        {
            // At most three decimals.
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static string F4(double v)
        {
            // At most six decimals.
            return v.ToString("0.######", CultureInfo.InvariantCulture);
        }
    }
}
