using SharePermissions.Players;

namespace SharePermissions.Net.Commands;

/// <summary>Tells the chosen successor to become host for this transfer. Handled by
/// <see cref="HostHandover.OnCommit"/>. Args: <c>[0]transfer id</c>, <c>[1]target id</c>.</summary>
internal sealed class HostHandoverCommitCommand : ICommandHandler
{
    internal const string WireName = "HostHandoverCommit";
    public string Name => WireName;
    public int MinArgs => 2;
    /// <summary>
    /// Not host-only: the receiver is the chosen successor, which is not the host when this
    /// arrives.
    /// </summary>
    public bool HostOnly => false;
    public SharePermissions.Players.ModeratorCaps RequiredCaps => SharePermissions.Players.ModeratorCaps.None;

    public void Execute(CommandContext ctx) => HostHandover.OnCommit(ctx);
}
