namespace SharePermissions.Players
{
    /// <summary>Whether a room member is really here (MemberPresence.StateOf).</summary>
    internal enum MemberPresenceState
    {
        Present,
        Loading,
        Ghost,
    }
}
