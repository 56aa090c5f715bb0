namespace SharePermissions.Net
{
    /// <summary>Where this client's token proof to the host stands (JoinAnnouncer.ProofStatus).</summary>
    internal enum TokenProofStatus
    {
        NotAsked,
        AwaitingHostIdentity,
        NoTokenForHost,
        Sent,
        SentFallback,
    }
}
