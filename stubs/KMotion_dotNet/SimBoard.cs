// STAND-IN (see KMotion.cs): the simulated KFLOP behind one KM_Controller. Servo channels follow
// their destination exactly (no following error), a 10 ms tick moves jogs and velocity moves, and
// C programs cannot run here: a program thread is simulated from what the program file is (the
// jog watchdog, homing, Z probe and switch probe TorveFen generates), any other program applies
// its enable/disable/bit calls and ends, after waiting for the input it loops on if it has one.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace KMotion_dotNet
{
    internal sealed class SimBoard : IDisposable
    {
        const int Channels = 8;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly Regex CmdRx = new Regex(@"^([A-Za-z]+)(\d*)\s*(=)?\s*(.*)$");

        internal readonly object Sync = new object();
        internal readonly int Id;
        internal readonly bool Present;
        internal volatile bool Disposed;
        internal KM_CoordMotion Coord;
        internal event Action<string> Error;

        internal readonly double[] Dest = new double[Channels];
        internal readonly bool[] Enabled = new bool[Channels];
        internal readonly double[] SoftPos = new double[Channels], SoftNeg = new double[Channels];
        readonly double[] _jog = new double[Channels], _target = new double[Channels], _vel = new double[Channels];
        readonly bool[] _bits = new bool[1056];
        internal readonly int[] Persist = new int[200];
        readonly Dictionary<string, string> _params = new Dictionary<string, string>();
        readonly Func<double, bool>[] _programs = new Func<double, bool>[8];
        int _threadActive;
        internal volatile int StopState;     // 0 running/idle, 3 = held (latched)
        internal volatile bool CoordBusy;    // the interpreter is driving the axes
        internal double FroTemp;             // SetFROTemp: signed temporary rate, 0 = none

        internal SimBoard(int id, bool present)
        {
            Id = id;
            Present = present;
            for (int i = 0; i < Channels; i++) { SoftPos[i] = 1e30; SoftNeg[i] = -1e30; _target[i] = double.NaN; }
            new Thread(Tick) { IsBackground = true, Name = "SimBoard" }.Start();
        }

        internal void Raise(string message) { var h = Error; if (h != null) h(message); }

        void Tick()
        {
            var sw = Stopwatch.StartNew();
            double last = 0;
            while (!Disposed)
            {
                Thread.Sleep(10);
                double now = sw.Elapsed.TotalSeconds, dt = now - last;
                last = now;
                lock (Sync)
                {
                    for (int ch = 0; ch < Channels; ch++)
                    {
                        if (!Enabled[ch]) continue;
                        if (_jog[ch] != 0)
                        {
                            // A jog stops at the soft limit it runs into.
                            double p = Dest[ch] + _jog[ch] * dt;
                            if (_jog[ch] > 0 && p > SoftPos[ch]) { p = Math.Max(Dest[ch], SoftPos[ch]); _jog[ch] = 0; }
                            if (_jog[ch] < 0 && p < SoftNeg[ch]) { p = Math.Min(Dest[ch], SoftNeg[ch]); _jog[ch] = 0; }
                            Dest[ch] = p;
                        }
                        else if (!double.IsNaN(_target[ch]))
                        {
                            double d = _target[ch] - Dest[ch], step = _vel[ch] * dt;
                            if (Math.Abs(d) <= step) { Dest[ch] = _target[ch]; _target[ch] = double.NaN; }
                            else Dest[ch] += Math.Sign(d) * step;
                        }
                    }
                    for (int t = 0; t < _programs.Length; t++)
                        if (_programs[t] != null && !_programs[t](dt)) { _programs[t] = null; _threadActive &= ~(1 << t); }
                }
            }
        }

        internal KM_MainStatus Status()
        {
            lock (Sync)
            {
                int inputs = 0, outputs = 0;
                for (int i = 0; i < 16; i++) if (_bits[128 + i]) inputs |= 1 << i;
                for (int i = 0; i < 24; i++) if (_bits[144 + i]) outputs |= 1 << i;
                return new KM_MainStatus
                {
                    Position = (double[])Dest.Clone(), Destination = (double[])Dest.Clone(),
                    Enabled = (bool[])Enabled.Clone(), Bits = (bool[])_bits.Clone(),
                    KanalogBitsStateInputs = inputs, KanalogBitsStateOutputs = outputs,
                    StopImmediateState = StopState, ThreadActive = _threadActive
                };
            }
        }

        internal bool ThreadActive(int thread) { lock (Sync) return thread >= 0 && thread < 32 && (_threadActive >> thread & 1) != 0; }

        internal void SetBit(int bit, bool on) { lock (Sync) if (bit >= 0 && bit < _bits.Length) _bits[bit] = on; }

        internal void Hold(bool on) { StopState = on ? 3 : 0; }

        /// <summary>One console line; returns the reply line, or null when the command has none.</summary>
        internal string Console(string line)
        {
            string cmd = (line ?? "").Trim();
            Match m = CmdRx.Match(cmd);
            if (!m.Success) return "";
            string name = m.Groups[1].Value;
            bool set = m.Groups[3].Success;
            string[] a = m.Groups[4].Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int n = -1;
            if (m.Groups[2].Length > 0) n = int.Parse(m.Groups[2].Value, Inv);
            else if (a.Length > 0 && !set) int.TryParse(a[0], NumberStyles.Integer, Inv, out n);
            bool ch = n >= 0 && n < Channels;
            lock (Sync)
            {
                switch (name)
                {
                    case "Jog":
                        if (ch) { _jog[n] = Enabled[n] ? Num(a, 0) : 0; _target[n] = double.NaN; }
                        return null;
                    case "MoveAtVel":
                    case "MoveRelAtVel":
                    case "MoveRel":
                        if (ch && Enabled[n])
                        {
                            double t = Num(a, 0) + (name == "MoveAtVel" ? 0 : Dest[n]);
                            _jog[n] = 0;
                            _target[n] = Math.Max(SoftNeg[n], Math.Min(SoftPos[n], t));
                            _vel[n] = Math.Abs(name == "MoveRel" ? Param(n, "Vel", 40000) : Num(a, 1));
                        }
                        return null;
                    case "EnableAxis":
                    case "DisableAxis":
                        if (ch) { Enabled[n] = name == "EnableAxis"; _jog[n] = 0; _target[n] = double.NaN; }
                        return null;
                    case "Enabled": return ch && Enabled[n] ? "1" : "0";
                    case "CheckDone":
                        if (!ch) return "";
                        return !Enabled[n] ? "-1" : _jog[n] == 0 && double.IsNaN(_target[n]) && !CoordBusy ? "1" : "0";
                    case "Dest":
                    case "Pos": return ch ? Dest[n].ToString("R", Inv) : "";
                    case "SetBit":
                    case "ClearBit":
                        if (n >= 0 && n < _bits.Length) _bits[n] = name == "SetBit";
                        return null;
                    case "ReadBit": return n >= 0 && n < _bits.Length && _bits[n] ? "1" : "0";
                    case "SetPersistDec":
                        if (n >= 0 && n < Persist.Length && a.Length > 0) Persist[n] = (int)Num(a, a.Length - 1);
                        return null;
                    case "GetPersistDec": return n >= 0 && n < Persist.Length ? Persist[n].ToString(Inv) : "";
                    case "SoftLimitPos":
                    case "SoftLimitNeg":
                        if (!ch) return "";
                        double[] lim = name == "SoftLimitPos" ? SoftPos : SoftNeg;
                        if (set) { lim[n] = Num(a, 0); return null; }
                        return lim[n].ToString("R", Inv);
                    // StopImmediate2 is the only form that does anything here. StopImmediate0 and
                    // StopImmediate1 are ignored, though on a KFLOP they stop and resume
                    // coordinated motion. In this stub a hold is set only through Hold.
                    case "StopImmediate":
                        if (n == 2) StopState = 0;   // clears the hold latch
                        return null;
                    case "GetStopState": return StopState.ToString(Inv);
                    case "SetFROTemp": FroTemp = Num(a, 0); return null;
                    // Version gives a fixed string here, not the firmware version a KFLOP reports.
                    case "Version": return "KFLOP stand-in simulator 1.0";
                    case "GetSerialNumber": return Id >= 0x01000000 ? "Kogna serial: " + (Id & 0xFFFF).ToString(Inv) : "";
                }
                // Anything else on a channel is a servo parameter: "<Name><ch>=<v>" writes it and
                // "<Name><ch>" reads back what was written (0 when never written).
                if (n < 0) return "";
                int eq = cmd.IndexOf('=');
                if (eq >= 0) { _params[cmd.Substring(0, eq).Trim()] = cmd.Substring(eq + 1).Trim(); return null; }
                string v;
                return _params.TryGetValue(cmd, out v) ? v : "0";
            }
        }

        static double Num(string[] a, int i)
        {
            double v;
            return i < a.Length && double.TryParse(a[i], NumberStyles.Float, Inv, out v) ? v : 0;
        }

        double Param(int ch, string name, double dflt)
        {
            string s; double v;
            return _params.TryGetValue(name + ch, out s) && double.TryParse(s, NumberStyles.Float, Inv, out v) ? v : dflt;
        }

        // ---------- program threads ----------

        internal void Kill(int[] threads)
        {
            lock (Sync)
                foreach (int t in threads ?? new int[0])
                    if (t >= 0 && t < _programs.Length) { _programs[t] = null; _threadActive &= ~(1 << t); }
        }

        // Relative program names are found in the stand-in's own install, KMotionSim beside this library
        // (CodeBase: where it was loaded from, even when a test runner shadow-copies it).
        static readonly string ProgramsDir = Path.Combine(Path.GetDirectoryName(new Uri(typeof(SimBoard).Assembly.CodeBase).LocalPath), "KMotionSim", "C Programs");

        internal void Execute(int thread, string file)
        {
            string c;
            try { c = File.ReadAllText(Path.IsPathRooted(file) ? file : Path.Combine(ProgramsDir, file)); }
            catch { Raise("Error Loading " + file); return; }
            if (thread < 0 || thread >= _programs.Length) return;
            lock (Sync)
            {
                _programs[thread] = Program(c);
                _threadActive |= 1 << thread;
            }
        }

        static int Int(string c, string pattern)
        {
            Match m = Regex.Match(c, pattern);
            return m.Success ? int.Parse(m.Groups[1].Value, Inv) : -1;
        }

        static double Dbl(string c, string pattern)
        {
            Match m = Regex.Match(c, pattern);
            return m.Success ? double.Parse(m.Groups[1].Value, Inv) : 0;
        }

        static List<int> All(string c, string pattern)
        {
            var r = new List<int>();
            foreach (Match m in Regex.Matches(c, pattern)) { int v = int.Parse(m.Groups[1].Value, Inv); if (!r.Contains(v)) r.Add(v); }
            return r;
        }

        Func<double, bool> Program(string c)
        {
            int hb = Int(c, @"#define HELM_HB persist\.UserData\[(\d+)\]");
            if (hb >= 0) return Watchdog(hb, Dbl(c, @"tlast > ([\d.]+)"), All(c, @"Jog\((\d+), 0\)"));
            if (c.Contains("#define P_LIVE")) return SwitchProbe(c);
            if (c.Contains("persist.UserData[190] = 16")) return Home(All(c, @"Zero\((\d+)\)"));
            if (c.Contains("contact latched")) return ZProbe(c);
            // A program that loops until an input is set (a tool-change wait on its acknowledge bit)
            // applies its calls before the loop, stays active until that bit is set, then applies
            // the calls after the loop and ends.
            Match w = Regex.Match(c, @"while\s*\(\s*!\s*ReadBit\s*\(\s*(\d+)\s*\)\s*\)");
            if (w.Success)
            {
                int bit = int.Parse(w.Groups[1].Value, Inv);
                Apply(c.Substring(0, w.Index));
                return dt =>
                {
                    if (bit < _bits.Length && !_bits[bit]) return true;
                    Apply(c.Substring(w.Index + w.Length));
                    return false;
                };
            }
            // Any other program: its enable/disable/bit/zero calls take effect, then it ends.
            Apply(c);
            double left = 0.1;
            return dt => (left -= dt) > 0;
        }

        void Apply(string c)
        {
            foreach (Match m in Regex.Matches(c, @"\b(EnableAxisDest|EnableAxis|DisableAxis|SetBit|ClearBit|Zero)\s*\(\s*(\d+)"))
            {
                int n = int.Parse(m.Groups[2].Value, Inv);
                string f = m.Groups[1].Value;
                if (f == "SetBit" || f == "ClearBit") { if (n < _bits.Length) _bits[n] = f == "SetBit"; continue; }
                if (n >= Channels) continue;
                if (f == "Zero") Dest[n] = 0;
                else { Enabled[n] = f != "DisableAxis"; _jog[n] = 0; _target[n] = double.NaN; }
            }
        }

        // Jog dead-man: a heartbeat frozen non-zero past the timeout stops the jogs.
        Func<double, bool> Watchdog(int hb, double timeout, List<int> chans)
        {
            int prev = 0;
            double still = 0;
            Persist[hb] = 0;
            return dt =>
            {
                int v = Persist[hb];
                if (v == 0 || v != prev) { prev = v; still = 0; }
                else if ((still += dt) > timeout)
                {
                    foreach (int ch in chans) _jog[ch] = 0;
                    Persist[hb] = 0;
                    prev = 0;
                }
                return true;
            };
        }

        // Homing: the axes find their switches, then the channels are zeroed and the stage word
        // reads complete.
        Func<double, bool> Home(List<int> chans)
        {
            double t = 0;
            return dt =>
            {
                if ((t += dt) < 0.3) return true;
                foreach (int ch in chans) { Dest[ch] = 0; _jog[ch] = 0; _target[ch] = double.NaN; }
                Persist[190] = 16;
                return false;
            };
        }

        // Switch probe: live mask, settle results, heartbeat and edge counters of the listed bits.
        Func<double, bool> SwitchProbe(string c)
        {
            Match bm = Regex.Match(c, @"Bit\[N\] = \{ ([\d, ]*) \}");
            var bits = new List<int>();
            foreach (string s in bm.Groups[1].Value.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)) bits.Add(int.Parse(s, Inv));
            Func<string, int> def = key => Int(c, @"#define " + key + @"\s+persist\.UserData\[(\d+)\]");
            int live = def("P_LIVE"), hb = def("P_HB"), flick = Int(c, @"#define P_FLICK\s+(\d+)");
            Func<int> mask = () => { int mm = 0; for (int i = 0; i < bits.Count; i++) if (_bits[bits[i]]) mm |= 1 << i; return mm; };
            int prev = mask();
            foreach (string k in new[] { "P_PRE", "P_POST", "P_SETTLED" }) Persist[def(k)] = prev;
            Persist[def("P_SETTLE")] = 0;
            for (int i = 0; i < bits.Count; i++) Persist[flick + i] = 0;
            Persist[live] = prev;
            Persist[hb] = 0;
            return dt =>
            {
                int m = mask();
                for (int i = 0; i < bits.Count; i++) if (((m ^ prev) >> i & 1) != 0) Persist[flick + i]++;
                prev = m;
                Persist[live] = m;
                Persist[hb]++;
                return true;
            };
        }

        // Z probe: the table carries a touch plate whose top is at machine Z = KMOTION_SIM_PLATE_Z
        // inches (-0.5 when unset); Z jogs down until it touches, the contact is latched, Z lifts.
        Func<double, bool> ZProbe(string c)
        {
            int ch = Int(c, @"z0 = chan\[(\d+)\]\.Dest");
            int result = Int(c, @"persist\.UserData\[(\d+)\] = 10;"), latch = Int(c, @"persist\.UserData\[(\d+)\] = \(int\)");
            double feed = Dbl(c, @"Jog\(\d+, -([\d.]+)\)"), maxDist = Dbl(c, @"if \(dj > ([\d.]+)\)");
            Match rm = Regex.Match(c, @"MoveRelAtVel\(\d+, ([-\d.]+), ([\d.]+)\)");
            double lift = double.Parse(rm.Groups[1].Value, Inv), liftVel = double.Parse(rm.Groups[2].Value, Inv);
            double plateIn, cpi = 25400;
            if (!double.TryParse(Environment.GetEnvironmentVariable("KMOTION_SIM_PLATE_Z"), NumberStyles.Float, Inv, out plateIn)) plateIn = -0.5;
            if (Coord != null) { int ax = Array.IndexOf(Coord.AxisChannel, ch); if (ax >= 0) cpi = Coord.MotionParams.CountsPerInch[ax]; }
            double plate = plateIn * cpi, z0 = Dest[ch];
            Persist[result] = 0;
            Persist[latch] = 0;
            if (!Enabled[ch]) { Persist[result] = 3; return dt => false; }
            _jog[ch] = -feed;
            int stage = 0;
            return dt =>
            {
                if (!Enabled[ch]) { _jog[ch] = 0; Persist[result] = 3; return false; }
                if (stage == 0)
                {
                    if (Dest[ch] <= plate)
                    {
                        Dest[ch] = plate;   // the tool stops on the plate
                        Persist[latch] = (int)Math.Round(plate);
                        _jog[ch] = 0;
                        Persist[result] = 1;
                        _target[ch] = Dest[ch] + lift;
                        _vel[ch] = liftVel;
                        stage = 1;
                    }
                    else if (Math.Abs(Dest[ch] - z0) > maxDist) { _jog[ch] = 0; Persist[result] = 4; return false; }
                    return true;
                }
                if (!double.IsNaN(_target[ch])) return true;
                Persist[result] = 10;
                return false;
            };
        }

        public void Dispose()
        {
            Disposed = true;
            if (Coord != null) Coord.Interpreter.Abort();
        }
    }
}
