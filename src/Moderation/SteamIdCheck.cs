using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.UI;
using UnityEngine;

namespace SharePermissions.Moderation
{
    // Steam-ID cross-check: compares the Steam ID Photon reports for each remote player with the one the mod
    // announces for that player's avatar. Detection only; a mismatch is logged and reported once per actor.
    internal static class SteamIdCheck
    {
        private const float TickSeconds = 1f;

        /// <summary>
        /// Keyed by actor, so each actor is reported at most once until Forget or Reset.
        /// </summary>
        private static readonly HashSet<int> reported = new HashSet<int>(); // announced actors already reported this room
        private static float nextTick;

        internal static int Mismatches { get { return reported.Count; } }

        internal static void Reset()
        {
            reported.Clear();
        }

        internal static void Forget(int actor)
        {
            reported.Remove(actor);
        }

        // Compares, per remote player, the Steam ID the login reported (needs PublishUserId on the room) against
        // the one the mod announces for that actor.
        internal static void Tick()
        {
            float now = Time.realtimeSinceStartup;
            if (now < nextTick) return;
            // Throttled to one pass per second using real time, so pausing the game does not stall
            // it.
            nextTick = now + TickSeconds;
            if (!PhotonNetwork.InRoom) return;
            var room = PhotonNetwork.CurrentRoom;
            // Without PublishUserId, UserId is not shared, so there is nothing to compare.
            if (room == null || !room.PublishUserId) return;
            var director = GameDirector.instance;
            if (director == null || director.PlayerList == null) return;
            foreach (var av in director.PlayerList)
            {
                if (av == null) continue;
                var pv = av.GetComponent<PhotonView>();
                if (pv == null) continue;
                int actor = AvatarOwnership.ActorOf(pv.OwnerActorNr, pv.CreatorActorNr);
                if (actor <= 0) continue;
                var player = room.GetPlayer(actor);
                if (player == null || player.IsLocal) continue;
                if (reported.Contains(actor)) continue;
                var photonId = player.UserId;
                var announced = SemiFunc.PlayerGetSteamID(av);
                ulong p, a;
                // Missing or non-canonical ids on either side are skipped, not reported, to avoid
                // flagging players whose id is not yet known.
                if (!SteamIdText.TryParse(photonId, out p) || p == 0 || !SteamIdText.TryParse(announced, out a) || a == 0) continue;
                if (p == a) continue;
                reported.Add(actor);
                var name = MenuUiHelpers.SanitizePlayerName(player.NickName, "Unknown");
                Plugin.Logger.LogWarning("Steam ID mismatch: " + name + " (actor " + actor + ") announces Steam ID " + announced +
                    " but Photon's Steam login reported " + photonId +
                    ". The announced name and id are not to be trusted; the mod keys this player on the login's id.");
                // Only the host writes the audit record; other clients just show a notice.
                if (PhotonNetwork.IsMasterClient) AuditEvents.SteamIdMismatch(name, actor, announced, photonId);
                else NotificationCenter.EnqueueDirect(Loc.T("Steam ID mismatch: {0}", name), ModStyle.SevRevoke);
            }
        }
    }
}
