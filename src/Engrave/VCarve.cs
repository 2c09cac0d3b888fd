using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TorveFen.GCode;
using static TorveFen.GCode.QuickParts;

namespace TorveFen.Engrave
{
    /// <summary>
    /// V-carve sign carving. Regions come from closed artwork paths (outer boundaries; closed paths nested
    /// inside another count as counters/holes). Each region's medial axis is cut at the depth where the
    /// V-bit touches both sides (<c>R/tan(half-angle)</c>). Where that depth is clamped at <c>VMaxDepthMm</c>,
    /// the floor left at maximum depth is cleared flat.
    /// </summary>
    public static class VCarve
    {
        /// <summary>
        /// G-code needs '.' as the decimal separator whatever the machine's culture, so every
        /// number is formatted with the invariant culture.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private const double SampleStepMm = 0.2;

        /// <summary>
        /// Rounds to at most three decimals and drops trailing zeros, e.g. 1.23456 gives "1.235"
        /// and 2.0 gives "2".
        /// </summary>
        private static string F(double v)
        {
            return v.ToString("0.###", Inv);
        }

        /// <summary>
        /// Adaptive medial-axis sample step: aim for ~300 step-long segments around the whole boundary
        /// (letter-height scale), capped at 0.2 mm (precision on small/thin artwork) and floored at 0.02
        /// mm (so a very detailed outline can't blow the Delaunay triangle count up).
        /// </summary>
        private static double StepFor(ArtPath outer, List<ArtPath> holes)
        {
            double perim = RingPerim(outer);
            if (holes != null)
            {
                foreach (ArtPath h in holes) perim += RingPerim(h);
            }
            // The floor at perim/1500 is applied after the 0.2 mm cap and wins over it. 30 mm of
            // outline gives 0.1; 600 mm gives 2 capped to 0.2, then floored to 0.4. So a region
            // gets at most about 1500 samples.
            double step = perim / 300.0;
            if (step > SampleStepMm) step = SampleStepMm;
            if (step < perim / 1500.0) step = perim / 1500.0;
            if (step < 0.02) step = 0.02;
            return step;
        }

        private static double RingPerim(ArtPath path)
        {
            double len = 0.0;
            List<Pt> pts = path.Points;
            for (int i = 0; i < pts.Count; i++)
            {
                Pt a = pts[i];
                // The wrap-around term closes the ring, so the last vertex must not repeat the
                // first.
                Pt b = pts[(i + 1) % pts.Count];
                len += EngraveCam.Dist(a.X, a.Y, b.X, b.Y);
            }
            return len;
        }

        // ---- main emit ----

        internal static string Emit(StringBuilder sb, Artwork art, EngraveCam.Params p, double top, double safe, ref double cutLen, out bool anyClamped)
        {
            // Errors come back as a message string and null means success. anyClamped is cleared
            // first so that an early return never reports a clamp.
            anyClamped = false;
            if (p.VAngleDeg < 10.0 || p.VAngleDeg > 170.0)
                return "V-bit included angle " + F(p.VAngleDeg) + "° is outside the usable 10–170° range.";
            if (p.VMaxDepthMm <= 0.0) return "V-carve max depth must be positive.";
            if (art.OpenCount > 0 && art.ClosedCount == 0)
                return "V-CARVE needs closed regions — this artwork is open strokes only (use CENTERLINE).";

            List<ArtPath> closed = new List<ArtPath>();
            // Closed paths with fewer than three points enclose no area and are left out of
            // nesting and region building.
            foreach (ArtPath ap in art.Paths) if (ap.Closed && ap.Points.Count >= 3) closed.Add(ap);
            if (closed.Count == 0) return "Artwork has no closed regions.";

            // A self-intersecting outline has no single "inside": where its lobes cross, the medial axis
            // mixes the crossing's local lobes with the rest of the boundary, so the carve depth there is
            // meaningless. Refuse instead.
            foreach (ArtPath cp in closed)
            {
                if (EngraveCam.SelfIntersects(cp))
                    return "the artwork outline self-intersects — fix the crossing in the design tool (V-carve depth is undefined across a self-intersection).";
            }
            // Two closed outlines whose BOUNDARIES cross (touching letters): the same problem as a
            // figure-eight, but across two rings.
            // Nesting (one ring inside another) is fine and not a crossing — segment-vs-segment only.
            for (int ci = 0; ci < closed.Count; ci++)
            {
                for (int cj = ci + 1; cj < closed.Count; cj++)
                {
                    if (EngraveCam.PathsCross(closed[ci], closed[cj]))
                        return "two outlines cross each other (touching letters?) — add letter spacing or use a non-connecting font (V-carve depth is undefined where outlines overlap).";
                }
            }

            int n = closed.Count;
            // O(n²) containment pass. If several closed paths enclose i, the one that is itself
            // inside the current choice replaces it, so the innermost enclosing path wins.
            int[] parent = new int[n]; // nearest enclosing closed path, or -1
            for (int i = 0; i < n; i++)
            {
                parent[i] = -1;
                for (int j = 0; j < n; j++)
                {
                    if (i == j) continue;
                    if (EngraveCam.Contains(closed[j], closed[i]))
                    {
                        if (parent[i] < 0 || EngraveCam.Contains(closed[parent[i]], closed[j])) parent[i] = j;
                    }
                }
            }
            // Half of the included angle in radians (deg·π/360). For a 90° bit tanHalf = 1; for
            // 60° it is tan 30° ≈ 0.577.
            double tanHalf = Math.Tan(p.VAngleDeg * Math.PI / 360.0);
            int regionN = 0;
            for (int root = 0; root < n; root++)
            {
                // Only top-level outlines become regions. Their direct children are the holes, and
                // regions are numbered in path order for the messages.
                if (parent[root] >= 0) continue;
                List<ArtPath> holes = new List<ArtPath>();
                for (int i = 0; i < n; i++) if (parent[i] == root) holes.Add(closed[i]);
                regionN++;
                // The first region that fails stops the whole emit, and G-code already written for
                // earlier regions stays in sb.
                string err = EmitRegion(sb, closed[root], holes, p, tanHalf, top, safe, regionN, ref cutLen, ref anyClamped);
                if (err != null) return err;
            }
            return null;
        }

        /// <summary>
        /// Medial-axis pass for one region: build the medial axis (see <see cref="BuildMedialAxis"/>), order
        /// its chains nearest-neighbour and cut each one with depth = R / tan(half-angle), clamped at the max
        /// depth. If the clamp was hit, the floor at max depth is cleared flat: by inward offsets of the
        /// outline when the region has no holes, otherwise by the marching-squares rings of
        /// <see cref="FlatClearRings"/>.
        /// </summary>
        private static string EmitRegion(StringBuilder sb, ArtPath outer, List<ArtPath> holes, EngraveCam.Params p, double tanHalf, double top, double safe, int regionN, ref double cutLen, ref bool anyClamped)
        {
            MedialAxis ma = BuildMedialAxis(outer, holes);
            // With no chains, BestR ≤ 0 means no interior circumcenter was found, which includes
            // the case of fewer than 6 boundary samples.
            if (ma.Chains.Count == 0)
            {
                if (ma.BestR <= 0) return "region " + regionN.ToString(Inv) + " produced no medial axis (degenerate geometry).";
                // Fallback: the deepest interior circumcenter alone — still a point on the medial axis.
                ma.Chains.Add(new List<MaPt> { new MaPt(ma.BestX, ma.BestY, ma.BestR), new MaPt(ma.BestX, ma.BestY, ma.BestR) });
            }

            sb.Append("(v-carve region ").Append(regionN.ToString(Inv)).Append(" · ").Append(ma.Chains.Count.ToString(Inv)).Append(" chains)\n");
            // Order chains nearest-neighbour across the whole region (reverse where it helps), so we hop between adjacent features rather than zig-zag.
            List<List<MaPt>> remaining = new List<List<MaPt>>(ma.Chains);
            List<List<MaPt>> ordered = new List<List<MaPt>>();
            // The nearest-neighbour search starts from the work origin (0,0).
            double curX = 0.0, curY = 0.0;
            while (remaining.Count > 0)
            {
                int bestIdx = 0;
                double bestGap = double.MaxValue;
                bool bestReverse = false;
                for (int i = 0; i < remaining.Count; i++)
                {
                    List<MaPt> c = remaining[i];
                    double gapFwd = EngraveCam.Dist(curX, curY, c[0].X, c[0].Y);
                    double gapRev = EngraveCam.Dist(curX, curY, c[c.Count - 1].X, c[c.Count - 1].Y);
                    if (gapFwd < bestGap) { bestGap = gapFwd; bestIdx = i; bestReverse = false; }
                    if (gapRev < bestGap) { bestGap = gapRev; bestIdx = i; bestReverse = true; }
                }
                List<MaPt> chain = remaining[bestIdx];
                remaining.RemoveAt(bestIdx);
                // This reverses the shared list in place. Reversing does not change the depths,
                // since R travels with each point.
                if (bestReverse) chain.Reverse();
                ordered.Add(chain);
                curX = chain[chain.Count - 1].X;
                curY = chain[chain.Count - 1].Y;
            }

            bool anyClampedRegion = false;
            foreach (List<MaPt> chain in ordered)
            {
                // Single-point chains are skipped because they have no segment to cut.
                if (chain.Count < 2) continue;
                MaPt first = chain[0];
                sb.Append("G0 X").Append(F(first.X)).Append(" Y").Append(F(first.Y)).Append("\n");
                // Each chain starts with a rapid move at the current height, then plunges at the
                // plunge feed straight to the depth of its first point. The cut feed is set
                // afterwards for the XY moves.
                double firstZ = top - DepthAt(first.R, tanHalf, p.VMaxDepthMm, ref anyClampedRegion);
                sb.Append("G1 Z").Append(F(firstZ)).Append(" F").Append(F(p.PlungeMmMin)).Append("\n");
                sb.Append("F").Append(F(p.FeedMmMin)).Append("\n");
                double px = first.X, py = first.Y;
                for (int i = 1; i < chain.Count; i++)
                {
                    MaPt m = chain[i];
                    double z = top - DepthAt(m.R, tanHalf, p.VMaxDepthMm, ref anyClampedRegion);
                    sb.Append("G1 X").Append(F(m.X)).Append(" Y").Append(F(m.Y)).Append(" Z").Append(F(z)).Append("\n");
                    // cutLen counts XY distance only, not the Z change along the chain.
                    cutLen += EngraveCam.Dist(px, py, m.X, m.Y);
                    px = m.X; py = m.Y;
                }
                sb.Append("G0 Z").Append(F(safe)).Append("\n");
            }

            // Flat clear at max depth wherever the medial-axis depth was clamped.
            if (anyClampedRegion)
            {
                anyClamped = true;
                // Surface distance at which the V depth reaches the max. With a 90° bit and 3 mm
                // max depth, clampR = 3 mm.
                double clampR = p.VMaxDepthMm * tanHalf;
                if (holes.Count == 0)
                {
                    Loop outline = outer.ToLoop();
                    List<Loop> rings = new List<Loop>();
                    // The first offset sits clampR inside the outline, where the bit at full depth
                    // just reaches the wall at the top surface.
                    double inset = clampR;
                    for (int k = 0; k < 500; k++)
                    {
                        string offErr;
                        Loop off = QuickParts.OffsetLoop(outline, -inset, 5.0, out offErr);
                        // Offsetting stops when it returns null, taken here as the inset having
                        // closed the shape. The 500-ring limit bounds the loop either way.
                        if (off == null) break;
                        rings.Add(off);
                        // Inset step = max(0.2, 2·clampR·stepover), with stepover held to 0.1–0.9.
                        // For clampR 1 and stepover 0.4 this is 0.8 mm.
                        inset += Math.Max(SampleStepMm, 2.0 * clampR * Math.Max(0.1, Math.Min(0.9, p.StepoverFrac)));
                    }
                    if (rings.Count > 0)
                    {
                        // Innermost ring first, working outward.
                        rings.Reverse();
                        sb.Append("(flat clear at max depth · ").Append(rings.Count.ToString(Inv)).Append(" rings)\n");
                        double zFlat = top - p.VMaxDepthMm;
                        Pt start = rings[0].Points[0];
                        sb.Append("G0 X").Append(F(start.X)).Append(" Y").Append(F(start.Y)).Append("\n");
                        sb.Append("G1 Z").Append(F(zFlat)).Append(" F").Append(F(p.PlungeMmMin)).Append("\n");
                        sb.Append("F").Append(F(p.FeedMmMin)).Append("\n");
                        double cx = start.X, cy = start.Y;
                        foreach (Loop ring in rings)
                        {
                            List<Pt> pts = ring.Points;
                            // The move to the next ring's start stays at zFlat, with no retract,
                            // when the start differs from the current position.
                            if (Math.Abs(pts[0].X - cx) > 1e-9 || Math.Abs(pts[0].Y - cy) > 1e-9)
                            {
                                sb.Append("G1 X").Append(F(pts[0].X)).Append(" Y").Append(F(pts[0].Y)).Append("\n");
                                cutLen += EngraveCam.Dist(cx, cy, pts[0].X, pts[0].Y);
                            }
                            // Output starts at index 1 because the tool is already at pts[0].
                            ArcEmit.EmitXY(sb, pts, 1, pts.Count, 0.0, 0.0, p.ArcFitTolMm);
                            cutLen += ring.Perimeter;
                            // A ring ends back at its own first point, so that point is the
                            // current position for the next ring.
                            cx = pts[0].X; cy = pts[0].Y;
                        }
                        sb.Append("G0 Z").Append(F(safe)).Append("\n");
                    }
                }
                else
                {
                    EmitGridFlatClear(sb, outer, holes, p, clampR, top, safe, ref cutLen);
                }
            }

            return null;
        }

        /// <summary>
        /// Flat-clear rings for the region's maximum-depth zone: marching-squares iso-contours of the signed
        /// boundary-distance field (positive inside the region, negative outside), starting just inside the
        /// <paramref name="clampR"/> level and stepping inward by the stepover. Rings from the innermost
        /// level come first.
        /// </summary>
        public static List<List<Pt>> FlatClearRings(ArtPath outer, List<ArtPath> holes, double clampR, double stepoverFrac)
        {
            List<KeyValuePair<int, List<Pt>>> kept = new List<KeyValuePair<int, List<Pt>>>(); // (pass index) → ring
            outer.ComputeBounds();
            double ox0 = outer.MinX, oy0 = outer.MinY, ox1 = outer.MaxX, oy1 = outer.MaxY;
            double span = Math.Max(ox1 - ox0, oy1 - oy0);
            // For a 100 mm span, 100/1200 ≈ 0.083 rises to 0.1. With clampR 1 the next line raises
            // it to 0.25, giving a grid of 403 columns.
            double pitch = Math.Max(0.1, span / 1200.0);   // ≤1200 samples per axis, ≥0.1mm grid
            pitch = Math.Max(pitch, Math.Min(0.5, clampR / 4.0)); // no finer than a quarter of the cap (up to 0.5mm)
            // The +3 and the one-pitch margin before x0/y0 put a border of samples outside the
            // outline. The field is negative there, so contours near the edge still close.
            int W = (int)Math.Ceiling((ox1 - ox0) / pitch) + 3;
            int H = (int)Math.Ceiling((oy1 - oy0) / pitch) + 3;
            double x0 = ox0 - pitch;
            double y0 = oy0 - pitch;
            List<double[]> segs = CollectSegs(outer, holes); // {ax,ay,bx,by}
            double[] field = new double[W * H];
            for (int iy = 0; iy < H; iy++)
            {
                for (int ix = 0; ix < W; ix++)
                {
                    double x = x0 + ix * pitch, y = y0 + iy * pitch;
                    double d = Math.Sqrt(MinDist2(segs, x, y));
                    // Distance to the nearest boundary segment, signed by region membership. A
                    // point inside a hole is therefore negative.
                    field[iy * W + ix] = InRegion(outer, holes, x, y) ? d : -d;
                }
            }
            // Same inset pass as the offset-ring path, so both clear strategies use the same
            // stepover.
            double pass = Math.Max(SampleStepMm, 2.0 * clampR * Math.Max(0.1, Math.Min(0.9, stepoverFrac)));
            // Levels just inside clampR, then one stepover further in each pass.
            for (int pi = 0; pi < 500; pi++)
            {
                // The first level sits a small margin beyond clampR (at least 0.02 mm, or a
                // quarter pitch) and each later pass adds one stepover. For pitch 0.25 and clampR
                // 1 the first level is 1.0625.
                double L = clampR + Math.Max(0.02, pitch / 4.0) + pi * pass;
                List<List<Pt>> raw = MarchingSquares(field, W, H, x0, y0, pitch, L);
                bool any = false;
                foreach (List<Pt> r in raw)
                {
                    // A linked ring needs at least four points to enclose any area on this grid.
                    if (r.Count < 4) continue;
                    if (Perim(r) < Math.Max(0.8, 3.0 * pitch)) continue; // speck/necking sliver
                    List<Pt> rr = Artwork.DouglasPeucker(r, Math.Min(0.02, pitch / 3.0), true);
                    if (rr.Count < 3) continue;
                    kept.Add(new KeyValuePair<int, List<Pt>>(pi, rr));
                    any = true;
                }
                // Levels only grow, so once no ring survives at one level the passes stop.
                if (!any) break; // nothing at this level — deeper levels find nothing either
            }

            // Sorted by pass index descending, so the innermost level comes first. List.Sort is
            // not stable, so rings within one pass may come in any order.
            kept.Sort(delegate(KeyValuePair<int, List<Pt>> a, KeyValuePair<int, List<Pt>> b) { return b.Key.CompareTo(a.Key); });
            List<List<Pt>> rings = new List<List<Pt>>();
            foreach (var kv in kept) rings.Add(kv.Value);
            return rings;
        }

        private static void EmitGridFlatClear(StringBuilder sb, ArtPath outer, List<ArtPath> holes, EngraveCam.Params p, double clampR, double top, double safe, ref double cutLen)
        {
            List<List<Pt>> rings = FlatClearRings(outer, holes, clampR, p.StepoverFrac);
            // An empty ring list emits nothing, not even the comment line.
            if (rings.Count == 0) return;
            sb.Append("(flat clear at max depth · ").Append(rings.Count.ToString(Inv)).Append(" rings around ").Append((holes == null ? 0 : holes.Count).ToString(Inv)).Append(" counters)\n");
            double z = top - p.VMaxDepthMm;
            foreach (var ring in rings)
            {
                Pt c = ring[0];
                // Every ring gets its own rapid move, plunge and retract, because rings from
                // different counters are not connected.
                sb.Append("G0 X").Append(F(c.X)).Append(" Y").Append(F(c.Y)).Append("\n");
                sb.Append("G1 Z").Append(F(z)).Append(" F").Append(F(p.PlungeMmMin)).Append("\n");
                sb.Append("F").Append(F(p.FeedMmMin)).Append("\n");
                double cx = c.X, cy = c.Y;
                // Running to Count inclusive, with i % Count, closes the ring back to its first
                // point.
                for (int i = 1; i <= ring.Count; i++)
                {
                    Pt q = ring[i % ring.Count];
                    sb.Append("G1 X").Append(F(q.X)).Append(" Y").Append(F(q.Y)).Append("\n");
                    cutLen += EngraveCam.Dist(cx, cy, q.X, q.Y);
                    cx = q.X; cy = q.Y;
                }
                sb.Append("G0 Z").Append(F(safe)).Append("\n");
            }
        }

        private static List<double[]> CollectSegs(ArtPath outer, List<ArtPath> holes)
        {
            List<double[]> segs = new List<double[]>();
            AddSegs(segs, outer);
            if (holes != null) foreach (ArtPath h in holes) AddSegs(segs, h);
            return segs;
        }

        private static void AddSegs(List<double[]> segs, ArtPath path)
        {
            List<Pt> pts = path.Points;
            for (int i = 0; i < pts.Count; i++)
            {
                Pt a = pts[i], b = pts[(i + 1) % pts.Count];
                segs.Add(new double[] { a.X, a.Y, b.X, b.Y });
            }
        }

        private static double MinDist2(List<double[]> segs, double x, double y)
        {
            double best = double.MaxValue;
            foreach (double[] s in segs)
            {
                double ax = s[0], ay = s[1], bx = s[2], by = s[3];
                double dx = bx - ax, dy = by - ay;
                double l2 = dx * dx + dy * dy;
                // A zero-length segment projects onto its start point, which avoids dividing by
                // zero.
                double u = l2 < 1e-18 ? 0.0 : ((x - ax) * dx + (y - ay) * dy) / l2;
                // Clamping u to [0,1] measures to the segment and not to the infinite line.
                if (u < 0) u = 0; else if (u > 1) u = 1;
                double px = ax + u * dx - x, py = ay + u * dy - y;
                double d2 = px * px + py * py;
                if (d2 < best) best = d2;
            }
            return best;
        }

        private static double Perim(List<Pt> ring)
        {
            double len = 0.0;
            for (int i = 0; i < ring.Count; i++)
            {
                Pt a = ring[i];
                Pt b = ring[(i + 1) % ring.Count];
                len += EngraveCam.Dist(a.X, a.Y, b.X, b.Y);
            }
            return len;
        }

        /// <summary>
        /// Standard marching squares on scalar field f (W cols × H rows, y up): closed iso-contours at
        /// level L. Each segment keeps the side at/above L on its right. Saddle cases 5/10 use the
        /// cell-average decider. Segments are linked end-to-start into rings; chains that don't close
        /// are dropped.
        /// </summary>
        private static List<List<Pt>> MarchingSquares(double[] f, int W, int H, double ox, double oy, double pitch, double L)
        {
            List<Pt> starts = new List<Pt>();
            List<Pt> ends = new List<Pt>();
            for (int iy = 0; iy < H - 1; iy++)
            {
                for (int ix = 0; ix < W - 1; ix++)
                {
                    double v0 = f[iy * W + ix];
                    double v1 = f[iy * W + ix + 1];
                    double v2 = f[(iy + 1) * W + ix + 1];
                    double v3 = f[(iy + 1) * W + ix];
                    // Corner bits run counter-clockwise from bottom-left: bit 1 bottom-left, bit 2
                    // bottom-right, bit 4 top-right, bit 8 top-left. Codes 0 and 15 are all below
                    // or all at/above the level, so no contour crosses the cell.
                    int code = (v0 >= L ? 1 : 0) | (v1 >= L ? 2 : 0) | (v2 >= L ? 4 : 0) | (v3 >= L ? 8 : 0);
                    if (code == 0 || code == 15) continue;
                    double x0 = ox + ix * pitch, y0 = oy + iy * pitch;
                    Pt aB = new Pt(x0 + pitch * T(v0, v1, L), y0);              // bottom
                    Pt aR = new Pt(x0 + pitch, y0 + pitch * T(v1, v2, L));      // right
                    Pt aT = new Pt(x0 + pitch * T(v3, v2, L), y0 + pitch);      // top
                    Pt aL = new Pt(x0, y0 + pitch * T(v0, v3, L));               // left
                    switch (code)
                    {
                        case 1: Add(starts, ends, aL, aB); break;
                        case 2: Add(starts, ends, aB, aR); break;
                        case 3: Add(starts, ends, aL, aR); break;
                        case 4: Add(starts, ends, aR, aT); break;
                        case 5: case 10:
                            {
                                // The two saddle codes are ambiguous. The cell average decides
                                // whether the high corners connect through the centre.
                                bool center = (v0 + v1 + v2 + v3) / 4.0 >= L;
                                if (code == 5)
                                {
                                    if (center) { Add(starts, ends, aL, aT); Add(starts, ends, aR, aB); }
                                    else { Add(starts, ends, aL, aB); Add(starts, ends, aR, aT); }
                                }
                                else
                                {
                                    if (center) { Add(starts, ends, aT, aR); Add(starts, ends, aB, aL); }
                                    else { Add(starts, ends, aB, aR); Add(starts, ends, aT, aL); }
                                }
                                break;
                            }
                        case 6: Add(starts, ends, aB, aT); break;
                        case 7: Add(starts, ends, aL, aT); break;
                        case 8: Add(starts, ends, aT, aL); break;
                        case 9: Add(starts, ends, aT, aB); break;
                        case 11: Add(starts, ends, aT, aR); break;
                        case 12: Add(starts, ends, aR, aL); break;
                        case 13: Add(starts, ends, aR, aB); break;
                        case 14: Add(starts, ends, aB, aL); break;
                    }
                }
            }

            // Link segments end → start by rounded keys (grid-quantized coords).
            Dictionary<long, List<int>> byStart = new Dictionary<long, List<int>>();
            Func<Pt, long> key = pt =>
            {
                // Neighbouring cells compute the same crossing point from different cell origins,
                // so the coordinates are rounded to 1e-6 before matching ends to starts.
                long kx = (long)Math.Round(pt.X * 1e6), ky = (long)Math.Round(pt.Y * 1e6);
                return (kx << 21) ^ ky;
            };
            for (int i = 0; i < starts.Count; i++)
            {
                long k = key(starts[i]);
                List<int> lst;
                if (!byStart.TryGetValue(k, out lst)) { lst = new List<int>(); byStart[k] = lst; }
                lst.Add(i);
            }
            bool[] used = new bool[starts.Count];
            List<List<Pt>> rings = new List<List<Pt>>();
            for (int i = 0; i < starts.Count; i++)
            {
                if (used[i]) continue;
                List<Pt> r = new List<Pt> { starts[i], ends[i] };
                used[i] = true;
                long loopKey = key(ends[i]), targetKey = key(starts[i]);
                // The guard caps the walk at the segment count, so an unclosed chain cannot loop
                // forever.
                int guard = starts.Count + 4;
                while (loopKey != targetKey && guard-- > 0)
                {
                    List<int> lst;
                    if (!byStart.TryGetValue(loopKey, out lst)) break;
                    int next = -1;
                    for (int j = 0; j < lst.Count; j++) if (!used[lst[j]]) { next = lst[j]; break; }
                    if (next < 0) break;
                    used[next] = true;
                    r.Add(ends[next]);
                    loopKey = key(ends[next]);
                }
                // A closed walk repeats its starting point at the end; that duplicate is removed.
                // Chains that never return to their start are dropped.
                if (loopKey == targetKey && r.Count >= 4)
                {
                    r.RemoveAt(r.Count - 1);
                    rings.Add(r);
                }
            }
            return rings;
        }

        private static double T(double a, double b, double L)
        {
            double d = b - a;
            // When the two values are nearly equal the crossing goes at the edge midpoint, and the
            // result is always kept within 0..1.
            if (Math.Abs(d) < 1e-12) return 0.5;
            double v = (L - a) / d;
            return v < 0 ? 0 : (v > 1 ? 1 : v);
        }

        private static void Add(List<Pt> s, List<Pt> e, Pt ss, Pt ee) { s.Add(ss); e.Add(ee); }

        /// <summary>V-bit depth for a medial-axis point at boundary distance r, clamped at the max depth (flagged).</summary>
        private static double DepthAt(double r, double tanHalf, double maxDepth, ref bool clamped)
        {
            // Depth = r / tan(half-angle). With a 60° bit, r = 1 gives about 1.73 mm. Raising
            // tanHalf to at least 1e-6 avoids dividing by zero.
            double raw = r / Math.Max(1e-6, tanHalf);
            // The clamp flag is sticky: it only gets set here, never cleared.
            if (raw > maxDepth) { clamped = true; return maxDepth; }
            return raw;
        }

        // ---- medial axis via Bowyer-Watson Delaunay ----

        /// <summary>A point on the medial axis: location (x,y) and its distance R to the nearest boundary sample.</summary>
        public struct MaPt { public double X, Y, R; public MaPt(double x, double y, double r) { X = x; Y = y; R = r; } }

        /// <summary>
        /// Medial axis of one region: the chains of kept circumcenters, plus the deepest interior
        /// circumcenter (<c>BestR</c> &lt; 0 when none was found) as a fallback.
        /// </summary>
        public class MedialAxis
        {
            public readonly List<List<MaPt>> Chains = new List<List<MaPt>>();
            public double BestR = -1, BestX, BestY;
        }

        /// <summary>
        /// Sample the boundaries (outer + holes), Delaunay-triangulate, keep each interior circumcenter that
        /// passes the corner-angle test, connect kept circumcenters of neighbouring triangles into chains
        /// and drop chains no longer than one sample step.
        /// </summary>
        public static MedialAxis BuildMedialAxis(ArtPath outer, List<ArtPath> holes)
        {
            double step = StepFor(outer, holes);
            List<Pt> pts = new List<Pt>();
            List<int> ring = new List<int>();
            List<int> ord = new List<int>(); // per-ring sample order index
            List<int> ringLen = new List<int>();
            SampleRing(outer, pts, ring, ord, ringLen, step);
            if (holes != null) foreach (ArtPath h in holes) SampleRing(h, pts, ring, ord, ringLen, step);
            // Below 6 samples the result is empty, with no chains and BestR −1.
            if (pts.Count < 6) return new MedialAxis();

            List<Tri> tris = Delaunay(pts);

            // Circumcenter per triangle, in-region flag, and the distance to the nearest boundary sample.
            Pt[] cc = new Pt[tris.Count];
            double[] rad = new double[tris.Count];
            bool[] inside = new bool[tris.Count];
            MedialAxis res = new MedialAxis();
            for (int i = 0; i < tris.Count; i++)
            {
                double cx, cy, r;
                Circum(pts[tris[i].A], pts[tris[i].B], pts[tris[i].C], out cx, out cy, out r);
                cc[i] = new Pt(cx, cy); inside[i] = InRegion(outer, holes, cx, cy);
                // For in-region centers the radius is the true distance to the nearest boundary sample.
                if (inside[i])
                {
                    // Brute force over all samples for each in-region triangle, O(triangles ×
                    // samples).
                    double nr = double.MaxValue;
                    for (int q = 0; q < pts.Count; q++)
                    {
                        double ddx = pts[q].X - cx, ddy = pts[q].Y - cy;
                        double d2 = ddx * ddx + ddy * ddy;
                        if (d2 < nr) nr = d2;
                    }
                    r = Math.Sqrt(nr);
                }
                rad[i] = r;
                // r < 1e8 leaves out the collinear fallback radius from Circum.
                if (inside[i] && r > res.BestR && r < 1e8) { res.BestR = r; res.BestX = cx; res.BestY = cy; }
            }

            // Per in-region triangle: keep its circumcenter when some pair of the three corners is seen from
            // it at least 25° apart.
            bool[] isMa = new bool[tris.Count];
            const double MIN_PAIR_ANGLE_RAD = 25.0 * Math.PI / 180.0;
            for (int i = 0; i < tris.Count; i++)
            {
                if (!inside[i]) continue;
                double cx = cc[i].X, cy = cc[i].Y;
                double maxMinAngle = 0;
                int[] corners = { tris[i].A, tris[i].B, tris[i].C };
                for (int i1 = 0; i1 < 3; i1++)
                    for (int i2 = i1 + 1; i2 < 3; i2++)
                    {
                        double ang1 = Math.Atan2(pts[corners[i1]].Y - cy, pts[corners[i1]].X - cx);
                        double ang2 = Math.Atan2(pts[corners[i2]].Y - cy, pts[corners[i2]].X - cx);
                        double d = Math.Abs(ang1 - ang2);
                        if (d > Math.PI) d = 2 * Math.PI - d;
                        if (d > maxMinAngle) maxMinAngle = d;
                    }
                // A circumcenter whose corners all lie close together in direction from it is
                // dropped. Only centres that see at least one corner pair 25° or more apart are
                // kept.
                isMa[i] = maxMinAngle >= MIN_PAIR_ANGLE_RAD;
            }

            // Shared-edge adjacency for kept triangles (dual-graph edges of the triangulation), skipping edges
            // between two consecutive samples of the same boundary ring.
            Dictionary<long, int> mapEdge = new Dictionary<long, int>();
            List<KeyValuePair<int, int>> links = new List<KeyValuePair<int, int>>();
            for (int ti = 0; ti < tris.Count; ti++)
            {
                Consider(mapEdge, links, tris[ti].A, tris[ti].B, ti);
                Consider(mapEdge, links, tris[ti].B, tris[ti].C, ti);
                Consider(mapEdge, links, tris[ti].C, tris[ti].A, ti);
            }
            Dictionary<int, List<int>> adj = new Dictionary<int, List<int>>();
            foreach (KeyValuePair<int, int> link in links)
            {
                int a = link.Key, b = link.Value;
                // Both triangles must be kept for the link to become an axis edge.
                if (!isMa[a] || !isMa[b]) continue;
                int s1, s2;
                SharedEdge(tris[a], tris[b], out s1, out s2);
                bool sameRing = Neighbours(ring, ord, ringLen, s1, s2);
                // A link across the edge between two consecutive samples of one ring crosses the
                // outline itself rather than joining two sides, so it is left out.
                if (sameRing) continue;
                List<int> la, lb;
                if (!adj.TryGetValue(a, out la)) { la = new List<int>(); adj[a] = la; }
                if (!adj.TryGetValue(b, out lb)) { lb = new List<int>(); adj[b] = lb; }
                la.Add(b); lb.Add(a);
            }

            // Walk chains (degree-2 runs between branch/end nodes); chains no longer than one sample step are dropped.
            HashSet<long> usedEdge = new HashSet<long>();
            double minLen = step;
            foreach (KeyValuePair<int, List<int>> kv in adj)
            {
                // Walks start only at ends and branch points (degree ≠ 2), so each chain runs
                // between such nodes.
                if (kv.Value.Count == 2) continue; // interior chain node — only walk from branch/end nodes
                foreach (int nb in kv.Value)
                {
                    long k = Pack(kv.Key, nb);
                    if (usedEdge.Contains(k)) continue;
                    List<MaPt> chain = WalkChain(adj, usedEdge, kv.Key, nb, cc, rad);
                    // Chains no longer than one sample step are dropped, along with their edges,
                    // which stay marked as used.
                    if (ChainLength(chain) > minLen) res.Chains.Add(chain);
                }
            }
            // Remaining degree-2-only loops (no branch node touched them — a closed medial-axis loop with no genuine branch point).
            foreach (KeyValuePair<int, List<int>> kv in adj)
            {
                foreach (int nb in kv.Value)
                {
                    long k = Pack(kv.Key, nb);
                    if (usedEdge.Contains(k)) continue;
                    List<MaPt> chain = WalkChain(adj, usedEdge, kv.Key, nb, cc, rad);
                    if (ChainLength(chain) > minLen) res.Chains.Add(chain);
                }
            }
            return res;
        }

        /// <summary>Walk a medial-axis chain from start (with neighbour <c>next</c>) until it ends or closes back on itself.</summary>
        private static List<MaPt> WalkChain(Dictionary<int, List<int>> adj, HashSet<long> usedEdge, int start, int next, Pt[] centers, double[] radii)
        {
            List<MaPt> c = new List<MaPt>();
            c.Add(new MaPt(centers[start].X, centers[start].Y, radii[start]));
            int prev = start, cur = next;
            usedEdge.Add(Pack(prev, cur));
            while (true)
            {
                c.Add(new MaPt(centers[cur].X, centers[cur].Y, radii[cur]));
                List<int> nb = adj[cur];
                // Stopping at a branch node means adjacent chains share that endpoint.
                if (nb.Count != 2) break; // branch point / end — stop exactly here so chains meet at shared nodes
                int other = (nb[0] == prev) ? nb[1] : nb[0];
                long ek = Pack(cur, other);
                // On a pure loop the walk comes back to an edge it has already used, and that ends
                // the chain.
                if (usedEdge.Contains(ek)) break; // closed-loop safety
                usedEdge.Add(ek);
                prev = cur; cur = other;
            }
            return c;
        }

        private static double ChainLength(List<MaPt> c)
        {
            double len = 0.0;
            for (int i = 1; i < c.Count; i++) len += EngraveCam.Dist(c[i - 1].X, c[i - 1].Y, c[i].X, c[i].Y);
            return len;
        }

        private struct Span2 { public int A, B; }

        /// <summary>Record a triangle's contribution to each of its three edges — the first time an edge is seen, remember which triangle has it; when the same edge shows up again on a second triangle, that pair are dual-graph (medial-axis adjacency) neighbours.</summary>
        private static void Consider(Dictionary<long, int> map, List<KeyValuePair<int, int>> links, int a, int b, int tri)
        {
            // The edge key is the same whichever way round the triangle lists the edge.
            long k = Pack(Math.Min(a, b), Math.Max(a, b));
            int other;
            if (map.TryGetValue(k, out other))
            {
                links.Add(new KeyValuePair<int, int>(other, tri));
                // An edge belongs to at most two triangles, so after the second one its entry is
                // removed.
                map.Remove(k);
            }
            else
            {
                map[k] = tri;
            }
        }

        private static long Pack(int a, int b)
        {
            int lo = Math.Min(a, b), hi = Math.Max(a, b);
            // Order-independent key: the low index goes in the high 32 bits and the high index in
            // the low 32, cast to uint so a sign bit can't spread.
            return ((long)lo << 32) | (uint)hi;
        }

        private static void SharedEdge(Tri t1, Tri t2, out int a, out int b)
        {
            Span2 r = new Span2();
            int n = 0;
            int[] v1 = { t1.A, t1.B, t1.C };
            int[] v2 = { t2.A, t2.B, t2.C };
            for (int i = 0; i < 3 && n < 2; i++)
                for (int j = 0; j < 3; j++)
                    if (v1[i] == v2[j]) { if (n == 0) r.A = v1[i]; else r.B = v1[i]; n++; break; }
            a = r.A; b = r.B;
        }

        /// <summary>
        /// True iff boundary samples a and b are consecutive samples of the same ring — including the
        /// wrap-around pair of a closed ring (|ord a − ord b| = ringLen − 1).
        /// </summary>
        private static bool Neighbours(List<int> ring, List<int> ord, List<int> ringLen, int a, int b)
        {
            if (ring[a] != ring[b]) return false;
            int n = ringLen[ring[a]];
            int d = Math.Abs(ord[a] - ord[b]);
            // For a ring of 10 samples, ordinals 0 and 9 give d = 9 = n − 1, which counts as
            // neighbours.
            return d <= 1 || d >= n - 1;
        }

        private static void SampleRing(ArtPath path, List<Pt> pts, List<int> ring, List<int> ord, List<int> ringLen, double stepMm)
        {
            int ringIdx = ringLen.Count;
            List<Pt> v = path.Points;
            int before = pts.Count;
            int n = 0;
            for (int i = 0; i < v.Count; i++)
            {
                Pt a = v[i], b = v[(i + 1) % v.Count];
                double segLen = EngraveCam.Dist(a.X, a.Y, b.X, b.Y);
                // There is at least one step per segment, so every original vertex is sampled. The
                // end point is left out, because the next segment starts there.
                int steps = Math.Max(1, (int)Math.Ceiling(segLen / stepMm));
                for (int s = 0; s < steps; s++)
                {
                    double t = (double)s / steps;
                    pts.Add(new Pt(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t));
                    // ord numbers the samples consecutively within each ring, which Neighbours
                    // relies on.
                    ring.Add(ringIdx); ord.Add(n++);
                }
            }
            ringLen.Add(pts.Count - before);
        }

        internal static bool InRegion(ArtPath outer, List<ArtPath> holes, double x, double y)
        {
            // The region is inside the outer outline and outside every hole.
            if (!EngraveCam.PointInPath(outer, x, y)) return false;
            if (holes != null)
            {
                foreach (ArtPath h in holes)
                {
                    if (EngraveCam.PointInPath(h, x, y)) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Circumcircle of triangle <c>a</c>, <c>b</c>, <c>c</c>: returns the center via the standard
        /// perpendicular-bisector formula; falls back to the centroid with a huge radius when the three
        /// points are collinear (d ≈ 0) so callers can test <c>r &lt; 1e8</c> rather than divide by zero.
        /// </summary>
        private static void Circum(Pt a, Pt b, Pt c, out double cx, out double cy, out double r)
        {
            double d = 2.0 * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
            if (Math.Abs(d) < 1e-12)
            {
                cx = (a.X + b.X + c.X) / 3.0;
                cy = (a.Y + b.Y + c.Y) / 3.0;
                // A quarter of MaxValue keeps R2 = r·r finite... it equals +∞ when squared. A
                // collinear triangle therefore contains every point in the Bowyer-Watson test and
                // is removed at the next insertion.
                r = double.MaxValue / 4.0;
                return;
            }
            double a2 = a.X * a.X + a.Y * a.Y, b2 = b.X * b.X + b.Y * b.Y, c2 = c.X * c.X + c.Y * c.Y;
            cx = (a2 * (b.Y - c.Y) + b2 * (c.Y - a.Y) + c2 * (a.Y - b.Y)) / d;
            cy = (a2 * (c.X - b.X) + b2 * (a.X - c.X) + c2 * (b.X - a.X)) / d;
            r = Math.Sqrt((a.X - cx) * (a.X - cx) + (a.Y - cy) * (a.Y - cy));
        }

        private struct Tri
        {
            public int A, B, C;
            public double Cx, Cy, R2;
            public Tri(int a, int b, int c, List<Pt> p)
            {
                A = a; B = b; C = c;
                double r;
                Circum(p[a], p[b], p[c], out Cx, out Cy, out r);
                R2 = r * r;
            }
        }

        /// <summary>
        /// Bowyer-Watson Delaunay: start from a super-triangle enclosing all points, insert each point by
        /// removing the triangles whose circumcircle contains it and re-triangulating the cavity boundary
        /// to the new point; finally drop every triangle touching a super-triangle vertex.
        /// </summary>
        private static List<Tri> Delaunay(List<Pt> ptsIn)
        {
            // Deterministic per-index jitter (1e-6 mm) so exactly collinear or cocircular samples don't
            // produce degenerate triangles.
            List<Pt> pts = new List<Pt>(ptsIn.Count);
            for (int i = 0; i < ptsIn.Count; i++)
            {
                // The jitter depends only on the index, so the same input always gives the same
                // triangulation.
                double jx = 1e-6 * Math.Sin(i * 12.9898), jy = 1e-6 * Math.Sin(i * 78.2331);
                pts.Add(new Pt(ptsIn[i].X + jx, ptsIn[i].Y + jy));
            }
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (Pt p in pts) { minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y); maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y); }
            // The super-triangle vertices sit at least ten times the extent, plus 10 mm, away from
            // the points. That keeps them outside every real circumcircle that matters.
            double dmax = Math.Max(maxX - minX, maxY - minY) * 10.0 + 10.0;
            double cx = (minX + maxX) / 2.0, cy = (minY + maxY) / 2.0;
            int p0 = pts.Count, p1 = pts.Count + 1, p2 = pts.Count + 2;
            pts.Add(new Pt(cx - 2.0 * dmax, cy - dmax));
            pts.Add(new Pt(cx + 2.0 * dmax, cy - dmax));
            pts.Add(new Pt(cx, cy + 2.0 * dmax));

            List<Tri> tris = new List<Tri> { new Tri(p0, p1, p2, pts) };
            List<int> bad = new List<int>();
            List<KeyValuePair<int, int>> boundary = new List<KeyValuePair<int, int>>();
            for (int pi = 0; pi < ptsIn.Count; pi++)
            {
                Pt p = pts[pi];
                bad.Clear();
                for (int ti = 0; ti < tris.Count; ti++)
                {
                    double dx = p.X - tris[ti].Cx, dy = p.Y - tris[ti].Cy;
                    // The 1e-9 tolerance treats points exactly on a circumcircle as inside, which
                    // removes those triangles as well.
                    if (dx * dx + dy * dy <= tris[ti].R2 + 1e-9) bad.Add(ti);
                }
                boundary.Clear();
                foreach (int bi in bad)
                {
                    AddBoundary(boundary, tris[bi].A, tris[bi].B);
                    AddBoundary(boundary, tris[bi].B, tris[bi].C);
                    AddBoundary(boundary, tris[bi].C, tris[bi].A);
                }
                // bad holds ascending indices, so removing from the end keeps the remaining
                // indices valid.
                for (int bi = bad.Count - 1; bi >= 0; bi--) tris.RemoveAt(bad[bi]);
                // Each cavity-boundary edge is joined to the new point, which fills the cavity.
                foreach (KeyValuePair<int, int> e in boundary) tris.Add(new Tri(e.Key, e.Value, pi, pts));
            }
            // Triangles that touch the super-triangle lie outside the sampled points and are
            // discarded.
            tris.RemoveAll(delegate(Tri t) { return t.A >= p0 || t.B >= p0 || t.C >= p0; });
            return tris;
        }

        /// <summary>Add directed edge (a,b) unless it or its reverse (b,a) is already there — shared cavity-boundary edges cancel.</summary>
        private static void AddBoundary(List<KeyValuePair<int, int>> poly, int a, int b)
        {
            for (int i = 0; i < poly.Count; i++)
            {
                // An edge shared by two removed triangles is interior to the cavity, so its second
                // occurrence cancels the first.
                if ((poly[i].Key == a && poly[i].Value == b) || (poly[i].Key == b && poly[i].Value == a))
                {
                    poly.RemoveAt(i);
                    return;
                }
            }
            poly.Add(new KeyValuePair<int, int>(a, b));
        }
    }
}
