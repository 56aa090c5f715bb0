using SharePermissions.Players;

namespace SharePermissions.Net.Commands;

/// <summary>A peer acknowledges state parts of a transfer. Args: <c>[0]transfer id, [1]count</c>.
/// Host-only.</summary>
internal sealed class HostHandoverStateAckCommand : ICommandHandler
{
    internal const string WireName = "HostHandoverStateAck";
    public string Name => WireName;
    public int MinArgs => 2;
    /// <summary>
    /// Host-only like HostHandoverReply: acknowledgement counts are kept on the host, not on the
    /// acknowledging peer.
    /// </summary>
    public bool HostOnly => true;
    public SharePermissions.Players.ModeratorCaps RequiredCaps => SharePermissions.Players.ModeratorCaps.None;

    public void Execute(CommandContext ctx) => HostHandover.OnStateAck(ctx);
}
