namespace SharePermissions.Core
{
    /// <summary>
    /// RPC-flood handling (ModConfig.Mode). Off is the default value, which RpcFloodPatch reads
    /// as "do nothing"; the config's own default is Kick.
    /// </summary>
    internal enum FloodMode
    {
        Off = 0,
        LogOnly = 1,
        Kick = 2,
    }
}
