using System;
using System.Collections.Generic;

namespace SharePermissions.Players
{
	/// <summary>
	/// Receiver-side state of the consensual 1:1 call:
	///
	/// I.   Pending requests live on the receiver's client, one at a time
	///      (Busy otherwise).
	/// II.  A pending request expires after InviteSeconds.
	/// III. A decline or an unanswered request holds the same
	///      requester/target pair for DeclineCooldownSeconds.
	/// IV.  A limited grant tracks its caller, its end time, its re-grant
	///      cooldown and the epoch it is bound to.
	/// </summary>
	internal static class Voice1on1Invites
	{
		internal const float InviteSeconds = 30f;
		internal const float RequestCooldownSeconds = 5f;
		internal const float DeclineCooldownSeconds = 30f;
		internal const float CancelEchoSeconds = 1f;

		private static readonly Dictionary<int, float> lastRequestAt = new Dictionary<int, float>();
		/// <summary>
		/// One hold per ordered pair; the flag records whether the hold came from no answer rather
		/// than a decline.
		/// </summary>
		private static readonly Dictionary<long, (float until, bool noAnswer)> pairHolds = new Dictionary<long, (float until, bool noAnswer)>();
		private static readonly Dictionary<int, float> lastCancelEchoAt = new Dictionary<int, float>();
		private static readonly Dictionary<int, float> cooldownUntil = new Dictionary<int, float>();
		private static int nextId = 1;

		internal static int LimitedCaller { get; private set; }
		internal static float LimitEndsAt { get; private set; }

		/// <summary>
		/// The caller's re-grant cooldown length (seconds), learned at
		/// BeginLimited and armed by EndLimited.
		/// </summary>
		internal static float LimitCooldownSeconds { get; private set; }
		internal static int LimitEpoch { get; private set; }

		/// <summary>
		/// A live limited grant not yet bound to an epoch.
		/// </summary>
		internal static bool LimitAwaitingBind { get { return LimitedCaller != 0 && LimitEpoch == 0; } }

		internal static bool Pending { get; private set; }
		internal static int PendingId { get; private set; }
		internal static int Requester { get; private set; }
		internal static int Target { get; private set; }
		internal static float ExpiresAt { get; private set; }
		internal static bool PendingJoin { get; private set; }

		private static long PairKey(int requester, int target)
		{
			// The requester fills the high 32 bits and the target the low 32; the uint cast stops
			// sign extension from overwriting the high half.
			return ((long)requester << 32) | (uint)target;
		}

		/// <summary>
		/// Per-requester minimum spacing between requests: false when the last
		/// accepted request from this requester is younger than
		/// RequestCooldownSeconds; otherwise stamps now and returns true.
		/// </summary>
		internal static bool AllowRequest(int requester, float now)
		{
			float last;
			if (lastRequestAt.TryGetValue(requester, out last) && now - last < RequestCooldownSeconds)
			{
				return false;
			}
			// Only allowed requests are stamped, so a spamming requester is not locked out
			// indefinitely.
			lastRequestAt[requester] = now;
			return true;
		}

		/// <summary>
		/// Opens a pending request, or says why it cannot: Invalid, Busy (one
		/// pending at a time), DeclineCooldown or NoAnswerCooldown (the pair is
		/// still held after a decline or an unanswered request).
		/// </summary>
		internal static Voice1on1Refusal TryOpen(int requester, int target, float now, out int id, bool join = false)
		{
			id = 0;
			if (requester <= 0 || target <= 0 || requester == target)
			{
				return Voice1on1Refusal.Invalid;
			}
			if (Pending)
			{
				return Voice1on1Refusal.Busy;
			}
			(float until, bool noAnswer) hold;
			// An expired hold is simply ignored here rather than removed.
			if (pairHolds.TryGetValue(PairKey(requester, target), out hold) && now < hold.until)
			{
				return hold.noAnswer ? Voice1on1Refusal.NoAnswerCooldown : Voice1on1Refusal.DeclineCooldown;
			}
			Pending = true;
			// Ids only grow until Reset, so an accept or decline for an earlier request cannot
			// match a newer one.
			id = nextId++;
			PendingId = id;
			Requester = requester;
			Target = target;
			ExpiresAt = now + InviteSeconds;
			PendingJoin = join;
			return Voice1on1Refusal.None;
		}

		internal static bool TryAccept(int id, int sender, out int requester, out int target)
		{
			requester = 0;
			target = 0;
			// Only the target may answer, and only for the current id.
			if (!Matches(id, sender))
			{
				return false;
			}
			requester = Requester;
			target = Target;
			Clear();
			return true;
		}

		internal static bool Decline(int id, int sender, float now, out int requester)
		{
			requester = 0;
			if (!Matches(id, sender))
			{
				return false;
			}
			requester = Requester;
			HoldPair(Requester, Target, now, false);
			Clear();
			return true;
		}

		/// <summary>
		/// The requester's own cancel. <paramref name="stampHold"/> also stamps
		/// the no-answer hold on the pair.
		/// </summary>
		internal static bool CancelByRequester(int sender, float now, bool stampHold, out int id, out int target)
		{
			id = 0;
			target = 0;
			if (!Pending || sender != Requester)
			{
				return false;
			}
			id = PendingId;
			target = Target;
			if (stampHold)
			{
				HoldPair(Requester, Target, now, true);
			}
			Clear();
			return true;
		}

		/// <summary>
		/// Receiver-clock deadline: true once the pending request has expired,
		/// which also clears it.
		/// </summary>
		internal static bool Expire(float now, bool stampHold, out int requester, out int target)
		{
			requester = 0;
			target = 0;
			if (!Pending || now < ExpiresAt)
			{
				return false;
			}
			requester = Requester;
			target = Target;
			// The no-answer hold is stamped only when the caller asks for it.
			if (stampHold)
			{
				HoldPair(Requester, Target, now, true);
			}
			Clear();
			return true;
		}

		/// <summary>
		/// Clears the pending request once the requester and target are already
		/// seated in a call together.
		/// </summary>
		internal static bool ResolveBySeat(int requester, int target)
		{
			if (!Pending || Requester != requester || Target != target)
			{
				return false;
			}
			Clear();
			return true;
		}

		/// <summary>
		/// Guard against cancel echo ping-pong: a cancel within
		/// CancelEchoSeconds of the last echo to the same actor earns no echo.
		/// </summary>
		internal static bool AllowCancelEcho(int actor, float now)
		{
			float last;
			if (lastCancelEchoAt.TryGetValue(actor, out last) && now - last < CancelEchoSeconds)
			{
				return false;
			}
			lastCancelEchoAt[actor] = now;
			return true;
		}

		private static bool Matches(int id, int sender)
		{
			return Pending && id == PendingId && sender == Target;
		}

		private static void HoldPair(int requester, int target, float now, bool noAnswer)
		{
			// Declines and no-answer cases share the same DeclineCooldownSeconds length.
			pairHolds[PairKey(requester, target)] = (now + DeclineCooldownSeconds, noAnswer);
		}

		/// <summary>
		/// Records a limited grant's caller-side policy. A grant already running
		/// is ended first; a non-positive caller only clears. A non-positive
		/// maxSeconds means unlimited, a non-positive cooldownSeconds means no
		/// re-grant cooldown. The grant then awaits its epoch.
		/// </summary>
		internal static void BeginLimited(int caller, float now, float maxSeconds, float cooldownSeconds)
		{
			if (LimitedCaller != 0)
			{
				// Replacing a running grant arms the old caller's cooldown as if it had ended
				// normally.
				EndLimited(now);
			}
			if (caller <= 0)
			{
				return;
			}
			LimitedCaller = caller;
			// A stored 0 means unlimited: LimitExpired and SecondsUntil both treat 0 as no
			// deadline.
			LimitEndsAt = maxSeconds > 0f ? now + maxSeconds : 0f;
			LimitCooldownSeconds = cooldownSeconds > 0f ? cooldownSeconds : 0f;
			LimitEpoch = 0;
		}

		internal static void BindLimitEpoch(int epoch)
		{
			if (LimitAwaitingBind && epoch > 0)
			{
				LimitEpoch = epoch;
			}
		}

		/// <summary>
		/// Ends a grant without arming any cooldown.
		/// </summary>
		internal static void AbortLimited()
		{
			ClearLimitRecord();
		}

		/// <summary>
		/// Moves a bound grant from one epoch to another, only when it is
		/// currently bound to <paramref name="fromEpoch"/>.
		/// </summary>
		internal static void RebindLimitEpoch(int fromEpoch, int toEpoch)
		{
			// A fromEpoch of 0 is refused, so an unbound grant cannot be rebound through this
			// path.
			if (LimitedCaller != 0 && fromEpoch != 0 && LimitEpoch == fromEpoch && toEpoch > 0)
			{
				LimitEpoch = toEpoch;
			}
		}

		/// <summary>
		/// Ends the limited grant and arms the caller's re-grant cooldown, unless
		/// the policy declared none.
		/// </summary>
		internal static void EndLimited(float now)
		{
			if (LimitedCaller == 0)
			{
				return;
			}
			if (LimitCooldownSeconds > 0f)
			{
				// The cooldown is keyed by caller and must be recorded before ClearLimitRecord
				// zeroes LimitedCaller.
				cooldownUntil[LimitedCaller] = now + LimitCooldownSeconds;
			}
			ClearLimitRecord();
		}

		/// <summary>
		/// True when a bound grant is live and the channel is active under the
		/// grant's epoch.
		/// </summary>
		internal static bool LimitMatches(bool channelActive, int channelEpoch)
		{
			return LimitedCaller != 0
				&& LimitEpoch != 0
				&& channelActive
				&& channelEpoch == LimitEpoch;
		}

		internal static bool LimitExpired(float now)
		{
			return LimitEndsAt > 0f && now >= LimitEndsAt;
		}

		/// <summary>
		/// Whole seconds left on the grant's window (rounded up per
		/// SecondsUntil; unlimited grants report 0).
		/// </summary>
		internal static int LimitRemainingSeconds(float now)
		{
			return SecondsUntil(LimitEndsAt, now);
		}

		internal static int CooldownRemaining(int actor, float now)
		{
			float until;
			if (!cooldownUntil.TryGetValue(actor, out until))
			{
				return 0;
			}
			int remaining = SecondsUntil(until, now);
			if (remaining == 0)
			{
				// A lapsed cooldown is pruned on read; CooldownSnapshot leaves entries in place.
				cooldownUntil.Remove(actor);
			}
			return remaining;
		}

		/// <summary>
		/// Active re-grant cooldowns as (actor, whole seconds remaining),
		/// actor-ascending — read-only, never pruning like CooldownRemaining.
		/// </summary>
		internal static List<(int, int)> CooldownSnapshot(float now)
		{
			List<(int, int)> active = new List<(int, int)>(cooldownUntil.Count);
			foreach (KeyValuePair<int, float> entry in cooldownUntil)
			{
				int remaining = SecondsUntil(entry.Value, now);
				if (remaining > 0)
				{
					active.Add((entry.Key, remaining));
				}
			}
			active.Sort(delegate((int, int) a, (int, int) b) { return a.Item1.CompareTo(b.Item1); });
			return active;
		}

		/// <summary>
		/// Whole seconds until the deadline, ROUNDED UP, a live deadline never
		/// below 1: a passed deadline answers 0, 4.2s away answers 5, 0.4s away
		/// answers 1.
		/// </summary>
		internal static int SecondsUntil(float deadline, float now)
		{
			if (deadline <= 0f)
			{
				return 0;
			}
			float remaining = deadline - now;
			if (remaining <= 0f)
			{
				return 0;
			}
			int whole = (int)Math.Ceiling(remaining);
			return whole < 1 ? 1 : whole;
		}

		private static void ClearLimitRecord()
		{
			LimitedCaller = 0;
			LimitEndsAt = 0f;
			LimitCooldownSeconds = 0f;
			LimitEpoch = 0;
		}

		internal static void Clear()
		{
			Pending = false;
			PendingId = 0;
			Requester = 0;
			Target = 0;
			ExpiresAt = 0f;
			PendingJoin = false;
		}

		internal static void Reset()
		{
			Clear();
			lastRequestAt.Clear();
			pairHolds.Clear();
			lastCancelEchoAt.Clear();
			ClearLimitRecord();
			cooldownUntil.Clear();
			nextId = 1;
		}

		/// <summary>
		/// Removes every trace of one peer silently and hands back the orphaned
		/// pending request, if any. A limited caller's grant and cooldown go
		/// with it.
		/// </summary>
		internal static bool ForgetActor(int actor, out int requester, out int target, out int id)
		{
			requester = 0;
			target = 0;
			id = 0;
			lastRequestAt.Remove(actor);
			lastCancelEchoAt.Remove(actor);
			cooldownUntil.Remove(actor);
			// Actor 0 means no grant, so forgetting actor 0 must not clear anything.
			if (actor != 0 && LimitedCaller == actor)
			{
				ClearLimitRecord();
			}
			List<long> stale = null;
			foreach (long key in pairHolds.Keys)
			{
				int rq = (int)(key >> 32);
				// Reverses PairKey; the int casts restore negative halves as well.
				int tg = (int)(key & 0xFFFFFFFFL);
				if (rq == actor || tg == actor)
				{
					if (stale == null)
					{
						stale = new List<long>();
					}
					stale.Add(key);
				}
			}
			if (stale != null)
			{
				foreach (long key in stale)
				{
					pairHolds.Remove(key);
				}
			}
			if (!Pending || (Requester != actor && Target != actor))
			{
				return false;
			}
			requester = Requester;
			target = Target;
			id = PendingId;
			Clear();
			return true;
		}
	}
}
