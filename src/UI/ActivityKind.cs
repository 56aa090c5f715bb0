namespace SharePermissions.UI
{
    /// <summary>One thing a moderator did, as the history log records it.</summary>
    internal enum ActivityKind
    {
        Kick,
        Ban,
        PersistentBan,
        FloodReport,
        AdminMenu,
        StartCountdown,
        CancelCountdown,
        BackToLobby,
        /// <summary>Lifted a ban (the activity line's fallback wording).</summary>
        BanLift,
    }
}
