namespace SharePermissions.Net;

using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

// Per-sender RPC rate and payload counters. They are evidence, not a switch: nothing is
// dropped here. Game RPCs and command traffic are kept in two separate tables so that one
// kind of traffic cannot blur the peaks of the other.
internal sealed class RpcFloodMonitor
{
    /// <summary>
    /// One process-wide instance; the constructor is private.
    /// </summary>
    internal static RpcFloodMonitor Instance { get; } = new();

    // Tick-bucketed counters: 100 ms buckets covering the trailing second.
    private const int Buckets = 10;
    /// <summary>
    /// Buckets times BucketSeconds gives a one-second window, so Total is calls per trailing
    /// second.
    /// </summary>
    private const float BucketSeconds = 0.1f;

    // A modded sender controls the strings passed to photonView.RPC, so the per-name table is
    // bounded.
    private const int MaxTrackedNames = 32;
    private const int MaxNameLength = 64;
    /// <summary>
    /// Shared key for names that arrive after MaxTrackedNames distinct keys exist; it can push the
    /// count to 33.
    /// </summary>
    private const string OtherNamesBucket = "<other>";

    private sealed class Tracker
    {
        /// <summary>
        /// Peaks only rise; they reset only through Forget or Clear.
        /// </summary>
        internal int PeakRate;
        internal int PeakBytes;
        /// <summary>
        /// Absolute tick that last wrote each bucket, used to tell current counts from stale ones.
        /// </summary>
        internal readonly long[] BucketSlot = new long[Buckets];
        internal readonly int[] BucketCount = new int[Buckets];
        internal readonly Dictionary<string, int> NameCounts = new Dictionary<string, int>();

        internal Tracker()
        {
            // No bucket has served yet: -1 cannot equal a real (non-negative) bucket index.
            for (var i = 0; i < Buckets; i++)
            {
                BucketSlot[i] = -1;
            }
        }
    }

    private readonly Dictionary<int, Tracker> trackers = new Dictionary<int, Tracker>();
    private readonly Dictionary<int, Tracker> commandTrackers = new Dictionary<int, Tracker>();
    /// <summary>
    /// Actors already reported; MarkHandled returns false for repeats.
    /// </summary>
    private readonly HashSet<int> handledActors = new HashSet<int>();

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
        Dictionary<int, Tracker> table, int actorNumber, string rpcName, int sizeBytes)
    {
        if (table.TryGetValue(actorNumber, out var tracker) is false)
        {
            // A tracker is created on first traffic and lives until Forget or Clear.
            tracker = new Tracker();
            table[actorNumber] = tracker;
        }

        // The slot for a tick is reclaimed when it serves again, so the window expires on its own.
        var tick = (long)(Time.unscaledTime / BucketSeconds);
        // Double modulo keeps the index in 0..9 even for a negative tick.
        var bucket = (int)((tick % Buckets + Buckets) % Buckets);
        if (tracker.BucketSlot[bucket] != tick)
        {
            tracker.BucketSlot[bucket] = tick;
            tracker.BucketCount[bucket] = 0;
        }

        ++tracker.BucketCount[bucket];
        var total = 0;
        for (var i = 0; i < Buckets; i++)
        {
            // Only buckets written in the last ten ticks count. At tick 105, a bucket written at
            // tick 95 is excluded, while one written at tick 96 is included.
            if (tick - tracker.BucketSlot[i] < Buckets)
            {
                total += tracker.BucketCount[i];
            }
        }

        // Strictly greater, so matching the old peak does not report a new one.
        var newPeakRate = total > tracker.PeakRate;
        if (newPeakRate)
        {
            tracker.PeakRate = total;
        }

        // Byte peak is the largest single call, not a per-second total.
        var newPeakBytes = sizeBytes > tracker.PeakBytes;
        if (newPeakBytes)
        {
            tracker.PeakBytes = sizeBytes;
        }

        // Bound the distinct rpc names a sender can grow: long names are truncated, and past
        // the cap any new name is folded into one shared bucket.
        var key = rpcName.Length > MaxNameLength ? rpcName[..MaxNameLength] : rpcName;
        // A name already tracked keeps its own key even at the cap.
        if (tracker.NameCounts.ContainsKey(key) is false && tracker.NameCounts.Count >= MaxTrackedNames)
        {
            key = OtherNamesBucket;
        }

        tracker.NameCounts.TryGetValue(key, out var current);
        tracker.NameCounts[key] = current + 1;

        return new RecordResult(total, newPeakRate, newPeakBytes);
    }

    internal int PeakRate(int actorNumber)
    {
        return trackers.TryGetValue(actorNumber, out var tracker) ? tracker.PeakRate : 0;
    }

    internal int PeakBytes(int actorNumber)
    {
        return trackers.TryGetValue(actorNumber, out var tracker) ? tracker.PeakBytes : 0;
    }

    internal int PeakCommandRate(int actorNumber)
    {
        return commandTrackers.TryGetValue(actorNumber, out var tracker) ? tracker.PeakRate : 0;
    }

    // "Name=count" pairs, most frequent first, for the audit: hosts see what a flood consists of.
    internal string TopNames(int actorNumber, int n)
    {
        return TopNamesIn(trackers, actorNumber, n);
    }

    internal string TopCommandNames(int actorNumber, int n)
    {
        return TopNamesIn(commandTrackers, actorNumber, n);
    }

    private static string TopNamesIn(
        Dictionary<int, Tracker> table, int actorNumber, int n)
    {
        if (table.TryGetValue(actorNumber, out var tracker) is false || tracker.NameCounts.Count == 0)
        {
            return "none";
        }

        var entries = new List<KeyValuePair<string, int>>(tracker.NameCounts);
        // Descending by count; ties keep no guaranteed order.
        entries.Sort((a, b) => b.Value.CompareTo(a.Value));

        var sb = new StringBuilder();
        // Returns fewer than n pairs when fewer names exist; n of zero or less yields an empty
        // string.
        for (var i = 0; i < entries.Count && i < n; i++)
        {
            if (i > 0)
            {
                sb.Append(", ");
            }

            // A modded sender can put anything in the rpc name — including line breaks, which would forge fake audit entries.
            var name = entries[i].Key;
            for (var j = 0; j < name.Length; j++)
            {
                var c = name[j];
                if (char.IsControl(c) is false)
                {
                    sb.Append(c);
                }
            }

            sb.Append('=').Append(entries[i].Value);
        }

        return sb.ToString();
    }

    /// <summary>
    /// True only the first time since the last rearm, Forget or Clear.
    /// </summary>
    internal bool MarkHandled(int actorNumber) => handledActors.Add(actorNumber);

    // Lets already-handled actors be reported again.
    internal void RearmHandled() => handledActors.Clear();

    /// <summary>
    /// Drops all state for one actor, so a rejoin starts at zero peaks.
    /// </summary>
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

    internal readonly struct RecordResult
    {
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
}
