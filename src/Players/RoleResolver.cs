using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace SharePermissions.Players
{
    /// <summary>
    /// Resolves lobby players to the shared ModRole tier, and orders lines
    /// so the names that matter lead.
    /// </summary>
    internal static class RoleResolver
    {
        /// <summary>Stable insertion sort of a player array by role tier, descending.</summary>
        internal static Player[] SortedByRole(Player[] players)
        {
            // Roles are resolved once per player, then sorted through an index array.
            int[] role = new int[players.Length];
            int[] order = new int[players.Length];
            // The local player always ranks at least as a mod user.
            for (int i = 0; i < players.Length; i++)
            {
                ModRole r = ResolveByPlayer(players[i]);
                // The bump to ModUser is the only rule applied here but not in ResolveByPlayer.
                if (players[i] != null && players[i].IsLocal && r < ModRole.ModUser)
                {
                    r = ModRole.ModUser;
                }
                role[i] = (int)r;
                order[i] = i;
            }
            for (int i = 1; i < order.Length; i++)
            {
                int key = order[i];
                int j = i - 1;
                // Strict '<' keeps equal roles in input order. Higher ModRole values lead.
                while (j >= 0 && role[order[j]] < role[key])
                {
                    order[j + 1] = order[j];
                    j--;
                }
                order[j + 1] = key;
            }
            Player[] sorted = new Player[players.Length];
            for (int i = 0; i < order.Length; i++)
            {
                sorted[i] = players[order[i]];
            }
            return sorted;
        }

        internal static ModRole ResolveByPlayer(Player player)
        {
            // A null slot sorts as None.
            if (player == null)
            {
                return ModRole.None;
            }
            // The master client is Host whatever the moderator lists say.
            if (player.IsMasterClient)
            {
                return ModRole.Host;
            }
            return Resolve(player.ActorNumber, PlayerRegistry.Instance.Resolve(player.ActorNumber), isMaster: false);
        }

        /// <summary>
        /// Resolves from an avatar's current owner view; a foreign re-own
        /// resolves to no role.
        /// </summary>
        internal static ModRole ResolveByAvatar(PlayerAvatar avatar)
        {
            if (avatar == null)
            {
                return ModRole.None;
            }
            int actor = OwnerActor(avatar, out bool isMaster, out bool reowned);
            // Unresolved owners fall through with actor -1 and can still earn a tier by SteamId.
            if (reowned)
            {
                // A foreign re-own of someone else's avatar grants no tier.
                return ModRole.None;
            }
            return Resolve(actor, SemiFunc.PlayerGetSteamID(avatar), isMaster);
        }

        /// <summary>
        /// The avatar's current owning client actor, -1 while unresolved
        /// (no PhotonView, no Player record, or a foreign re-own).
        /// </summary>
        internal static int OwnerActor(PlayerAvatar avatar) =>
            OwnerActor(avatar, out _, out _);

        static int OwnerActor(PlayerAvatar avatar, out bool isMaster, out bool reowned)
        {
            isMaster = false;
            reowned = false;
            if (avatar == null)
            {
                return -1;
            }
            PhotonView photonView = avatar.GetComponent<PhotonView>();
            Player owner = photonView != null ? photonView.Owner : null;
            // No view or no owner means unresolved.
            if (photonView == null || owner == null)
            {
                return -1;
            }
            // The re-own check runs before ActorOf, so a foreign owner never yields an actor.
            reowned = AvatarOwnership.IsReowned(true, photonView.OwnerActorNr, photonView.CreatorActorNr);
            if (reowned)
            {
                return -1;
            }
            int actor = AvatarOwnership.ActorOf(photonView.OwnerActorNr, photonView.CreatorActorNr);
            // Master status is read from the current owner, not the creator.
            isMaster = owner.IsMasterClient;
            return actor;
        }

        internal static bool IsModeratorAvatar(PlayerAvatar avatar) =>
            ResolveByAvatar(avatar) == ModRole.Moderator;

        /// <summary>
        /// Host outranks moderator outranks mod user outranks everyone else.
        /// </summary>
        internal static ModRole Resolve(int actor, string steamId, bool isMaster)
        {
            if (isMaster)
            {
                return ModRole.Host;
            }
            // On the master client a positive actor is judged only by the authorized actors. A
            // non-positive actor, or any other client, asks the moderator list.
            if (IsModerator(actor, steamId))
            {
                return ModRole.Moderator;
            }
            if (ModUsers.Instance.Contains(steamId))
            {
                return ModRole.ModUser;
            }
            return ModRole.None;
        }

        // The master client trusts its authorized actors; everyone else asks
        // the moderator list.
        internal static bool IsModerator(int actor, string steamId) =>
            actor > 0 && SemiFunc.IsMasterClient()
                ? AuthorizedActors.IsModeratorActor(actor)
                : Moderators.Instance.IsModeratorPlayer(actor, steamId);
    }
}
