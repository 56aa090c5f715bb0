namespace SharePermissions.Net.Commands;

/// <summary>Abandon a host transfer. Handled by <see cref="HostHandover.OnCancel"/>.
/// Args: <c>[0]transfer id</c>.</summary>
internal sealed class HostHandoverCancelCommand : ICommandHandler
{
    internal const string WireName = "HostHandoverCancel";
    public string Name => WireName;
    public int MinArgs => 1;
    public bool HostOnly => false;
    public SharePermissions.Players.ModeratorCaps RequiredCaps => SharePermissions.Players.ModeratorCaps.None;

    /// <summary>
    /// This handler adds no check beyond one required arg; HostHandover.OnCancel gets the whole
    /// context and reads the transfer id from it.
    /// </summary>
    public void Execute(CommandContext ctx) => HostHandover.OnCancel(ctx);
}
