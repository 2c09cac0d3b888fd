using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TorveFen.Updating
{
    /// <summary>
    /// THE SIGNED UPDATE MANIFEST (latest.txt) — same envelope as NewsFeed:
    /// "base64(payload).base64(sig)", RSA-SHA256 over "torvefen-update-v1\n" + payload.
    /// Payload: UTF-8 "key=value" lines — version=, url=, sha256=, notes= (literal \n for
    /// breaks), optional min_version=, news_url=, report_url=. Unknown keys are ignored so a
    /// newer feed can add fields. Fail-closed: any fault = no manifest.
    /// </summary>
    public sealed class UpdateManifest
    {
        public string Version, MinVersion, Url, Sha256, Notes, NewsUrl, ReportUrl;

        static readonly byte[] Domain = Encoding.ASCII.GetBytes("torvefen-update-v1\n");

        /// Verify + parse. Null with a reason on ANY fault; never throws (Check has no try).
        public static UpdateManifest Verify(string body, RSAParameters publicKey, out string error)
        {
            try
            {
                Dictionary<string, string> f = OpenFields(body, Domain, publicKey, out error);
                if (f == null) return null;
                var m = new UpdateManifest
                {
                    Version = Get(f, "version"), MinVersion = Get(f, "min_version"), Url = Get(f, "url"),
                    Sha256 = Get(f, "sha256"), Notes = Get(f, "notes").Replace("\\n", "\n"),
                    NewsUrl = Get(f, "news_url"), ReportUrl = Get(f, "report_url")
                };
                if (!AppVersion.Parses(m.Version)) { error = "missing or unreadable version"; return null; }
                if (m.MinVersion.Length > 0 && !AppVersion.Parses(m.MinVersion)) { error = "unreadable min_version"; return null; }
                // The installer must come over TLS; its hash is only as good as the channel that named it.
                if (!m.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) { error = "installer url is not https"; return null; }
                if (!IsHex64(m.Sha256)) { error = "sha256 is not 64 hex characters"; return null; }
                return m;
            }
            catch (Exception ex) { error = "manifest verify errored: " + ex.GetType().Name; return null; }
        }

        /// SHA-256 of a file as 64 lower-case hex characters. May throw (callers catch).
        public static string HashFile(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Opens a "base64(payload).base64(sig)" envelope signed over domain + payload and parses
        /// its key=value lines. Null with a reason on a bad envelope, signature or a repeated key
        /// (a repeat could let two readers see different values). Shared with the licence file.
        /// </summary>
        internal static Dictionary<string, string> OpenFields(string signedText, byte[] domain,
            RSAParameters publicKey, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(signedText)) { error = "empty"; return null; }
            signedText = signedText.Trim();
            int dot = signedText.IndexOf('.');
            if (dot <= 0 || dot >= signedText.Length - 1) { error = "malformed: missing '.' separator"; return null; }
            byte[] payload, sig;
            try
            {
                payload = Convert.FromBase64String(signedText.Substring(0, dot));
                sig = Convert.FromBase64String(signedText.Substring(dot + 1));
            }
            catch (FormatException) { error = "malformed: not base64"; return null; }

            var signed = new byte[domain.Length + payload.Length];
            Buffer.BlockCopy(domain, 0, signed, 0, domain.Length);
            Buffer.BlockCopy(payload, 0, signed, domain.Length, payload.Length);
            using (var p = new RSACryptoServiceProvider())
            {
                p.ImportParameters(publicKey);
                if (!p.VerifyData(signed, CryptoConfig.MapNameToOID("SHA256"), sig)) { error = "signature mismatch"; return null; }
            }

            var f = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string raw in Encoding.UTF8.GetString(payload).Split('\n'))
            {
                int eq = raw.IndexOf('=');
                if (eq <= 0) continue;
                string k = raw.Substring(0, eq).Trim().ToLowerInvariant();
                if (f.ContainsKey(k)) { error = "duplicate key '" + k + "'"; return null; }
                f[k] = raw.Substring(eq + 1).Trim();
            }
            return f;
        }

        static string Get(Dictionary<string, string> f, string k) { string v; return f.TryGetValue(k, out v) ? v : ""; }

        static bool IsHex64(string s)
        {
            if (s == null || s.Length != 64) return false;
            foreach (char c in s) if (!Uri.IsHexDigit(c)) return false;
            return true;
        }
    }
}
