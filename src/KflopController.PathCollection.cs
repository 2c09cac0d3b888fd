using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using KMotion_dotNet;
using TorveFen.GCode;

namespace TorveFen
{
    public partial class KflopController : IMotionController, IDisposable
    {
        static readonly bool HomeDiagLog = Environment.GetEnvironmentVariable("TORVEFEN_HOMEDIAG") == "1";

        static readonly bool _quietDemo = Environment.GetEnvironmentVariable("TORVEFEN_UIDEMO") != null;

        // Finish a path collection: read the interpreter's active origin (a failed read keeps the
        // previous origin), then re-base or keep the collected segments and trim the approach.
        // Origin reads happen OUTSIDE _lock so _kmLock and _lock are never held nested.
        void FinishCollecting()
        {
            // Seeded with the stored origin so that a failed read yields a zero delta and leaves
            // every segment as collected.
            double ox = _ox, oy = _oy, oz = _oz;
            try
            {
                lock (_kmLock)
                {
                    var sp = _gi.SetupParams;
                    ox = _gi.UserUnitsToInches(sp.X_OriginOffset + sp.X_AxisOffset);
                    oy = _gi.UserUnitsToInches(sp.Y_OriginOffset + sp.Y_AxisOffset);
                    oz = _gi.UserUnitsToInches(sp.Z_OriginOffset + sp.Z_AxisOffset);
                }
            }
            catch { }
            List<PathSeg> list;
            double secs;
            lock (_lock)
            {
                // Origin change since the previous collection, in mm.
                float nx = (float)((ox - _ox) * HelmSettings.MmPerInch), ny = (float)((oy - _oy) * HelmSettings.MmPerInch), nz = (float)((oz - _oz) * HelmSettings.MmPerInch);
                // An origin within 1e-9 of zero on all three axes counts as the first collection,
                // so a real origin at machine zero also takes this branch.
                bool first = Math.Abs(_ox) + Math.Abs(_oy) + Math.Abs(_oz) < 1e-9;
                // Changes of 0.0005 mm or less in total count as no origin change.
                if (Math.Abs(nx) + Math.Abs(ny) + Math.Abs(nz) > 0.0005f)
                {
                    if (first || _collectFrameSuspect)
                    {
                        // First collection or suspect frame: keep the segments raw and let the
                        // host re-preview once the offsets are live.
                        _ox = ox; _oy = oy; _oz = oz;
                        PreviewFrameSuspect = true;    // the host re-previews once the offsets are live
                        StartupLog.Write("path: first-init collection kept RAW (offsets inactive during emission, skipped re-base of "
                            + nx.ToString("0.###", CultureInfo.InvariantCulture) + ", " + ny.ToString("0.###", CultureInfo.InvariantCulture) + ", " + nz.ToString("0.###", CultureInfo.InvariantCulture) + " mm) — host re-previews once");
                    }
                    else
                    {
                        // Subtracting the delta moves each segment into the new origin's frame.
                        // For example, an origin moved +10 mm in X turns X0 = 50 into 40.
                        for (int k = 0; k < _segs.Count; k++)
                        {
                            PathSeg seg = _segs[k];
                            seg.X0 -= nx; seg.X1 -= nx;
                            seg.Y0 -= ny; seg.Y1 -= ny;
                            seg.Z0 -= nz; seg.Z1 -= nz;
                            _segs[k] = seg;
                        }
                        _ox = ox; _oy = oy; _oz = oz;
                        // The revision is bumped so GetPathSnapshot callers pick up the re-based
                        // path, because the segment count is unchanged.
                        _pathRev++;
                        StartupLog.Write("path: origin re-based by ("
                            + nx.ToString("0.###", CultureInfo.InvariantCulture) + ", " + ny.ToString("0.###", CultureInfo.InvariantCulture) + ", " + nz.ToString("0.###", CultureInfo.InvariantCulture) + ") mm — program selected its own fixture");
                        PreviewFrameSuspect = false;
                    }
                }
                else PreviewFrameSuspect = false;
                _collectFrameSuspect = false;
                // Drop the approach segments so the preview starts at the live head position.
                int trim = ApproachTrimCount(_segs);
                if (trim > 0) { _segs.RemoveRange(0, trim); _pathRev++;
                    StartupLog.Write("path: trimmed " + trim + " approach segment(s) — the preview starts at the live head position; that rapid means nothing at run time"); }
                // The copy is taken under _lock, so the handler gets a list that later AddPoint
                // calls do not touch.
                list = new List<PathSeg>(_segs);
                secs = _planSecs;
            }
            // Diagnostics (TORVEFEN_HOMEDIAG=1): compact per-line summary of the returned set.
            if (HomeDiagLog && list.Count > 0)
            {
                var ln = new StringBuilder("path lines:");
                int wrote = 0, prev = int.MinValue, run = 0;
                for (int i = 0; i <= list.Count; i++)
                {
                    int cur = i < list.Count ? list[i].Line : int.MinValue;
                    if (i < list.Count && cur == prev) { run++; continue; }
                    if (run > 0 && wrote < 30) { ln.Append(' ').Append(prev).Append('x').Append(run); wrote++; }
                    prev = cur; run = 1;
                }
                var s0 = list[0];
                ln.Append(" | seg0 (").Append(s0.X0.ToString("0.##", CultureInfo.InvariantCulture)).Append(',')
                  .Append(s0.Y0.ToString("0.##", CultureInfo.InvariantCulture)).Append(',')
                  .Append(s0.Z0.ToString("0.##", CultureInfo.InvariantCulture)).Append(")→(")
                  .Append(s0.X1.ToString("0.##", CultureInfo.InvariantCulture)).Append(',')
                  .Append(s0.Y1.ToString("0.##", CultureInfo.InvariantCulture)).Append(',')
                  .Append(s0.Z1.ToString("0.##", CultureInfo.InvariantCulture)).Append(')');
                StartupLog.Write(ln.ToString());
            }
            // The handler is read into a local once and raised outside both locks.
            var h = PathUpdated;
            if (h != null) h(list, secs);
        }

        // Returns a copy of the path when its revision or segment count changed since the
        // caller's last snapshot; null otherwise.
        public List<PathSeg> GetPathSnapshot(ref int rev, out double planSecs)
        {
            lock (_lock)
            {
                planSecs = _planSecs;
                // The count is compared as well because AddPoint appends segments without bumping
                // _pathRev, so a caller holding the current revision still gets the grown path.
                if (rev == _pathRev && _segs.Count == _lastSnapshotCount) return null;
                rev = _pathRev;
                _lastSnapshotCount = _segs.Count;
                return new List<PathSeg>(_segs);
            }
        }

        // ---------------- G-code execution ----------------
        void OnTraverse(double x, double y, double z, int seq)
        {
            // seq is the interpreter's 1-based line number; made absolute through _seqLineBase.
            AddPoint(true, x, y, z, 0, AbsLine(seq));
        }
        void OnFeed(double feedIps, double x, double y, double z, int seq, int id)
        {
            AddPoint(false, x, y, z, feedIps, AbsLine(seq));
        }
        /// <summary>
        /// A seq of zero or less maps to -1. Otherwise base 100 with seq 1 gives 100 and seq 3
        /// gives 102.
        /// </summary>
        int AbsLine(int seq) { return seq > 0 ? _seqLineBase + seq - 1 : -1; }
        void AddPoint(bool rapid, double x, double y, double z, double feedIps, int line)
        {
            lock (_lock)
            {
                // The first point only records the position, because a segment needs a previous
                // point.
                if (_havePos)
                {
                    double dx = x - _lx, dy = y - _ly, dz = z - _lz;
                    double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                    double t = 0;
                    if (rapid)
                    {
                        // Rapid = each axis at its own velocity ceiling
                        t = Math.Max(Math.Abs(dx) / Cfg.MaxVel[0], Math.Max(Math.Abs(dy) / Cfg.MaxVel[1], Math.Abs(dz) / Cfg.MaxVel[2]));
                    }
                    else if (feedIps > 1e-6) t = len / feedIps;
                    _planSecs += t;
                    // Stored in mm relative to the current origin.
                    _segs.Add(new PathSeg(rapid, (_lx - _ox) * HelmSettings.MmPerInch, (_ly - _oy) * HelmSettings.MmPerInch, (_lz - _oz) * HelmSettings.MmPerInch, (x - _ox) * HelmSettings.MmPerInch, (y - _oy) * HelmSettings.MmPerInch, (z - _oz) * HelmSettings.MmPerInch, line, t));
                }
                _lx = x; _ly = y; _lz = z; _havePos = true;
            }
        }
        void OnArc(bool zeroLenFullCircle, double feedIps, int plane, double firstEnd, double secondEnd,
            double firstAxis, double secondAxis, int rotation, double axisEnd,
            double firstStart, double secondStart, double axisStart, int seq, int id)
        {
            // Sample the arc as short chords about the arc center (axisStart..axisEnd along the non-plane axis)
            double a0 = Math.Atan2(secondStart - secondAxis, firstStart - firstAxis);
            double a1 = Math.Atan2(secondEnd - secondAxis, firstEnd - firstAxis);
            double r = Math.Sqrt(Math.Pow(firstStart - firstAxis, 2) + Math.Pow(secondStart - secondAxis, 2));
            bool ccw = rotation > 0;
            double sweep = a1 - a0;
            // After this, a CCW sweep is strictly positive and a CW sweep strictly negative, each
            // within one turn. Equal start and end angles become a full turn.
            if (ccw) { while (sweep <= 1e-9) sweep += 2 * Math.PI; } else { while (sweep >= -1e-9) sweep -= 2 * Math.PI; }
            // Explicit "I0 J0" full-circle convention: endpoint == start but we must sweep the whole loop
            if (zeroLenFullCircle && Math.Abs(firstEnd - firstStart) < 1e-9 && Math.Abs(secondEnd - secondStart) < 1e-9)
                sweep = ccw ? 2 * Math.PI : -2 * Math.PI;
            // 120 chords per full turn, clamped to at least 3, so a 90° arc gives about 30 chords
            // and a 5° arc gives 3.
            int steps = Math.Min(360, Math.Max(3, (int)(Math.Abs(sweep) / (2 * Math.PI / 120))));  // ~3° max chord
            // Sampling starts at i = 1 because the arc start is already the last point AddPoint
            // recorded.
            for (int i = 1; i <= steps; i++)
            {
                double t = (double)i / steps;
                double ang = a0 + sweep * t;
                double f1 = firstAxis + r * Math.Cos(ang);
                double f2 = secondAxis + r * Math.Sin(ang);
                // The non-plane axis moves linearly with t, giving a helix when axisEnd differs
                // from axisStart.
                double aa = axisStart + (axisEnd - axisStart) * t;
                double x, y, z;
                switch (plane)
                {
                    case 2: x = aa; y = f1; z = f2; break; // YZ
                    case 3: x = f1; y = aa; z = f2; break; // XZ
                    default: x = f1; y = f2; z = aa; break; // XY
                }
                AddPoint(false, x, y, z, feedIps, AbsLine(seq));
            }
        }

        // Fire-and-forget with last-error tracking
        void Cmd(string cmd) { CmdOk(cmd); }
        // The plain Cmd reports nothing about whether the write landed; arming commands use
        // this variant and act only when the write succeeded.
        bool CmdOk(string cmd)
        {
            // No controller left → report failure, not a crash.
            if (_km == null) { return false; }
            // _kmLock serialises every board write and read, including the origin reads in
            // FinishCollecting.
            try { lock (_kmLock) _km.WriteLine(cmd); return true; }
            catch (Exception ex) { LastError = Describe(ex); return false; }
        }

        // Like CmdOk, but waits at most waitMs for the controller lock.
        bool CmdOkBounded(string cmd, int waitMs)
        {
            if (_km == null) { return false; }
            bool got = false;
            try
            {
                // Because got is passed by ref, the finally releases only a lock that was actually
                // taken, even if TryEnter throws.
                Monitor.TryEnter(_kmLock, waitMs, ref got);
                if (!got) return false;
                _km.WriteLine(cmd);
                return true;
            }
            catch (Exception ex) { LastError = Describe(ex); return false; }
            finally { if (got) Monitor.Exit(_kmLock); }
        }

        string WriteRead(string cmd)
        {
            if (_km == null) { return null; }
            try { lock (_kmLock) return _km.WriteLineReadLine(cmd); }
            catch (Exception ex) { LastError = Describe(ex); return null; }
        }

        public static string Describe(Exception ex)
        {
            var dm = ex as DMException;
            // A DMException's inner message is preferred when present.
            if (dm != null && dm.InnerException != null) return dm.InnerException.Message;
            return ex.Message;
        }

        public void Dispose()
        {
            // Flag first, then stop the jogs and release the controller.
            _disposed = true;
            _homingAbort = true;
            try { StopAllJogs(); } catch { }
            try { if (_km != null) _km.Dispose(); } catch { }
        }
    }
}
