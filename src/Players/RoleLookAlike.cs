namespace SharePermissions.Players
{
    /// <summary>Which role head a piece would pass for on someone not in that role (AvatarSlotsCore.RoleLookAlikeOf).</summary>
    internal enum RoleLookAlike
    {
        None,
        HostHead,
        ModeratorHead,
    }
}
