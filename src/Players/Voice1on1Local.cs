using System;
using System.Collections.Generic;

namespace SharePermissions.Players
{
    /// <summary>
    /// The local client's one-on-one call state: the inbound invite, our own
    /// outgoing wait with its countdown, and the current call partner.
    /// Deadlines are stored and evaluated against the clock passed to Tick.
    /// </summary>
    internal static class Voice1on1Local
    {
        /// <summary>Grace added to the local wait after the invite window.</summary>
        private const float WaitGraceSeconds = 5f;
        /// <summary>
        /// This is one second longer than the server's RequestCooldownSeconds.
        /// </summary>
        internal const float LocalRequestGapSeconds = 6f;
        /// <summary>The "never stamped" sentinel: a fresh client is never
        /// throttled by the request gap.</summary>
        private const float NeverStamped = float.NegativeInfinity;
        // Inbound invite state.
        internal static bool HasInvite { get; private set; }
        internal static int InviteId { get; private set; }
        internal static int InviteFrom { get; private set; }
        internal static string InviteFromName { get; private set; } = "";
        private static float inviteExpiresAt;    // our own wall clock, set from the server's window
        internal static float InviteExpiresAt => inviteExpiresAt;
        internal static float InviteWindowSeconds { get; private set; }
        /// <summary>Inbound invite is a request to join a live call.</summary>
        internal static bool InviteJoin { get; private set; }
        private const float JoinAcceptedSeconds = 15f;
        /// <summary>
        /// NegativeInfinity keeps TakeJoinAccepted false until NoteJoinAccepted runs.
        /// </summary>
        private static float joinAcceptedAt = float.NegativeInfinity;
        private static int missedFrom;
        private static string missedFromName = "";

        // Outgoing wait state.
        internal static bool Waiting { get; private set; }
        internal static int WaitingOn { get; private set; }
        internal static string WaitingOnName { get; private set; } = "";
        private static float waitUntil;                // our own clock: rescue if the outcome never lands
        private static float countdownUntil;           // displayed countdown deadline
        internal const int WaitWarnSeconds = 5;

        /// <summary>The wait countdown's own target (0 when not waiting).</summary>
        internal static float WaitingUntil => countdownUntil;

        internal static int WaitingRemaining(float now)
            => Waiting ? Voice1on1Invites.SecondsUntil(countdownUntil, now) : 0;
        private static readonly Dictionary<int, float> pairHeldUntil = new Dictionary<int, float>();

        /// <summary>Max-wait horizon in seconds (one day).</summary>
        internal const int MaxWaitSeconds = 86400;

        /// <summary>Window after our latest outgoing request in which a
        /// refusal counts as a quick refusal.</summary>
        internal const float QuickRefusalSeconds = 15f;
        /// <summary>Remaining call-time-limit seconds at or below which the
        /// expiry warning fires.</summary>
        internal const int LimitWarnSeconds = 30;

        private static float waitEndsAt;

        /// <summary>The caller's voluntary wait horizon in seconds.
        /// 0 = wait forever.</summary>
        internal static void SetWait(int seconds, float now)
        {
            // Zero or a negative count stores 0, which means the wait clock is off.
            waitEndsAt = seconds > 0 ? now + seconds : 0f;
        }
        /// <summary>Seconds left on the wait clock (ceil; 0 = off).</summary>
        internal static int WaitRemaining(float now) => Voice1on1Invites.SecondsUntil(waitEndsAt, now);
        /// <summary>Parse the wait argument: up to six digits, clamped to the
        /// cap; 0 for anything else.</summary>
        internal static int ParseWaitSeconds(string arg)
        {
            // Six digits at most (999999) keeps value * 10 well inside int. Examples: "100000"
            // gives 86400, while "12a", "-5" and "" give 0.
            if (string.IsNullOrEmpty(arg) || arg.Length > 6) return 0;
            int value = 0;
            foreach (char c in arg)
            {
                if (c < '0' || c > '9') return 0;
                value = value * 10 + (c - '0');
            }
            return value <= MaxWaitSeconds ? value : MaxWaitSeconds;
        }

        internal static void NotePairHeld(int target, float now)
        {
            // The local hold runs for the invite window length. A target of 0 or less is ignored.
            if (target > 0) pairHeldUntil[target] = now + Voice1on1Invites.InviteSeconds;
        }

        /// <summary>Remaining pair-hold seconds against a target (0 = free).</summary>
        internal static int PairHoldRemaining(int target, float now)
        {
            if (!pairHeldUntil.TryGetValue(target, out float end)) return 0;
            int left = Voice1on1Invites.SecondsUntil(end, now);
            if (left == 0) pairHeldUntil.Remove(target);
            return left;
        }

        /// <summary>True inside the quick-refusal window after our latest request.</summary>
        internal static bool SoonAfterRequest(float now) => now - requestSentAt < QuickRefusalSeconds;

        internal static void ForgetActor(int actor) => pairHeldUntil.Remove(actor);

        /// <summary>Our current one-on-one partner, 0 if not in a call.</summary>
        internal static int CallPartner { get; private set; } = 0;
        internal static string CallPartnerName { get; private set; } = "";

        /// <summary>Invite mirror update; seconds &lt;= 0 clears the invite
        /// with the matching id.</summary>
        /// <param name="join">The invite is a request to join a live call.</param>
        internal static void SetInvite(int id, int from, string fromName, int seconds, float now,
            bool join = false)
        {
            // A clear whose id does not match the current invite changes nothing.
            if (seconds <= 0) { ClearInvite(id); return; }
            HasInvite = true;
            InviteId = id;
            InviteFrom = from;
            InviteFromName = fromName;
            InviteWindowSeconds = seconds;
            inviteExpiresAt = now + seconds;
            InviteJoin = join;
        }

        /// <summary>A join request was just accepted.</summary>
        internal static void NoteJoinAccepted(float now) => joinAcceptedAt = now;

        /// <summary>True once while inside JoinAcceptedSeconds of a join accept.</summary>
        internal static bool TakeJoinAccepted(float now)
        {
            // This fires once: the stamp is reset on every read, whether hot or not.
            bool hot = now - joinAcceptedAt <= JoinAcceptedSeconds;
            joinAcceptedAt = float.NegativeInfinity;
            return hot;
        }
        internal static void ClearInvite(int id)
        {
            // Only the matching id clears, so a late clear for an older invite cannot drop a newer
            // one.
            if (!HasInvite || id != InviteId) return;
            HasInvite = false;
            InviteId = 0;
            InviteFrom = 0;
            InviteFromName = "";
            InviteWindowSeconds = 0f;
            inviteExpiresAt = 0f;
            InviteJoin = false;
        }

        /// <summary>Our own request just went out: stamp the local gap and arm
        /// the wait mirror for the target.</summary>
        internal static void NoteRequestSent(int target, string name, float now)
        {
            requestSentAt = now;
            ArmWait(target, name, now, freshWindow: true);
        }

        /// <summary>A status arrived: the request gap also counts from it.</summary>
        internal static void NoteStatusArrived(float now) => lastStatusAt = now;

        /// <summary>The request gap, measured as now − max(last attempt,
        /// last status).</summary>
        internal static bool MayRequest(float now)
            => now - Math.Max(requestSentAt, lastStatusAt) >= LocalRequestGapSeconds;

        /// <summary>One outgoing-status mirror row. Pending arms the wait
        /// unless we are already in a call with the actor; any other known
        /// state ends the wait.</summary>
        internal static void SetStatus(string state, int actor, float now,
            bool inCallWithActor, string actorName)
        {
            if (!Voice1on1States.IsKnown(state)) return;
            if (state == Voice1on1States.Pending)
            {
                // A pending row for the actor we are already in a call with is ignored and does
                // not arm a wait.
                if (inCallWithActor) return;
                // A repeated pending for the same target keeps the stored name. Otherwise the
                // row's name is used, and null becomes "".
                string keep = (Waiting && WaitingOn == actor) ? WaitingOnName : (actorName ?? "");
                ArmWait(actor, keep, now, freshWindow: false);
                return;
            }
            // Every other known state ends the wait, whichever actor the row names.
            EndWait();
        }

        /// <summary>Hang-up / member-left teardown for one actor.</summary>
        internal static bool EndWaitIfOn(int actor)
        {
            if (!Waiting || WaitingOn != actor) return false;
            EndWait();
            return true;
        }

        internal static bool Tick(float now, bool paused, out string lapsedName)
        {
            // A lapsed invite is remembered so a late accept can still
            // report it as missed.
            if (HasInvite && now >= inviteExpiresAt)
            {
                // A newer lapsed invite overwrites an unread missed one.
                missedFrom = InviteFrom;
                missedFromName = InviteFromName;
                ClearInvite(InviteId);
            }
            lapsedName = "";
            if (!Waiting) return false;
            WaitHeld = paused;
            // While paused, the rescue deadline is pushed so that at least the grace remains after
            // resuming. The displayed countdown is left alone.
            if (paused) { if (waitUntil < now + WaitGraceSeconds) waitUntil = now + WaitGraceSeconds; return false; }
            if (now < waitUntil) return false;
            lapsedName = WaitingOnName;
            EndWait();
            return true;
        }

        internal static bool TakeMissedInvite(out int from, out string fromName)
        {
            from = missedFrom;
            fromName = missedFromName;
            missedFrom = 0;
            missedFromName = "";
            return from > 0;
        }

        /// <summary>Mirror update for our own call partner; actor &lt;= 0 clears.</summary>
        internal static void NoteCallPartner(int actor, string name)
        {
            if (actor <= 0) { ClearCallPartner(); return; }
            CallPartner = actor;
            CallPartnerName = name;
        }

        internal static void ClearCallPartner()
        {
            CallPartner = 0;
            CallPartnerName = "";
        }

        /// <summary>Arms the wait countdown and the local rescue clock.</summary>
        private static void ArmWait(int target, string name, float now, bool freshWindow)
        {
            // A fresh request or a new target starts a full window; a repeated
            // pending for the same target never extends it.
            float freshDeadline = now + Voice1on1Invites.InviteSeconds;
            bool sameWindow = Waiting && WaitingOn == target && countdownUntil > 0f;
            // Example: a countdown at 100 with a repeated pending at now 80 gives a fresh deadline
            // of 110. The min keeps 100.
            countdownUntil = freshWindow || !sameWindow ? freshDeadline : Math.Min(countdownUntil, freshDeadline);
            Waiting = true;
            WaitingOn = target;
            WaitingOnName = name;
            // Local rescue: invite window + grace.
            waitUntil = now + Voice1on1Invites.InviteSeconds + WaitGraceSeconds;
            WaitHeld = false;
        }

        private static void EndWait()
        {
            Waiting = false;
            WaitingOn = 0;
            WaitingOnName = "";
            waitUntil = 0f;
            countdownUntil = 0f;
            WaitHeld = false;
        }

        /// <summary>True while our wait is paused by the caller of Tick.</summary>
        internal static bool WaitHeld { get; private set; } = false;
        private static float requestSentAt = NeverStamped;   // local gap; never throttled at startup
        private static float lastStatusAt = NeverStamped;

        // --- Call-time-limit expiry warning: a one-shot warning per limit epoch.
        /// <summary>The epoch the expiry warning last fired for (-1 = never warned).</summary>
        private static int warnedEpoch = -1;
        /// <summary>True exactly once per epoch when the active limit has
        /// <see cref="LimitWarnSeconds"/> or less left. A closed local leg
        /// re-arms the warning.</summary>
        internal static bool TakeLimitWarning(bool localActive, float limitEndsAt, int epoch, float now)
        {
            // Leaving the call resets warnedEpoch, so the next call warns again even if it has the
            // same epoch.
            if (!localActive)
            {
                warnedEpoch = -1;
                return false;
            }
            // With no deadline this never warns. Example: end 200 at now 171 leaves 29 ≤ 30, so it
            // warns.
            if (limitEndsAt <= 0f || limitEndsAt - now > LimitWarnSeconds) return false;
            if (epoch == warnedEpoch) return false;
            warnedEpoch = epoch;
            return true;
        }
        /// <summary>Format seconds as "m:ss" (e.g. 2:00, 1:05, 0:30);
        /// negative reads "0:00".</summary>
        internal static string FormatClock(int seconds)
        {
            if (seconds < 0) seconds = 0;
            // Minutes are not wrapped: 65 gives "1:05" and 3600 gives "60:00".
            return $"{seconds / 60}:{seconds % 60:00}";
        }

        internal static void Reset()
        {
            HasInvite = false;
            InviteId = 0; InviteFrom = 0; InviteFromName = ""; InviteWindowSeconds = 0f;
            inviteExpiresAt = 0f;
            InviteJoin = false;
            joinAcceptedAt = float.NegativeInfinity;
            missedFrom = 0;
            missedFromName = "";
            Waiting = false;
            WaitingOn = 0; WaitingOnName = "";
            waitUntil = 0f;
            countdownUntil = 0f;
            WaitHeld = false;
            requestSentAt = NeverStamped;
            lastStatusAt = NeverStamped;
            CallPartner = 0; CallPartnerName = "";
            warnedEpoch = -1;
            waitEndsAt = 0f;
            pairHeldUntil.Clear();
        }
    }
}
