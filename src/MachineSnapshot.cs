/*
 * Holds one point-in-time set of machine state values as public fields. Clone produces a copy
 * whose arrays are independent of the source, so a copy handed elsewhere does not change when the
 * original's arrays are later written.
 */
namespace TorveFen
{
    /// <summary>Point-in-time copy of the machine state for the UI.</summary>
    public class MachineSnapshot
    {
        public bool Connected;
        public string BoardId = "";
        /// <summary>
        /// Per-axis arrays are sized for six axes; the Work properties below read indexes 0, 1 and
        /// 2 as X, Y and Z.
        /// </summary>
        public double[] Pos = new double[6];
        public double[] MachPos = new double[6];
        public bool[] En = new bool[6];
        public bool[] Homed = new bool[6];
        public int StopImmediateState;
        /// <summary>
        /// Both slot fields start at -1 rather than 0 until a value is written.
        /// </summary>
        public int ToolSlot = -1;
        public int SelectedToolSlot = -1;
        public bool ToolChangeDue;
        public bool SpindleOn;
        public bool Vacuum;
        public bool Dust;
        public bool Light;
        public bool HomingActive;
        public int FixtureIndex;
        public bool AbsMode = true;
        public bool MetricMode = true;
        public bool SpindleCcw;
        public bool SoftLimitsArmed;
        /// <summary>
        /// These count arrays start as NaN in every slot, so an axis that has never been written
        /// reads as NaN rather than as a real zero.
        /// </summary>
        public double[] FollowErrCounts = new double[] { double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN };
        public double[] DestCounts = new double[] { double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN };
        public double[] FollowErrSlaveCounts = new double[] { double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN };
        public bool ThreadStarved;
        public bool QuietSleeping;
        public int QuietStage;
        public string QuietNotice = "";
        public int QuietNoticeSeq;
        public int QuietRunInitSeq;
        public bool EStopPressed;
        public string EStopNotice = "";
        public int EStopNoticeSeq;

        /// <summary>
        /// Work coordinates read straight from whatever Pos array this instance currently holds.
        /// </summary>
        public double WorkX { get { return Pos[0]; } }
        public double WorkY { get { return Pos[1]; } }
        public double WorkZ { get { return Pos[2]; } }

        public MachineSnapshot Clone()
        {
            // MemberwiseClone copies value fields and string references (strings are immutable, so
            // sharing them is harmless) but leaves array references shared; each array is cloned
            // below so writes to one snapshot's arrays never appear in the other.
            MachineSnapshot s = (MachineSnapshot)MemberwiseClone();
            s.Pos = (double[])Pos.Clone();
            s.MachPos = (double[])MachPos.Clone();
            s.En = (bool[])En.Clone();
            s.Homed = (bool[])Homed.Clone();
            s.FollowErrCounts = (double[])FollowErrCounts.Clone();
            s.FollowErrSlaveCounts = (double[])FollowErrSlaveCounts.Clone();
            s.DestCounts = (double[])DestCounts.Clone();
            return s;
        }
    }
}
