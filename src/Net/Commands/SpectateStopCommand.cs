namespace SharePermissions.Net.Commands;

/// <summary>
/// A moderator stopped spectating: the host drops the watch and its history entry.
/// </summary>
internal sealed class SpectateStopCommand : ICommandHandler
{
    internal const string WireName = "SpectateStop";

    public string Name => WireName;

    public int MinArgs => 0;

    public bool HostOnly => true;

    /// <summary>
    /// No capability is needed, so any sender can clear its own watch, even without Spectate.
    /// </summary>
    public Players.ModeratorCaps RequiredCaps => Players.ModeratorCaps.None;

    public void Execute(CommandContext ctx)
    {
        SpectateProtection.Remove(ctx.SenderActorNumber);
        Players.SpectateHistoryCore.Stop(ctx.SenderActorNumber);
    }
}
