using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using TorveFen.GCode;

namespace TorveFen.Controls
{
    /// <summary>
    /// 3-D toolpath viewer: cuts and rapids in work mm, the executed trail of a running job,
    /// a scrub point for winding back through a stopped job, and the work origin, home and
    /// soft-limit box as overlays. Left drag orbits, right or middle drag pans, the wheel zooms.
    /// Machine-coordinate overlays are drawn in the work frame (machine − work origin).
    /// </summary>
    public sealed class ToolpathControl : Control
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private List<PathSeg> _segs = new List<PathSeg>();
        private double[] _cum = new double[0];        // planned seconds up to each segment's end
        private double _minX, _minY, _minZ, _maxX, _maxY, _maxZ;

        // Camera: yaw about Z, pitch = elevation (90 = looking straight down), px per mm, target.
        private double _yaw = -45, _pitch = 35.264, _scale = 2, _tx, _ty, _tz;
        private float _panX, _panY;
        private int _userViewStamp;
        private Point _dragAt;
        private MouseButtons _dragBtn = MouseButtons.None;

        private int _execLine = -1;
        private bool _scrub;
        private double _scrubT;

        private double[] _origin = new double[3];
        private double[] _limLo, _limHi;
        private double[] _home;
        private bool _homeValid;

        private bool _perspective, _arrows, _showLimits, _showOrigin = true, _showHome, _limitsLive, _liveRun, _windScrub;
        private string _units = "mm", _wcs = "";

        public ToolpathControl()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.ViewerBg;
        }

        // ------------------------------------------------------------ path

        public int SegmentCount { get { return _segs.Count; } }

        public void SetSegments(List<PathSeg> segs)
        {
            _segs = segs != null ? new List<PathSeg>(segs) : new List<PathSeg>();
            _cum = new double[_segs.Count];
            double t = 0;
            _minX = _minY = _minZ = double.MaxValue;
            _maxX = _maxY = _maxZ = double.MinValue;
            for (int i = 0; i < _segs.Count; i++)
            {
                PathSeg s = _segs[i];
                t += Math.Max(0, s.Secs);
                _cum[i] = t;
                _minX = Math.Min(_minX, Math.Min(s.X0, s.X1)); _maxX = Math.Max(_maxX, Math.Max(s.X0, s.X1));
                _minY = Math.Min(_minY, Math.Min(s.Y0, s.Y1)); _maxY = Math.Max(_maxY, Math.Max(s.Y0, s.Y1));
                _minZ = Math.Min(_minZ, Math.Min(s.Z0, s.Z1)); _maxZ = Math.Max(_maxZ, Math.Max(s.Z0, s.Z1));
            }
            _scrub = false;
            Invalidate();
        }

        public void ClearPath()
        {
            SetSegments(null);
            _execLine = -1;
        }

        // ------------------------------------------------------------ view

        /// <summary>Bumped whenever the operator moves the view, so callers can tell a framing they chose.</summary>
        public int UserViewStamp { get { return _userViewStamp; } }
        public void NoteUserView() { _userViewStamp++; }

        public void ViewIso() { SetView(-45, 35.264); }   // from the front-right corner
        public void ViewTop() { SetView(0, 90); }
        public void ViewFront() { SetView(0, 0); }
        public void ViewSide() { SetView(-90, 0); }

        private void SetView(double yaw, double pitch)
        {
            _yaw = yaw; _pitch = pitch;
            Fit();
        }

        /// <summary>Zooms and centres so the whole path (or a 100 mm square when empty) fills the view.</summary>
        public void Fit()
        {
            double x0 = 0, y0 = 0, z0 = 0, x1 = 100, y1 = 100, z1 = 0;
            if (_segs.Count > 0) { x0 = _minX; y0 = _minY; z0 = _minZ; x1 = _maxX; y1 = _maxY; z1 = _maxZ; }
            _tx = (x0 + x1) / 2; _ty = (y0 + y1) / 2; _tz = (z0 + z1) / 2;
            _panX = _panY = 0;
            double sx = 1e-6, sy = 1e-6;
            foreach (double x in new[] { x0, x1 })
                foreach (double y in new[] { y0, y1 })
                    foreach (double z in new[] { z0, z1 })
                    {
                        double px, py, d;
                        Rotate(x - _tx, y - _ty, z - _tz, out px, out py, out d);
                        sx = Math.Max(sx, Math.Abs(px)); sy = Math.Max(sy, Math.Abs(py));
                    }
            _scale = Math.Max(1e-3, Math.Min(Math.Max(1, Width) / (2 * sx), Math.Max(1, Height) / (2 * sy)) * 0.85);
            Invalidate();
        }

        public bool Perspective { get { return _perspective; } set { Set(ref _perspective, value); } }
        public bool ShowMoveArrows { get { return _arrows; } set { Set(ref _arrows, value); } }
        public bool ShowSoftLimits { get { return _showLimits; } set { Set(ref _showLimits, value); } }
        public bool ShowOriginMarker { get { return _showOrigin; } set { Set(ref _showOrigin, value); } }
        public bool ShowHomeMarker { get { return _showHome; } set { Set(ref _showHome, value); } }
        /// <summary>The soft limits are armed on the board (drawn solid instead of dashed).</summary>
        public bool SoftLimitsLive { get { return _limitsLive; } set { Set(ref _limitsLive, value); } }
        /// <summary>A job is running: the trail head is marked.</summary>
        public bool LiveRun { get { return _liveRun; } set { Set(ref _liveRun, value); } }
        /// <summary>The job is feed-held and being wound: the trail is drawn amber.</summary>
        public bool WindScrub { get { return _windScrub; } set { Set(ref _windScrub, value); } }
        public string UnitsLabel { get { return _units; } set { if (value != _units) { _units = value ?? "mm"; Invalidate(); } } }
        public string WcsLabel { get { return _wcs; } set { if (value != _wcs) { _wcs = value ?? ""; Invalidate(); } } }

        private void Set(ref bool field, bool value)
        {
            if (field == value) return;
            field = value;
            Invalidate();
        }

        /// <summary>Soft-limit box in machine mm; null for none.</summary>
        public void SetSoftLimitBox(double[] lo, double[] hi)
        {
            if (Same(lo, _limLo) && Same(hi, _limHi)) return;
            _limLo = lo == null ? null : (double[])lo.Clone();
            _limHi = hi == null ? null : (double[])hi.Clone();
            Invalidate();
        }

        /// <summary>Where work zero sits in machine mm.</summary>
        public void SetWorkOrigin(double x, double y, double z)
        {
            var o = new[] { x, y, z };
            if (Same(o, _origin)) return;
            _origin = o;
            Invalidate();
        }

        /// <summary>Home in machine mm; valid = the machine is connected and the position means something.</summary>
        public void SetHomePosition(double x, double y, double z, bool valid)
        {
            var h = new[] { x, y, z };
            if (valid == _homeValid && Same(h, _home)) return;
            _home = h; _homeValid = valid;
            Invalidate();
        }

        private static bool Same(double[] a, double[] b)
        {
            if (a == null || b == null) return a == b;
            for (int i = 0; i < 3; i++) if (Math.Abs(a[i] - b[i]) > 1e-6) return false;
            return true;
        }

        // ------------------------------------------------------------ trail and scrub

        /// <summary>The running job's line (0-based); −1 clears the trail.</summary>
        public void SetExecutedLine(int line)
        {
            if (line == _execLine) return;
            _execLine = line;
            Invalidate();
        }

        /// <summary>First line of this run's trail (a run from line N starts its trail there).</summary>
        public int TrailSeedLine { get; set; }

        /// <summary>The line the trail head is on: the scrub point while scrubbing, else the executed line.</summary>
        public int TrailLine
        {
            get
            {
                if (!_scrub) return _execLine;
                int i = SegAt(_scrubT);
                return i < 0 ? -1 : _segs[i].Line;
            }
        }

        /// <summary>
        /// Live wind: puts the trail head on the line of the segment the machine is on (work mm).
        /// The search goes outward from the current trail segment and a segment further off wins
        /// only when clearly nearer, so where the path crosses or retraces itself the pass being
        /// wound keeps the line.
        /// </summary>
        public void FollowHead(double x, double y, double z)
        {
            if (_segs.Count == 0) return;
            int k = 0;
            while (k < _segs.Count - 1 && _segs[k].Line < _execLine) k++;
            int best = k;
            double bestD = SegDist(_segs[k], x, y, z);
            // Within 0.01 mm the head counts as on the segment, and nothing can be clearly nearer.
            for (int d = 1; d < _segs.Count && bestD > 0.01; d++)
                for (int i = k - d; i <= k + d; i += 2 * d)
                {
                    if (i < 0 || i >= _segs.Count || _segs[i].Line < TrailSeedLine) continue;
                    double e = SegDist(_segs[i], x, y, z);
                    if (e < bestD - 0.01) { best = i; bestD = e; }
                }
            SetExecutedLine(_segs[best].Line);
        }

        private static double SegDist(PathSeg s, double x, double y, double z)
        {
            double dx = s.X1 - s.X0, dy = s.Y1 - s.Y0, dz = s.Z1 - s.Z0, len2 = dx * dx + dy * dy + dz * dz;
            double t = len2 > 0 ? Math.Max(0, Math.Min(1, ((x - s.X0) * dx + (y - s.Y0) * dy + (z - s.Z0) * dz) / len2)) : 0;
            dx = s.X0 + t * dx - x; dy = s.Y0 + t * dy - y; dz = s.Z0 + t * dz - z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public bool ScrubActive { get { return _scrub; } }

        /// <summary>Starts scrubbing at the start of <paramref name="line"/>.</summary>
        public void ScrubBegin(int line)
        {
            _scrub = true;
            _scrubT = StartOfLine(line);
            Invalidate();
        }

        public void ScrubEnd()
        {
            _scrub = false;
            Invalidate();
        }

        /// <summary>
        /// Moves the scrub point by <paramref name="secs"/> of planned time (negative = back), kept
        /// within lines min..max; returns the line it is on, or −1 with no path.
        /// </summary>
        public int ScrubBySecs(double secs, int min, int max)
        {
            if (_segs.Count == 0 || max < min) return -1;
            double lo = StartOfLine(min), hi = lo;
            for (int i = 0; i < _segs.Count; i++) if (_segs[i].Line <= max) hi = Math.Max(hi, _cum[i]);
            _scrubT = Math.Max(lo, Math.Min(hi, _scrubT + secs));
            Invalidate();
            int k = SegAt(_scrubT);
            return k < 0 ? -1 : _segs[k].Line;
        }

        private double StartOfLine(int line)
        {
            for (int i = 0; i < _segs.Count; i++) if (_segs[i].Line >= line) return i == 0 ? 0 : _cum[i - 1];
            return _cum.Length > 0 ? _cum[_cum.Length - 1] : 0;
        }

        // Segment holding time t (the first whose end is at or after it).
        private int SegAt(double t)
        {
            if (_cum.Length == 0) return -1;
            int i = Array.BinarySearch(_cum, t);
            if (i < 0) i = ~i;
            return Math.Min(i, _cum.Length - 1);
        }

        // ------------------------------------------------------------ drawing

        private void Rotate(double x, double y, double z, out double px, out double py, out double depth)
        {
            double yaw = _yaw * Math.PI / 180, pitch = _pitch * Math.PI / 180;
            double xr = x * Math.Cos(yaw) - y * Math.Sin(yaw);
            double yr = x * Math.Sin(yaw) + y * Math.Cos(yaw);
            px = xr;
            py = z * Math.Cos(pitch) + yr * Math.Sin(pitch);
            depth = -yr * Math.Cos(pitch) + z * Math.Sin(pitch);
        }

        private PointF Project(double x, double y, double z)
        {
            double px, py, d;
            Rotate(x - _tx, y - _ty, z - _tz, out px, out py, out d);
            double f = 1;
            if (_perspective)
            {
                // Eye three view-widths back; nearer points spread out.
                double eye = 3 * Math.Max(Width, Height) / _scale;
                f = eye / Math.Max(eye * 0.2, eye - d);
            }
            return new PointF((float)(Width / 2.0 + _panX + px * _scale * f), (float)(Height / 2.0 + _panY - py * _scale * f));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var border = new Pen(Theme.BorderCol2)) g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            using (var font = new Font(FontFamily.GenericSansSerif, 8.5f))
            using (var muted = new SolidBrush(Theme.TextMutedC))
            {
                if (_showLimits && _limLo != null && _limHi != null) DrawBox(g);
                if (_showOrigin) DrawOrigin(g, font);
                if (_showHome && _homeValid && _home != null)
                {
                    PointF h = Project(_home[0] - _origin[0], _home[1] - _origin[1], _home[2] - _origin[2]);
                    using (var pen = new Pen(Theme.TextSecondary, 1.5f)) g.DrawEllipse(pen, h.X - 5, h.Y - 5, 10, 10);
                    g.DrawString("Home", font, muted, h.X + 7, h.Y - 7);
                }
                if (_segs.Count == 0)
                {
                    g.DrawString("no toolpath — open or generate a program", font, muted, 12, Height - 24);
                    return;
                }
                DrawPath(g);
                double k = _units == "in" ? 1 / Units.MmPerInch : 1;
                string ext = ((_maxX - _minX) * k).ToString("0.##", Inv) + " × " + ((_maxY - _minY) * k).ToString("0.##", Inv)
                    + " × " + ((_maxZ - _minZ) * k).ToString("0.##", Inv) + " " + _units;
                g.DrawString(ext + " · " + _segs.Count.ToString(Inv) + " moves", font, muted, 12, Height - 24);
            }
        }

        private void DrawPath(Graphics g)
        {
            // Trail: this run's segments from the seed line to the head (executed line or scrub point).
            int headSeg = _scrub ? SegAt(_scrubT) : -1;
            using (var cut = new Pen(Theme.PathCut, 1.2f))
            using (var rapid = new Pen(Theme.Alpha(Theme.PathRapid, 0.55), 1f) { DashStyle = DashStyle.Dash })
            using (var done = new Pen(_windScrub ? Theme.Amber : Theme.RunGreen, 2f))
            using (var arrow = new SolidBrush(Theme.Alpha(Theme.PathCut, 0.8)))
            {
                PointF head = PointF.Empty;
                bool haveHead = false;
                for (int i = 0; i < _segs.Count; i++)
                {
                    PathSeg s = _segs[i];
                    PointF a = Project(s.X0, s.Y0, s.Z0), b = Project(s.X1, s.Y1, s.Z1);
                    bool trail = _scrub ? i <= headSeg && s.Line >= TrailSeedLine
                                        : _execLine >= 0 && s.Line >= TrailSeedLine && s.Line <= _execLine;
                    if (trail) { head = b; haveHead = true; }
                    g.DrawLine(s.Rapid ? rapid : trail ? done : cut, a, b);
                    if (_arrows && !s.Rapid && !trail)
                    {
                        float dx = b.X - a.X, dy = b.Y - a.Y, len = (float)Math.Sqrt(dx * dx + dy * dy);
                        if (len > 40) Arrow(g, arrow, (a.X + b.X) / 2, (a.Y + b.Y) / 2, dx / len, dy / len);
                    }
                }
                if (haveHead && (_liveRun || _scrub))
                    using (var pen = new Pen(Theme.TextDro, 2f)) g.DrawEllipse(pen, head.X - 4, head.Y - 4, 8, 8);
            }
        }

        private static void Arrow(Graphics g, Brush b, float x, float y, float ux, float uy)
        {
            g.FillPolygon(b, new[]
            {
                new PointF(x + ux * 5, y + uy * 5),
                new PointF(x - ux * 4 - uy * 3.5f, y - uy * 4 + ux * 3.5f),
                new PointF(x - ux * 4 + uy * 3.5f, y - uy * 4 - ux * 3.5f)
            });
        }

        private void DrawOrigin(Graphics g, Font font)
        {
            PointF o = Project(0, 0, 0);
            double len = 40 / _scale;   // 40 px whatever the zoom
            Color[] col = { Theme.Red, Theme.RunGreen, Theme.FeedCyan };
            for (int a = 0; a < 3; a++)
                using (var pen = new Pen(col[a], 1.5f))
                    g.DrawLine(pen, o, Project(a == 0 ? len : 0, a == 1 ? len : 0, a == 2 ? len : 0));
            if (_wcs.Length > 0)
                using (var b = new SolidBrush(Theme.TextSecondary)) g.DrawString(_wcs, font, b, o.X + 6, o.Y + 4);
        }

        private void DrawBox(Graphics g)
        {
            var c = new PointF[8];
            for (int i = 0; i < 8; i++)
                c[i] = Project((((i & 1) == 0) ? _limLo[0] : _limHi[0]) - _origin[0],
                               (((i & 2) == 0) ? _limLo[1] : _limHi[1]) - _origin[1],
                               (((i & 4) == 0) ? _limLo[2] : _limHi[2]) - _origin[2]);
            using (var pen = new Pen(_limitsLive ? Theme.Alpha(Theme.Red, 0.7) : Theme.Alpha(Theme.TextMutedC, 0.6), 1f))
            {
                if (!_limitsLive) pen.DashStyle = DashStyle.Dot;
                for (int i = 0; i < 8; i++)
                    for (int bit = 1; bit < 8; bit <<= 1)
                        if ((i & bit) == 0) g.DrawLine(pen, c[i], c[i | bit]);
            }
        }

        // ------------------------------------------------------------ mouse

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            _dragAt = e.Location;
            _dragBtn = e.Button;
            NoteUserView();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragBtn == MouseButtons.None) return;
            int dx = e.X - _dragAt.X, dy = e.Y - _dragAt.Y;
            _dragAt = e.Location;
            if (_dragBtn == MouseButtons.Left)
            {
                _yaw -= dx * 0.5;
                _pitch = Math.Max(-10, Math.Min(90, _pitch + dy * 0.5));
            }
            else { _panX += dx; _panY += dy; }
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            _dragBtn = MouseButtons.None;
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            double f = e.Delta > 0 ? 1.2 : 1 / 1.2;
            // Zoom about the cursor: the point under it stays put.
            float cx = e.X - Width / 2f - _panX, cy = e.Y - Height / 2f - _panY;
            _panX -= (float)(cx * (f - 1));
            _panY -= (float)(cy * (f - 1));
            _scale *= f;
            NoteUserView();
            Invalidate();
        }
    }
}
