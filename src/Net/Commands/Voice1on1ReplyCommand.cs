using SharePermissions.Players;

namespace SharePermissions.Net.Commands;

/// <summary>
/// A player's answer to a 1-on-1 invite reaches the HOST, which rules on the request.
/// </summary>
internal sealed class Voice1on1ReplyCommand : ICommandHandler, IPlayerCallCommand
{
    internal const string WireName = "Voice1on1Reply";

    public string Name => WireName;
    public int MinArgs => 2;
    public bool HostOnly => true;
    public Players.ModeratorCaps RequiredCaps => Players.ModeratorCaps.None;

    public void Execute(CommandContext ctx)
    {
        // A non-positive or unparsable invite id is dropped silently; only an exact "1" in the
        // second argument counts as acceptance.
        if (!int.TryParse(ctx.ArgString(0), out var inviteId) || inviteId <= 0) return;
        Voice1on1Sync.HandleReply(ctx.SenderActorNumber, inviteId, ctx.ArgString(1) == "1");
    }
}
