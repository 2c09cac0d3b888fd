using System;
using System.Collections.Generic;
using System.Globalization;

namespace TorveFen.GCode
{
    /// <summary>
    /// Reads a G-code program into straight toolpath pieces in work mm, for the viewer, the travel
    /// bounds and the time plan; the board never sees this. Understands G0–G3 (arcs by I/J or R,
    /// XY plane, linearised), G20/G21, G90/G91, F, and steps over everything else (S, M, T, G4,
    /// offsets, comments). Stops at M2/M30.
    /// </summary>
    public static class GCodeParser
    {
        /// <summary>Rapid rate assumed for time estimates; the machine's own is not known here.</summary>
        public const double RapidMmMin = 5000;
        private const double DefaultFeedMmMin = 1000;
        private const double ArcTolMm = 0.01;

        /// <summary>
        /// Segments of the program. <paramref name="error"/> names the first line that could not be
        /// read (that line is skipped, the rest is still parsed), or is null.
        /// </summary>
        public static List<PathSeg> Parse(string text, out string error)
        {
            error = null;
            var segs = new List<PathSeg>();
            if (text == null) return segs;
            var pos = new double[3];
            // An axis is unknown until the program sets it; moves that change an unknown axis
            // draw nothing, so no line is invented from a made-up start point.
            var known = new bool[3];
            int motion = 0;
            bool inch = false, incremental = false;
            double feed = DefaultFeedMmMin;
            string[] lines = text.Split('\n');
            var words = new Dictionary<char, double>();
            for (int ln = 0; ln < lines.Length; ln++)
            {
                string bad;
                var gs = new List<double>();
                words.Clear();
                if (!Words(lines[ln], words, gs, out bad))
                {
                    if (error == null) error = "line " + (ln + 1) + ": cannot read \"" + bad + "\"";
                    continue;
                }
                double m;
                if (words.TryGetValue('M', out m) && (m == 2 || m == 30)) break;
                bool axisWords = words.ContainsKey('X') || words.ContainsKey('Y') || words.ContainsKey('Z');
                bool skipMove = false;
                foreach (double g in gs)
                {
                    if (g == 0 || g == 1 || g == 2 || g == 3) motion = (int)g;
                    else if (g == 20) inch = true;
                    else if (g == 21) inch = false;
                    else if (g == 90) incremental = false;
                    else if (g == 91) incremental = true;
                    // Machine-coordinate, home and offset-setting words carry axis values that are
                    // not a move in the work frame.
                    else if (g == 53 || g == 28 || g == 30 || g == 10 || g == 92 || g == 4) skipMove = true;
                }
                double u = inch ? Units.MmPerInch : 1;
                double f;
                if (words.TryGetValue('F', out f) && f > 0) feed = f * u;
                if (!axisWords || skipMove) continue;

                var to = new double[3];
                var given = new bool[3];
                string axes = "XYZ";
                for (int a = 0; a < 3; a++)
                {
                    double v;
                    given[a] = words.TryGetValue(axes[a], out v);
                    to[a] = given[a] ? (incremental ? pos[a] + v * u : v * u) : pos[a];
                }
                bool draw = true;
                for (int a = 0; a < 3; a++) if (given[a] && !known[a] && to[a] != pos[a]) draw = false;

                if (draw && (motion == 2 || motion == 3))
                    Arc(segs, pos, to, words, u, motion == 3, feed, ln);
                else if (draw)
                    Add(segs, motion == 0, pos, to, feed, ln);
                for (int a = 0; a < 3; a++) { pos[a] = to[a]; if (given[a]) known[a] = true; }
            }
            return segs;
        }

        private static void Add(List<PathSeg> segs, bool rapid, double[] a, double[] b, double feed, int line)
        {
            double dx = b[0] - a[0], dy = b[1] - a[1], dz = b[2] - a[2];
            double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (len < 1e-9) return;
            segs.Add(new PathSeg(rapid, a[0], a[1], a[2], b[0], b[1], b[2], line, len / (rapid ? RapidMmMin : feed) * 60));
        }

        /// <summary>Arc in the XY plane (helical in Z) as chords within ArcTolMm. A full circle when the end is the start.</summary>
        private static void Arc(List<PathSeg> segs, double[] from, double[] to, Dictionary<char, double> words, double u, bool ccw, double feed, int line)
        {
            double cx, cy, i, j, r;
            if (words.TryGetValue('R', out r))
            {
                r *= u;
                double dx = to[0] - from[0], dy = to[1] - from[1], d = Math.Sqrt(dx * dx + dy * dy);
                if (d < 1e-9 || Math.Abs(r) < d / 2 - 1e-6) { Add(segs, false, from, to, feed, line); return; }
                double h = Math.Sqrt(Math.Max(0, r * r - d * d / 4));
                // The centre is left of the chord for a CCW minor arc; a negative R asks for the major one.
                double side = (ccw ? 1 : -1) * (r < 0 ? -1 : 1);
                cx = from[0] + dx / 2 - dy / d * h * side;
                cy = from[1] + dy / 2 + dx / d * h * side;
            }
            else
            {
                words.TryGetValue('I', out i);
                words.TryGetValue('J', out j);
                cx = from[0] + i * u;
                cy = from[1] + j * u;
            }
            double r0 = Math.Sqrt((from[0] - cx) * (from[0] - cx) + (from[1] - cy) * (from[1] - cy));
            if (r0 < 1e-9) { Add(segs, false, from, to, feed, line); return; }
            double a0 = Math.Atan2(from[1] - cy, from[0] - cx), a1 = Math.Atan2(to[1] - cy, to[0] - cx);
            double sweep = a1 - a0;
            if (ccw && sweep <= 1e-9) sweep += 2 * Math.PI;
            if (!ccw && sweep >= -1e-9) sweep -= 2 * Math.PI;
            double step = r0 > ArcTolMm ? 2 * Math.Acos(1 - ArcTolMm / r0) : Math.PI / 4;
            int n = Math.Max(1, Math.Min(2000, (int)Math.Ceiling(Math.Abs(sweep) / Math.Min(step, Math.PI / 18))));
            var p = new double[] { from[0], from[1], from[2] };
            for (int k = 1; k <= n; k++)
            {
                double a = a0 + sweep * k / n;
                var q = k == n ? new[] { to[0], to[1], to[2] } : new[] { cx + r0 * Math.Cos(a), cy + r0 * Math.Sin(a), from[2] + (to[2] - from[2]) * k / n };
                Add(segs, false, p, q, feed, line);
                p = q;
            }
        }

        /// <summary>Splits a line into letter→number words (G words kept in order); comments and % dropped.</summary>
        private static bool Words(string line, Dictionary<char, double> words, List<double> gs, out string bad)
        {
            bad = null;
            int i = 0, n = line.Length;
            while (i < n)
            {
                char c = line[i];
                if (c == '(') { int e = line.IndexOf(')', i); i = e < 0 ? n : e + 1; continue; }
                if (c == ';') break;
                if (char.IsWhiteSpace(c) || c == '%') { i++; continue; }
                if (!char.IsLetter(c)) { bad = line.Trim(); return false; }
                char letter = char.ToUpperInvariant(c);
                i++;
                while (i < n && char.IsWhiteSpace(line[i])) i++;
                int st = i;
                while (i < n && (char.IsDigit(line[i]) || line[i] == '.' || line[i] == '-' || line[i] == '+')) i++;
                double v;
                if (!double.TryParse(line.Substring(st, i - st), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                {
                    bad = line.Trim();
                    return false;
                }
                if (letter == 'G') gs.Add(v);
                else words[letter] = v;
            }
            return true;
        }
    }
}
