using SharePermissions.Players;

namespace SharePermissions.Net.Commands;

/// <summary>Client: the host's authoritative roster of people who must not
/// be silenced client-side (admin-menu mutes, Mute All). Wire:
/// [0]=comma separated actor numbers ("" = nobody).</summary>
internal sealed class ProtectedActorsCommand : ICommandHandler
{
    internal const string WireName = "ProtectedActors";

    public string Name => WireName;
    public int MinArgs => 1;
    public bool HostOnly => false;
    public ModeratorCaps RequiredCaps => ModeratorCaps.None;

    public void Execute(CommandContext ctx)
    {
        // The whole roster is replaced from this single field, so an empty string clears every
        // protection.
        ProtectedActors.SetFromWire(ctx.ArgString(0));
    }
}
