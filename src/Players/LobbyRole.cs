namespace SharePermissions.Players
{
    /// <summary>This client's lobby state (LobbyScope.Role); Own is the default.</summary>
    internal enum LobbyRole
    {
        Own,
        StandIn,
        OwnerBack,
    }
}
