using SharePermissions.Core;
using SharePermissions.Players;

namespace SharePermissions.Net.Commands;

/// <summary>
/// A request for a 1-on-1 with a moderator, handled by the host.
/// </summary>
internal sealed class Voice1on1RequestCommand : ICommandHandler, IPlayerCallCommand
{
    internal const string WireName = "Voice1on1Request";

    public string Name => WireName;
    public int MinArgs => 1;
    public bool HostOnly => true;
    public Players.ModeratorCaps RequiredCaps => Players.ModeratorCaps.Voice1on1;

    public void Execute(CommandContext ctx)
    {
        // A non-positive or unparsable target actor is dropped silently.
        if (!int.TryParse(ctx.ArgString(0), out var target) || target <= 0) return;
        // Optional second argument marks a request that joins a call.
        var join = ctx.OptionalArgString(1) == "join";
        Voice1on1Sync.HandleRequest(ctx.SenderActorNumber, target, join);
    }
}
