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
    /// Classifies every remote member of the current room as present, loading or
    /// a ghost: in the room, but without a usable avatar once the grace has run out.
    ///
    /// Drives the admin menu's Ghost section and its host confirmation.
    /// </summary>
    internal static class MemberPresence
    {
        /// <summary>
        /// Tick does its work at most every half second of real time, so a verdict can trail its
        /// grace by up to that much.
        /// </summary>
        private const float TickInterval = 0.5f;

        private static float nextTick;

        /// <summary>A monotonic local clock: Time.time pauses with the game and
        /// DateTime moves when the player does.</summary>
        private static float Now => Time.realtimeSinceStartup;

        internal static int Revision => core.Revision;
        /// <summary>
        /// Outside a room the epoch never counts as stable, whatever the core last saw.
        /// </summary>
        internal static bool EpochStable => Photon.Pun.PhotonNetwork.InRoom && core.EpochStable;

        internal static MemberPresenceState StateOf(int actor)
            => core.StateOf(actor);

        // A moderator may kick only a ghost, unless there is no stable epoch.
        internal static bool LocalMayKickAsModerator(int actor)
            => !EpochStable || StateOf(actor) == MemberPresenceState.Ghost;

        // The host's check allows for clock skew near the ghost edge.
        internal static bool HostAcceptsModeratorKick(int actor)
            => !EpochStable || core.AcceptsModeratorKick(actor, Now);

        /// <summary>Stamps the earliest local join sighting of an actor; no remote
        /// timestamp is ever consulted.</summary>
        internal static void NoteJoined(int actor, float now) => core.NoteJoined(actor, now);

        internal static bool JoinedHere(int actor) => core.JoinedHere(actor);

        /// <summary>Drops one departed actor's record - stale state would otherwise
        /// outlive the player that carried it.</summary>
        internal static void Forget(int actor) => core.Forget(actor);

        /// <summary>Called whenever the room is left: a ghost verdict from one
        /// session must never survive into another.</summary>
        internal static void Clear()
        {
            // With nextTick at 0, the first Tick after rejoining runs at once.
            core.Clear();
            nextTick = 0f;
        }

        internal static void Tick()
        {
            float now = Now;
            if (now < nextTick)
                return;
            nextTick = now + TickInterval;

            Room room = Photon.Pun.PhotonNetwork.CurrentRoom;
            // Outside a room nothing is observed, and the records stay as they are until Clear.
            if (!Photon.Pun.PhotonNetwork.InRoom || room is null)
                return;

            // The combat epoch is the live NetworkManager instance; without it, a
            // director or a running message queue there is no epoch at all.
            NetworkManager manager = NetworkManager.instance;
            GameDirector director = GameDirector.instance;
            // A null epoch marks the core not live, which turns every member without a valid
            // avatar into Loading.
            int? combat = null;
            if (Photon.Pun.PhotonNetwork.IsMessageQueueRunning && manager != null && director != null)
                combat = manager.GetInstanceID();
            // The epoch is observed before any member, so a new instance wipes old proofs before
            // this tick's evidence is applied.
            core.ObserveEpoch(combat, now);

            // Per member, two observations: does that actor own an avatar, and
            // does that avatar validate?
            CollectAvatarEvidence(director);

            // The local actor is added too, so RetainOnly keeps any record NoteJoined made for it.
            liveActors.Clear();
            foreach (Player player in room.Players.Values)
            {
                if (player is null) continue;
                int actor = player.ActorNumber;
                liveActors.Add(actor);
                if (player.IsLocal) continue;   // we are not our own ghost

                // Read before Observe, so the edge checks below compare the old verdict with the
                // new.
                MemberPresenceState before = core.StateOf(actor);

                core.Observe(actor,
                    avatarActors.Contains(actor), validActors.Contains(actor),
                    now);

                MemberPresenceState after = core.StateOf(actor);

                // A join seen here that has just become present gets its notes toast.
                if (after == MemberPresenceState.Present && before != MemberPresenceState.Present
                    && core.JoinedHere(actor))
                {
                    NotesJoinToast.OnPresent(player);
                }

                // Unlike the toast, this fires on every return to Present, not only for joins seen
                // here.
                if (after == MemberPresenceState.Present && before != MemberPresenceState.Present)
                    RecentPlayers.OnPresent(player);

                // Logged once per edge into or out of Ghost.
                bool ghostBefore = before == MemberPresenceState.Ghost;
                bool ghostAfter = after == MemberPresenceState.Ghost;
                if (ghostBefore != ghostAfter)
                    LogGhostEdge(player, after);
            }
            // Runs after the loop has filled liveActors. Any actor no longer in the room loses its
            // record.
            core.RetainOnly(liveActors);
        }

        // Fills the actors owning an avatar and those whose avatar validates.
        private static void CollectAvatarEvidence(GameDirector director)
        {
            avatarActors.Clear();
            validActors.Clear();
            if (director == null || director.PlayerList is null)
                return;

            foreach (PlayerAvatar avatar in director.PlayerList)
            {
                if (avatar == null) continue;
                // Falls back to the component when the cached view is missing.
                PhotonView pv = avatar.photonView != null ? avatar.photonView
                    : avatar.GetComponent<PhotonView>();
                if (pv == null) continue;
                // Only an avatar still owned by the actor that created it counts.
                if (pv.OwnerActorNr != pv.CreatorActorNr) continue;
                int actor = pv.OwnerActorNr;
                // Actor numbers of 0 or below are never counted.
                if (actor <= 0) continue;

                avatarActors.Add(actor);
                if (PlayerValidator.Validate(avatar).IsValid)
                    validActors.Add(actor);
            }
        }

        private static void LogGhostEdge(Player player, MemberPresenceState after)
        {
            string name = MenuUiHelpers.SanitizePlayerName(
                player.NickName, $"Unknown_{player.ActorNumber}");
            if (after == MemberPresenceState.Ghost)
            {
                string why = core.ReasonOf(player.ActorNumber) switch
                {
                    GhostReason.NeverArrived => "never arrived",
                    GhostReason.Unidentified => "unidentified",
                    GhostReason.AvatarLost => "avatar lost",
                    _ => "unknown reason",
                };
                Plugin.Logger.LogInfo(
                    $"Member presence: {name} (actor {player.ActorNumber}) marked ghost ({why})");
                return;
            }

            string now = after == MemberPresenceState.Present ? "present" : "loading";
            Plugin.Logger.LogInfo(
                $"Member presence: {name} (actor {player.ActorNumber}) no longer a ghost (now {now})");
        }

        private static readonly MemberPresenceCore core = new MemberPresenceCore();
        private static readonly HashSet<int> avatarActors = new HashSet<int>();
        private static readonly HashSet<int> validActors = new HashSet<int>();
        private static readonly HashSet<int> liveActors = new HashSet<int>();
    }

    // The presence rule: a valid avatar makes a member PRESENT; without a
    // stable epoch the verdict is LOADING; otherwise missing or invalid
    // evidence becomes GHOST once its settle window has passed, and reads
    // LOADING until then.
    internal enum GhostReason
    {
        None,

        // No avatar evidence across the whole load grace.
        NeverArrived,

        // An avatar is there, but it never validated.
        Unidentified,

        // Was proven present, and the avatar is gone past the settle window.
        AvatarLost,
    }

    internal sealed class MemberPresenceCore
    {
        /// <summary>
        /// For example, an epoch starting at 100 with a join noted at 130 gives a never-arrived
        /// ghost at 190. A join noted at 90 is stale, so the clock runs from 100 and the ghost
        /// comes at 160.
        /// </summary>
        internal const float LoadGraceSeconds = 60f;
        internal const float IdentityGraceSeconds = 10f;
        internal const float ModeratorKickSkewSeconds = 5f;
        internal const float ModeratorKickLoadSkewSeconds = 30f;

        private int? epochId;
        private bool epochLive;
        private float epochStart;

        internal int Revision { get; private set; }
        internal bool EpochStable => epochLive;

        internal void NoteJoined(int actor, float now)
        {
            if (actor <= 0)
                return;
            Record r = GetOrAdd(actor);
            r.JoinedAt ??= now;   // keep the earliest note this session
        }

        internal void ObserveEpoch(int? id, float now)
        {
            // Losing the epoch keeps epochId and epochStart, so the same instance returning does
            // not reset the records.
            if (id is null)
            {
                epochLive = false;
                return;
            }
            epochLive = true;
            if (id == epochId)
                return;

            epochId = id;
            epochStart = now;

            // JoinedAt and the current verdict survive the reset. Only the avatar proofs are
            // dropped.
            foreach (Record r in records.Values)
            {
                // A new combat instance redraws every avatar, so no earlier
                // validity or loss proof carries over into it.
                r.ValidSeen = false;
                r.InvalidSince = null;
                r.LostSince = null;
            }
        }

        /// <summary>
        /// Checks run in a fixed order: a valid avatar, then no epoch, then an invalid avatar, then
        /// a lost one, then never arrived.
        /// </summary>
        internal void Observe(int actor, bool hasAvatar, bool anyValid, float now)
        {
            if (actor <= 0)
                return;
            Record r = GetOrAdd(actor);

            // Only an owner-valid avatar ends the investigation.
            if (anyValid)
            {
                r.ValidSeen = true;
                r.InvalidSince = null;
                r.LostSince = null;
                Settle(r, MemberPresenceState.Present, GhostReason.None, float.NaN,
                    0f, now, false);
                return;
            }

            if (!epochLive)
            {
                // No epoch means there is no avatar claim to classify; that is not
                // proof the player is absent.
                Settle(r, MemberPresenceState.Loading, GhostReason.None, float.NaN,
                    0f, now, false);
                return;
            }

            if (hasAvatar)
            {
                // An avatar that does not validate gets the identity grace.
                r.LostSince = null;
                // The ??= keeps the first invalid sighting, so repeated ticks do not restart the
                // identity grace.
                r.InvalidSince ??= now;
                Settle(r, MemberPresenceState.Ghost, GhostReason.Unidentified,
                    r.InvalidSince.Value, IdentityGraceSeconds, now, false);
                return;
            }

            // Every new epoch resets ValidSeen, so only a loss within this epoch reads as
            // AvatarLost.
            if (r.ValidSeen)
            {
                // The avatar was valid earlier in this epoch and is now gone: the
                // clock starts at the first observation showing it missing.
                r.InvalidSince = null;
                r.LostSince ??= now;
                Settle(r, MemberPresenceState.Ghost, GhostReason.AvatarLost,
                    r.LostSince.Value, IdentityGraceSeconds, now);
                return;
            }

            r.InvalidSince = null;
            r.LostSince = null;
            float? joined = r.JoinedAt;
            // No note, or a note from before this epoch, is not an arrival in it.
            bool noteIsStale = !(joined >= epochStart);
            float clockStart = noteIsStale ? epochStart : joined.Value;
            Settle(r, MemberPresenceState.Ghost, GhostReason.NeverArrived, clockStart,
                LoadGraceSeconds, now, noteIsStale);
        }

        // Until the clock elapses the row reads as Loading instead. Only a verdict
        // change advances the revision, so steady redraws stay quiet.
        private void Settle(Record r, MemberPresenceState verdict, GhostReason reason,
            float clockStart, float grace, float now, bool clockOnEpochStart = false)
        {
            r.ClockStart = clockStart;
            r.ClockGrace = grace;
            r.ClockOnEpochStart = clockOnEpochStart;
            var state = verdict;
            // A NaN clock applies the verdict at once. Otherwise the ghost verdict waits out the
            // grace: an Unidentified clock started at 20 reads Loading at 29.9 and Ghost from 30.
            if (!float.IsNaN(clockStart) && Elapsed(clockStart, now) < grace)
            {
                state = MemberPresenceState.Loading;
                reason = GhostReason.None;
            }
            // The clock fields above are always rewritten. Only a verdict or reason change bumps
            // the revision.
            if (state == r.State && reason == r.Reason)
                return;
            r.State = state;
            r.Reason = reason;
            Revision++;
        }

        // Clamped at zero rather than trusting the clock never to step back.
        private static float Elapsed(float since, float now) => Math.Max(0f, now - since);

        /// <summary>A player with no record is Loading, not Ghost: the categories
        /// fail open in the same direction as the kick itself.</summary>
        internal MemberPresenceState StateOf(int actor)
            => records.TryGetValue(actor, out Record r)
                ? r.State : MemberPresenceState.Loading;

        /// <summary>True only when a join edge was observed locally this session -
        /// the one condition under which "joined a moment ago" can be claimed.</summary>
        internal bool JoinedHere(int actor)
            => records.TryGetValue(actor, out Record r) && r.JoinedAt is not null;

        /// <summary>How much longer this player counts as not yet a ghost: 0 for a
        /// Ghost, infinite for an actor never observed or one whose clock is not
        /// running.</summary>
        internal float SecondsUntilGhost(int actor, float now)
        {
            if (!records.TryGetValue(actor, out Record r))
                return float.PositiveInfinity;
            if (r.State == MemberPresenceState.Ghost)
                return 0f;
            // Present and Loading without a clock store NaN and so never count down.
            if (float.IsNaN(r.ClockStart))
                return float.PositiveInfinity;
            return Math.Max(0f, r.ClockGrace - Elapsed(r.ClockStart, now));
        }

        /// <summary>How far before SecondsUntilGhost reaches zero the host itself
        /// still accepts a moderator kick of this player: five seconds normally,
        /// thirty when the load clock started at the epoch rather than at a seen
        /// join.</summary>
        internal float ModeratorKickAllowance(int actor)
            => records.TryGetValue(actor, out Record r) && r.ClockOnEpochStart
                ? ModeratorKickLoadSkewSeconds
                : ModeratorKickSkewSeconds;

        /// <summary>
        /// For example, an Unidentified clock started at 20 with 10 seconds' grace leaves 4 seconds
        /// at 26. That is within the 5-second allowance, so the kick is accepted. A Present member
        /// has no clock and is never accepted while the epoch is live.
        /// </summary>
        internal bool AcceptsModeratorKick(int actor, float now)
            => !epochLive
                || StateOf(actor) == MemberPresenceState.Ghost
                || SecondsUntilGhost(actor, now)
                    <= ModeratorKickAllowance(actor);

        /// <summary>Forget every actor not in <paramref name="live"/> - called once
        /// a tick, after the presence refresh.</summary>
        internal void RetainOnly(ICollection<int> live)
        {
            // Keys are gathered first because removing from the dictionary while enumerating it
            // throws.
            dropScratch.Clear();
            foreach (int actor in records.Keys)
            {
                if (!live.Contains(actor))
                    dropScratch.Add(actor);
            }
            if (dropScratch.Count == 0)
                return;
            foreach (int actor in dropScratch)
                records.Remove(actor);
            dropScratch.Clear();
            // One revision bump per tick, however many records were dropped.
            Revision++;
        }

        internal void Forget(int actor)
        {
            if (records.Remove(actor))
                Revision++;
        }

        internal void Clear()
        {
            // The epoch is reset even with no records. The revision moves only if records existed.
            epochId = null;
            epochLive = false;
            epochStart = 0f;
            if (records.Count == 0)
                return;
            records.Clear();
            Revision++;
        }

        internal GhostReason ReasonOf(int actor)
            => records.TryGetValue(actor, out Record r) ? r.Reason : GhostReason.None;

        private Record GetOrAdd(int actor)
        {
            if (!records.TryGetValue(actor, out Record r))
            {
                r = new Record();
                records[actor] = r;
            }
            return r;
        }

        private readonly Dictionary<int, Record> records = new();
        private readonly List<int> dropScratch = new();

        private sealed class Record
        {
            internal float? JoinedAt;
            internal bool ValidSeen;
            internal float? InvalidSince;
            internal float? LostSince;
            internal GhostReason Reason;
            internal float ClockGrace;
            internal bool ClockOnEpochStart;
            internal MemberPresenceState State = MemberPresenceState.Loading;
            /// <summary>
            /// NaN means no clock runs until a Settle sets one.
            /// </summary>
            internal float ClockStart = float.NaN;
        }
    }
}
