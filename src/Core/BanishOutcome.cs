namespace SharePermissions.Core
{
    /// <summary>The result of a banish or unbanish; crosses the wire as BanishPlayerResultCommand's words.</summary>
    internal enum BanishOutcome
    {
        Banished,
        Unbanished,
        NotBanished,
        Gone,
        Dead,
        NotLevel,
        Protected,
        Failed,
    }
}
