using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace TorveFen.Updating
{
    /// <summary>
    /// THE SUPPORT CHANNEL in one place: the update check carries news + the abuse-report
    /// endpoint down the same tube.
    ///
    ///   * NEWS: a verified manifest may name a separately-SIGNED news blob (news_url=). It is
    ///     verified before use — a bad blob is ignored entirely (no news). The last VERIFIED
    ///     blob is cached in Data\news.signed and shown on the Updates tab.
    ///   * REPORT ENDPOINT: a verified manifest may name report_url=. Whatever the manifest
    ///     carries is mirrored to Data\report-endpoint.txt so reports keep reaching the
    ///     endpoint the signed channel last announced even offline; an empty value clears it.
    ///
    /// Pure logic — the HTTP is injected, and every function is total: a support-channel
    /// failure is NEVER an update failure.
    /// </summary>
    public static class SupportChannel
    {
        /// <summary>How often news is fetched — at most once per this many minutes.</summary>
        public const int NewsFetchEveryMinutes = 60;

        public static string NewsCachePath(string dataDir)
        {
            return Path.Combine(dataDir, "news.signed");
        }

        public static string EndpointPath(string dataDir)
        {
            return Path.Combine(dataDir, "report-endpoint.txt");
        }

        /// ── NEWS CADENCE ──
        /// The news blob is fetched at most once per NewsFetchEveryMinutes — gated off the
        /// news.stamp FILE's mtime (stamped at every attempt, so a down feed can't turn the
        /// timer into a retry storm). The signed cache refreshes whenever news DOES arrive.
        private static string NewsStampPath(string dataDir)
        {
            return Path.Combine(dataDir, "news.stamp");
        }

        /// THE COMMON ENTRY POINT — carries the support channel down the update tube.
        /// News at most every NewsFetchEveryMinutes (the signed cache refreshes whenever a
        /// fetch happens), the report endpoint mirrored whenever it's asked. Total: never throws.
        public static void Sync(string dataDir, UpdateManifest verified,
            UpdateService.HttpGetText get, RSAParameters publicKey, Action<string> log)
        {
            // A missing manifest or data dir makes this a no-op. Nothing is cleared.
            if (verified == null || string.IsNullOrEmpty(dataDir)) return;
            Action<string> L = log ?? delegate { };
            // ── PASS 1: the reports URL — mirrored whenever asked, and NEVER behind the
            // news cadence.
            try
            {
                string old = "";
                // An unreadable endpoint file counts as "", so a non-empty manifest value is
                // rewritten over it.
                try { if (File.Exists(EndpointPath(dataDir))) old = File.ReadAllText(EndpointPath(dataDir)).Trim(); }
                catch { }
                string want = (verified.ReportUrl ?? "").Trim(); // "" = the signed channel retires it
                // The file is written only on change, so unchanged polls neither touch the disk
                // nor log.
                if (want != old)
                {
                    File.WriteAllText(EndpointPath(dataDir), want, new System.Text.UTF8Encoding(false));
                    L(want.Length > 0
                        ? "support: report endpoint set by manifest (" + want + ")"
                        : "support: report endpoint cleared by manifest");
                }
            }
            catch { }

            // ── PASS 2: news — gated by its own cadence (NewsFetchEveryMinutes).
            try
            {
                // With no news_url the cached blob is left alone. Only a verified fetch replaces
                // it.
                if (string.IsNullOrEmpty(verified.NewsUrl)) return;
                if (!DueForNewsFetch(dataDir)) return;
                // The stamp is written before the fetch, so failed and rejected fetches also wait
                // a full NewsFetchEveryMinutes.
                StampNewsFetch(dataDir); // attempt recorded up front — a down feed cannot loop
                string blob;
                try { blob = get(verified.NewsUrl); }
                catch (Exception e) { L("support: news fetch skipped (offline: " + e.Message + ")"); return; }
                string err;
                List<NewsItem> items = NewsFeed.Verify(blob, publicKey, out err);
                if (items == null) { L("support: news rejected (" + err + ")"); return; }

                string path = NewsCachePath(dataDir);
                string old = "";
                try { if (File.Exists(path)) old = File.ReadAllText(path); } catch { }
                // The raw signed text is cached and checked again on every LoadNews, so a changed
                // cache file cannot show unsigned content.
                if (old != blob)
                {
                    File.WriteAllText(path, blob, new System.Text.UTF8Encoding(false));
                    L("support: news updated (" + items.Count + " item(s))");
                }
            }
            catch { /* the support channel never takes down the applier */ }
        }

        private static bool DueForNewsFetch(string dataDir)
        {
            try
            {
                string stamp = NewsStampPath(dataDir);
                if (!File.Exists(stamp)) return true;
                TimeSpan age = DateTime.UtcNow - File.GetLastWriteTimeUtc(stamp);
                // A stamp dated in the future, for example after a clock step back, counts as due,
                // so news is not blocked until the clock catches up.
                if (age < TimeSpan.Zero) return true;
                return age >= TimeSpan.FromMinutes(NewsFetchEveryMinutes);
            }
            catch { return true; }
        }

        private static void StampNewsFetch(string dataDir)
        {
            try { File.WriteAllText(NewsStampPath(dataDir), DateTime.UtcNow.ToString("o")); }
            catch { /* cadence gate is best-effort, never load-bearing */ }
        }

        /// <summary>
        /// Resolve which report endpoint a program should POST to — precedence:
        /// the operator override (passed in as iniOverride)
        /// → the signed channel's cached Data\report-endpoint.txt (only if it is HTTPS) → "" (not configured).
        /// Never throws. A non-HTTPS cached value is ignored.
        /// </summary>
        public static string ResolveReportEndpoint(string dataDir, string iniOverride)
        {
            if (!string.IsNullOrEmpty(iniOverride)) return iniOverride.Trim();
            try
            {
                string p = EndpointPath(dataDir);
                if (File.Exists(p))
                {
                    string v = File.ReadAllText(p).Trim();
                    if (v.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return v;
                }
            }
            catch { /* support channel never throws */ }
            return "";
        }

        /// ANNOUNCEMENT READ-TRACKING (announcement content fires once).
        /// Seen keys persist in Data\news.seen, one key per line.
        private static string SeenPath(string dataDir) { return Path.Combine(dataDir, "news.seen"); }

        private static HashSet<string> LoadSeen(string dataDir)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            // Keys are trimmed, compared ordinally, and blank lines are dropped. An unreadable
            // file reads as nothing seen.
            try { string p = SeenPath(dataDir); if (File.Exists(p)) foreach (string l in File.ReadAllLines(p)) if (l.Trim().Length > 0) set.Add(l.Trim()); } catch { }
            return set;
        }

        public static bool HasUnreadAnnouncement(string dataDir, RSAParameters publicKey)
        {
            try
            {
                var seen = LoadSeen(dataDir);
                foreach (var it in LoadNews(dataDir, publicKey))
                    if (it.IsAnnouncement && !seen.Contains(it.Key)) return true;
            }
            catch { }
            return false;
        }

        /// Marks every current announcement read. Durable items stay.
        public static bool MarkAnnouncementsRead(string dataDir, RSAParameters publicKey)
        {
            try
            {
                var seen = LoadSeen(dataDir);
                bool changed = false;
                foreach (var it in LoadNews(dataDir, publicKey))
                    if (it.IsAnnouncement && seen.Add(it.Key)) changed = true;
                // When nothing new was marked, the seen file is not rewritten.
                if (!changed) return false;
                var all = new List<string>(seen);
                File.WriteAllLines(SeenPath(dataDir), all.ToArray(), new System.Text.UTF8Encoding(false));
                return true;
            }
            catch { return false; }
        }

        /// Load the news to show: a cached VERIFIED blob, else the seed news. Never throws.
        public static List<NewsItem> LoadNews(string dataDir, RSAParameters publicKey)
        {
            try
            {
                string path = NewsCachePath(dataDir);
                if (File.Exists(path))
                {
                    string err;
                    List<NewsItem> items = NewsFeed.Verify(File.ReadAllText(path), publicKey, out err);
                    // A cache that fails verification falls through to the seed news silently, the
                    // same as having no cache.
                    if (items != null && items.Count > 0) return items;
                }
            }
            catch { }
            return SeedNews();
        }

        /// Seed news for the current host version, shown until a signed blob lands.
        public static List<NewsItem> SeedNews()
        {
            return new List<NewsItem>
            {
                new NewsItem { Version = "1.0.53", Date = "2026-07-27", Title = "What's new",
                    Body = "Staged updates now install themselves at the next start — no extra tap after a restart." +
                           "\nHoming allows the full travel time a long axis needs instead of giving up at 60 seconds, and says so plainly if it does run out of time." +
                           "\nThe live speed readout drops to zero the moment motion stops." }
            };
        }
    }
}
