using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// The PROGRAM card's editor: the G-code text, the line the machine is on selected in it, and a
    /// side strip with that line's number in its state colour (green running, amber winding or
    /// resume point, red E-stop anchor) — or the caret's line while nothing runs. Keeps its own
    /// undo history so Ctrl+Z works from anywhere in the window, and knows whether the text has
    /// unsaved edits.
    /// </summary>
    public sealed class GCodeEditor : ChipBase
    {
        public enum ExecTint { Green, Amber, Red }

        readonly TextBox _tb;
        readonly Control _gutter;
        readonly List<string> _undo = new List<string>(), _redo = new List<string>();
        string _last = "";
        bool _silent;
        int _lastPushTick, _execLine = -1;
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
            // the strip shows the caret's line while nothing runs
            _tb.KeyUp += (s, e) => { if (_execLine < 0) _gutter.Invalidate(); };
            _tb.MouseUp += (s, e) => { if (_execLine < 0) _gutter.Invalidate(); };
            _gutter = new LineStrip(this);
            Controls.Add(_tb);
            Controls.Add(_gutter);
            ApplyFont();
        }

        /// <summary>The program text. Setting it loads a new program: the undo history and the
        /// modified flag start over.</summary>
        public string ProgramText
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

        /// <summary>Mark the machine's line: selected in the text, brought into view, the caret on it.</summary>
        public void SetExecutionLine(int line, ExecTint tint)
        {
            if (line == _execLine && tint == _tint) return;
            _execLine = line;
            _tint = tint;
            string t = _tb.Text;
            if (line >= 0 && line <= CountLines(t, int.MaxValue))
            {
                int start = StartOf(t, line), end = t.IndexOf('\r', start);
                _tb.SelectionStart = start;
                _tb.ScrollToCaret();
                _tb.SelectionLength = (end < 0 ? t.Length : end) - start;
            }
            _gutter.Invalidate();
        }

        public void ClearExecutionLine()
        {
            if (_execLine < 0) return;
            _execLine = -1;
            _tb.SelectionLength = 0;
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

        /// <summary>The machine's line number (or the caret's) beside the text, in the state colour.</summary>
        sealed class LineStrip : Control
        {
            readonly GCodeEditor _ed;

            public LineStrip(GCodeEditor ed)
            {
                _ed = ed;
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Theme.BgPanelDeep;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.Clear(BackColor);
                bool exec = _ed._execLine >= 0;
                Color c = !exec ? Theme.TextFaint : _ed._tint == ExecTint.Red ? Theme.Red
                    : _ed._tint == ExecTint.Amber ? Theme.Amber : Theme.RunGreen;
                if (exec)
                    using (var b = new SolidBrush(c)) g.FillRectangle(b, 0, 0, Math.Max(2, (int)Math.Round(3 * _ed.Ux)), Height);
                Tx.Prep(g);
                float u = _ed.Ux;
                using (Font cap = Theme.BarlowPx(9 * u, 700))
                using (Font num = Theme.OswaldPx(15 * u, 600))
                {
                    Tx.DrawIn(g, exec ? "LINE" : "LN", cap, c, new RectangleF(0, 6 * u, Width, 14 * u), HAlign.Center, u);
                    int ln = (exec ? _ed._execLine : _ed.CurrentLine) + 1;
                    Tx.DrawIn(g, ln.ToString(), num, exec ? c : Theme.TextLabel, new RectangleF(0, 20 * u, Width, 22 * u), HAlign.Center, 0);
                }
            }
        }
    }
}
