using System;
using System.Globalization;
using System.IO;

namespace TorveFen
{
    /// <summary>
    /// Timestamped lines appended to Data\startup.log beside the exe (the SUPPORT screen tails it).
    /// Called from board callbacks and worker threads, so it locks; it never throws.
    /// </summary>
    public static class StartupLog
    {
        static readonly object _lock = new object();

        public static void Write(string line)
        {
            try
            {
                lock (_lock)
                {
                    string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, "startup.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "  " + line + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
