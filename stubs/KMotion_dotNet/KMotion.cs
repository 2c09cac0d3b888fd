// STAND-IN for the board maker's managed library KMotion_dotNet and the board behind it (a simulated
// KFLOP). Not the maker's code: only the types and members TorveFen calls, written from its callers.
// Every KM_Controller drives its own freshly powered simulated board (SimBoard.cs); the G-code
// interpreter is in KM_Interpreter.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace KMotion_dotNet
{
    public enum KMOTION_TOKEN { KMOTION_LOCKED = 0, KMOTION_IN_USE, KMOTION_NOT_CONNECTED }
    public enum CANON_UNITS { CANON_UNITS_INCHES = 1, CANON_UNITS_MM = 2, CANON_UNITS_CM = 3 }
    public enum DISTANCE_MODE { MODE_ABSOLUTE, MODE_INCREMENTAL }
    public enum CANON_DIRECTION { CANON_STOPPED = 1, CANON_CLOCKWISE, CANON_COUNTERCLOCKWISE }
    /// <summary>Action kinds of the M-code table, in table order (0 = none).</summary>
    public enum MCODE_TYPE { None, SetBit, SetTwoBits, DAC, Program, ProgramWait, ProgramWaitSync, ProgramPC, Callback, WaitBit }

    public delegate void KMErrorHandler(string message);
    public delegate void KM_CoordMotionStraightTraverseHandler(double x, double y, double z, int sequence);
    public delegate void KM_CoordMotionStraightFeedHandler(double feedInPerSec, double x, double y, double z, int sequence, int id);
    public delegate void KM_CoordMotionArcFeedHandler(bool zeroLenFullCircle, double feedInPerSec, int plane,
        double firstEnd, double secondEnd, double firstAxis, double secondAxis, int rotation, double axisEnd,
        double firstStart, double secondStart, double axisStart, int sequence, int id);

    public class DMException : Exception
    {
        public DMException(string message, Exception inner = null) : base(message, inner) { }
    }

    /// <summary>One board on the bus. The simulated bus holds the ids listed in the environment
    /// variable KMOTION_SIM_BOARDS (comma list, decimal or 0x hex); one KFLOP at 0x11 when unset.</summary>
    public class KM_Controller : IDisposable
    {
        readonly SimBoard _board;
        KM_CoordMotion _cm;
        readonly Queue<string> _replies = new Queue<string>();

        public event KMErrorHandler ErrorReceived;

        public KM_Controller(int boardId, bool connect)
        {
            int[] bus = Bus();
            int id = boardId == 0 && bus.Length > 0 ? bus[0] : boardId;
            _board = new SimBoard(id, Array.IndexOf(bus, id) >= 0);
            _board.Error += m => { var h = ErrorReceived; if (h != null) h(m); };
        }

        static int[] Bus()
        {
            string env = Environment.GetEnvironmentVariable("KMOTION_SIM_BOARDS");
            if (string.IsNullOrEmpty(env)) return new[] { 0x11 };
            var ids = new List<int>();
            foreach (string s in env.Split(','))
            {
                string t = s.Trim();
                int v;
                if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                    ? int.TryParse(t.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)
                    : int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                    ids.Add(v);
            }
            return ids.ToArray();
        }

        public int[] GetBoards(out int n) { int[] ids = Bus(); n = ids.Length; return ids; }

        public KM_CoordMotion CoordMotion { get { return _cm ?? (_cm = new KM_CoordMotion(_board)); } }

        /// <summary>
        /// WaitToken ignores its timeout and answers at once in this stub, never with
        /// KMOTION_IN_USE, where the library waits up to ms milliseconds for the token.
        /// </summary>
        public KMOTION_TOKEN WaitToken(int ms)
        {
            return _board.Present && !_board.Disposed ? KMOTION_TOKEN.KMOTION_LOCKED : KMOTION_TOKEN.KMOTION_NOT_CONNECTED;
        }

        /// <summary>
        /// The empty body releases nothing here; in the library, ReleaseToken gives back the token
        /// that WaitToken took.
        /// </summary>
        public void ReleaseToken() { }

        /// <summary>
        /// lockFirst is ignored in this stub, which takes no token, unlike the library, which locks
        /// the board before reading when it is true.
        /// </summary>
        public KM_MainStatus GetStatus(bool lockFirst)
        {
            Check();
            return _board.Status();
        }

        public int GetUSBLocation() { Check(); return _board.Id; }

        public void WriteLine(string cmd) { Check(); Reply(_board.Console(cmd)); }

        public string WriteLineReadLine(string cmd) { Check(); return _board.Console(cmd) ?? ""; }

        // Multi-line replies wait here until read.
        void Reply(string r)
        {
            if (string.IsNullOrEmpty(r)) return;
            lock (_replies) foreach (string l in r.Split('\n')) _replies.Enqueue(l);
        }

        public bool ReadLineTimeout(ref string line, int ms)
        {
            int t0 = Environment.TickCount;
            do
            {
                lock (_replies) if (_replies.Count > 0) { line = _replies.Dequeue(); return true; }
                Thread.Sleep(10);
            } while (Environment.TickCount - t0 < ms);
            return false;
        }

        public void KillProgramThreads(int[] threads) { Check(); _board.Kill(threads); }

        public void ExecuteProgram(int thread, string file, bool wait) { Check(); _board.Execute(thread, file); }

        public void Feedhold() { Check(); _board.Hold(true); }

        public void ResumeFeedhold() { Check(); _board.Hold(false); }

        void Check()
        {
            if (!_board.Present || _board.Disposed)
                throw new DMException("Board " + _board.Id + " is not connected", new Exception("KMotion device not connected"));
        }

        public void Dispose() { _board.Dispose(); }
    }

    /// <summary>One bulk status read of the board.</summary>
    public class KM_MainStatus
    {
        internal bool[] Enabled;
        internal bool[] Bits;
        public double[] Position { get; internal set; }
        public double[] Destination { get; internal set; }
        public int KanalogBitsStateInputs { get; internal set; }
        public int KanalogBitsStateOutputs { get; internal set; }
        public int StopImmediateState { get; internal set; }
        public int ThreadActive { get; internal set; }
        public int GetAxisEnabled(int ch) { return ch >= 0 && ch < Enabled.Length && Enabled[ch] ? 1 : 0; }
        public int GetKFlopBitState(int bit) { return bit >= 0 && bit < Bits.Length && Bits[bit] ? 1 : 0; }
    }

    public class KM_MotionParams
    {
        internal readonly double[] CountsPerInch = { 25400, 25400, 25400, 25400, 25400, 25400 };
        internal readonly double[] MaxVel = { 1, 1, 1, 1, 1, 1 };
        public double BreakAngle { get; set; }
        public double CollinearTolerance { get; set; }
        public double CornerTolerance { get; set; }
        public double FacetAngle { get; set; }
        public double TPLookahead { get; set; }
        public double CountsPerInchX { set { CountsPerInch[0] = value; } }
        public double CountsPerInchY { set { CountsPerInch[1] = value; } }
        public double CountsPerInchZ { set { CountsPerInch[2] = value; } }
        public double CountsPerInchA { set { CountsPerInch[3] = value; } }
        public double CountsPerInchB { set { CountsPerInch[4] = value; } }
        public double CountsPerInchC { set { CountsPerInch[5] = value; } }
        public double MaxVelX { set { MaxVel[0] = value; } }
        public double MaxVelY { set { MaxVel[1] = value; } }
        public double MaxVelZ { set { MaxVel[2] = value; } }
        public double MaxVelA { set { MaxVel[3] = value; } }
        public double MaxVelB { set { MaxVel[4] = value; } }
        public double MaxVelC { set { MaxVel[5] = value; } }
        public double MaxAccelX { get; set; }
        public double MaxAccelY { get; set; }
        public double MaxAccelZ { get; set; }
        public double MaxAccelA { get; set; }
        public double MaxAccelB { get; set; }
        public double MaxAccelC { get; set; }
        public double RadiusA { get; set; }
        public double RadiusB { get; set; }
        public double RadiusC { get; set; }
        public bool ArcsToSegs { get; set; }
        public bool DoRapidsAsFeeds { get; set; }
        public bool DegreesA { get; set; }
        public bool DegreesB { get; set; }
        public bool DegreesC { get; set; }
    }

    /// <summary>Coordinated motion: the axis map, overrides, the trajectory callbacks and the interpreter.</summary>
    public class KM_CoordMotion
    {
        internal readonly SimBoard Board;
        internal readonly int[] AxisChannel = { -1, -1, -1, -1, -1, -1 };

        internal KM_CoordMotion(SimBoard board)
        {
            Board = board;
            MotionParams = new KM_MotionParams();
            Interpreter = new KM_Interpreter(this);
            board.Coord = this;
        }

        public KM_Interpreter Interpreter { get; private set; }
        public KM_MotionParams MotionParams { get; private set; }
        public double HardwareFRORange { get; set; }
        public bool IsSimulation { get; set; }
        public double FeedRateOverride { get; set; } = 1.0;
        public double FeedRateRapidOverride { get; set; } = 1.0;
        public double SpindleRateOverride { get; set; } = 1.0;

        public event KM_CoordMotionStraightTraverseHandler CoordMotionStraightTraverse;
        public event KM_CoordMotionStraightFeedHandler CoordMotionStraightFeed;
        public event KM_CoordMotionArcFeedHandler CoordMotionArcFeed;

        public void SetAxisDefinitions(int x, int y, int z, int a, int b, int c)
        {
            lock (Board.Sync) { int[] v = { x, y, z, a, b, c }; Array.Copy(v, AxisChannel, 6); }
        }

        // A stop holds until the next Interpret, which clears it itself.
        public void ClearAbort() { }
        public void ClearHalt() { }

        internal void RaiseTraverse(double[] m, int seq)
        {
            var h = CoordMotionStraightTraverse; if (h != null) h(m[0], m[1], m[2], seq);
        }

        internal void RaiseFeed(double ips, double[] m, int seq)
        {
            var h = CoordMotionStraightFeed; if (h != null) h(ips, m[0], m[1], m[2], seq, 0);
        }

        internal void RaiseArc(bool full, double ips, int plane, double fe, double se, double fc, double sc, int rot,
            double ae, double fs, double ss, double ast, int seq)
        {
            var h = CoordMotionArcFeed; if (h != null) h(full, ips, plane, fe, se, fc, sc, rot, ae, fs, ss, ast, seq, 0);
        }
    }
}
