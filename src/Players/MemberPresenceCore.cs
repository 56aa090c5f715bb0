using System;
using System.Collections.Generic;

namespace SharePermissions.Players
{
    internal sealed class MemberPresenceCore
    {
        // Settle windows: LoadGraceSeconds for a member that never arrived,
        // IdentityGraceSeconds for invalid or lost avatars.
        internal const float LoadGraceSeconds = 60f;

        internal const float IdentityGraceSeconds = 10f;

        internal const float ModeratorKickSkewSeconds = 5f;

        private sealed class Record
        {
            internal float? JoinedAt;

            internal bool ValidSeen;

            internal float? InvalidSince;

            internal float? LostSince;

            internal GhostReason Reason;

            // The settle window ClockStart + ClockGrace applies.
            internal float ClockGrace;

            internal MemberPresenceState State = MemberPresenceState.Loading;

            internal float ClockStart = float.NaN;

            // True when the settle clock started at the epoch start rather than
            // at the member's own join.
            internal bool ClockOnEpochStart;
        }

        private readonly Dictionary<int, Record> records = new Dictionary<int, Record>();

        private int? epochId;

        private bool epochLive;

        private float epochStart;

        // Bumped where records' judged fields (State / Reason) change and where
        // records are dropped.
        internal int Revision { get; private set; }

        private readonly List<int> dropScratch = new List<int>();

        internal bool EpochStable => epochLive;

        // Stamped at first sight, never overwritten.
        internal void NoteJoined(int actor, float now)
        {
            if (actor <= 0) return;
            Record record = GetOrAdd(actor);
            // Only the first stamp counts, so a repeated join notice cannot restart the
            // NeverArrived clock.
            record.JoinedAt ??= now;
        }

        internal void ObserveEpoch(int? id, float now)
        {
            if (id == null)
            {
                epochLive = false;
                return;
            }
            epochLive = true;
            // The same epoch seen again keeps the clocks; only a changed id restarts them.
            if (id == epochId)
            {
                return;
            }

            epochId = id;
            // A new epoch moves the NeverArrived baseline, so members who joined earlier get a
            // fresh load grace from here.
            epochStart = now;

            // Restart every record's proof clocks on the new epoch.
            foreach (Record record in records.Values)
            {
                record.ValidSeen = false;
                record.InvalidSince = null;
                record.LostSince = null;
            }
        }

        // One sweep's evidence:
        // - a valid avatar promotes to PRESENT in any state;
        // - no stable epoch reads LOADING;
        // - an avatar that is not valid settles as Unidentified;
        // - a once-valid avatar that is gone settles as AvatarLost;
        // - no avatar evidence at all settles as NeverArrived.
        internal void Observe(int actor, bool hasAvatar, bool anyValid, float now)
        {
            if (actor <= 0) return;
            Record record = GetOrAdd(actor);

            if (anyValid)
            {
                record.ValidSeen = true;
                record.InvalidSince = null;
                record.LostSince = null;
                Settle(record, MemberPresenceState.Present, GhostReason.None, float.NaN, 0f, now);
                return;
            }

            if (!epochLive)
            {
                Settle(record, MemberPresenceState.Loading, GhostReason.None, float.NaN, 0f, now);
                return;
            }

            if (hasAvatar)
            {
                record.LostSince = null;
                // The clock starts at the first invalid sighting and keeps running while the
                // avatar stays invalid.
                record.InvalidSince ??= now;
                Settle(record, MemberPresenceState.Ghost, GhostReason.Unidentified, record.InvalidSince.Value, IdentityGraceSeconds, now);
            }
            else if (record.ValidSeen)
            {
                record.InvalidSince = null;
                // The lost clock runs from the first sweep the once-valid avatar is missing; a
                // returning valid avatar clears it.
                record.LostSince ??= now;
                Settle(record, MemberPresenceState.Ghost, GhostReason.AvatarLost, record.LostSince.Value, IdentityGraceSeconds, now);
            }
            else
            {
                record.InvalidSince = null;
                record.LostSince = null;
                // With no join stamp the join counts as -infinity, so the clock always starts at
                // the epoch start.
                float joined = record.JoinedAt ?? float.NegativeInfinity;
                bool fresh = joined >= epochStart;
                // Example: epoch at 100 s, joined at 130 s gives a clock from 130 s, Ghost at 190
                // s; joined at 40 s gives a clock from 100 s, Ghost at 160 s.
                float view = fresh ? joined : epochStart;

                Settle(record, MemberPresenceState.Ghost, GhostReason.NeverArrived, view, LoadGraceSeconds, now, clockOnEpochStart: !fresh);
            }
        }

        private void Settle(Record record, MemberPresenceState verdict, GhostReason reason, float clockStart, float grace, float now, bool clockOnEpochStart = false)
        {
            record.ClockStart = clockStart;
            record.ClockGrace = grace;
            record.ClockOnEpochStart = clockOnEpochStart;

            // The settle window: until the grace has elapsed the verdict reads
            // LOADING.
            MemberPresenceState result = verdict;
            // NaN means no settle clock, so Present and Loading verdicts apply at once.
            if (!float.IsNaN(clockStart) && Elapsed(clockStart, now) < grace)
            {
                result = MemberPresenceState.Loading;
                reason = GhostReason.None;
            }

            // Revision bumps only on a real change of State or Reason, never on clock updates
            // alone.
            if (result == record.State && reason == record.Reason)
            {
                return;
            }

            record.State = result;
            record.Reason = reason;
            Revision++;
        }

        // Clamped so elapsed time never reads negative.
        private static float Elapsed(float since, float now)
        {
            return Math.Max(0f, now - since);
        }

        internal MemberPresenceState StateOf(int actor)
        {
            // An unknown actor reads Loading, never Ghost, until evidence has been judged.
            return records.TryGetValue(actor, out Record record) ? record.State : MemberPresenceState.Loading;
        }

        // True once a join was stamped for this actor here.
        internal bool JoinedHere(int actor)
        {
            return records.TryGetValue(actor, out Record record) && record.JoinedAt != null;
        }

        internal GhostReason ReasonOf(int actor)
        {
            return records.TryGetValue(actor, out Record record) ? record.Reason : GhostReason.None;
        }

        // Seconds until the record settles Ghost if its evidence never
        // returns: 0 once already Ghost, and infinity when no settle clock
        // runs.
        internal float SecondsUntilGhost(int actor, float now)
        {
            if (!records.TryGetValue(actor, out Record record))
            {
                return float.PositiveInfinity;
            }
            if (record.State == MemberPresenceState.Ghost)
            {
                return 0f;
            }
            if (float.IsNaN(record.ClockStart))
            {
                return float.PositiveInfinity;
            }
            // Example: clock at 100 s, grace 10 s, now 107 s gives 3 s left.
            return Math.Max(0f, record.ClockGrace - Elapsed(record.ClockStart, now));
        }

        // The moderator kick's seconds of clock-skew allowance: 5 s normally,
        // widened to 30 s when the settle clock started at the epoch start.
        internal const float ModeratorKickLoadSkewSeconds = 30f;

        internal float ModeratorKickAllowance(int actor)
        {
            return records.TryGetValue(actor, out Record record) && record.ClockOnEpochStart
                ? ModeratorKickLoadSkewSeconds
                : 5f;
        }

        // A moderator may kick members that are Ghost, or close enough to
        // becoming Ghost within the allowance above.
        internal bool AcceptsModeratorKick(int actor, float now)
        {
            // Example: a Loading member 4 s from Ghost is accepted under the 5 s allowance; one
            // whose clock started at epoch start is accepted up to 30 s early.
            return !epochLive
                || StateOf(actor) == MemberPresenceState.Ghost
                || SecondsUntilGhost(actor, now) <= ModeratorKickAllowance(actor);
        }

        // Drops every record whose actor is no longer in the room.
        internal void RetainOnly(ICollection<int> live)
        {
            dropScratch.Clear();
            // Collected first, then removed, because removing while enumerating Keys would throw.
            foreach (int actor in records.Keys)
            {
                if (!live.Contains(actor))
                {
                    dropScratch.Add(actor);
                }
            }
            if (dropScratch.Count == 0)
            {
                return;
            }
            foreach (int actor in dropScratch)
            {
                records.Remove(actor);
            }
            dropScratch.Clear();
            Revision++;
        }

        internal void Forget(int actor)
        {
            if (records.Remove(actor))
            {
                Revision++;
            }
        }

        // Leaving the room wipes everything and restarts the epoch baseline.
        internal void Clear()
        {
            epochId = null;
            epochLive = false;
            epochStart = 0f;

            if (records.Count > 0)
            {
                records.Clear();
                Revision++;
            }
        }

        private Record GetOrAdd(int actor)
        {
            if (!records.TryGetValue(actor, out Record record))
            {
                record = new Record();
                records[actor] = record;
            }
            return record;
        }
    }
}
