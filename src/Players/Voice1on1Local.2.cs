using System;

namespace SharePermissions.Players
{
	/// <summary>
	/// Local countdown state for the consensual 1:1 call: the invite this
	/// client holds, the wait on a request it sent, the call partner, and the
	/// warning as a limited call ends. Plain data; the caller supplies the
	/// clock and applies state before Tick.
	/// </summary>
	internal static class Voice1on1Local
	{
		/// <summary>Seconds of warning as a call ends.</summary>
		internal const int LimitWarnSeconds = 30;

		/// <summary>
		/// Cap applied by ParseWaitSeconds (one day).
		/// </summary>
		internal const int MaxWaitSeconds = 86400;
		/// <summary>
		/// Example: a 75-second value formats as "1:15".
		/// </summary>
		internal const int WaitWarnSeconds = 5;

		/// <summary>
		/// Slack added to the 30-second request window before a wait lapses,
		/// and the minimum the deadline is kept ahead of now while paused.
		/// </summary>
		private const float WaitGraceSeconds = 5f;

		/// <summary>
		/// The local minimum gap between a request and the last sent request or
		/// status arrival.
		/// </summary>
		internal const float LocalRequestGapSeconds = 6f;

		/// <summary>
		/// Sentinel older than any real timestamp.
		/// </summary>
		private const float NeverStamped = float.NegativeInfinity;

		/// <summary>
		/// Negative infinity makes MayRequest true until something is stamped.
		/// </summary>
		private static float requestSentAt = NeverStamped;
		private static float lastStatusAt = NeverStamped;

		internal static bool HasInvite { get; private set; }
		internal static int InviteId { get; private set; }
		internal static int InviteFrom { get; private set; }
		internal static string InviteFromName { get; private set; } = "";
		internal static float InviteExpiresAt { get { return inviteExpiresAt; } }
		internal static float InviteWindowSeconds { get; private set; }
		internal static bool InviteJoin { get; private set; }
		private static float inviteExpiresAt;

		/// <summary>
		/// How long after a join invite was accepted TakeJoinAccepted still
		/// reports it as fresh.
		/// </summary>
		private const float JoinAcceptedSeconds = 15f;
		private static float joinAcceptedAt = NeverStamped;

		private static int missedFrom;
		private static string missedFromName = "";

		internal static bool Waiting { get; private set; }
		internal static int WaitingOn { get; private set; }
		internal static string WaitingOnName { get; private set; } = "";
		private static float waitUntil;
		private static float countdownUntil;
		internal static bool WaitHeld { get; private set; }

		/// <summary>
		/// Whole seconds left on the request countdown, for the banner; 0 when
		/// not waiting.
		/// </summary>
		internal static int WaitingRemaining(float now)
		{
			return Waiting ? Voice1on1Invites.SecondsUntil(countdownUntil, now) : 0;
		}

		/// <summary>
		/// End of the configured wait (0 when none).
		/// </summary>
		private static float waitEndsAt;

		internal static void SetWait(int seconds, float now)
		{
			waitEndsAt = seconds > 0 ? now + seconds : 0f;
		}

		internal static int WaitRemaining(float now)
		{
			return Voice1on1Invites.SecondsUntil(waitEndsAt, now);
		}

		/// <summary>
		/// Parses a bare decimal seconds argument of at most six digits, capped
		/// at MaxWaitSeconds; 0 for anything else.
		/// </summary>
		internal static int ParseWaitSeconds(string arg)
		{
			if (string.IsNullOrEmpty(arg) || arg.Length > 6)
			{
				return 0;
			}
			int total = 0;
			foreach (char c in arg)
			{
				if (c < '0' || c > '9')
				{
					return 0;
				}
				// At most six digits, so the total never exceeds 999999 and cannot overflow.
				total = total * 10 + (c - '0');
			}
			return total > MaxWaitSeconds ? MaxWaitSeconds : total;
		}

		internal static int CallPartner { get; private set; }
		internal static string CallPartnerName { get; private set; } = "";

		/// <summary>
		/// The epoch the limit warning last fired for, so it fires once per call.
		/// </summary>
		private static int warnedEpoch = -1;

		internal static void SetInvite(int id, int from, string fromName, int seconds, float now, bool join = false)
		{
			if (seconds <= 0)
			{
				// A non-positive window clears only an invite carrying this same id.
				ClearInvite(id);
				return;
			}
			HasInvite = true;
			InviteId = id;
			InviteFrom = from;
			InviteFromName = fromName;
			InviteWindowSeconds = seconds;
			inviteExpiresAt = now + seconds;
			InviteJoin = join;
		}

		internal static void NoteJoinAccepted(float now)
		{
			joinAcceptedAt = now;
		}

		/// <summary>
		/// Whether an accept is still fresh, and clears the stamp either way.
		/// </summary>
		internal static bool TakeJoinAccepted(float now)
		{
			// With the default stamp, now minus negative infinity is positive infinity, so fresh
			// is false.
			bool fresh = now - joinAcceptedAt <= JoinAcceptedSeconds;
			joinAcceptedAt = NeverStamped;
			return fresh;
		}

		internal static void ClearInvite(int id)
		{
			if (!HasInvite || id != InviteId)
			{
				return;
			}
			HasInvite = false;
			InviteId = 0;
			InviteFrom = 0;
			InviteFromName = "";
			InviteWindowSeconds = 0f;
			inviteExpiresAt = 0f;
			InviteJoin = false;
		}

		internal static void NoteRequestSent(int target, string name, float now)
		{
			requestSentAt = now;
			ArmWait(target, name, now, /* freshWindow */ true);
		}

		/// <summary>
		/// Stamps the arrival of a status frame for the local request gap.
		/// </summary>
		internal static void NoteStatusArrived(float now)
		{
			lastStatusAt = now;
		}

		/// <summary>
		/// True once LocalRequestGapSeconds have passed since both the last sent
		/// request and the last status arrival.
		/// </summary>
		internal static bool MayRequest(float now)
		{
			// Example: a request sent at 10 and a status at 13 allow the next request at 19.
			return now - Math.Max(requestSentAt, lastStatusAt) >= LocalRequestGapSeconds;
		}

		/// <summary>
		/// Applies a status frame's call state. Unknown states are ignored.
		/// "pending" (re)arms the local countdown unless already in a call with
		/// the actor; any other known state ends the wait.
		/// </summary>
		internal static void SetStatus(string state, int actor, float now, bool inCallWithActor, string actorName)
		{
			if (!Voice1on1States.IsKnown(state))
			{
				return;
			}
			if (state == Voice1on1States.Pending)
			{
				if (inCallWithActor)
				{
					return;
				}
				// The name already shown is kept while refreshing a wait on the same actor.
				string liveName = Waiting && WaitingOn == actor ? WaitingOnName : (actorName ?? "");
				ArmWait(actor, liveName, now, /* freshWindow */ false);
			}
			else
			{
				EndWait();
			}
		}

		/// <summary>
		/// Clears a running countdown armed on this actor.
		/// </summary>
		internal static bool EndWaitIfOn(int actor)
		{
			if (!Waiting || WaitingOn != actor)
			{
				return false;
			}
			EndWait();
			return true;
		}

		/// <summary>
		/// Per-frame. Quietly expires a held invite whose window passed
		/// (remembering it as missed) and lapses an unanswered wait. Returns true
		/// exactly once when the wait lapses, reporting whose name lapsed. While
		/// paused, the deadline is kept at least WaitGraceSeconds past now.
		/// </summary>
		internal static bool Tick(float now, bool paused, out string lapsedName)
		{
			lapsedName = "";
			if (HasInvite && now >= inviteExpiresAt)
			{
				// Only the latest missed invite is kept; an older, untaken one is overwritten.
				missedFrom = InviteFrom;
				missedFromName = InviteFromName;
				ClearInvite(InviteId);
			}
			if (!Waiting)
			{
				return false;
			}
			WaitHeld = paused;
			if (paused)
			{
				// Pausing only pushes the lapse deadline later; the displayed countdown keeps
				// running.
				waitUntil = Math.Max(waitUntil, now + WaitGraceSeconds);
				return false;
			}
			if (now < waitUntil)
			{
				return false;
			}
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

		internal static void NoteCallPartner(int actor, string name)
		{
			if (actor <= 0)
			{
				ClearCallPartner();
				return;
			}
			CallPartner = actor;
			CallPartnerName = name;
		}

		internal static void ClearCallPartner()
		{
			CallPartner = 0;
			CallPartnerName = "";
		}

		/// <summary>
		/// Arms the wait on a target. A fresh window, or a different target,
		/// starts the countdown at 30s from now; a refresh of a running wait on
		/// the same target never extends the countdown. The lapse deadline is
		/// 30s plus WaitGraceSeconds from now.
		/// </summary>
		private static void ArmWait(int target, string name, float now, bool freshWindow)
		{
			float serverDeadline = now + 30f;
			bool runningOnSameTarget = Waiting && WaitingOn == target && countdownUntil > 0f;
			countdownUntil = freshWindow || !runningOnSameTarget
				? serverDeadline
				: Math.Min(countdownUntil, serverDeadline);
			Waiting = true;
			WaitingOn = target;
			WaitingOnName = name;
			// The lapse fires 5 seconds after the countdown shows 0, giving a late status time to
			// arrive.
			waitUntil = now + 30f + WaitGraceSeconds;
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

		/// <summary>
		/// True the instant the active call window drops into its warning band.
		/// </summary>
		internal static bool TakeLimitWarning(bool localActive, float limitEndsAt, int epoch, float now)
		{
			if (!localActive)
			{
				// Leaving the call re-arms the warning, so a later call that reuses the epoch
				// warns again.
				warnedEpoch = -1;
				return false;
			}
			if (limitEndsAt <= 0f || limitEndsAt - now > LimitWarnSeconds)
			{
				return false;
			}
			// The warning fires at most once per epoch while the call stays active.
			if (epoch == warnedEpoch)
			{
				return false;
			}
			warnedEpoch = epoch;
			return true;
		}

		internal static string FormatClock(int seconds)
		{
			if (seconds < 0)
			{
				seconds = 0;
			}
			return (seconds / 60) + ":" + (seconds % 60).ToString("00");
		}

		internal static void Reset()
		{
			HasInvite = false;
			InviteId = 0;
			InviteFrom = 0;
			InviteFromName = "";
			InviteWindowSeconds = 0f;
			inviteExpiresAt = 0f;
			InviteJoin = false;
			joinAcceptedAt = NeverStamped;
			missedFrom = 0;
			missedFromName = "";
			Waiting = false;
			WaitingOn = 0;
			WaitingOnName = "";
			waitUntil = 0f;
			countdownUntil = 0f;
			WaitHeld = false;
			requestSentAt = NeverStamped;
			lastStatusAt = NeverStamped;
			CallPartner = 0;
			CallPartnerName = "";
			warnedEpoch = -1;
			waitEndsAt = 0f;
		}
	}
}
