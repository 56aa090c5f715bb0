using Photon.Pun;

using SharePermissions.Players;

namespace SharePermissions.Net.Commands;

/// <summary>
/// Client: the host stepped this player down - forget the local grant.
/// Wire: [0]=steam id [1]=actor number, empty when the host did not know
/// one. The actor disambiguates accounts that share the same steam id.
/// </summary>
internal sealed class RemoveModeratorAckCommand : ICommandHandler
{
    internal const string WireName = "RemoveModeratorAck";

    public string Name => WireName;
    public int MinArgs => 1;
    public bool HostOnly => false;
    public ModeratorCaps RequiredCaps => ModeratorCaps.None;

    public void Execute(CommandContext ctx)
    {
        string steamId = ctx.ArgString(0);
        Moderators moderators = Moderators.Instance;
        // The grant is always removed by Steam id, then also by actor when one is known, so
        // shared-id accounts lose the grant on the right actor.
        moderators.RemoveModerator(steamId);
        int actor = InitModeratorAckCommand.ParseActor(ctx.OptionalArgString(1));
        if (actor > 0)
        {
            moderators.RemoveModeratorActor(actor);
        }
        // Our own demotion clears the peer-capability ledger.
        int localActor = PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
        string localSteam = UI.ModerationActions.LocalSteamId;
        // The ledger is cleared on a match of either the actor or the Steam id. An empty local
        // Steam id never matches.
        if ((actor > 0 && actor == localActor) || (localSteam.Length > 0 && steamId == localSteam))
        {
            CallCapableActors.Clear();
        }
    }
}
