using System;
using System.Collections.Generic;

namespace SharePermissions.Players
{
    /// <summary>One coalesced culprit summary.</summary>
    internal readonly struct GriefAlert
    {
        internal GriefAlert(GriefAlertKind kind, int culprit, int victim, int count, float amount)
        {
            Kind = kind; Culprit = culprit; Victim = victim; Count = count; Amount = amount;
        }

        internal GriefAlertKind Kind { get; }
        internal int Culprit { get; }
        internal int Victim { get; }
        internal int Count { get; }
        internal float Amount { get; }
    }

    /// <summary>
    /// Coalesces Free-for-All griefing into one summary per culprit.
    ///
    /// Two independent streams, kept separate on purpose because their "settled" rules
    /// differ:
    /// <list type="bullet">
    /// <item>Kills settle ~1 s after the culprit's FIRST kill of a burst, so a burst reads
    /// as "killed A" or "killed 3".</item>
    /// <item>Value-lost accumulates a rolling 60 s sum and alerts once when it reaches
    /// the threshold - never an immediate per-loss alert, so a slow drain is not missed.
    /// When the sum crosses mid-burst the alert fires once the losses stop for 1 s,
    /// bounded by the 5 s hold cap.</item>
    /// </list>
    /// Every rule takes an explicit <c>now</c>, so no clock is read here.
    /// </summary>
    internal static class GriefAlertCore
    {
        internal const float KillSettleSeconds = 1f;
        internal const float ValueWindowSeconds = 60f;
        internal const float ValueQuietSeconds = 1f;
        internal const float ValueHoldMaxSeconds = 5f;

        /// <summary>
        /// One pending entry per culprit actor, removed once nothing is left to report.
        /// </summary>
        private static readonly Dictionary<int, Entry> entries = new Dictionary<int, Entry>();
        /// <summary>
        /// A reused scratch list, so TryTake allocates nothing per call.
        /// </summary>
        private static readonly List<int> spent = new List<int>();

        internal static int PendingCulprits => entries.Count;

        /// <summary>Records one applied, verified kill. Self/no victim cannot be attributed AND is not a kill.</summary>
        internal static void RecordKill(int culprit, int victim, float now)
        {
            // Non-positive actors and self-kills are never recorded.
            if (culprit <= 0 || victim <= 0 || victim == culprit) return;
            Entry entry = EntryOf(culprit);
            // Only the first kill of a burst starts the clock. Kills at 10.0 s and 10.6 s settle
            // at 11.0 s as "killed 2".
            if (entry.Victims.Count == 0) entry.KillStart = now;
            // A set, so killing the same victim twice in a burst counts once.
            entry.Victims.Add(victim);
        }

        /// <summary>Records verified value lost. Once the sum inside the window reaches the threshold, a summary becomes due.</summary>
        internal static void RecordValueLost(int culprit, float amount, float now, float threshold)
        {
            // NaN, infinity, zero and negative amounts are ignored.
            if (culprit <= 0 || !float.IsFinite(amount) || amount <= 0f) return;
            Entry entry = EntryOf(culprit);
            if (!entry.ValueDue)
            {
                // Losses older than the window stop counting - unless a summary is already
                // due, whose total must stay whole.
                entry.Losses.RemoveAll(loss => loss.At < now - ValueWindowSeconds);
            }
            entry.Losses.Add((now, amount));
            entry.LastLoss = now;

            // DueAt is fixed when the sum first crosses. A threshold of 0 or less never makes a
            // summary due.
            if (!entry.ValueDue && threshold > 0f && Sum(entry) >= threshold) { entry.ValueDue = true; entry.DueAt = now; }
        }

        /// <summary>
        /// Takes the next summary that has settled, lowest culprit actor first. Returns
        /// false when nothing has settled yet - the caller keeps ticking.
        /// </summary>
        internal static bool TryTake(float now, out GriefAlert alert)
        {
            alert = default;
            if (entries.Count == 0) return false;
            int bestActor = 0;
            Entry best = null;
            bool kill = false;
            spent.Clear();
            foreach (KeyValuePair<int, Entry> pair in entries)
            {
                Entry entry = pair.Value;
                bool killDue = entry.Victims.Count > 0 && now - entry.KillStart >= KillSettleSeconds;
                // If the sum crosses at 20 s and losses keep arriving every 0.5 s, the hold cap
                // fires the summary at 25 s.
                bool valueDue = entry.ValueDue && (now - entry.LastLoss >= ValueQuietSeconds || now - entry.DueAt >= ValueHoldMaxSeconds);
                if (killDue || valueDue)
                {
                    // Lowest actor first. When both streams of one culprit are due, the kill
                    // summary goes out first and the value summary waits for the next call.
                    if (best == null || pair.Key < bestActor) { bestActor = pair.Key; best = entry; kill = killDue; }
                }
                else
                {
                    // Entries that are not due shed losses older than the window. Once fully
                    // empty, they are queued for removal after the scan.
                    if (!entry.ValueDue) DropExpired(entry, now);
                    if (entry.Victims.Count == 0 && entry.Losses.Count == 0 && !entry.ValueDue) spent.Add(pair.Key);
                }
            }

            // Remove drained candidates after scan to keep enumeration valid.
            foreach (int actor in spent) entries.Remove(actor);
            spent.Clear();
            if (best == null) return false;
            // One victim is named. Several are reported only as a count.
            if (kill) { alert = best.Victims.Count == 1 ? new GriefAlert(GriefAlertKind.Kill, bestActor, FirstOf(best.Victims), 0, 0) : new GriefAlert(GriefAlertKind.Kills, bestActor, 0, best.Victims.Count, 0); best.Victims.Clear(); }
            else { alert = new GriefAlert(GriefAlertKind.ValueLost, bestActor, 0, 0, Sum(best)); best.Losses.Clear(); best.ValueDue = false; }
            // The entry stays if the other stream still has data pending.
            Prune(bestActor, best);
            return true;
        }

        private static void DropExpired(Entry entry, float now)
        {
            List<(float At, float Amount)> losses = entry.Losses;
            float threshold = now - ValueWindowSeconds;
            int write = 0;
            for (int read = 0; read < losses.Count; read++)
            {
                // Compacts in place, keeping order and allocating nothing.
                if (losses[read].At >= threshold) losses[write++] = losses[read];
            }
            if (write < losses.Count) losses.RemoveRange(write, losses.Count - write);
        }

        /// <summary>Actor number confirmed gone (disconnect/rejoin). Pending events do not apply to a replacement player object.</summary>
        internal static void Forget(int actor) => entries.Remove(actor);

        internal static void Reset() => entries.Clear();

        /// <summary>True when <paramref name="culprit"/> is not the local player and either the local player hosts or the culprit is neither the host nor a moderator.</summary>
        internal static bool Alerts(bool localIsHost, bool culpritIsLocal, bool culpritIsHost, bool culpritIsModerator) =>
            !culpritIsLocal && (localIsHost || (!culpritIsHost && !culpritIsModerator));

        /// <summary>True when the local player hosts or <paramref name="target"/> is not the host.</summary>
        internal static bool ShowsNumbers(bool localIsHost, bool targetIsHost) => localIsHost || !targetIsHost;

        private static Entry EntryOf(int culprit)
        {
            if (!entries.TryGetValue(culprit, out Entry entry)) { entry = new Entry(); entries.Add(culprit, entry); }
            return entry;
        }

        private static float Sum(Entry entry)
        {
            float total = 0f;
            foreach ((float At, float Amount) loss in entry.Losses) total += loss.Amount;
            return total;
        }

        private static int FirstOf(HashSet<int> set) { foreach (int victim in set) return victim; return 0; }

        private static void Prune(int culprit, Entry entry)
        {
            if (entry.Victims.Count == 0 && entry.Losses.Count == 0 && !entry.ValueDue)
                entries.Remove(culprit);
        }

        private sealed class Entry
        {
            internal float KillStart;
            internal bool ValueDue;
            internal float DueAt;
            internal float LastLoss;
            internal readonly HashSet<int> Victims = new HashSet<int>();
            internal readonly List<(float At, float Amount)> Losses = new List<(float At, float Amount)>();
        }
    }
}
