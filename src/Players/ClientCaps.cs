using System;

namespace SharePermissions.Players
{
    /// <summary>What a client announced in its hello (PlayerCallTokens.ParseClientCaps).</summary>
    [Flags]
    internal enum ClientCaps
    {
        None = 0,
        Callable = 1,
        Joinable = 2,
    }
}
