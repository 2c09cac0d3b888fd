using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// The PROGRAM card's editor: the G-code text with a line-number gutter that marks the line the
    /// machine is on (green running, amber winding/resume point, red E-stop anchor). Keeps its own
    /// undo history so Ctrl+Z works from anywhere in the window, and knows whether the text has
    /// unsaved edits.
    /// </summary>
    public sealed class GCodeEditor : ChipBase
    {
        public enum ExecTint { Green, Amber, Red }

        readonly TextBox _tb;
        readonly Control _gutter;
        readonly Timer _scrollWatch;
        readonly List<string> _undo = new List<string>(), _redo = new List<string>();
        string _last = "";
        bool _silent;
        int _lastPushTick, _execLine = -1, _firstShown = -1;
        ExecTint _tint;

        /// <summary>True once the text was edited after the last load or save.</summary>
        public bool Modified { get; private set; }

        public GCodeEditor()
        {
            _tb = new TextBox
            {
                Multiline = true, WordWrap = false, ScrollBars = ScrollBars.Both, AcceptsTab = true,
                BorderStyle = BorderStyle.None, HideSelection = false, MaxLength = 0,
                BackColor = Theme.EditorBg, ForeColor = Theme.GCodeText
            };
            _tb.TextChanged += OnTextEdited;
            _tb.KeyDown += (s, e) =>
            {
                // the window's undo history, not the text box's single step
                if (e.Control && e.KeyCode == Keys.Z)
                {
                    if (e.Shift) Redo(); else Undo();
                    e.Handled = e.SuppressKeyPress = true;
                }
            };
            _gutter = new GutterStrip(this);
            Controls.Add(_tb);
            Controls.Add(_gutter);
            // A text box raises no scroll event: follow its first visible line at a gentle rate.
            _scrollWatch = new Timer { Interval = 150 };
            _scrollWatch.Tick += (s, e) => { int f = FirstVisibleLine(); if (f != _firstShown) _gutter.Invalidate(); };
            _scrollWatch.Start();
            Disposed += (s, e) => _scrollWatch.Dispose();
            ApplyFont();
        }

        /// <summary>The program text. Setting it loads a new program: the undo history and the
        /// modified flag start over.</summary>
        public string Text2
        {
            get { return _tb.Text; }
            set
            {
                SetSilently(Normalize(value));
                _undo.Clear(); _redo.Clear();
                Modified = false;
            }
        }

        public int LineCount { get { return CountLines(_tb.Text, int.MaxValue) + 1; } }

        /// <summary>The caret's line, 0-based.</summary>
        public int CurrentLine { get { return CountLines(_tb.Text, _tb.SelectionStart); } }

        public void MarkSaved() { Modified = false; }

        public void Undo()
        {
            if (_undo.Count == 0) return;
            _redo.Add(_tb.Text);
            string t = _undo[_undo.Count - 1];
            _undo.RemoveAt(_undo.Count - 1);
            SetSilently(t);
            Modified = true;
        }

        public void Redo()
        {
            if (_redo.Count == 0) return;
            _undo.Add(_tb.Text);
            string t = _redo[_redo.Count - 1];
            _redo.RemoveAt(_redo.Count - 1);
            SetSilently(t);
            Modified = true;
        }

        /// <summary>Mark the machine's line and bring it into view with the caret on it.</summary>
        public void SetExecutionLine(int line, ExecTint tint)
        {
            if (line == _execLine && tint == _tint) return;
            _execLine = line;
            _tint = tint;
            string t = _tb.Text;
            if (line >= 0 && line <= CountLines(t, int.MaxValue))
            {
                _tb.SelectionStart = StartOf(t, line);
                _tb.SelectionLength = 0;
                _tb.ScrollToCaret();
            }
            _gutter.Invalidate();
        }

        public void ClearExecutionLine()
        {
            if (_execLine < 0) return;
            _execLine = -1;
            _gutter.Invalidate();
        }

        protected override void OnUxChanged() { ApplyFont(); }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            int gw = (int)Math.Round(58 * Ux);
            _gutter.Bounds = new Rectangle(0, 0, gw, Height);
            _tb.Bounds = new Rectangle(gw + (int)Math.Round(6 * Ux), 0, Math.Max(1, Width - gw - (int)Math.Round(6 * Ux)), Height);
        }

        void ApplyFont()
        {
            Font old = _tb.Font;
            _tb.Font = new Font(FontFamily.GenericMonospace, Math.Max(Theme.MinTextPx, 14f * Ux), GraphicsUnit.Pixel);
            if (old != null && old != Control.DefaultFont) old.Dispose();
            OnResize(EventArgs.Empty);
            _gutter.Invalidate();
        }

        void OnTextEdited(object sender, EventArgs e)
        {
            if (_silent) return;
            // Keystrokes in one burst (under 0.6 s apart) are one undo step.
            int now = Environment.TickCount;
            if (_undo.Count == 0 || now - _lastPushTick > 600)
            {
                _undo.Add(_last);
                if (_undo.Count > 100) _undo.RemoveAt(0);
            }
            _lastPushTick = now;
            _redo.Clear();
            _last = _tb.Text;
            Modified = true;
            _gutter.Invalidate();
        }

        void SetSilently(string text)
        {
            _silent = true;
            try { _tb.Text = text; }
            finally { _silent = false; }
            _last = _tb.Text;
            _gutter.Invalidate();
        }

        // A multiline text box breaks lines only at CR LF.
        static string Normalize(string s)
        {
            return (s ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n");
        }

        static int CountLines(string t, int upTo)
        {
            int n = 0, end = Math.Min(upTo, t.Length);
            for (int i = 0; i < end; i++) if (t[i] == '\n') n++;
            return n;
        }

        static int StartOf(string t, int line)
        {
            int i = 0;
            for (int n = 0; n < line && i < t.Length; i++) if (t[i] == '\n') n++;
            return i;
        }

        int FirstVisibleLine()
        {
            if (!_tb.IsHandleCreated || _tb.TextLength == 0) return 0;
            try { return _tb.GetLineFromCharIndex(_tb.GetCharIndexFromPosition(new Point(1, 1))); }
            catch { return 0; }
        }

        /// <summary>Line numbers beside the text, in step with its scroll, and the machine's line.</summary>
        sealed class GutterStrip : Control
        {
            readonly GCodeEditor _ed;

            public GutterStrip(GCodeEditor ed)
            {
                _ed = ed;
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Theme.BgPanelDeep;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.Clear(BackColor);
                int first = _ed.FirstVisibleLine();
                _ed._firstShown = first;
                Font f = _ed._tb.Font;
                int lh = Math.Max(1, f.Height);
                int count = _ed.LineCount;
                Color mark = _ed._tint == ExecTint.Red ? Theme.Red : _ed._tint == ExecTint.Amber ? Theme.Amber : Theme.RunGreen;
                using (var num = new Font(f.FontFamily, f.Size * 0.86f, GraphicsUnit.Pixel))
                using (var faint = new SolidBrush(Theme.TextFaint))
                using (var hot = new SolidBrush(mark))
                {
                    var fmt = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };
                    int pad = (int)Math.Round(8 * _ed.Ux);
                    for (int ln = first, y = 0; ln < count && y < Height; ln++, y += lh)
                    {
                        bool exec = ln == _ed._execLine;
                        if (exec)
                        {
                            using (var band = new SolidBrush(Theme.Over(BackColor, mark, 0.18))) g.FillRectangle(band, 0, y, Width, lh);
                            g.FillRectangle(hot, 0, y, Math.Max(2, (int)Math.Round(3 * _ed.Ux)), lh);
                        }
                        g.DrawString((ln + 1).ToString(), num, exec ? hot : faint, new RectangleF(0, y, Width - pad, lh), fmt);
                    }
                    fmt.Dispose();
                }
            }
        }
    }
}
