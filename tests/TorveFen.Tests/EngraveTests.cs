/*
 * Checks the engraving pipeline from artwork to G-code: font outlines, DXF, SVG and picture input,
 * the EngraveCam, OffsetLoop, ArcEmit and PhotoCarve generators, and GCodeParser. The parser reads
 * the generated programs back so the tests can check the positions, depths and times of the actual
 * moves. Input files go to unique temp paths and are deleted in finally blocks. The last two tests
 * drive EngraveForm itself: Click raises control clicks by reflection, and Driver timers act on
 * modal dialogs from inside their loops while the blocking click waits. HelmDialog.Mirror is
 * hooked to read dialog text and cleared afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using TorveFen.Controls;
using TorveFen.Engrave;
using TorveFen.GCode;
using Xunit;
using static TorveFen.GCode.QuickParts;

namespace TorveFen.Tests
{
    public class EngraveTests
    {
        private static string Temp(string ext)
        {
            // A new GUID per call, so repeated or parallel runs do not share a file.
            return Path.Combine(Path.GetTempPath(), "engrave-test-" + Guid.NewGuid().ToString("N") + ext);
        }

        private static string InstalledFont()
        {
            string[] fams = TextArt.InstalledFamilies();
            // Prefers DejaVu Sans when present, otherwise the first family listed; fams[0] throws
            // if no family is installed.
            return fams.FirstOrDefault(f => f == "DejaVu Sans") ?? fams[0];
        }

        private static ArtPath Ring(bool closed, params double[] xy)
        {
            var p = new ArtPath { Closed = closed };
            // Coordinates arrive as flat x, y pairs, so the array length must be even.
            for (int i = 0; i < xy.Length; i += 2) p.Points.Add(new Pt(xy[i], xy[i + 1]));
            return p;
        }

        /// <summary>A 30 × 20 mm plate with a 10 × 6 mm window, lower-left at the origin.</summary>
        private static Artwork Plate()
        {
            var art = new Artwork { Name = "plate" };
            art.Paths.Add(Ring(true, 0, 0, 30, 0, 30, 20, 0, 20));
            art.Paths.Add(Ring(true, 10, 7, 20, 7, 20, 13, 10, 13));
            // The bounds checks in the CAM tests assume the plate keeps its 0..30 × 0..20 extent
            // after Normalize.
            art.Normalize();
            return art;
        }

        [Fact]
        public void TextArt_OutlinesTextInAnInstalledFontAndRefusesEmptyText()
        {
            TextArt.Result r = TextArt.Build("Hello 8", InstalledFont(), 20, false, false);
            Assert.Null(r.Error);
            Assert.True(r.Art.ClosedCount >= 7);                       // H e l l o 8 plus counters
            Assert.Equal(0, r.Art.OpenCount);
            Assert.InRange(r.Art.Height, 19, 24);                      // capital H is 20 mm; l rises a little above
            Assert.True(r.Art.Width > 60);
            Assert.Equal(0, r.Art.Paths.Min(p => p.MinX), 6);          // normalised to work zero
            // Spaces and line breaks alone count as empty text.
            Assert.Equal("Type the text first.", TextArt.Build("  \r\n", InstalledFont(), 20, false, false).Error);
        }

        private static string Dxf(string units, params string[] entities)
        {
            var sb = new StringBuilder();
            // A minimal DXF: a HEADER holding $INSUNITS (group 70; in the DXF standard 4 is
            // millimetres and 1 is inches) and an ENTITIES section the callers fill. Each group
            // code and its value sit on separate lines.
            sb.Append("0\nSECTION\n2\nHEADER\n9\n$INSUNITS\n70\n").Append(units).Append("\n0\nENDSEC\n0\nSECTION\n2\nENTITIES\n");
            foreach (string e in entities) sb.Append(e);
            sb.Append("0\nENDSEC\n0\nEOF\n");
            string path = Temp(".dxf");
            File.WriteAllText(path, sb.ToString());
            return path;
        }

        private static string Line(double x0, double y0, double x1, double y1)
        {
            // Invariant formatting keeps the decimal point a '.' under any culture; groups 10/20
            // are the start x/y, 11/21 the end x/y, and 8 the layer.
            return FormattableString.Invariant($"0\nLINE\n8\n0\n10\n{x0}\n20\n{y0}\n11\n{x1}\n21\n{y1}\n");
        }

        [Fact]
        public void Dxf_LinesAndAnArcChainIntoOneClosedLoop_OpenOrEmptyFilesAreRefused()
        {
            // Three sides of a 40 × 20 box (one drawn backwards) capped by a half circle of radius 20.
            const string arc = "0\nARC\n8\n0\n10\n20\n20\n20\n40\n20\n50\n0\n51\n180\n";
            // The arc has centre (20, 20), radius 20 and runs from 0° to 180°, i.e. from (40, 20)
            // over the top to (0, 20), which closes the chain; the TEXT entity must be skipped and
            // reported.
            string path = Dxf("4", Line(0, 0, 40, 0), Line(40, 20, 40, 0), Line(0, 20, 0, 0), arc, "0\nTEXT\n8\n0\n1\nhi\n");
            // Without the left side the chain ends at (0, 20) and (0, 0) without meeting.
            string open = Dxf("4", Line(0, 0, 40, 0), Line(40, 0, 40, 20), arc);
            string empty = Temp(".dxf");
            File.WriteAllText(empty, "");
            try
            {
                DxfResult r = ParseDxf(path, 5);
                Assert.Null(r.Error);
                Loop loop = Assert.Single(r.Part.Loops);
                // A closed loop repeats its first point at the end.
                Assert.Equal(loop.Points[0], loop.Points[loop.Points.Count - 1]);
                Assert.Equal(40, r.Part.Width, 3);
                // 20 for the box plus 20 for the arc's rise above it.
                Assert.Equal(40, r.Part.Height, 3);
                // The box gives 40 × 20 = 800, and half a circle of radius 20 gives π·400/2 = 200π
                // ≈ 628, about 1428 in all. Precision 0 compares whole units, and Abs ignores the
                // winding.
                Assert.Equal(40 * 20 + Math.PI * 200, Math.Abs(SignedArea(loop.Points)), 0);
                Assert.Equal("skipped 1 TEXT", r.Skipped);

                Assert.Contains("not closed", ParseDxf(open, 5).Error);
                Assert.Contains("no outline", ParseDxf(empty, 5).Error);
            }
            finally { File.Delete(path); File.Delete(open); File.Delete(empty); }
        }

        [Fact]
        public void Dxf_BulgedPolylineInInchesBecomesACircleInMm()
        {
            // Two half-circle bulges between (0,0) and (1,0): a 1-inch circle.
            string path = Dxf("1", "0\nLWPOLYLINE\n8\n0\n90\n2\n70\n1\n10\n0\n20\n0\n42\n1\n10\n1\n20\n0\n42\n1\n");
            try
            {
                // In the polyline, group 90 gives two vertices, 70 value 1 closes it, and each 42
                // bulge of 1 turns its segment into a half circle.
                DxfResult r = ParseDxf(path, 5);
                Assert.Null(r.Error);
                Assert.Equal(25.4, r.Part.Width, 2);
                Assert.Equal(25.4, r.Part.Height, 2);
                // The flattened circle is a polygon inside the true one, so its area is just under
                // π·12.7² ≈ 506.7 mm²; down to 0.5 % less is allowed.
                Assert.InRange(Math.Abs(SignedArea(r.Part.Loops[0].Points)), Math.PI * 12.7 * 12.7 * 0.995, Math.PI * 12.7 * 12.7);
            }
            finally { File.Delete(path); }
        }

        private static EngraveCam.Params Cam(string mode)
        {
            // Shared settings: 10 mm stock, 5 mm safe height, 1 mm depth in 0.5 mm steps, a 2 mm
            // tool (radius 1, which the outline test relies on) and V carving at most 2 deep.
            return new EngraveCam.Params
            {
                Mode = mode, DepthMm = 1, StepdownMm = 0.5, StockThicknessMm = 10, SafeZMm = 5,
                ToolDiaMm = 2, StepoverFrac = 0.45, VAngleDeg = 60, VMaxDepthMm = 2, OutlineSide = 1, SpindleRpm = 12000
            };
        }

        [Fact]
        public void EngraveCam_EachModeReadsBackInsideTheArtworkAtTheAskedDepth()
        {
            Artwork art = Plate();
            foreach (string mode in new[] { "CENTERLINE", "OUTLINE", "FILL", "VCARVE" })
            {
                EngraveCam.Result r = EngraveCam.Generate(art, Cam(mode));
                Assert.True(r.Error == null, mode + ": " + r.Error);
                Assert.Contains("S12000 M3", r.GCode);
                string err;
                List<PathSeg> segs = GCodeParser.Parse(r.GCode, out err);
                Assert.Null(err);
                var cuts = segs.Where(s => !s.Rapid).ToList();
                Assert.NotEmpty(cuts);
                // Every end point, rapids included, must stay over the 30 × 20 plate to within 1
                // µm, and between 8 and 15 in Z, with the stock top at 10.
                foreach (PathSeg s in segs)
                {
                    Assert.InRange(s.X1, -1e-3, 30.001);
                    Assert.InRange(s.Y1, -1e-3, 20.001);
                    Assert.InRange(s.Z1, 7.999, 15.001);
                }
                // Both ends of each feed move count, since a plunge ends lower than it starts.
                double deepest = cuts.Min(s => Math.Min(s.Z0, s.Z1));
                Assert.Equal(mode == "VCARVE" ? 8 : 9, deepest, 3);   // V MAX DEPTH 2, else DEPTH 1 below the top at 10
                Assert.Equal(15, segs.Max(s => s.Z1), 3);             // safe Z above the stock top
                Assert.True(r.CutLengthMm > 0 && r.EstMinutes > 0);
            }
            // Only mode, tool and stock are set here; every other parameter keeps its default.
            EngraveCam.Result big = EngraveCam.Generate(art, new EngraveCam.Params { Mode = "FILL", ToolDiaMm = 25, StockThicknessMm = 10 });
            Assert.Contains("too big", big.Error);
            Assert.Null(big.GCode);
        }

        [Fact]
        public void EngraveCam_OutlineSidesOffsetByTheToolRadiusAndCountersTheOtherWay()
        {
            Artwork art = Plate();
            foreach (int side in new[] { 0, 1, 2 })
            {
                EngraveCam.Params p = Cam("OUTLINE");
                p.OutlineSide = side;
                string err;
                var cuts = GCodeParser.Parse(EngraveCam.Generate(art, p).GCode, out err).Where(s => !s.Rapid).ToList();
                // OutlineSide 0 is expected to offset outward by the 1 mm tool radius, 1 inward,
                // and 2 to follow the line, so the plate's outer X edges land at -1..31, 1..29 or
                // 0..30.
                double grow = side == 0 ? 1 : side == 1 ? -1 : 0;
                Assert.Equal(-grow, cuts.Min(s => s.X1), 2);
                Assert.Equal(30 + grow, cuts.Max(s => s.X1), 2);
                // The window's left edge moves the other way: into the window when OUTSIDE.
                Assert.Equal(10 + grow, cuts.Where(s => s.X1 > 5 && s.X1 < 15).Min(s => s.X1), 2);
            }
        }

        [Fact]
        public void EngraveCam_VCarveRefusesCrossingOutlines()
        {
            var bow = new Artwork();
            // Visited in the order (0,0), (10,10), (10,0), (0,10), the first and third edges
            // cross, which makes a bow-tie.
            bow.Paths.Add(Ring(true, 0, 0, 10, 10, 10, 0, 0, 10));
            bow.Normalize();
            Assert.Contains("self-intersects", EngraveCam.Generate(bow, Cam("VCARVE")).Error);

            var touching = new Artwork();
            touching.Paths.Add(Ring(true, 0, 0, 10, 0, 10, 10, 0, 10));
            // The second square spans x 8..18, so its edges cross the first square's right side at
            // x = 10.
            touching.Paths.Add(Ring(true, 8, 2, 18, 2, 18, 8, 8, 8));
            touching.Normalize();
            Assert.Contains("cross each other", EngraveCam.Generate(touching, Cam("VCARVE")).Error);
            // Artwork that holds only one open stroke gives OUTLINE nothing closed to follow, and
            // it reports so.
            Assert.Contains("open strokes only", EngraveCam.Generate(new Artwork { Paths = { Ring(false, 0, 0, 5, 5) } }, Cam("OUTLINE")).Error);
        }

        [Fact]
        public void OffsetLoop_RoundsConvexCornersTrimsReflexOnesAndVanishes()
        {
            var square = new Loop();
            // A counter-clockwise 10 × 10 square, closed by repeating (0, 0).
            foreach (var p in new[] { new Pt(0, 0), new Pt(10, 0), new Pt(10, 10), new Pt(0, 10), new Pt(0, 0) }) square.Points.Add(p);
            string err;
            // Growing by 1: 100 for the square, 4 × 10 × 1 = 40 for the strips along the sides,
            // and four quarter circles of radius 1 = π at the rounded corners, ≈ 143.14.
            Assert.Equal(100 + 40 + Math.PI, SignedArea(OffsetLoop(square, 1, 5, out err).Points), 1);
            // Shrinking by 1 keeps the corners sharp: an 8 × 8 square, exactly 64.
            Assert.Equal(64, SignedArea(OffsetLoop(square, -1, 5, out err).Points), 6);
            // An inset of 5.5 is more than half the 10 mm width, so the loop vanishes: null, with
            // err set.
            Assert.Null(OffsetLoop(square, -5.5, 5, out err));
            Assert.NotNull(err);

            // An L drawn clockwise: the inset keeps the winding and gets a round join at the reflex corner.
            var l = new Loop();
            foreach (var p in new[] { new Pt(0, 0), new Pt(0, 20), new Pt(10, 20), new Pt(10, 10), new Pt(20, 10), new Pt(20, 0), new Pt(0, 0) }) l.Points.Add(p);
            Loop inset = OffsetLoop(l, -2, 5, out err);
            // The arms give x 2..8 by y 2..18 = 96 and x 8..18 by y 2..8 = 60. The reflex corner
            // at (10, 10) adds a 2 × 2 square less a quarter circle of radius 2, 4 − π. The area
            // is negative because the L runs clockwise.
            Assert.Equal(-(96 + 60 + 4 - Math.PI), SignedArea(inset.Points), 1);
            Assert.Equal(inset.Points[0], inset.Points[inset.Points.Count - 1]);
        }

        [Fact]
        public void ArcEmit_FlattenedCircleComesBackAsArcsOnTheSameRadius()
        {
            var pts = new List<Pt>();
            // 73 points every 5° around a radius-10 circle about the origin, counter-clockwise,
            // with the last repeating the first.
            for (int i = 0; i <= 72; i++) pts.Add(new Pt(10 * Math.Cos(i * Math.PI / 36), 10 * Math.Sin(i * Math.PI / 36)));
            var sb = new StringBuilder("G0 X10 Y0 Z0\nG1 F500\n");
            // Points from index 1 onward are emitted, within 0.01; the assertions below expect
            // them shifted by (5, 5).
            ArcEmit.EmitXY(sb, pts, 1, pts.Count, 5, 5, 0.01);
            // The first two lines are the header written above, not output of EmitXY.
            string[] moves = sb.ToString().Split('\n').Skip(2).Where(s => s.Length > 0).ToArray();
            Assert.Equal(2, moves.Length);                                  // two half turns
            // G3 is a counter-clockwise arc, matching the increasing angles.
            Assert.All(moves, m => Assert.StartsWith("G3", m));
            string err;
            // Parsing starts at (15, 5), the first point after the shift, so every arc end must
            // lie 10 from the shifted centre (5, 5).
            List<PathSeg> segs = GCodeParser.Parse("G0 X15 Y5 Z0\n" + string.Join("\n", moves), out err);
            Assert.Null(err);
            Assert.All(segs, s => Assert.Equal(10, Math.Sqrt((s.X1 - 5) * (s.X1 - 5) + (s.Y1 - 5) * (s.Y1 - 5)), 2));
        }

        [Fact]
        public void GCodeParser_ReadsArcsUnitsIncrementsAndStopsAtM2()
        {
            string err;
            // The program has % markers, millimetres (G21) and absolute moves (G90), a plunge with
            // a comment, a clockwise arc, then inches (G20) with incremental moves (G91), M2, and
            // a move after M2 that must not be applied.
            List<PathSeg> segs = GCodeParser.Parse("%\nG21 G90\nG0 X0 Y0 Z5\nG1 Z-1 F600 (plunge)\nG2 X10 Y0 I5 J0\nG20 G91\nG1 X1 ; an inch\nM2\nG1 X100\n%", out err);
            Assert.Null(err);
            Assert.False(segs[0].Rapid);
            Assert.Equal(-1, segs[0].Z1, 6);
            Assert.Equal(0.6, segs[0].Secs, 3);                             // 6 mm at 600 mm/min
            // Arc centre (0 + 5, 0 + 0) = (5, 0), radius 5; going clockwise from (0, 0) to (10, 0)
            // it peaks at y = 5.
            Assert.Equal(5, segs.Where(s => s.Line == 4).Max(s => s.Y1), 1); // clockwise over the top
            PathSeg last = segs[segs.Count - 1];
            // After G20 G91, X1 adds one inch to X = 10, giving 10 + 25.4 = 35.4; the G1 X100
            // after M2 is not applied.
            Assert.Equal(35.4, last.X1, 3);
            Assert.Equal(6, last.Line);
            // A parameter reference such as #1 is not read, and the error gives the line and
            // quotes its text.
            GCodeParser.Parse("G0 X0 Y0 Z0\nG1 X#1\nG1 X5", out err);
            Assert.Equal("line 2: cannot read \"G1 X#1\"", err);
        }

        [Fact]
        public void Svg_ShapesAndPathsBecomeMmArtworkWithYUp()
        {
            string path = Temp(".svg");
            // The viewBox is 200 units over 100 mm, so 1 unit is 0.5 mm; the rect sits in a group
            // translated by (20, 10).
            File.WriteAllText(path,
                "<svg xmlns='http://www.w3.org/2000/svg' width='100mm' height='50mm' viewBox='0 0 200 100'>" +
                "<g transform='translate(20,10)'><rect x='0' y='0' width='40' height='20'/></g>" +
                "<path d='M100 20 h20 a10 10 0 0 1 0 20 h-20 z M150 10 l10 0'/>" +
                "<text x='5' y='5'>hi</text></svg>");
            try
            {
                SvgImport.Result r = SvgImport.Load(path);
                Assert.Null(r.Error);
                Assert.Equal("skipped 1 text", r.Skipped);
                // The rect and the path's first subpath (ended by z) are closed; the M150 l10 0
                // subpath is the open one.
                Assert.Equal(2, r.Art.ClosedCount);
                Assert.Equal(1, r.Art.OpenCount);
                // Paths[0] is expected to be the rect. Page y runs down, and the lowest point is
                // the closed path's bottom at y 40 against the rect's 10 + 20 = 30, so the rect's
                // bottom lands (40 − 30) × 0.5 = 5 mm up.
                ArtPath rect = r.Art.Paths[0];
                Assert.Equal(20, rect.MaxX - rect.MinX, 3);                   // 40 user units at 0.5 mm
                Assert.Equal(10, rect.MaxY - rect.MinY, 3);
                Assert.Equal(70, r.Art.Width, 2);                            // x 20..160 user units
                // The path reaches 10 units further down the page than the rect, so with Y up it is the lower one.
                Assert.Equal(5, rect.MinY, 3);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void PhotoCarve_PictureGivesRoughingAndFinishing_AiStyleWithoutItsPackIsNotInstalled()
        {
            // 60 × 40 px: white with a dark disc; PHOTO style carves the disc deepest.
            int w = 60, h = 40;
            // Black (0) inside a disc of radius 12 px (12² = 144) centred at (30, 20), white (1)
            // elsewhere.
            var luma = new float[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    luma[y * w + x] = (x - 30) * (x - 30) + (y - 20) * (y - 20) < 144 ? 0f : 1f;
            string err;
            // The expected height of 20 matches 30 mm across 60 px: 40 rows × 30 / 60 = 20 mm.
            PhotoCarve.Heightmap hm = PhotoCarve.Heightmap.Build(luma, w, h, 30, 0.25, 0, 0, 0, out err);
            Assert.Null(err);
            Assert.Equal(20, hm.HeightMm, 6);
            // With the stock top at 12 and a 3 mm maximum depth, the deepest finish cut sits at 9;
            // the 4 mm rougher steps down 1 mm at a time.
            var p = new PhotoCarve.Params { MaxDepthMm = 3, BallDiaMm = 3, StepoverMm = 0.5, RoughDiaMm = 4, RoughStepdownMm = 1, StockThicknessMm = 12, Name = "disc" };
            PhotoCarve.Result r = PhotoCarve.Generate(hm, p);
            Assert.Null(r.Error);
            Assert.NotNull(r.RoughGCode);
            Assert.True(r.RoughLevels >= 2);
            List<PathSeg> fin = GCodeParser.Parse(r.FinishGCode, out err).Where(s => !s.Rapid).ToList();
            Assert.Null(err);
            Assert.Equal(9, fin.Min(s => s.Z1), 2);                          // black disc: the full 3 mm below the top
            Assert.Equal(12, fin.Where(s => s.X1 < 1 && s.Y1 < 1).Max(s => s.Z1), 2);   // white corner stays at the top
            List<PathSeg> rough = GCodeParser.Parse(r.RoughGCode, out err).Where(s => !s.Rapid).ToList();
            // Roughing must stay at least 0.3 above the finish's deepest level of 9, with 1e-3 of
            // float slack.
            Assert.True(rough.Min(s => s.Z1) >= 9 + 0.3 - 1e-3);                // roughing never reaches the relief
            float[] surf = PhotoCarve.MachinedPreview(hm, p);
            // One preview sample per heightmap cell, with values spanning from near 0 to near 1.
            Assert.Equal(hm.Cols * hm.Rows, surf.Length);
            Assert.True(surf.Min() < 0.2f && surf.Max() > 0.99f);

            // A new path that does not exist, so no pack can be found there.
            string noPack = Path.Combine(Path.GetTempPath(), "no-ai-" + Guid.NewGuid().ToString("N"));
            Assert.False(DepthNet.PackPresent(noPack));
            Assert.StartsWith("The 3D AI pack is not installed", DepthNet.Availability(noPack));
        }

        // ------------------------------------------------------------ the ENGRAVE screen

        private static void Click(Control c)
        {
            // OnClick is protected; invoking it raises Click without mouse messages and blocks for
            // as long as the handler runs, including any modal dialog it opens.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
        }

        /// <summary>
        /// Pre-order walk: each control is yielded before its children, and root itself is
        /// excluded.
        /// </summary>
        private static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }

        private static HelmButton Button(Control root, string text)
        {
            // First match in tree order; throws if no button has exactly that text.
            return All(root).OfType<HelmButton>().First(b => b.Text == text);
        }

        /// <summary>Runs <paramref name="step"/> on the UI loop (also inside modal dialogs) until it returns true.</summary>
        private static Timer Driver(Func<bool> step)
        {
            // The timer fires through whichever message loop is running, a modal dialog's
            // included, so step can act on a dialog opened by a blocking Click; the caller
            // disposes the returned timer.
            var t = new Timer { Interval = 50 };
            // A step that returns false is retried on the next 50 ms tick.
            t.Tick += (s, e) => { if (step()) t.Stop(); };
            t.Start();
            return t;
        }

        [Fact]
        public void EngraveForm_TakesTextArtPreviewsAndSendsTheProgramToTheCallback()
        {
            var got = new List<string>();
            // Private folder for the settings and fixture output, deleted recursively at the end.
            string dir = Path.Combine(Path.GetTempPath(), "engrave-screen-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            HelmSettings cfg = HelmSettings.Load(Path.Combine(dir, "TorveFen.ini"));
            // The send callback records each path it is given; the program is expected under the
            // fixture folder the library keeps in dir.
            using (var form = new EngraveForm(null, cfg, new FixtureLibrary(dir), () => 1, p => got.Add(p), new System.Drawing.Rectangle(0, 0, 1500, 900)))
            {
                form.Show();
                Application.DoEvents();
                string notInstalled = null;
                // The text dialog: the default font (Arial) is not on this machine, so GENERATE first
                // says so; then pick an installed font from the FONT list and generate.
                Timer t = Driver(() =>
                {
                    TextArtDialog dlg = Application.OpenForms.OfType<TextArtDialog>().FirstOrDefault();
                    if (dlg == null) return false;
                    // The first DarkTextBox in the dialog is taken as the text field.
                    All(dlg).OfType<DarkTextBox>().First().Text = "OAK";
                    Click(Button(dlg, "GENERATE OUTLINES"));
                    // Captured here and checked only after the dialog closes, and only on machines
                    // without Arial.
                    notInstalled = All(dlg).OfType<HelmButton>().Select(b => b.Text).FirstOrDefault(x => x.Contains("is not installed"));
                    // The font chooser is the button whose text is the currently chosen family.
                    Click(All(dlg).OfType<HelmButton>().First(b => b.Text == dlg.ChosenFamily));
                    // The font list it opens is the most recently opened form.
                    Form pop = Application.OpenForms.Cast<Form>().Last();
                    Click(Button(pop, InstalledFont()));
                    Click(Button(dlg, "GENERATE OUTLINES"));
                    return true;
                });
                // This click opens the text dialog and does not return until the dialog is done,
                // which is why the driver above is started first and disposed right after.
                Click(Button(form, "TEXT…"));
                t.Dispose();
                if (!TextArt.InstalledFamilies().Contains("Arial")) Assert.Contains("\"Arial\" is not installed", notInstalled);

                Assert.StartsWith("text-OAK · ", All(form).OfType<HelmButton>().First(b => b.Text.StartsWith("text-")).Text);
                Click(Button(form, "PREVIEW TOOLPATH"));
                ToolpathControl viewer = All(form).OfType<ToolpathControl>().Single();
                // The text preview must hold more than 100 segments, and the status shows VCARVE
                // as the mode picked for text.
                Assert.True(viewer.SegmentCount > 100);
                Assert.StartsWith("VCARVE · cut ", All(form).OfType<HelmButton>().First(b => b.Text.StartsWith("VCARVE")).Text);

                string body = null;
                // Captures the confirm dialog's body text; it is cleared in the finally below.
                HelmDialog.Mirror = (c, h, b, tone) => body = b;
                t = Driver(() =>
                {
                    // The confirm is recognised by its window title.
                    Form confirm = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "TORVEFEN — ENGRAVE");
                    if (confirm == null) return false;
                    Click(Button(confirm, "SEND"));
                    return true;
                });
                // Blocks in the confirm until the driver presses SEND.
                try { Click(Button(form, "SEND TO WORKSPACE")); }
                finally { t.Dispose(); HelmDialog.Mirror = null; }
                Assert.Contains("MODE    VCARVE", body);
                string sentPath = Assert.Single(got);
                // The program lands in the G54 folder of the fixture library in dir, named after
                // the artwork.
                Assert.Equal(Path.Combine(dir, "Fixtures", "G54", "engrave-text-OAK.nc"), sentPath);
                string gcode = File.ReadAllText(sentPath);
                Assert.StartsWith("%", gcode);
                Assert.Contains("S18000 M3", gcode);
                Assert.Contains("M2", gcode);
            }
            // Also removes a file of that name from the temp folder, outside dir.
            File.Delete(Path.Combine(Path.GetTempPath(), "engrave-text-OAK.nc"));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void EngraveForm_PicturePreviewShowsTheRelief_AiStyleWithoutItsPackBlocksTheSend()
        {
            string dir = Path.Combine(Path.GetTempPath(), "engrave-pic-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string png = Path.Combine(dir, "logo.png");
            // An 80 × 60 px white picture with a black 40 px circle, saved as PNG for the form to
            // load.
            using (var bmp = new System.Drawing.Bitmap(80, 60))
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.Clear(System.Drawing.Color.White);
                g.FillEllipse(System.Drawing.Brushes.Black, 20, 10, 40, 40);
                bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            }
            var got = new List<string>();
            var headings = new List<string>();
            HelmSettings cfg = HelmSettings.Load(Path.Combine(dir, "TorveFen.ini"));
            using (var form = new EngraveForm(null, cfg, null, () => 1, p => got.Add(p), new System.Drawing.Rectangle(0, 0, 1500, 900)))
            {
                form.Show();
                form.LoadPictureFile(png);
                Assert.Equal("logo · 80 × 60 px", Button(form, "logo · 80 × 60 px").Text);
                // The CARVE WIDTH box is found by its default text 200; at 40 mm wide the 80 × 60
                // px picture becomes 40 × 30 mm.
                All(form).OfType<DarkTextBox>().First(b => b.Text == "200").Text = "40";   // CARVE WIDTH
                Click(Button(form, "PREVIEW TOOLPATH"));
                Assert.StartsWith("PICTURE · 40 × 30 mm · finish ", All(form).OfType<HelmButton>().First(b => b.Text.StartsWith("PICTURE ·")).Text);
                Assert.True(Button(form, "RELIEF").Latched);
                Assert.True(All(form).OfType<ToolpathControl>().Single().SegmentCount > 0);

                // The style toggle is the one offering an AI item; selecting it in code switches
                // the next preview to that style.
                SegmentedToggle style = All(form).OfType<SegmentedToggle>().First(s => s.Items.Contains("AI"));
                style.SelectedIndex = Array.IndexOf(style.Items, "AI");
                Click(Button(form, "PREVIEW TOOLPATH"));
                Assert.Contains(All(form).OfType<HelmButton>(), b => b.Text.StartsWith("The 3D AI pack is not installed"));

                // Every dialog heading is collected, so the check at the end proves that exactly
                // one alert, "Preview first", appeared.
                HelmDialog.Mirror = (c, h, b, tone) => headings.Add(h);
                Timer t = Driver(() =>
                {
                    // The alert has the same window title as the engrave confirm, so it is found
                    // by title and dismissed with OK.
                    Form alert = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "TORVEFEN — ENGRAVE");
                    if (alert == null) return false;
                    Click(Button(alert, "OK"));
                    return true;
                });
                try { Click(Button(form, "SEND TO WORKSPACE")); }
                finally { t.Dispose(); HelmDialog.Mirror = null; }
            }
            // The failed AI preview leaves nothing to send: the single alert asks for a preview
            // and the callback is never called.
            Assert.Equal(new[] { "Preview first" }, headings);
            Assert.Empty(got);
            Directory.Delete(dir, true);
        }
    }
}
