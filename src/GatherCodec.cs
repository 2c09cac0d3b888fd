using System;
using System.Collections.Generic;

namespace TorveFen
{
    /// <summary>
    /// The capture gather's word format. Each servo sample is six doubles read back as twelve
    /// 32-bit words: Dest, Position, Output, then three filler slots the gather program fills with
    /// <see cref="Filler"/>. Which half of a double comes first is the board's business; the
    /// filler proves it, and a capture whose filler verifies in neither order is refused.
    /// </summary>
    public static class GatherCodec
    {
        public const int WordsPerSample = 12;
        /// <summary>The filler's two halves differ (0xBFF00000 / 0), so only one word order reads it back.</summary>
        public const double Filler = -1.0;

        /// <summary>1 = low word first, 2 = high word first, 0 = neither order reads the filler back.</summary>
        public static int ProveOrder(List<uint> raw)
        {
            if (raw == null || raw.Count < WordsPerSample)
                return 0;
            if (FillerHolds(raw, true)) return 1;
            if (FillerHolds(raw, false)) return 2;
            return 0;
        }

        /// <summary>Splits the words into command, position and output; returns the sample count.</summary>
        public static int Decode(List<uint> raw, bool lowFirst, out double[] cmd, out double[] pos, out double[] outp)
        {
            var n = raw == null ? 0 : raw.Count / WordsPerSample;
            cmd = new double[n];
            pos = new double[n];
            outp = new double[n];
            for (var i = 0; i < n; i++)
            {
                var at = i * WordsPerSample;
                cmd[i] = Word(raw, at, lowFirst);
                pos[i] = Word(raw, at + 2, lowFirst);
                outp[i] = Word(raw, at + 4, lowFirst);
            }
            return n;
        }

        private static bool FillerHolds(List<uint> raw, bool lowFirst)
        {
            var n = raw.Count / WordsPerSample;
            for (var i = 0; i < n; i++)
                for (var slot = 3; slot < 6; slot++)
                    if (Word(raw, i * WordsPerSample + slot * 2, lowFirst) != Filler)
                        return false;
            return true;
        }

        private static double Word(List<uint> raw, int at, bool lowFirst)
        {
            ulong lo = lowFirst ? raw[at] : raw[at + 1];
            ulong hi = lowFirst ? raw[at + 1] : raw[at];
            return BitConverter.Int64BitsToDouble((long)(hi << 32 | lo));
        }
    }
}
