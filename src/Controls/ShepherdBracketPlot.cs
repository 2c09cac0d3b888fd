/*
 * Plots the swings of the newest pendulum as dots, each placed at follow-error peak against the
 * value on trial. A dashed kill line and a dotted judgement line sit behind the dots, and a green
 * vertical marks the shipped value. Add feeds swings into a rolling history capped at 400 and
 * triggers a repaint. OnPaint then filters that history down to the stage and axis of the newest
 * swing, so older pendulums stay stored but are not drawn. Scales, labels and units all come from
 * the newest swing's kill budget, judgement line and counts per mm. A swing whose verdict is
 * "shipped" becomes the green line rather than a dot.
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
    /// The pendulum's judgement, drawn: every swing of the current PENDULUM as a point at
    /// (value on trial, follow-error peak), with the kill budget as the ceiling and the
    /// judgement line the rule reads - so the operator SEES why the knob shipped or
    /// recorded a strain. X is speed or ramp, in mm/s (mm/s2) when counts per mm is known,
    /// else counts/s (counts/s2); Y is counts.
    /// </summary>
    public sealed class ShepherdBracketPlot : Control
    {
        /// <summary>
        /// Oldest-first history shared by Add, Clear and OnPaint; it can hold swings from several
        /// stages and axes at once.
        /// </summary>
        private readonly List<ShepherdSwing> _swings = new List<ShepherdSwing>();
        /// <summary>
        /// Cap on stored swings; once it is exceeded Add drops the oldest, so the 401st swing
        /// evicts the first.
        /// </summary>
        private const int MaxSwings = 400;

        public ShepherdBracketPlot()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.BgPanelDeep;
        }

        public bool HasData { get { return _swings.Count > 0; } }

        public void Clear() { _swings.Clear(); Invalidate(); }

        public void Add(ShepherdSwing s)
        {
            // Null swings and swings whose X is NaN, zero or negative are dropped before storing,
            // because X is mapped from zero up to the largest X.
            if (s == null || double.IsNaN(s.X) || s.X <= 0d) return;
            _swings.Add(s);
            if (_swings.Count > MaxSwings) _swings.RemoveAt(0);
            Invalidate();
        }

        private static string Compact(double v, CultureInfo inv)
        {
            // Shortens large magnitudes for tick labels: 25000 becomes "25k" while 9999 stays
            // "9999"; the test uses the absolute value, so negatives shorten too.
            if (Math.Abs(v) >= 10000d) return (v / 1000d).ToString("0", inv) + "k";
            return v.ToString("0", inv);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            CultureInfo inv = CultureInfo.InvariantCulture;
            using (Pen bd = new Pen(Theme.FromHex("2A2D33")))
                g.DrawRectangle(bd, 0, 0, Width - 1, Height - 1);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            using (Font fSmall = new Font("Consolas", 8.5f))
            {
                if (_swings.Count == 0)
                {
                    using (SolidBrush tm = new SolidBrush(Theme.TextMutedC))
                    {
                        g.DrawString("the pendulum's verdicts land here — FE peak vs the value on trial,",
                            fSmall, tm, 10, Height / 2 - 16);
                        g.DrawString("with the kill budget and the kill/3 judgement line the verdicts use",
                            fSmall, tm, 10, Height / 2 + 2);
                    }
                    return;
                }

                // show the CURRENT pendulum only (same stage + axis as the latest swing)
                ShepherdSwing cur = _swings[_swings.Count - 1];
                // Non-shipped swings of this pendulum become dots; when several shipped swings
                // match, the last one in history wins because each later match overwrites shipped.
                List<ShepherdSwing> set = new List<ShepherdSwing>();
                ShepherdSwing shipped = null;
                foreach (ShepherdSwing s in _swings)
                {
                    if (s.Stage != cur.Stage || s.Axis != cur.Axis) continue;
                    if (s.Verdict == "shipped") shipped = s; else set.Add(s);
                }
                if (set.Count == 0 && shipped == null) return;

                bool ramp = cur.Stage == "RAMP";
                double cpm = cur.CountsPerMm;
                // Counts per mm that is NaN or at most 1 counts as unknown, and every label then
                // falls back to raw counts.
                bool haveMm = !double.IsNaN(cpm) && cpm > 1d;
                // Both reference lines come from the newest swing only, even if older swings in
                // the set carried other budgets.
                double kill = cur.KillCounts, jline = cur.JudgeCounts;

                // xMax covers the dots and the shipped value; yMaxFe covers only dots with a
                // measured peak, because NaN peaks are ignored here and later drawn at kill
                // height.
                double xMax = 0d; double yMaxFe = 0d;
                foreach (ShepherdSwing s in set)
                {
                    if (s.X > xMax) xMax = s.X;
                    if (!double.IsNaN(s.FePeak) && s.FePeak > yMaxFe) yMaxFe = s.FePeak;
                }
                if (shipped != null && shipped.X > xMax) xMax = shipped.X;
                if (xMax <= 0d) return;
                xMax *= 1.08;                                       // breathing room past the last point
                // The Y ceiling is the larger of 12% above kill and 15% above the highest peak,
                // never below 10; e.g. kill 300 and peak 200 give max(336, 230) = 336.
                double yTop = Math.Max(Math.Max(kill * 1.12, yMaxFe * 1.15), 10d);

                const int padL = 46, padR = 12, padT = 20, padB = 34;
                int w = Width - padL - padR, h = Height - padT - padB;
                // Below 60 by 30 pixels of plot area nothing further is drawn, leaving only the
                // border.
                if (w < 60 || h < 30) return;

                // X maps 0..xMax onto the plot width; Y flips so 0 sits at the bottom and clamps
                // anything above yTop to the top edge; e.g. yTop 336, h 200, peak 168 lands at
                // padT + 100.
                Func<double, float> X = delegate (double v) { return padL + (float)(v / xMax * w); };
                Func<double, float> Y = delegate (double fe) { return padT + h - (float)(Math.Min(fe, yTop) / yTop * h); };

                float yKill = Y(kill), yJ = Y(jline);
                using (Pen killPen = new Pen(Theme.RedSoft) { DashStyle = DashStyle.Dash })
                using (Pen linePen = new Pen(Theme.Amber) { DashStyle = DashStyle.Dot })
                using (SolidBrush lbl = new SolidBrush(Theme.TextMutedC))
                {
                    g.DrawLine(killPen, padL, yKill, padL + w, yKill);
                    g.DrawLine(linePen, padL, yJ, padL + w, yJ);
                    // Counts per mm converts counts to µm: 300 counts at 1000 counts/mm is 300 /
                    // 1000 * 1000 = 300 µm.
                    string kl = "kill " + kill.ToString("0", inv) + (haveMm ? " cts = " + (kill / cpm * 1000d).ToString("0", inv) + " µm" : " cts");
                    string jl2 = "line " + jline.ToString("0", inv);
                    g.DrawString(kl, fSmall, lbl, padL + 2, yKill - 14);
                    g.DrawString(jl2, fSmall, lbl, padL + 2, yJ - 14);

                    // x ticks: mm/s when counts per mm is known, else counts/s
                    for (int i = 1; i <= 4; i++)
                    {
                        // Ticks fall at quarters of the padded xMax, with none at zero; the lone
                        // "0" at the bottom-left corner labels the origin.
                        double v = xMax * i / 4d;
                        float x = X(v);
                        g.DrawLine(Pens.DimGray, x, padT + h, x, padT + h + 3);
                        string vl = ramp ? (haveMm ? (v / cpm).ToString("0", inv) : Compact(v, inv))
                            : (haveMm ? (v / cpm).ToString("0", inv) : Compact(v, inv));
                        SizeF vs = g.MeasureString(vl, fSmall);
                        g.DrawString(vl, fSmall, lbl, x - vs.Width / 2f, padT + h + 3);
                    }
                    g.DrawString("0", fSmall, lbl, padL - 14, padT + h - 6);
                    // The top label shows the clamped ceiling yTop, not the kill budget.
                    g.DrawString(yTop.ToString("0", inv), fSmall, lbl, 4, padT - 4);
                }

                // the shipped line (green), if this pendulum shipped
                if (shipped != null)
                {
                    float xs = X(shipped.X);
                    using (Pen gp = new Pen(Theme.RunGreen, 1.6f)) g.DrawLine(gp, xs, padT, xs, padT + h);
                    // The shipped label keeps one decimal; e.g. 12345 counts/s at 1000 counts/mm
                    // reads "ships 12.3 mm/s".
                    string shipTxt = "ships " + (haveMm ? (shipped.X / cpm).ToString("0.#", inv) + (ramp ? " mm/s2" : " mm/s")
                        : Compact(shipped.X, inv) + (ramp ? " cts/s2" : " cts/s"));
                    using (SolidBrush gs = new SolidBrush(Theme.RunGreenLight))
                    {
                        SizeF st = g.MeasureString(shipTxt, fSmall);
                        // The label is pulled left when it would run past the plot's right edge.
                        float sx = Math.Min(xs + 4, padL + w - st.Width);
                        g.DrawString(shipTxt, fSmall, gs, sx, padT + 2);
                    }
                }

                // the swings
                foreach (ShepherdSwing s in set)
                {
                    float xs = X(s.X);
                    // A NaN peak, shown as "over kill" in the header, is plotted on the kill line.
                    double fe = double.IsNaN(s.FePeak) ? kill : s.FePeak;
                    float ys = Y(fe);
                    // Confirm and diag are hollow rings, the rest filled; healthy is green,
                    // confirm, refused and strain amber, diag cyan, any other verdict red, and
                    // trip gets radius 5 instead of 4.
                    bool hollow = s.Verdict == "confirm" || s.Verdict == "diag";
                    Color col = s.Verdict == "healthy" ? Theme.RunGreenLight
                              : s.Verdict == "confirm" ? Theme.Amber
                              : s.Verdict == "refused" ? Theme.Amber
                              : s.Verdict == "strain" ? Theme.Amber
                              : s.Verdict == "diag" ? Theme.FeedCyan
                              : Theme.RedSoft;
                    float sz = s.Verdict == "trip" ? 5f : 4f;
                    if (hollow)
                    {
                        using (Pen op = new Pen(col, 1.6f))
                            g.DrawEllipse(op, xs - sz, ys - sz, sz * 2, sz * 2);
                    }
                    else
                    {
                        using (SolidBrush sb = new SolidBrush(col))
                            g.FillEllipse(sb, xs - sz, ys - sz, sz * 2, sz * 2);
                    }
                }

                // header + legend
                using (SolidBrush head = new SolidBrush(Theme.TextSecondary))
                using (SolidBrush headMuted = new SolidBrush(Theme.TextMutedC))
                {
                    string valueAxis = ramp
                        ? (haveMm ? "mm/s2" : "counts/s2")
                        : (haveMm ? "mm/s" : "counts/s");
                    g.DrawString(cur.Stage + " PENDULUM " + cur.Axis + " — FE peak vs " + (ramp ? "ramp" : "speed")
                        + " (" + valueAxis + ")   " + set.Count.ToString(inv) + " swings", fSmall, head, 8, 4);
                    // The info text follows the newest non-shipped swing of this pendulum; if the
                    // pendulum holds only its shipped swing, no info is shown.
                    ShepherdSwing lastSw = set.Count > 0 ? set[set.Count - 1] : null;
                    if (lastSw != null)
                    {
                        string feTxt = double.IsNaN(lastSw.FePeak) ? "over kill"
                            : lastSw.FePeak.ToString("0.#", inv) + " cts"
                            + (haveMm ? " = " + (lastSw.FePeak / cpm * 1000d).ToString("0", inv) + " µm" : "");
                        // The value carries no unit here because the header already names the
                        // unit.
                        string info = "last: " + lastSw.Verdict + " at "
                            + (haveMm ? (lastSw.X / cpm).ToString("0.#", inv) : Compact(lastSw.X, inv))
                            + " · FE " + feTxt;
                        SizeF si = g.MeasureString(info, fSmall);
                        // Right-aligned so the text ends at the plot's right edge.
                        g.DrawString(info, fSmall, headMuted, padL + w - si.Width, 4);
                    }
                    // The legend runs along the bottom; each entry advances lx by 11 plus its text
                    // width plus 6.
                    float lx = padL, ly = Height - 15;
                    Action<Color, bool, string> leg = delegate (Color c, bool hollow, string txt)
                    {
                        if (hollow) { using (Pen p = new Pen(c, 1.6f)) g.DrawEllipse(p, lx, ly + 3, 7, 7); }
                        else { using (SolidBrush b = new SolidBrush(c)) g.FillEllipse(b, lx, ly + 3, 7, 7); }
                        lx += 11; g.DrawString(txt, fSmall, headMuted, lx, ly);
                        lx += g.MeasureString(txt, fSmall).Width + 6;
                    };
                    // Five entries: strain shares refused's filled amber, trip and unknown
                    // verdicts share the filled red shown as "kill", and diag is the hollow cyan
                    // "half-ramp probe".
                    leg(Theme.RunGreenLight, false, "healthy");
                    leg(Theme.Amber, true, "confirm");
                    leg(Theme.Amber, false, "refused");
                    leg(Theme.RedSoft, false, "kill");
                    leg(Theme.FeedCyan, true, "half-ramp probe");
                }
            }
        }
    }
}
