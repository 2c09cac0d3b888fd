/*
 * Implements the controller interface for a PC with no motion hardware, so the rest of the program
 * can run in view mode against a controller that never connects. Status calls return fixed idle
 * values: not ready, not executing, line -1, zero feed, override factors of 1 and zero-filled
 * offset arrays. Commands fall into three groups: jogs, stops, overrides and configuration pushes
 * do nothing; some void commands only set LastError to the refusal text; bool and string commands
 * also report failure through their return value. The only state that changes here is LastError,
 * SpindleCmdRpm and ProbeSequenceActive.
 */
using System;
using System.Collections.Generic;
using TorveFen.GCode;

namespace TorveFen {
    /// <summary>Stand-in when no motion hardware is present: the program runs in view mode and every machine command is refused.</summary>
    public sealed class NullController : IMotionController, IDisposable {
        public const string Refusal = "No motion hardware on this PC — TorveFen is in VIEW MODE. Install KMotion and connect a KFLOP controller to run a machine.";

        /// <summary>
        /// One default snapshot built at construction; Poll hands out Clone() of it each time and
        /// nothing in this class modifies it.
        /// </summary>
        readonly MachineSnapshot _snap = new MachineSnapshot();

        public bool Ready { get { return false; } }
        public bool Connect() { return false; }
        public MachineSnapshot Poll() { return _snap.Clone(); }
        /// <summary>
        /// Returns null instead of a snapshot, unlike Poll.
        /// </summary>
        public MachineSnapshot PollPositions(MachineSnapshot last) { return null; }
        public RunKind ActiveRun { get { return RunKind.None; } }
        public bool IsExecuting { get { return false; } }
        /// <summary>
        /// Null until the first refused command, then the refusal text, since that is the only
        /// value ever assigned.
        /// </summary>
        public string LastError { get; private set; }
        public int LastCompletionLine { get { return -1; } }
        public int PhysExecLine { get { return -1; } }
        public double ActualFeedMmMin { get { return 0; } }

        public event Action<int> ExecLineChanged;
        public event Action<RunKind, int, string> RunCompleted;
        public event Action<List<PathSeg>, double> PathUpdated;
        public event Action<RunFromLinePlan, string> RunFromLinePlanReady;

        /// <summary>
        /// Records the refusal and returns false so bool commands can return it directly.
        /// </summary>
        bool Refuse() {
            LastError = Refusal;
            return false;
        }

        public void SetAxisJog(int axis, double inchPerSec, JogSource source) { }
        public void StopAllJogs() { }
        public void ClearJogIntent() { }
        /// <summary>
        /// StepMove, SpindleToggle, SetIoBit and InvokeAction have no result to return, so they
        /// only leave the refusal in LastError, whereas the jog methods above do nothing at all.
        /// </summary>
        public void StepMove(int axis, int dir, double distMm) { LastError = Refusal; }
        public bool HomingSupported { get { return false; } }
        public bool AxisHomeSupported(int axis) { return false; }
        public bool HomeAxis(int axis) { return Refuse(); }
        public bool HomeAll() { return Refuse(); }
        public bool Run(string file, int startLine, RunKind kind, int endLine = -1, Func<double[], string> finalGate = null) { return Refuse(); }
        public bool RunGCodeLine(string line) { return Refuse(); }
        public void Halt() { }
        public bool FeedHoldToggle() { return false; }
        public void EStop() { }
        public bool WindSupported { get { return false; } }
        public bool SetWindRate(double signedFraction) { return false; }
        public void ReportWindLine(int line) { }
        public void SetFeedOverride(double factor) { }
        public double GetFeedOverride() { return 1; }
        public void SetRapidOverride(double factor) { }
        public double GetSpindleOverride() { return 1; }
        public double GetProgrammedFeed() { return 0; }
        /// <summary>
        /// Auto-property: a written speed is kept and read back, but nothing here sends it
        /// anywhere.
        /// </summary>
        public double SpindleCmdRpm { get; set; }
        public void SpindleToggle(bool currentlyOn, bool ccw) { LastError = Refusal; }
        public void ApplySpindleOverride(double factor, bool spindleRunning) { }
        public double GetProgrammedS() { return 0; }
        public void SetIoBit(int bit, bool on) { LastError = Refusal; }
        public void ToolChangeAck() { }
        public void InvokeAction(int index) { LastError = Refusal; }
        public bool SetWorkOffsets(int mask, double[] targetsMm, bool zero) { return Refuse(); }
        public void PushToolTable(IList<ToolRow> rows) { }
        public void ApplyLiveConfig() { }
        public void ReapplyWiring() { }
        public bool SetActiveFixture(int index) { return Refuse(); }
        /// <summary>
        /// A fresh six-element zero array on each call, so a caller writing into it changes nothing
        /// shared.
        /// </summary>
        public double[] GetFixtureOffsetsMm(int fixture) { return new double[6]; }
        public double[] GetAxisOffsetsMm() { return new double[6]; }
        public bool SetAxisOffsetsMm(double[] mm) { return Refuse(); }
        public bool SetFixtureOffsetsMm(int fixture, double[] offsetsMm) { return Refuse(); }
        public void PushSoftLimits() { }
        public bool BeginRunFromLinePlan(string file, int line, double safeZMachineMm = double.NaN) { return Refuse(); }
        public bool ExecuteRunFromLine(RunFromLinePlan plan, Func<double[], string> finalGate = null) { return Refuse(); }
        public void CancelRunFromLinePlan() { }
        public bool ProbeConfigured { get { return false; } }
        public bool ProbeSequenceActive { get; set; }
        public string MachineMoveAndWait(int axis, double machineTargetMm, double velMmSec, Func<bool> abort) { return Refusal; }
        public string ClearFeedHoldForRetract(int timeoutMs) { return Refusal; }
        public string ProbeZDownAndWait(double maxDistMm, double feedMmMin, out double contactMachineZmm, out double contactWorkZmm, Func<bool> abort) {
            // Out parameters must be assigned, so both contacts are zero rather than a measured
            // position.
            contactMachineZmm = contactWorkZmm = 0;
            return Refusal;
        }
        public List<PathSeg> GetPathSnapshot(ref int rev, out double planSecs) {
            // planSecs is zeroed and rev is left as passed; the null list means there is no path
            // to show.
            planSecs = 0;
            return null;
        }
        public void Dispose() { }
    }
}
