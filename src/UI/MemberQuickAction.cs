using System;

namespace SharePermissions.UI
{
    /// <summary>The quick actions a member page offers, one bit each, in MemberPageRules.QuickOrder.</summary>
    [Flags]
    internal enum MemberQuickAction
    {
        None = 0,
        Spectate = 1 << 0,
        SteamProfile = 1 << 1,
        Star = 1 << 2,
        Banish = 1 << 3,
        KickOrBan = 1 << 4,
        Ban = 1 << 5,
        Lift = 1 << 6,
    }
}
