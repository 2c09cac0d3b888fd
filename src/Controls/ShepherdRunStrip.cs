/*
 * Keeps a rolling list of up to 240 bars, one per servo capture, and paints them left to right.
 * Each bar holds the largest absolute command-minus-position gap and an optional kill budget.
 * AddCapture computes that peak and picks a colour from the label's prefix. OnPaint then chooses a
 * scale: if every stored bar has a positive kill budget, heights are fractions of budget with 100%
 * and 33% reference lines. If even one bar lacks a budget, all bars fall back to a log scale of
 * the raw peak. A header line reports the count, the worst value and the last bar.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// The run's history: one bar per capture, left to right, height = follow-error peak.
    /// Violet for step captures, cyan for moves, grey for rests, amber for anything else.
    /// When every bar carries a kill budget, heights are fractions of that budget.
    /// </summary>
    public sealed class ShepherdRunStrip : Control
    {
        /// <summary>
        /// Summary of one capture; Kill stays NaN when the caller passed no budget.
        /// </summary>
        private struct Bar
        {
            public double Fe;
            public double Kill;
            public Color C;
            public string Label;
        }

        private readonly List<Bar> _bars = new List<Bar>();
        /// <summary>
        /// Once exceeded, AddCapture evicts the oldest bar.
        /// </summary>
        private const int MaxBars = 240;

        public ShepherdRunStrip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.BgPanelDeep;
        }

        public void Clear() { _bars.Clear(); Invalidate(); }

        public void AddCapture(string label, ServoCapture cap, double killCounts = double.NaN)
        {
            // Needs at least 4 command samples; Pos is read at the same indexes as Cmd.
            if (cap == null || cap.Cmd == null || cap.Cmd.Length < 4) return;
            double fe = 0d;
            // Peak follow error is the largest |Cmd - Pos| over all samples, starting from 0; e.g.
            // gaps of 3 and 5 give 5.
            for (int k = 0; k < cap.Cmd.Length; k++)
            {
                double e = Math.Abs(cap.Cmd[k] - cap.Pos[k]);
                if (e > fe) fe = e;
            }
            string lb = label ?? "";
            // Prefixes are tested in order; a null label becomes empty and, like any unmatched
            // label, gets amber.
            Color c = lb.StartsWith("step") ? Theme.RapidViolet
                    : lb.StartsWith("move") ? Theme.FeedCyan
                    : lb.StartsWith("rest") ? Theme.TextFaint
                    : Theme.Amber;
            _bars.Add(new Bar { Fe = fe, Kill = killCounts, C = c, Label = lb });
            if (_bars.Count > MaxBars) _bars.RemoveAt(0);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            CultureInfo inv = CultureInfo.InvariantCulture;
            using (Pen bd = new Pen(Theme.FromHex("2A2D33")))
                g.DrawRectangle(bd, 0, 0, Width - 1, Height - 1);

            using (Font small = new Font("Consolas", 8.5f))
            {
                if (_bars.Count == 0)
                {
                    using (SolidBrush tm = new SolidBrush(Theme.TextMutedC))
                        g.DrawString("the run's history builds here — one bar per measurement, height = follow-error peak (violet step · cyan move · grey rest)",
                            small, tm, 10, Height / 2 - 8);
                    return;
                }
                // When every bar carries its kill budget, the strip speaks in KILLS: bar height =
                // fraction of the budget, red dashed line at 100 %, amber dotted at 33 %.
                // Otherwise heights are on a log scale of the follow-error peak.
                double max = 1d;
                bool useKills = true;
                // One pass finds the largest peak and drops kill mode as soon as any bar has a NaN
                // or non-positive budget.
                foreach (Bar b in _bars) { if (b.Fe > max) max = b.Fe; if (double.IsNaN(b.Kill) || b.Kill <= 0d) useKills = false; }

                const int padL = 8, padR = 8, padT = 20, padB = 8;
                // w is the right edge of the bar area rather than a width; kill mode leaves 48 px
                // on the right for the percent labels.
                int w = Width - (useKills ? 48 : padR), h = Height - padT - padB;
                if (w - padL < 40 || h < 16) return;
                // Each bar is one slot wide, clamped to 2..10 px; e.g. 400 px over 240 bars gives
                // 1.67, so bars are 2 px.
                float barW = Math.Max(2f, Math.Min(10f, (float)(w - padL) / _bars.Count));

                double worst = 0d;
                if (useKills)
                {
                    foreach (Bar b in _bars) { double f = b.Fe / b.Kill; if (f > worst) worst = f; }
                    // r is the budget fraction mapped to full height, at least 1; e.g. worst 1.4
                    // gives r 1.47, placing the 100% line at about 68% of the height.
                    double r = Math.Max(1d, worst * 1.05);          // headroom above the worst bar
                    for (int i = 0; i < _bars.Count; i++)
                    {
                        Bar b = _bars[i];
                        float bh = (float)((b.Fe / b.Kill / r) * h);
                        // A 1 px minimum keeps zero-peak captures visible.
                        if (bh < 1f) bh = 1f;
                        // Bar i starts at its slot, i times (w - padL) / count from the left edge.
                        float x = padL + i * ((float)(w - padL) / Math.Max(_bars.Count, 1));
                        using (SolidBrush sb = new SolidBrush(b.C))
                            g.FillRectangle(sb, x, padT + h - bh, barW, bh);
                    }
                    // the judgement lines: 100 % (a trip) and 33 %
                    float y100 = (float)(padT + h - (1.0 / r) * h);
                    float y33  = (float)(padT + h - (0.3333333333333333 / r) * h);
                    using (Pen triLine = new Pen(Theme.RedSoft) { DashStyle = DashStyle.Dash })
                    using (Pen advLine = new Pen(Theme.Amber) { DashStyle = DashStyle.Dot })
                    using (SolidBrush l100 = new SolidBrush(Theme.RedSoft))
                    using (SolidBrush l33 = new SolidBrush(Theme.Amber))
                    using (SolidBrush lm = new SolidBrush(Theme.TextMutedC))
                    {
                        if (y100 >= padT) { g.DrawLine(triLine, padL, y100, w, y100); g.DrawString("100%", small, l100, w + 4, y100 - 6); }
                        g.DrawLine(advLine, padL, y33, w, y33); g.DrawString("33%", small, l33, w + 4, y33 - 6);
                        // the worst fraction, marked, so the eye can find the peak in the history
                        if (worst > 0.02 && Math.Abs(worst - 1d) > 0.08 && Math.Abs(worst - 0.3333333333333333) > 0.08)
                        {
                            float yw = (float)(padT + h - (worst / r) * h);
                            g.DrawString((worst * 100d).ToString("0", inv) + "%", small, lm, w + 4, yw - 6);
                        }
                    }
                }
                else
                {
                    // Heights are log10(fe + 1) / log10(max + 1); e.g. max 999 gives 3, so a peak
                    // of 9 fills one third of the height.
                    double logMax = Math.Log10(max + 1d);
                    for (int i = 0; i < _bars.Count; i++)
                    {
                        Bar b = _bars[i];
                        float bh = (float)((Math.Log10(b.Fe + 1d) / logMax) * h);
                        if (bh < 1f) bh = 1f;
                        float x = padL + i * ((float)(w - padL) / Math.Max(_bars.Count, 1));
                        using (SolidBrush sb = new SolidBrush(b.C))
                            g.FillRectangle(sb, x, padT + h - bh, barW, bh);
                    }
                }

                // In kill mode the header gives the last bar as a percent of its own budget.
                Bar last = _bars[_bars.Count - 1];
                using (SolidBrush ss = new SolidBrush(Theme.TextSecondary))
                    g.DrawString(useKills
                            ? "RUN HISTORY — bar = FE peak as % of its kill budget (red dash = kill, amber dot = the kill/3 line · violet step · cyan move · grey rest)   "
                                + _bars.Count.ToString(inv) + " measurements   worst " + (worst * 100d).ToString("0", inv) + "% of kill   last: "
                                + last.Label + " " + last.Fe.ToString("0.#", inv) + " cts = " + (last.Fe / last.Kill * 100d).ToString("0", inv) + "%"
                            : "RUN HISTORY — one bar per measurement, height = follow-error peak (violet step · cyan move · grey rest)   "
                                + _bars.Count.ToString(inv) + " measurements   worst FE " + max.ToString("0.#", inv) + " cts   last: "
                                + last.Label + " " + last.Fe.ToString("0.#", inv) + " cts",
                        small, ss, 8, 4);
            }
        }
    }
}
