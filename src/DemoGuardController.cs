/*
 * Wraps another controller so the user interface can run against real hardware state without
 * moving anything. Status reads, capability queries, stop commands and preview runs pass straight
 * to the wrapped controller. Commands that move axes or change outputs, offsets or configuration
 * are refused instead: the operation name is logged and LastError reports the demo message. A few
 * calls pass through only in their stopping form, a zero jog speed or a zero wind rate. Events
 * from the wrapped controller are re-raised from this object, so subscribers attach here rather
 * than to the inner controller.
 */
using System;
using System.Collections.Generic;
using TorveFen.GCode;

namespace TorveFen {
    /// <summary>Wraps a real controller for demo mode: reads pass through, motion and outputs are refused.</summary>
    public sealed class DemoGuardController : IMotionController, IDisposable {
        readonly IMotionController _m;
        const string Blocked = "DEMO MODE — motion and outputs are disabled. Restart without TORVEFEN_UIDEMO to run the machine.";
        /// <summary>
        /// Starts empty so LastError defers to the wrapped controller; Refuse sets it and nothing
        /// here resets it, so after the first refusal LastError keeps returning the demo message.
        /// </summary>
        string _lastError = "";

        public DemoGuardController(IMotionController real) {
            _m = real;
            // Each handler reads the event field into a local at raise time before the null test,
            // so subscribers added to this object after construction still receive events and a
            // null field is simply skipped.
            _m.ExecLineChanged += l => { var h = ExecLineChanged; if(h != null) h(l); };
            _m.RunCompleted += (k, s, e) => { var h = RunCompleted; if(h != null) h(k, s, e); };
            _m.PathUpdated += (s, p) => { var h = PathUpdated; if(h != null) h(s, p); };
            _m.RunFromLinePlanReady += (p, e) => { var h = RunFromLinePlanReady; if(h != null) h(p, e); };
        }

        /// <summary>
        /// Returns false so bool commands can return it directly; void commands ignore the result,
        /// and string commands return Blocked themselves.
        /// </summary>
        bool Refuse(string what) {
            _lastError = Blocked;
            StartupLog.Write("demo guard: blocked " + what);
            return false;
        }

        public bool Ready { get { return _m.Ready; } }
        public bool Connect() { return _m.Connect(); }
        public MachineSnapshot Poll() { return _m.Poll(); }
        public MachineSnapshot PollPositions(MachineSnapshot last) { return _m.PollPositions(last); }
        public RunKind ActiveRun { get { return _m.ActiveRun; } }
        public bool IsExecuting { get { return _m.IsExecuting; } }
        public string LastError { get { return _lastError.Length > 0 ? _lastError : _m.LastError; } }
        public int LastCompletionLine { get { return _m.LastCompletionLine; } }
        public int PhysExecLine { get { return _m.PhysExecLine; } }
        public double ActualFeedMmMin { get { return _m.ActualFeedMmMin; } }

        public event Action<int> ExecLineChanged;
        public event Action<RunKind, int, string> RunCompleted;
        public event Action<List<PathSeg>, double> PathUpdated;
        public event Action<RunFromLinePlan, string> RunFromLinePlanReady;

        public bool HomingSupported { get { return _m.HomingSupported; } }
        public bool AxisHomeSupported(int axis) { return _m.AxisHomeSupported(axis); }
        public bool WindSupported { get { return _m.WindSupported; } }
        public double GetFeedOverride() { return _m.GetFeedOverride(); }
        public double GetSpindleOverride() { return _m.GetSpindleOverride(); }
        public double GetProgrammedFeed() { return _m.GetProgrammedFeed(); }
        public double GetProgrammedS() { return _m.GetProgrammedS(); }
        public double[] GetFixtureOffsetsMm(int fixture) { return _m.GetFixtureOffsetsMm(fixture); }
        public double[] GetAxisOffsetsMm() { return _m.GetAxisOffsetsMm(); }
        public bool ProbeConfigured { get { return _m.ProbeConfigured; } }
        public bool ProbeSequenceActive {
            get { return _m.ProbeSequenceActive; }
            set { _m.ProbeSequenceActive = value; }
        }
        public List<PathSeg> GetPathSnapshot(ref int rev, out double planSecs) { return _m.GetPathSnapshot(ref rev, out planSecs); }
        /// <summary>
        /// Disposing the guard disposes the controller it was given, so the guard owns it.
        /// </summary>
        public void Dispose() { _m.Dispose(); }

        // Stopping is always allowed.
        public void StopAllJogs() { _m.StopAllJogs(); }
        public void ClearJogIntent() { _m.ClearJogIntent(); }
        public void Halt() { _m.Halt(); }
        public void EStop() { _m.EStop(); }
        public bool FeedHoldToggle() { return _m.FeedHoldToggle(); }
        public void CancelRunFromLinePlan() { _m.CancelRunFromLinePlan(); }

        public void SetAxisJog(int axis, double inchPerSec, JogSource source) {
            // A zero speed is a stop request and is forwarded; any nonzero speed in either
            // direction is refused.
            if(inchPerSec == 0) { _m.SetAxisJog(axis, 0, source); return; }
            Refuse("SetAxisJog");
        }
        public void StepMove(int axis, int dir, double distMm) { Refuse("StepMove"); }
        public bool HomeAxis(int axis) { return Refuse("HomeAxis"); }
        public bool HomeAll() { return Refuse("HomeAll"); }
        public bool Run(string file, int startLine, RunKind kind, int endLine = -1, Func<double[], string> finalGate = null) {
            // Preview runs are forwarded with the final gate forced to null; every other kind is
            // refused, with the kind's name in the log entry.
            if(kind == RunKind.Preview) return _m.Run(file, startLine, kind, endLine, null);
            return Refuse("Run(" + kind + ")");
        }
        public bool RunGCodeLine(string line) { return Refuse("RunGCodeLine"); }
        public bool SetWindRate(double signedFraction) {
            // Zero stops winding and is forwarded; any other signed fraction is refused.
            if(signedFraction == 0) return _m.SetWindRate(0);
            return Refuse("SetWindRate");
        }
        public void ReportWindLine(int line) { _m.ReportWindLine(line); }
        public void SetFeedOverride(double factor) { Refuse("SetFeedOverride"); }
        public void SetRapidOverride(double factor) { Refuse("SetRapidOverride"); }
        public double SpindleCmdRpm {
            get { return _m.SpindleCmdRpm; }
            // The setter refuses without storing anything, so the getter keeps reporting the
            // wrapped controller's commanded speed.
            set { Refuse("SpindleCmdRpm"); }
        }
        public void SpindleToggle(bool currentlyOn, bool ccw) { Refuse("SpindleToggle"); }
        public void ApplySpindleOverride(double factor, bool running) { Refuse("ApplySpindleOverride"); }
        public void SetIoBit(int bit, bool on) { Refuse("SetIoBit"); }
        public void ToolChangeAck() { Refuse("ToolChangeAck"); }
        public void InvokeAction(int index) { Refuse("InvokeAction"); }
        public bool SetWorkOffsets(int mask, double[] targetsMm, bool zero) { return Refuse("SetWorkOffsets"); }
        public void PushToolTable(IList<ToolRow> rows) { Refuse("PushToolTable"); }
        public void ApplyLiveConfig() { Refuse("ApplyLiveConfig"); }
        public void ReapplyWiring() { Refuse("ReapplyWiring"); }
        public bool SetActiveFixture(int index) { return Refuse("SetActiveFixture"); }
        public bool SetFixtureOffsetsMm(int fixture, double[] offsetsMm) { return Refuse("SetFixtureOffsetsMm"); }
        public bool SetAxisOffsetsMm(double[] mm) { return Refuse("SetAxisOffsetsMm"); }
        public void PushSoftLimits() { Refuse("PushSoftLimits"); }
        public bool BeginRunFromLinePlan(string file, int line, double safeZMachineMm = double.NaN) { return Refuse("BeginRunFromLinePlan"); }
        public bool ExecuteRunFromLine(RunFromLinePlan plan, Func<double[], string> finalGate = null) { return Refuse("ExecuteRunFromLine"); }
        /// <summary>
        /// String-returning commands return the demo message as their result text in addition to
        /// setting LastError.
        /// </summary>
        public string MachineMoveAndWait(int axis, double machineTargetMm, double velMmSec, Func<bool> abort) {
            Refuse("MachineMoveAndWait");
            return Blocked;
        }
        public string ClearFeedHoldForRetract(int timeoutMs) {
            Refuse("ClearFeedHoldForRetract");
            return Blocked;
        }
        public string ProbeZDownAndWait(double maxDistMm, double feedMmMin, out double contactMachineZmm, out double contactWorkZmm, Func<bool> abort) {
            // Out parameters must be assigned before returning, so the contact positions are
            // zeroed; they carry no measurement.
            contactMachineZmm = 0;
            contactWorkZmm = 0;
            Refuse("ProbeZDownAndWait");
            return Blocked;
        }
    }
}
