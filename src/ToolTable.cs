/*
 * Reads and writes the tool table as fixed-column text. Load treats every line up to and including
 * the first blank one as header, then parses each later line with ParseLine and drops lines it
 * rejects. Save writes the header and the blank line that Load depends on, followed by one
 * formatted row per tool.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TorveFen {
    public class ToolRow {
        public int Slot;
        public int Id;
        public double Length;
        public double Diameter;
        public double XOffset;
        public double YOffset;
        public double FeedTime;
        public double FeedDist;
        public string Comment = "";
        public string Image = "";
    }

    /// <summary>Tool-table text file: a header, a blank line, then one row per tool with quoted comment and image.</summary>
    public static class ToolTableFile {
        public static List<ToolRow> Load(string path) {
            List<ToolRow> rows = new List<ToolRow>();
            // A missing file yields an empty list rather than an error.
            if(!File.Exists(path)) return rows;
            bool pastHeader = false;
            foreach(string line in File.ReadAllLines(path)) {
                if(!pastHeader) {
                    if(line.Trim().Length == 0) pastHeader = true;
                } else {
                    ToolRow row = ParseLine(line);
                    if(row != null) rows.Add(row);
                }
            }
            return rows;
        }

        static ToolRow ParseLine(string line) {
            if(line.Trim().Length == 0) return null;
            List<string> quoted = new List<string>();
            int open = line.IndexOf('"');
            // Numeric fields come only from text before the first quote; quoted sections are then
            // taken in pairs, and an unmatched final quote is ignored.
            string plain = open >= 0 ? line.Substring(0, open) : line;
            while(open >= 0) {
                int close = line.IndexOf('"', open + 1);
                if(close < 0) break;
                quoted.Add(line.Substring(open + 1, close - open - 1));
                open = line.IndexOf('"', close + 1);
            }
            string[] parts = plain.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Slot, id, length and diameter columns are required and slot and id must be integers,
            // or the line is dropped; offset and feed columns may be absent.
            if(parts.Length < 4) return null;
            ToolRow row = new ToolRow();
            int slot, id;
            if(!int.TryParse(parts[0], out slot) || !int.TryParse(parts[1], out id)) return null;
            row.Slot = slot;
            row.Id = id;
            row.Length = Num(parts, 2);
            row.Diameter = Num(parts, 3);
            row.XOffset = Num(parts, 4);
            row.YOffset = Num(parts, 5);
            row.FeedTime = Num(parts, 6);
            row.FeedDist = Num(parts, 7);
            if(quoted.Count > 0) row.Comment = quoted[0];
            if(quoted.Count > 1) row.Image = quoted[1];
            return row;
        }

        static double Num(string[] parts, int i) {
            double v;
            // Missing or unparsable columns become 0; the invariant culture makes a period the
            // decimal separator regardless of locale.
            if(i < parts.Length && double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;
            return 0;
        }

        public static void Save(string path, IList<ToolRow> rows) {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("SLOT    ID        LENGTH         DIAMETER        XOFFSET        YOFFSET        FEEDTIME        FEEDDIST   COMMENT     IMAGE");
            sb.AppendLine();
            foreach(ToolRow r in rows) {
                // Fixed widths keep columns aligned; feed values get one decimal, so finer values
                // are rounded on save. Double quotes in comment or image become apostrophes
                // because ParseLine has no escape and would split the text there.
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                    "{0,3} {1,6} {2,15:F6} {3,15:F6} {4,15:F6} {5,15:F6} {6,15:F1} {7,15:F1} \"{8}\" \"{9}\"",
                    r.Slot, r.Id, r.Length, r.Diameter, r.XOffset, r.YOffset, r.FeedTime, r.FeedDist,
                    (r.Comment ?? "").Replace('"', '\''), (r.Image ?? "").Replace('"', '\'')));
            }
            File.WriteAllText(path, sb.ToString());
        }
    }
}
