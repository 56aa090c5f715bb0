using Photon.Pun;
using SharePermissions.Players;
using SharePermissions.UI;

namespace SharePermissions.Net.Commands
{
    /// <summary>
    /// Receive side of a moderator being removed. The SteamID alone cannot identify a client, so
    /// the request may also carry the removed moderator's Photon actor number.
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
            // Drop the id entry and, when one was sent, the actor entry.
            Moderators.Instance.RemoveModerator(steamId);

            int targetActor = InitModeratorAckCommand.ParseActor(ctx.OptionalArgString(1));
            // Only a positive actor number is acted on; an absent or malformed one leaves actor
            // entries untouched.
            if (targetActor > 0)
            {
                Moderators.Instance.RemoveModeratorActor(targetActor);
            }

            // When the removed moderator is this client, forget which actors can answer calls.
            int localActor = PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
            string localSteamId = ModerationActions.LocalSteamId;
            // The non-empty check stops an empty local id from matching an empty argument.
            if ((targetActor > 0 && targetActor == localActor)
                || (localSteamId.Length > 0 && steamId == localSteamId))
            {
                CallCapableActors.Clear();
            }
        }
    }
}
