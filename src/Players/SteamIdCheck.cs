using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.UI;
using UnityEngine;

namespace SharePermissions.Players
{
    /// <summary>
    /// Steamworks cross-check, host UI side. Photon publishes each player's UserId (on Steam, the Steam id
    /// NUMBER as a string), which is the id the mod keys players on. A player's avatar announces its own
    /// Steam id, which it can set to whatever it likes; when both are known and differ, the mismatch is
    /// logged once per actor and surfaced as an audit event (master client) or a notification.
    /// Room scope only: Photon publishes UserIds only when the room enables it.
    /// </summary>
    internal static class SteamIdCheck
    {
        /// <summary>
        /// Holds each actor at most once per room, which keeps the warning from repeating every
        /// second.
        /// </summary>
        private static readonly HashSet<int> reported = new HashSet<int>();
        private const float TickSeconds = 1f;
        private static float nextTick;

        /// <summary>Actors reported this room.</summary>
        internal static int Mismatches => reported.Count;
        /// <summary>Room join / teardown sweep.</summary>
        internal static void Reset() => reported.Clear();
        /// <summary>Player left the room.</summary>
        internal static void Forget(int actor) => reported.Remove(actor);

        internal static void Tick()
        {
            float now = Time.realtimeSinceStartup;
            // The next tick is scheduled before the room checks, so the scan runs at most once per
            // TickSeconds even outside a room.
            if (now < nextTick) return;
            nextTick = now + TickSeconds;
            if (!PhotonNetwork.InRoom) return;
            Room room = PhotonNetwork.CurrentRoom;
            // Without PublishUserId there is no login id to compare against.
            if (room == null || !room.PublishUserId) return;
            GameDirector gd = GameDirector.instance;
            if (gd == null || gd.PlayerList == null) return;

            foreach (PlayerAvatar avatar in gd.PlayerList)
            {
                if (avatar == null) continue;
                PhotonView view = avatar.GetComponent<PhotonView>();
                if (view == null) continue;
                int actor = AvatarOwnership.ActorOf(view.OwnerActorNr, view.CreatorActorNr);
                if (actor <= 0) continue;
                Player player = room.GetPlayer(actor);
                // The local player is never checked against itself, and an actor already reported
                // is skipped.
                if (player == null || player.IsLocal || reported.Contains(actor)) continue;

                string userIdStr = player.UserId;
                string steamStr = SemiFunc.PlayerGetSteamID(avatar);  // null or "" until the avatar publishes its profile
                // Only a parseable, NON-ZERO steam id counts as an announced one: "" / "0" arrive before the
                // avatar's Steam fields are published, and comparing a real login id against an unpublished 0
                // would be a false alarm.
                if (!SteamIdText.TryParse(userIdStr, out ulong loginId) || loginId == 0) continue;
                if (!SteamIdText.TryParse(steamStr, out ulong announced) || announced == 0) continue;
                // Both ids are strictly parsed, so equal numbers mean the same canonical id.
                if (loginId == announced) continue;

                // Recorded before logging, so one mismatch produces exactly one warning and one
                // audit event or notification.
                reported.Add(actor);
                string name = MenuUiHelpers.SanitizePlayerName(player.NickName, "Unknown");
                Plugin.Logger.LogWarning($"Steam ID mismatch: {name} (actor {actor}) announces Steam ID {steamStr} but Photon's Steam login reported {userIdStr}. " +
                    $"The announced name and id are not to be trusted; the mod keys this player on the login's id.");
                // The master client records an audit event; every other client shows a
                // notification instead.
                if (PhotonNetwork.IsMasterClient)
                    AuditEvents.SteamIdMismatch(name, actor, steamStr, userIdStr);
                else
                    NotificationCenter.EnqueueDirect(Loc.T("Steam ID mismatch: {0}", name), ModStyle.SevRevoke);
            }
        }
    }
}
