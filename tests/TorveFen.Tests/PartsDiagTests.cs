/*
 * Drives the PARTS screen and the DIAG switch read-out through their own buttons, with real
 * windows on the simulated board. Each test gets a fresh temporary G-code folder and an emptied
 * part library, and Dispose removes both again. Helpers find controls by caption and by screen
 * position. Tap sends raw mouse messages to a control. PumpUntil runs the message loop until a
 * condition holds. Tests that need the main window call Main first; the field and file helpers
 * read its private state by reflection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TorveFen.Controls;
using TorveFen.GCode;
using Xunit;

namespace TorveFen.Tests
{
    /// <summary>
    /// The PARTS screen (surfacing + part library) and the DIAG switch read-out, driven through their
    /// buttons as the operator does; DIAG runs on the simulated board.
    /// </summary>
    public class PartsDiagTests : IDisposable
    {
        /// <summary>
        /// A new folder per test instance, so generated programs from one test never show up in
        /// another test's directory checks.
        /// </summary>
        readonly string _tmp = Path.Combine(Path.GetTempPath(), "tf-parts-" + Guid.NewGuid().ToString("N"));
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        readonly HelmSettings _cfg = new HelmSettings();
        KflopController _k;
        MainForm _main;
        IMotionController _m;

        public PartsDiagTests()
        {
            Directory.CreateDirectory(_tmp);
            _cfg.GCodeDir = _tmp;
            // The QuickParts library lives under DataDir, outside the temporary folder, so
            // leftovers from an earlier run are removed here; otherwise Rows(f).Single() would see
            // extra parts.
            DeleteLibrary();
        }

        public void Dispose()
        {
            if (_k != null) _k.Dispose();
            if (_main != null)
            {
                // Closed as the main window's own tests close it: without OnClosingForm's process exit.
                typeof(Form).GetEvent("FormClosing").RemoveEventHandler(_main,
                    Delegate.CreateDelegate(typeof(FormClosingEventHandler), _main, "OnClosingForm"));
                // The form is marked as closing, and its pendant is disposed before the form
                // itself; the controller it drove is disposed after the form.
                typeof(MainForm).GetField("_closing", Any).SetValue(_main, true);
                var pendant = Field<IDisposable>("_pendant");
                if (pendant != null) pendant.Dispose();
                _main.Dispose();
                _m.Dispose();
                File.Delete(Path.Combine(_cfg.DataDir, "LastFile.txt"));
            }
            DeleteLibrary();
            try { Directory.Delete(_tmp, true); } catch { }
        }

        void DeleteLibrary() { try { Directory.Delete(Path.Combine(_cfg.DataDir, "QuickParts"), true); } catch { } }

        /// <summary>The main window on the simulated board, started as Program.Main starts it, with the
        /// README's sample settings and the G-code folder in the test's own folder.</summary>
        void Main()
        {
            // Goes five levels up from the test binaries to the repository root, where the sample
            // ini stub is kept.
            string repo = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", "..", ".."));
            string ini = Path.Combine(_tmp, "TorveFen.ini");
            // The stub's @REPO@ placeholder is filled with the repository path, and the simulator
            // folder, ConfirmExit and the test's own G-code folder are appended as extra lines.
            File.WriteAllText(ini, File.ReadAllText(Path.Combine(repo, "stubs", "TorveFen.ini")).Replace("@REPO@", repo)
                + "\nKMotionInstallDir=" + Path.Combine(Bin, "KMotionSim") + "\nConfirmExit=0\nGCodeDir=" + _tmp + "\n");
            HelmSettings cfg = HelmSettings.Load(ini);
            Units.Bind(cfg);
            File.Delete(Path.Combine(cfg.DataDir, "LastFile.txt"));   // no program restored at start
            string err;
            _m = ControllerFactory.Create(cfg, out err);
            Assert.True(_m != null, err);
            _main = new MainForm(cfg, _m, false, null);
            _main.Show();
            // Returns only once the form's snapshot reports the board link, so the tests never act
            // on a window that is still connecting.
            PumpUntil(() => Field<MachineSnapshot>("_snap").Connected, "the link to the board");
        }

        /// <summary>
        /// Reads a private MainForm field by name; it needs Main to have set _main, and the cast
        /// fails if the field's type differs.
        /// </summary>
        T Field<T>(string name) { return (T)typeof(MainForm).GetField(name, Any).GetValue(_main); }

        static IEnumerable<Control> All(Control root)
        {
            // Depth-first walk that yields each control before its children, so nested panels are
            // searched as well.
            foreach (Control c in root.Controls) { yield return c; foreach (var d in All(c)) yield return d; }
        }

        static readonly MethodInfo WndProc = typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
        static void Tap(Control c)
        {
            foreach (int msg in new[] { 0x201, 0x202 })   // left button down, up
                WndProc.Invoke(c, new object[] { Message.Create(c.Handle, msg, (IntPtr)(msg == 0x201 ? 1 : 0), (IntPtr)((5 << 16) | 5)) });
        }

        static void PumpUntil(Func<bool> done, string what)
        {
            // Polls every 20 ms for up to 15 seconds, pumping window messages between checks; the
            // assert fails with the awaited item's description once time runs out.
            for (DateTime until = DateTime.UtcNow.AddSeconds(15); !done(); Thread.Sleep(20))
            {
                Assert.True(DateTime.UtcNow < until, "timed out waiting for " + what);
                Application.DoEvents();
            }
        }

        static HelmButton B(Control f, string text) => All(f).OfType<HelmButton>().First(b => b.Text == text);

        // The entry box right under its caption.
        static DarkTextBox Box(Control f, string caption)
        {
            HelmButton l = B(f, caption);
            // Of the text boxes in the caption's column and below it, the topmost one is taken, so
            // a box further down the same column is never picked.
            return All(f).OfType<DarkTextBox>().Where(t => t.Left == l.Left && t.Top > l.Top).OrderBy(t => t.Top).First();
        }

        /// <summary>
        /// The result line is a label in the GENERATE button's column, below that button.
        /// </summary>
        static HelmButton Result(Control f) => All(f).OfType<HelmButton>().First(b => b.IsLabel && b.Left == B(f, "GENERATE").Left && b.Top > B(f, "GENERATE").Bottom);

        // The library list's rows.
        static IEnumerable<Control> Rows(Control f) => All(f).OfType<Panel>().Single(p => p.AutoScroll).Controls.Cast<Control>();

        /// <summary>
        /// The form is given a 1280×800 area; the load callback defaults to a no-op when a test
        /// does not care what gets loaded.
        /// </summary>
        QuickPartsForm Parts(Action<string> load = null) => new QuickPartsForm(_cfg, load ?? (p => { }), new Rectangle(0, 0, 1280, 800), null);

        [Fact]
        public void Parts_SurfacingA200By100Rectangle_IsWrittenToTheGCodeFolderAndLoadedIntoTheMainWindow()
        {
            Main();
            // Opens PARTS as the rail would, by passing its PARTS item to OnNavItem; the screen it
            // shows is then held in _featureScreen.
            typeof(MainForm).GetMethod("OnNavItem", Any).Invoke(_main, new object[] { Field<NavRail>("_rail").Items.Single(i => i.Label == "PARTS") });
            var f = Field<QuickPartsForm>("_featureScreen");
            Box(f, "WIDTH X (mm)").Text = "200";
            Box(f, "HEIGHT Y (mm)").Text = "100";
            Tap(B(f, "SAVE + LOAD"));
            string path = Path.Combine(_tmp, "surfacing-200x100.nc");
            Assert.Equal(path, Field<string>("_file"));
            Assert.StartsWith("1 pass ·", Result(f).Text);
            string err, program = Field<GCodeEditor>("_editor").ProgramText;
            Assert.Contains("200 x 100 mm", program);
            List<PathSeg> segs = GCodeParser.Parse(program, out err);
            Assert.Null(err);
            // The rows run one tool radius + 2 mm past both ends; the 25 mm tool's edge stays inside Y.
            var cuts = segs.Where(s => !s.Rapid && Math.Abs(s.X1 - s.X0) > 100).ToList();
            // Tool radius 12.5 plus 2 mm gives 14.5 mm past each end: from 0 − 14.5 = −14.5 to 200
            // + 14.5 = 214.5. In Y the centre stays a radius inside, from 12.5 to 100 − 12.5 =
            // 87.5.
            Assert.Equal(-14.5, cuts.Min(s => Math.Min(s.X0, s.X1)), 3);
            Assert.Equal(214.5, cuts.Max(s => Math.Max(s.X0, s.X1)), 3);
            Assert.Equal(12.5, cuts.Min(s => Math.Min(s.Y0, s.Y1)), 3);
            Assert.Equal(87.5, cuts.Max(s => Math.Max(s.Y0, s.Y1)), 3);
            Assert.Equal(17.5, cuts.Min(s => Math.Min(s.Z0, s.Z1)), 3);   // 18 mm stock, 0.5 mm off the top
            // At 45° the plunge also stands a tool radius off the slanted edges.
            PathSeg plunge = GCodeParser.Parse(Surfacing.Generate(new Surfacing.Params { WidthMm = 200, HeightMm = 100, AngleDeg = 45 }).GCode, out err)
                .First(s => s.Z1 < s.Z0 - 1e-6);
            // dx and dy are how far the plunge point lies outside the 200×100 box on each axis;
            // their hypotenuse is its distance from the nearest edge or corner.
            double dx = Math.Max(0, Math.Max(-plunge.X0, plunge.X0 - 200)), dy = Math.Max(0, Math.Max(-plunge.Y0, plunge.Y0 - 100));
            Assert.True(Math.Sqrt(dx * dx + dy * dy) >= 12.5, "plunge at " + plunge.X0 + ", " + plunge.Y0);
            PumpUntil(() => Field<ToolpathControl>("_viewer").SegmentCount > 0, "the program's toolpath in the viewer");
        }

        [Fact]
        public void Parts_RemovalDeeperThanTheStock_IsRefusedWithItsMessage()
        {
            string loaded = null;
            using (var f = Parts(p => loaded = p))
            {
                f.Show();
                // 20 mm is more than the 18 mm stock, so generation must stop before anything is
                // written or loaded.
                Box(f, "REMOVE (mm)").Text = "20";
                Tap(B(f, "SAVE + LOAD"));
                Assert.Equal("Refused: removing more than the whole stock thickness.", Result(f).Text);
                Assert.Null(loaded);
                // Main was never called, so the temporary folder starts out empty; any file in it
                // would have come from a refused save.
                Assert.Empty(Directory.GetFiles(_tmp));
            }
        }

        [Fact]
        public void Parts_APartSavedToTheLibrary_ListsAfterReopening_AndFillsTheRectangle()
        {
            using (var f = Parts())
            {
                f.Show();
                Box(f, "WIDTH X (mm)").Text = "200";
                Box(f, "HEIGHT Y (mm)").Text = "100";
                Box(f, "NAME").Text = "Drawer front";
                Tap(B(f, "SAVE RECTANGLE AS PART"));
            }
            using (var f = Parts())
            {
                f.Show();
                // The reopened form starts at its default width of 300, not at the saved part's
                // 200, so the next asserts prove the values came from the library row.
                Assert.Equal("300", Box(f, "WIDTH X (mm)").Text);
                Tap(Rows(f).Single());
                Assert.Equal("Drawer front", Box(f, "NAME").Text);
                Assert.Equal("200", Box(f, "WIDTH X (mm)").Text);
                Assert.Equal("100", Box(f, "HEIGHT Y (mm)").Text);
            }
        }

        [Fact]
        public void Parts_ADxfPartFillsTheRectangleWithItsOutlineBounds()
        {
            string dxf = Path.Combine(_tmp, "plate.dxf");
            // A closed four-point outline with corners at 5 and 125 in X and at 5 and 85 in Y, so
            // its bounds are 120×80.
            File.WriteAllText(dxf, "0\nSECTION\n2\nHEADER\n9\n$INSUNITS\n70\n4\n0\nENDSEC\n0\nSECTION\n2\nENTITIES\n"
                + "0\nLWPOLYLINE\n8\n0\n90\n4\n70\n1\n10\n5\n20\n5\n10\n125\n20\n5\n10\n125\n20\n85\n10\n5\n20\n85\n0\nENDSEC\n0\nEOF\n");
            string err;
            // Saved straight through the library, with no form open, so the form must read the
            // part from disk when it starts.
            Assert.NotNull(new QuickPartsLibrary(Path.Combine(_cfg.DataDir, "QuickParts")).Save("Plate", QuickPartsLibrary.TypeDxf, 0, 0, dxf, out err));
            using (var f = Parts())
            {
                f.Show();
                Tap(Rows(f).Single());
                Assert.Equal("120", Box(f, "WIDTH X (mm)").Text);
                Assert.Equal("80", Box(f, "HEIGHT Y (mm)").Text);
            }
        }

        [Fact]
        public void Diag_ShowsTheBoardsSwitchInputs_AChangeOnTheNextRead()
        {
            _cfg.KMotionInstallDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KMotionSim");
            string err;
            _k = (KflopController)KflopController.Create(_cfg, out err);
            Assert.True(_k != null, err);
            PumpUntil(() => _k.Ready, "controller ready");
            using (var none = new SwitchProbeForm(_k, new Rectangle(0, 0, 1280, 800), null))
            {
                none.Show();   // no axis has a switch bit yet: the refusal shows, nothing runs
                // B itself is the assertion here: First throws unless a label carries this refusal
                // text.
                B(none, "No axis has a home SWITCH BIT set (HOMING tab).");
                Assert.False(_k.ProbeActive);
            }
            // Bits 136 and 137 are Kanalog inputs; bit 200 is not, and its host column shows a
            // dash.
            _cfg.HomeBit[0] = 136; _cfg.HomeBit[1] = 137; _cfg.HomeBit[2] = 200;
            _k.SetIoBit(136, true);
            _k.SetIoBit(137, false);
            _k.SetIoBit(200, false);
            var f = new SwitchProbeForm(_k, new Rectangle(0, 0, 1280, 800), null);
            f.Show();
            // One axis row: every button level with that axis's name label, read left to right and
            // joined with " | ".
            Func<int, string> row = ax => string.Join(" | ", All(f).OfType<HelmButton>()
                .Where(b => b.Top == B(f, HelmSettings.AxisNames[ax]).Top).OrderBy(b => b.Left).Select(b => b.Text));
            PumpUntil(() => All(f).OfType<HelmButton>().Any(b => b.Text == "Z"), "the axis rows");
            Assert.Equal("X | 136 | HIGH · TRIPPED | HIGH · TRIPPED | 0", row(0));
            Assert.Equal("Y | 137 | LOW · open | LOW · open | 0", row(1));
            Assert.Equal("Z | 200 | LOW · open | — | 0", row(2));   // not a Kanalog input: the host cannot see it

            _k.SetIoBit(137, true);
            // Only Y's bit is flipped, and the row's last column goes from 0 to 1 on a later read.
            PumpUntil(() => row(1) == "Y | 137 | HIGH · TRIPPED | HIGH · TRIPPED | 1", "Y's switch on the next read");
            f.Close();
        }
    }
}
