/*
 * Tracks the server's single pending one-on-one invite and the rules around opening one. The rules
 * are a per-requester request gap, a cancel-echo gap, and holds on each ordered requester/target
 * pair after a decline or an unanswered invite. TryOpen creates the invite with a fresh id;
 * TryAccept and Decline need that id and the target as sender; CancelByRequester, Expire,
 * ResolveBySeat and ForgetActor dissolve it. A separate limited-call record is started unbound by
 * BeginLimited, attached to an epoch by BindLimitEpoch, moved by RebindLimitEpoch, and ended by
 * EndLimited, which stamps a per-caller cooldown. All state is static, times are seconds passed in
 * by the caller, and Reset wipes everything.
 */
using System;
using System.Collections.Generic;

namespace SharePermissions.Players
{
    /// <summary>
    /// Server-side book of one-on-one call invites: at most one pending invite,
    /// per-requester request cooldowns, per-pair holds after a decline or an
    /// unanswered invite, and the time limit of the current limited call.
    /// </summary>
    internal static class Voice1on1Invites
    {
        /// <summary>
        /// Lifetime of a pending invite: TryOpen sets ExpiresAt to now + 30.
        /// </summary>
        internal const float InviteSeconds = 30f;
        internal const float RequestCooldownSeconds = 5f;
        /// <summary>
        /// HoldPair uses this length for both decline holds and no-answer holds.
        /// </summary>
        internal const float DeclineCooldownSeconds = 30f;
        /// <summary>
        /// Minimum gap between two passing AllowCancelEcho calls for the same actor.
        /// </summary>
        internal const float CancelEchoSeconds = 1f;

        /// <summary>
        /// 0 means no limit record; BeginLimited only stores positive callers.
        /// </summary>
        internal static int LimitedCaller { get; private set; }
        /// <summary>
        /// 0 means the limit has no deadline, so LimitExpired stays false.
        /// </summary>
        internal static float LimitEndsAt { get; private set; }
        internal static float LimitCooldownSeconds { get; private set; }
        /// <summary>Adoption epoch the limit is bound to; 0 until the matching
        /// epoch is known.</summary>
        internal static int LimitEpoch { get; private set; }

        /// <summary>A limited call has started but its epoch has not been bound
        /// yet.</summary>
        internal static bool LimitAwaitingBind => LimitedCaller != 0 && LimitEpoch == 0;

        internal static bool Pending { get; private set; }
        internal static int PendingId { get; private set; }
        internal static int Requester { get; private set; }
        internal static int Target { get; private set; }
        internal static float ExpiresAt { get; private set; }
        /// <summary>The requester asked to join a live call rather than start
        /// a new one.</summary>
        internal static bool PendingJoin { get; private set; }

        /// <summary>
        /// Only passing calls stamp this, so a refused attempt does not push the next allowed time
        /// further out.
        /// </summary>
        private static readonly Dictionary<int, float> lastRequestAt = new Dictionary<int, float>();
        // value = hold end-time + reason (no answer vs. decline)
        private static readonly Dictionary<long, (float end, bool noAnswer)> pairHolds =
            new Dictionary<long, (float, bool)>();
        /// <summary>
        /// Last passing cancel echo per actor, with the same stamping rule as lastRequestAt.
        /// </summary>
        private static readonly Dictionary<int, float> lastCancelEchoAt = new Dictionary<int, float>();
        /// <summary>
        /// Per-caller end time of the post-call cooldown; expired entries stay until
        /// CooldownRemaining or ForgetActor removes them.
        /// </summary>
        private static readonly Dictionary<int, float> cooldownUntil = new Dictionary<int, float>();
        /// <summary>
        /// Starts at 1, so the id 0 that refusals return never names a real invite.
        /// </summary>
        private static int nextId = 1;

        /// <summary>
        /// Requester goes in the high 32 bits and target in the low 32 as unsigned, so the key is
        /// ordered: (3, 7) gives 12884901895, while (7, 3) gives a different key.
        /// </summary>
        private static long PairKey(int requester, int target) =>
            ((long)requester << 32) | (uint)target;

        /// <summary>
        /// Example: a pass at 10 stamps 10; a call at 14 is refused (4 &lt; 5); a call at 15 passes
        /// and restamps.
        /// </summary>
        internal static bool AllowRequest(int requester, float now)
        {
            if (lastRequestAt.TryGetValue(requester, out float at) && now - at < RequestCooldownSeconds)
                return false;
            lastRequestAt[requester] = now;
            return true;
        }

        internal static Voice1on1Refusal TryOpen(
            int requester, int target, float now, out int id, bool join = false)
        {
            id = 0;
            // Ids must be positive and distinct before any other check.
            if (requester <= 0 || target <= 0 || requester == target) return Voice1on1Refusal.Invalid;
            // Only one invite can be pending at a time, for any pair, so a second one gets Busy.
            if (Pending) return Voice1on1Refusal.Busy;
            // A hold on A→B does not block B→A; expired holds are ignored here but not removed.
            if (pairHolds.TryGetValue(PairKey(requester, target), out var hold) && now < hold.end)
                return hold.noAnswer ? Voice1on1Refusal.NoAnswerCooldown : Voice1on1Refusal.DeclineCooldown;

            // The id counter advances only when an invite actually opens.
            Pending = true;
            id = nextId++;
            PendingId = id;
            Requester = requester;
            Target = target;
            ExpiresAt = now + InviteSeconds;
            PendingJoin = join;
            return Voice1on1Refusal.None;
        }

        /// <summary>
        /// Only the target can accept, and only with the current id, so an accept for an earlier
        /// invite fails; acceptance stamps no hold.
        /// </summary>
        internal static bool TryAccept(int id, int sender, out int requester, out int target)
        {
            requester = target = 0;
            if (!Matches(id, sender)) return false;
            requester = Requester; target = Target;
            Clear();
            return true;
        }

        internal static bool Decline(int id, int sender, float now, out int requester)
        {
            requester = 0;
            if (!Matches(id, sender)) return false;
            requester = Requester;
            // Stamps a decline hold so a new TryOpen for the same ordered pair returns
            // DeclineCooldown for 30 s.
            HoldPair(Requester, Target, now, noAnswer: false);
            Clear();
            return true;
        }

        /// <summary>
        /// Only the requester can cancel; stampHold decides whether the cancel counts as an
        /// unanswered invite and blocks the pair.
        /// </summary>
        internal static bool CancelByRequester(int sender, float now, bool stampHold, out int id, out int target)
        {
            id = target = 0;
            if (!Pending || sender != Requester) return false;
            id = PendingId; target = Target;
            if (stampHold) HoldPair(Requester, Target, now, noAnswer: true);
            Clear();
            return true;
        }

        internal static bool Expire(float now, bool stampHold, out int requester, out int target)
        {
            requester = target = 0;
            // Polled: an invite opened at 100 is not expired at 129.9 but is at 130.
            if (!Pending || now < ExpiresAt) return false;
            requester = Requester; target = Target;
            if (stampHold) HoldPair(Requester, Target, now, noAnswer: true);
            Clear();
            return true;
        }

        /// <summary>A call for this exact ordered pair resolved: the pending
        /// invite for it dissolves.</summary>
        internal static bool ResolveBySeat(int requester, int target)
        {
            // Matches the ordered pair only and stamps no hold.
            if (!Pending || Requester != requester || Target != target) return false;
            Clear();
            return true;
        }

        internal static bool AllowCancelEcho(int actor, float now)
        {
            if (lastCancelEchoAt.TryGetValue(actor, out float at) && now - at < CancelEchoSeconds)
                return false;
            lastCancelEchoAt[actor] = now;
            return true;
        }

        /// <summary>
        /// Requires a pending invite, its current id, and the target as sender.
        /// </summary>
        private static bool Matches(int id, int sender) => Pending && id == PendingId && sender == Target;

        /// <summary>
        /// Overwrites any existing hold for the pair, restarting the 30 s from now.
        /// </summary>
        private static void HoldPair(int requester, int target, float now, bool noAnswer)
            => pairHolds[PairKey(requester, target)] = (now + DeclineCooldownSeconds, noAnswer);

        internal static void BeginLimited(int caller, float now, float maxSeconds, float cooldownSeconds)
        {
            // An existing limit is ended first, so its caller still gets a cooldown; with caller
            // <= 0 the call then just ends that limit.
            if (LimitedCaller != 0) EndLimited(now);
            if (caller <= 0) return;
            LimitedCaller = caller;
            // A non-positive maxSeconds means no deadline.
            LimitEndsAt = maxSeconds > 0f ? now + maxSeconds : 0f;
            LimitCooldownSeconds = cooldownSeconds > 0f ? cooldownSeconds : 0f;
            // The limit stays in the awaiting-bind state until BindLimitEpoch supplies a positive
            // epoch.
            LimitEpoch = 0; // bound later through BindLimitEpoch
        }

        /// <summary>Binds an unbound limit to its adoption epoch.</summary>
        internal static void BindLimitEpoch(int epoch)
        {
            // Binds only once; later calls are ignored, and moving a bound limit goes through
            // RebindLimitEpoch.
            if (LimitAwaitingBind && epoch > 0) LimitEpoch = epoch;
        }

        /// <summary>Drops the limit record without stamping a cooldown.</summary>
        internal static void AbortLimited()
        {
            // Unlike EndLimited, the caller gets no cooldown.
            ClearLimitRecord();
        }

        /// <summary>The committed call's epoch changed: the limit follows it to
        /// the new epoch.</summary>
        internal static void RebindLimitEpoch(int fromEpoch, int toEpoch)
        {
            // Moves the limit only from the exact epoch it holds, so an unbound limit (epoch 0) is
            // never rebound.
            if (LimitedCaller == 0 || fromEpoch == 0 || LimitEpoch != fromEpoch || toEpoch <= 0) return;
            LimitEpoch = toEpoch;
        }

        internal static void EndLimited(float now)
        {
            if (LimitedCaller == 0) return;
            // Replaces any earlier cooldown end for this caller.
            if (LimitCooldownSeconds > 0f) cooldownUntil[LimitedCaller] = now + LimitCooldownSeconds;
            ClearLimitRecord();
        }

        /// <summary>
        /// A limit that is still awaiting its bind never matches a channel.
        /// </summary>
        internal static bool LimitMatches(bool channelActive, int channelEpoch)
            => LimitedCaller != 0 && LimitEpoch != 0 && channelActive && channelEpoch == LimitEpoch;

        internal static bool LimitExpired(float now) => LimitEndsAt > 0f && now >= LimitEndsAt;

        internal static int LimitRemainingSeconds(float now) => SecondsUntil(LimitEndsAt, now);

        /// <summary>Remaining whole seconds, rounded up; 0 once the deadline
        /// has passed or when there is none, never negative.</summary>
        internal static int SecondsUntil(float deadline, float now)
        {
            // Example: deadline 130, now 128.2 leaves 1.8, which gives 2; now 129.99 gives 1.
            if (deadline <= 0f) return 0;
            float left = deadline - now;
            if (left <= 0f) return 0;
            int ceil = (int)Math.Ceiling(left);
            return ceil < 1 ? 1 : ceil;
        }

        /// <summary>
        /// Prunes the entry once its cooldown reaches 0.
        /// </summary>
        internal static int CooldownRemaining(int actor, float now)
        {
            if (!cooldownUntil.TryGetValue(actor, out float at)) return 0;
            int left = SecondsUntil(at, now);
            if (left == 0) cooldownUntil.Remove(actor);
            return left;
        }

        /// <summary>Live cooldowns (seconds remaining), sorted by actor.</summary>
        internal static List<(int actor, int seconds)> CooldownSnapshot(float now)
        {
            // Prunes nothing; expired entries are skipped.
            var snapshot = new List<(int actor, int seconds)>(cooldownUntil.Count);
            foreach (var pair in cooldownUntil)
            {
                int left = SecondsUntil(pair.Value, now);
                if (left > 0) snapshot.Add((pair.Key, left));
            }
            // Sorting by actor gives a stable order regardless of dictionary order.
            snapshot.Sort((a, b) => a.actor.CompareTo(b.actor));
            return snapshot;
        }

        private static void ClearLimitRecord()
        {
            LimitedCaller = 0; LimitEndsAt = 0f; LimitCooldownSeconds = 0f; LimitEpoch = 0;
        }

        /// <summary>
        /// Clears only the pending invite; request stamps, holds, cooldowns and the limit record
        /// stay.
        /// </summary>
        internal static void Clear()
        {
            Pending = false;
            PendingId = 0; Requester = 0; Target = 0; ExpiresAt = 0f;
            PendingJoin = false;
        }

        /// <summary>Full reset of all invite state.</summary>
        internal static void Reset()
        {
            Clear();
            lastRequestAt.Clear();
            pairHolds.Clear();
            lastCancelEchoAt.Clear();
            ClearLimitRecord();
            cooldownUntil.Clear();
            // Invite ids start again at 1 after a reset.
            nextId = 1;
        }

        /// <summary>An actor left: forget everything keyed to it (request
        /// cooldown, pair holds, cancel echo, limit) and dissolve a pending
        /// invite that names it. Reports the dissolved invite.</summary>
        internal static bool ForgetActor(int actor, out int requester, out int target, out int id)
        {
            requester = target = 0;
            id = 0;
            lastRequestAt.Remove(actor);
            lastCancelEchoAt.Remove(actor);
            cooldownUntil.Remove(actor);
            // The actor != 0 check keeps a call with actor 0 from matching the 0 that means no
            // limit.
            if (actor != 0 && LimitedCaller == actor) ClearLimitRecord();
            // Keys are collected first because removing from pairHolds while enumerating its Keys
            // would throw.
            List<long> dead = null;
            foreach (long key in pairHolds.Keys)
            {
                // Reverses PairKey: the high half is the requester, and the low half cast to int
                // restores the target.
                int holder = (int)(key >> 32);
                int holdee = (int)(key & 0xFFFFFFFFL);
                if (holder == actor || holdee == actor)
                    (dead ?? (dead = new List<long>())).Add(key);
            }
            if (dead != null) foreach (long key in dead) pairHolds.Remove(key);
            // Reports true only when the pending invite names the actor on either side.
            if (!Pending || (Requester != actor && Target != actor)) return false;
            requester = Requester; target = Target; id = PendingId;
            Clear();
            return true;
        }
    }

    /// <summary>Wire words for the one-on-one status row.</summary>
    internal static class Voice1on1States
    {
        /// <summary>
        /// Compared with ==, which on strings is an exact, case-sensitive ordinal match.
        /// </summary>
        internal const string Pending = "pending";
        internal const string Declined = "declined";
        internal const string Expired = "expired";
        internal const string Busy = "busy";
        internal const string Unsupported = "unsupported";
        internal const string Cancelled = "cancelled";
        internal const string Cooldown = "cooldown";
        internal const string Closed = "closed";

        /// <summary>
        /// Null or any unlisted word is unknown.
        /// </summary>
        internal static bool IsKnown(string state) =>
            state == Pending || state == Declined || state == Expired || state == Busy
            || state == Unsupported || state == Cancelled || state == Cooldown || state == Closed;
    }
}
