namespace SharePermissions.Players
{
    /// <summary>
    /// A room member's tier as the lists show it. Ordered: a higher value is a stronger role
    /// (RoleResolver sorts by the number and lifts anything below ModUser; the member page's
    /// role key multiplies it).
    /// </summary>
    internal enum ModRole
    {
        None,
        Unknown,
        ModUser,
        Moderator,
        Host,
    }
}
