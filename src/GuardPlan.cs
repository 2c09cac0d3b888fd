using System.Collections.Generic;

namespace TorveFen
{
    /// <summary>
    /// What the board-side guard watches for one run: the guarded channels with their arena
    /// radii (slot i of both lists is one channel), the gantry pairs and the spindle bits it holds
    /// off. The lists start empty so the engine can add to a fresh plan.
    /// </summary>
    public sealed class GuardPlan
    {
        /// <summary>Preferred KFLOP thread; the board rig replaces it with the thread it picked.</summary>
        public int Thread = 3;
        /// <summary>Written by the guard at start, so the host knows THIS program answered.</summary>
        public int RunStamp;
        public int SpindleOnBit = -1, SpindleDirBit = -1;
        public List<int> Channels = new List<int>();
        public List<double> ArenaCountsPerChannel = new List<double>();
        public List<GuardPair> Pairs = new List<GuardPair>();
        /// <summary>Plan-wide arena radius for a slot without its own; 0 = no arena.</summary>
        public double ArenaCounts;
    }

    /// <summary>One gantry pair the guard compares every servo cycle.</summary>
    public sealed class GuardPair
    {
        public int MasterCh, SlaveCh;
        public double SlaveGain = 1.0;
        public double DivergenceLimitCounts;
    }
}
