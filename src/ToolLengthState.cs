using System;
using System.Collections.Generic;
using System.Globalization;

namespace TorveFen
{
    /// <summary>
    /// Whether a tool's length in the table was measured for its current insertion. Session only: a
    /// length from an earlier session (or from before the last tool change) is stale, because the
    /// tool may sit at a different depth in the collet now.
    /// </summary>
    public static class ToolLengthState
    {
        static readonly object _lock = new object();
        static readonly Dictionary<int, DateTime> _probed = new Dictionary<int, DateTime>();

        public static void MarkProbed(int slot)
        {
            lock (_lock) _probed[slot] = DateTime.Now;
        }

        /// <summary>A tool change reseats the tool, so no measurement still holds.</summary>
        public static void MarkToolChanged()
        {
            lock (_lock) _probed.Clear();
        }

        public static bool IsFresh(int slot)
        {
            lock (_lock) return _probed.ContainsKey(slot);
        }

        /// <summary>The LENGTH STATUS text; SETUP colours it by IsFresh and a "STALE" prefix.</summary>
        public static string Describe(int slot, double lengthIn)
        {
            DateTime t;
            lock (_lock)
                if (_probed.TryGetValue(slot, out t)) return "FRESH · probed " + t.ToString("HH:mm", CultureInfo.InvariantCulture);
            return lengthIn != 0 ? "STALE — probe after insert" : "NOT MEASURED";
        }
    }
}
