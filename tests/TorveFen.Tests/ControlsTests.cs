/*
 * Drives the shared WinForms controls the way the window system would. Small helpers build mouse
 * and key messages and push them through Control.WndProc by reflection, so each control's own
 * message handling runs. Modal dialogs are exercised through WithDialog, which starts a polling
 * timer before the blocking show call, so the test action runs from inside the dialog's modal
 * loop. HelmDialog.Mirror is a static hook that tests set to read dialog text, and they must clear
 * it afterwards because it outlives each test.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using TorveFen.Controls;
using Xunit;

namespace TorveFen.Tests
{
    /// <summary>The shared controls, driven through WinForms' own mouse and key message handling (under Xvfb).</summary>
    public class ControlsTests
    {
        /// <summary>
        /// WndProc is protected on Control, so it is fetched once by reflection; invoking it runs
        /// the control's real message dispatch rather than its On… handlers directly.
        /// </summary>
        static readonly MethodInfo WndProc = typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);

        static void Send(Control c, int msg, int wParam, int x, int y)
        {
            // lParam packs the client point as the window system does, with x in the low 16 bits
            // and y in the high 16. For x = 6, y = 15 that is 0x000F0006; masking x keeps a
            // negative x out of the y half. Reading c.Handle creates the window handle if the
            // control has none yet.
            object[] args = { Message.Create(c.Handle, msg, (IntPtr)wParam, (IntPtr)((y << 16) | (x & 0xFFFF))) };
            WndProc.Invoke(c, args);
        }

        /// <summary>A left-button press and release at (x, y), as the window system delivers them.</summary>
        static void Tap(Control c, int x = 5, int y = 5)
        {
            // 0x201 and 0x202 are the standard left-button down and up messages; wParam 1 marks
            // the left button as held during the press.
            Send(c, 0x201, 1, x, y);
            Send(c, 0x202, 0, x, y);
        }

        /// <summary>
        /// 0x100 is the standard key-down message; the key code travels in wParam and the point is
        /// unused.
        /// </summary>
        static void Key(Control c, Keys k) => Send(c, 0x100, (int)k, 0, 0);

        /// <summary>
        /// Depth-first walk of the whole tree below root, with root itself excluded, yielding every
        /// HelmButton, including those nested in panels and those used as labels.
        /// </summary>
        static IEnumerable<HelmButton> Buttons(Control root)
        {
            foreach (Control c in root.Controls)
            {
                if (c is HelmButton b) yield return b;
                foreach (var d in Buttons(c)) yield return d;
            }
        }

        /// <summary>Runs act on the dialog once it is up, from inside its modal loop.</summary>
        static T WithDialog<T>(Func<T> show, Action<Form> act)
        {
            // Set by the timer handlers on the UI thread and rethrown in the finally after show
            // returns, so a failed assertion inside act becomes the test's own exception.
            Exception failure = null;
            // A WinForms timer ticks through the thread's message loop, so it keeps firing while
            // show() is blocked in the dialog; it polls every 50 ms until a modal form exists.
            var t = new Timer { Interval = 50 };
            t.Tick += (s, e) =>
            {
                // The most recently opened modal form is taken as the dialog; until one appears,
                // the tick returns and waits for the next one.
                Form dlg = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal);
                if (dlg == null) return;
                t.Stop();
                // A failing action aborts the dialog so that show returns and the stored exception
                // can be rethrown; the watchdog is not started in that case.
                try { act(dlg); } catch (Exception ex) { failure = ex; dlg.DialogResult = DialogResult.Abort; return; }
                // A dialog the action did not close would hang the run: close it and fail.
                var watchdog = new Timer { Interval = 3000 };
                watchdog.Tick += (s2, e2) =>
                {
                    watchdog.Dispose();
                    // Only a dialog still visible after 3 s counts as hung; one already closed
                    // leaves failure untouched.
                    if (dlg.Visible) { failure = new Exception("dialog did not close"); dlg.DialogResult = DialogResult.Abort; }
                };
                watchdog.Start();
            };
            t.Start();
            // The finally disposes the poller even if show throws, and a stored failure replaces
            // the dialog's return value.
            try { return show(); }
            finally { t.Dispose(); if (failure != null) throw failure; }
        }

        [Fact]
        public void Confirm_IsTrueOnlyOnItsOkButton()
        {
            using (var owner = new Form())
            {
                string caption = null;
                // Mirror is static, so it captures the caption of the next dialog shown anywhere;
                // the finally below clears it so later tests see no hook.
                HelmDialog.Mirror = (c, h, b, tone) => caption = c;
                try
                {
                    Assert.True(WithDialog(() => HelmDialog.Confirm(owner, "TORVEFEN — EXIT", "Exit?", "The spindle stops.", "EXIT", HelmDialog.Tone.Warn),
                        d => Tap(Buttons(d).Single(b => b.Text == "EXIT"))));
                    Assert.Equal("TORVEFEN — EXIT", caption);
                }
                finally { HelmDialog.Mirror = null; }
                // CANCEL is not passed in, so the dialog is expected to supply it; both CANCEL and
                // Escape must give false, under both tones.
                Assert.False(WithDialog(() => HelmDialog.Confirm(owner, "C", "Exit?", "", "EXIT", HelmDialog.Tone.Warn),
                    d => Tap(Buttons(d).Single(b => b.Text == "CANCEL"))));
                Assert.False(WithDialog(() => HelmDialog.Confirm(owner, "C", "Exit?", "", "EXIT", HelmDialog.Tone.Danger),
                    d => Key(d, Keys.Escape)));
            }
        }

        [Fact]
        public void Alert_ShowsHeadingAndWholeWrappedBody()
        {
            // Eight copies of a long sentence plus a separate paragraph after a blank line: the
            // text cannot fit in the box without wrapping.
            string body = string.Join(" ", Enumerable.Repeat("The file could not be read because it is locked by another program.", 8))
                + "\n\nClose the other program and try again.";
            using (var owner = new Form())
                WithDialog(() => { HelmDialog.Alert(owner, "TORVEFEN — IMPORT", "Import failed", body, HelmDialog.Tone.Danger); return 0; }, d =>
                {
                    // Heading and body are drawn by HelmButtons flagged IsLabel; the body label
                    // must carry the whole text, not a shortened copy.
                    var labels = Buttons(d).Where(b => b.IsLabel).ToList();
                    Assert.Contains(labels, l => l.Text == "Import failed");
                    HelmButton lb = labels.Single(l => l.Text == body);
                    // Paint the body and count the bands of text rows: it must wrap into many lines,
                    // and none of them may be cut off at the bottom of its box.
                    using (var bmp = new Bitmap(lb.Width, lb.Height))
                    {
                        lb.DrawToBitmap(bmp, new Rectangle(0, 0, lb.Width, lb.Height));
                        // A band is a run of adjacent rows that each have a pixel brighter than
                        // 0.3. bands counts unlit-to-lit transitions, so each text row counts once
                        // however tall it is, and lastLit keeps the lowest lit row.
                        int bands = 0, lastLit = -1; bool prev = false;
                        for (int y = 0; y < bmp.Height; y++)
                        {
                            bool lit = false;
                            for (int x = 0; x < bmp.Width && !lit; x++)
                                lit = bmp.GetPixel(x, y).GetBrightness() > 0.3f;
                            if (lit && !prev) bands++;
                            if (lit) lastLit = y;
                            prev = lit;
                        }
                        Assert.True(bands >= 6, "body lines drawn: " + bands);
                        // A lit bottom row means some text row runs over the box's lower edge.
                        Assert.True(lastLit < bmp.Height - 1, "last body line is clipped");
                    }
                    // The action has to close the dialog itself; otherwise the watchdog in
                    // WithDialog fails the test.
                    Tap(Buttons(d).Single(b => b.Text == "OK"));
                });
        }

        [Fact]
        public void ChooseBoardForm_ReturnsThePickedBoard()
        {
            // unchecked because the literal is above int.MaxValue; it becomes a negative int, so
            // ids with the top bit set are covered too.
            int kogna = unchecked((int)0xC0A80117);
            using (var f = new ChooseBoardForm(new[] { 0x1A2B, kogna }, 0x1A2B, new Rectangle(0, 0, 1280, 800)))
            {
                // The button whose text starts with "MACHINE 2" is expected to stand for the
                // second id in the array, not for the 0x1A2B id that is also passed on its own.
                WithDialog(() => f.ShowDialog(), d => Tap(Buttons(d).Single(b => b.Text.StartsWith("MACHINE 2"))));
                Assert.Equal(kogna, f.SelectedBoardId);
                Assert.Equal(DialogResult.OK, f.DialogResult);
            }
        }

        [Fact]
        public void HelmTip_ShowsAfterHoveringUnderMono()
        {
            using (var f = new Form { ClientSize = new Size(300, 120) })
            {
                var b = new HelmButton { Text = "APPLY", Bounds = new Rectangle(20, 20, 120, 40) };
                f.Controls.Add(b);
                // Shown so that the button has a screen position for the cursor and the tip's
                // timer runs on a live message loop.
                f.Show();
                HelmTip.Set(b, "Writes the settings to the board now.");
                try
                {
                    // The pointer rests on the button; the tip's own timer must show it, with no
                    // user32 call failing on the way (App.config maps them on Mono).
                    Cursor.Position = b.PointToScreen(new Point(30, 20));
                    var until = DateTime.UtcNow.AddSeconds(2);
                    // Pumps messages every 20 ms for up to 2 s so the tip's own timer can fire,
                    // and stops as soon as DebugVisible turns true.
                    while (!HelmTip.DebugVisible && DateTime.UtcNow < until) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
                    Assert.True(HelmTip.DebugVisible);
                    Assert.Equal("Writes the settings to the board now.", HelmTip.DebugText);
                }
                finally { HelmTip.DebugHide(); HelmTip.Clear(b); }
            }
        }

        [Fact]
        public void FlatSlider_CommitsOnlyWhenADragEnds()
        {
            // 212 px wide; the assertions below expect x = 6 to give 0 and x = 106 to give 50 on
            // the 0..100 range set next, i.e. 2 px per unit.
            var s = new FlatSlider { Bounds = new Rectangle(0, 0, 212, 30) };
            s.SetFlatLinear(0, 100, 1);
            int changed = 0, committed = 0;
            bool draggingSeen = false;
            s.ValueChanged += (a, b) => { changed++; draggingSeen |= s.Dragging; };
            s.ValueCommitted += (a, b) => committed++;

            s.Value = 40;                    // set in code: no commit
            Assert.Equal(0, committed);

            // 0x201 is left-button down; the press alone moves the value to the point it lands on.
            Send(s, 0x201, 1, 6, 15);        // press at the left end of the track
            Assert.True(s.Dragging);
            Assert.Equal(0, s.Value);
            // 0x200 is a mouse move; wParam 1 says the left button is still held.
            Send(s, 0x200, 1, 106, 15);      // drag to the middle
            Assert.Equal(50, s.Value);
            Assert.Equal(0, committed);
            Send(s, 0x202, 0, 106, 15);
            Assert.False(s.Dragging);
            Assert.Equal(1, committed);
            Assert.True(draggingSeen);
            // Three changes are counted: 40 set in code, 0 on press and 50 on drag. Only the
            // release (0x202) commits.
            Assert.Equal(3, changed);
        }

        [Fact]
        public void DarkTextBox_RaisesTextChangedForItsEdits()
        {
            var box = new DarkTextBox();
            int n = 0;
            box.TextChanged += (s, e) => n++;
            // A single assignment must raise TextChanged exactly once.
            box.Text = "0.25";
            Assert.Equal(1, n);
        }
    }
}
