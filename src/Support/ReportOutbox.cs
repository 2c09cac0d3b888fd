using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace TorveFen.Support
{
    /// <summary>
    /// THE REPORT OUTBOX: a report is composed to JSON, spooled to Data\outbox\&lt;id&gt;.json,
    /// and delivered best-effort by TrySendPending — a delivered report moves to outbox\sent\
    /// and its ticket number is kept for LastRef; a failed one stays queued for the next pass.
    /// The POST is injected, like UpdateService's GET, so every path can be forced in a test.
    /// </summary>
    public static class ReportOutbox
    {
        /// POSTs a JSON body and returns the reply body; THROWS on failure or a non-2xx reply.
        public delegate string PostJson(string url, string json);

        const int PostTimeoutMs = 15000;
        const int MaxReplyBytes = 64 * 1024;

        public static string OutboxDir(string dataDir) { return Path.Combine(dataDir, "outbox"); }
        static string SentDir(string dataDir) { return Path.Combine(OutboxDir(dataDir), "sent"); }
        static string LastRefPath(string dataDir) { return Path.Combine(OutboxDir(dataDir), "last-ref.txt"); }

        /// A sortable, file-name-safe report id: UTC time plus a random tail.
        public static string NewId()
        {
            return DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        /// The machine's TorveFen.ini text, "" when there is none.
        public static string ReadMachineIni(string exeDir)
        {
            try
            {
                string p = Path.Combine(exeDir, "TorveFen.ini");
                return File.Exists(p) ? File.ReadAllText(p) : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// The report as JSON. Always: the words, the contact, app + OS version, channel. Only
        /// with attachDiagnostics: the firmware line, the ini text and the log tail, with file
        /// paths cut to bare names (they can carry user names and folder layouts).
        /// </summary>
        public static string Compose(string kind, string message, string contact, bool attachDiagnostics,
            string appVersion, string firmwareLine, string logTail, string channel, string iniText, string id)
        {
            var r = new Dictionary<string, object>
            {
                { "id", id }, { "kind", kind }, { "message", message }, { "contact", contact ?? "" },
                { "app_version", appVersion }, { "os", Environment.OSVersion.ToString() }, { "channel", channel },
                { "created_utc", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") }
            };
            if (attachDiagnostics)
            {
                r["firmware"] = firmwareLine ?? "";
                r["ini"] = BareNames(iniText);
                r["log_tail"] = BareNames(logTail);
            }
            return new JavaScriptSerializer().Serialize(r);
        }

        // "C:\Users\ann\My Documents\job.nc" or "/home/ann/job.nc" -> "job.nc"; a date like 2026/07/27 is no path.
        static readonly Regex PathDirs = new Regex(@"(?:[A-Za-z]:\\|\\\\)(?:[^\\\r\n""|<>*?]*\\)+|(?<![\w.])/(?:[^/\s""|<>*?=]+/)+");
        static string BareNames(string s) { return PathDirs.Replace(s ?? "", ""); }

        /// Spool one report atomically (temp file, then rename). Throws on failure.
        public static void Queue(string dataDir, string json, string id)
        {
            string dir = OutboxDir(dataDir);
            Directory.CreateDirectory(dir);
            string tmp = Path.Combine(dir, id + ".tmp");
            File.WriteAllText(tmp, json, new UTF8Encoding(false));
            File.Move(tmp, Path.Combine(dir, id + ".json"));
        }

        /// <summary>
        /// POST every queued report, oldest first. Delivered ones move to sent\ and their ticket
        /// is recorded; a failure leaves that report queued and the rest still go. Returns how
        /// many were delivered in this pass. Never throws.
        /// </summary>
        public static int TrySendPending(string dataDir, string endpoint, PostJson post, Action<string> log)
        {
            if (log == null) log = delegate { };
            int delivered = 0;
            string[] files;
            try
            {
                if (string.IsNullOrEmpty(endpoint) || !Directory.Exists(OutboxDir(dataDir))) return 0;
                files = Directory.GetFiles(OutboxDir(dataDir), "*.json");
                Array.Sort(files, StringComparer.Ordinal);
            }
            catch { return 0; }
            foreach (string f in files)
            {
                try
                {
                    string reply = post(endpoint, File.ReadAllText(f));
                    Directory.CreateDirectory(SentDir(dataDir));
                    string sent = Path.Combine(SentDir(dataDir), Path.GetFileName(f));
                    if (File.Exists(sent)) File.Delete(sent);
                    File.Move(f, sent);
                    delivered++;
                    string refn = TicketOf(reply);
                    if (refn.Length > 0) File.WriteAllText(LastRefPath(dataDir), refn);
                    log("support: report " + Path.GetFileNameWithoutExtension(f) + " delivered" + (refn.Length > 0 ? " (ticket #" + refn + ")" : ""));
                }
                catch (Exception ex) { log("support: report " + Path.GetFileNameWithoutExtension(f) + " kept queued (" + ex.Message + ")"); }
            }
            return delivered;
        }

        // The reply is {"ref":"1042"}; anything else just means no ticket number to show.
        static string TicketOf(string reply)
        {
            try
            {
                var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reply ?? "");
                object v;
                return d != null && d.TryGetValue("ref", out v) && v != null ? Regex.Replace(v.ToString(), @"[^\w\-]", "") : "";
            }
            catch { return ""; }
        }

        public static int PendingCount(string dataDir) { return Count(OutboxDir(dataDir)); }
        public static int SentCount(string dataDir) { return Count(SentDir(dataDir)); }

        static int Count(string dir)
        {
            try { return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.json").Length : 0; }
            catch { return 0; }
        }

        /// The ticket number of the last delivered report, "" if none.
        public static string LastRef(string dataDir)
        {
            try { string p = LastRefPath(dataDir); return File.Exists(p) ? File.ReadAllText(p).Trim() : ""; }
            catch { return ""; }
        }

        /// <summary>The real POST: JSON body, bounded timeout, capped reply; throws on non-2xx
        /// (HttpWebRequest raises WebException for those).</summary>
        public static string Post(string url, string json)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST"; req.Timeout = PostTimeoutMs; req.ReadWriteTimeout = PostTimeoutMs;
            req.UserAgent = "TorveFen-Support"; req.KeepAlive = false;
            req.ContentType = "application/json; charset=utf-8";
            byte[] body = Encoding.UTF8.GetBytes(json);
            req.ContentLength = body.Length;
            using (Stream rq = req.GetRequestStream()) rq.Write(body, 0, body.Length);
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (Stream s = resp.GetResponseStream())
            {
                if (s == null) return "";
                var buf = new byte[MaxReplyBytes];
                int total = 0, n;
                while (total < buf.Length && (n = s.Read(buf, total, buf.Length - total)) > 0) total += n;
                return Encoding.UTF8.GetString(buf, 0, total);
            }
        }
    }
}
