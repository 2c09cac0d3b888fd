using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace TorveFen
{
    /// <summary>
    /// What the operator keeps per work fixture (1..9 = G54..G59.3): a name, a colour for the field
    /// chips, and the G-code programs that belong on it. Kept in Data\fixtures.txt, with each
    /// program's copy under Data\Fixtures\&lt;G-name&gt;\ so it outlives the temp file it came from.
    /// </summary>
    public class FixtureLibrary
    {
        readonly string _dataDir;
        readonly object _lock = new object();
        readonly FixtureEntry[] _entries = new FixtureEntry[10];

        public FixtureLibrary(string dataDir)
        {
            _dataDir = dataDir;
            for (int i = 1; i <= 9; i++) _entries[i] = new FixtureEntry { Index = i };
            try { if (File.Exists(FilePath)) Read(File.ReadAllLines(FilePath)); }
            catch (Exception ex) { StartupLog.Write("fixtures: " + FilePath + " unreadable: " + ex.Message); }
        }

        string FilePath { get { return Path.Combine(_dataDir, "fixtures.txt"); } }

        /// <summary>1 → G54 … 6 → G59, 7..9 → G59.1..G59.3; anything else reads as G54.</summary>
        public static string GName(int fixture)
        {
            if (fixture >= 7 && fixture <= 9) return "G59." + (fixture - 6).ToString(CultureInfo.InvariantCulture);
            return "G" + (54 + (fixture >= 1 && fixture <= 6 ? fixture - 1 : 0)).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The fixture's entry, null outside 1..9.</summary>
        public FixtureEntry Get(int fixture)
        {
            return fixture >= 1 && fixture <= 9 ? _entries[fixture] : null;
        }

        /// <summary>Six hex digits, or "" when the fixture has no colour.</summary>
        public string ColorHexOf(int fixture)
        {
            FixtureEntry e = Get(fixture);
            return e != null ? e.ColorHex ?? "" : "";
        }

        /// <summary>
        /// Copies the program into the fixture's folder and lists it there under label. Returns the
        /// listed program (its Path is the copy), or null with error set.
        /// </summary>
        public FixtureProgram AddProgram(int fixture, string path, string label, out string error)
        {
            error = null;
            FixtureEntry e = Get(fixture);
            if (e == null) { error = "No fixture " + fixture + "."; return null; }
            try
            {
                string dir = Path.Combine(_dataDir, "Fixtures", GName(fixture));
                Directory.CreateDirectory(dir);
                string dest = Path.Combine(dir, Path.GetFileName(path));
                if (!string.Equals(Path.GetFullPath(dest), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                    File.Copy(path, dest, true);
                FixtureProgram prog;
                lock (_lock)
                {
                    // Re-sending the same file replaces its entry instead of listing it twice.
                    e.Programs.RemoveAll(p => string.Equals(p.Path, dest, StringComparison.OrdinalIgnoreCase));
                    prog = new FixtureProgram { Label = label ?? "", Path = dest };
                    e.Programs.Add(prog);
                }
                Save();
                return prog;
            }
            catch (Exception ex) { error = ex.Message; return null; }
        }

        /// <summary>Writes every fixture's name, colour, last program and program list.</summary>
        public void Save()
        {
            var lines = new List<string>();
            lock (_lock)
                for (int i = 1; i <= 9; i++)
                {
                    FixtureEntry e = _entries[i];
                    lines.Add(i + ".Name=" + e.Name);
                    lines.Add(i + ".Color=" + e.ColorHex);
                    lines.Add(i + ".Last=" + e.LastSelected);
                    foreach (FixtureProgram p in e.Programs) lines.Add(i + ".Program=" + p.Label + "|" + p.Path);
                }
            Directory.CreateDirectory(_dataDir);
            File.WriteAllLines(FilePath, lines.ToArray());
        }

        void Read(string[] lines)
        {
            foreach (string line in lines)
            {
                int dot = line.IndexOf('.'), eq = line.IndexOf('=');
                int i;
                if (dot <= 0 || eq < dot || !int.TryParse(line.Substring(0, dot), NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) continue;
                FixtureEntry e = Get(i);
                if (e == null) continue;
                string v = line.Substring(eq + 1);
                switch (line.Substring(dot + 1, eq - dot - 1))
                {
                    case "Name": e.Name = v; break;
                    case "Color": e.ColorHex = v.Trim(); break;
                    case "Last": e.LastSelected = v; break;
                    case "Program":
                        int bar = v.LastIndexOf('|');
                        if (bar >= 0) e.Programs.Add(new FixtureProgram { Label = v.Substring(0, bar), Path = v.Substring(bar + 1) });
                        break;
                }
            }
        }
    }
}
