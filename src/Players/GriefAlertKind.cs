namespace SharePermissions.Players
{
    /// <summary>What a grief alert reports: one kill, several kills, or value lost.</summary>
    internal enum GriefAlertKind
    {
        Kill,
        Kills,
        ValueLost,
    }
}
