using System.Collections.Generic;
using System.Globalization;

namespace TorveFen
{
    /// <summary>
    /// Which board this PC drives when the bus carries several: deterministic, so one copy of
    /// TorveFen always ends up on exactly one machine. BoardId 0 in the settings means no choice
    /// has been recorded.
    /// </summary>
    public static class BoardSelection
    {
        public enum Outcome { NoBoards, Configured, Single, NeedsChoice, ConfiguredMissing }

        /// <summary>
        /// NoBoards: the configured id. The configured board present: it. A configured board absent:
        /// the first present (the caller rebinds to it). Nothing configured: the only board, or the
        /// first of several with NeedsChoice so the operator is asked.
        /// </summary>
        public static int Resolve(int configuredId, int[] ids, int nboards, out Outcome outcome)
        {
            List<int> present = Trim(ids, nboards);
            if (present.Count == 0) { outcome = Outcome.NoBoards; return configuredId; }
            if (configuredId != 0)
            {
                if (present.Contains(configuredId)) { outcome = Outcome.Configured; return configuredId; }
                outcome = Outcome.ConfiguredMissing;
                return present[0];
            }
            outcome = present.Count == 1 ? Outcome.Single : Outcome.NeedsChoice;
            return present[0];
        }

        /// <summary>The first nboards ids the enumeration returned (it may report fewer).</summary>
        public static List<int> Trim(int[] ids, int nboards)
        {
            var r = new List<int>();
            if (ids != null) for (int i = 0; i < nboards && i < ids.Length; i++) r.Add(ids[i]);
            return r;
        }

        public static string Describe(int board)
        {
            // Values 0 to -15 are plain board indexes. Other values below 0x00FFFFFF are shown in
            // hex. Everything else is shown as four dotted bytes from the high byte down.
            if (board <= 0 && board >= -15) return "board " + board;
            uint u = unchecked((uint)board);
            if (u < 0x00FFFFFF) return "KFLOP 0x" + board.ToString("X", CultureInfo.InvariantCulture);
            return string.Format(CultureInfo.InvariantCulture, "Kogna {0}.{1}.{2}.{3}", (u >> 24) & 0xFF, (u >> 16) & 0xFF, (u >> 8) & 0xFF, u & 0xFF);
        }
    }
}
