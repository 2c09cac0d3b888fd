/*
 * Generates surfacing G-code for a rectangle and stores reusable part definitions as small text
 * files. Generate validates the parameters and rotates the rectangle's corners into a raster
 * frame, with u along the cutting direction and v across it. It lays out rows spaced by stepover,
 * writes each depth pass as alternating-direction rows joined by straight or arc links, and
 * reverses the row order between passes. It returns the program with the pass count, cut length
 * and a time estimate. QuickPartsLibrary saves entries as key=value .qpart files named from a
 * sanitised part name, and lists them by parsing each file through Load, which drops incomplete
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace TorveFen.GCode
{
    public static class Surfacing
    {
        public class Params
        {
            /// <summary>Rectangle size (X × Y), local axes.</summary>
            public double WidthMm = 300, HeightMm = 300;
            /// <summary>Cutter diameter — for the stepover coverage.</summary>
            public double ToolDiaMm = 25;
            /// <summary>Material to remove off the TOP of the stock.</summary>
            public double RemoveMm = 0.5;
            /// <summary>Maximum depth per pass; the removal is split into even passes.</summary>
            public double MaxStepdownMm = 0.5;
            /// <summary>Raster angle, degrees (0 = along local X).</summary>
            public double AngleDeg = 0;
            /// <summary>Raster stepover; 0 = AUTO (0.8 × tool dia). Capped at 0.95 × tool dia.</summary>
            public double StepoverMm = 0;
            /// <summary>Spoilboard resurface: Z0 = current bed top and the cuts go below it. Otherwise Z0 = stock bottom and the top surface is at STOCK THICKNESS above Z0.</summary>
            public bool SpoilboardMode = false;
            /// <summary>Safe Z above the surface (normal) / above Z0 (spoilboard).</summary>
            public double SafeZMm = 5;
            public double SpindleRpm = 0; // 0 = no spindle commands
            public double SpindleSpinupSec = 3;
            /// <summary>Stock thickness (normal mode) — top surface sits here above Z0.</summary>
            public double StockThicknessMm = 18;
            /// <summary>
            /// Feed for rows and links; it is also the basis of the time estimate.
            /// </summary>
            public double FeedMmMin = 3000;
            /// <summary>
            /// Feed used for each Z step-down at the start of a pass.
            /// </summary>
            public double PlungeMmMin = 600;
        }

        /// <summary>
        /// Rejected input returns a GenResult with only Error set. The checks cover size, tool,
        /// removal amount and, per mode, a removal ceiling of 10 mm (spoilboard) or the stock
        /// thickness.
        /// </summary>
        public static QuickParts.GenResult Generate(Params p)
        {
            var c = CultureInfo.InvariantCulture;
            if (p.WidthMm < 1 || p.HeightMm < 1) return new QuickParts.GenResult { Error = "surface rectangle is smaller than 1 mm" };
            if (p.ToolDiaMm < 0.5) return new QuickParts.GenResult { Error = "tool diameter is required for surfacing (stepover coverage)" };
            if (p.RemoveMm < 0.005) return new QuickParts.GenResult { Error = "nothing to remove — set how much to take off the top" };
            if (p.SpoilboardMode && p.RemoveMm > 10) return new QuickParts.GenResult { Error = "spoilboard skim over 10 mm — that is not a resurface, check the value" };
            if (!p.SpoilboardMode && p.RemoveMm > p.StockThicknessMm) return new QuickParts.GenResult { Error = "removing more than the whole stock thickness" };

            double r = p.ToolDiaMm / 2.0;
            // A stepover of 0.01 or less means auto, 0.8 × tool dia. Anything over 0.95 × dia is
            // capped so adjacent rows still overlap, and the header notes the cap. Example: a 25
            // mm tool gives 20 mm in auto, and a requested 24 mm becomes 23.75.
            double stepover = p.StepoverMm > 0.01 ? p.StepoverMm : p.ToolDiaMm * 0.8;
            bool stepCapped = stepover > p.ToolDiaMm * 0.95;
            if (stepCapped) stepover = p.ToolDiaMm * 0.95;

            // Splits the removal into equal passes no deeper than the stepdown: 1.2 mm at 0.5 max
            // gives ceil(2.4) = 3 passes of 0.4 mm. The 0.01 floor keeps a zero stepdown from
            // dividing by zero.
            int passes = Math.Max(1, (int)Math.Ceiling(p.RemoveMm / Math.Max(0.01, p.MaxStepdownMm)));
            // In spoilboard mode the surface is Z0 itself; otherwise the top sits at the stock
            // thickness. Safe Z is at least 1 mm above that surface.
            double thickness = p.SpoilboardMode ? 0 : Math.Max(0, p.StockThicknessMm);
            double topZ = thickness + Math.Max(1, p.SafeZMm);
            double ang = p.AngleDeg * Math.PI / 180.0;
            // (ux,uy) is the raster direction and (vx,vy) its perpendicular. Together they rotate
            // machine XY into the (u,v) frame, and M below applies the inverse.
            double ux = Math.Cos(ang), uy = Math.Sin(ang), vx = -Math.Sin(ang), vy = Math.Cos(ang);

            // corners in (u,v) space; bounding box gives the raster extent
            double[] cu = { 0, p.WidthMm, p.WidthMm, 0 }, cv = { 0, 0, p.HeightMm, p.HeightMm };
            var pu = new double[4]; var pv = new double[4];
            double uMin = double.MaxValue, uMax = double.MinValue, vMin = double.MaxValue, vMax = double.MinValue;
            for (int i = 0; i < 4; i++)
            {
                pu[i] = cu[i] * ux + cv[i] * uy;   // u = x*cosθ + y*sinθ
                pv[i] = cu[i] * vx + cv[i] * vy;   // v = -x*sinθ + y*cosθ
                if (pu[i] < uMin) uMin = pu[i]; if (pu[i] > uMax) uMax = pu[i];
                if (pv[i] < vMin) vMin = pv[i]; if (pv[i] > vMax) vMax = pv[i];
            }

            // In normal mode rows start and end r + 2 mm past the stock, for example 14.5 mm with
            // a 25 mm tool, so the cutter is clear of the material at every turn. Spoilboard rows
            // stop at the rectangle edge.
            double lead = p.SpoilboardMode ? 0 : (r + 2.0); // link/entry margin beyond the stock edge

            // spanAtV — polygon (stock) edge crossings at constant v: [u left, u right]
            Func<double, double[]> spanAtV = (vv) =>
            {
                // Intersects the line v = vv with each of the four edges. An edge parallel to the
                // line counts only when it lies on the line. The tolerances let a row passing
                // exactly through a corner still hit both adjoining edges. Null means the line
                // misses the rectangle.
                double left = double.MaxValue, right = double.MinValue;
                for (int i = 0; i < 4; i++)
                {
                    int j = (i + 1) % 4;
                    double a = pu[i], av = pv[i], b = pu[j], bv = pv[j];
                    if (Math.Abs(bv - av) < 1e-12)
                    {
                        if (Math.Abs(vv - av) < 1e-9) { left = Math.Min(left, Math.Min(a, b)); right = Math.Max(right, Math.Max(a, b)); }
                        continue;
                    }
                    double t = (vv - av) / (bv - av);
                    if (t < -1e-9 || t > 1.000000001) continue;
                    double cc = a + (b - a) * t;
                    left = Math.Min(left, cc); right = Math.Max(right, cc);
                }
                return left <= right ? new[] { left, right } : null;
            };

            // bandSpan — stock u-extent over the whole cutter width (v-r .. v+r), so the lead also clears slanted edges
            Func<double, double[]> bandSpan = (vv) =>
            {
                // Spoilboard mode has no lead, so it uses the plain centre-line span. Otherwise
                // the span is widened to the edges at v±r and to any corner inside that band, so
                // on a rotated rectangle the lead is measured from the widest stock the cutter
                // sweeps.
                double[] s = spanAtV(vv);
                if (s == null || p.SpoilboardMode) return s;
                double left = s[0], right = s[1];
                foreach (double vb in new[] { vv - r, vv + r })
                {
                    var e = spanAtV(vb);
                    if (e != null) { left = Math.Min(left, e[0]); right = Math.Max(right, e[1]); }
                }
                for (int i = 0; i < 4; i++)
                    if (pv[i] > vv - r && pv[i] < vv + r) { left = Math.Min(left, pu[i]); right = Math.Max(right, pu[i]); }
                return new[] { left, right };
            };

            // raster v rows: keep the tool edge (r) inside the stock (v = vMin+r .. vMax-r), rows spaced by stepover
            double vStart = vMin + r, vEnd = vMax - r;
            int rows;
            double[] vs;
            // When the cutter is as wide as the v-extent, one row down the middle covers it.
            // Otherwise rows run from vMin + r to vMax - r and the last one is clamped to vEnd, so
            // the final gap can be narrower than stepover. Example: 300 mm with a 25 mm tool and
            // 20 mm stepover gives 15 rows at 12.5, 32.5 … 272.5, 287.5.
            if (vEnd <= vStart + 0.01) { rows = 1; vs = new[] { (vMin + vMax) / 2.0 }; }
            else
            {
                // The 1e-9 stops an exact multiple of stepover from gaining an extra row through
                // rounding.
                rows = 1 + (int)Math.Ceiling((vEnd - vStart) / stepover - 1e-9);
                vs = new double[rows];
                for (int k = 0; k < rows; k++) vs[k] = Math.Min(vEnd, vStart + k * stepover);
                vs[rows - 1] = vEnd;
            }

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("%");
            sb.AppendLine("(TorveFen " + (p.SpoilboardMode ? "SPOILBOARD resurface" : "surfacing") + " — " + p.WidthMm.ToString("0.#", c) + " x " + p.HeightMm.ToString("0.#", c) + " mm, remove " + p.RemoveMm.ToString("0.###", c) + " mm in " + passes + " even pass" + (passes == 1 ? "" : "es") + ")");
            sb.AppendLine("(tool dia " + p.ToolDiaMm.ToString("0.#", c) + " mm, stepover " + stepover.ToString("0.##", c) + " mm" + (stepCapped ? " — capped below the tool dia" : "") + ", angle " + p.AngleDeg.ToString("0.#", c) + " deg)");
            sb.AppendLine(p.SpoilboardMode
                ? "(SPOILBOARD: Z0 = CURRENT bed top; cuts to Z-" + p.RemoveMm.ToString("0.##", c) + " — lower or disable the BED-GUARD floor for this run, re-zero Z after)"
                : "(origin: work zero = rectangle LOWER-LEFT; Z0 = stock BOTTOM/bed; top Z" + thickness.ToString("0.##", c) + " -> Z" + (thickness - p.RemoveMm).ToString("0.##", c) + ")");
            sb.AppendLine("(links and plunges stay beyond the stock edge — nothing enters the material vertically)");
            sb.AppendLine("G21 G90 G94");                                            // metric, absolute, mm/min
            if (p.SpindleRpm > 0)
            {
                sb.AppendLine("(spindle: AUTO S" + p.SpindleRpm.ToString("0", c) + " M3 + spin-up dwell; M5 at end)");
                sb.AppendLine("S" + p.SpindleRpm.ToString("0", c) + " M3");
                // Dwells for SpindleSpinupSec before the first move; values of 0.01 or less skip
                // the dwell.
                if (p.SpindleSpinupSec > 0.01) sb.AppendLine("G4 P" + p.SpindleSpinupSec.ToString("0.#", c));
            }
            sb.AppendLine("G0 Z" + F(topZ));

            // machine coords from rotated (u,v)
            Func<double, double, string> M = (qu, qv) => "X" + F(qu * ux + qv * vx) + " Y" + F(qu * uy + qv * vy);

            double cutLen = 0;
            bool dirPos = true;
            // The rapid goes to the lead-in point of the first row at safe height. If that row
            // misses the stock, the whole u-extent is used instead.
            double[] firstSpan = bandSpan(vs[0]) ?? new[] { uMin, uMax };
            sb.AppendLine("G0 " + M(firstSpan[0] - lead, vs[0]));

            for (int k = 0; k < passes; k++)
            {
                // Pass k cuts down to its share of the removal: with thickness 18 and 1.2 mm
                // removed in 3 passes, Z is 17.6, 17.2 and 16.8. Each later pass plunges where the
                // previous pass's last row ended, which is past the stock edge in normal mode.
                double z = thickness - p.RemoveMm * (k + 1) / passes;
                sb.AppendLine("G1 Z" + F(z) + " F" + F(p.PlungeMmMin));
                sb.AppendLine("F" + F(p.FeedMmMin));

                // prev holds the previous row's span so the link knows where that row ended. It is
                // reset each pass, so the first row of a pass gets no link.
                double[] prev = null;
                for (int j = 0; j < rows; j++)
                {
                    double v = vs[j];
                    var span = bandSpan(v);
                    if (span == null) continue;
                    double lo = span[0] - lead, hi = span[1] + lead;
                    if (j > 0 && prev != null)
                    {
                        double vPrev = vs[j - 1];
                        double dv = v - vPrev;
                        // dirPos already describes the coming row, so the previous row ran the
                        // other way. That row ended at its low end minus lead when dirPos is true,
                        // and at its high end plus lead otherwise.
                        double wStart = dirPos ? prev[0] - lead : prev[1] + lead;
                        double wEnd = dirPos ? lo : hi;

                        // Rows closer than 0.01 mm apart get a straight move, which also keeps the
                        // arc formulas from dividing by dv.
                        if (Math.Abs(dv) < 0.01) { sb.AppendLine("G1 " + M(wEnd, v)); }
                        else if (p.SpoilboardMode)
                        {
                            // spoilboard: simple straight link
                            sb.AppendLine("G1 " + M(wEnd, v));
                            cutLen += Math.Abs(dv);
                        }
                        else if (Math.Abs(wEnd - wStart) < 0.5)
                        {
                            // rows end at the same u: semicircle link, centre midway between the rows
                            double wSame = wStart;
                            // When both row ends share the same u, a circle of diameter |dv| joins
                            // them. The start, end and centre are converted to machine XY for the
                            // arc words.
                            double sxW = wSame * ux + vPrev * vx, syW = wSame * uy + vPrev * vy;    // start
                            double exW = wSame * ux + v * vx, eyW = wSame * uy + v * vy;            // end on the next row
                            double cux = wSame * ux + (vPrev + dv / 2) * vx;                       // centre, mid-step
                            double cuy = wSame * uy + (vPrev + dv / 2) * vy;
                            double cwx = (dirPos ? -1 : 1) * ux, cwy = (dirPos ? -1 : 1) * uy;     // travel direction at the start
                            bool ccw = (cwx * (cuy - syW) - cwy * (cux - sxW)) > 0;
                            sb.AppendLine((ccw ? "G3 " : "G2 ") + "X" + F(exW) + " Y" + F(eyW) + " I" + F4(cux - sxW) + " J" + F4(cuy - syW));
                            // Half the circumference of a circle of diameter |dv|.
                            cutLen += Math.PI * Math.Abs(dv) / 2;
                        }
                        else
                        {
                            // rows end at different u: arc link, two candidate centres, the shorter sweep wins
                            double dx = wEnd - wStart;
                            // Radius of a circle that is tangent to the u direction at one end
                            // point and passes through the other. Example: dx = 10 and dv = 20
                            // give R = (100 + 400) / 40 = 12.5.
                            double R = (dx * dx + dv * dv) / (2 * Math.Abs(dv));
                            double sxW = wStart * ux + vPrev * vx, syW = wStart * uy + vPrev * vy;
                            double exW = wEnd * ux + v * vx, eyW = wEnd * uy + v * vy;
                            double vA = v - Math.Sign(dv) * R;              // centre A: beside the end point
                            double vB = vPrev + Math.Sign(dv) * R;          // centre B: beside the start point
                            double aCx = wEnd * ux + vA * vx, aCy = wEnd * uy + vA * vy;
                            double bCx = wStart * ux + vB * vx, bCy = wStart * uy + vB * vy;
                            double tx = (dirPos ? 1 : -1) * ux, ty = (dirPos ? 1 : -1) * uy;   // travel direction of the next row
                            // Each direction comes from the cross product of the tangent at the
                            // tangency point with the vector to the centre. A is tangent at the
                            // end, along the next row's travel. B is tangent at the start, along
                            // the previous row's travel (the negated tx, ty).
                            bool ccwA = tx * (aCy - eyW) + ty * (exW - aCx) > 0;
                            bool ccwB = -tx * (bCy - syW) + -ty * (sxW - bCx) > 0;
                            Func<double, double, bool, double> sweep = (cX, cY, ccwDir) =>
                            {
                                // Measures the angle travelled from start to end in the chosen
                                // direction, normalised into 0..2π.
                                double a0 = Math.Atan2(syW - cY, sxW - cX);
                                double a1 = Math.Atan2(eyW - cY, exW - cX);
                                double d = ccwDir ? a1 - a0 : a0 - a1;
                                while (d < 0) d += Math.PI * 2;
                                return d;
                            };
                            double sweepA = sweep(aCx, aCy, ccwA);
                            double sweepB = sweep(bCx, bCy, ccwB);
                            bool useA = sweepA <= sweepB;
                            double arcSweep = useA ? sweepA : sweepB;
                            // A near-straight arc (R over 20 × |dv|) or one sweeping more than a
                            // half turn is replaced with a straight move. In the 12.5 mm example,
                            // R is far below the 400 mm limit.
                            if (R > 20 * Math.Abs(dv) || arcSweep > Math.PI + 1e-6)
                            {
                                // arc too flat or too long: straight link
                                sb.AppendLine("G1 " + M(wEnd, v));
                                cutLen += Math.Sqrt(dv * dv + dx * dx);
                            }
                            else
                            {
                                double centreX = useA ? aCx : bCx;
                                double centreY = useA ? aCy : bCy;
                                bool arcCCW = useA ? ccwA : ccwB;
                                sb.AppendLine((arcCCW ? "G3 " : "G2 ") + "X" + F(exW) + " Y" + F(eyW) + " I" + F4(centreX - sxW) + " J" + F4(centreY - syW));
                                // Arc length is the radius times the swept angle.
                                cutLen += R * arcSweep;
                            }
                        }
                    }
                    // Each row cuts from the current point to the far end and adds its full
                    // lead-to-lead length to cutLen; dirPos then flips for the next row.
                    sb.AppendLine("G1 " + M(dirPos ? hi : lo, v));
                    cutLen += (hi - lo);
                    dirPos = !dirPos;
                    prev = span;
                }
                // Reversing the row order makes the next pass start at the row this pass ended on
                // and work back across the stock. It is skipped after the last pass.
                if (k < passes - 1) { Array.Reverse(vs); }
            }

            sb.AppendLine("G0 Z" + F(topZ));
            if (p.SpindleRpm > 0) sb.AppendLine("M5");
            sb.AppendLine("M2");
            sb.AppendLine("%");
            // EstMinutes divides the accumulated row and link length by the feed and adds 0.1 min;
            // plunges and rapids aren't counted. Example: 30,000 mm at 3000 mm/min gives 10.1
            // minutes.
            return new QuickParts.GenResult
            {
                GCode = sb.ToString(),
                Passes = passes,
                CutLengthMm = cutLen,
                EstMinutes = cutLen / Math.Max(1, p.FeedMmMin) + 0.1
            };
        }

        /// <summary>
        /// The invariant culture keeps a '.' decimal separator. F writes up to three decimals; F4
        /// writes up to four for arc centre offsets.
        /// </summary>
        private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        private static string F4(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);
    }

    // ------------------------------------------------------------ library

    /// <summary>Reusable parts: parametric rectangles, and imports that keep a link to their source file.</summary>
    public class QuickPartsLibrary
    {
        /// <summary>
        /// One saved part. File is the .qpart path the entry was loaded from or written to, and
        /// Delete relies on it.
        /// </summary>
        public class Entry
        {
            public string Name = "";
            public string Type = "RECT";       // RECT | DXF
            public double Wmm, Hmm;
            public string DxfPath = "";        // DXF type: source file
            /// <summary>
            /// Saved is local time at writing. An entry without a readable Saved keeps the default
            /// DateTime and sorts last in List.
            /// </summary>
            public DateTime Saved;
            public string File = "";
        }

        public const string TypeRect = "RECT", TypeDxf = "DXF";

        private readonly string _dir;
        public QuickPartsLibrary(string dir) { _dir = dir; }
        public string Dir => _dir;

        /// <summary>
        /// Loads each .qpart file in the folder, skipping those Load rejects, and sorts the result
        /// newest first. A missing folder gives an empty list, and an exception ends the listing
        /// with whatever had been gathered.
        /// </summary>
        public List<Entry> List()
        {
            var r = new List<Entry>();
            try
            {
                if (!Directory.Exists(_dir)) return r;
                foreach (string f in Directory.GetFiles(_dir, "*.qpart"))
                {
                    var e = Load(f);
                    if (e != null) r.Add(e);
                }
                r.Sort((a, b) => b.Saved.CompareTo(a.Saved)); // newest first
            }
            catch { }
            return r;
        }

        /// <summary>
        /// Writes the entry to Dir/&lt;sanitised name&gt;.qpart and replaces any file already
        /// there, so names that sanitise alike share one file. Returns null with error set for an
        /// empty name or any I/O failure. Any type other than DXF is stored as RECT, and DxfPath is
        /// written only when set.
        /// </summary>
        public Entry Save(string name, string type, double wmm, double hmm, string dxfPath, out string error)
        {
            error = null;
            var c = CultureInfo.InvariantCulture;
            string nm = (name ?? "").Trim();
            if (nm.Length == 0) { error = "The part needs a name."; return null; }
            try
            {
                Directory.CreateDirectory(_dir);
                string safe = Sanitize(nm);
                string path = Path.Combine(_dir, safe + ".qpart");
                var e = new Entry { Name = nm, Type = type == TypeDxf ? TypeDxf : TypeRect,
                    Wmm = wmm, Hmm = hmm, DxfPath = dxfPath ?? "", Saved = DateTime.Now, File = path };
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("# TorveFen Quick-Parts library entry");
                sb.AppendLine("Name=" + e.Name);
                sb.AppendLine("Type=" + e.Type);
                sb.AppendLine("Wmm=" + e.Wmm.ToString("0.###", c));
                sb.AppendLine("Hmm=" + e.Hmm.ToString("0.###", c));
                if (e.DxfPath.Length > 0) sb.AppendLine("DxfPath=" + e.DxfPath);
                // This format has to match the one Load parses exactly, or the timestamp is
                // dropped when the file is read back.
                sb.AppendLine("Saved=" + e.Saved.ToString("yyyy-MM-dd HH:mm:ss", c));
                File.WriteAllText(path, sb.ToString());
                return e;
            }
            catch (Exception ex) { error = ex.Message; return null; }
        }

        /// <summary>
        /// A file that is already gone still counts as deleted. A null entry or an empty path
        /// returns false, and so does an I/O error, which also sets the message.
        /// </summary>
        public bool Delete(Entry e, out string error)
        {
            error = null;
            if (e == null || e.File.Length == 0) { error = "Nothing to delete."; return false; }
            try { if (File.Exists(e.File)) File.Delete(e.File); return true; }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>
        /// Parses key=value lines with case-insensitive keys, skipping blank lines, # lines,
        /// unknown keys and unparseable numbers; the last readable value of a repeated key wins.
        /// Returns null if the file can't be read, has no name, or is a RECT without positive sizes
        /// or a DXF without a source path.
        /// </summary>
        public static Entry Load(string file)
        {
            var c = CultureInfo.InvariantCulture;
            try
            {
                var e = new Entry { File = file };
                foreach (string raw in File.ReadAllLines(file))
                {
                    string l = raw.Trim();
                    if (l.Length == 0 || l.StartsWith("#")) continue;
                    int i = l.IndexOf('=');
                    // Lines without '=' or with an empty key are skipped. Only the first '='
                    // splits, so a value may itself contain '='.
                    if (i <= 0) continue;
                    string k = l.Substring(0, i).Trim(), v = l.Substring(i + 1).Trim();
                    if (k.Equals("Name", StringComparison.OrdinalIgnoreCase)) e.Name = v;
                    else if (k.Equals("Type", StringComparison.OrdinalIgnoreCase)) e.Type = v.Equals(TypeDxf, StringComparison.OrdinalIgnoreCase) ? TypeDxf : TypeRect;
                    else if (k.Equals("Wmm", StringComparison.OrdinalIgnoreCase) && double.TryParse(v, NumberStyles.Float, c, out double wv)) e.Wmm = wv;
                    else if (k.Equals("Hmm", StringComparison.OrdinalIgnoreCase) && double.TryParse(v, NumberStyles.Float, c, out double hv)) e.Hmm = hv;
                    else if (k.Equals("DxfPath", StringComparison.OrdinalIgnoreCase)) e.DxfPath = v;
                    else if (k.Equals("Saved", StringComparison.OrdinalIgnoreCase) && DateTime.TryParseExact(v, "yyyy-MM-dd HH:mm:ss", c, DateTimeStyles.None, out DateTime dv)) e.Saved = dv;
                }
                if (e.Name.Length == 0) return null;
                if (e.Type == TypeRect && (e.Wmm <= 0 || e.Hmm <= 0)) return null;
                if (e.Type == TypeDxf && e.DxfPath.Length == 0) return null;
                return e;
            }
            catch { return null; }
        }

        /// <summary>
        /// Keeps letters, digits, '-', '_' and '.', and replaces everything else with '_'. It then
        /// trims underscores from both ends and caps the name at 60 characters; an empty result
        /// becomes "part". Example: "Shelf 40/2" becomes Shelf_40_2, and "***" becomes part.
        /// </summary>
        private static string Sanitize(string name)
        {
            var sb = new System.Text.StringBuilder(name.Length);
            foreach (char ch in name) sb.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' || ch == '.' ? ch : '_');
            string s = sb.ToString().Trim('_');
            if (s.Length == 0) s = "part";
            if (s.Length > 60) s = s.Substring(0, 60);
            return s;
        }
    }
}
