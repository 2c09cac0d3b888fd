/*
 * Watches a held axis, or both channels of a gantry pair, for wiring faults without commanding any
 * motion. It starts only if at least one channel is enabled, then records a baseline of rest-error
 * amplitude, position and enable state for each channel. Each round re-samples every channel and
 * compares it with that baseline and with the previous round. Drop-outs, recoveries, error spikes,
 * position jumps and pair splits are journaled, and glitches are counted. The watch ends when stop
 * returns true, when maxSeconds pass, or when MaxEvents glitches have been logged.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace TorveFen
{
    /// <summary>
    /// The cable hunt: the plan's channel(s) hold still under their own loops while the operator
    /// flexes cables and taps connectors. Nothing is commanded; short windows of rest error,
    /// position and enable state are compared against the start, and every glitch is journaled
    /// with the second it happened.
    /// </summary>
    public static class ShepherdWiggleWatch
    {
        /// <summary>
        /// The length of each rest-error sample, and also the pacing unit: a round lasts at least
        /// 0.25 s per watched channel.
        /// </summary>
        private const double WindowSec = 0.25;
        private const int MaxEvents = 200;

        public static void Run(IShepherdRig rig, AutopilotAxisPlan plan, ShepherdJournal journal, Func<bool> stop, int maxSeconds)
        {
            var inv = CultureInfo.InvariantCulture;
            // A negative SlaveCh means a single axis; otherwise index 0 is the master and index 1
            // the slave in every array below.
            var chs = plan.SlaveCh >= 0 ? new[] { plan.Ch, plan.SlaveCh } : new[] { plan.Ch };
            Action<string> note = text => { if (journal != null) journal.Add("WIGGLE", plan.Name, text, "wiggle"); };
            var held = 0;
            foreach (var ch in chs)
                if (rig.IsEnabled(ch)) held++;
            if (held == 0)
            {
                note("nothing to watch: channel " + string.Join("/", Array.ConvertAll(chs, c => c.ToString(inv))) + " is not enabled — run INIT so the axis holds position, then start the watch again.");
                return;
            }
            note("watching " + plan.Name + " (channel " + string.Join(" + ", Array.ConvertAll(chs, c => c.ToString(inv))) + ") for " + maxSeconds + " s — nothing moves. Flex the cables, tap the connectors and the drive plugs one at a time; every error spike, position jump, drop-out or pair split is written here with the second it happened.");

            var baseAmp = new double[chs.Length];
            var lastPos = new double[chs.Length];
            var enabled = new bool[chs.Length];
            for (var i = 0; i < chs.Length; i++)
            {
                double amp, rms;
                AutopilotMath.RestJitter(rig.RestFeSeries(chs[i], WindowSec), out amp, out rms);
                // The baseline is floored at one count, and a NaN reading falls back to 1, so the
                // thresholds below stay meaningful on a perfectly still axis.
                baseAmp[i] = double.IsNaN(amp) ? 1.0 : Math.Max(1.0, amp);
                lastPos[i] = rig.Position(chs[i]);
                enabled[i] = rig.IsEnabled(chs[i]);
            }
            // Half of the pair-divergence limit that AutopilotMath gives for this axis's counts
            // per millimetre.
            var pairLimit = AutopilotMath.PairDivergenceLimitCounts(plan.CountsPerMm) / 2.0;
            var split = false;
            double base0 = lastPos[0], base1 = chs.Length == 2 ? lastPos[1] : 0.0;
            var events = 0;
            var clock = Stopwatch.StartNew();
            while (!stop() && clock.Elapsed.TotalSeconds < maxSeconds && events < MaxEvents)
            {
                var round = clock.ElapsedMilliseconds;
                var at = "t=" + clock.Elapsed.TotalSeconds.ToString("0.0", inv) + " s: ";
                for (var i = 0; i < chs.Length; i++)
                {
                    double amp, rms;
                    AutopilotMath.RestJitter(rig.RestFeSeries(chs[i], WindowSec), out amp, out rms);
                    var on = rig.IsEnabled(chs[i]);
                    var pos = rig.Position(chs[i]);
                    // A drop-out skips the spike test for that channel this round. A channel that
                    // comes back is journaled but not counted as a glitch.
                    if (enabled[i] && !on) { note(at + "channel " + chs[i] + " DROPPED OUT — whatever was just touched cut its feedback, its drive or its enable."); events++; }
                    else if (!enabled[i] && on) note(at + "channel " + chs[i] + " is holding again.");
                    else if (on && !double.IsNaN(amp) && amp > Math.Max(3.0 * baseAmp[i], baseAmp[i] + 4.0))
                    {
                        // A spike must exceed both three times the baseline and the baseline plus
                        // 4 counts. For example, a baseline of 1 needs more than 5 counts, and a
                        // baseline of 3 needs more than 9.
                        note(at + "channel " + chs[i] + " error spike ±" + amp.ToString("0.#", inv) + " counts (rest is ±" + baseAmp[i].ToString("0.#", inv) + ").");
                        events++;
                    }
                    // This compares against the previous round, not the start, so slow creep never
                    // reads as a jump. The threshold is max(5, 3 × baseline); a baseline of 4
                    // needs more than 12 counts.
                    if (on && !double.IsNaN(pos) && !double.IsNaN(lastPos[i]) && Math.Abs(pos - lastPos[i]) > Math.Max(5.0, 3.0 * baseAmp[i]))
                    {
                        note(at + "channel " + chs[i] + " position JUMPED " + (pos - lastPos[i]).ToString("+0;-0", inv) + " counts while nothing was commanded — counts lost or gained on the encoder line.");
                        events++;
                    }
                    enabled[i] = on;
                    // A NaN reading keeps the last good position, so the next good reading is
                    // compared with that one.
                    if (!double.IsNaN(pos)) lastPos[i] = pos;
                }
                if (chs.Length == 2 && enabled[0] && enabled[1])
                {
                    // Measured from the watch's own start, so only a split that grows while watching counts.
                    var d = Math.Abs(AutopilotMath.PairDivergenceCounts(lastPos[0], base0, lastPos[1], base1, 1.0));
                    if (!split && d > pairLimit)
                    {
                        note(at + "the pair SPLIT: the two sides are " + d.ToString("0", inv) + " counts apart from where they started — one side's encoder or coupling.");
                        events++;
                    }
                    // The flag stays set while the gap remains over the limit, so one split is
                    // counted once; it rearms when the gap falls back under.
                    split = d > pairLimit;
                }
                // A simulated rig answers instantly; pace it like a board so the watch does not spin.
                var left = (int)(WindowSec * 1000 * chs.Length - (clock.ElapsedMilliseconds - round));
                if (left > 0) Thread.Sleep(left);
            }
            // The reasons are tested in order, so a stop that coincides with the event limit or
            // the timeout is reported as stopped.
            note("watch ended after " + clock.Elapsed.TotalSeconds.ToString("0", inv) + " s (" + (stop() ? "stopped" : events >= MaxEvents ? "event limit" : "time up") + "): "
                + (events == 0 ? "no glitch seen — the wiring held still through everything touched." : events + " glitch(es) above — the second each happened points at what was being touched."));
        }
    }
}
