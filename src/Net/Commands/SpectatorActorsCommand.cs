namespace SharePermissions.Net.Commands;

/// <summary>
/// The host's list of spectator actors, sent to clients so they agree with the host.
/// </summary>
internal sealed class SpectatorActorsCommand : ICommandHandler
{
    internal const string WireName = "SpectatorActors";

    public string Name => WireName;

    public int MinArgs => 1;

    /// <summary>
    /// Runs on clients; the whole list is taken from the single wire argument.
    /// </summary>
    public bool HostOnly => false;

    public Players.ModeratorCaps RequiredCaps => Players.ModeratorCaps.None;

    public void Execute(CommandContext ctx)
        => Players.SpectatorActors.SetFromWire(ctx.ArgString(0));
}
