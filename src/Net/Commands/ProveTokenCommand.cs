/*
 * Host-side handler for a player's answer to a token challenge. It first takes a per-sender
 * cooldown and looks up the sender's current nonce. It then asks TokenProof.FindHolder to match
 * the answer against every stored token, using that nonce, the cloud region, the room name and
 * both actor numbers. A matched token is recorded as seen and passed on to the shared admission
 * path.
 */
using Photon.Pun;

using SharePermissions.Players;

namespace SharePermissions.Net.Commands;

/// <summary>Holder answer to token possession challenges.</summary>
internal sealed class ProveTokenCommand : ICommandHandler, IUnauthenticatedCommand
{
    internal const string WireName = "ProveToken";

    public string Name => WireName;
    public int MinArgs => 1;
    public bool HostOnly => true;
    public ModeratorCaps RequiredCaps => ModeratorCaps.None;

    public void Execute(CommandContext ctx)
    {
        if (!PresentTokenCommand.TryTakeCooldown(ctx.SenderActorNumber))
        {
            return;
        }
        string? nonce = TokenChallenges.Current(ctx.SenderActorNumber);
        // With no current challenge for this sender there is nothing to check the answer against,
        // so the reply is ignored.
        if (nonce == null)
        {
            return;
        }
        Photon.Realtime.Player? local = PhotonNetwork.LocalPlayer;
        if (local == null)
        {
            return;
        }

        string? stored = TokenProof.FindHolder(
            PromotedTokenStore.AllTokens(),
            ctx.ArgString(0),
            nonce,
            PhotonNetwork.CloudRegion,
            PhotonNetwork.CurrentRoom?.Name,
            ctx.SenderActorNumber,
            local.ActorNumber);
        if (stored == null)
        {
            return;
        }
        TokenLastSeen.Record(stored);
        PresentTokenCommand.Admit(ctx, stored, "proof of possession");
    }
}
