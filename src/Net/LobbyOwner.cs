using System;
using System.Globalization;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;
using UnityEngine;

namespace SharePermissions.Net
{
    /// <summary>
    /// The lobby owner, inside a stood-in lobby: the player in the room who
    /// carries the owner's Steam ID. Their avatar may arrive after the
    /// handover, so the search is re-run when their HELLO lands.
    /// </summary>
    internal static class LobbyOwner
    {
        // One warning per condition: a failure can be asked again and
        // again, and the log would bury everything else.
        private static bool warnedUnpublished;
        private static bool warnedAmbiguous;

        /// <summary>The conditions may speak again.</summary>
        internal static void Reset()
        {
            // Re-enables both one-time warnings, typically for a new lobby.
            warnedUnpublished = false;
            warnedAmbiguous = false;
        }

        /// <summary>
        /// The actor whose Steam account owns this stood-in lobby, or 0 when
        /// it can't be known here: not a stood-in lobby, not the host, a
        /// player who never arrived, two actors on one account, or a room
        /// that doesn't publish Steam IDs.
        /// </summary>
        internal static int Actor
        {
            // Recomputed on every read, so a late arrival or a departure is seen at once.
            get { bool ambiguous; return Find(out ambiguous); }
        }

        /// <summary>Is this actor the lobby's owner. False inside a native
        /// lobby, and when the owner can't be picked out.</summary>
        internal static bool IsOwnerActor(int actor)
        {
            // Actor returns 0 when no owner is known, so without actor > 0 a 0 would match.
            return actor > 0 && Actor == actor;
        }

        private static int Find(out bool ambiguous)
        {
            ambiguous = false;
            // Only the master client of a stood-in lobby looks for the owner.
            if (!LobbyScope.IsStandIn || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
                return 0;
            Room room = PhotonNetwork.CurrentRoom;
            // Without published user IDs there is no Steam ID to match against.
            if (room == null || !room.PublishUserId) return 0;
            return LobbyScope.FindOwnerActor(LobbyScope.OwnerSteamId, UserIds(room), out ambiguous);
        }

        private static System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<int, string>> UserIds(Room room)
        {
            // Inactive players are skipped, so a departed copy of the owner neither counts nor
            // makes the match ambiguous.
            foreach (System.Collections.Generic.KeyValuePair<int, Player> p in room.Players)
                if (p.Value != null && !p.Value.IsInactive)
                    yield return new System.Collections.Generic.KeyValuePair<int, string>(p.Key, p.Value.UserId);
        }

        /// <summary>
        /// A player announced itself: if it's the owner and nothing has gone
        /// out for them yet this lobby, grant them the owner's moderator rights.
        /// </summary>
        internal static void OnHello(int actor)
        {
            if (actor <= 0 || !LobbyScope.IsStandIn || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            Room room = PhotonNetwork.CurrentRoom;
            Player hello = room != null ? room.GetPlayer(actor) : null;
            if (room == null || hello == null) return;
            if (!room.PublishUserId || string.IsNullOrEmpty(hello.UserId))
            {
                if (!warnedUnpublished)
                {
                    warnedUnpublished = true;
                    Plugin.Logger.LogWarning("Lobby owner: the lobby's owner cannot be recognised: "
                        + "this room does not publish Steam IDs");
                }
                return;
            }
            bool ambiguous;
            int owner = Find(out ambiguous);
            // When ambiguous, Find returns 0, so nobody is granted below.
            if (ambiguous && !warnedAmbiguous)
            {
                warnedAmbiguous = true;
                Plugin.Logger.LogWarning("Lobby owner: the lobby's owner " + LobbyScope.OwnerSteamId
                    + " is not recognised: more than one player in the room carries that Steam ID");
            }
            // A grant goes out at most once per actor per lobby.
            if (owner != actor || LobbyScope.OwnerGrantedTo(actor)) return;

            // Marked before granting, so a grant that fails is not retried on a later HELLO.
            LobbyScope.MarkOwnerGranted(actor);
            if (!ModerationActions.GrantOwnerModerator(actor, LobbyScope.OwnerSteamId)) return;

            // The original host and the handover's exempt actors are not
            // announced; anyone else is.
            if (actor != LobbyScope.OldHostActor
                && !HandoverExemptActors.Contains(actor))
                NotificationCenter.EnqueueReply(
                    Loc.T("{0}, the lobby's owner, is back",
                          ModerationActions.ActorNickname(actor)),
                    ModStyle.SevInfo);
        }

        /// <summary>The verdict for the diagnostics: which actor owns this
        /// lobby, or why none can be named.</summary>
        internal static string Status
        {
            get
            {
                if (!LobbyScope.IsStandIn) return "";
                Room room = PhotonNetwork.CurrentRoom;
                if (room == null) return "";
                if (!room.PublishUserId) return "owner: cannot be recognised (Steam IDs not published)";
                bool ambiguous;
                int actor = Find(out ambiguous);
                if (ambiguous) return "owner: not recognised (more than one player carries their Steam ID)";
                return actor > 0 ? "owner: actor " + actor.ToString(CultureInfo.InvariantCulture)
                                 : "owner: not here";
            }
        }
    }
}
