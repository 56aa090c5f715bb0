using SharePermissions.Players;

namespace SharePermissions.Net.Commands;

/// <summary>A peer's answer during a host transfer. Args: <c>[0]transfer id, [1]answer</c>.
/// Host-only: only the host counts these.</summary>
internal sealed class HostHandoverReplyCommand : ICommandHandler
{
    internal const string WireName = "HostHandoverReply";
    public string Name => WireName;
    public int MinArgs => 2;
    /// <summary>
    /// Host-only because only the host counts transfer replies; most other handover commands run on
    /// any peer.
    /// </summary>
    public bool HostOnly => true;
    public SharePermissions.Players.ModeratorCaps RequiredCaps => SharePermissions.Players.ModeratorCaps.None;

    public void Execute(CommandContext ctx) => HostHandover.OnReply(ctx);
}
