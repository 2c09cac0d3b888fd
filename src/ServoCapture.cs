namespace TorveFen
{
    /// <summary>One servo-rate capture: commanded position, measured
    /// position and output, aligned record by record.</summary>
    public sealed class ServoCapture
    {
        public double[] Cmd;
        public double[] Pos;
        public double[] Out;
        public double Dt;            // seconds per record
        public double MaxOutput;
        /// <summary>
        /// Length follows Cmd alone; Pos and Out are assumed to have the same length.
        /// </summary>
        public int Length { get { return Cmd == null ? 0 : Cmd.Length; } }
    }

    /// <summary>The identification metrics read off a closed-loop step
    /// response.</summary>
    public sealed class StepMetrics
    {
        public double StepCounts;
        public double RiseSec;
        public double OvershootPct;
        public double SettleSec;
        public double OscFreqHz;
        public double DecayRatio;
        public int Alternations;
        public double SatFrac;        // fraction of servo records with near-saturated output
        public double NoiseCounts;
        public double EndErrCounts;
        public bool Stalled;
        public bool Diverged;
        public bool SustainedOsc;

        public override string ToString()
        {
            System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;
            // Stalled is checked before Diverged, and either one replaces the whole summary, so
            // the timing figures are not shown.
            if (Stalled) return "STALLED";
            if (Diverged) return "DIVERGED";
            // Seconds are shown as whole milliseconds: a 0.0234 s rise prints "23 ms".
            return "rise " + (RiseSec * 1000.0).ToString("0", ci) + " ms, overshoot " + OvershootPct.ToString("0.#", ci)
                + "%, settle " + (SettleSec * 1000.0).ToString("0", ci) + " ms"
                + (SustainedOsc ? ", RINGING " + OscFreqHz.ToString("0", ci) + " Hz" : "")
                + (ReturnSustained ? ", RETURN RINGS " + ReturnOscFreqHz.ToString("0", ci) + " Hz undying" : "")
                + (SatFrac > 0.02 ? ", output saturated " + (SatFrac * 100.0).ToString("0", ci) + "%" : "");
        }

        // --- RETURN PHASE: the same ringing measurement, read over the
        // return movement instead of the forward step.
        public int ReturnAlternations;
        public double ReturnDecayRatio;
        public double ReturnOscFreqHz;
        public double ReturnSettleSec;
        /// <summary>
        /// Reported in ToString independently of the forward SustainedOsc flag.
        /// </summary>
        public bool ReturnSustained;
    }

    /// <summary>The identification metrics of one shaped move: following
    /// error over the move and the ringing at its tail.</summary>
    public sealed class MoveMetrics
    {
        public double SpanCounts;
        public double MovePeakFeCounts;
        public double MoveMeanFeCounts;
        public double TailRingFreqHz;       // NaN when no clean tail oscillation
        public double TailDecayRatio;       // NaN when no clean tail oscillation
        public int TailAlternations;
        public double TailSettleSec;
        public double SatFrac;              // fraction of records with near-saturated output
        public double NoiseCounts;
        public double EndErrCounts;
        public bool Stalled;
        public bool Diverged;
        public bool SustainedRing;

        /// <summary>
        /// Stalled or diverged moves print only the flag, as in StepMetrics.
        /// </summary>
        public override string ToString()
        {
            System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;
            if (Stalled) return "STALLED";
            if (Diverged) return "DIVERGED";
            // Tail ringing detail is given only with at least two alternations; a NaN frequency or
            // decay ratio prints "?" rather than "NaN".
            return "move FE peak " + MovePeakFeCounts.ToString("0.#", ci)
                + " counts (mean " + MoveMeanFeCounts.ToString("0.#", ci) + ")"
                + (TailAlternations >= 2
                    ? ", tail rings " + (double.IsNaN(TailRingFreqHz) ? "?" : TailRingFreqHz.ToString("0", ci))
                      + " Hz decaying x" + (double.IsNaN(TailDecayRatio) ? "?" : TailDecayRatio.ToString("0.00", ci))
                      + " settling in " + (TailSettleSec * 1000.0).ToString("0", ci) + " ms"
                    : ", tail settles in " + (TailSettleSec * 1000.0).ToString("0", ci) + " ms")
                + (SustainedRing ? " — NOT DYING" : "")
                + (SatFrac > 0.02 ? ", output saturated " + (SatFrac * 100.0).ToString("0", ci) + "%" : "");
        }
    }
}
