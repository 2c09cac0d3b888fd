/*
 * Carries what is needed to restart a program partway through: the start line and its text, entry
 * coordinates in mm, tool and fixture selection, modal modes, feed and spindle settings, and any
 * warnings collected while building the plan.
 */
using System.Collections.Generic;

namespace TorveFen
{
    /// <summary>Modal state and entry move needed to resume a program at a given line.</summary>
    public class RunFromLinePlan
    {
        public string File;
        public int StartLine;
        public string LineText = "";
        public double StartXmm;
        public double StartYmm;
        public double StartZmm;
        /// <summary>
        /// Tool slots default to -1 and FixtureIndex to 1 until they are set.
        /// </summary>
        public int ToolSlot = -1;
        public int SelectedToolSlot = -1;
        public double ToolLenOffsetMm;
        public int FixtureIndex = 1;
        public bool AbsMode = true;
        public bool MetricMode = true;
        public double FeedMmMin;
        public double SpindleRpm;
        public int SpindleDir;
        public double SafeZMachineMm;
        public double PlungeFeedMmMin;
        public List<string> Warnings = new List<string>();
    }
}
