/*
 * Record and RecordCommand feed two separate tables keyed by actor number, and both go through
 * RecordInto, which creates a Tracker on first use. PeakRate, PeakBytes and TopNames read the RPC
 * table. PeakCommandRate and TopCommandNames read the command table. MarkHandled keeps a
 * once-per-actor flag that RearmHandled resets. Forget drops one actor from all three collections,
 * and Clear drops every actor.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace SharePermissions.Net;

// Counts inbound RPCs and commands per sender over a sliding one-second window of
// ten buckets, and keeps the peak rate, the peak size and the most used names.
internal sealed class RpcFloodMonitor
{
    /// <summary>
    /// One shared instance, since the constructor is private.
    /// </summary>
    internal static RpcFloodMonitor Instance { get; } = new();

    private const int Buckets = 10;
    /// <summary>
    /// Ten buckets of 0.1 s each make up the one-second window.
    /// </summary>
    private const float BucketSeconds = 0.1f;

    /// <summary>
    /// Per-sender cap on distinct names. Names are cut to 64 characters before counting, so long
    /// names sharing that prefix are counted together.
    /// </summary>
    private const int MaxTrackedNames = 32;
    private const int MaxNameLength = 64;
    private const string OtherNamesBucket = "<other>";

    private sealed class Tracker
    {
        internal int PeakRate;
        internal int PeakBytes;
        /// <summary>
        /// Each slot holds the absolute bucket number it last counted, and -1 marks a slot never
        /// used.
        /// </summary>
        internal readonly long[] BucketSlot = new long[Buckets];
        internal readonly int[] BucketCount = new int[Buckets];
        internal readonly Dictionary<string, int> NameCounts = new();

        internal Tracker()
        {
            for (int i = 0; i < Buckets; i++)
                BucketSlot[i] = -1L;
        }
    }

    internal readonly struct RecordResult
    {
        /// <summary>
        /// Events in the current window, including the one just recorded.
        /// </summary>
        internal readonly int Total;
        internal readonly bool NewPeakRate;
        internal readonly bool NewPeakBytes;

        internal RecordResult(int total, bool newPeakRate, bool newPeakBytes)
        {
            Total = total;
            NewPeakRate = newPeakRate;
            NewPeakBytes = newPeakBytes;
        }
    }

    private readonly Dictionary<int, Tracker> trackers = new();
    private readonly Dictionary<int, Tracker> commandTrackers = new();
    /// <summary>
    /// Actors already handled. MarkHandled returns true only the first time for each actor.
    /// </summary>
    private readonly HashSet<int> handledActors = new();

    private RpcFloodMonitor()
    {
    }

    internal RecordResult Record(int actorNumber, string rpcName, int sizeBytes)
    {
        return RecordInto(trackers, actorNumber, rpcName, sizeBytes);
    }

    internal RecordResult RecordCommand(int actorNumber, string commandName, int sizeBytes)
    {
        return RecordInto(commandTrackers, actorNumber, commandName, sizeBytes);
    }

    private static RecordResult RecordInto(
        Dictionary<int, Tracker> table,
        int actorNumber,
        string rpcName,
        int sizeBytes)
    {
        if (!table.TryGetValue(actorNumber, out Tracker? tracker))
        {
            tracker = new Tracker();
            table[actorNumber] = tracker;
        }

        // Absolute bucket index from unscaled time. For example, 12.34 s divided by 0.1 gives
        // 123.4, which truncates to bucket 123 and maps to slot 3.
        long bucketNumber = (long)(Time.unscaledTime / BucketSeconds);
        // The double modulo keeps the slot in 0..9 even for a negative bucket number.
        int slot = (int)(((bucketNumber % Buckets) + Buckets) % Buckets);

        // A slot still holding an older bucket is taken over and its count restarted.
        if (tracker.BucketSlot[slot] != bucketNumber)
        {
            tracker.BucketSlot[slot] = bucketNumber;
            tracker.BucketCount[slot] = 0;
        }

        tracker.BucketCount[slot]++;

        int total = 0;
        for (int i = 0; i < Buckets; i++)
        {
            // Only buckets from the last ten count. At bucket 123 that is 114 through 123, so a
            // slot still holding 113 or older is ignored.
            if (bucketNumber - tracker.BucketSlot[i] < Buckets)
                total += tracker.BucketCount[i];
        }

        // Peaks only grow and are never reset, and a rate equal to the peak does not flag.
        bool newPeakRate = total > tracker.PeakRate;
        if (newPeakRate)
            tracker.PeakRate = total;

        // PeakBytes is the largest single message, not a total.
        bool newPeakBytes = sizeBytes > tracker.PeakBytes;
        if (newPeakBytes)
            tracker.PeakBytes = sizeBytes;

        string name = rpcName.Length > MaxNameLength ? rpcName[..MaxNameLength] : rpcName;
        // Once 32 distinct names exist, new ones are counted under "<other>", which then becomes
        // one more key.
        if (!tracker.NameCounts.ContainsKey(name) && tracker.NameCounts.Count >= MaxTrackedNames)
            name = OtherNamesBucket;

        // A name not yet present leaves count at 0.
        tracker.NameCounts.TryGetValue(name, out int count);
        tracker.NameCounts[name] = count + 1;

        return new RecordResult(total, newPeakRate, newPeakBytes);
    }

    internal int PeakRate(int actorNumber)
    {
        // An actor never recorded reports 0.
        return trackers.TryGetValue(actorNumber, out Tracker? tracker) ? tracker.PeakRate : 0;
    }

    internal int PeakBytes(int actorNumber)
    {
        return trackers.TryGetValue(actorNumber, out Tracker? tracker) ? tracker.PeakBytes : 0;
    }

    internal int PeakCommandRate(int actorNumber)
    {
        return commandTrackers.TryGetValue(actorNumber, out Tracker? tracker) ? tracker.PeakRate : 0;
    }

    internal string TopNames(int actorNumber, int n)
    {
        return TopNamesIn(trackers, actorNumber, n);
    }

    internal string TopCommandNames(int actorNumber, int n)
    {
        return TopNamesIn(commandTrackers, actorNumber, n);
    }

    private static string TopNamesIn(Dictionary<int, Tracker> table, int actorNumber, int n)
    {
        if (!table.TryGetValue(actorNumber, out Tracker? tracker) || tracker.NameCounts.Count == 0)
            return "none";

        var entries = new List<KeyValuePair<string, int>>(tracker.NameCounts);
        // Sorted by descending count. List.Sort is unstable, so names with equal counts come in no
        // fixed order.
        entries.Sort((a, b) => b.Value.CompareTo(a.Value));

        // Control characters are stripped before names reach the log.
        var sb = new StringBuilder();
        // Builds output such as "Foo=5, Bar=2". An n of zero or less yields an empty string.
        for (int i = 0; i < entries.Count && i < n; i++)
        {
            if (i > 0)
                sb.Append(", ");

            string raw = entries[i].Key;
            for (int c = 0; c < raw.Length; c++)
            {
                if (!char.IsControl(raw[c]))
                    sb.Append(raw[c]);
            }

            int count = entries[i].Value;
            sb.Append('=');
            sb.Append(count);
        }

        return sb.ToString();
    }

    internal bool MarkHandled(int actorNumber)
    {
        return handledActors.Add(actorNumber);
    }

    internal void RearmHandled()
    {
        // Clears every flag, so each actor can be marked once more.
        handledActors.Clear();
    }

    internal void Forget(int actorNumber)
    {
        trackers.Remove(actorNumber);
        commandTrackers.Remove(actorNumber);
        handledActors.Remove(actorNumber);
    }

    internal void Clear()
    {
        trackers.Clear();
        commandTrackers.Clear();
        handledActors.Clear();
    }
}
