namespace SharePermissions.UI
{
    /// <summary>How a player was removed, as the history log records it.</summary>
    internal enum RemovalKind
    {
        Kick,
        Ban,
        PersistentBan,
        /// <summary>Removed by this computer's flood policy; nobody acted and no reason is kept.</summary>
        FloodKick,
    }
}
