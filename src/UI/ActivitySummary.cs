namespace SharePermissions.UI
{
    /// <summary>A moderator's counts over a span of days (HistoryFacts.SummarizeActivity).</summary>
    internal struct ActivitySummary
    {
        internal int Kicks;
        internal int Bans;
        internal int PersistentBans;
        internal int AdminMenu;
        internal int FloodReports;
    }
}
