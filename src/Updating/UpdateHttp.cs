using System.IO;
using System.Net;

namespace TorveFen.Updating
{
    /// <summary>
    /// Bounded HTTPS reads for the update channel: an explicit socket timeout (read AND
    /// readwrite) so an unreachable host yields a no-update result fast — no check may
    /// ever hang the caller — and an explicit byte cap on every body so a hostile
    /// manifest can't exhaust memory.
    /// </summary>
    public static class UpdateHttp
    {
        /// <summary>Manifest + news fetch timeout (ms).</summary>
        public const int ManifestTimeoutMs = 10000;
        /// <summary>Installer download timeout (ms) — generous, but no silent infinite hang.</summary>
        public const int DownloadTimeoutMs = 120000;
        /// <summary>Installer download cap: 200 MB.</summary>
        public const long MaxDownloadBytes = 200L * 1024 * 1024;
        /// <summary>Manifest / news cap — bodies over this are refused, not parsed.</summary>
        public const int MaxManifestBytes = 64 * 1024;

        /// Ensure TLS 1.2 is negotiable — older framework defaults lack it. The protocol
        /// is ORed in, never assigned over whatever the process default is.
        private static bool _tlsReady;
        private static void EnsureTls()
        {
            // The flag is set even when the change threw, so the attempt runs only once per
            // process.
            if (_tlsReady) return;
            try
            {
                var cur = ServicePointManager.SecurityProtocol;
                // A value of 0 (SystemDefault) is left alone, so the OS picks the protocols.
                if (cur != 0 && (cur & SecurityProtocolType.Tls12) == 0)
                    ServicePointManager.SecurityProtocol = cur | SecurityProtocolType.Tls12;
            }
            catch { /* if the CLR refuses, the request itself fails closed */ }
            _tlsReady = true;
        }

        /// <summary>GET a manifest body with the bounded manifest timeout and byte cap.</summary>
        public static readonly UpdateService.HttpGetText GetText = delegate(string url)
        {
            EnsureTls();
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET"; req.Timeout = ManifestTimeoutMs; req.ReadWriteTimeout = ManifestTimeoutMs;
            req.UserAgent = "TorveFen-Updater"; req.KeepAlive = false;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (Stream s = resp.GetResponseStream())
            {
                if (s == null) return "";
                // Reading stops at cap+1 bytes. A 65,537-byte body reaches total > 65,536 and is
                // refused without reading the rest.
                var buf = new byte[MaxManifestBytes + 1]; // one past the cap proves "too large"
                int total = 0, n;
                while (total < buf.Length && (n = s.Read(buf, total, buf.Length - total)) > 0) total += n;
                if (total > MaxManifestBytes) throw new IOException("manifest too large");
                return System.Text.Encoding.UTF8.GetString(buf, 0, total);
            }
        };

        /// <summary>Stream the installer to a file with the generous timeout and the byte cap.</summary>
        public static readonly UpdateService.HttpDownload Download = delegate(string url, string destPath)
        {
            EnsureTls();
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET"; req.Timeout = DownloadTimeoutMs; req.ReadWriteTimeout = DownloadTimeoutMs;
            req.UserAgent = "TorveFen-Updater"; req.KeepAlive = false;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (var f = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // A null stream throws here, whereas GetText returns "" and the signature check
                // then rejects it.
                if (s == null) throw new IOException("no response stream");
                var buf = new byte[81920];
                long total = 0; int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    total += n;
                    // The cap is checked before writing, so at most one buffer beyond 200 MB is
                    // received. The partial file is removed by the caller's SafeDelete.
                    if (total > MaxDownloadBytes) throw new IOException("download exceeded " + (MaxDownloadBytes / (1024 * 1024)) + " MB — aborted");
                    f.Write(buf, 0, n);
                }
                f.Flush();
            }
        };
    }
}
