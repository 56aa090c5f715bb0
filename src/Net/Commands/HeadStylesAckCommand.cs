using SharePermissions.Players;

namespace SharePermissions.Net.Commands;

/// <summary>Client side: applies the head styles the host sends on the wire.</summary>
internal sealed class HeadStylesAckCommand : ICommandHandler
{
    internal const string WireName = "HeadStyles";
    public string Name => WireName;
    public int MinArgs => 1;
    public bool HostOnly => false;
    public ModeratorCaps RequiredCaps => ModeratorCaps.None;

    public void Execute(CommandContext ctx)
    {
        // MinArgs is 1, so only the first arg is sure to exist; the other two may be absent.
        HeadStyles.SetFromWire(ctx.ArgString(0), ctx.OptionalArgString(1), ctx.OptionalArgString(2));
    }
}
