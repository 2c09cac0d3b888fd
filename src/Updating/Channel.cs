using System;
using System.IO;

namespace TorveFen.Updating
{
    /// <summary>
    /// The release channel this build belongs to. This is a STABLE build: it reads the
    /// default feed and carries no dev label. The channel never touches entitlements.
    /// </summary>
    public static class Channel
    {
        public const bool IsDev = false;

        public static string FeedUrl { get { return UpdateService.DefaultManifestUrl; } }

        /// <summary>The build's date (the assembly file's write time), shown only on dev builds.</summary>
        public static string BuildDateLabel
        {
            get
            {
                try { return File.GetLastWriteTime(typeof(Channel).Assembly.Location).ToString("yyyy-MM-dd"); }
                catch { return ""; }
            }
        }
    }
}
