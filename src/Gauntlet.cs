namespace TorveFen
{
    /// <summary>
    /// The commission gauntlet's acceptance logic, expressed as pure
    /// functions of captured facts, so the gates are testable away from
    /// the hardware.
    /// </summary>
    public static class Gauntlet
    {
        /// <summary>
        /// True when the soft limits are set AND plausible AND lo&lt;hi.
        /// </summary>
        public static bool LimitsSet(Facts f)
        {
            // NaN is checked first because the NaN default in Facts means "never entered"; an
            // equal or inverted pair fails the final test.
            return f != null
                && !double.IsNaN(f.LimitLoMm) && !double.IsNaN(f.LimitHiMm)
                && HelmSettings.PlausibleSoftLimitMm(f.LimitLoMm)
                && HelmSettings.PlausibleSoftLimitMm(f.LimitHiMm)
                && f.LimitHiMm > f.LimitLoMm;
        }

        /// <summary>
        /// May the identification stage run?  Requires BOTH a completed home
        /// sequence AND the operator's soft limits.  The reason names what
        /// is missing, so the caller can say what to do next.
        /// </summary>
        public static bool CanIdentify(Facts f, out string why)
        {
            // A null Facts counts as neither homed nor limited, so the both-missing message is
            // reported.
            bool homed = f != null && f.Homed;
            bool limits = LimitsSet(f);
            // The reason is empty only on success; every false return sets a non-empty message.
            if (homed && limits) { why = ""; return true; }
            // The branches are ordered so the message names exactly what is missing, both first,
            // then each alone.
            if (!homed && !limits)
                why = "the machine is not homed and has no soft limits — the frame is unreferenced and nothing bounds a long stroke";
            else if (!homed)
                why = "the machine is not homed — positions are unreferenced, and identification makes claims about the whole travel";
            else
                why = "no soft limits are set — nothing bounds the identification strokes";
            return false;
        }

        /// <summary>
        /// The completion card shown when Stage A ends with identification
        /// still locked; the reason is embedded in the text.
        /// </summary>
        public static string StageACompleteCard(string why)
        {
            // The reason is spliced mid-sentence and followed by a period, so it should have no
            // trailing punctuation of its own.
            return "STAGE A COMPLETE — the axis moves and holds position on conservative, measured values. Full identification stays LOCKED: " + why
                + ". NEXT (stage B): run the GUIDED SWITCH SETUP, home the machine, and set the soft limits. Then run the Autopilot again — it keeps today's plant facts and resumes at identification inside the referenced frame.";
        }

        /// <summary>
        /// The message reported when the frame is referenced (homed, soft
        /// limits set) and identification is unlocked.
        /// </summary>
        public static string StageCOpenCard(double loMm, double hiMm)
        {
            // Limits are rounded to whole millimetres with the invariant culture, so 12.6..487.4
            // displays as "13..487 mm".
            return "referenced frame present (homed; soft limits " + loMm.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                + ".." + hiMm.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                + " mm) — identification unlocked. Stage-A plant facts carry over; stage-A positions do not (homing rebased the frame).";
        }

        /// <summary>
        /// Everything the supervisor knows, captured before any gate runs.
        /// </summary>
        public sealed class Facts
        {
            public bool Homed;
            /// <summary>
            /// NaN marks limits that were never captured; LimitsSet rejects them.
            /// </summary>
            public double LimitLoMm = double.NaN, LimitHiMm = double.NaN;
        }
    }
}
