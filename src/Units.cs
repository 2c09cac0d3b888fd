using System;
using System.Globalization;
using System.Text;

namespace TorveFen
{
    /// <summary>
    /// Metric-canonical conversion for OPERATOR-ENTERED lengths and feeds (never
    /// applied to machine positions read back). Everything internal/on-disk is mm.
    /// </summary>
    public static class Units
    {
        public const double MmPerInch = 25.4;

        /// <summary>
        /// Until Bind is called, Inch reads false, so every conversion and label behaves as mm.
        /// </summary>
        private static HelmSettings _cfg;
        public static event Action Changed;

        public static void Bind(HelmSettings cfg) { _cfg = cfg; }

        public static bool Inch { get { return _cfg != null && _cfg.DisplayInch; } }
        /// <summary>
        /// Changed fires even with no settings bound, so listeners re-render although Inch stays
        /// false.
        /// </summary>
        public static void SetInch(bool inch) { if (_cfg != null) _cfg.DisplayInch = inch; Action h = Changed; if (h != null) h(); }
        public static void RaiseChanged() { Action h = Changed; if (h != null) h(); }

        public static string Label { get { return Inch ? "in" : "mm"; } }
        public static string FeedLabel { get { return Inch ? "in/min" : "mm/min"; } }

        /// <summary>Operator-typed value in the current display unit -> canonical mm.</summary>
        public static double ToMm(double disp) { return Inch ? disp * MmPerInch : disp; }
        /// <summary>Canonical mm -> current display unit (for pre-filling edits).</summary>
        public static double FromMm(double mm) { return Inch ? mm / MmPerInch : mm; }

        /// <summary>Canonical mm -> display string. inchDec/mmDec = decimals for each unit.</summary>
        public static string Len(double mm, int inchDec = 4, int mmDec = 3)
        {
            // Example: 25.4 mm in inch mode renders "1.0000"; in mm mode it renders "25.400".
            double d = Inch ? mm / MmPerInch : mm;
            return StripNegZero((d).ToString("F" + (Inch ? inchDec : mmDec), CultureInfo.InvariantCulture));
        }
        public static string LenU(double mm, int inchDec = 4, int mmDec = 3) { return Len(mm, inchDec, mmDec) + " " + Label; }

        /// <summary>Parse an operator-typed length in the current unit -> canonical mm.</summary>
        public static bool TryLen(string text, out double mm)
        {
            double d;
            if (!TryNum(text, out d)) { mm = 0; return false; }
            mm = Inch ? d * MmPerInch : d;
            return true;
        }

        /// <summary>Inch-canonical value (X lathe diameter, motion-plane rows, Z gauge) -> display unit string.</summary>
        public static string LenFromInch(double inches, string fmtInch = "0.####", string fmtMm = "0.####")
        {
            double d = Inch ? inches : inches * MmPerInch;
            return d.ToString(Inch ? fmtInch : fmtMm, CultureInfo.InvariantCulture);
        }

        /// <summary>Display string in the current unit -> canonical inches. Use this (not TryLen)
        /// when the result is stored/compared in inches internally.</summary>
        public static bool TryLenToInch(string text, out double inches)
        {
            double d;
            if (!TryNum(text, out d)) { inches = 0; return false; }
            // Example: typing 25.4 in mm mode stores 1 inch; in inch mode the typed value is
            // stored as is.
            inches = Inch ? d : d / MmPerInch;
            return true;
        }

        /// <summary>Machine-rate feed: canonical mm/min shown/accepted in the selected unit.</summary>
        public static string Feed(double mmPerMin, int inchDec = 1, int mmDec = 0)
        {
            double d = Inch ? mmPerMin / MmPerInch : mmPerMin;
            return d.ToString("F" + (Inch ? inchDec : mmDec), CultureInfo.InvariantCulture);
        }
        public static string FeedU(double mmPerMin, int inchDec = 1, int mmDec = 0) { return Feed(mmPerMin, inchDec, mmDec) + " " + FeedLabel; }

        /// <summary>Lenient parse of a typed number; ignores spaces, ' and _, and accepts
        /// either , or . as decimal separator with the other as thousands grouping.</summary>
        public static bool TryNum(string text, out double v)
        {
            v = 0;
            if (text == null) return false;
            StringBuilder sb = new StringBuilder(text.Length);
            foreach (char ch in text)
            {
                // Regular, non-breaking and thin spaces, apostrophes and underscores are dropped
                // anywhere, so "1 234'5" reads as 12345.
                if (ch == ' ' || ch == '\u00A0' || ch == '\u2009' || ch == '\'' || ch == '_') continue;
                sb.Append(ch);
            }
            string s = sb.ToString().Trim();
            if (s.Length == 0) return false;
            int commas = 0, dots = 0;
            foreach (char ch in s) { if (ch == ',') commas++; else if (ch == '.') dots++; }
            // When both separators appear, the last one is the decimal point. Example: "1.234,5"
            // gives 1234.5, but "12.34,5" is rejected because its grouping is not in threes.
            if (commas > 0 && dots > 0)
            {
                char dec = s.LastIndexOf(',') > s.LastIndexOf('.') ? ',' : '.';
                char grp = dec == ',' ? '.' : ',';
                if (!GroupsOfThree(s.Substring(0, s.LastIndexOf(dec)), grp)) return false;
                s = s.Replace(grp.ToString(), "").Replace(dec, '.');
            }
            else
            {
                char sep = commas > 0 ? ',' : '.';
                int n = commas > 0 ? commas : dots;
                // One separator kind repeated is grouping only: "1,234,567" gives 1234567 and
                // "1,23,4" is rejected. A single separator is always decimal, so "1,234" gives
                // 1.234, not 1234.
                if (n > 1)
                {
                    if (!GroupsOfThree(s, sep)) return false;
                    s = s.Replace(sep.ToString(), "");
                }
                else if (n == 1) s = s.Replace(sep, '.');
            }
            // NumberStyles.Float also accepts an exponent such as "1e3". NaN and infinity are
            // rejected, so v is left as 0.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && !double.IsNaN(v) && !double.IsInfinity(v);
        }

        private static bool GroupsOfThree(string text, char sep)
        {
            string[] parts = text.Split(sep);
            // Text with no separator has nothing to group and fails.
            if (parts.Length < 2) return false;
            for (int i = 0; i < parts.Length; i++)
            {
                string p = parts[i];
                // Only the leading group may carry a sign, and it holds 1 to 3 digits. Every later
                // group must be exactly 3 digits.
                if (i == 0 && p.Length > 0 && (p[0] == '-' || p[0] == '+')) p = p.Substring(1);
                if (i == 0 ? (p.Length < 1 || p.Length > 3) : p.Length != 3) return false;
                foreach (char ch in p) if (ch < '0' || ch > '9') return false;
            }
            return true;
        }

        /// <summary>Round-trip number rendering (G-code/param files), invariant culture.</summary>
        public static string Num(double v)
        {
            // NaN and infinity are written as "0", so emitted G-code and parameter text always
            // parses.
            if (double.IsNaN(v) || double.IsInfinity(v)) return "0";
            // Magnitudes of 1e16 and above go through F0 and carry no fraction digits.
            return StripNegZero(Math.Abs(v) >= 1e16
                ? v.ToString("F0", CultureInfo.InvariantCulture)
                : v.ToString("0.################", CultureInfo.InvariantCulture));
        }

        private static string StripNegZero(string t)
        {
            // Rounding a tiny negative can give "-0.000", which becomes "0.000". "-0.5" and a lone
            // "-" are returned unchanged.
            if (t.Length > 1 && t[0] == '-')
            {
                bool zero = true;
                for (int i = 1; i < t.Length; i++) { char c = t[i]; if (c != '0' && c != '.') { zero = false; break; } }
                if (zero) return t.Substring(1);
            }
            return t;
        }
    }
}
