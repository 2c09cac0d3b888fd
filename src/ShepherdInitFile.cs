using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace TorveFen
{
    /// <summary>
    /// Carries tuned values into the machine's INIT program: patch the existing chN->Name lines in
    /// place, or write a fresh init program when the machine has none. A value with no line to
    /// patch is reported, never appended by guess.
    /// </summary>
    public static class ShepherdInitFile
    {
        public sealed class Patch
        {
            /// <summary>The patched program, or null when nothing changed.</summary>
            public string Text;
            public int Patched;
            /// <summary>"chN->Name" for every value the program has no line for.</summary>
            public List<string> Missing = new List<string>();
        }

        /// <summary>What the master of an axis ships; the slave takes the loop and limits its twin runs with.</summary>
        private static readonly string[] MasterParams =
        {
            "P", "D", "FFVel", "FFAccel", "MaxOutput", "MaxFollowingError", "MaxErr",
            "DeadBandRange", "DeadBandGain", "OutputOffset", "Vel", "Accel", "Jerk"
        };
        private static readonly string[] SlaveParams = { "P", "D", "FFVel", "FFAccel", "MaxOutput", "MaxFollowingError", "MaxErr" };
        private static readonly string[] IntParams = { "InputMode", "OutputMode", "InputChan0", "InputChan1", "OutputChan0", "OutputChan1", "MasterAxis" };
        private static readonly string[] WiringParams =
        {
            "InputMode", "OutputMode", "InputChan0", "InputChan1", "OutputChan0", "OutputChan1",
            "InputGain0", "InputOffset0", "OutputGain", "OutputOffset", "InvDistPerCycle", "Lead"
        };

        /// <summary>
        /// The text with the first "chN->Name = number" replaced by value, or null when the program
        /// has no such line (or the value is NaN). Zero and negative values are written as they are.
        /// </summary>
        public static string ReplaceServoParam(string text, int ch, string name, double value)
        {
            if (string.IsNullOrEmpty(text) || double.IsNaN(value) || double.IsInfinity(value))
                return null;
            var re = LineOf(ch, name);
            if (!re.IsMatch(text))
                return null;
            return re.Replace(text, "${1}" + Num(name, value), 1);
        }

        /// <summary>Writes every Ok result's values into the program's existing lines.</summary>
        public static Patch PatchExisting(string initText, AutopilotAxisResult[] results)
        {
            var patch = new Patch();
            var text = initText;
            foreach (var r in results ?? new AutopilotAxisResult[0])
            {
                if (r == null || !r.Ok)
                    continue;
                foreach (var name in MasterParams)
                    Put(ref text, patch, r.Ch, name, ValueOf(r, name));
                // APPLY re-runs INIT, so a sign the Autopilot corrected on the board must reach the program
                // too: a reversed encoder flips InputGain0, a reversed direction flips both gains.
                if (r.InputFlipped != r.DirectionFlipped)
                    Negate(ref text, patch, r.Ch, "InputGain0");
                if (r.DirectionFlipped)
                    Negate(ref text, patch, r.Ch, "OutputGain");
                if (r.SlaveCh < 0)
                    continue;
                foreach (var name in SlaveParams)
                    Put(ref text, patch, r.SlaveCh, name, ValueOf(r, name));
                Put(ref text, patch, r.SlaveCh, "SlaveGain", r.SlaveGainLive);
                Put(ref text, patch, r.SlaveCh, "MasterAxis", r.Ch);
                // A sign corrected on the slave motor is live on the board but not in the results:
                // the operator carries it over rather than the program guessing it.
                patch.Missing.Add("ch" + r.SlaveCh + "->InputGain0");
                patch.Missing.Add("ch" + r.SlaveCh + "->OutputGain");
            }
            if (patch.Patched > 0)
                patch.Text = text;
            return patch;
        }

        /// <summary>
        /// A complete init program for the channels of every Ok result: their wiring as read from
        /// the board, the tuned values, slave gearing, enables (slave before master) and the
        /// coordinate system. Null when no result is Ok.
        /// </summary>
        public static string BuildFresh(AutopilotAxisResult[] results, Dictionary<int, Dictionary<string, double>> wiring, int[] axisChannels)
        {
            var ok = new List<AutopilotAxisResult>();
            foreach (var r in results ?? new AutopilotAxisResult[0])
                if (r != null && r.Ok) ok.Add(r);
            if (ok.Count == 0)
                return null;
            var sb = new StringBuilder();
            sb.Append("#include \"KMotionDef.h\"\r\n\r\n");
            sb.Append("// TorveFen SHEPHERD - init program generated " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " from measured Autopilot results.\r\n");
            sb.Append("// Wiring is as read from the board; loop values, limits and speeds are what the Autopilot proved.\r\n\r\n");
            sb.Append("main()\r\n{\r\n");
            foreach (var r in ok)
            {
                foreach (var ch in r.SlaveCh >= 0 ? new[] { r.Ch, r.SlaveCh } : new[] { r.Ch })
                {
                    var isSlave = ch == r.SlaveCh;
                    sb.Append("    // " + r.Name + (isSlave ? " slave" : "") + "\r\n");
                    Dictionary<string, double> w;
                    if (wiring != null && wiring.TryGetValue(ch, out w))
                        foreach (var name in WiringParams)
                        {
                            double v;
                            // The master's trimmed offset is a tuned value and is written below.
                            if (!isSlave && name == "OutputOffset") continue;
                            if (w.TryGetValue(name, out v)) Line(sb, ch, name, v);
                        }
                    foreach (var name in isSlave ? SlaveParams : MasterParams)
                        Line(sb, ch, name, ValueOf(r, name));
                    if (isSlave)
                    {
                        Line(sb, ch, "SlaveGain", r.SlaveGainLive);
                        Line(sb, ch, "MasterAxis", r.Ch);
                    }
                }
            }
            sb.Append("\r\n");
            foreach (var r in ok)
            {
                // The slave first, so the master never drives the beam alone.
                if (r.SlaveCh >= 0) sb.Append("    EnableAxis(" + r.SlaveCh + ");\r\n");
                sb.Append("    EnableAxis(" + r.Ch + ");\r\n");
            }
            var c = new int[4];
            for (var i = 0; i < 4; i++)
                c[i] = axisChannels != null && i < axisChannels.Length ? axisChannels[i] : -1;
            sb.Append("    DefineCoordSystem(" + c[0] + "," + c[1] + "," + c[2] + "," + c[3] + ");\r\n");
            sb.Append("}\r\n");
            return sb.ToString();
        }

        private static double ValueOf(AutopilotAxisResult r, string name)
        {
            switch (name)
            {
                case "P": return r.P;
                case "D": return r.D;
                case "FFVel": return r.FFVel;
                case "FFAccel": return r.FFAccel;
                case "MaxOutput": return r.MaxOutput;
                case "MaxFollowingError": return r.MaxFollowingError;
                case "MaxErr": return r.MaxErr;
                case "DeadBandRange": return r.DeadBandRange;
                case "DeadBandGain": return r.DeadBandGain;
                case "OutputOffset": return r.OutputOffset;
                case "Vel": return r.Vel;
                case "Accel": return r.Accel;
                case "Jerk": return r.Jerk;
                default: return double.NaN;
            }
        }

        private static void Put(ref string text, Patch patch, int ch, string name, double value)
        {
            if (double.IsNaN(value))
                return;
            var next = ReplaceServoParam(text, ch, name, value);
            if (next == null)
            {
                patch.Missing.Add("ch" + ch + "->" + name);
                return;
            }
            text = next;
            patch.Patched++;
        }

        private static void Negate(ref string text, Patch patch, int ch, string name)
        {
            var m = string.IsNullOrEmpty(text) ? null : LineOf(ch, name).Match(text);
            double v;
            if (m == null || !m.Success || !double.TryParse(m.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
            {
                patch.Missing.Add("ch" + ch + "->" + name);
                return;
            }
            Put(ref text, patch, ch, name, -v);
        }

        private static Regex LineOf(int ch, string name)
        {
            return new Regex("(\\bch" + ch + "\\s*->\\s*" + name + "\\s*=\\s*)([-+0-9.eE]+)");
        }

        private static void Line(StringBuilder sb, int ch, string name, double value)
        {
            if (!double.IsNaN(value) && !double.IsInfinity(value))
                sb.Append("    ch" + ch + "->" + name + "=" + Num(name, value) + ";\r\n");
        }

        private static string Num(string name, double value)
        {
            return Array.IndexOf(IntParams, name) >= 0
                ? ((int)value).ToString(CultureInfo.InvariantCulture)
                : value.ToString("0.##########", CultureInfo.InvariantCulture);
        }
    }
}
