namespace SharePermissions.Net.Commands;

/// <summary>
/// A moderator switches whether dead players hear each other's chat while spectating; the host
/// records the setting per sender.
/// </summary>
internal sealed class SpectateChatCommand : ICommandHandler
{
    internal const string WireName = "SpectateChat";

    public string Name => WireName;

    public int MinArgs => 1;

    public bool HostOnly => true;

    public Players.ModeratorCaps RequiredCaps => Players.ModeratorCaps.Spectate;

    /// <summary>
    /// Only the exact string "1" turns it on; any other value, "true" included, turns it off.
    /// </summary>
    public void Execute(CommandContext ctx)
        => SpectateDeadChat.Set(ctx.SenderActorNumber, ctx.ArgString(0) == "1");
}
