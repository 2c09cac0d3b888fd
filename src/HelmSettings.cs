using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace TorveFen
{
    /// <summary>
    /// The operator's machine configuration: TorveFen.ini beside TorveFen.exe, one Key=value line per
    /// public field below (arrays as X,Y,Z,A,B,C comma lists, bools as 0/1, actions as
    /// Action&lt;N&gt;=type|p0|p1|p2|p3|p4|hotkey|file|name). Machine constants are stored in
    /// KMotionCNC's inch units, members named *Mm* in mm. An update seeds the ini once and never
    /// replaces it, so a missing key or an unreadable value simply keeps the default here.
    /// </summary>
    public class HelmSettings
    {
        public static readonly string[] AxisNames = { "X", "Y", "Z", "A", "B", "C" };
        public const double MmPerInch = 25.4;

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        readonly object _saveLock = new object();
        string _iniPath;

        // ── paths and board ──────────────────────────────────────────────
        public string KMotionInstallDir = "";
        public string GCodeDir = "";
        /// <summary>"KFLOP" or "KOGNA"; blank means KFLOP.</summary>
        public string ControllerType = "KFLOP";
        /// <summary>0 = any board (no choice recorded).</summary>
        public int BoardId = 0;
        /// <summary>"" = the Data file decides where support reports go.</summary>
        public string SupportReportEndpoint = "";
        /// <summary>Port of the phone pendant's read-only status page.</summary>
        public int PendantPort = 8780;
        /// <summary>Free KFLOP threads (1..7) the host must not use, comma list.</summary>
        public string ThreadExclusions = "";

        // ── startup ──────────────────────────────────────────────────────
        public bool FirstRun = true;
        public bool RunInitOnStartup = true;
        public int ActiveAxes = 3;

        // ── display and behaviour ────────────────────────────────────────
        public bool DisplayInch = false;
        public double[] StepSizesMm = { 0.01, 0.1, 1, 10 };
        public double[] StepSizesInch = { 0.0001, 0.001, 0.01, 0.1 };
        public bool ArcsToSegs = true, RapidsAsFeeds = false;
        public bool ToolLengthImmediately = false, ToolTableDoM6 = false;
        public bool ConfirmExit = true, ZeroUsingFixtures = true, WarnIfLimitsUnset = true;
        /// <summary>"PERCENTAGE" or "ABSOLUTE".</summary>
        public string JogSpeedMode = "PERCENTAGE";
        /// <summary>"mm/s", "mm/min" or "in/s".</summary>
        public string JogSpeedUnits = "mm/s";
        /// <summary>0 = unset, JogSlowPercent applies.</summary>
        public double DefaultJogSpeed = 0;
        public double JogSlowPercent = 25;
        public bool ViewerPerspective = false, ViewerShowLimits = true, ViewerShowOrigin = true, ViewerShowHome = true;

        // ── machine and planner (inch units) ─────────────────────────────
        public double[] CountsPerInch = { 25400, 25400, 25400, 25400, 25400, 25400 };
        public double[] MaxVel = { 2, 2, 2, 2, 2, 2 };
        public double[] MaxAccel = { 10, 10, 10, 10, 10, 10 };
        public double[] JogSpeed = { 1, 1, 1, 1, 1, 1 };
        /// <summary>0 = unknown.</summary>
        public double[] MotorMaxRpm = new double[6], MotorCountsPerRev = new double[6];
        public bool[] DegreesAxis = new bool[3];
        public double[] RadiusABC = { 1, 1, 1 };
        public double BreakAngle = 30, TPLookahead = 3, CollinearTol = 0.0002, CornerTol = 0.0005, FacetAngle = 0.5;
        public double SpindleMaxRpm = 24000;
        public double MaxRapidFRO = 1;
        public double HardwareFRORange = 1;

        // ── wiring and IO ────────────────────────────────────────────────
        /// <summary>-1 = axis not installed.</summary>
        public int[] AxisChannel = { 0, 1, 2, -1, -1, -1 };
        public int[] ServoChannels = { 0, 1, 2 };
        /// <summary>Gantry slave channel per axis, -1 = none.</summary>
        public int[] HomeSlaveCh = { -1, -1, -1, -1, -1, -1 };
        public int BitSpindleOn = 153, BitSpindleDir = 154, BitVacuum = 155, BitDust = 156, BitToolChangeAck = 157;
        /// <summary>-1 = no light.</summary>
        public int BitLight = -1;
        public int ToolChangeThread = 3;
        /// <summary>-1 = not wired.</summary>
        public int EStopBit = -1;
        public bool EStopActiveLow = true, EStopDropsAmps = false;
        public bool QuietIdleEnabled = false;
        public double QuietIdleMinutes = 2;
        public int QuietIdleAmpBit = -1;
        public double QuietIdleDriftMm = 0.05;
        public bool QuietSleepEnabled = false;
        public double QuietSleepMinutes = 20;
        public int QuietRestInhibitBit = -1;

        // ── actions: 0-9 = M0..M9, 10 = S, 11..16 = buttons, 11 = INIT ───
        public List<McodeAction> Mcodes = DefaultMcodes();

        // ── homing and watchdog ──────────────────────────────────────────
        public bool[] HomeAxisEnabled = new bool[6];
        public int[] HomeBit = { -1, -1, -1, -1, -1, -1 };
        public int[] HomeDir = { 1, 1, 1, 1, 1, 1 };
        /// <summary>Relative to C Programs; "" = built-in homing.</summary>
        public string[] HomeProgram = { "", "", "", "", "", "" };
        /// <summary>0 = use the shared speed / derive the seek cap.</summary>
        public double[] HomeFastMmSecAxis = new double[6], HomeSlowMmSecAxis = new double[6], HomeSeekMaxMm = new double[6];
        /// <summary>Takes precedence over the per-axis homing.</summary>
        public string HomeAllProgram = "";
        public bool HomeSwitchActiveLow = false;
        public double HomeFastMmSec = 10, HomeSlowMmSec = 2, HomeBackoffMm = 3, HomeParkMm = 3;
        public int HomeThread = 6, JogWatchdogThread = 7;
        /// <summary>-1 = auto (the session's homed mask).</summary>
        public int HomedVar = -1;
        public int JogWatchdogVar = 199;
        public bool JogWatchdog = true, HomeRequired = true, ConfirmHoming = true, ZeroWorkOffsetOnHome = false;

        // ── limits, probe, Z floor ───────────────────────────────────────
        /// <summary>Machine mm; 0/0 = none.</summary>
        public double[] SoftLimitMinMm = new double[6], SoftLimitMaxMm = new double[6];
        public bool TravelCheckEnabled = true;
        /// <summary>-1 = no probe.</summary>
        public int ProbeBit = -1;
        public bool ProbeActiveLow = false;
        public double ProbeFeedMmMin = 50, ProbeMaxDistMm = 25, ProbeRetractMm = 2, ProbePlateThickMm = 0;
        public double SafeZMachineMm = 0;
        public double ReapproachPlungeFeedMmMin = 300;
        public double ToolProbeXMm = 0, ToolProbeYMm = 0, ToolProbeStartZMm = 0;
        public bool ToolProbeSet = false;
        public bool ZFloorEnabled = false;
        public double ZFloorWorkMm = 0;
        public double ZFloorCrossPercent = 10;

        // ── other screens (ini only) ─────────────────────────────────────
        public double SpindleSpinupSec = 3;
        public bool EngraveSpindleAuto = true;
        public double EngraveSpindleRpm = 18000;
        public double QuickStockThickMm = 18;
        public int TuneSpindleSpinDownSec = 5;

        // ── derived ──────────────────────────────────────────────────────
        public string ExeDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        /// <summary>Machine state (tool table, emc.var, logs): Data beside the exe, as StartupLog uses it.</summary>
        public string DataDir { get { return Path.Combine(ExeDir, "Data"); } }
        public string ReleaseDir { get { return Path.Combine(KMotionInstallDir ?? "", "KMotion", "Release"); } }
        public string KMotionDataDir { get { return Path.Combine(KMotionInstallDir ?? "", "KMotion", "Data"); } }
        public string CProgramsDir { get { return Path.Combine(KMotionInstallDir ?? "", "C Programs"); } }

        public double[] CountsPerMm
        {
            get { var r = new double[CountsPerInch.Length]; for (int i = 0; i < r.Length; i++) r[i] = CountsPerInch[i] / MmPerInch; return r; }
        }

        public double[] StepSizesDisplay() { return DisplayInch ? StepSizesInch : StepSizesMm; }

        public double[] StepSizesActiveMm()
        {
            if (!DisplayInch) return StepSizesMm;
            var r = new double[StepSizesInch.Length];
            for (int i = 0; i < r.Length; i++) r[i] = StepSizesInch[i] * MmPerInch;
            return r;
        }

        /// <summary>The fastest the motor can drive axis a, mm/s; infinite while its figures are unknown.</summary>
        public double MotorCeilMmS(int a)
        {
            return AxisTuneMath.MotorCeilingMmS(MotorMaxRpm[a], MotorCountsPerRev[a], CountsPerInch[a] / MmPerInch);
        }

        /// <summary>A finite soft limit within a sane travel (100 m).</summary>
        public static bool PlausibleSoftLimitMm(double mm)
        {
            return !double.IsNaN(mm) && !double.IsInfinity(mm) && Math.Abs(mm) <= 1e5;
        }

        public bool SoftLimitAxisSet(int a)
        {
            return PlausibleSoftLimitMm(SoftLimitMinMm[a]) && PlausibleSoftLimitMm(SoftLimitMaxMm[a])
                && SoftLimitMaxMm[a] > SoftLimitMinMm[a];
        }

        public bool AnySoftLimitSet
        {
            get { for (int a = 0; a < 6; a++) if (SoftLimitAxisSet(a)) return true; return false; }
        }

        public McodeAction FindMcode(int index)
        {
            foreach (var a in Mcodes) if (a.Index == index) return a;
            return null;
        }

        /// <summary>The slot does something: a type is set, and the program types (4/5/6) name a file.</summary>
        public bool ActionConfigured(int index)
        {
            var a = FindMcode(index);
            if (a == null || a.ActionType == 0) return false;
            if (a.ActionType >= 4 && a.ActionType <= 6) return !string.IsNullOrWhiteSpace(a.File);
            return true;
        }

        /// <summary>The button slots the operator has named, in slot order.</summary>
        public List<McodeAction> NamedButtons()
        {
            var r = new List<McodeAction>();
            foreach (var a in Mcodes) if (a.IsButton && !string.IsNullOrWhiteSpace(a.Name)) r.Add(a);
            r.Sort((x, y) => x.Index.CompareTo(y.Index));
            return r;
        }

        public IEnumerable<int> ThreadExclusionList()
        {
            var r = new List<int>();
            foreach (var p in (ThreadExclusions ?? "").Split(',', ';', ' '))
            {
                int t;
                if (int.TryParse(p.Trim(), NumberStyles.Integer, Inv, out t) && t >= 1 && t <= 7 && !r.Contains(t)) r.Add(t);
            }
            return r;
        }

        // ── homing ───────────────────────────────────────────────────────
        /// <summary>The same rule SETUP enforces: a channel, enabled, and a switch bit or a program.</summary>
        public bool AxisHomeConfigured(int a)
        {
            return AxisChannel[a] >= 0 && HomeAxisEnabled[a]
                && (HomeBit[a] >= 0 || (HomeProgram[a] ?? "").Trim().Length > 0);
        }

        public bool HomingConfigured
        {
            get
            {
                if ((HomeAllProgram ?? "").Trim().Length > 0) return true;
                for (int a = 0; a < 6; a++) if (AxisHomeConfigured(a)) return true;
                return false;
            }
        }

        /// <summary>Axes homed by the generated program: configured with a switch bit and no program of their own.</summary>
        public List<int> BuiltInHomeAxes()
        {
            var r = new List<int>();
            for (int a = 0; a < 6; a++)
                if (AxisChannel[a] >= 0 && HomeAxisEnabled[a] && HomeBit[a] >= 0 && (HomeProgram[a] ?? "").Trim().Length == 0) r.Add(a);
            return r;
        }

        public double HomeFastFor(int a) { return HomeFastMmSecAxis[a] > 0 ? HomeFastMmSecAxis[a] : HomeFastMmSec; }
        public double HomeSlowFor(int a) { return HomeSlowMmSecAxis[a] > 0 ? HomeSlowMmSecAxis[a] : HomeSlowMmSec; }

        /// <summary>Seek cap in mm: the axis's own, else the soft-limit span +25 %, else 0 = unlimited.</summary>
        public double SeekCapMm(int a)
        {
            if (HomeSeekMaxMm[a] > 0) return HomeSeekMaxMm[a];
            if (SoftLimitAxisSet(a)) return (SoftLimitMaxMm[a] - SoftLimitMinMm[a]) * 1.25;
            return 0;
        }

        static List<McodeAction> DefaultMcodes()
        {
            var r = new List<McodeAction>();
            for (int i = 0; i <= 16; i++)
                r.Add(new McodeAction { Index = i, IsButton = i >= 11, Name = i <= 9 ? "M" + i : i == 10 ? "S" : "" });
            return r;
        }

        // ── TorveFen.ini ─────────────────────────────────────────────────
        /// <summary>
        /// Reads TorveFen.ini (beside the exe unless a path is given). Never throws: a missing or blank
        /// file gives the defaults with FirstRun set, an unreadable value keeps its default.
        /// </summary>
        public static HelmSettings Load(string iniPath = null)
        {
            var s = new HelmSettings();
            s._iniPath = iniPath ?? Path.Combine(s.ExeDir, "TorveFen.ini");
            var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try { if (File.Exists(s._iniPath)) kv = ReadKeys(File.ReadAllLines(s._iniPath)); }
            catch (Exception ex) { StartupLog.Write("settings: " + s._iniPath + " unreadable, using defaults: " + ex.Message); }

            foreach (var f in Persisted())
            {
                string v;
                if (!kv.TryGetValue(f.Name, out v)) continue;
                object o = Parse(f.FieldType, v, f.GetValue(s), f.Name == "ServoChannels");
                if (o != null) f.SetValue(s, o);
            }
            foreach (var a in s.Mcodes)
            {
                string v;
                if (kv.TryGetValue("Action" + a.Index, out v)) ParseAction(a, v);
            }
            // Older files know only the one quiet-idle switch; derive the sleep stage from it once.
            if (!kv.ContainsKey("QuietSleepEnabled"))
                QuietIdle.MigrateLegacy(false, s.QuietIdleEnabled, s.QuietIdleAmpBit, s.QuietIdleMinutes,
                    out s.QuietSleepEnabled, out s.QuietSleepMinutes);
            if (s.KMotionInstallDir.Trim().Length == 0)
            {
                var found = KMotionImport.FindInstalls();
                if (found.Count > 0) s.KMotionInstallDir = found[0];
            }
            return s;
        }

        /// <summary>
        /// Writes every setting back to TorveFen.ini, keeping the file's comments and any key it does
        /// not know. Written to a temp file and swapped in, so a crash never leaves half a file.
        /// Called from the board thread too, hence the lock. IO errors reach the caller.
        /// </summary>
        public void SaveOverrides()
        {
            lock (_saveLock)
            {
                string path = _iniPath ?? Path.Combine(ExeDir, "TorveFen.ini");
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var order = new List<string>();
                foreach (var f in Persisted()) { values[f.Name] = Format(f.GetValue(this)); order.Add(f.Name); }
                foreach (var a in Mcodes) { string k = "Action" + a.Index; values[k] = FormatAction(a); order.Add(k); }

                var lines = new List<string>();
                var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (File.Exists(path))
                    foreach (var line in File.ReadAllLines(path))
                    {
                        string key = KeyOf(line);
                        if (key != null && values.ContainsKey(key))
                        {
                            if (written.Add(key)) lines.Add(key + "=" + values[key]);
                            continue;
                        }
                        lines.Add(line);
                    }
                foreach (var k in order) if (written.Add(k)) lines.Add(k + "=" + values[k]);

                string tmp = path + ".tmp";
                File.WriteAllLines(tmp, lines.ToArray(), new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
        }

        /// <summary>
        /// Creates the Data folder and the files the interpreter opens before anything writes them:
        /// an empty Tool.tbl and an emc.var holding the RS274NGC parameters the code rewrites in place
        /// (G28/G30 homes, G92, the active fixture = 1, and fixtures G54..G59.3).
        /// </summary>
        public void EnsureDataFiles()
        {
            Directory.CreateDirectory(DataDir);
            string tool = Path.Combine(DataDir, "Tool.tbl");
            if (!File.Exists(tool)) ToolTableFile.Save(tool, new List<ToolRow>());
            string vars = Path.Combine(DataDir, "emc.var");
            if (File.Exists(vars)) return;
            var sb = new StringBuilder();
            var nums = new List<int>();
            for (int i = 0; i < 6; i++) { nums.Add(5161 + i); nums.Add(5181 + i); nums.Add(5211 + i); }
            nums.Add(5220);
            for (int fx = 0; fx < 9; fx++) for (int i = 0; i < 6; i++) nums.Add(5221 + 20 * fx + i);
            nums.Sort();
            foreach (int n in nums)
                sb.Append(n.ToString(Inv)).Append('\t').Append((n == 5220 ? 1.0 : 0.0).ToString("F6", Inv)).Append(Environment.NewLine);
            File.WriteAllText(vars, sb.ToString());
        }

        static IEnumerable<FieldInfo> Persisted()
        {
            foreach (var f in typeof(HelmSettings).GetFields(BindingFlags.Public | BindingFlags.Instance))
                if (f.FieldType != typeof(List<McodeAction>)) yield return f;
        }

        static string KeyOf(string line)
        {
            string t = line.Trim();
            if (t.Length == 0 || t[0] == ';' || t[0] == '#' || t[0] == '[') return null;
            int eq = t.IndexOf('=');
            return eq <= 0 ? null : t.Substring(0, eq).Trim().TrimStart('\uFEFF');
        }

        static Dictionary<string, string> ReadKeys(string[] lines)
        {
            var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in lines)
            {
                string key = KeyOf(line);
                if (key != null) kv[key] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
            return kv;
        }

        /// <summary>The parsed value, or null when it does not read (the default stays).</summary>
        static object Parse(Type t, string v, object current, bool wholeList)
        {
            if (t == typeof(string)) return v;
            if (!t.IsArray) return ParseOne(t, v);
            string[] parts = v.Split(',');
            Type et = t.GetElementType();
            Array cur = (Array)current;
            // Per-axis arrays keep their length (callers index every axis); a bad element keeps its
            // default. The servo channel list is whatever the file lists.
            Array r = Array.CreateInstance(et, wholeList ? parts.Length : cur.Length);
            if (!wholeList) Array.Copy(cur, r, cur.Length);
            for (int i = 0; i < parts.Length && i < r.Length; i++)
            {
                object o = et == typeof(string) ? parts[i].Trim() : ParseOne(et, parts[i]);
                if (o != null) r.SetValue(o, i);
                else if (wholeList) return null;
            }
            return r;
        }

        static object ParseOne(Type t, string v)
        {
            v = v.Trim();
            if (t == typeof(bool))
            {
                if (v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
                if (v == "0" || v.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
                return null;
            }
            if (t == typeof(int)) { int i; return int.TryParse(v, NumberStyles.Integer, Inv, out i) ? (object)i : null; }
            double d;
            if (double.TryParse(v, NumberStyles.Float, Inv, out d) && !double.IsNaN(d) && !double.IsInfinity(d)) return d;
            return null;
        }

        static string Format(object o)
        {
            if (o == null) return "";
            var arr = o as Array;
            if (arr != null && !(o is string))
            {
                var parts = new List<string>();
                foreach (var e in arr) parts.Add(Format(e));
                return string.Join(",", parts.ToArray());
            }
            if (o is bool) return (bool)o ? "1" : "0";
            if (o is double) return ((double)o).ToString("R", Inv);
            return Convert.ToString(o, Inv);
        }

        static void ParseAction(McodeAction a, string v)
        {
            string[] p = v.Split(new[] { '|' }, 9);
            int i; double d;
            if (p.Length > 0 && int.TryParse(p[0].Trim(), NumberStyles.Integer, Inv, out i)) a.ActionType = i;
            for (int k = 0; k < 5 && k + 1 < p.Length; k++)
                if (double.TryParse(p[k + 1].Trim(), NumberStyles.Float, Inv, out d))
                    switch (k) { case 0: a.P0 = d; break; case 1: a.P1 = d; break; case 2: a.P2 = d; break; case 3: a.P3 = d; break; default: a.P4 = d; break; }
            if (p.Length > 6 && int.TryParse(p[6].Trim(), NumberStyles.Integer, Inv, out i)) a.Hotkey = i;
            if (p.Length > 7) a.File = p[7].Trim();
            if (p.Length > 8) a.Name = p[8].Trim();
        }

        static string FormatAction(McodeAction a)
        {
            return string.Join("|", new[] { a.ActionType.ToString(Inv), Format(a.P0), Format(a.P1), Format(a.P2),
                Format(a.P3), Format(a.P4), a.Hotkey.ToString(Inv), a.File ?? "", a.Name ?? "" });
        }
    }
}
