namespace SharePermissions.Net.Commands;

/// <summary>
/// Anti-spoof: the host sends a random token; the client hands it to the join announcer,
/// which answers the challenge.
/// </summary>
internal sealed class TokenChallengeCommand : ICommandHandler
{
    internal const string WireName = "TokenChallenge";

    public string Name => WireName;

    public int MinArgs => 1;

    public bool HostOnly => false;

    public Players.ModeratorCaps RequiredCaps => Players.ModeratorCaps.None;

    /// <summary>
    /// Any client runs this; the token is passed on as received, with the sending actor.
    /// </summary>
    public void Execute(CommandContext ctx) => JoinAnnouncer.OnChallenge(ctx.ArgString(0), ctx.SenderActorNumber);
}
