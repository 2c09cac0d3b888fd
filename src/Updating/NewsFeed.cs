using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace TorveFen.Updating
{
    /// <summary>
    /// SIGNED NEWS — the support channel: notices the operator sees on the Updates tab.
    /// RSA-SHA256 over a domain-separated payload, format
    /// "base64(payload).base64(sig)" over payload bytes UTF-8, "\n"-separated records.
    /// Signing domain is "torvefen-news-v1\n" + payload. Fail-closed: missing/bad = no news.
    /// </summary>
    public static class NewsFeed
    {
        /// <summary>
        /// The domain prefix keeps a news signature from ever verifying as some other signed blob
        /// under the same key, and the reverse.
        /// </summary>
        static readonly byte[] Domain = Encoding.ASCII.GetBytes("torvefen-news-v1\n");

        static byte[] SigningBytes(byte[] payload)
        {
            // Signed bytes are Domain followed by payload. For a 10-byte payload with this 17-byte
            // prefix, m holds 27 bytes.
            var m = new byte[Domain.Length + payload.Length];
            Buffer.BlockCopy(Domain, 0, m, 0, Domain.Length);
            Buffer.BlockCopy(payload, 0, m, Domain.Length, payload.Length);
            return m;
        }

        /// Sign a news payload — publisher side, needs the private key.
        public static string Sign(IList<NewsItem> items, RSAParameters privateKey)
        {
            // The signature covers these exact UTF-8 bytes, and Verify parses the same bytes, so
            // the records on screen are exactly what was signed.
            byte[] payload = Encoding.UTF8.GetBytes(Serialize(items));
            using (var p = new RSACryptoServiceProvider())
            {
                p.ImportParameters(privateKey);
                byte[] sig = p.SignData(SigningBytes(payload), CryptoConfig.MapNameToOID("SHA256"));
                return Convert.ToBase64String(payload) + "." + Convert.ToBase64String(sig);
            }
        }

        /// Canonical payload bytes — "\n" only, records in order, fields "version|date|title|body".
        public static string Serialize(IList<NewsItem> items)
        {
            var sb = new StringBuilder();
            foreach (NewsItem it in items)
                sb.Append(it.IsAnnouncement ? "news=" : "item=")
                  .Append(Clean(it.Version)).Append('|')
                  .Append(Clean(it.Date)).Append('|')
                  .Append(Clean(it.Title)).Append('|')
                  .Append(EncodeBody(it.Body)).Append('\n');
            return sb.ToString();
        }
        // "news=" = a read-once announcement notice; "item=" = a durable what's-new note that stays.

        static string Clean(string s) { return (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim(); }

        // Body keeps paragraph breaks as the literal two characters \n so a body can't carry
        // the record separator and the one-line-per-record format holds.
        static string EncodeBody(string s) { return (s ?? "").Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\\n").Trim(); }
        /// <summary>
        /// Clean and EncodeBody trim, so a value that starts or ends with a space or line break
        /// does not round-trip unchanged.
        /// </summary>
        static string DecodeBody(string s) { return (s ?? "").Trim().Replace("\\n", "\n"); }

        public static List<NewsItem> Verify(string signedText, RSAParameters publicKey, out string error)
        {
            error = null;
            try
            {
                // Every rejection returns null with a reason. Callers treat null as "no news" and
                // never as an empty list.
                if (string.IsNullOrEmpty(signedText)) { error = "empty news blob"; return null; }
                signedText = signedText.Trim();
                int dot = signedText.IndexOf('.');
                // A dot at index 0 or as the last character leaves one half empty, so it is
                // rejected as malformed before base64 decoding.
                if (dot <= 0 || dot >= signedText.Length - 1) { error = "malformed: missing '.' separator"; return null; }
                byte[] payload, sig;
                try
                {
                    payload = Convert.FromBase64String(signedText.Substring(0, dot));
                    sig = Convert.FromBase64String(signedText.Substring(dot + 1));
                }
                catch (FormatException) { error = "malformed: not base64"; return null; }

                bool ok;
                using (var p = new RSACryptoServiceProvider())
                {
                    p.ImportParameters(publicKey);
                    // The check runs over the domain-prefixed bytes. A blob signed without the
                    // prefix fails here even with the right key.
                    ok = p.VerifyData(SigningBytes(payload), CryptoConfig.MapNameToOID("SHA256"), sig);
                }
                if (!ok) { error = "signature mismatch"; return null; }

                var items = ParsePayload(Encoding.UTF8.GetString(payload));
                // A validly signed blob with no parseable records still counts as a rejection, so
                // a cached older blob or the seed news stays in use.
                if (items.Count == 0) { error = "news payload has no items"; return null; }
                return items;
            }
            catch (Exception ex) { error = "news verify errored: " + ex.GetType().Name; return null; }
        }

        public static List<NewsItem> ParsePayload(string text)
        {
            var list = new List<NewsItem>();
            if (text == null) return list;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                bool announce = line.StartsWith("news=", StringComparison.Ordinal);
                if (!announce && !line.StartsWith("item=", StringComparison.Ordinal)) continue;
                // The split makes at most 4 fields, so the body may contain '|' but the version,
                // date and title may not. The 5 skipped characters are the "news=" or "item=" tag.
                string[] f = line.Substring(5).Split(new[] { '|' }, 4); // title may not contain '|', body may
                // Lines with fewer than three '|' are skipped silently instead of failing the
                // whole blob.
                if (f.Length < 4) continue;
                list.Add(new NewsItem
                {
                    Kind = announce ? "news" : "update",
                    Version = f[0].Trim(), Date = f[1].Trim(), Title = f[2].Trim(), Body = DecodeBody(f[3])
                });
            }
            return list;
        }
    }
}
