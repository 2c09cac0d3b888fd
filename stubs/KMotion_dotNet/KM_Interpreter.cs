// STAND-IN (see KMotion.cs): the G-code interpreter of the simulated board. Interpret runs a file
// line by line on its own thread: G0-G4, G17-19, G20/21, G43/G49, G53, G90/91, G54-G59.3, G92/G92.1, F, S, T,
// M0-M9 (M-code actions; M0 then stops the program) and M2/M30. Each move raises the trajectory callback
// in absolute machine inches, then (unless simulating) drives the board's channels at the feed or rapid
// rate. A Program-wait(-sync) action holds the program until its thread ends; a dry run skips actions.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace KMotion_dotNet
{
    public class KM_Interpreter
    {
        public delegate void KM_GCodeInterpreterStatusHandler(int lineno, string msg);
        public delegate void KM_GCodeInterpreterCompleteHandler(int status, int lineno, int seq, string err);
        public event KM_GCodeInterpreterStatusHandler InterpreterStatusUpdated;
        public event KM_GCodeInterpreterCompleteHandler InterpreterCompleted;

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly Regex WordRx = new Regex(@"([A-Z])\s*([-+]?(?:\d+\.?\d*|\.\d+))");
        const string AxisLetters = "XYZABC";

        readonly KM_CoordMotion _cm;
        readonly KM_Interpreter_SetupParams _sp = new KM_Interpreter_SetupParams();
        readonly MCODE_TYPE[] _actType = new MCODE_TYPE[32];
        readonly double[][] _actP = new double[32][];
        readonly string[] _actFile = new string[32];
        readonly List<int> _varNums = new List<int>();
        string _varsFile, _toolFile;
        Thread _run;
        volatile bool _stop;
        int _motion, _plane = 17;

        internal KM_Interpreter(KM_CoordMotion cm) { _cm = cm; }

        SimBoard Board { get { return _cm.Board; } }
        bool Metric { get { return _sp.LengthUnits == CANON_UNITS.CANON_UNITS_MM; } }

        public KM_Interpreter_SetupParams SetupParams { get { return _sp; } }
        public string VarsFile { set { _varsFile = value; LoadVars(); } }
        public string ToolFile { set { _toolFile = value; } }
        public string SetupFile { get; set; }
        public bool ReadToolFile { set { if (value) LoadTools(); } }

        // Resume legs run before the program when CanResume is set (work coordinates, user units).
        public bool CanResume { get; set; }
        public bool ResumeMoveToSafeZ { get; set; }
        public bool ResumeTraverseXY { get; set; }
        public bool ResumeDoSafeFeedZ { get; set; }
        public bool ResumeSafeStartSpindle { get; set; }
        public bool ResumeRestoreFeedRate { get; set; }
        public int ResumeSafeRelAbs { get; set; }
        public int ResumeSafeSpindleCWCCW { get; set; }
        public double ResumeSafeZ { get; set; }
        public double ResumeTraverseSafeX { get; set; }
        public double ResumeTraverseSafeY { get; set; }
        public double ResumeFeedSafeZ { get; set; }
        public double ResumeZFeedRate { get; set; }
        public double ResumeFeedRate { get; set; }

        public void SetMcodeAction(int index, MCODE_TYPE type, double p0, double p1, double p2, double p3, double p4, string file)
        {
            if (index < 0 || index >= _actType.Length) return;
            _actType[index] = type;
            _actP[index] = new[] { p0, p1, p2, p3, p4 };
            _actFile[index] = file;
        }

        /// <summary>Runs one entry of the M-code action table (0-9 = M0-M9, 10 = S, 11+ = buttons).</summary>
        public void InvokeAction(int index, bool flushBeforeUnbufferedOperation)
        {
            if (index < 0 || index >= _actType.Length || _actP[index] == null) return;
            double[] p = _actP[index];
            switch (_actType[index])
            {
                case MCODE_TYPE.SetBit: Board.SetBit((int)p[0], p[1] != 0); break;
                case MCODE_TYPE.SetTwoBits: Board.SetBit((int)p[0], p[1] != 0); Board.SetBit((int)p[2], p[3] != 0); break;
                case MCODE_TYPE.Program:
                case MCODE_TYPE.ProgramWait:
                case MCODE_TYPE.ProgramWaitSync: Board.Execute((int)p[0], _actFile[index]); break;
            }
        }

        public double UserUnitsToInches(double v) { return Metric ? v / 25.4 : v; }
        double FromInches(double v) { return Metric ? v * 25.4 : v; }

        /// <summary>The work position (user units) of the axes as the board holds them now.</summary>
        public void ReadCurInterpreterPosition(ref double x, ref double y, ref double z, ref double a, ref double b, ref double c)
        {
            double[] w = WorkFromBoard();
            x = w[0]; y = w[1]; z = w[2]; a = w[3]; b = w[4]; c = w[5];
        }

        double[] WorkFromBoard()
        {
            double[] w = (double[])_sp.Pos.Clone();
            lock (Board.Sync)
                for (int i = 0; i < 6; i++)
                {
                    int ch = _cm.AxisChannel[i];
                    if (ch >= 0 && ch < Board.Dest.Length)
                        w[i] = FromInches(Board.Dest[ch] / _cm.MotionParams.CountsPerInch[i]) - Frame(i);
                }
            return w;
        }

        // Work -> machine offset of one axis (user units): fixture + G92 (+ tool length on Z).
        double Frame(int i) { return _sp.Origin[i] + _sp.Offset[i] + (i == 2 ? _sp.ToolLengthOffset : 0); }

        double[] MachIn(double[] work)
        {
            var m = new double[6];
            for (int i = 0; i < 6; i++) m[i] = UserUnitsToInches(work[i] + Frame(i));
            return m;
        }

        // ---------- parameters, fixtures, tools ----------

        void LoadVars()
        {
            _varNums.Clear();
            try
            {
                foreach (string l in File.ReadAllLines(_varsFile))
                {
                    string[] p = l.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    int n; double v;
                    if (p.Length >= 2 && int.TryParse(p[0], out n) && n > 0 && n < _sp.Params.Length
                        && double.TryParse(p[1], NumberStyles.Float, Inv, out v)) { _sp.Params[n] = v; _varNums.Add(n); }
                }
            }
            catch { }
            for (int i = 0; i < 6; i++) _sp.Offset[i] = _sp.Params[5211 + i];
            int fix = (int)_sp.Params[5220];
            _sp.OriginIndex = -1;
            ChangeFixtureNumber(fix >= 1 && fix <= 9 ? fix : 1);
        }

        public void SaveVars()
        {
            if (_varsFile == null || _varNums.Count == 0) return;
            File.WriteAllLines(_varsFile, _varNums.Select(n => n.ToString(Inv) + "\t" + _sp.Params[n].ToString("F6", Inv)).ToArray());
        }

        /// <summary>Makes fixture n (1..9 = G54..G59.3) active; the machine stays put, the work position moves.</summary>
        public void ChangeFixtureNumber(int n)
        {
            if (n < 1 || n > 9 || n == _sp.OriginIndex) return;
            for (int i = 0; i < 6; i++)
            {
                double o = _sp.Params[5221 + (n - 1) * 20 + i];
                _sp.Pos[i] += _sp.Origin[i] - o;
                _sp.Origin[i] = o;
            }
            _sp.OriginIndex = n;
            _sp.Params[5220] = n;
        }

        public void SetOrigin(int fixture, double x, double y, double z, double a, double b, double c)
        {
            if (fixture < 1 || fixture > 9) return;
            double[] v = { x, y, z, a, b, c };
            for (int i = 0; i < 6; i++) _sp.Params[5221 + (fixture - 1) * 20 + i] = v[i];
        }

        // Tool file rows: slot id length diameter xoffset yoffset ...
        void LoadTools()
        {
            if (_toolFile == null || !File.Exists(_toolFile)) return;
            var rows = new List<double[]>();
            foreach (string l in File.ReadAllLines(_toolFile))
            {
                string[] p = l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                var r = new double[6];
                int k = 0;
                for (; k < 6 && k < p.Length && double.TryParse(p[k], NumberStyles.Float, Inv, out r[k]); k++) { }
                if (k == 6) rows.Add(r);
            }
            lock (_sp.Tools) { _sp.Tools.Clear(); _sp.Tools.AddRange(rows); }
        }

        public void InitializeInterpreter()
        {
            ResetModal();
            _sp.CurrentToolSlot = _sp.SelectedToolSlot = 0;
            _sp.ToolLengthOffset = _sp.ToolXOffset = _sp.ToolYOffset = 0;
            LoadVars();
        }

        void ResetModal()
        {
            if (!Metric) SetUnits(CANON_UNITS.CANON_UNITS_MM);
            _sp.DistanceMode = DISTANCE_MODE.MODE_ABSOLUTE;
            _motion = 0;
            _plane = 17;
            _sp.FeedRate = 0;
            _sp.SpindleDirection = CANON_DIRECTION.CANON_STOPPED;
        }

        void SetUnits(CANON_UNITS u)
        {
            if (u == _sp.LengthUnits) return;
            double k = u == CANON_UNITS.CANON_UNITS_MM ? 25.4 : 1 / 25.4;
            // Offsets and the stored homes, G92 and fixture parameters read in the current units.
            for (int n = 5161; n < _sp.Params.Length; n++) if (n != 5220) _sp.Params[n] *= k;
            for (int i = 0; i < 6; i++) { _sp.Pos[i] *= k; _sp.Origin[i] *= k; _sp.Offset[i] *= k; }
            _sp.ToolLengthOffset *= k; _sp.ToolXOffset *= k; _sp.ToolYOffset *= k;
            _sp.FeedRate *= k;
            _sp.LengthUnits = u;
        }

        // ---------- running ----------

        sealed class Stopped : Exception
        {
            public readonly int Status;
            public Stopped(int status, string msg) : base(msg) { Status = status; }
        }

        public void Halt() { _stop = true; }
        public void Abort() { _stop = true; }

        /// <summary>Starts running lines start..end (end -1 = to the end) of the file; 0 = started.
        /// restart != 0 starts from fresh modal state.</summary>
        public int Interpret(string file, int start, int end, int restart)
        {
            if (_run != null && _run.IsAlive) { _stop = true; if (!_run.Join(2000)) return 2; }
            string[] lines;
            try { lines = File.ReadAllLines(file); }
            catch { return 1; }
            if (restart != 0) ResetModal();
            _stop = false;
            if (!_cm.IsSimulation) Array.Copy(WorkFromBoard(), _sp.Pos, 6);
            _run = new Thread(() => RunLines(lines, start, end)) { IsBackground = true, Name = "SimInterpreter" };
            _run.Start();
            return 0;
        }

        void RunLines(string[] lines, int start, int end)
        {
            int baseLine = Math.Max(0, start - 1), line = Math.Max(0, start), seq = 0, status = 0;
            int last = end >= 0 ? Math.Min(end, lines.Length - 1) : lines.Length - 1;
            string err = "";
            try
            {
                if (CanResume) { CanResume = false; Resume(); }
                for (; line <= last; line++)
                {
                    if (_stop) throw new Stopped(1005, "GCode Aborted");
                    seq = line - baseLine + 1;
                    _sp.CurrentLine = line;
                    var h = InterpreterStatusUpdated;
                    if (h != null) h(line, "");
                    if (!Exec(lines[line], seq)) { line++; break; }
                }
            }
            catch (Stopped s) { status = s.Status; err = s.Message; }
            catch (Exception e) { status = 1; err = e.Message; }
            var done = InterpreterCompleted;
            if (done != null) done(status, line, seq, err);
        }

        void Resume()
        {
            double[] t = (double[])_sp.Pos.Clone();
            if (ResumeMoveToSafeZ) { t[2] = ResumeSafeZ; Move(0, t, 0); }
            if (ResumeTraverseXY) { t[0] = ResumeTraverseSafeX; t[1] = ResumeTraverseSafeY; Move(0, t, 0); }
            if (ResumeSafeStartSpindle) InvokeAction(ResumeSafeSpindleCWCCW == 1 ? 4 : 3, false);
            if (ResumeDoSafeFeedZ)
            {
                double f = _sp.FeedRate;
                _sp.FeedRate = ResumeZFeedRate;
                t[2] = ResumeFeedSafeZ;
                Move(1, t, 0);
                _sp.FeedRate = f;
            }
            if (ResumeRestoreFeedRate) _sp.FeedRate = ResumeFeedRate;
        }

        /// <summary>One block; false when it ends the program (M2/M30).</summary>
        bool Exec(string raw, int seq)
        {
            string s = Regex.Replace(raw, @"\([^)]*\)", " ");
            int semi = s.IndexOf(';');
            if (semi >= 0) s = s.Substring(0, semi);
            s = s.ToUpperInvariant();
            var g = new List<double>();
            var m = new List<int>();
            var w = new Dictionary<char, double>();
            // Only plain letter-number words are read here; parameter references (#n) and
            // bracketed expressions are not evaluated, unlike the library's rs274ngc-based
            // interpreter, which evaluates both.
            foreach (Match mt in WordRx.Matches(s))
            {
                char c = mt.Groups[1].Value[0];
                double v = double.Parse(mt.Groups[2].Value, Inv);
                if (c == 'G') g.Add(v); else if (c == 'M') m.Add((int)v); else w[c] = v;
            }
            double val;
            if (w.TryGetValue('F', out val)) _sp.FeedRate = val;
            if (w.TryGetValue('S', out val)) { _sp.SpindleSpeed = val; Action(10); }
            if (w.TryGetValue('T', out val))
                lock (_sp.Tools) { int i = _sp.Tools.FindIndex(r => r[0] == val); if (i < 0) throw new Stopped(1, "Tool " + val + " is not in the tool table"); _sp.SelectedToolSlot = i; }
            bool end = false;
            foreach (int mc in m)
            {
                if (mc == 2 || mc == 30) { end = true; continue; }
                if (mc == 0) end = true;   // program stop once its action is done: the run ends before the next line
                // In this stub, any M code outside 0-9 other than M2/M30 stops the program with an
                // error. The library's interpreter also runs M98/M99 subroutine calls and the user
                // M codes M100-M119.
                if (mc < 0 || mc > 9) throw new Stopped(1, "Unsupported M code M" + mc);
                if (mc == 6) _sp.CurrentToolSlot = _sp.SelectedToolSlot;
                if (mc >= 3 && mc <= 5)
                    _sp.SpindleDirection = mc == 3 ? CANON_DIRECTION.CANON_CLOCKWISE : mc == 4 ? CANON_DIRECTION.CANON_COUNTERCLOCKWISE : CANON_DIRECTION.CANON_STOPPED;
                Action(mc);
            }
            bool g92 = false, g53 = false;
            // In this stub, canned cycles (G81-G89), cutter compensation (G41/G42) and any G code
            // not listed below stop the program with an unsupported-code error. The library's
            // interpreter runs them.
            foreach (double gc in g)
            {
                int gi = (int)Math.Round(gc * 10);
                if (gi == 0 || gi == 10 || gi == 20 || gi == 30) _motion = gi / 10;
                else if (gi == 170 || gi == 180 || gi == 190) _plane = gi / 10;
                else if (gi == 200 || gi == 210) SetUnits(gi == 200 ? CANON_UNITS.CANON_UNITS_INCHES : CANON_UNITS.CANON_UNITS_MM);
                else if (gi == 900 || gi == 910) _sp.DistanceMode = gi == 900 ? DISTANCE_MODE.MODE_ABSOLUTE : DISTANCE_MODE.MODE_INCREMENTAL;
                else if (gi >= 540 && gi <= 590 && gi % 10 == 0) ChangeFixtureNumber(gi / 10 - 53);
                else if (gi >= 591 && gi <= 593) ChangeFixtureNumber(gi - 584);
                else if (gi == 40) { if (w.TryGetValue('P', out val)) Wait(val); }
                else if (gi == 920) g92 = true;
                else if (gi == 530) g53 = true;
                else if (gi == 430 || gi == 490)
                {
                    // G43 H<slot> takes that tool's length (tool table inches); G49 cancels it.
                    double len = 0;
                    if (gi == 430)
                        lock (_sp.Tools)
                        {
                            int i = w.TryGetValue('H', out val) ? _sp.Tools.FindIndex(r => r[0] == val) : _sp.CurrentToolSlot;
                            if (i < 0 || i >= _sp.Tools.Count) throw new Stopped(1, "G43: no such tool in the tool table");
                            len = FromInches(_sp.Tools[i][2]);
                        }
                    _sp.Pos[2] -= len - _sp.ToolLengthOffset;
                    _sp.ToolLengthOffset = len;
                }
                else if (gi == 921)
                    for (int i = 0; i < 6; i++) { _sp.Pos[i] += _sp.Offset[i]; _sp.Offset[i] = 0; _sp.Params[5211 + i] = 0; }
                else if (gi != 400 && gi != 800 && gi != 940 && gi != 610 && gi != 640)   // modes with nothing to do here
                    throw new Stopped(1, "Unsupported G code G" + gc.ToString(Inv));
            }
            double[] target = (double[])_sp.Pos.Clone();
            bool any = false;
            for (int i = 0; i < 6; i++)
                if (w.TryGetValue(AxisLetters[i], out val))
                {
                    any = true;
                    target[i] = g53 ? val - Frame(i) : g92 || _sp.DistanceMode == DISTANCE_MODE.MODE_ABSOLUTE ? val : _sp.Pos[i] + val;
                }
            if (g92)
            {
                for (int i = 0; i < 6; i++)
                {
                    if (!w.ContainsKey(AxisLetters[i])) continue;
                    _sp.Offset[i] += _sp.Pos[i] - target[i];
                    _sp.Params[5211 + i] = _sp.Offset[i];
                    _sp.Pos[i] = target[i];
                }
            }
            else if (any || (_motion >= 2 && (w.ContainsKey('I') || w.ContainsKey('J') || w.ContainsKey('K') || w.ContainsKey('R'))))
                Move(_motion, target, seq, w);
            return !end;
        }

        // A program's own M-code or S action. A Program-wait(-sync) action holds the program until its
        // thread ends (a tool-change program waiting for its acknowledge); a dry run switches nothing.
        void Action(int index)
        {
            if (_cm.IsSimulation) return;
            InvokeAction(index, false);
            if (_actType[index] != MCODE_TYPE.ProgramWait && _actType[index] != MCODE_TYPE.ProgramWaitSync) return;
            while (Board.ThreadActive((int)_actP[index][0]))
            {
                if (_stop) throw new Stopped(1005, "GCode Aborted");
                Thread.Sleep(10);
            }
        }

        void Wait(double sec)
        {
            if (_cm.IsSimulation) return;
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < sec) { if (_stop) throw new Stopped(1005, "GCode Aborted"); Thread.Sleep(10); }
        }

        // A move to `target` (work, user units): 0 rapid, 1 feed, 2/3 arc CW/CCW.
        void Move(int mode, double[] target, int seq, Dictionary<char, double> w = null)
        {
            double[] from = (double[])_sp.Pos.Clone();
            double[] m0 = MachIn(from), m1 = MachIn(target);
            double feedIps = UserUnitsToInches(_sp.FeedRate) / 60.0;
            if (mode != 0 && feedIps <= 0) throw new Stopped(1, "Feed rate of zero on a feed move");
            Func<double, double[]> at;
            double secs;
            if (mode == 0)
            {
                secs = 0;
                for (int i = 0; i < 6; i++) secs = Math.Max(secs, Math.Abs(m1[i] - m0[i]) / Math.Max(1e-6, _cm.MotionParams.MaxVel[i]));
                _cm.RaiseTraverse(m1, seq);
                at = s => Lerp(from, target, s);
            }
            else if (mode == 1)
            {
                secs = Math.Sqrt(Sq(m1[0] - m0[0]) + Sq(m1[1] - m0[1]) + Sq(m1[2] - m0[2])) / feedIps;
                _cm.RaiseFeed(feedIps, m1, seq);
                at = s => Lerp(from, target, s);
            }
            else
            {
                // Plane axes as the callback reports them: XY, YZ, XZ. G18's CCW is CW in (X,Z).
                int pf = _plane == 19 ? 1 : 0, ps = _plane == 17 ? 1 : 2, pa = 3 - pf - ps;
                bool ccw = (mode == 3) != (_plane == 18);
                double f0 = from[pf], s0 = from[ps], f1 = target[pf], s1 = target[ps], cf, cs, v;
                if (w.TryGetValue('R', out v))
                {
                    double dx = f1 - f0, dy = s1 - s0, d = Math.Sqrt(dx * dx + dy * dy);
                    if (d < 1e-9) throw new Stopped(1, "R arc with no end point");
                    double h = Math.Sqrt(Math.Max(0, v * v - d * d / 4)) * ((ccw == v > 0) ? 1 : -1);
                    cf = (f0 + f1) / 2 - h * dy / d;
                    cs = (s0 + s1) / 2 + h * dx / d;
                }
                else
                {
                    double io, jo;
                    w.TryGetValue("IJK"[pf], out io);
                    w.TryGetValue("IJK"[ps], out jo);
                    cf = f0 + io; cs = s0 + jo;
                }
                double r = Math.Sqrt(Sq(f0 - cf) + Sq(s0 - cs));
                double a0 = Math.Atan2(s0 - cs, f0 - cf), sweep = Math.Atan2(s1 - cs, f1 - cf) - a0;
                if (ccw) { while (sweep <= 1e-9) sweep += 2 * Math.PI; } else { while (sweep >= -1e-9) sweep -= 2 * Math.PI; }
                double len = Math.Sqrt(Sq(r * sweep) + Sq(target[pa] - from[pa]));
                secs = UserUnitsToInches(len) / feedIps;
                double[] c = (double[])from.Clone();
                c[pf] = cf; c[ps] = cs;
                double[] mc = MachIn(c);
                bool full = Math.Abs(f1 - f0) < 1e-9 && Math.Abs(s1 - s0) < 1e-9;
                _cm.RaiseArc(full, feedIps, _plane - 16, m1[pf], m1[ps], mc[pf], mc[ps], ccw ? 1 : -1,
                    m1[pa], m0[pf], m0[ps], m0[pa], seq);
                at = s =>
                {
                    double[] p = Lerp(from, target, s);
                    p[pf] = cf + r * Math.Cos(a0 + sweep * s);
                    p[ps] = cs + r * Math.Sin(a0 + sweep * s);
                    return p;
                };
            }
            Drive(at, m1, secs, mode == 0 ? "Rapid" : mode == 1 ? "Straight Feed" : "Arc");
            Array.Copy(target, _sp.Pos, 6);
        }

        static double Sq(double v) { return v * v; }

        static double[] Lerp(double[] a, double[] b, double s)
        {
            var p = new double[6];
            for (int i = 0; i < 6; i++) p[i] = a[i] + (b[i] - a[i]) * s;
            return p;
        }

        // Moves the board's channels along the path over `secs` at the override rate. While the feed
        // hold is latched only a wind rate (SetFROTemp) moves them, back no further than the start of
        // this move (the retrace buffer's start). A disabled axis or a soft limit aborts the program.
        void Drive(Func<double, double[]> at, double[] endIn, double secs, string kind)
        {
            if (_cm.IsSimulation) return;
            double[] cpi = _cm.MotionParams.CountsPerInch;
            string fault = null;
            lock (Board.Sync)
                for (int i = 0; i < 6 && fault == null; i++)
                {
                    int ch = _cm.AxisChannel[i];
                    if (ch < 0) continue;
                    double counts = endIn[i] * cpi[i];
                    if (!Board.Enabled[ch]) fault = "Axis " + AxisLetters[i] + " (ch" + ch + ") is disabled - coordinated motion refused";
                    else if (counts > Board.SoftPos[ch] || counts < Board.SoftNeg[ch])
                    {
                        bool up = counts > Board.SoftPos[ch];
                        fault = "Soft Limit Actuator " + counts.ToString("0", Inv) + " Limit "
                            + (up ? Board.SoftPos[ch] : Board.SoftNeg[ch]).ToString("0", Inv) + " " + AxisLetters[i] + (up ? "+" : "-") + " " + kind;
                    }
                }
            if (fault != null) { Board.Raise(fault); throw new Stopped(1005, "GCode Aborted"); }
            Board.CoordBusy = true;
            try
            {
                var sw = Stopwatch.StartNew();
                double s = 0, last = 0;
                while (s < 1)
                {
                    Thread.Sleep(10);
                    double now = sw.Elapsed.TotalSeconds, dt = now - last;
                    last = now;
                    if (_stop) throw new Stopped(1005, "GCode Aborted");
                    if (Board.StopState != 0 && Board.FroTemp == 0) continue;
                    double rate = Board.FroTemp != 0 ? Board.FroTemp : kind == "Rapid" ? _cm.FeedRateRapidOverride : _cm.FeedRateOverride;
                    s = secs <= 0 ? 1 : Math.Max(0, Math.Min(1, s + dt * rate / secs));
                    double[] mi = MachIn(at(s));
                    lock (Board.Sync)
                        for (int i = 0; i < 6; i++)
                        {
                            int ch = _cm.AxisChannel[i];
                            if (ch >= 0 && Board.Enabled[ch]) Board.Dest[ch] = mi[i] * cpi[i];
                        }
                }
            }
            finally { Board.CoordBusy = false; }
        }

        /// <summary>The interpreter's modal state, offsets, parameters and tool table.</summary>
        public class KM_Interpreter_SetupParams
        {
            internal readonly double[] Params = new double[5400];
            internal readonly double[] Origin = new double[6], Offset = new double[6], Pos = new double[6];
            internal readonly List<double[]> Tools = new List<double[]>();   // slot id length diameter x y

            public CANON_UNITS LengthUnits { get; internal set; } = CANON_UNITS.CANON_UNITS_MM;
            public DISTANCE_MODE DistanceMode { get; internal set; }
            public int OriginIndex { get; set; }
            public int CurrentLine { get; internal set; }
            public double FeedRate { get; internal set; }
            public double SpindleSpeed { get; set; }
            public CANON_DIRECTION SpindleDirection { get; internal set; } = CANON_DIRECTION.CANON_STOPPED;
            public int CurrentToolSlot { get; set; }
            public int SelectedToolSlot { get; set; }
            public double ToolLengthOffset { get; set; }
            public double ToolXOffset { get; set; }
            public double ToolYOffset { get; set; }

            public double GetParameter(int n) { return n >= 0 && n < Params.Length ? Params[n] : 0; }
            public void SetParameter(int n, double v) { if (n >= 0 && n < Params.Length) Params[n] = v; }

            public double X_OriginOffset { get { return Origin[0]; } }
            public double Y_OriginOffset { get { return Origin[1]; } }
            public double Z_OriginOffset { get { return Origin[2]; } }
            public double A_OriginOffset { get { return Origin[3]; } }
            public double B_OriginOffset { get { return Origin[4]; } }
            public double C_OriginOffset { get { return Origin[5]; } }
            public double X_AxisOffset { get { return Offset[0]; } set { Offset[0] = value; } }
            public double Y_AxisOffset { get { return Offset[1]; } set { Offset[1] = value; } }
            public double Z_AxisOffset { get { return Offset[2]; } set { Offset[2] = value; } }
            public double A_AxisOffset { get { return Offset[3]; } set { Offset[3] = value; } }
            public double B_AxisOffset { get { return Offset[4]; } set { Offset[4] = value; } }
            public double C_AxisOffset { get { return Offset[5]; } set { Offset[5] = value; } }
            public double X_AxisPosition { get { return Pos[0]; } set { Pos[0] = value; } }
            public double Y_AxisPosition { get { return Pos[1]; } set { Pos[1] = value; } }
            public double Z_AxisPosition { get { return Pos[2]; } set { Pos[2] = value; } }

            public void GetTool(int index, ref int slot, ref int id, ref double xOffset, ref double yOffset, ref double length, ref double diameter)
            {
                lock (Tools)
                {
                    if (index < 0 || index >= Tools.Count) return;
                    double[] r = Tools[index];
                    slot = (int)r[0]; id = (int)r[1]; length = r[2]; diameter = r[3]; xOffset = r[4]; yOffset = r[5];
                }
            }

            public void SetTool(int index, int slot, int id, double length, double diameter, double xOffset, double yOffset)
            {
                if (index < 0) return;
                lock (Tools)
                {
                    while (Tools.Count <= index) Tools.Add(new double[6]);
                    Tools[index] = new double[] { slot, id, length, diameter, xOffset, yOffset };
                }
            }
        }
    }
}
