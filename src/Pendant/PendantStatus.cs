/*
 * Holds one machine snapshot as public, mutable fields with starting values, so a new instance
 * reads as offline, in G54, metric display, with jogging locked and both overrides at 1.0.
 */
using System;

namespace TorveFen.Pendant
{
    /// <summary>
    /// Live machine snapshot.
    /// </summary>
    public class PendantStatus
    {
        public bool Demo;
        public bool Connected;
        public int LatencyMs;
        public string State = "OFFLINE";
        public string Wcs = "G54";
        public bool MetricDisplay = true;
        /// <summary>
        /// Each of these four arrays is created with six entries.
        /// </summary>
        public double[] Pos = new double[6];
        public double[] MachPos = new double[6];
        public bool[] Homed = new bool[6];
        public bool[] En = new bool[6];
        public int Line;
        public string File = "";
        public double Progress;
        public string Eta = "";
        /// <summary>
        /// Only JogLocked gets the initializer here; Running, Held and Alarm start false.
        /// </summary>
        public bool Running, Held, Alarm, JogLocked = true;
        public string AlarmText = "";
        public double FeedOverride = 1.0;
        public double SpindleOverride = 1.0;
        public bool SpindleOn, Vacuum, Dust;
        public string MachineName = "";
        public string BoardId = "";
        public bool HomingSupported;
        public bool InitAvailable;
        public double[] StepSizesMm = { 0.010, 0.100, 1.0, 10.0 };
        /// <summary>
        /// Starts with the same four values as StepSizesMm but is a separate array, so writing one
        /// leaves the other unchanged.
        /// </summary>
        public double[] StepDisp = { 0.010, 0.100, 1.0, 10.0 };
        public int LeftSecs = -1;
        public string FinishAt = "";
        public bool ToolChangeDue;
        public string ToolChangeText = "";
        public bool MotionLocked;
    }
}
