namespace SharePermissions.Net.Commands;

/// <summary>One part of the state sent during a host transfer. Handled by
/// <see cref="HostHandover.OnStatePart"/>.</summary>
internal sealed class HostHandoverStateCommand : ICommandHandler
{
    internal const string WireName = "HostHandoverState";
    public string Name => WireName;
    /// <summary>
    /// A state part needs at least three args; HostHandover.OnStatePart reads them all from the
    /// context.
    /// </summary>
    public int MinArgs => 3;
    public bool HostOnly => false;
    public SharePermissions.Players.ModeratorCaps RequiredCaps => SharePermissions.Players.ModeratorCaps.None;

    public void Execute(CommandContext ctx) => HostHandover.OnStatePart(ctx);
}
