/*
 * Draws a servo capture as a WinForms control. ShowCapture stores the capture, label, kill
 * threshold and counts-per-mm, then invalidates, and OnPaint rebuilds the whole picture from those
 * fields on every paint. Painting first finds a shared range for commanded and measured values, a
 * separate range for output and a follow-error scale. It then folds the samples into
 * per-pixel-column min/max arrays. Each populated column is drawn as a short vertical band plus a
 * segment from the previous populated column, and the axis labels and a summary line follow.
 * Nothing computed during painting is kept between paints.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// Servo chart for a ServoCapture: commanded vs measured overlaid on one shared range,
    /// the follow-error magnitude on its own amplitude-normalised FE scale, output drawn dim
    /// in its own lane. Min/max bands per pixel column keep long captures readable at panel
    /// width. Amber = commanded, green = measured, red = follow error.
    /// </summary>
    public sealed class ShepherdChart : Control
    {
        private ServoCapture _cap;
        private string _label = "";
        private double _kill = double.NaN;
        private double _cpmm = double.NaN;

        public ShepherdChart()
        {
            // AllPaintingInWmPaint + ResizeRedraw: flicker-free repaint
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.BgPanelDeep;
        }

        /// <summary>
        /// NaN for killCounts or countsPerMm means the value is unknown. The kill figure is shown
        /// only when above zero, and micrometre readouts only when counts/mm exceeds 1. A null
        /// label becomes empty, and Invalidate leaves the drawing to the next paint.
        /// </summary>
        public void ShowCapture(string label, ServoCapture cap, double killCounts = double.NaN, double countsPerMm = double.NaN)
        {
            _label = label ?? ""; _cap = cap; _kill = killCounts; _cpmm = countsPerMm;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            var inv = CultureInfo.InvariantCulture;
            using (var border = new Pen(Theme.FromHex("2A2D33")))
                g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            ServoCapture c = _cap;
            using (var font = new Font("Consolas", 8.5f))
            {
                // Fewer than four commanded samples show a two-line hint instead of a chart. Pos
                // and Out are indexed with Cmd's length below, so they must be at least that long.
                if (c == null || c.Cmd == null || c.Cmd.Length < 4)
                {
                    using (var txt = new SolidBrush(Theme.TextMutedC))
                    {
                        g.DrawString("measurements appear here as the run captures them —", font, txt, 10, Height / 2 - 16);
                        g.DrawString("commanded (amber) · measured (green) · follow error (red, own scale) · output (dim)", font, txt, 10, Height / 2 + 2);
                    }
                    return;
                }
                int n = c.Cmd.Length;
                // The 56 px margins leave room for range labels on the left and FE labels on the
                // right. The output lane is the 18 px strip beneath the main area, from Height-26
                // to Height-8.
                int left = 56, right = Width - 56;
                int top = 22, bottom = Height - 32;     // main axis area
                int outTop = bottom + 6, outBottom = Height - 8; // output overlay lane
                // When the plot area is too small, only the border is drawn.
                if (right - left < 40 || bottom - top < 20) return;

                // ranges
                double lo = double.MaxValue, hi = double.MinValue;
                for (int i = 0; i < n; i++)
                {
                    double cv = c.Cmd[i], mv = c.Pos[i];
                    if (cv < lo) lo = cv; if (cv > hi) hi = cv;
                    if (mv < lo) lo = mv; if (mv > hi) hi = mv;
                }
                // A flat capture would make hi - lo zero and divide by zero in Y, so the shared
                // range is widened to at least 4 counts around its centre: all values at 100 give
                // lo 98 and hi 102.
                if (hi - lo < 4) { double m = (hi + lo) / 2; lo = m - 2; hi = m + 2; }
                double oLo = double.MaxValue, oHi = double.MinValue;
                for (int i = 0; i < n; i++) { double o = c.Out[i]; if (o < oLo) oLo = o; if (o > oHi) oHi = o; }
                // The output range gets the same treatment with a 1-unit minimum, so Yo never
                // divides by zero.
                if (oHi - oLo < 1) { double m = (oHi + oLo) / 2; oLo = m - 0.5; oHi = m + 0.5; }
                // Y maps lo to the bottom edge and hi to the top edge of the main area. Yo does
                // the same inside the output lane.
                Func<double, float> Y = (v) => (float)(bottom - (v - lo) / (hi - lo) * (bottom - top));
                Func<double, float> Yo = (v) => (float)(outBottom - (v - oLo) / (oHi - oLo) * (outBottom - outTop));

                // per-pixel min/max bands: cmd, meas, follow-error, output
                double feAbsMax = 0; double feRaw;
                for (int i = 0; i < n; i++) { feRaw = Math.Abs(c.Cmd[i] - c.Pos[i]); if (feRaw > feAbsMax) feAbsMax = feRaw; }
                // fr keeps the true peak for the summary text. feAbsMax is floored at 2 so the FE
                // scale never divides by zero and a near-perfect trace isn't blown up to full
                // height.
                double fr; fr = feAbsMax;
                if (feAbsMax < 2) feAbsMax = 2;
                // Both signs of error map to the same height, and the scale puts feAbsMax at 45%
                // of the main height above the bottom edge.
                Func<double, float> Yf = (f) => (float)(bottom - Math.Abs(f) / feAbsMax * (bottom - top) * 0.45); // FE magnitude plots up from the bottom edge
                int w = right - left + 1;
                // There are four channels per column (0 cmd, 1 meas, 2 FE, 3 out). The
                // float.MaxValue/MinValue sentinels leave mn > mx in any column that no sample
                // lands in.
                var mn = new float[4, w]; var mx = new float[4, w];
                for (int i = 0; i < w; i++) for (int s = 0; s < 4; s++) { mn[s, i] = float.MaxValue; mx[s, i] = float.MinValue; }
                for (int i = 0; i < n; i++)
                {
                    // Scales the sample index so the first sample lands in column 0 and the last
                    // in column w-1. The long cast keeps i*(w-1) from overflowing on long
                    // captures. Example: with n=1000 and w=501, sample 999 goes to column 500 and
                    // sample 2 to column 1.
                    int col = (int)((long)i * (w - 1) / Math.Max(1, n - 1));
                    float yc = Y(c.Cmd[i]), ym = Y(c.Pos[i]), yf = Yf(c.Cmd[i] - c.Pos[i]), yo = Yo(c.Out[i]);
                    if (yc < mn[0, col]) mn[0, col] = yc; if (yc > mx[0, col]) mx[0, col] = yc;
                    if (ym < mn[1, col]) mn[1, col] = ym; if (ym > mx[1, col]) mx[1, col] = ym;
                    if (yf < mn[2, col]) mn[2, col] = yf; if (yf > mx[2, col]) mx[2, col] = yf;
                    if (yo < mn[3, col]) mn[3, col] = yo; if (yo > mx[3, col]) mx[3, col] = yo;
                }

                using (var grid = new Pen(Theme.FromHex("23262B")))
                using (var axisTxt = new SolidBrush(Theme.TextMutedC))
                using (var feTxt = new SolidBrush(Theme.RedSoft))
                {
                    // position grid: min, mid, max on the shared axis
                    foreach (double f in new double[] { 0.0, 0.5, 1.0 })
                    {
                        double v = lo + (hi - lo) * f; float y = Y(v);
                        g.DrawLine(grid, left, y, right, y);
                        string txt = v.ToString("0", inv);
                        SizeF sz = g.MeasureString(txt, font);
                        // The bottom label sits above its line, the top label below it and the
                        // middle one is centred on it, so all three stay inside the plot area
                        // vertically.
                        g.DrawString(txt, font, axisTxt, left - 6 - sz.Width, y - (f >= 1 ? 0 : sz.Height) + (f > 0 && f < 1 ? sz.Height / 2 : 0));
                    }
                    // FE axis: half and full on the right, in counts (and µm when counts/mm is known)
                    bool haveCpmm = !double.IsNaN(_cpmm) && _cpmm > 1;
                    foreach (double f in new double[] { 0.5, 1.0 })
                    {
                        double fv = feAbsMax * f;
                        float yP = Yf(fv);
                        g.DrawLine(grid, right, yP, right + 3, yP);
                        // Each label shows counts, plus micrometres computed as counts /
                        // counts-per-mm × 1000. Example: 8 counts at 400 counts/mm reads "8 /
                        // 20µ".
                        string txt = fv.ToString("0.#", inv) + (haveCpmm ? " / " + (fv / _cpmm * 1000.0).ToString("0", inv) + "µ" : "");
                        g.DrawString(txt, font, feTxt, right + 5, yP - 6);
                    }
                    g.DrawString("FE", font, feTxt, right + 5, Yf(0) - 12);
                }

                // bands
                var smooth = g.SmoothingMode; g.SmoothingMode = SmoothingMode.AntiAlias;
                // stroke colors per signal (drawn only where data exists)
                using (var penOut = new Pen(Theme.FromHex("3A4A5A"), 1.0f))
                using (var penCmd = new Pen(Theme.Amber, 1.5f))
                using (var penMeas = new Pen(Theme.RunGreenLight, 1.5f))
                using (var penFe = new Pen(Theme.RedSoft, 1.2f))
                {
                    // connected line segments: adjacent columns exist → segments drawn (continuous)
                    float pcm = -1, pme = -1, pfe = -1, pov = -1, ppx = -1;
                    for (int i = 0; i < w; i++)
                    {
                        // Every channel is filled from the same samples, so checking channel 0 is
                        // enough to find empty columns. Empty columns appear when there are fewer
                        // samples than pixel columns.
                        if (mn[0, i] > mx[0, i]) continue;
                        float x = left + i;
                        float cm = (mn[0, i] + mx[0, i]) / 2f, me = (mn[1, i] + mx[1, i]) / 2f;
                        float fe = (mn[2, i] + mx[2, i]) / 2f, ov = (mn[3, i] + mx[3, i]) / 2f;
                        // Each min–max band is stretched 0.4 px both ways so that a column holding
                        // a single sample still leaves a visible mark. The drawing order leaves
                        // measured on top, then commanded, follow error and output.
                        g.DrawLine(penOut, x, mn[3, i] - 0.4f, x, mx[3, i] + 0.4f);
                        g.DrawLine(penFe, x, mn[2, i] - 0.4f, x, mx[2, i] + 0.4f);
                        g.DrawLine(penCmd, x, mn[0, i] - 0.4f, x, mx[0, i] + 0.4f);
                        g.DrawLine(penMeas, x, mn[1, i] - 0.4f, x, mx[1, i] + 0.4f);
                        // Joins column midpoints. The previous values aren't reset on empty
                        // columns, so a sparse capture is bridged across the gaps into one
                        // continuous line.
                        if (i > 0 && pcm > -1)
                        {
                            g.DrawLine(penOut, ppx, pov, x, ov);
                            g.DrawLine(penFe, ppx, pfe, x, fe);
                            g.DrawLine(penCmd, ppx, pcm, x, cm);
                            g.DrawLine(penMeas, ppx, pme, x, me);
                        }
                        pcm = cm; pme = me; pfe = fe; pov = ov; ppx = x;
                    }
                }
                // Restores the caller's smoothing mode so the text below is drawn with the
                // original setting.
                g.SmoothingMode = smooth;

                // legend + summary
                using (var legend = new SolidBrush(Theme.TextSecondary))
                using (var sumTxt = new SolidBrush(Theme.TextMutedC))
                using (var peakTxt = new SolidBrush(Theme.RedSoft))
                {
                    // Duration treats Dt as seconds: 2000 samples at Dt 0.001 read as 2000 ms.
                    double dur = n * c.Dt * 1000.0;
                    g.DrawString(_label + "   " + n.ToString(inv) + " samples / " + dur.ToString("0", inv) + " ms   span " + (hi - lo).ToString("0", inv) + " counts",
                        font, legend, 8, 5);
                    bool haveCp = !double.IsNaN(_cpmm) && _cpmm > 1;
                    // The peak uses the unfloored fr, so it can read below the 2-count scale
                    // minimum. The kill threshold is appended only when it is set and positive.
                    string peak = "FE peak " + fr.ToString("0.#", inv) + " cts"
                        + (haveCp ? " = " + (fr / _cpmm * 1000.0).ToString("0", inv) + " µm" : "")
                        + (!double.IsNaN(_kill) && _kill > 0 ? " · kill " + _kill.ToString("0", inv) : "");
                    SizeF ps = g.MeasureString(peak, font);
                    g.DrawString(peak, font, peakTxt, right - ps.Width - 2, 5);
                    g.DrawString("out " + oLo.ToString("0", inv) + ".." + oHi.ToString("0", inv), font, sumTxt, 8, outTop - 2);
                }
            }
        }
    }
}
