namespace SharePermissions.UI
{
    /// <summary>A Steam ID and the name a history line gives it (HistoryFacts.CollectNames).</summary>
    internal readonly struct NamedId
    {
        internal readonly string SteamId;
        internal readonly string Name;

        internal NamedId(string steamId, string name)
        {
            SteamId = steamId;
            Name = name;
        }
    }
}
