/*
 * Declares the contract the screens use to drive the machine, plus small enums that tag the kind
 * of run, the jog source and the stop-clearing step. Callers poll for snapshots and issue jogs,
 * homing, program runs, overrides, offsets and probing moves. Results come back through the return
 * values and through four events: executing line, run completion, path updates and run-from-line
 * plans. ExecuteRunFromLine takes a RunFromLinePlan, the same type the RunFromLinePlanReady event
 * carries.
 */
using System;
using System.Collections.Generic;
using TorveFen.GCode;

namespace TorveFen
{
    /// <summary>What kind of program the controller is running; None (0) when idle.</summary>
    public enum RunKind { None = 0, Job, Mdi, Preview, Homing }

    /// <summary>Who asked for a jog; panel jogs always own the channel.</summary>
    public enum JogSource { Panel }

    /// <summary>Next step while clearing the board's stop state before a move.</summary>
    public enum StopClearStep { Ready, Wait, ClearLatch }

    /// <summary>
    /// The machine as the screens see it: the KFLOP controller, or the view-mode and demo stand-ins.
    /// </summary>
    public interface IMotionController : IDisposable
    {
        bool Ready { get; }
        bool Connect();
        MachineSnapshot Poll();
        /// <summary>Fresh positions on top of the last snapshot; null when nothing is fresh.</summary>
        MachineSnapshot PollPositions(MachineSnapshot last);
        RunKind ActiveRun { get; }
        bool IsExecuting { get; }
        string LastError { get; }
        int LastCompletionLine { get; }
        int PhysExecLine { get; }
        double ActualFeedMmMin { get; }

        event Action<int> ExecLineChanged;
        event Action<RunKind, int, string> RunCompleted;
        event Action<List<PathSeg>, double> PathUpdated;
        event Action<RunFromLinePlan, string> RunFromLinePlanReady;

        void SetAxisJog(int axis, double inchPerSec, JogSource source);
        void StopAllJogs();
        void ClearJogIntent();
        void StepMove(int axis, int dir, double distMm);
        bool HomingSupported { get; }
        bool AxisHomeSupported(int axis);
        bool HomeAxis(int axis);
        bool HomeAll();
        /// <summary>
        /// endLine defaults to -1 and finalGate to null; the gate takes a double array and returns
        /// a string, the same shape ExecuteRunFromLine accepts.
        /// </summary>
        bool Run(string file, int startLine, RunKind kind, int endLine = -1, Func<double[], string> finalGate = null);
        bool RunGCodeLine(string line);
        void Halt();
        bool FeedHoldToggle();
        void EStop();
        bool WindSupported { get; }
        bool SetWindRate(double signedFraction);
        void ReportWindLine(int line);
        void SetFeedOverride(double factor);
        double GetFeedOverride();
        void SetRapidOverride(double factor);
        double GetSpindleOverride();
        double GetProgrammedFeed();
        /// <summary>
        /// Unlike most of the state members, this one has a setter, so callers can write the
        /// commanded spindle speed as well as read it.
        /// </summary>
        double SpindleCmdRpm { get; set; }
        void SpindleToggle(bool currentlyOn, bool ccw);
        void ApplySpindleOverride(double factor, bool spindleRunning);
        double GetProgrammedS();
        void SetIoBit(int bit, bool on);
        void ToolChangeAck();
        void InvokeAction(int index);
        bool SetWorkOffsets(int mask, double[] targetsMm, bool zero);
        void PushToolTable(IList<ToolRow> rows);
        void ApplyLiveConfig();
        void ReapplyWiring();
        bool SetActiveFixture(int index);
        double[] GetFixtureOffsetsMm(int fixture);
        double[] GetAxisOffsetsMm();
        bool SetAxisOffsetsMm(double[] mm);
        bool SetFixtureOffsetsMm(int fixture, double[] offsetsMm);
        void PushSoftLimits();
        bool BeginRunFromLinePlan(string file, int line, double safeZMachineMm = double.NaN);
        bool ExecuteRunFromLine(RunFromLinePlan plan, Func<double[], string> finalGate = null);
        void CancelRunFromLinePlan();
        bool ProbeConfigured { get; }
        bool ProbeSequenceActive { get; set; }
        /// <summary>
        /// These three report their outcome as a string rather than a bool; the move and the probe
        /// take an abort callback, while the feed-hold clear is bounded by a millisecond timeout
        /// instead.
        /// </summary>
        string MachineMoveAndWait(int axis, double machineTargetMm, double velMmSec, Func<bool> abort);
        string ClearFeedHoldForRetract(int timeoutMs);
        /// <summary>
        /// Contact is reported twice, once in machine Z and once in work Z, through the two out
        /// parameters.
        /// </summary>
        string ProbeZDownAndWait(double maxDistMm, double feedMmMin, out double contactMachineZmm, out double contactWorkZmm, Func<bool> abort);
        /// <summary>
        /// Returns the same pair that PathUpdated carries, a segment list and a seconds value, with
        /// the revision passed by reference.
        /// </summary>
        List<PathSeg> GetPathSnapshot(ref int rev, out double planSecs);
    }
}
