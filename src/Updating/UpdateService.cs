using System;
using System.IO;
using System.Security.Cryptography;

namespace TorveFen.Updating
{
    /// <summary>The outcome of one check. Available = a NEWER, SIGNED, HASHED version.</summary>
    public sealed class UpdateInfo
    {
        public bool Available;
        public string Version = "";
        public string Url = "";
        public string Sha256 = "";
        public string Notes = "";
    }

    /// <summary>
    /// CHECK + DOWNLOAD + VERIFY. The HTTP GET and the file download are INJECTED (a
    /// delegate), so this whole class is testable against a local server — every failure
    /// path (down, lying, tampered, wrong version, wrong hash) can be forced.
    ///
    /// Every path here is FAIL-CLOSED to "no update" or "discard": a check that can't prove a
    /// newer signed version simply reports nothing, and a download that doesn't match its
    /// signed hash is deleted. Nothing here touches the running machine — applying the update
    /// is a separate step.
    /// </summary>
    public sealed class UpdateService
    {
        public delegate string HttpGetText(string url);          // returns the manifest body; THROWS on failure
        public delegate void HttpDownload(string url, string destPath); // saves the body; THROWS on failure

        public const int CheckEveryMinutes = 1;
        public const string DefaultManifestUrl = "https://updates.example/update/latest.txt";

        readonly string _manifestUrl;
        readonly RSAParameters _publicKey;
        readonly HttpGetText _get;
        readonly HttpDownload _download;
        readonly Action<string> _log;

        public UpdateService(string manifestUrl, RSAParameters publicKey,
                             HttpGetText get, HttpDownload download, Action<string> log = null)
        {
            // A null or empty URL falls back to the built-in default feed.
            _manifestUrl = string.IsNullOrEmpty(manifestUrl) ? DefaultManifestUrl : manifestUrl;
            _publicKey = publicKey;
            _get = get;
            _download = download;
            _log = log ?? delegate { };
        }

        /// ONE quiet line per outcome STORY — offline/up-to-date/rejected/offered. Not
        /// one line per poll: a shop running for weeks would otherwise accumulate
        /// thousands of identical lines and flood the log. Any outcome change
        /// (e.g. offline→online) logs immediately.
        private string _lastOutcome;
        private void LogOutcome(string line)
        {
            // Only a change of outcome text is logged. A repeated offline message is logged again
            // only if its exception text differs.
            if (line == _lastOutcome) return;
            _lastOutcome = line;
            _log(line);
        }

        /// <summary>The last FULL manifest that verified — kept across Check() calls so
        /// the support channel (news_url=) can ride the same tube without a second fetch.
        /// Null until a manifest has verified once; NEVER cleared by an offline or
        /// rejected check.</summary>
        public UpdateManifest LastVerified { get; private set; }

        /// <summary>
        /// Fetch + verify the signed manifest and decide whether there is newer code.
        /// ANY failure (down, unparseable, bad signature, not newer, below the min_version
        /// floor) → Available:false. rollbackFloor: local Data\update.hwm (null/empty =
        /// none) — a VERIFIED version at or below it is refused as an attempted downgrade.
        /// </summary>
        public UpdateInfo Check(string rollbackFloor = null)
        {
            var none = new UpdateInfo();
            string body;
            try { body = _get(_manifestUrl); }
            catch (Exception ex) { LogOutcome("update: check skipped (offline: " + ex.Message + ")"); return none; }

            string err;
            UpdateManifest m = UpdateManifest.Verify(body, _publicKey, out err);
            if (m == null) { LogOutcome("update: manifest rejected (" + err + ")"); return none; }
            // This is set before the version checks, so news and report_url still flow when no
            // update is offered.
            LastVerified = m; // support channel (news_url / report_url) piggybacks on this tube

            // A verified manifest that is not newer is dropped here, before the rollback floor is
            // ever checked.
            if (!AppVersion.IsNewerThanCurrent(m.Version))
            { LogOutcome("update: up to date (have " + AppVersion.Current + ", offered " + m.Version + ")"); return none; }

            // ANTI-ROLLBACK FLOOR: never install at or below the highest version this machine
            // has recorded — refuses a replayed OLD but validly-signed manifest.
            if (!string.IsNullOrEmpty(rollbackFloor) && AppVersion.Compare(m.Version, rollbackFloor) <= 0)
            {
                LogOutcome("update: REFUSED replay — offered " + m.Version + " is not above the floor " + rollbackFloor);
                return none;
            }
            // min_version compares the running version, not the offered one. With 1.0.40 running
            // and min 1.0.50, the update is held back.
            if (!string.IsNullOrEmpty(m.MinVersion) && AppVersion.Compare(AppVersion.Current, m.MinVersion) < 0)
            { // this version must pass through the intermediate first; say so (no silent skip, no drift)
                LogOutcome("update: " + m.Version + " needs at least " + m.MinVersion + " first (have " + AppVersion.Current + ") — not offered");
                return none;
            }
            LogOutcome("update: version " + m.Version + " available");
            return new UpdateInfo { Available = true, Version = m.Version, Url = m.Url, Sha256 = m.Sha256, Notes = m.Notes };
        }

        /// <summary>
        /// The anti-rollback FLOOR this machine enforces: the higher of (this version,
        /// the recorded Data\update.hwm high-water) — and records that floor back to
        /// Data\update.hwm. Pure local file; never throws.
        /// </summary>
        public static string RollbackFloor(string dataDir)
        {
            // The floor is never below the running version. A recorded high-water mark only raises
            // it.
            string floor = AppVersion.Current;
            try
            {
                string hwm = Path.Combine(dataDir, "update.hwm");
                if (File.Exists(hwm))
                {
                    string rec = File.ReadAllText(hwm).Trim();
                    if (AppVersion.Compare(rec, floor) > 0) floor = rec;
                }
                // The floor is written back every time, so the file only ever ratchets upward.
                File.WriteAllText(hwm, floor);
            }
            catch { }
            return floor;
        }

        /// <summary>
        /// Download the installer into destDir and confirm its SHA-256 matches the signed
        /// manifest. Returns the local path, or null (and deletes any half-written file) on
        /// any failure.
        /// </summary>
        public string DownloadVerified(UpdateInfo info, string destDir, out string error)
        {
            error = null;
            if (info == null || !info.Available) { error = "no update to download"; return null; }
            string dest = null;
            try
            {
                Directory.CreateDirectory(destDir);
                dest = Path.Combine(destDir, "TorveFen-Setup-" + Safe(info.Version) + ".exe");
                // A stale installer with the same name is removed first, so a leftover file cannot
                // pass the hash check in place of the new download.
                if (File.Exists(dest)) { try { File.Delete(dest); } catch { } }
                _download(info.Url, dest);
                // A zero-byte file counts as a failed download even when the download delegate
                // returned normally.
                if (!File.Exists(dest) || new FileInfo(dest).Length == 0) { error = "the download did not complete"; SafeDelete(dest); return null; }

                string actual = UpdateManifest.HashFile(dest);
                // The hash comparison ignores case, so an upper-case or lower-case hex digest in
                // the manifest both match.
                if (!string.Equals(actual, info.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    _log("update: DOWNLOAD HASH MISMATCH — refusing (" + actual + " != " + info.Sha256 + ")");
                    error = "the downloaded installer did not match the signed hash — it was discarded";
                    SafeDelete(dest); return null;
                }
                _log("update: downloaded + verified " + info.Version + " -> " + dest);
                return dest;
            }
            catch (Exception ex) { _log("update: download failed (" + ex.Message + ")"); error = "the update could not be downloaded (" + ex.Message + ") — the machine is unaffected"; SafeDelete(dest); return null; }
        }

        /// Re-hash a local installer and compare to a signed hash (the apply step's off-disk check).
        public static bool VerifyLocal(string path, string sha256)
        {
            try
            {
                // A missing path, missing hash or missing file reads as not verified, never as an
                // exception.
                if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(sha256) || !File.Exists(path)) return false;
                return string.Equals(UpdateManifest.HashFile(path), sha256, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        // Strip anything odd out of a version string before it becomes a file name.
        private static string Safe(string s)
        {
            var b = new System.Text.StringBuilder();
            foreach (char c in s ?? "") if (char.IsLetterOrDigit(c) || c == '.' || c == '-') b.Append(c);
            // Filtering keeps separators out of the name. "1.0/../x" becomes "1.0..x", and an
            // all-filtered value becomes "update".
            return b.Length > 0 ? b.ToString() : "update";
        }

        private static void SafeDelete(string p) { try { if (p != null && File.Exists(p)) File.Delete(p); } catch { } }

        /// Resolve the manifest URL: a https override from Data\update.cfg
        /// (manifest_url=https://...) wins, else the channel's feed URL. Never throws.
        public static string ResolveManifestUrl(string dataDir)
        {
            try
            {
                if (string.IsNullOrEmpty(dataDir)) return Channel.FeedUrl;
                string cfg = Path.Combine(dataDir, "update.cfg");
                if (!File.Exists(cfg)) return Channel.FeedUrl;
                foreach (string raw in File.ReadAllLines(cfg))
                {
                    int eq = raw.IndexOf('=');
                    // The key is trimmed and compared lower-case. A non-https value is skipped and
                    // later lines are still tried.
                    if (eq > 0 && raw.Substring(0, eq).Trim().ToLowerInvariant() == "manifest_url")
                    {
                        string v = raw.Substring(eq + 1).Trim();
                        if (v.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return v;
                    }
                }
            }
            catch { }
            return Channel.FeedUrl;
        }
    }
}
