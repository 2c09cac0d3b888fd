using System;
using System.Globalization;
using System.IO;

namespace TorveFen
{
    /// <summary>
    /// The run's journal: every decision the Autopilot or the wiggle watch makes, with the
    /// knowledge key that explains it. Entries come from worker threads and the UI thread, so
    /// Add is locked. Each entry is also appended to a run file in the data folder, so the story
    /// of a run survives the screen.
    /// </summary>
    public sealed class ShepherdJournal
    {
        public sealed class Entry
        {
            public DateTime When;
            public string Stage, Axis, Text;
            /// <summary>A ShepherdKnowledge key, or null when the entry has nothing to explain.</summary>
            public string Knowledge;
        }

        private readonly object _lock = new object();
        private readonly string _path;

        public event Action<Entry> OnEntry;

        public ShepherdJournal(string dataDir)
        {
            if (!string.IsNullOrEmpty(dataDir))
                _path = Path.Combine(dataDir, "shepherd-journal-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt");
        }

        public void Add(string stage, string axis, string text, string knowledge)
        {
            var e = new Entry { When = DateTime.Now, Stage = stage ?? "", Axis = axis ?? "", Text = text ?? "", Knowledge = knowledge };
            Action<Entry> handler;
            lock (_lock)
            {
                // A journal that cannot be written must never stop a motion sequence.
                if (_path != null)
                {
                    try
                    {
                        File.AppendAllText(_path, e.When.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " [" + e.Stage + "]"
                            + (e.Axis.Length > 0 ? " " + e.Axis : "") + "  " + e.Text + Environment.NewLine);
                    }
                    catch { }
                }
                handler = OnEntry;
            }
            if (handler != null) handler(e);
        }
    }
}
