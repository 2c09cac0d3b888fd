using System;

namespace TorveFen.Updating
{
    /// <summary>
    /// This build's version and the one ordering every update decision uses: dotted numbers
    /// compared part by part, a missing part counting as 0. An unreadable version sorts
    /// LOWEST, so garbage can never raise the rollback floor nor pass as "newer".
    /// </summary>
    public static class AppVersion
    {
        public const string Current = "1.0.53";

        /// <summary>The rail label.</summary>
        public static string Display { get { return "v" + Current; } }

        public static int Compare(string a, string b)
        {
            int[] x = Parse(a), y = Parse(b);
            if (x == null || y == null) return (x == null ? 0 : 1) - (y == null ? 0 : 1);
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int p = i < x.Length ? x[i] : 0, q = i < y.Length ? y[i] : 0;
                if (p != q) return p < q ? -1 : 1;
            }
            return 0;
        }

        public static bool IsNewerThanCurrent(string v) { return Parse(v) != null && Compare(v, Current) > 0; }

        internal static bool Parses(string v) { return Parse(v) != null; }

        static int[] Parse(string v)
        {
            if (string.IsNullOrEmpty(v)) return null;
            string[] parts = v.Trim().Split('.');
            var n = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out n[i])) return null;
            return n;
        }
    }
}
