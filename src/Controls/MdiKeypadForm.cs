/*
 * Builds a single G-code line from key taps or typing and keeps its text only in the _line label.
 * SEND or Enter hands that line to the submit delegate. A null reply counts as sent, and the line
 * is cleared. Any other reply is shown in red beneath the line, which is kept for editing. ↑ and ↓
 * read entries from the supplied history list, newest first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// Touch keypad for one MDI line: letters and digits build the line, SEND hands it to the main
    /// window's MDI submit (which answers null when sent, else why not), ↑/↓ walk the history. The
    /// physical keyboard types into it too.
    /// </summary>
    public sealed class MdiKeypadForm : PanelDialog
    {
        /// <summary>
        /// Five rows of six keys; the layout loop reads exactly six entries from each row.
        /// </summary>
        static readonly string[][] KeyRows =
        {
            new[] { "G", "M", "T", "S", "F", "H" },
            new[] { "X", "Y", "Z", "A", "I", "J" },
            new[] { "7", "8", "9", "K", "P", "R" },
            new[] { "4", "5", "6", "-", ".", "SPACE" },
            new[] { "1", "2", "3", "0", "⌫", "CLEAR" },
        };

        readonly Func<string, string> _submit;
        readonly List<string> _history;
        readonly HelmButton _line, _msg;
        int _histCursor = -1;

        public MdiKeypadForm(Form owner, Func<string, string> submit, List<string> history, string text)
            : base(owner, 480, 520)
        {
            _submit = submit;
            // With no history list, Count is 0, so ↑ and ↓ do nothing.
            _history = history ?? new List<string>();
            Lbl("MDI KEYPAD", 20, 14, 300, 24, 13, Theme.TextLabel, 700);
            _line = Lbl("", 20, 44, 440, 48, 20, Theme.TextPrimary, 500, HAlign.Left, true);
            _line.BackN = Theme.BgPanelDeep;
            _msg = Lbl("one G-code line · runs when you press SEND", 20, 96, 440, 22, 10, Theme.TextMutedC);
            for (int r = 0; r < KeyRows.Length; r++)
                for (int c = 0; c < 6; c++)
                {
                    // Declared inside the loop so each button's lambda captures its own key.
                    string k = KeyRows[r][c];
                    Btn(HelmButton.Grey(k), 20 + c * 74, 126 + r * 62, 68, 56, k.Length > 1 ? 10 : 18, () => Key(k));
                }
            Btn(HelmButton.Grey("↑"), 20, 442, 68, 60, 18, () => History(1));
            Btn(HelmButton.Grey("↓"), 94, 442, 68, 60, 18, () => History(-1));
            Btn(HelmButton.GreenAction("SEND"), 168, 442, 180, 60, 14, Send);
            Btn(HelmButton.Grey("CLOSE"), 354, 442, 106, 60, 12, Close);
            SetLine(text ?? "");
            KeyPress += (s, e) =>
            {
                // Typed letters are appended as they are, without the automatic space that Key
                // adds before a letter.
                if (e.KeyChar == '\r') Send();
                else if (e.KeyChar == '\b') Key("⌫");
                else if (!char.IsControl(e.KeyChar)) SetLine(_line.Text + char.ToUpperInvariant(e.KeyChar));
                e.Handled = true;
            };
        }

        void Key(string k)
        {
            string t = _line.Text;
            // Backspace on an empty line leaves it empty instead of failing.
            if (k == "⌫") SetLine(t.Length > 0 ? t.Substring(0, t.Length - 1) : "");
            else if (k == "CLEAR") SetLine("");
            else if (k == "SPACE") SetLine(t + " ");
            // a new word letter starts after a space, so "G0X10" reads "G0 X10"
            else if (char.IsLetter(k[0]) && t.Length > 0 && t[t.Length - 1] != ' ') SetLine(t + " " + k);
            else SetLine(t + k);
        }

        void History(int step)
        {
            if (_history.Count == 0) return;
            // _histCursor −1 means not browsing and 0 is the newest entry. With history [a, b, c],
            // ↑ shows c, ↑ again shows b, and ↓ twice returns to −1 and an empty line. The cursor
            // stops at the oldest entry.
            _histCursor = Math.Max(-1, Math.Min(_history.Count - 1, _histCursor + step));
            SetLine(_histCursor < 0 ? "" : _history[_history.Count - 1 - _histCursor]);
        }

        void Send()
        {
            string err = _submit(_line.Text);
            if (err == null)
            {
                SetLabel(_msg, "SENT  " + _line.Text.Trim(), Theme.RunGreenLight);
                // After a successful send, browsing starts again from the newest entry.
                _histCursor = -1;
                SetLine("");
            }
            else SetLabel(_msg, err, Theme.RedSoft);
        }

        void SetLine(string t) { SetLabel(_line, t, Theme.TextPrimary); }
    }
}
