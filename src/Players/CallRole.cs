namespace SharePermissions.Players
{
    /// <summary>What an actor counts as for player calls (PlayerCalls.RoleOf).</summary>
    internal enum CallRole
    {
        None,
        Host,
        Moderator,
        Player,
    }
}
