using System;

namespace SharePermissions.Players
{
    /// <summary>An own-ban entry's flags, stored as a number in the file (read back masked with 3).</summary>
    [Flags]
    internal enum OwnBanFlags
    {
        None = 0,
        Mirrored = 1,
        OwedLift = 2,
    }
}
