namespace TorveFen.Updating
{
    /// <summary>One record of the signed news: a read-once announcement ("news") or a durable
    /// what's-new note ("update").</summary>
    public sealed class NewsItem
    {
        public string Kind, Version, Date, Title;
        public string Body = "";

        public bool IsAnnouncement { get { return Kind == "news"; } }

        /// <summary>Stable id for Data\news.seen (one per line): parsed fields are single-line.</summary>
        public string Key { get { return Kind + "|" + Version + "|" + Date + "|" + Title; } }
    }
}
