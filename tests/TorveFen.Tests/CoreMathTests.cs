/*
 * Exercises the non-UI helpers with fixed inputs: soft-limit recovery planning, QR rendering, the
 * tool-table file round trip and the test-envelope checks. Each test calls a static entry point
 * and compares the result with numbers worked out by hand. Only the tool-table test touches disk,
 * through a unique temp file it deletes in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TorveFen;
using Xunit;

namespace TorveFen.Tests
{
    public class CoreMathTests
    {
        [Fact]
        public void SoftLimitRecovery_PlansMovesInsideAndRefusesFarOvertravel()
        {
            // Three axes whose travel runs 0..500, 0..300 and -100..0.
            double[] min = { 0, 0, -100 }, max = { 500, 300, 0 };
            // X is 0.5 past 500 and Z is 0.05 below -100. The expected targets 499 and -99 each
            // sit 1 inside the limit, and Y, already inside, gets no move.
            SlrPlan plan = SoftLimitRecovery.Plan(3, a => true, a => true, new[] { 500.5, 150, -100.05 }, min, max);
            Assert.Equal(SlrKind.Seek, plan.Kind);
            Assert.Equal(2, plan.Moves.Count);
            Assert.Equal(499, plan.Moves[0].TargetMm, 6);
            Assert.Equal(-99, plan.Moves[1].TargetMm, 6);

            // Y at 330 is 30 past its 300 limit; the plan refuses and reports axis 1.
            plan = SoftLimitRecovery.Plan(3, a => true, a => true, new[] { 250.0, 330, -50 }, min, max);
            Assert.Equal(SlrKind.Refuse, plan.Kind);
            Assert.Equal(1, plan.BadAxis);

            // The second predicate is false for axis 0, and the only overtravel is on axis 0
            // (-0.5), so the plan is NotEnabled.
            plan = SoftLimitRecovery.Plan(3, a => true, a => a != 0, new[] { -0.5, 150, -50 }, min, max);
            Assert.Equal(SlrKind.NotEnabled, plan.Kind);
            // With the first predicate false the plan is NoTrip, even though every position is far
            // outside.
            Assert.Equal(SlrKind.NoTrip, SoftLimitRecovery.Plan(3, a => false, a => true, new[] { 900.0, 900, 900 }, min, max).Kind);
        }

        [Fact]
        public void QrCode_RendersShortAddressAndRefusesTooLongText()
        {
            using (var bmp = QrCode.Render("http://192.168.1.20:8080/", 200))
            {
                Assert.NotNull(bmp);
                Assert.Equal(bmp.Width, bmp.Height);
                // Top-left finder pattern starts right after the 4-module quiet zone.
                int scale = bmp.Width / (QrCode.Encode("http://192.168.1.20:8080/").GetLength(0) + 8);
                // scale is pixels per module; the symbol has a 4-module quiet zone on each side,
                // hence the + 8 above, so pixel (1, 1) lies in the white margin.
                Assert.Equal(System.Drawing.Color.White.ToArgb(), bmp.GetPixel(1, 1).ToArgb());
                // One pixel past the quiet zone is the first module of the top-left finder, which
                // is dark.
                Assert.Equal(System.Drawing.Color.Black.ToArgb(), bmp.GetPixel(4 * scale + 1, 4 * scale + 1).ToArgb());
            }
            // 200 characters are more than the encoder takes, and Render returns null rather than
            // throwing.
            Assert.Null(QrCode.Render(new string('x', 200), 200));
        }

        [Fact]
        public void ToolTable_SaveThenLoadKeepsRows()
        {
            string path = Path.Combine(Path.GetTempPath(), "tt-" + Guid.NewGuid().ToString("N") + ".tbl");
            try
            {
                // The first row has a two-decimal feed time, double quotes in its comment and an
                // empty image; the second leaves those fields unset.
                ToolTableFile.Save(path, new List<ToolRow> {
                    new ToolRow { Slot = 1, Id = 7, Length = 1.25, Diameter = 0.25, FeedTime = 12.34, Comment = "1/4 \"flat\"", Image = "" },
                    new ToolRow { Slot = 2, Id = 8, Length = 2, Diameter = 0.125 } });
                List<ToolRow> rows = ToolTableFile.Load(path);
                Assert.Equal(2, rows.Count);
                Assert.Equal(7, rows[0].Id);
                Assert.Equal(1.25, rows[0].Length, 6);
                // The file keeps one decimal of FeedTime, so 12.34 reads back as 12.3.
                Assert.Equal(12.3, rows[0].FeedTime, 6);
                // Double quotes in a comment are stored as single quotes.
                Assert.Equal("1/4 'flat'", rows[0].Comment);
                Assert.Equal(0.125, rows[1].Diameter, 6);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void TestEnvelope_TightensKillLimitAndChecksTargets()
        {
            var plan = TestEnvelope.Plan(0, 400, 2000, 2, 0.01, 100000, true);
            Assert.Equal(280, plan.Fe, 6);
            // The same call with 50 in place of 400, and the last flag left at its default, yields
            // no Fe and signals it with NaN.
            Assert.True(double.IsNaN(TestEnvelope.Plan(0, 50, 2000, 2, 0.01, 100000).Fe));
            string why;
            Assert.True(TestEnvelope.PreflightTargets(0, 500, new[] { 20.0, 480 }, 20, out why));
            // A target at 15 within 0..30, with the same 20 argument, fails, and the out string
            // explains why.
            Assert.False(TestEnvelope.PreflightTargets(0, 30, new[] { 15.0 }, 20, out why));
            Assert.Contains("less travel", why);
        }
    }
}
