namespace SharePermissions.Core
{
    /// <summary>What became of a persistent ban that went with a removal; None when none was asked for.</summary>
    internal enum PBanOutcome
    {
        None,
        Recorded,
        Failed,
        NotRequested,
        Ignored,
    }
}
