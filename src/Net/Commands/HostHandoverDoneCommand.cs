namespace SharePermissions.Net.Commands;

/// <summary>The new host has taken over. Handled by <see cref="HostHandover.OnDone"/>.
/// Args: <c>[0]transfer id</c>, <c>[1]announced id</c>.</summary>
internal sealed class HostHandoverDoneCommand : ICommandHandler
{
    internal const string WireName = "HostHandoverDone";
    public string Name => WireName;
    public int MinArgs => 2;
    public bool HostOnly => false;
    public SharePermissions.Players.ModeratorCaps RequiredCaps => SharePermissions.Players.ModeratorCaps.None;

    /// <summary>
    /// Both args are required; HostHandover.OnDone reads the transfer id and announced id from the
    /// context.
    /// </summary>
    public void Execute(CommandContext ctx) => HostHandover.OnDone(ctx);
}
