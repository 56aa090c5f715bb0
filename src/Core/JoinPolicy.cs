namespace SharePermissions.Core
{
    /// <summary>
    /// Who may join the host's lobby (ModConfig.WhoCanJoin). A lobby copy carries it as its
    /// number, 0 to 3 (LobbyCopyCapture writes it, LobbyRules reads it back).
    /// </summary>
    internal enum JoinPolicy
    {
        Everyone = 0,
        FriendsOnly = 1,
        InvitesOnly = 2,
        Nobody = 3,
    }
}
