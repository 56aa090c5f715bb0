/*
 * Feeds one shared MemberPresenceCore with evidence from the Photon room and the game's avatar
 * list, and answers presence and kick questions from it. Tick runs at most once per half second.
 * It derives an epoch id from the NetworkManager instance and gathers which actors own an avatar
 * and which own a valid one. It then observes each remote player, and on state transitions it
 * fires the join toast, the recent-player note and the ghost log. Afterwards the core drops
 * records for actors no longer in the room, and Clear resets both the core and the throttle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using UnityEngine;

namespace SharePermissions.Players
{
    // Member presence evidence: which actor numbers own a live avatar here and
    // which of those avatars are valid. The scan runs at the top of every
    // moderator sweep.
    internal static class MemberPresence
    {
        /// <summary>
        /// Unscaled real time since startup, so settle clocks keep counting while game time is
        /// paused or scaled.
        /// </summary>
        private static float Now => UnityEngine.Time.realtimeSinceStartup;

        // Bumped whenever a judged verdict changes or records come and go.
        internal static int Revision => core.Revision;

        // The epoch is the host's NetworkManager instance; without one (or
        // outside a room) nothing is stable.
        internal static bool EpochStable => PhotonNetwork.InRoom && core.EpochStable;

        internal static MemberPresenceState StateOf(int actor)
        {
            // Actors with no record read Loading.
            return core.StateOf(actor);
        }

        // Local moderator tooling is optimistic: with no stable epoch it
        // accepts, otherwise only Ghost members may be kicked.
        internal static bool LocalMayKickAsModerator(int actor)
        {
            return !EpochStable || StateOf(actor) == MemberPresenceState.Ghost;
        }

        internal static bool HostAcceptsModeratorKick(int actor)
        {
            // Unlike the local check, the core also accepts members close to going Ghost: with 3 s
            // left on a 10 s identity window against the 5 s allowance, the kick is accepted.
            return !EpochStable || core.AcceptsModeratorKick(actor, Now);
        }

        internal static void NoteJoined(int actor, float now)
        {
            // Only the first stamp sticks, and actors of zero or below are ignored by the core.
            core.NoteJoined(actor, now);
        }

        internal static bool JoinedHere(int actor)
        {
            return core.JoinedHere(actor);
        }

        internal static void Forget(int actor)
        {
            // Dropping a record bumps Revision, and the actor's next observation starts fresh in
            // Loading with no join stamp.
            core.Forget(actor);
        }

        internal static void Clear()
        {
            core.Clear();
            // Zeroing the throttle lets the very next Tick scan instead of waiting out the old
            // window.
            nextTick = 0f;
        }

        // Called at the top of every moderator sweep, but rate-limited to its
        // own ~2 Hz cadence.
        private const float TickInterval = 0.5f;

        private static float nextTick;

        internal static void Tick()
        {
            float now = Now;
            if (now < nextTick)
            {
                return;
            }
            // The deadline is set before the room checks, so an out-of-room call still uses up the
            // slot.
            nextTick = now + TickInterval;

            Room room = PhotonNetwork.CurrentRoom;
            if (!PhotonNetwork.InRoom || room == null)
            {
                return;
            }

            NetworkManager manager = NetworkManager.instance;
            GameDirector director = GameDirector.instance;
            // The epoch is null while the message queue is paused or either singleton is missing;
            // members without a valid avatar then read Loading. A new NetworkManager instance id
            // restarts every record's proof clocks.
            int? epoch = PhotonNetwork.IsMessageQueueRunning && manager != null && director != null
                ? (int?)manager.GetInstanceID()
                : null;
            core.ObserveEpoch(epoch, now);

            // Must run before the player loop, which reads the avatar sets filled here.
            CollectAvatarEvidence(director);

            liveActors.Clear();
            foreach (Player player in room.Players.Values)
            {
                if (player == null)
                {
                    continue;
                }
                int actor = player.ActorNumber;
                // The local player counts as live even though it is never observed, so RetainOnly
                // keeps its record.
                liveActors.Add(actor);

                if (player.IsLocal)
                {
                    continue;
                }

                // Comparing before and after catches edges only, so a member that stays Present
                // fires nothing on later ticks.
                MemberPresenceState before = core.StateOf(actor);
                core.Observe(actor, avatarActors.Contains(actor), validActors.Contains(actor), now);
                MemberPresenceState after = core.StateOf(actor);

                // The join toast only for members whose join was stamped here.
                if (after == MemberPresenceState.Present
                    && before != MemberPresenceState.Present
                    && core.JoinedHere(actor))
                {
                    UI.NotesJoinToast.OnPresent(player);
                }

                // Unlike the toast, this fires for every member reaching Present, including those
                // with no join stamp.
                if (after == MemberPresenceState.Present && before != MemberPresenceState.Present)
                {
                    RecentPlayers.OnPresent(player);
                }

                // Only moves into or out of Ghost are logged; a move between Loading and Present
                // stays silent.
                if ((before == MemberPresenceState.Ghost) != (after == MemberPresenceState.Ghost))
                {
                    LogGhostEdge(player, after);
                }
            }

            // Runs after the loop so that records of actors who left are dropped, with one
            // Revision bump.
            core.RetainOnly(liveActors);
        }

        private static readonly MemberPresenceCore core = new MemberPresenceCore();

        /// <summary>
        /// These sets are cleared and refilled each tick, and their contents hold only for the
        /// current Tick.
        /// </summary>
        private static readonly HashSet<int> avatarActors = new HashSet<int>();
        private static readonly HashSet<int> validActors = new HashSet<int>();
        private static readonly HashSet<int> liveActors = new HashSet<int>();

        // A live avatar needs its view and a positive owner agreeing with the
        // creator.
        private static void CollectAvatarEvidence(GameDirector director)
        {
            avatarActors.Clear();
            validActors.Clear();

            if (director == null || director.PlayerList == null)
            {
                return;
            }

            foreach (PlayerAvatar playerAvatar in director.PlayerList)
            {
                if (playerAvatar == null)
                {
                    continue;
                }

                // Falls back to GetComponent when the cached photonView field is null.
                PhotonView view = playerAvatar.photonView != null
                    ? playerAvatar.photonView
                    : playerAvatar.GetComponent<PhotonView>();
                // A view whose owner differs from its creator is skipped, so it gives no evidence
                // for either actor.
                if (view == null || view.OwnerActorNr != view.CreatorActorNr)
                {
                    continue;
                }

                int actor = view.OwnerActorNr;
                // Owner numbers of zero or below name no member.
                if (actor <= 0)
                {
                    continue;
                }
                avatarActors.Add(actor);

                // An actor found here but not validated counts as having an avatar with none
                // valid, which settles toward Unidentified.
                if (PlayerValidator.Validate(playerAvatar).IsValid)
                {
                    validActors.Add(actor);
                }
            }
        }

        private static void LogGhostEdge(Player player, MemberPresenceState after)
        {
            // The nickname is sanitized, with an actor-based fallback, before it reaches the log.
            string name = UI.MenuUiHelpers.SanitizePlayerName(player.NickName, $"Unknown_{player.ActorNumber}");
            if (after == MemberPresenceState.Ghost)
            {
                string reason = core.ReasonOf(player.ActorNumber) switch
                {
                    GhostReason.NeverArrived => "never arrived",
                    GhostReason.Unidentified => "unidentified",
                    GhostReason.AvatarLost => "avatar lost",
                    _ => "unknown reason",
                };
                Plugin.Logger.LogInfo($"Member presence: {name} (actor {player.ActorNumber}) marked ghost ({reason})");
            }
            else
            {
                // Name the edge by where it lands.
                string verdict = after == MemberPresenceState.Present ? "present" : "loading";
                Plugin.Logger.LogInfo($"Member presence: {name} (actor {player.ActorNumber}) no longer a ghost (now {verdict})");
            }
        }
    }
}
