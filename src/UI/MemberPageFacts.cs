namespace SharePermissions.UI
{
    /// <summary>What MemberPageRules.For lays a member page out from; filled by MemberPage.</summary>
    internal struct MemberPageFacts
    {
        internal bool ViewerIsHost;
        internal bool ViewerModerates;
        internal bool ViewerActs;
        internal bool OwnRow;
        internal bool InRoom;
        internal bool HasSteamId;
        /// <summary>The member's role key (role times 32, plus 1 while unknown).</summary>
        internal int Role;
        internal bool SpectateOffered;
        internal bool BanishOffered;
        internal bool KickOffered;
        internal bool HasOverviewFacts;
        internal bool MicOffered;
        internal bool LooksOffered;
        internal bool InRecent;
        internal bool OfflineBanOffered;
        internal bool OfflineLiftOffered;
        internal bool HasAwayGrant;
    }
}
