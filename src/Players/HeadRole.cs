namespace SharePermissions.Players
{
    /// <summary>The role a head look is judged for: the role heads belong to the host and the moderators.</summary>
    internal enum HeadRole
    {
        None,
        Host,
        Moderator,
    }
}
