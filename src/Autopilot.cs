using System.Windows.Forms;

namespace TorveFen
{
    /// <summary>
    /// Per-axis input to the autopilot. Double fields start as NaN and channels as -1 so that unset
    /// values stay visible rather than reading as real zeros.
    /// </summary>
    public sealed class AutopilotAxisPlan
    {
        public int AxisIndex;                // index within the machine's axis list
        public string Name = "?";
        public int Ch = -1;                  // KMotion axis channel
        public int SlaveCh = -1;             // -1 = the axis has no slave motor
        public bool Homed;
        public bool IsVertical;
        public double CountsPerMm = double.NaN;
        public double TravelMm = double.NaN;
        /// <summary>
        /// Starts true, so a plan that never sets it is handled as a from-scratch tune.
        /// </summary>
        public bool FromScratch = true;
        /// <summary>
        /// Positive infinity means no ceiling, so a minimum taken against this value leaves any
        /// other limit unchanged.
        /// </summary>
        public double MotorCeilCountsPerSec = double.PositiveInfinity; // driver/motor counts-per-second speed ceiling
        /// <summary>
        /// Either end may be NaN on its own, leaving that side of the probe unbounded.
        /// </summary>
        public double LimitLoMm = double.NaN, LimitHiMm = double.NaN; // probe range ends (NaN = unbounded)
    }

    /// <summary>
    /// Gain-finding autopilot options.
    /// </summary>
    public sealed class AutopilotOptions
    {
        /// <summary>The Start dialog's quiet-idle acknowledgement; never persisted.</summary>
        public bool QuietIdleArmed;
        /// <summary>Step 2's direction moves: a DirectionMoveMm jog out, DirectionMoveCounts back, per movable axis.</summary>
        public double DirectionMoveMm = 2;
        public double DirectionMoveCounts = 1000;
        /// <summary>Sign probe feed (counts/s), step fraction and output limit.</summary>
        public double ProbeFeCounts = 60;
        public double ProbeSignStepFrac = 0.6;
        public double ProbeMaxOutput = 20;
        /// <summary>The autopilot's closed-loop output ceiling.</summary>
        public double OutputCap = 200;
        public double ProbeP = 0.2;
        /// <summary>Fine tune's feed (counts/s).</summary>
        public double TuneFeCounts = 320;
        /// <summary>Speed-proof feed (counts/s).</summary>
        public double SpeedFeCounts = 320;
        /// <summary>Fine tune's step jog (counts).</summary>
        public double TuneStepCounts = 200;
        /// <summary>Speed loop swing cap and convergence ratio.</summary>
        public int SpeedMaxSwings = 16;
        public double SpeedConvergeRatio = 1.1;
        /// <summary>Ramp loop swing cap and convergence ratio.</summary>
        public int RampMaxSwings = 12;
        public double RampConvergeRatio = 1.15;
        /// <summary>
        /// Service time in seconds, in the same units as RestSeconds.
        /// </summary>
        public double RampServiceSec = 0.25;
        /// <summary>Confirm loop's boundary band.</summary>
        public double MarginalConfirmBand = 1.2;

        /// <summary>
        /// This is the capacity of one capture's sample ring, so a longer capture cannot hold more
        /// samples than this.
        /// </summary>
        public int CaptureSamples = 4000;        // sample-ring capacity per capture
        /// <summary>
        /// Together with Captures on the result, this bounds how many captures one axis may spend.
        /// </summary>
        public int MaxCapturesPerAxis = 18;      // capture budget per axis
        public double JudgeMoveMaxMmS = 20;       // per-move speed term
        public double JudgeMoveMaxCounts = 12000; // ... counts term
        public double JudgeMoveServiceFrac = 0.4; // ... service term
        /// <summary>
        /// This multiple is the top rung of the range ladder, so a range can grow to at most three
        /// times its start.
        /// </summary>
        public double QuickenHopMax = 3;          // the range ladder's top multiple
        /// <summary>
        /// Steady-state error must stay inside this many counts for the axis to count as quiet.
        /// </summary>
        public double JitterGoalCounts = 4;        // "quiet": steady-state error band
        public double RestSeconds = 1.2;           // stillness before a verdict
        /// <summary>Rest-verdict ceiling for resting output AC.</summary>
        public double RestOutAcGoal = 1.0;
        /// <summary>Deadband-vs-exam-gain ceiling.</summary>
        public double DeadBandExamGain = 0.15;
        /// <summary>Final verify's kill floor (counts).</summary>
        public double FinalKillFloorCounts = 320;
        /// <summary>Gain targets.</summary>
        public AutopilotMath.GainTargets Targets = new AutopilotMath.GainTargets();
    }

    /// <summary>
    /// Per-axis outcome. The NaN defaults mark values that were never measured or committed, so a
    /// consumer must check with double.IsNaN before comparing them.
    /// </summary>
    public sealed class AutopilotAxisResult
    {
        public string Name; public int Ch; public bool Ok;
        /// <summary>
        /// A value of -1 matches the plan's SlaveCh convention for an axis without a follower
        /// motor.
        /// </summary>
        public int SlaveCh = -1;  // the follower's channel (-1: single-motor axis)
        public double P, D, FFVel, MaxOutput, DeadBandRange, DeadBandGain, OutputOffset, MaxFollowingError, MaxErr, Vel, Accel, Jerk;
        public string FailWhy = ""; // why the row failed
        public double CountsPerMm = double.NaN;
        public double RestAmpCounts = double.NaN, RestOutAcRms = double.NaN; // rest baseline
        public double WorstHealthyFePeak = double.NaN;
        public double FFAccel = double.NaN;
        public double AccelProven = double.NaN;      // the proven acceleration, NaN before commit
        public string RampLimiter = "";              // what limited the ramp
        public double ColdJogPeak = double.NaN;       // the first swing's following-error peak
        public double ColdJogPeakMaster = double.NaN, ColdJogPeakSlave = double.NaN; // the same peak by motor
        public string SpeedLimiter = "";             // what limited the speed
        // Fit quality riders for the FFVel fit; NaN where no fit ran.
        public double FFVelFitR2 = double.NaN, FFVelPrecisionPct = double.NaN, FFVelSpreadPct = double.NaN;
        public Topology.Kind Topo;
        /// <summary>
        /// Starts at 1.0 as the multiplier for a single-motor axis, when no slave gain has been
        /// measured.
        /// </summary>
        public double SlaveGainLive = 1.0;
        public Topology.Character LoopChar;
        public Topology.Feedback FeedbackWitness;
        public bool HumLimited, AuthorityLimited, StrainLimited, RampLimited, InputFlipped, DirectionFlipped;
        public bool StageAOnly;
        public string StageGateWhy = "";
        public int Captures;
    }

    /// <summary>A structural failure's operator decision point.</summary>
    public sealed class ShepherdGate
    {
        /// <summary>
        /// These fields are left null until the gate is filled in.
        /// </summary>
        public string Stage, Title, Body;
        /// <summary>
        /// ChoiceKeys and ChoiceLabels are parallel arrays, so they must have the same length and
        /// order.
        /// </summary>
        public string[] ChoiceKeys, ChoiceLabels;
        public bool WantsNumber; // the form takes a typed number alongside the pick
        public int Ch = -1;      // the axis that reported the failure
    }

    /// <summary>One swing's scorecard line.</summary>
    public sealed class ShepherdSwing
    {
        /// <summary>
        /// A question mark marks a field that was never filled in, so a partial record can still be
        /// printed.
        /// </summary>
        public string Axis = "?", Stage = "?", Verdict = "?";
        public double X, KillCounts, JudgeCounts;
        /// <summary>
        /// NaN marks a peak that was not measured, such as SlavePeak on a single-motor axis.
        /// </summary>
        public double FePeak = double.NaN, SlavePeak = double.NaN, CountsPerMm = double.NaN;
    }
}
