/*
 * Hosts the support screen, with three panels: signed news, a report composer and a status list.
 * Tab buttons switch between the panels, and only one panel is visible at a time. Opening NEWS
 * rebuilds its list and persists the read state, which stops the breathing glow on the tab. SEND
 * first queues the composed report to the local outbox on the UI thread. A thread-pool worker then
 * tries to deliver everything pending and posts the outcome back with BeginInvoke, and the
 * volatile _sending flag keeps delivery passes from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using TorveFen.Licensing;
using TorveFen.Support;
using TorveFen.Updating;

namespace TorveFen.Controls
{
    /// <summary>
    /// The in-app support screen: THREE tabs — verified RELEASE NEWS, the REPORT composer
    /// (bug / feature / question with optional contact and an optional DIAGNOSTICS toggle —
    /// board firmware line, machine ini settings + trimmed log tail — spooled to the outbox
    /// and delivered best-effort with ticket numbers), and STATUS (version, update state,
    /// board line, report endpoint, outbox depth). Nothing here moves the machine, and
    /// nothing sends without SEND.
    /// </summary>
    public sealed class SupportScreenForm : FeatureScreenBase
    {
        /// <summary>
        /// Supplies DataDir (news, outbox, log), ExeDir (machine ini) and the configured
        /// SupportReportEndpoint.
        /// </summary>
        private readonly HelmSettings _cfg;
        private readonly Func<string> _firmwareLine;   // host-built one-liner (board version or "disconnected")
        private readonly Func<string> _updateLine;     // host-built update-state one-liner
        /// <summary>
        /// Exactly one of these three panels is visible after any SelectTab call, and
        /// RefreshContent and OnTick branch on which one it is.
        /// </summary>
        private Panel _newsPanel, _reportPanel, _statusPanel;
        private HelmButton _tabNews, _tabReport, _tabStatus;

        // ---- REPORT tab state ----
        private int _kindIx;                            // 0 BUG, 1 FEATURE, 2 QUESTION
        /// <summary>
        /// Filled in Kinds order, so a button's list index is the same as the _kindIx value it
        /// selects.
        /// </summary>
        private readonly List<HelmButton> _kindBtns = new List<HelmButton>();
        private DarkTextBox _text, _contact;
        /// <summary>
        /// Diagnostics start switched on. The flag is only read when SEND is pressed.
        /// </summary>
        private bool _attachDiag = true;
        private HelmButton _diagToggle, _sendBtn, _reportStatus;
        /// <summary>
        /// Written on the thread-pool worker and read on the UI thread, hence volatile. It blocks a
        /// second delivery pass while one is running.
        /// </summary>
        private volatile bool _sending;
        private static readonly string[] Kinds = { "BUG", "FEATURE", "QUESTION" };

        // ---- STATUS tab state ----
        private HelmButton _stVersion, _stUpdate, _stBoard, _stEndpoint, _stOutbox;

        // ---- NEWS notification ----
        private readonly System.Windows.Forms.Timer _breath = new System.Windows.Forms.Timer { Interval = 60 };
        /// <summary>
        /// Optional host callback, fired once the news has been marked read so the host can clear
        /// its own indicator.
        /// </summary>
        private readonly Action _onNewsRead;
        /// <summary>
        /// Mirrors the persisted unread state. _breath runs only while it is true.
        /// </summary>
        private bool _unread;

        /// <summary>
        /// BuildUi must run before RefreshUnread and SelectTab, because both style and show
        /// controls it creates. Null delegates become empty-string providers, so later calls need
        /// no null checks.
        /// </summary>
        public SupportScreenForm(Form owner, HelmSettings cfg,
            Func<string> firmwareLine, Func<string> updateLine,
            Rectangle screenBounds, Action<string> log, Action onNewsRead = null)
            : base("SUPPORT", "release news · bug reports · feature requests — nothing here moves the machine",
                   screenBounds, log, 1000, 0d)
        {
            _cfg = cfg;
            _firmwareLine = firmwareLine ?? new Func<string>(() => "");
            _updateLine = updateLine ?? new Func<string>(() => "");
            _onNewsRead = onNewsRead;
            BuildUi();
            // Unread-news breathing: the NEWS tab glows gently while any signed news is
            // unseen. The timer only RUNS while there's something unread. Reads are
            // persisted (SupportChannel.MarkAnnouncementsRead on opening the tab).
            _breath.Tick += delegate
            {
                // Every 60 ms tick repaints the NEWS tab at the current point of the breathing
                // cycle. The check skips the work if the state was cleared after the timer
                // started.
                if (_unread) StyleNewsTab();
            };
            // The WinForms timer is not part of the Controls tree, so it is disposed here on
            // close.
            FormClosed += delegate { _breath.Dispose(); };
            // The screen lands on NEWS right after this, so SelectTab(0) marks the news read at
            // once and stops the breathing it may have just started.
            RefreshUnread();
            SelectTab(0); // NEWS is the landing tab
            // It carries DarkTextBoxes: touch "mouse emulation" must reach them.
            TouchInput.EnableTree(this);
        }

        /// <summary>
        /// Re-reads the unread state and treats any exception as "nothing unread". It starts or
        /// stops the timer to match, and restyles the tab only when the state actually changed.
        /// </summary>
        private void RefreshUnread()
        {
            bool was = _unread;
            try { _unread = SupportChannel.HasUnreadAnnouncement(_cfg.DataDir, LicenseManager.EmbeddedPublicKey); }
            catch { _unread = false; }
            if (_unread && !_breath.Enabled) _breath.Start();
            if (!_unread && _breath.Enabled) _breath.Stop();
            if (was != _unread) StyleNewsTab();
        }

        /// <summary>The NEWS tab's colour state. Selected = solid amber. Unselected: static
        /// muted — EXCEPT while there's unseen news, where amber breathes into it slowly
        /// (Theme.Over blend, 2.4 s period, 30%→90%).</summary>
        private void StyleNewsTab()
        {
            if (_tabNews == null) return;
            bool on = _newsPanel != null && _newsPanel.Visible;
            // A selected tab, or one with nothing unread, gets the plain static style.
            if (on || !_unread) { Style(_tabNews, on); return; }
            // The phase runs 0..1 over 2400 ms. At 0 ms s = 0, giving text blend 0.30 and border
            // 0.20. At 1200 ms cos(π) = −1, so s = 1, giving 0.90 and 0.70. Cosine is even, so a
            // negative TickCount still gives s in 0..1.
            double phase = (Environment.TickCount % 2400) / 2400.0;
            double s = 0.5 - 0.5 * Math.Cos(phase * 2 * Math.PI);   // 0..1 raised cosine
            _tabNews.TextN = Theme.Over(Theme.TextMutedC, Theme.Amber, 0.30 + 0.60 * s);
            _tabNews.BorderN = Theme.Over(Theme.BorderCol2, Theme.Amber, 0.20 + 0.50 * s);
            _tabNews.Invalidate();
        }

        private void BuildUi()
        {
            // The tabs sit at x = 18, 176 and 334: each is 148 wide with a 10 gap.
            _tabNews = Tab("NEWS", 18); _tabReport = Tab("REPORT", 176); _tabStatus = Tab("STATUS", 334);
            var content = new Rectangle(S(18), S(120), ClientSize.Width - S(36), ClientSize.Height - S(140));
            // Only the news panel scrolls, because its height grows with the number of items. The
            // other two panels use fixed layouts.
            _newsPanel = new Panel { AutoScroll = true, BackColor = Theme.BgPanel, Bounds = content };
            _reportPanel = new Panel { AutoScroll = false, BackColor = Theme.BgPanel, Bounds = content };
            _statusPanel = new Panel { AutoScroll = false, BackColor = Theme.BgPanel, Bounds = content };
            Controls.Add(_newsPanel); Controls.Add(_reportPanel); Controls.Add(_statusPanel);
            // NEWS is not built here. RebuildNews fills it each time the tab is selected or
            // refreshed.
            BuildReportTab(); BuildStatusTab();
        }

        private HelmButton Tab(string text, double x)
        {
            var b = new HelmButton
            {
                Text = text, UseOswald = true, Weight = 600, SpacingEm = 1.5f,
                TextPx = 13f * _ux, Ux = _ux,
                BackColor = Theme.BgPanel, BackN = Theme.BgControl, BackH = Theme.BgControlHover,
                TextN = Theme.TextMutedC, TextH = Theme.TextPrimary,
                BorderN = Theme.BorderCol2, BorderH = Theme.BorderCol,
                Bounds = new Rectangle(S(x), S(58), S(148), S(46))
            };
            // Maps the clicked button back to its panel index by reference.
            b.Click += delegate { SelectTab(b == _tabNews ? 0 : b == _tabReport ? 1 : 2); };
            Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Styles all three tabs, then handles NEWS specially. Marking the news read can fail
        /// silently. The glow is cleared if anything was newly marked or the local flag was still
        /// set. For other tabs, StyleNewsTab reapplies the breathing blend that Style(_tabNews,
        /// false) just overwrote.
        /// </summary>
        private void SelectTab(int ix)
        {
            _newsPanel.Visible = ix == 0; _reportPanel.Visible = ix == 1; _statusPanel.Visible = ix == 2;
            Style(_tabNews, ix == 0); Style(_tabReport, ix == 1); Style(_tabStatus, ix == 2);
            if (ix == 0)
            {
                RebuildNews();
                // Reading the news is the "read" act: persist it so the breathing stops.
                bool marked = false;
                try { marked = SupportChannel.MarkAnnouncementsRead(_cfg.DataDir, LicenseManager.EmbeddedPublicKey); }
                catch { }
                if (marked || _unread)
                {
                    _unread = false;
                    if (_breath.Enabled) _breath.Stop();
                    Style(_tabNews, true);
                    if (_onNewsRead != null) _onNewsRead();
                }
            }
            else StyleNewsTab();
            // Status rows are read fresh each time STATUS is entered.
            if (ix == 2) RefreshStatusRows();
        }

        private void Style(HelmButton tab, bool on)
        {
            tab.TextN = on ? Theme.Amber : Theme.TextMutedC;
            tab.BorderN = on ? Theme.Over(Theme.BgPanel, Theme.Amber, 0.45) : Theme.BorderCol2;
            tab.Invalidate();
        }

        // ------------------------------------------------------------ NEWS tab
        private void RebuildNews()
        {
            // Copied out before clearing, because disposing a child removes it from the Controls
            // collection being enumerated.
            _newsPanel.SuspendLayout();
            var old = new List<Control>();
            foreach (Control c in _newsPanel.Controls) old.Add(c);
            _newsPanel.Controls.Clear();
            foreach (var c in old)
            {
                // Every label here was given its own font, which the label itself does not dispose.
                Font f = c is Label ? c.Font : null;
                c.Dispose();
                if (f != null) f.Dispose();
            }
            // The scroll goes back to the top before new items are placed from y = S(4).
            _newsPanel.AutoScrollPosition = new Point(0, 0);
            List<NewsItem> items;
            try { items = SupportChannel.LoadNews(_cfg.DataDir, LicenseManager.EmbeddedPublicKey); }
            catch { items = SupportChannel.SeedNews(); }
            int w = _newsPanel.ClientSize.Width - S(28);
            int y = S(4);
            foreach (var it in items)
            {
                var head = new Label
                {
                    Text = (it.IsAnnouncement ? "NEWS" : "v" + it.Version) + "   ·   " + it.Date + "   —   " + it.Title,
                    AutoSize = false, Bounds = new Rectangle(S(4), y, w, S(26)),
                    ForeColor = Theme.Amber, BackColor = Theme.BgPanel,
                    Font = new Font("Segoe UI Semibold", 12.5f * _ux, FontStyle.Regular, GraphicsUnit.Pixel)
                };
                _newsPanel.Controls.Add(head); y += S(30);
                // Height: wrapped-line estimate from the body (~92 chars/line at this width).
                int lines = 1;
                foreach (char c in it.Body) if (c == '\n') lines++;
                foreach (var rawl in it.Body.Split('\n'))
                    lines += rawl.Length / 92;
                // A floor of 34 keeps a one-line body from getting a cramped label.
                int bh = S(Math.Max(34, lines * 17 + 8));
                var body = new Label
                {
                    Text = it.Body, AutoSize = false, Bounds = new Rectangle(S(4), y, w, bh),
                    ForeColor = Theme.TextMutedC, BackColor = Theme.BgPanel,
                    Font = new Font("Segoe UI", 11.5f * _ux, FontStyle.Regular, GraphicsUnit.Pixel)
                };
                _newsPanel.Controls.Add(body); y += bh + S(8);
                // Math.Max keeps the divider at least one pixel tall.
                var rule = new Panel { BackColor = Theme.BorderCol2, Bounds = new Rectangle(S(4), y, w, Math.Max(1, S(1))) };
                _newsPanel.Controls.Add(rule); y += S(14);
            }
            _newsPanel.ResumeLayout();
        }

        // ----------------------------------------------------------- REPORT tab
        private void BuildReportTab()
        {
            var host = _reportPanel;
            // The panel width divided by _ux, in the same coordinate units passed to PLbl, so "pw
            // - 8" spans the panel.
            double pw = host.ClientSize.Width / _ux;
            PLbl(host, "WHAT KIND OF REPORT?", 4, 4, 400, 22, 11f, Theme.TextLabel, 700);
            for (int i = 0; i < Kinds.Length; i++)
            {
                // Copied per pass so each click handler captures its own index rather than the
                // shared loop variable.
                int ix = i;
                var kb = new HelmButton
                {
                    Text = Kinds[i], UseOswald = true, Weight = 600, SpacingEm = 1.0f,
                    TextPx = 12f * _ux, Ux = _ux,
                    BackColor = Theme.BgPanel, BackN = Theme.BgControl, BackH = Theme.BgControlHover,
                    TextN = Theme.TextMutedC, TextH = Theme.TextPrimary,
                    BorderN = Theme.BorderCol2, BorderH = Theme.BorderCol,
                    Bounds = new Rectangle(S(4 + i * 150), S(30), S(140), S(42))
                };
                kb.Click += delegate { _kindIx = ix; StyleKinds(); };
                _kindBtns.Add(kb); host.Controls.Add(kb);
            }
            StyleKinds();
            PLbl(host, "WHAT HAPPENED / WHAT DO YOU NEED? (plain words — what you did, what you expected, what it did)",
                 4, 84, pw - 8, 22, 11f, Theme.TextLabel, 700);
            _text = new DarkTextBox { Ux = _ux, TextAlign = HorizontalAlignment.Left, Multiline = true };
            _text.SetFontPx(13f * _ux);
            _text.ScrollBars = ScrollBars.Vertical;
            _text.Bounds = new Rectangle(S(4), S(110), host.ClientSize.Width - S(8), S(190));
            host.Controls.Add(_text);
            PLbl(host, "CONTACT (optional — email or phone, only if you want an answer)", 4, 312, pw - 8, 22, 11f, Theme.TextLabel, 700);
            _contact = new DarkTextBox { Ux = _ux, TextAlign = HorizontalAlignment.Left };
            _contact.SetFontPx(13f * _ux);
            _contact.Bounds = new Rectangle(S(4), S(338), S(520), S(44));
            host.Controls.Add(_contact);
            _diagToggle = new HelmButton
            {
                Text = DiagText(), UseOswald = false, Weight = 500, TextPx = 12f * _ux, Ux = _ux,
                Align = HAlign.Left, BackColor = Theme.BgPanel,
                BackN = Theme.BgControl, BackH = Theme.BgControlHover,
                TextN = Theme.TextPrimary, TextH = Theme.TextPrimary,
                BorderN = Theme.BorderCol2, BorderH = Theme.BorderCol,
                Bounds = new Rectangle(S(4), S(398), S(560), S(44))
            };
            // Only flips the flag and relabels the button. Nothing is collected until SEND.
            _diagToggle.Click += delegate { _attachDiag = !_attachDiag; _diagToggle.Text = DiagText(); _diagToggle.Invalidate(); };
            host.Controls.Add(_diagToggle);
            // The 200 in this text must match the line count used by LogTail.
            PLbl(host,
                "a report contains: your words above, the optional contact, app version, OS version — and with the ✓ on, the board firmware line, this machine's TorveFen.ini settings, and the last " + 200.ToString() + " log lines — settings and log both with file paths trimmed to bare names. nothing else, and nothing sends without SEND.",
                4, 446, pw - 8, 40, 10.5f, Theme.TextMutedC, 400);
            _sendBtn = PBtn(host, "SEND REPORT", 4, 496, 260, 52, "green");
            _sendBtn.Click += delegate { SendReport(); };
            var outBtn = PBtn(host, "OPEN OUTBOX FOLDER", 276, 496, 260, 52, "neutral");
            outBtn.Click += delegate
            {
                try
                {
                    // The folder is created first, so Explorer opens a real folder even before
                    // anything has been queued.
                    string d = ReportOutbox.OutboxDir(_cfg.DataDir);
                    Directory.CreateDirectory(d);
                    System.Diagnostics.Process.Start("explorer.exe", d);
                }
                catch (Exception ex) { _log("support: open outbox failed: " + ex.Message); }
            };
            _reportStatus = PLbl(host, "", 4, 560, pw - 8, 24, 11f, Theme.TextMutedC, 500);
        }

        private string DiagText()
        {
            return (_attachDiag ? "✓  " : "○  ") + "ATTACH DIAGNOSTICS (board + trimmed log tail)";
        }

        private void StyleKinds()
        {
            for (int i = 0; i < _kindBtns.Count; i++)
            {
                var b = _kindBtns[i];
                bool on = i == _kindIx;
                b.TextN = on ? Theme.Amber : Theme.TextMutedC;
                b.BorderN = on ? Theme.Over(Theme.BgPanel, Theme.Amber, 0.45) : Theme.BorderCol2;
                b.Invalidate();
            }
        }

        /// <summary>
        /// Queues synchronously first, so the report survives even if delivery never happens, then
        /// starts a background delivery pass over the whole outbox.
        /// </summary>
        private void SendReport()
        {
            // A click during a running pass does nothing. The typed text stays in the box and is
            // not queued.
            if (_sending) return; // one delivery pass at a time
            string msg = (_text.Text ?? "").Trim();
            // Trimmed text shorter than 4 characters is refused. For example, "ok " trims to 2
            // characters.
            if (msg.Length < 4)
            {
                _reportStatus.Text = "write a few words first — an empty report helps nobody.";
                _reportStatus.Invalidate();
                return;
            }
            try
            {
                string kind = Kinds[_kindIx].ToLowerInvariant();
                string contact = (_contact.Text ?? "").Trim();
                string fw = SafeFirmware();
                // One id is used both inside the JSON and for the queued file.
                string db = ReportOutbox.NewId();
                // With diagnostics off the ini text is empty. The firmware line and log tail are
                // still passed to Compose, together with the _attachDiag flag.
                string inif = _attachDiag ? ReportOutbox.ReadMachineIni(_cfg.ExeDir) : "";
                string json = ReportOutbox.Compose(kind, msg, contact, _attachDiag, AppVersion.Current, fw, LogTail(), "stable", inif, db);
                ReportOutbox.Queue(_cfg.DataDir, json, db);
            }
            catch (Exception ex)
            {
                _reportStatus.Text = "could not queue the report (" + ex.Message + ")";
                _reportStatus.Invalidate();
                return;
            }
            // The text is cleared only after the report is safely queued.
            _text.Text = "";
            _reportStatus.Text = "queued.";
            _reportStatus.Invalidate();
            _log("support: report queued (" + Kinds[_kindIx] + ")");
            // Set before the work item is queued, so a quick second click already sees it.
            _sending = true;
            // An empty resolved endpoint means nothing is attempted. Exceptions are swallowed, and
            // finally clears _sending on every path. The status update goes through BeginInvoke
            // because it touches controls. The IsDisposed check and the try/catch cover the form
            // closing mid-pass.
            ThreadPool.QueueUserWorkItem(delegate
            {
                int sent = 0;
                string ep = "";
                try
                {
                    ep = SupportChannel.ResolveReportEndpoint(_cfg.DataDir, _cfg.SupportReportEndpoint);
                    // Sends every pending report in the outbox, not just this one. Any success
                    // counts as "delivered now".
                    if (ep.Length > 0) sent = ReportOutbox.TrySendPending(_cfg.DataDir, ep, ReportOutbox.Post, _log);
                }
                catch { }
                finally { _sending = false; }
                try
                {
                    if (!IsDisposed)
                        BeginInvoke(new Action(delegate { UpdateReportStatus(ep, sent > 0); }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Builds one status line from fresh outbox counts. With no delivery, 2 pending and no
        /// endpoint, for example, it reads "queued locally — … 2 waiting · N delivered".
        /// </summary>
        private void UpdateReportStatus(string endpoint, bool deliveredNow)
        {
            int pending = ReportOutbox.PendingCount(_cfg.DataDir);
            int sentTotal = ReportOutbox.SentCount(_cfg.DataDir);
            string s;
            if (deliveredNow)
            {
                string refn = ReportOutbox.LastRef(_cfg.DataDir);
                // Falls back to a plain "delivered." when no reference was recorded.
                s = refn.Length > 0 ? "delivered — your ticket is #" + refn + ". " : "delivered. ";
            }
            else if (pending > 0 && endpoint.Length == 0)
                s = "queued locally — no report endpoint is configured yet; reports wait in the outbox. ";
            else if (pending > 0)
                s = "queued — delivery will retry in the background. ";
            else s = "";
            s += pending + " waiting · " + sentTotal + " delivered";
            _reportStatus.Text = s;
            _reportStatus.Invalidate();
        }

        /// <summary>
        /// A throwing or null firmware provider yields "". The report and STATUS code rely on that.
        /// </summary>
        private string SafeFirmware()
        {
            try { return _firmwareLine() ?? ""; } catch { return ""; }
        }

        /// <summary>
        /// Returns the last 200 lines of startup.log, or "" if the file is missing or unreadable.
        /// With 350 lines, copying starts at index 150. The whole file is read to find the tail.
        /// </summary>
        private string LogTail()
        {
            try
            {
                string lf = Path.Combine(_cfg.DataDir, "startup.log");
                if (!File.Exists(lf)) return "";
                string[] all = File.ReadAllLines(lf);
                int n = Math.Min(200, all.Length);
                var sb = new System.Text.StringBuilder();
                for (int i = all.Length - n; i < all.Length; i++) sb.AppendLine(all[i]);
                return sb.ToString();
            }
            catch { return ""; }
        }

        // ---------------------------------------------------------- STATUS tab
        private void BuildStatusTab()
        {
            var host = _statusPanel;
            // pw is the panel width in the units PLbl expects, as on the REPORT tab.
            double pw = host.ClientSize.Width / _ux;
            PLbl(host, "APP VERSION", 4, 8, 300, 22, 11f, Theme.TextLabel, 700);
            _stVersion = PLbl(host, "", 4, 32, pw - 8, 26, 14f, Theme.TextPrimary, 500);
            PLbl(host, "UPDATES", 4, 76, 300, 22, 11f, Theme.TextLabel, 700);
            _stUpdate = PLbl(host, "", 4, 100, pw - 8, 26, 12.5f, Theme.TextPrimary, 500);
            PLbl(host, "BOARD", 4, 144, 300, 22, 11f, Theme.TextLabel, 700);
            _stBoard = PLbl(host, "", 4, 168, pw - 8, 26, 12.5f, Theme.TextPrimary, 500);
            PLbl(host, "REPORT ENDPOINT", 4, 212, 300, 22, 11f, Theme.TextLabel, 700);
            _stEndpoint = PLbl(host, "", 4, 236, pw - 8, 26, 12.5f, Theme.TextPrimary, 500);
            PLbl(host, "OUTBOX", 4, 280, 300, 22, 11f, Theme.TextLabel, 700);
            _stOutbox = PLbl(host, "", 4, 304, pw - 8, 26, 12.5f, Theme.TextPrimary, 500);
        }

        /// <summary>
        /// Each empty value is replaced by an explanatory fallback. A failing update provider is
        /// ignored, but endpoint resolution and the outbox counts are not wrapped here.
        /// </summary>
        private void RefreshStatusRows()
        {
            _stVersion.Text = AppVersion.Current;
            string up = "";
            try { up = _updateLine() ?? ""; } catch { }
            _stUpdate.Text = up.Length > 0 ? up : "checks run in the background every minute; updates stage quietly and apply at the next start.";
            string fw = SafeFirmware();
            _stBoard.Text = fw.Length > 0 ? fw : "no board seen this session";
            string ep = SupportChannel.ResolveReportEndpoint(_cfg.DataDir, _cfg.SupportReportEndpoint);
            _stEndpoint.Text = ep.Length > 0 ? ep : "none yet — reports queue locally until one is configured (ini or signed manifest)";
            _stOutbox.Text = ReportOutbox.PendingCount(_cfg.DataDir) + " waiting · " + ReportOutbox.SentCount(_cfg.DataDir) + " delivered";
            // Text changes are followed by explicit repaints, as elsewhere in this form.
            foreach (var b in new[] { _stVersion, _stUpdate, _stBoard, _stEndpoint, _stOutbox }) b.Invalidate();
        }

        /// <summary>
        /// A HelmButton set up as a static label: IsLabel, no border, the same colour normal and
        /// hovered, and no back fill.
        /// </summary>
        private HelmButton PLbl(Control host, string text, double x, double y, double w, double h,
            float px, Color col, int weight)
        {
            var l = new HelmButton
            {
                Text = text, IsLabel = true, Align = HAlign.Left,
                TextN = col, TextH = col, BackN = Color.Empty, BackColor = Theme.BgPanel,
                Weight = weight, SpacingEm = 0.5f, TextPx = px * _ux, Ux = _ux, BorderPx = 0,
                Bounds = new Rectangle(S(x), S(y), S(w), S(h))
            };
            host.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// "green" gives the tinted run-colour style. Any other tone string falls through to the
        /// neutral control colours.
        /// </summary>
        private HelmButton PBtn(Control host, string text, double x, double y, double w, double h, string tone)
        {
            Color back1, back2, text1, border;
            if (tone == "green")
            {
                back1 = Theme.Over(Theme.BgPanel, Theme.RunGreen, 0.14);
                back2 = Theme.Over(Theme.BgPanel, Theme.RunGreen, 0.22);
                text1 = Theme.RunGreenLight;
                border = Theme.Over(Theme.BgPanel, Theme.RunGreen, 0.45);
            }
            else
            {
                back1 = Theme.BgControl; back2 = Theme.BgControlHover;
                text1 = Theme.TextPrimary; border = Theme.BorderCol2;
            }
            var b = new HelmButton
            {
                Text = text, UseOswald = true, Weight = 600, SpacingEm = 1.0f,
                TextPx = 12f * _ux, Ux = _ux,
                BackColor = Theme.BgPanel, BackN = back1, BackH = back2,
                TextN = text1, TextH = text1,
                BorderN = border, BorderH = border,
                Bounds = new Rectangle(S(x), S(y), S(w), S(h))
            };
            host.Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Refreshes only the visible panel. For REPORT it shows counts without claiming a delivery
        /// just happened.
        /// </summary>
        protected override void RefreshContent()
        {
            if (_newsPanel.Visible) RebuildNews();
            if (_statusPanel.Visible) RefreshStatusRows();
            if (_reportPanel.Visible)
                UpdateReportStatus(SupportChannel.ResolveReportEndpoint(_cfg.DataDir, _cfg.SupportReportEndpoint), false);
        }

        /// <summary>
        /// NEWS and REPORT are not touched on ticks. Rebuilding NEWS would reset its scroll
        /// position every time.
        /// </summary>
        protected override void OnTick()
        {
            // The operator can be sitting on STATUS watching a send go through.
            if (_statusPanel.Visible) RefreshStatusRows();
        }
    }
}
