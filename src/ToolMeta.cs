using System;
using System.Globalization;
using System.IO;

namespace TorveFen
{
    /// <summary>
    /// What the tool table does not say about a bit: its kind (flat, v, ball…), V angle and the
    /// feed and depth of cut it likes. One key=value file per slot, DataDir\ToolMeta\T&lt;slot&gt;.txt:
    /// <code>Type=v
    /// VAngleDeg=60
    /// FeedMmMin=1200
    /// DocMm=0.5</code>
    /// A slot without a file is unknown (null), which the engrave screen reads as a flat end mill.
    /// </summary>
    public class ToolMeta
    {
        public class Entry
        {
            public string Type = "flat";
            public double VAngleDeg, DefaultFeedMmMin, DefaultDocMm;
            public bool IsV { get { return Type.Equals("v", StringComparison.OrdinalIgnoreCase); } }
        }

        private readonly string _dir;

        public ToolMeta(string dataDir) { _dir = Path.Combine(dataDir ?? "", "ToolMeta"); }

        public Entry Get(int slot)
        {
            string file = Path.Combine(_dir, "T" + slot.ToString(CultureInfo.InvariantCulture) + ".txt");
            try
            {
                if (!File.Exists(file)) return null;
                var e = new Entry();
                foreach (string raw in File.ReadAllLines(file))
                {
                    int i = raw.IndexOf('=');
                    if (i <= 0) continue;
                    string k = raw.Substring(0, i).Trim(), v = raw.Substring(i + 1).Trim();
                    double d;
                    bool num = double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
                    if (k.Equals("Type", StringComparison.OrdinalIgnoreCase) && v.Length > 0) e.Type = v.ToLowerInvariant();
                    else if (k.Equals("VAngleDeg", StringComparison.OrdinalIgnoreCase) && num) e.VAngleDeg = d;
                    else if (k.Equals("FeedMmMin", StringComparison.OrdinalIgnoreCase) && num) e.DefaultFeedMmMin = d;
                    else if (k.Equals("DocMm", StringComparison.OrdinalIgnoreCase) && num) e.DefaultDocMm = d;
                }
                return e;
            }
            catch { return null; }
        }
    }
}
