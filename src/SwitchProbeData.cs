/*
 * Holds one switch probe result: a pass flag, bit masks, a heartbeat count, arrays starting empty,
 * settle values at -1 until set, and six positions.
 */
namespace TorveFen {
    public class SwitchProbeData {
        public bool Ok;
        public int LiveMask;
        public int HostMask;
        public int PreMask;
        public int PostMask;
        public int Heartbeat;
        /// <summary>
        /// Tests one bit of LiveMask, as Host does for HostMask; LiveMask 5 is true for slots 0 and
        /// 2.
        /// </summary>
        public bool Board(int slot) { return ((LiveMask >> slot) & 1) != 0; }
        public bool Host(int slot) { return ((HostMask >> slot) & 1) != 0; }
        public int[] Axis = new int[0];
        public int[] Bit = new int[0];
        public int[] Flicker = new int[0];
        public int Settle = -1;
        public int SettledMask = -1;
        public double[] Pos = new double[6];
    }
}
