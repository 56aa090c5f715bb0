using SharePermissions.Players;

namespace SharePermissions.Net.Commands;

/// <summary>Offers a host transfer to a peer. Handled by <see cref="HostHandover.OnOffer"/>.</summary>
internal sealed class HostHandoverOfferCommand : ICommandHandler
{
    internal const string WireName = "HostHandoverOffer";
    public string Name => WireName;
    /// <summary>
    /// Two args are required; this handler leaves their meaning and all checks to
    /// HostHandover.OnOffer.
    /// </summary>
    public int MinArgs => 2;
    public bool HostOnly => false;
    public SharePermissions.Players.ModeratorCaps RequiredCaps => SharePermissions.Players.ModeratorCaps.None;

    public void Execute(CommandContext ctx) => HostHandover.OnOffer(ctx);
}
