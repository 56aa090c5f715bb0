namespace SharePermissions.Net.Commands;

/// <summary>
/// A participant backs out of a 1-on-1 request, or hangs up an open call; the host handles it.
/// </summary>
internal sealed class Voice1on1CancelCommand : ICommandHandler, IPlayerCallCommand
{
    /// <summary>
    /// No capability is required, so any participant can cancel or hang up.
    /// </summary>
    internal const string WireName = "Voice1on1Cancel";

    /// <summary>
    /// Optional first argument marking a hang-up of an open call rather than a cancelled request.
    /// </summary>
    internal const string HangUpArg = "hangup";

    public string Name => WireName;
    public int MinArgs => 0;
    public bool HostOnly => true;
    public Players.ModeratorCaps RequiredCaps => Players.ModeratorCaps.None;

    /// <summary>
    /// Only the exact argument "hangup" marks a hang-up; a missing or different argument means a
    /// cancelled request.
    /// </summary>
    public void Execute(CommandContext ctx) =>
        Voice1on1Sync.HandleCancel(ctx.SenderActorNumber, ctx.OptionalArgString(0) == HangUpArg);
}
