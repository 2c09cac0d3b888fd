using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace TorveFen
{
    /// <summary>
    /// Reads a machine's own KMotionCNC configuration on the same PC so Helm can adopt it instead of
    /// asking the operator to retype the machine constants that already exist there.
    ///
    ///   • Actions (M-codes, buttons, INIT) and their P params
    ///       KMotion/Data/GCodeConfigCNC.txt  ("Interpreter->McodeActions[n].field=value")
    ///   • Axis counts/in, velocities, accelerations, trajectory-planner parameters
    ///       KMotion/Data/GCodeConfigCNC.txt
    ///   • Axis map, gantry links, limit switches, soft limits
    ///       the "INIT" action's C program (DefineCoordSystem and ch->Field = value lines)
    ///   • G-code directory
    ///       KMotion/Data/GFilesCNC.txt
    /// </summary>
    public static class KMotionImport
    {
        public class Result
        {
            public string InstallDir;
            public string ConfigPath;

            public bool? ZeroUsingFixtures, ToolLengthImmediately;
            public int[] AxisChannel;                 // X,Y,Z,A,B,C
            public List<int> ServoChannels;           // every channel driving an axis motor
            public List<int[]> GantrySlaves;          // {master channel, slave channel}
            public List<int[]> LimitSwitches;         // {channel, input bit, +1 end / -1 end} (wiring hints)
            public double[] CountsPerInch = Nan6(), MaxVel = Nan6(), MaxAccel = Nan6();
            public double[] JogSpeedChan = { nan, nan, nan, nan, nan, nan, nan, nan };   // per controller channel
            public double BreakAngle = nan, CollinearTol = nan, CornerTol = nan, FacetAngle = nan, TPLookahead = nan;
            public bool?[] Degrees = new bool?[3];
            public List<McodeAction> Mcodes = new List<McodeAction>();
            public string[] ButtonLabels = new string[10];
            public string ToolFile = "", SetupFile = "", InitFile = "";
            public string InitText = "";               // the INIT action's own program
            public double[] SoftLimitMinMm = Nan6(), SoftLimitMaxMm = Nan6();   // from the INIT program
            public string GCodeDir = "";
            public List<string> Notes = new List<string>();

            static double[] Nan6() { return new[] { nan, nan, nan, nan, nan, nan }; }
        }

        const double nan = double.NaN;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// Every plausible KMotionCNC / KMotion install on this PC.
        public static List<string> FindInstalls()
        {
            var found = new List<string>();
            // Any folder hit is confirmed by its GCodeConfigCNC.txt, which is what Parse needs.
            var roots = new List<string>();
            try
            {
                foreach (var d in DriveInfo.GetDrives())
                    if (d.DriveType == DriveType.Fixed) roots.Add(d.RootDirectory.FullName);
            }
            catch { roots.Add("C:\\"); }
            foreach (var spec in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                string p = Environment.GetFolderPath(spec);
                if (!string.IsNullOrEmpty(p)) roots.Add(p);
            }
            // Every folder whose name starts with "KMotion" is tried rather than a fixed list.
            // A drive that cannot be enumerated is skipped.
            foreach (var pf in roots)
                try
                {
                    // Only direct children of each root are searched, not deeper folders.
                    foreach (var dir in Directory.GetDirectories(pf, "KMotion*"))
                        if (FindConfig(dir) != null && !found.Contains(dir)) found.Add(dir);
                }
                catch { }
            found.Sort(CompareInstallPreference);
            return found;
        }

        /// Versioned names first, then a plain "KMotion<version>" name over one with extra text,
        /// then higher version, then a stable name order.
        public static int CompareInstallPreference(string a, string b)
        {
            ParseInstallName(a, out var va, out var pa);
            ParseInstallName(b, out var vb, out var pb);
            va = NormalizeInstallVersion(va);
            vb = NormalizeInstallVersion(vb);
            bool ha = va.Length > 0, hb = vb.Length > 0;
            if (ha != hb) return ha ? -1 : 1;
            if (pa != pb) return pa ? -1 : 1;
            int len = Math.Max(va.Length, vb.Length);
            for (int i = 0; i < len; i++)
            {
                int x = i < va.Length ? va[i] : 0, y = i < vb.Length ? vb[i] : 0;
                // Comparing y to x puts the higher version first; a missing part counts as 0, so
                // 5.5 and 5.5.0 tie here and fall through to the name order.
                if (x != y) return y.CompareTo(x);
            }
            return StringComparer.OrdinalIgnoreCase.Compare(a, b);
        }

        public static int[] NormalizeInstallVersion(int[] v)
        {
            // A single number of 100 or more is read as major and minor run together: 433 becomes
            // {4, 33}, 5 stays {5}, so "KMotion433" ranks beside "KMotion4.33".
            if (v != null && v.Length == 1 && v[0] >= 100) return new[] { v[0] / 100, v[0] % 100 };
            return v ?? new int[0];
        }

        /// "KMotion4.3" → (4,3, plain) · "KMotion5.5.00 Beta" → (5,5,0, not plain).
        internal static void ParseInstallName(string dir, out int[] version, out bool plain)
        {
            version = new int[0]; plain = false;
            string name;
            try { name = Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)); }
            catch { return; }
            if (string.IsNullOrEmpty(name) || !name.StartsWith("KMotion", StringComparison.OrdinalIgnoreCase)) return;
            string rest = name.Substring("KMotion".Length);
            int i = 0;
            while (i < rest.Length && (char.IsDigit(rest[i]) || rest[i] == '.')) i++;
            // Plain means the name is "KMotion" followed only by digits and dots; "KMotion" alone
            // is also plain, with an empty version.
            plain = i == rest.Length;
            var list = new List<int>();
            foreach (var part in rest.Substring(0, i).Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // NumberStyles.None accepts digits only; a part too large for int is dropped.
                if (int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out int n)) list.Add(n);
            }
            version = list.ToArray();
        }

        /// The direction of a limit switch is a hint about the switch, not a homing configuration.
        /// The bit and direction are filled in only where the axis has no home bit and no home program
        /// of its own, and the axis is not enabled for homing — that must be confirmed by the operator.
        static void ApplyHomeSwitchHints(Result r, HelmSettings cfg, List<string> done)
        {
            if (r.LimitSwitches == null || cfg.AxisChannel == null) return;
            var filled = new List<string>();
            foreach (var ls in r.LimitSwitches)
            {
                int ch = ls[0], bit = ls[1], dir = ls[2];
                // Bounded by both arrays, so an axis map longer than the home arrays cannot index
                // past them.
                for (int a = 0; a < cfg.AxisChannel.Length && a < cfg.HomeBit.Length; a++)
                {
                    if (cfg.AxisChannel[a] != ch) continue;
                    // The axis's own home bit wins; the break also stops this switch from being
                    // tried on any other axis.
                    if (cfg.HomeBit[a] >= 0) break;                                  // the operator set one
                    if ((cfg.HomeProgram[a] ?? "").Trim().Length > 0) break;       // homed by a program
                    // Only bit and direction are written; the axis is not enabled for homing,
                    // which the operator must do.
                    cfg.HomeBit[a] = bit; cfg.HomeDir[a] = dir;
                    filled.Add(HelmSettings.AxisNames[a] + " bit " + bit + " (" + (dir > 0 ? "+" : "-") + " end)");
                    break;
                }
            }
            if (filled.Count == 0) return;
            done.Add("home switch hints from the limit-switch wiring: " + string.Join(", ", filled.ToArray())
                + " — NOT enabled; check each direction, then tick the axis on in SETTINGS → HOMING");
            r.Notes.Add("Home switch bits were taken from this machine's LIMIT switch wiring, which is a hint, not a homing configuration. Confirm the approach direction of every axis before enabling it — especially Z, where homing the wrong way drives the tool into the table.");
        }

        /// The file of the given action slot in an install's own config, "" when there is none.
        public static string ActionFileFromInstall(string installDir, int actionIndex)
        {
            try
            {
                var cfg = FindConfig(installDir);
                if (cfg == null) return "";
                var m = ParseConfig(File.ReadAllText(cfg));
                foreach (var a in m.Mcodes) if (a.Index == actionIndex) return (a.File ?? "").Trim();
            }
            catch { }
            return "";
        }

        /// The C init candidates a builder could pick as their machine's own init program:
        /// every .c under the install's "C Programs" folder (up to 512 KB) that calls DefineCoordSystem.
        public static List<string> FindInitCandidates(string installDir)
        {
            var found = new List<string>();
            try
            {
                string root = Path.Combine(installDir ?? "", "C Programs");
                if (!Directory.Exists(root)) return found;
                foreach (var f in Directory.GetFiles(root, "*.c", SearchOption.AllDirectories))
                {
                    // Files that cannot be read are skipped.
                    try
                    {
                        var info = new FileInfo(f);
                        // Files over 512 KB are skipped unread.
                        if (info.Length > 512 * 1024) continue;
                        string src = File.ReadAllText(f);
                        if (src.IndexOf("DefineCoordSystem", StringComparison.Ordinal) < 0) continue;
                    }
                    catch { continue; }
                    // The path is stored relative to C Programs so it can be joined back onto it
                    // as Parse does.
                    string rel = f.Substring(root.Length).TrimStart('\\', '/');
                    found.Add(rel);
                }
            }
            catch { }
            return RankInitCandidates(found);
        }

        /// Names starting with "init" first, then names containing it, then the rest; shallower paths first.
        public static List<string> RankInitCandidates(IEnumerable<string> relPaths)
        {
            var list = new List<string>();
            if (relPaths != null) foreach (var p in relPaths) if (!string.IsNullOrEmpty(p)) list.Add(p);
            list.Sort((a, b) => {
                int ra = InitNameRank(a), rb = InitNameRank(b);
                // Lower rank first: names starting with "init", then containing it, then the rest.
                if (ra != rb) return ra - rb;
                int da = Depth(a), db = Depth(b);
                if (da != db) return da - db;
                return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
            });
            return list;
        }

        static int InitNameRank(string rel)
        {
            string stem = "";
            try { stem = (Path.GetFileNameWithoutExtension(rel) ?? "").ToLowerInvariant(); } catch { }
            if (stem.StartsWith("init", StringComparison.Ordinal)) return 0;   // init... / initClosedLoop...
            if (stem.IndexOf("init", StringComparison.Ordinal) >= 0) return 1; // ...otherinit
            return 2;
        }

        static int Depth(string rel)
        {
            int n = 0; string s = rel ?? "";
            for (int i = 0; i < s.Length; i++) if (s[i] == '\\' || s[i] == '/') n++;
            return n;
        }

        /// The install's config file: GCodeConfigCNC.txt, else GCodeConfig.txt, else null.
        public static string FindConfig(string installDir)
        {
            try
            {
                string c = Path.Combine(installDir, "KMotion", "Data", "GCodeConfigCNC.txt");
                if (File.Exists(c)) return c;
                string u = Path.Combine(installDir, "KMotion", "Data", "GCodeConfig.txt");
                if (File.Exists(u)) return u;
            }
            catch { }
            return null;
        }

        public static Result Parse(string installDir)
        {
            string cfgPath = FindConfig(installDir);
            // Returns null when the install has neither config file.
            if (cfgPath == null) return null;

            // Read errors on the config itself are not caught here and reach the caller.
            var r = ParseConfig(File.ReadAllText(cfgPath));
            r.InstallDir = installDir;
            r.ConfigPath = cfgPath;

            // The G-code folder is the directory of the first file listed in GFilesCNC.txt.
            try
            {
                string gf = Path.Combine(installDir, "KMotion", "Data", "GFilesCNC.txt");
                if (File.Exists(gf)) r.GCodeDir = GCodeDirFromGFiles(File.ReadAllText(gf));
            }
            catch { }

            try
            {
                if (r.InitFile.Length > 0)
                {
                    string cp = Path.Combine(installDir, "C Programs", r.InitFile);
                    if (File.Exists(cp)) ParseInitC(File.ReadAllText(cp), r);
                    else r.Notes.Add("INIT program not found under C Programs (" + r.InitFile + ") — axis map kept as-is.");
                }
                else r.Notes.Add("No INIT action in slot 11 — axis map kept as-is.");
            }
            catch (Exception ex) { r.Notes.Add("INIT program parse failed: " + ex.Message); }

            return r;
        }

        // ── GCodeConfigCNC.txt ───────────────────────────────────────────────
        public static Result ParseConfig(string text)
        {
            var r = new Result();
            var kv = new Dictionary<string, string>();
            using (var sr = new StringReader(text))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    int eq = line.IndexOf('=');
                    // Lines with no '=' or starting with '=' carry no key and are skipped.
                    if (eq <= 0) continue;
                    // The byte-order mark is stripped only from the key, so a UTF-8 file still
                    // matches on its first line; a later duplicate key overwrites the earlier one.
                    string key = line.Substring(0, eq).Trim().TrimStart('\uFEFF');
                    kv[key] = line.Substring(eq + 1).Trim();
                }
            }

            string[] letters = { "X", "Y", "Z", "A", "B", "C" };
            for (int i = 0; i < 6; i++)
            {
                r.CountsPerInch[i] = Val(kv, "m_CountsPerInch" + letters[i]);
                r.MaxVel[i]        = Val(kv, "m_MaxVel" + letters[i]);
                r.MaxAccel[i]      = Val(kv, "m_MaxAccel" + letters[i]);
            }
            for (int i = 0; i < 8; i++) r.JogSpeedChan[i] = Val(kv, "m_JogSpeed[" + i + "]");
            r.BreakAngle   = Val(kv, "m_BreakAngle");
            r.CollinearTol = Val(kv, "m_CollinearTol");
            r.CornerTol    = Val(kv, "m_CornerTol");
            r.FacetAngle   = Val(kv, "m_FacetAngle");
            r.TPLookahead  = Val(kv, "m_TPLookahead");

            r.ZeroUsingFixtures    = Flag(kv, "m_ZeroUsingFixtures");
            r.ToolLengthImmediately= Flag(kv, "m_ToolLengthImmediately");
            for (int i = 0; i < 3; i++) r.Degrees[i] = Flag(kv, "m_Degrees" + letters[3 + i]);

            string s;
            if (kv.TryGetValue("m_ToolFile", out s)) r.ToolFile = s;
            if (kv.TryGetValue("m_SetupFile", out s)) r.SetupFile = s;
            for (int i = 0; i < 10; i++) if (kv.TryGetValue("m_Button" + i, out s)) r.ButtonLabels[i] = s;

            // Slots 0 to 16 inclusive: 17 slots, the last six of them buttons.
            for (int i = 0; i <= 16; i++)
            {
                string pre = "Interpreter->McodeActions[" + i + "].";
                double act = Val(kv, pre + "Action");
                string file;
                kv.TryGetValue(pre + "String", out file);

                // An action with no Action type is an empty slot however many params it carries.
                if (double.IsNaN(act) || (int)act == 0) continue;

                var a = new McodeAction
                {
                    Index = i,
                    ActionType = (int)act,
                    P0 = Or0(Val(kv, pre + "dParams[0]")), P1 = Or0(Val(kv, pre + "dParams[1]")),
                    P2 = Or0(Val(kv, pre + "dParams[2]")), P3 = Or0(Val(kv, pre + "dParams[3]")),
                    P4 = Or0(Val(kv, pre + "dParams[4]")),
                    File = file ?? "", IsButton = i >= 11,
                    Name = i <= 9 ? ("M" + i) : (i == 10 ? "S" : (r.ButtonLabels[i - 11] ?? "").Length > 0 ? r.ButtonLabels[i - 11] : "BTN" + (i - 10))
                };
                r.Mcodes.Add(a);
                // Slot 11 holds INIT; its file is the C program Parse reads next for the axis map.
                if (i == 11) r.InitFile = a.File;
            }
            return r;
        }

        // ── the INIT action's C program ──────────────────────────────────────
        // The axis map, gantry links, limit switches and soft limits live in the INIT program, which
        // KMotionCNC runs at startup; its lines are read here as configuration, not as C syntax.
        public static void ParseInitC(string text, Result r)
        {
            r.InitText = text ?? "";

            // DefineCoordSystem(x, y, z, a) or DefineCoordSystem6(x, y, z, a, b, c): channel per axis.
            var coordSys = Regex.Match(text,
                @"DefineCoordSystem6?\s*\(\s*(-?\d+)\s*,\s*(-?\d+)\s*,\s*(-?\d+)\s*,\s*(-?\d+)(?:\s*,\s*(-?\d+)\s*,\s*(-?\d+))?\s*\)");
            if (coordSys.Success)
            {
                var map = new[] { -1, -1, -1, -1, -1, -1 };
                // Groups 5 and 6 succeed only for the six-axis form; with four channels, B and C
                // stay -1 (unmapped).
                for (int i = 1; i <= 6 && i < coordSys.Groups.Count; i++)
                    if (coordSys.Groups[i].Success) map[i - 1] = int.Parse(coordSys.Groups[i].Value, Inv);
                r.AxisChannel = map;
            }

            // Servo channels: everything an axis is wired to, plus gantry slaves tied to a master.
            var servo = new List<int>();
            if (r.AxisChannel != null)
                foreach (var ch in r.AxisChannel) if (ch >= 0 && !servo.Contains(ch)) servo.Add(ch);
            foreach (Match mm in Regex.Matches(text, @"ch(\d+)\s*->\s*MasterAxis\s*=\s*(-?\d+)"))
            {
                int ch = int.Parse(mm.Groups[1].Value, Inv), master = int.Parse(mm.Groups[2].Value, Inv);
                // A MasterAxis of -1 or below means no link, so that channel is neither counted as
                // a servo nor recorded as a slave.
                if (master >= 0 && !servo.Contains(ch))
                {
                    servo.Add(ch);
                    r.Notes.Add("channel " + ch + " is a gantry slave of channel " + master + ".");
                }
                // The link itself, so Apply can tie the slave to its master's axis.
                if (master >= 0) { if (r.GantrySlaves == null) r.GantrySlaves = new List<int[]>(); r.GantrySlaves.Add(new[] { master, ch }); }
            }
            // Sorted so the stop/E-STOP channel list is in channel order, not the order found in
            // the program.
            servo.Sort();
            // Left null when nothing was found, so Apply keeps Helm's existing servo channels.
            if (servo.Count > 0) r.ServoChannels = servo;

            // Limit switch input bits per channel, with the end each one guards. They are offered only
            // as hints for homing, never enabled, because the wrong direction drives the tool into the table.
            foreach (Match mm in Regex.Matches(text, @"ch(\d+)\s*->\s*LimitSwitch(Neg|Pos)Bit\s*=\s*(\d+)"))
            {
                int ch = int.Parse(mm.Groups[1].Value, Inv), bit = int.Parse(mm.Groups[3].Value, Inv);
                // Bit 0 is skipped here, so a switch wired to input 0 never produces a hint.
                if (bit > 0)
                {
                    if (r.LimitSwitches == null) r.LimitSwitches = new List<int[]>();
                    r.LimitSwitches.Add(new[] { ch, bit, mm.Groups[2].Value == "Pos" ? +1 : -1 });
                }
            }

            // Soft limits are posted in counts; converted to mm through the axis's counts/inch.
            foreach (Match mm in Regex.Matches(text, @"ch(\d+)\s*->\s*SoftLimit(Pos|Neg)\s*=\s*([-+0-9.eE]+)"))
            {
                if (!double.TryParse(mm.Groups[3].Value, NumberStyles.Float, Inv, out double counts)) continue;
                // A limit of 1e30 or more stands for "no limit", so it is dropped rather than
                // converted into an absurd distance.
                if (Math.Abs(counts) >= 1e29) continue;     // 1e30 and beyond means "no limit"
                int ch = int.Parse(mm.Groups[1].Value, Inv);
                int a = AxisOfChannel(r.AxisChannel, ch);
                // A soft limit is converted only when its channel drives one of the six mapped
                // axes with a positive counts/inch, because the mm value depends on that scale.
                if (a < 0 || double.IsNaN(r.CountsPerInch[a]) || r.CountsPerInch[a] <= 0) continue;
                // Counts per inch over 25.4 gives counts per mm; 50800 counts at 2000 counts/inch
                // is 50800 / (2000 / 25.4) = 645.16 mm.
                double limitMm = counts / (r.CountsPerInch[a] / Units.MmPerInch);
                if (!HelmSettings.PlausibleSoftLimitMm(limitMm)) continue;
                if (mm.Groups[2].Value == "Pos") r.SoftLimitMaxMm[a] = Math.Round(limitMm, 3);
                else r.SoftLimitMinMm[a] = Math.Round(limitMm, 3);
            }
        }

        static int AxisOfChannel(int[] axisChannel, int ch)
        {
            if (axisChannel == null) return -1;
            for (int i = 0; i < axisChannel.Length; i++) if (axisChannel[i] == ch) return i;
            return -1;
        }

        /// Whether a following-error threshold found in the init program is a real, finite limit
        /// below one million counts.
        public static bool PlausibleFaultThresholdCounts(double counts)
        {
            // Rejects NaN, infinities, zero and negatives, and values of a million counts or more,
            // which are treated as "no threshold".
            return !double.IsNaN(counts) && !double.IsInfinity(counts) && counts > 0 && counts < 1e6;
        }

        /// The servo parameters the machine's own init program posts for each channel.
        /// Missing values are NaN.
        public sealed class ServoLimits
        {
            public int Channel;
            public double MaxErr = nan, MaxFollowingError = nan, MaxOutput = nan, P = nan, FFVel = nan, Vel = nan, Accel = nan;
            /// The error clamp is set below a real following-error threshold, so the servo loop stops
            /// correcting before the fault would trip.
            public bool ErrorClampTooLow =>
                !double.IsNaN(MaxErr) && !double.IsNaN(MaxFollowingError)
                && MaxErr > 0 && KMotionImport.PlausibleFaultThresholdCounts(MaxFollowingError) && MaxErr < MaxFollowingError;
        }

        public static Dictionary<int, ServoLimits> ParseServoLimits(string text)
        {
            var byCh = new Dictionary<int, ServoLimits>();
            if (string.IsNullOrEmpty(text)) return byCh;
            foreach (Match mm in Regex.Matches(text,
                @"ch(\d+)\s*->\s*(MaxErr|MaxFollowingError|MaxOutput|P|FFVel|Vel|Accel)\s*=\s*([-+0-9.eE]+)"))
            {
                if (!double.TryParse(mm.Groups[3].Value, NumberStyles.Float, Inv, out double v)) continue;
                int ch = int.Parse(mm.Groups[1].Value, Inv);
                // One entry per channel; a later assignment of the same field in the program
                // replaces an earlier one.
                if (!byCh.TryGetValue(ch, out var s)) byCh[ch] = s = new ServoLimits { Channel = ch };
                switch (mm.Groups[2].Value)
                {
                    case "MaxErr": s.MaxErr = v; break;
                    case "MaxFollowingError": s.MaxFollowingError = v; break;
                    case "MaxOutput": s.MaxOutput = v; break;
                    case "P": s.P = v; break;
                    case "FFVel": s.FFVel = v; break;
                    case "Vel": s.Vel = v; break;
                    case "Accel": s.Accel = v; break;
                }
            }
            return byCh;
        }

        /// Every axis whose init program sets the error clamp below the fault threshold — "" when none does.
        public static string ServoClampWarning(string initText, int[] axisChannel)
        {
            var lines = new List<string>();
            foreach (var kv in ParseServoLimits(initText))
            {
                if (!kv.Value.ErrorClampTooLow) continue;
                int a = AxisOfChannel(axisChannel, kv.Key);
                string who = a >= 0 && a < HelmSettings.AxisNames.Length ? HelmSettings.AxisNames[a] : "channel " + kv.Key;
                lines.Add(who + " (MaxErr " + kv.Value.MaxErr.ToString("0.###", Inv)
                    + " < MaxFollowingError " + kv.Value.MaxFollowingError.ToString("0.###", Inv) + ")");
            }
            if (lines.Count == 0) return "";
            return "Servo error clamp below the fault threshold on:\n" + string.Join("\n", lines.ToArray())
                + "\n\nMaxErr caps the error the servo loop is allowed to act on, so past it the axis"
                + " stops correcting while its real error keeps growing to MaxFollowingError — a"
                + " transient that big can then only end in \"Axis Disabled\". Raise MaxErr to at"
                + " least MaxFollowingError in the init program.";
        }

        public static string GCodeDirFromGFiles(string text)
        {
            using (var sr = new StringReader(text))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    line = line.Trim().TrimStart('\uFEFF');
                    if (line.Length == 0) continue;
                    // Only the first non-blank line is used; a line that is not a valid path
                    // yields "".
                    try { return Path.GetDirectoryName(line) ?? ""; }
                    catch { return ""; }
                }
            }
            return "";
        }

        // ── apply ────────────────────────────────────────────────────────────
        public static string Apply(Result r, HelmSettings cfg, string dataDir)
        {
            var done = new List<string>();

            int axes = 0;
            for (int i = 0; i < 6; i++)
            {
                // Zero, negative or missing values keep Helm's setting; only counts/inch are
                // counted toward the axis total.
                if (!double.IsNaN(r.CountsPerInch[i]) && r.CountsPerInch[i] > 0) { cfg.CountsPerInch[i] = r.CountsPerInch[i]; axes++; }
                if (!double.IsNaN(r.MaxVel[i]) && r.MaxVel[i] > 0)               cfg.MaxVel[i]       = r.MaxVel[i];
                if (!double.IsNaN(r.MaxAccel[i]) && r.MaxAccel[i] > 0)           cfg.MaxAccel[i]     = r.MaxAccel[i];
            }
            if (axes > 0) done.Add("axis counts/velocities/accelerations (" + axes + " axes)");

            if (r.AxisChannel != null)
            {
                // A copy, so later edits to Helm's map do not change the import result.
                cfg.AxisChannel = (int[])r.AxisChannel.Clone();
                if (r.ServoChannels != null) cfg.ServoChannels = r.ServoChannels.ToArray();
                done.Add("axis→channel map " + Join(r.AxisChannel)
                    + (r.ServoChannels != null ? " · stop/E-STOP channels " + Join(cfg.ServoChannels) : ""));

                // MasterAxis links: the axis driven by the master channel gets the slave channel.
                if (r.GantrySlaves != null)
                    foreach (var gs in r.GantrySlaves)
                    {
                        int master = gs[0], slave = gs[1];
                        // The first axis on the master channel gets the slave channel.
                        for (int i = 0; i < cfg.AxisChannel.Length && i < cfg.HomeSlaveCh.Length; i++)
                            if (cfg.AxisChannel[i] == master)
                            {
                                cfg.HomeSlaveCh[i] = slave;
                                done.Add(HelmSettings.AxisNames[i] + " gantry slave = channel " + slave);
                                break;
                            }
                    }

                // Runs after the map is copied, because hints are matched against Helm's new
                // channel map.
                ApplyHomeSwitchHints(r, cfg, done);
            }

            // Jog speed lives per channel, so route it through the axis→channel map. Channels the map
            // doesn't cover are not Helm's concern.
            for (int a = 0; a < 6; a++)
            {
                // cfg.AxisChannel is read even when the import found no map, so this assumes
                // Helm's settings always hold six entries.
                int ch = cfg.AxisChannel[a];
                // Only channels 0-7 have a jog speed; an unmapped axis (-1) or a missing/zero
                // speed keeps Helm's value.
                if (ch >= 0 && ch < 8 && !double.IsNaN(r.JogSpeedChan[ch]) && r.JogSpeedChan[ch] > 0)
                    cfg.JogSpeed[a] = r.JogSpeedChan[ch];
            }

            if (!double.IsNaN(r.BreakAngle))   cfg.BreakAngle   = r.BreakAngle;
            if (!double.IsNaN(r.CollinearTol)) cfg.CollinearTol = r.CollinearTol;
            if (!double.IsNaN(r.CornerTol))    cfg.CornerTol    = r.CornerTol;
            if (!double.IsNaN(r.FacetAngle))   cfg.FacetAngle   = r.FacetAngle;
            if (!double.IsNaN(r.TPLookahead))  cfg.TPLookahead  = r.TPLookahead;
            // Added even when every planner value was missing and nothing changed.
            done.Add("trajectory-planner parameters");

            if (r.ZeroUsingFixtures.HasValue)    cfg.ZeroUsingFixtures    = r.ZeroUsingFixtures.Value;
            if (r.ToolLengthImmediately.HasValue) cfg.ToolLengthImmediately = r.ToolLengthImmediately.Value;

            for (int i = 0; i < 3; i++) if (r.Degrees[i].HasValue) cfg.DegreesAxis[i] = r.Degrees[i].Value;

            if (r.Mcodes.Count > 0)
            {
                foreach (var src in r.Mcodes)
                {
                    var m = cfg.FindMcode(src.Index); if (m == null) continue;
                    m.ActionType = src.ActionType; m.P0 = src.P0; m.P1 = src.P1; m.P2 = src.P2; m.P3 = src.P3; m.P4 = src.P4;
                    m.File = src.File;
                    if (src.IsButton && src.Name.Length > 0) m.Name = src.Name;
                }
                done.Add(r.Mcodes.Count + " M-code / button actions (M0-M9, S, INIT…)");
            }

            int limits = 0;                     // axes whose soft limits were taken over
            // Only X, Y and Z take soft limits, and only where Helm has none set and the imported
            // pair is complete with max above min.
            for (int i = 0; i < 3; i++)
                if (!cfg.SoftLimitAxisSet(i) && !double.IsNaN(r.SoftLimitMinMm[i]) && !double.IsNaN(r.SoftLimitMaxMm[i])
                    && r.SoftLimitMaxMm[i] > r.SoftLimitMinMm[i])
                { cfg.SoftLimitMinMm[i] = r.SoftLimitMinMm[i]; cfg.SoftLimitMaxMm[i] = r.SoftLimitMaxMm[i]; limits++; }
            if (limits > 0) done.Add(limits + " axis soft limits (from the INIT program)");

            if (!string.IsNullOrEmpty(r.InitText))
            {
                // Uses Helm's map, which may be the imported one, to name the axis; unmapped
                // channels are named by number.
                string warn = ServoClampWarning(r.InitText, cfg.AxisChannel);
                if (warn.Length > 0) r.Notes.Add(warn);
            }

            if (!string.IsNullOrEmpty(r.GCodeDir))
            {
                // A network-share path is replaced by a local "GCode Programs" folder under the
                // install directory.
                if (r.GCodeDir.StartsWith(@"\\", StringComparison.Ordinal))
                {
                    string local = Path.Combine((r.InstallDir ?? @"C:\") , "GCode Programs");
                    cfg.GCodeDir = local;
                    done.Add("G-code folder " + local + " (KMotionCNC used the network share " + r.GCodeDir + " — kept a local folder instead)");
                }
                else { cfg.GCodeDir = r.GCodeDir; done.Add("G-code folder " + r.GCodeDir); }
            }
            cfg.KMotionInstallDir = r.InstallDir;

            // tool table + interpreter setup + emc.var (work offsets), copied next to Helm's settings
            try
            {
                string kdata = Path.Combine(r.InstallDir, "KMotion", "Data");
                // One time-stamped folder per run, created only if some target file already
                // exists, so a run that overwrites nothing leaves no empty backup folder.
                string stamp = Path.Combine(dataDir, "import-backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", Inv));
                var files = new List<string[]>();
                files.Add(new[] { Path.Combine(kdata, "emc.var"), Path.Combine(dataDir, "emc.var"), "work offsets (emc.var)" });
                // The tool file is always stored as Tool.tbl whatever its name in KMotion.
                if (r.ToolFile.Length > 0)  files.Add(new[] { ResolveData(kdata, r.ToolFile), Path.Combine(dataDir, "Tool.tbl"), "tool table (" + r.ToolFile + ")" });
                if (r.SetupFile.Length > 0) files.Add(new[] { ResolveData(kdata, r.SetupFile), Path.Combine(dataDir, Path.GetFileName(r.SetupFile)), "interpreter setup (" + r.SetupFile + ")" });
                foreach (var f in files)
                {
                    if (!File.Exists(f[0])) { r.Notes.Add(f[2] + " not found — skipped."); continue; }
                    // The existing Helm copy is backed up before being overwritten.
                    if (File.Exists(f[1])) { Directory.CreateDirectory(stamp); File.Copy(f[1], Path.Combine(stamp, Path.GetFileName(f[1])), true); }
                    // The three copies run in order; one failure stops the rest, and the note
                    // records the error.
                    File.Copy(f[0], f[1], true);
                    done.Add(f[2]);
                }
            }
            catch (Exception ex) { r.Notes.Add("data-file copy failed: " + ex.Message); }

            var sb = new StringBuilder("Imported: "); sb.Append(string.Join(", ", done.ToArray())).Append('.');
            // Notes follow the summary one per line, including warnings added during Apply.
            foreach (var n in r.Notes) { sb.Append('\n'); sb.Append(n); }
            return sb.ToString();
        }

        /// <summary>
        /// Relative names in the config are relative to KMotion\Data; rooted paths are used as
        /// written.
        /// </summary>
        static string ResolveData(string dataDir, string file) { return Path.IsPathRooted(file) ? file : Path.Combine(dataDir, file); }

        static string Join(int[] a) { var l = new List<string>(); foreach (var v in a) l.Add(v.ToString(Inv)); return string.Join(",", l.ToArray()); }

        static double Val(Dictionary<string, string> kv, string key)
        {
            double v;
            string s;
            if (kv.TryGetValue(key, out s) && double.TryParse(s, NumberStyles.Float, Inv, out v)) return v;
            return double.NaN;
        }

        static bool? Flag(Dictionary<string, string> kv, string key)
        {
            double v = Val(kv, key);
            // Any value whose magnitude exceeds 0.5 is true; a missing or unparsable value is null
            // so Apply keeps Helm's setting.
            return double.IsNaN(v) ? (bool?)null : Math.Abs(v) > 0.5;
        }

        /// <summary>
        /// A missing P param becomes 0 so every imported action carries five numbers.
        /// </summary>
        static double Or0(double v) { return double.IsNaN(v) ? 0 : v; }
    }
}
