/*
 * Exercises the update, news, support-report and licence code against an RSA key pair generated
 * once per run, so signatures made here verify under that key and never under the program's
 * embedded key. Each test instance gets its own temporary directory, created in the constructor
 * and deleted in Dispose, for the files the code under test writes. Envelope builds the signed
 * "payload.signature" text that Manifest and the licence test pass in. CheckWith injects a fixed
 * manifest body and a no-op download into UpdateService. The support-screen test drives a real
 * form with synthetic mouse messages against a local HTTP listener, pumping the message loop until
 * background delivery updates the status text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using TorveFen.Controls;
using TorveFen.Licensing;
using TorveFen.Support;
using TorveFen.Updating;
using Xunit;

namespace TorveFen.Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts with an empty, uniquely
    /// named directory.
    /// </summary>
    public class UpdatingTests : IDisposable
    {
        // A key made for these tests only: the program's own key has no private half anywhere.
        static readonly RSAParameters TestPriv, TestPub;
        /// <summary>
        /// Runs once per run, so every test shares one 2048-bit pair; TestPriv keeps the private
        /// half for signing and TestPub holds only the public half for verifying.
        /// </summary>
        static UpdatingTests()
        {
            using (var r = new RSACryptoServiceProvider(2048)) { TestPriv = r.ExportParameters(true); TestPub = r.ExportParameters(false); }
        }

        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so runs never share a directory.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "tf-upd-" + Guid.NewGuid().ToString("N"));
        public UpdatingTests() { Directory.CreateDirectory(_dir); }
        /// <summary>
        /// Delete failures are swallowed so a file still held open cannot fail a test that already
        /// passed.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        /// <summary>
        /// The signature covers the ASCII domain prefix followed by the UTF-8 payload, but only the
        /// payload goes into the output, so a verifier must prepend the same prefix. For example,
        /// "torvefen-update-v1\n" is 19 bytes, so the payload starts at offset 19 of m. A manifest
        /// signature therefore cannot pass as a licence, which the last licence assertion relies
        /// on.
        /// </summary>
        static string Envelope(string domain, string payload, RSAParameters priv)
        {
            byte[] p = Encoding.UTF8.GetBytes(payload), d = Encoding.ASCII.GetBytes(domain);
            var m = new byte[d.Length + p.Length];
            Buffer.BlockCopy(d, 0, m, 0, d.Length); Buffer.BlockCopy(p, 0, m, d.Length, p.Length);
            // The output is base64(payload) + "." + base64(signature), and the signature is RSA
            // over a SHA-256 digest.
            using (var r = new RSACryptoServiceProvider()) { r.ImportParameters(priv); return Convert.ToBase64String(p) + "." + Convert.ToBase64String(r.SignData(m, CryptoConfig.MapNameToOID("SHA256"))); }
        }

        static string Manifest(string fields) { return Envelope("torvefen-update-v1\n", fields, TestPriv); }
        /// <summary>
        /// Hash has the right form, 64 lowercase hex digits, but matches no file, so it passes
        /// format checks and fails any real hash comparison.
        /// </summary>
        const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

        /// <summary>
        /// The fetch delegate returns body for any URL and the download delegate does nothing;
        /// log.Add collects every log line so assertions can search them.
        /// </summary>
        static UpdateInfo CheckWith(string body, string floor, List<string> log)
        {
            var svc = new UpdateService("https://updates.test/latest.txt", TestPub, url => body, (u, p) => { }, log.Add);
            return svc.Check(floor);
        }

        [Fact]
        public void UpdateCheck_ReportsNewerSignedVersion_AndRefusesTamperRollbackAndMinVersion()
        {
            var log = new List<string>();
            // The C# "\\n" puts a backslash and an n into the manifest, and the parser turns that
            // pair into a newline, as the Notes assertion shows.
            string good = Manifest("version=1.0.60\nurl=https://updates.test/TorveFen-Setup-1.0.60.exe\nsha256=" + Hash + "\nnotes=faster homing\\nfixes");
            UpdateInfo info = CheckWith(good, AppVersion.Current, log);
            Assert.True(info.Available);
            Assert.Equal("1.0.60", info.Version);
            Assert.Equal("faster homing\nfixes", info.Notes);
            // The program's own key never accepts a manifest signed elsewhere.
            string err;
            Assert.Null(UpdateManifest.Verify(good, LicenseManager.EmbeddedPublicKey, out err));

            // Keeps the original signature, everything from the first '.', but swaps in a new
            // payload, so the signature no longer matches what it covers.
            string tampered = Convert.ToBase64String(Encoding.UTF8.GetBytes("version=1.0.61\nurl=https://evil.test/x.exe\nsha256=" + Hash)) + good.Substring(good.IndexOf('.'));
            Assert.False(CheckWith(tampered, null, log).Available);
            Assert.Contains("update: manifest rejected (signature mismatch)", log);

            // A floor of 1.0.70 is above the offered 1.0.60, so an authentic but older manifest is
            // refused as a replay.
            Assert.False(CheckWith(good, "1.0.70", log).Available);
            Assert.Contains(log, l => l.StartsWith("update: REFUSED replay — offered 1.0.60"));

            string gated = Manifest("version=1.0.60\nmin_version=1.0.55\nurl=https://updates.test/a.exe\nsha256=" + Hash);
            Assert.False(CheckWith(gated, null, log).Available);
            Assert.Contains(log, l => l.StartsWith("update: 1.0.60 needs at least 1.0.55 first"));
        }

        [Fact]
        public void DownloadVerified_DiscardsAFileWhoseHashDiffers()
        {
            byte[] installer = Encoding.ASCII.GetBytes("installer bytes");
            // The fetch delegate is never needed here; the download delegate writes the known
            // installer bytes to whatever path the service picks.
            var svc = new UpdateService("https://updates.test/latest.txt", TestPub, u => "", (u, p) => File.WriteAllBytes(p, installer));
            string tmp = Path.Combine(_dir, "x.bin"); File.WriteAllBytes(tmp, installer);
            // The expected hash is upper-cased, so the first download passing shows the hash
            // comparison ignores case.
            var info = new UpdateInfo { Available = true, Version = "1.0.60", Url = "https://updates.test/a.exe", Sha256 = UpdateManifest.HashFile(tmp).ToUpperInvariant() };
            string err;
            Assert.NotNull(svc.DownloadVerified(info, Path.Combine(_dir, "updates"), out err));

            // With a hash that cannot match, the download must fail, give a reason and leave no
            // installer under its final name.
            info.Sha256 = Hash;
            Assert.Null(svc.DownloadVerified(info, Path.Combine(_dir, "updates"), out err));
            Assert.Contains("did not match", err);
            Assert.False(File.Exists(Path.Combine(_dir, "updates", "TorveFen-Setup-1.0.60.exe")));
        }

        /// <summary>
        /// The first case is unsigned and so has no '.'; every other case is validly signed, so its
        /// failure comes from the field checks after the signature passes.
        /// </summary>
        [Theory]
        [InlineData(false, "hello", "malformed: missing '.' separator")]
        [InlineData(true, "url=https://u.test/a.exe\nsha256=" + Hash, "missing or unreadable version")]
        [InlineData(true, "version=1.0.60\nurl=http://u.test/a.exe\nsha256=" + Hash, "installer url is not https")]
        [InlineData(true, "version=1.0.60\nurl=https://u.test/a.exe\nsha256=abc", "sha256 is not 64 hex characters")]
        [InlineData(true, "version=1.0.60\nversion=1.0.99\nurl=https://u.test/a.exe\nsha256=" + Hash, "duplicate key 'version'")]
        public void Manifest_FailsClosedWithAReason(bool sign, string payload, string reason)
        {
            string err;
            Assert.Null(UpdateManifest.Verify(sign ? Manifest(payload) : payload, TestPub, out err));
            Assert.Equal(reason, err);
        }

        [Fact]
        public void AppVersion_UnreadableSortsLowest_AndGarbageCannotRaiseTheFloor()
        {
            // Components compare as numbers, so 10 beats 9 where a string comparison would not.
            // Missing trailing components count as zero.
            Assert.True(AppVersion.Compare("1.0.10", "1.0.9") > 0);
            Assert.Equal(0, AppVersion.Compare("1.0", "1.0.0"));
            Assert.True(AppVersion.Compare("junk", "0.0.1") < 0);
            Assert.False(AppVersion.IsNewerThanCurrent("99.x"));
            // A high-water-mark file holding an unreadable version must not raise the rollback
            // floor, which falls back to the current version.
            File.WriteAllText(Path.Combine(_dir, "update.hwm"), "999.garbage");
            Assert.Equal(AppVersion.Current, UpdateService.RollbackFloor(_dir));
        }

        [Fact]
        public void News_SignedFeedIsStoredCountedUnreadAndMarkedRead_SeedUnderProgramKey()
        {
            var items = new List<NewsItem>
            {
                new NewsItem { Kind = "news", Version = "1.0.60", Date = "2026-08-01", Title = "Service notice", Body = "line one\nline two" },
                new NewsItem { Kind = "update", Version = "1.0.60", Date = "2026-08-01", Title = "What's new", Body = "x" }
            };
            string blob = NewsFeed.Sign(items, TestPriv);
            string err;
            Assert.Equal("line one\nline two", NewsFeed.Verify(blob, TestPub, out err)[0].Body);

            var m = new UpdateManifest { NewsUrl = "https://updates.test/news.txt", ReportUrl = "https://updates.test/report" };
            // Sync fetches the feed from the manifest's news URL through the delegate, which
            // returns blob, and stores it under _dir along with the report URL.
            SupportChannel.Sync(_dir, m, url => blob, TestPub, null);
            Assert.Equal(2, SupportChannel.LoadNews(_dir, TestPub).Count);
            Assert.Equal("https://updates.test/report", SupportChannel.ResolveReportEndpoint(_dir, null));
            Assert.True(SupportChannel.HasUnreadAnnouncement(_dir, TestPub));
            // Marking returns true here because an unread item existed; the next check then sees
            // none.
            Assert.True(SupportChannel.MarkAnnouncementsRead(_dir, TestPub));
            Assert.False(SupportChannel.HasUnreadAnnouncement(_dir, TestPub));

            // The program's key does not verify the test-signed cache, so the seed news shows.
            List<NewsItem> shown = SupportChannel.LoadNews(_dir, LicenseManager.EmbeddedPublicKey);
            // Verification of the cache fails under the embedded key, so only the built-in seed
            // item, version 1.0.53, is returned, and the seed does not count as unread.
            Assert.Single(shown);
            Assert.Equal("1.0.53", shown[0].Version);
            Assert.False(SupportChannel.HasUnreadAnnouncement(_dir, LicenseManager.EmbeddedPublicKey));
        }

        [Fact]
        public void BootApplyGate_GivesEachVerdictForItsCondition()
        {
            // d wraps Decide and turns the attempt count and the installer check into delegates.
            // The cases run in the order the checks refuse: nothing to apply or busy, then the
            // boot window, idle or executing, operator, attempt cap, and the installer check last.
            Func<bool, bool, int, bool, bool, bool, int, bool, BootApplyVerdict> d =
                (avail, busy, ms, idle, exec, op, attempts, ok) => BootApplyGate.Decide(avail, busy, ms, idle, exec, op, () => attempts, () => ok);
            Assert.Equal(BootApplyVerdict.NothingToApply, d(false, false, 1000, true, false, false, 0, true));
            Assert.Equal(BootApplyVerdict.NothingToApply, d(true, true, 1000, true, false, false, 0, true));
            Assert.Equal(BootApplyVerdict.OutsideBootWindow, d(true, false, BootApplyGate.BootWindowMs + 1, true, false, false, 0, true));
            Assert.Equal(BootApplyVerdict.MachineNotIdle, d(true, false, 1000, false, false, false, 0, true));
            Assert.Equal(BootApplyVerdict.MachineNotIdle, d(true, false, 1000, true, true, false, 0, true));
            Assert.Equal(BootApplyVerdict.OperatorWorking, d(true, false, 1000, true, false, true, 0, true));
            // Attempts equal to MaxAttempts already count as the cap; one attempt with a verified
            // installer yields Apply.
            Assert.Equal(BootApplyVerdict.AttemptCapReached, d(true, false, 1000, true, false, false, BootApplyGate.MaxAttempts, true));
            Assert.Equal(BootApplyVerdict.InstallerNotVerified, d(true, false, 1000, true, false, false, 1, false));
            Assert.Equal(BootApplyVerdict.Apply, d(true, false, 1000, true, false, false, 1, true));
            // A refusal before the last step never re-hashes the installer.
            Assert.Equal(BootApplyVerdict.MachineNotIdle,
                BootApplyGate.Decide(true, false, 1000, false, false, false, () => 0, () => { throw new InvalidOperationException(); }));
        }

        /// A local endpoint answering each POST with the given status; collects the bodies.
        sealed class Endpoint : IDisposable
        {
            readonly HttpListener _l = new HttpListener();
            public readonly List<string> Bodies = new List<string>();
            /// <summary>
            /// Status is volatile because the test thread sets it while the listener thread reads
            /// it.
            /// </summary>
            public volatile int Status = 200;
            public readonly string Url;
            public Endpoint()
            {
                // Binding port 0 makes the OS pick a free port; the TcpListener is stopped at once
                // so the HttpListener can take that port.
                var t = new TcpListener(IPAddress.Loopback, 0); t.Start();
                int port = ((IPEndPoint)t.LocalEndpoint).Port; t.Stop();
                Url = "http://127.0.0.1:" + port + "/support/report";
                _l.Prefixes.Add("http://127.0.0.1:" + port + "/");
                _l.Start();
                new Thread(() =>
                {
                    // GetContext throws once the listener is stopped; the catch swallows it and
                    // IsListening, now false, ends the loop.
                    while (_l.IsListening)
                    {
                        try
                        {
                            var c = _l.GetContext();
                            // Bodies is locked because the test thread reads it while this thread
                            // appends.
                            using (var r = new StreamReader(c.Request.InputStream)) lock (Bodies) Bodies.Add(r.ReadToEnd());
                            c.Response.StatusCode = Status;
                            // The reply's ref is 1000 plus the bodies received so far. First send
                            // at 503 gives body 1; at 200 the queued report goes out as body 2
                            // (ref 1002) and the new one as body 3, so the form shows ticket
                            // #1003.
                            byte[] b = Encoding.UTF8.GetBytes(Status == 200 ? "{\"ref\":\"" + (1000 + Bodies.Count) + "\"}" : "down");
                            c.Response.OutputStream.Write(b, 0, b.Length);
                            c.Response.Close();
                        }
                        catch { }
                    }
                }) { IsBackground = true }.Start();
            }
            public void Dispose() { try { _l.Stop(); _l.Close(); } catch { } }
        }

        /// <summary>
        /// Yields every descendant depth-first, each control before its children.
        /// </summary>
        static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls) { yield return c; foreach (var d in All(c)) yield return d; }
        }

        static readonly MethodInfo WndProc = typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Calls the protected WndProc by reflection so the control handles a left click at (5,5)
        /// without real input; lParam packs y in the high word and x in the low word, and wParam 1
        /// marks the button as held on the down message.
        /// </summary>
        static void Tap(Control c)
        {
            foreach (int msg in new[] { 0x201, 0x202 })   // left button down, up
                WndProc.Invoke(c, new object[] { Message.Create(c.Handle, msg, (IntPtr)(msg == 0x201 ? 1 : 0), (IntPtr)((5 << 16) | 5)) });
        }

        static void PumpUntil(Func<bool> done)
        {
            // Processes window messages every 20 ms for up to 15 seconds; on timeout it returns
            // quietly and the next assertion reports the failure.
            for (DateTime until = DateTime.UtcNow.AddSeconds(15); !done() && DateTime.UtcNow < until; Thread.Sleep(20)) Application.DoEvents();
        }

        [Fact]
        public void SupportScreen_ReportIsQueuedKeptOnFailureDeliveredWithTicket_StatusShowsCounts()
        {
            using (var ep = new Endpoint())
            {
                string ini = Path.Combine(_dir, "TorveFen.ini");
                // Points the support endpoint at the local listener, so the outbox delivers there.
                File.WriteAllText(ini, "SupportReportEndpoint=" + ep.Url + "\n");
                HelmSettings cfg = HelmSettings.Load(ini);
                string outbox = ReportOutbox.OutboxDir(cfg.DataDir);
                // The outbox lives under the settings' data directory, not _dir, so a leftover
                // queue is cleared before the test and removed again in the finally.
                if (Directory.Exists(outbox)) Directory.Delete(outbox, true);
                try
                {
                    using (var f = new SupportScreenForm(null, cfg, () => "board KFLOP", () => "", new Rectangle(0, 0, 1280, 800), null))
                    {
                        f.Show();
                        HelmButton B(string text) => All(f).OfType<HelmButton>().First(b => b.Text == text);
                        var words = All(f).OfType<DarkTextBox>().First(t => t.Multiline);
                        // The status line is the empty, label-only button that shares a parent
                        // with SEND REPORT.
                        HelmButton status = All(f).OfType<HelmButton>().First(b => b.Parent == B("SEND REPORT").Parent && b.IsLabel && b.Text.Length == 0);
                        Tap(B("REPORT"));

                        ep.Status = 503;
                        words.Text = "the spindle stalls at 18000 rpm";
                        Tap(B("SEND REPORT"));
                        // The text box clears as soon as the report is queued, before delivery
                        // finishes.
                        Assert.Equal("", words.Text);
                        PumpUntil(() => status.Text.Contains("waiting"));
                        Assert.Equal("queued — delivery will retry in the background. 1 waiting · 0 delivered", status.Text);

                        ep.Status = 200;
                        words.Text = "and the probe plate reads 0.1 mm high";
                        Tap(B("SEND REPORT"));
                        PumpUntil(() => status.Text.Contains("waiting"));
                        Assert.Equal("delivered — your ticket is #1003. 0 waiting · 2 delivered", status.Text);
                        // Index 1 is the first report, re-sent from the outbox after the 503 had
                        // kept it queued.
                        Assert.Contains("18000 rpm", ep.Bodies[1]);

                        Tap(B("STATUS"));
                        HelmButton outboxLabel = B("OUTBOX");
                        Assert.Contains(All(outboxLabel.Parent).OfType<HelmButton>(), b => b.Text == "0 waiting · 2 delivered");
                        Assert.Contains(All(outboxLabel.Parent).OfType<HelmButton>(), b => b.Text == ep.Url);
                    }
                }
                finally { try { Directory.Delete(outbox, true); } catch { } }
            }
        }

        [Fact]
        public void ReportCompose_AttachesDiagnosticsOnlyWhenAsked_WithPathsCutToBareNames()
        {
            // With the diagnostics flag false, the board description and log text are left out of
            // the report.
            string plain = ReportOutbox.Compose("bug", "m", "", false, "1.0.53", "board KFLOP", "log line", "stable", "Ini=1", "id");
            Assert.DoesNotContain("board KFLOP", plain);
            Assert.DoesNotContain("log line", plain);
            // Diagnostics include the board text and log, but Windows and Unix paths are cut down
            // to their last segment.
            string diag = ReportOutbox.Compose("bug", "m", "", true, "1.0.53", "board KFLOP", "opened C:\\Users\\zoe\\My Jobs\\part.nc at 2026/07/27",
                "stable", "KMotionInstallDir=/home/zoe/KMotion/Release", "id");
            Assert.Contains("board KFLOP", diag);
            Assert.Contains("opened part.nc at 2026/07/27", diag);
            Assert.Contains("KMotionInstallDir=Release", diag);
            // No directory segment from either path survives in the report.
            Assert.DoesNotContain("zoe", diag);
        }

        [Fact]
        public void LicenceGate_NoFileOrForeignSignatureOrOtherBoard_EntitlesNothing()
        {
            string why;
            Assert.Empty(LicenseManager.Entitlements(_dir, "KOGNA-205", LicenseManager.EmbeddedPublicKey, out why));
            Assert.Equal("no licence file", why);

            // The licence is signed with the test key, so it fails under the program's embedded
            // key.
            File.WriteAllText(LicenseManager.LicensePath(_dir), Envelope("torvefen-license-v1\n", "serial=KOGNA-205\nfeatures=engrave,shepherd", TestPriv));
            Assert.Empty(LicenseManager.Entitlements(_dir, "KOGNA-205", LicenseManager.EmbeddedPublicKey, out why));
            Assert.Contains("signature mismatch", why);

            // The same file under the key that signed it: the serial rule still binds it to one board.
            Assert.True(LicenseManager.Entitlements(_dir, "KOGNA-205", TestPub, out why).SetEquals(new[] { "engrave", "shepherd" }));
            // A different serial or no serial yields nothing, even with a valid signature.
            Assert.Empty(LicenseManager.Entitlements(_dir, "KOGNA-999", TestPub, out why));
            Assert.Empty(LicenseManager.Entitlements(_dir, null, TestPub, out why));
            // A manifest signature is no licence, even under the same key.
            File.WriteAllText(LicenseManager.LicensePath(_dir), Manifest("serial=KOGNA-205\nfeatures=engrave"));
            Assert.Empty(LicenseManager.Entitlements(_dir, "KOGNA-205", TestPub, out why));
        }
    }
}
