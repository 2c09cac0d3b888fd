/*
 * Turns a string into a QR symbol as a square grid of booleans, true meaning dark, and can draw it
 * into a bitmap. Encode picks the smallest of four sizes that holds the UTF-8 bytes, builds and
 * pads the bit stream, appends Reed-Solomon check bytes, lays out the fixed patterns, fills the
 * free cells in zigzag order and keeps whichever of the eight masks scores the lowest penalty. The
 * static constructor fills the GF(256) exponent and log tables that GfMul, RsEncode and Syndrome
 * share.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;

namespace TorveFen {
    /// <summary>Minimal QR encoder: byte mode, error-correction level L, versions 1-4 (single block).</summary>
    public static class QrCode {
        /// <summary>
        /// Indexed by version 1 to 4 with index 0 unused; Total minus Ecc is the data codeword
        /// count, and AlignPos is both the row and column of the single alignment pattern centre.
        /// </summary>
        static readonly int[] Total;
        static readonly int[] Ecc;
        static readonly int[] AlignPos;
        static readonly byte[] Exp;
        static readonly byte[] Log;

        /// <summary>Renders the text as a black-on-white bitmap with a 4-module quiet zone; null when it doesn't fit.</summary>
        public static Bitmap Render(string text, int targetPx) {
            bool[,] modules = null;
            // An exception from Encode is treated like text that does not fit: the method returns
            // null.
            try { modules = Encode(text); } catch { }
            if(modules == null) return null;
            int size = modules.GetLength(0);
            // Pixels per module over the symbol plus 4 quiet modules per side, at least 2; a
            // 21-module symbol with targetPx 200 gives 200 / 29 = 6 and a 174-pixel bitmap. The
            // caller receives the Bitmap and must dispose it.
            int scale = Math.Max(2, targetPx / (size + 8));
            int px = (size + 8) * scale;
            Bitmap bmp = new Bitmap(px, px);
            using(Graphics g = Graphics.FromImage(bmp)) {
                g.Clear(Color.White);
                using(SolidBrush black = new SolidBrush(Color.Black)) {
                    for(int r = 0; r < size; r++)
                        for(int c = 0; c < size; c++)
                            if(modules[r, c])
                                g.FillRectangle(black, (4 + c) * scale, (4 + r) * scale, scale, scale);
                }
            }
            return bmp;
        }

        public static bool[,] Encode(string text) {
            byte[] data = Encoding.UTF8.GetBytes(text ?? "");
            int version = -1;
            for(int v = 1; v <= 4; v++) {
                // Keeps 2 bytes for the 4-bit mode and 8-bit length header; version 1 has 26 - 7 =
                // 19 data codewords, so it holds 17 bytes, and version 4 holds 78, beyond which
                // Encode returns null.
                if(data.Length <= Total[v] - Ecc[v] - 2) { version = v; break; }
            }
            if(version < 0) return null;
            int size = 17 + 4 * version;
            int dataBytes = Total[version] - Ecc[version];

            List<bool> bits = new List<bool>();
            // Mode 4 is byte mode; the length fits in 8 bits because the capacity check keeps it
            // at 78 or less.
            AddBits(bits, 4, 4);
            AddBits(bits, data.Length, 8);
            foreach(byte b in data) AddBits(bits, b, 8);
            int term = 0;
            // Up to four zero terminator bits, fewer when the data area is nearly full, then zeros
            // to the next byte boundary.
            while(term < 4 && bits.Count < dataBytes * 8) { bits.Add(false); term++; }
            while(bits.Count % 8 != 0) bits.Add(false);

            List<byte> codewords = new List<byte>();
            for(int i = 0; i < bits.Count; i += 8) {
                int val = 0;
                for(int k = 0; k < 8; k++)
                    if(bits[i + k]) val |= 1 << (7 - k);
                codewords.Add((byte)val);
            }
            bool padToggle = true;
            // Remaining data codewords alternate 236 and 17, starting with 236.
            while(codewords.Count < dataBytes) {
                codewords.Add(padToggle ? (byte)236 : (byte)17);
                padToggle = !padToggle;
            }
            byte[] ecc = RsEncode(codewords.ToArray(), Ecc[version]);
            List<byte> stream = new List<byte>(codewords);
            stream.AddRange(ecc);

            bool[,] modules = new bool[size, size];
            bool[,] isFunction = new bool[size, size];
            PlaceFinder(modules, isFunction, 0, 0);
            PlaceFinder(modules, isFunction, size - 7, 0);
            PlaceFinder(modules, isFunction, 0, size - 7);
            for(int i = 0; i < size; i++) {
                // Row 6 and column 6 become timing lines, dark at even indices, except where a
                // finder already claimed the cell.
                if(!isFunction[6, i]) { modules[6, i] = i % 2 == 0; isFunction[6, i] = true; }
                if(!isFunction[i, 6]) { modules[i, 6] = i % 2 == 0; isFunction[i, 6] = true; }
            }
            if(version >= 2) PlaceAlign(modules, isFunction, AlignPos[version], AlignPos[version]);
            // Fixed dark module at row 4v+9, column 8; for version 1 that is (13, 8).
            modules[4 * version + 9, 8] = true;
            isFunction[4 * version + 9, 8] = true;
            // Format cells are only reserved here so the zigzag path skips them; WriteFormat fills
            // them for each mask.
            ReserveFormat(isFunction, size);

            List<int[]> path = ZigzagPath(size, isFunction);
            int bestMask = 0;
            long bestPenalty = long.MaxValue;
            for(int mask = 0; mask < 8; mask++) {
                bool[,] trial = (bool[,])modules.Clone();
                WriteData(trial, path, stream, mask);
                WriteFormat(trial, size, mask);
                long p = Penalty(trial, size);
                // Strict less-than keeps the lowest-numbered mask on a tie; each trial runs on a
                // clone so modules keeps only function patterns until the winner is written.
                if(p < bestPenalty) { bestPenalty = p; bestMask = mask; }
            }
            WriteData(modules, path, stream, bestMask);
            WriteFormat(modules, size, bestMask);
            return modules;
        }

        static void AddBits(List<bool> bits, int val, int n) {
            for(int i = n - 1; i >= 0; i--) bits.Add(((val >> i) & 1) != 0);
        }

        /// <summary>
        /// Draws the 7x7 finder with a one-module light border; border cells outside the grid are
        /// skipped, which lets corner origins 0 and size-7 work. Every cell drawn is marked as
        /// function.
        /// </summary>
        static void PlaceFinder(bool[,] m, bool[,] fun, int r0, int c0) {
            int size = m.GetLength(0);
            for(int dr = -1; dr <= 7; dr++) {
                for(int dc = -1; dc <= 7; dc++) {
                    int r = r0 + dr, c = c0 + dc;
                    if(r < 0 || c < 0 || r >= size || c >= size) continue;
                    bool dark;
                    if(dr >= 0 && dr <= 6 && dc >= 0 && dc <= 6) {
                        if(dr == 0 || dr == 6 || dc == 0 || dc == 6) dark = true;
                        else dark = dr >= 2 && dr <= 4 && dc >= 2 && dc <= 4;
                    } else {
                        dark = false;
                    }
                    m[r, c] = dark;
                    fun[r, c] = true;
                }
            }
        }

        static void PlaceAlign(bool[,] m, bool[,] fun, int cr, int cc) {
            for(int dr = -2; dr <= 2; dr++) {
                for(int dc = -2; dc <= 2; dc++) {
                    // Chebyshev distance from the centre: ring 1 is light, the centre and ring 2
                    // are dark.
                    m[cr + dr, cc + dc] = Math.Max(Math.Abs(dr), Math.Abs(dc)) != 1;
                    fun[cr + dr, cc + dc] = true;
                }
            }
        }

        static void ReserveFormat(bool[,] fun, int size) {
            // Row and column 8 beside the top-left finder, skipping index 6 where the timing lines
            // run.
            for(int i = 0; i <= 8; i++) {
                if(i != 6) { fun[8, i] = true; fun[i, 8] = true; }
            }
            fun[8, 8] = true;
            for(int i = 0; i < 8; i++) {
                fun[8, size - 1 - i] = true;
                fun[size - 1 - i, 8] = true;
            }
        }

        static List<int[]> ZigzagPath(int size, bool[,] fun) {
            List<int[]> path = new List<int[]>();
            bool upward = true;
            for(int col = size - 1; col > 0; col -= 2) {
                // Column 6 is the vertical timing line, so that pair shifts left to columns 5 and
                // 4 and every later pair stays shifted.
                if(col == 6) col = 5;
                for(int i = 0; i < size; i++) {
                    int row = upward ? size - 1 - i : i;
                    for(int k = 0; k < 2; k++) {
                        int c = col - k;
                        // In each pair the right column comes first; function cells get no path
                        // entry.
                        if(!fun[row, c]) path.Add(new int[] { row, c });
                    }
                }
                upward = !upward;
            }
            return path;
        }

        static bool MaskAt(int mask, int r, int c) {
            switch(mask) {
                case 0: return (r + c) % 2 == 0;
                case 1: return r % 2 == 0;
                case 2: return c % 3 == 0;
                case 3: return (r + c) % 3 == 0;
                case 4: return (r / 2 + c / 3) % 2 == 0;
                case 5: return r * c % 2 + r * c % 3 == 0;
                case 6: return (r * c % 2 + r * c % 3) % 2 == 0;
                default: return ((r + c) % 2 + r * c % 3) % 2 == 0;
            }
        }

        static void WriteData(bool[,] m, List<int[]> path, List<byte> stream, int mask) {
            for(int i = 0; i < path.Count; i++) {
                bool bit = false;
                int byteIndex = i / 8;
                // Path cells past the end of the stream get 0 before masking, filling the leftover
                // remainder cells.
                if(byteIndex < stream.Count) bit = ((stream[byteIndex] >> (7 - i % 8)) & 1) != 0;
                int r = path[i][0], c = path[i][1];
                m[r, c] = bit ^ MaskAt(mask, r, c);
            }
        }

        public static int FormatBits(int mask) {
            // Five data bits: 01 for level L on top, the mask in the low three; the remainder of
            // data shifted left 10 and divided by 1335 gives 10 check bits, and all 15 bits are
            // XORed with 21522, so mask 0 gives 30660.
            int data = 8 | mask;
            int rem = data << 10;
            for(int i = 14; i >= 10; i--)
                if(((rem >> i) & 1) != 0) rem ^= 1335 << (i - 10);
            return ((data << 10) | (rem & 1023)) ^ 21522;
        }

        static void WriteFormat(bool[,] m, int size, int mask) {
            int bits = FormatBits(mask);
            for(int i = 0; i < 15; i++) {
                bool bit = ((bits >> (14 - i)) & 1) != 0;
                // Most significant bit first; the first copy runs along row 8 and then up column 8
                // beside the top-left finder, skipping the timing cells (8,6) and (6,8).
                if(i < 6) m[8, i] = bit;
                else if(i == 6) m[8, 7] = bit;
                else if(i == 7) m[8, 8] = bit;
                else if(i == 8) m[7, 8] = bit;
                else m[14 - i, 8] = bit;
                // Second copy: bits 0 to 6 go up column 8 from the bottom edge, bits 7 to 14 along
                // row 8 out to the right edge.
                if(i < 7) m[size - 1 - i, 8] = bit;
                else m[8, size - 15 + i] = bit;
            }
        }

        static long Penalty(bool[,] m, int size) {
            long score = 0;
            for(int r = 0; r < size; r++) {
                int run = 1;
                // Runs one past the end so the last run in each row is scored; a run of 5 scores 3
                // and each extra module adds 1, so a run of 7 scores 5.
                for(int c = 1; c <= size; c++) {
                    if(c < size && m[r, c] == m[r, c - 1]) run++;
                    else {
                        if(run >= 5) score += 3 + (run - 5);
                        run = 1;
                    }
                }
            }
            for(int c = 0; c < size; c++) {
                int run = 1;
                for(int r = 1; r <= size; r++) {
                    if(r < size && m[r, c] == m[r - 1, c]) run++;
                    else {
                        if(run >= 5) score += 3 + (run - 5);
                        run = 1;
                    }
                }
            }
            // Each 2x2 block of one colour adds 3, and overlapping blocks each count.
            for(int r = 0; r + 1 < size; r++)
                for(int c = 0; c + 1 < size; c++)
                    if(m[r, c] == m[r, c + 1] && m[r, c] == m[r + 1, c] && m[r, c] == m[r + 1, c + 1])
                        score += 3;
            return score;
        }

        static QrCode() {
            Total = new int[] { 0, 26, 44, 70, 100 };
            Ecc = new int[] { 0, 7, 10, 15, 20 };
            AlignPos = new int[] { 0, 0, 18, 22, 26 };
            Exp = new byte[512];
            Log = new byte[256];
            int x = 1;
            // Doubling x and reducing by 285 when it reaches 8 bits visits all 255 nonzero field
            // elements, so Log inverts Exp.
            for(int i = 0; i < 255; i++) {
                Exp[i] = (byte)x;
                Log[x] = (byte)i;
                x <<= 1;
                if(x >= 256) x ^= 285;
            }
            // Exp repeats up to 512 so GfMul can index Log[a] + Log[b], at most 508, without a
            // modulo.
            for(int i = 255; i < 512; i++) Exp[i] = Exp[i - 255];
        }

        static byte GfMul(byte a, byte b) {
            if(a == 0 || b == 0) return 0;
            return Exp[Log[a] + Log[b]];
        }

        public static byte[] RsEncode(byte[] data, int ecLen) {
            byte[] gen = new byte[] { 1 };
            // Generator is the product of (x + Exp[i]) for i from 0 to ecLen-1, with gen[k] the
            // coefficient of x^k and gen[ecLen] equal to 1.
            for(int i = 0; i < ecLen; i++) {
                byte[] next = new byte[gen.Length + 1];
                for(int k = 0; k < gen.Length; k++) {
                    next[k] ^= GfMul(gen[k], Exp[i]);
                    next[k + 1] ^= gen[k];
                }
                gen = next;
            }
            byte[] rem = new byte[ecLen];
            // Division as a shift register: each data byte XORed with the leading remainder byte
            // is the factor for subtracting the scaled generator; the final ecLen bytes are the
            // check codewords.
            foreach(byte d in data) {
                byte factor = (byte)(d ^ rem[0]);
                Array.Copy(rem, 1, rem, 0, ecLen - 1);
                rem[ecLen - 1] = 0;
                if(factor != 0)
                    for(int k = 0; k < ecLen; k++)
                        rem[k] ^= GfMul(gen[gen.Length - 2 - k], factor);
            }
            return rem;
        }

        public static byte Syndrome(byte[] full, int power) {
            byte acc = 0;
            // Evaluates data followed by check bytes at Exp[power] by Horner's rule; for a
            // codeword from RsEncode this is 0 when power is below ecLen, since those are the
            // generator's roots.
            foreach(byte d in full) acc = (byte)(GfMul(acc, Exp[power]) ^ d);
            return acc;
        }
    }
}
