/*
 * Maps a Photon player or a player avatar to one ModRole, checked in the order host, moderator,
 * mod user, none. ResolveByPlayer and ResolveByAvatar each gather an actor number, a Steam ID and
 * a master-client flag, and then both defer to Resolve. IsModerator takes the host's actor grants
 * when this client is master and the actor number is positive, and the local moderator list
 * otherwise.
 */
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;

namespace SharePermissions.Players
{
    // Resolves a player's role: host from the Photon master client, moderator from the host's actor grants or the
    // local moderator list, mod user from the steam-id whitelist.
    internal static class RoleResolver
    {
        internal static ModRole ResolveByPlayer(Player player)
        {
            if (player == null) return ModRole.None;
            if (player.IsMasterClient) return ModRole.Host;
            // The Steam ID comes from PlayerRegistry by actor number, not from the Player object.
            return Resolve(player.ActorNumber, PlayerRegistry.Instance.Resolve(player.ActorNumber), false);
        }

        internal static ModRole ResolveByAvatar(PlayerAvatar avatar)
        {
            if (avatar == null) return ModRole.None;
            int actor = OwnerActor(avatar, out var isMaster, out var reowned);
            // A reowned avatar resolves to None, even when its current owner is the master client.
            if (reowned) return ModRole.None;
            return Resolve(actor, SemiFunc.PlayerGetSteamID(avatar), isMaster);
        }

        internal static int OwnerActor(PlayerAvatar avatar) { return OwnerActor(avatar, out _, out _); }

        private static int OwnerActor(PlayerAvatar avatar, out bool isMaster, out bool reowned)
        {
            isMaster = false;
            reowned = false;
            if (avatar == null) return -1;
            var pv = avatar.GetComponent<PhotonView>();
            if (pv == null || pv.Owner == null) return -1;
            // The reowned check runs before ActorOf; in that case the actor is -1 and isMaster
            // stays false.
            reowned = AvatarOwnership.IsReowned(true, pv.OwnerActorNr, pv.CreatorActorNr);
            if (reowned) return -1;
            int actor = AvatarOwnership.ActorOf(pv.OwnerActorNr, pv.CreatorActorNr);
            // isMaster reflects the avatar's current owner, not its creator.
            isMaster = pv.Owner.IsMasterClient;
            return actor;
        }

        internal static bool IsModeratorAvatar(PlayerAvatar avatar)
        {
            return ResolveByAvatar(avatar) == ModRole.Moderator;
        }

        internal static ModRole Resolve(int actor, string steamId, bool isMaster)
        {
            if (isMaster) return ModRole.Host;
            if (IsModerator(actor, steamId)) return ModRole.Moderator;
            if (ModUsers.Instance.Contains(steamId)) return ModRole.ModUser;
            return ModRole.None;
        }

        internal static bool IsModerator(int actor, string steamId)
        {
            // On the host, the AuthorizedActors answer is final, and the Moderators list is never
            // consulted.
            if (actor > 0 && SemiFunc.IsMasterClient()) return AuthorizedActors.IsModeratorActor(actor);
            return Moderators.Instance.IsModeratorPlayer(actor, steamId);
        }
    }
}
