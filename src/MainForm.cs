using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using TorveFen.Controls;
using KMotion_dotNet;
using System.Windows.Forms.VisualStyles;
using TorveFen.GCode;

namespace TorveFen
{
    public partial class MainForm : Form
    {
        /// <summary>Stall watchdog: reports (once per stretch) when the UI thread has made no
        /// progress for 1.2 s — the window is then frozen or stuck in a handler.</summary>
        void StallWatchLoop()
        {
            // Zero means "not yet reported in this stretch"; it resets once the beat is fresh
            // again.
            int reportedAt = 0;
            while (!_closing)
            {
                Thread.Sleep(500);
                // _uiBeat is a TickCount value, so the subtraction stays correct across the 32-bit
                // wraparound, e.g. int.MaxValue - 100 to int.MinValue + 100 gives 201.
                int age = Environment.TickCount - _uiBeat;
                if (age < 1200) { reportedAt = 0; continue; }
                // Re-report every 10 s while it persists — one line per stretch hides the ongoing cause.
                if (reportedAt == 0 || age - reportedAt >= 10000)
                {
                    // Storing the age, not a tick, means the next report fires once age has grown
                    // another 10 s, e.g. 1200, 11200, 21200 ms.
                    reportedAt = age;
                    // Read into a local once so the null check and the Connected read see the same
                    // snapshot.
                    var s = _latestSnap;
                    StartupLog.Write("UI STALL: no tick for " + age + " ms — UI thread was doing \"" + _uiDoing
                        + "\"; link=" + (s != null && s.Connected ? "up" : "DOWN") + " run=" + _m.ActiveRun);
                }
            }
        }
        /// <summary>Marshal to the form's GUI thread, discarding work after close starts. Engine-thread
        /// callers (board error callbacks) use this: an unmarshalled UI touch from there crashes.</summary>
        void SafeInvoke(Action a) { if (_closing || !IsHandleCreated) return; try { BeginInvoke((Delegate)a); } catch { /* closing race */ } }

        // ---- routed board fault (boards fire errors from any thread) --------------------

        void OnBoardError(string message)
        {
            // Null or empty messages carry no cause and are never shown or counted.
            if (string.IsNullOrEmpty(message)) return;
            // Coalesce in the raw engine path: a live fault can repeat at the command-error rate and
            // the UI pump must not inherit that raw alarm storm.
            int now = Environment.TickCount;
            // Errors arrive on any thread, so the compare and the update of both fields must
            // happen together under the lock.
            lock (_errGate)
            {
                // Only an identical text within 5 s is dropped; a different message, or the same
                // one after 5 s, resets the window.
                if (message == _lastBoardErr && now - _lastBoardErrTick < 5000) return;
                _lastBoardErr = message;
                _lastBoardErrTick = now;
            }
            // Classification and display run on the UI thread; after close starts the work is
            // dropped silently.
            SafeInvoke(delegate
            {
                // Plain-English title so the operator gets an actionable cause, not a raw
                // pc_read_error_message string; the device is quoted alone below.
                string title, label, detail;
                KflopController.ClassifyBoardError(message, _cfg.KMotionInstallDir, _cfg.CountsPerMm,
                    out title, out label, out detail);
                ShowAlarm(title, label);
                // Only straight away when idle — mid-cut the alarm strip is the record and the
                // operator is already looking at the machine.
                if (!_m.IsExecuting && detail != label)
                    TorveFen.Controls.HelmDialog.Alert(this, "TORVEFEN — CONTROLLER",
                        title.Replace("ALARM — ", ""), detail, TorveFen.Controls.HelmDialog.Tone.Danger);
            });
        }

        // ---- jog panel y positions — single source of truth so show/hide and relayout never disagree ----
        int PosH => 345 + Math.Max(0, _axes - 3) * 52;  // every axis beyond 3 adds a row
        /// <summary>
        /// Offsetting by ContentY keeps the jog panel's absolute position in step with the height
        /// formula above.
        /// </summary>
        int PosB => ContentY + PosH;

        /// <summary>
        /// Every control placed here joins the layout sweep and _uxControls, so relayout can resize
        /// it from its design rectangle and text size.
        /// </summary>
        HelmButton HB(HelmButton b, int x, int y, int w, int h, float px)
        {
            b.TextPx = px;
            Controls.Add(b);
            _layout.Add(new MainForm.Lay { C = b, R = new Rectangle(x, y, w, h), Px = px });
            _uxControls.Add(b);
            return b;
        }

        /// <summary>Uppercase muted label on a HelmButton (the manual console labels).</summary>
        HelmButton Lbl(int x, int y, int w, int h, float px, string text, Color color, int weight, float spacing,
            HAlign align = HAlign.Left, bool oswald = false)
        {
            // Empty backgrounds and a zero border make the button draw as bare text.
            var l = new HelmButton { Text = text, IsLabel = true, TextN = color, TextH = color,
                BackN = Color.Empty, BackH = Color.Empty, Weight = weight, SpacingEm = spacing,
                Align = align, UseOswald = oswald, BorderPx = 0 };
            return HB(l, x, y, w, h, px);
        }

        /// <summary>Add a plain WinForms control to the layout sweep (user panes, text box).</summary>
        void Place(Control c, int x, int y, int w, int h, float px = 0)
        {
            Controls.Add(c);
            _layout.Add(new MainForm.Lay { C = c, R = new Rectangle(x, y, w, h), Px = px });
            _uxControls.Add(c);
        }

        HelmButton SectionHeader(int x, int y, string text, int w = 200)
        {
            return Lbl(x, y, w, 22, 13f, text, Theme.TextLabel, 700, 3f);
        }
    }
}
