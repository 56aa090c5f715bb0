using System;
using System.Collections.Generic;
using System.Globalization;
using SharePermissions.Core;
using SharePermissions.UI;

namespace SharePermissions.Players;

// Indexes this mod's own log by account: the removals it suffered, the actions it took and the latest
// name it was seen under. The index is rebuilt only when the log or the persist switch has moved, so
// reopening the people screen doesn't parse the log again.
internal static class HistoryIndex
{
    /// <summary>
    /// These maps are keyed by the decimal SteamID64 text, which is the same canonical form the
    /// lookups below build.
    /// </summary>
    static readonly Dictionary<string, List<RemovalFact>> removals = new Dictionary<string, List<RemovalFact>>();
    /// <summary>
    /// A shared empty result, so callers must never add to it.
    /// </summary>
    static readonly List<RemovalFact> None = new List<RemovalFact>();
    static readonly Dictionary<string, List<ActivityFact>> activity = new Dictionary<string, List<ActivityFact>>();
    static readonly List<ActivityFact> NoActivity = new List<ActivityFact>();
    static readonly Dictionary<string, (DateTime At, string Name)> names = new Dictionary<string, (DateTime, string)>();
    static readonly List<NamedId> scratch = new List<NamedId>();
    /// <summary>
    /// -1 never matches a real revision or count, so the first call always builds.
    /// </summary>
    static int builtRevision = -1;
    static int builtAppended = -1;
    static int builtBufferCount = -1;
    // Whether the snapshot below was built with persist_log_history on or off - toggling it rebuilds,
    // so the list never lags the switch by a revision
    static bool builtPersist;

    internal static IReadOnlyList<RemovalFact> RemovalsOf(string? steamId)
    {
        // one canonical spelling per id, whatever shape the room hands here
        if (!SteamIdText.TryParse(steamId, out ulong sid) || sid == 0) return None;
        EnsureBuilt();
        // The key is built after EnsureBuilt, but it depends only on sid, so the order between
        // them does not matter.
        string key = sid.ToString(CultureInfo.InvariantCulture);
        return removals.TryGetValue(key, out var list) ? list : None;
    }

    // Everything this host's log says an account did to others. This hands back the snapshot itself
    // (the people screen reads it every redraw), so its caller must not keep the list or edit it.
    internal static IReadOnlyList<ActivityFact> ActivityOf(string? steamId)
    {
        if (!SteamIdText.TryParse(steamId, out ulong sid) || sid == 0) return NoActivity;
        EnsureBuilt();
        string key = sid.ToString(CultureInfo.InvariantCulture);
        return activity.TryGetValue(key, out var list) ? list : NoActivity;
    }

    // The name this account was last seen under in the log. null when the log says nothing.
    internal static string? LatestNameOf(string? steamId)
    {
        if (!SteamIdText.TryParse(steamId, out ulong sid) || sid == 0) return null;
        EnsureBuilt();
        string key = sid.ToString(CultureInfo.InvariantCulture);
        return names.TryGetValue(key, out var name) ? name.Name : null;
    }

    static void EnsureBuilt()
    {
        // The entries are fetched before the staleness check because their count is part of that
        // check.
        var entries = AuditLog.GetEntries(); // also stamps HistoryStamp
        bool persist = ModConfig.PersistHistory.Value;
        // Lines trimmed from the head of the retained view shift the count without moving Appended,
        // so a trim rebuilds too
        if (builtRevision == AuditStore.Revision && builtAppended == AuditLog.Appended
            && builtBufferCount == entries.Count && builtPersist == persist) return;
        builtRevision = AuditStore.Revision;
        builtAppended = AuditLog.Appended;
        builtBufferCount = entries.Count;
        builtPersist = persist;
        // A full rebuild rather than an incremental one, because trims and persist toggles can
        // remove lines.
        removals.Clear();
        activity.Clear();
        names.Clear();
        // a line in both halves is filed once, from whichever half comes first
        var filed = new HashSet<string>();
        // the persisted past first when persisting, the buffer second
        if (persist)
            foreach (var record in AuditStore.PastRecords())
            {
                if (!filed.Add(record.Key)) continue;
                // a record without a time of its own takes the one its line carries
                Add(record.At == default ? AuditStore.EventTimeOf(record.Key) : record.At, record.Key);
            }
        // In the non-persist case only the buffer is indexed, so turning persist off drops past
        // records from every list.
        foreach (string entry in entries)
        {
            if (!filed.Add(entry)) continue;
            Add(AuditStore.EventTimeOf(entry), entry);
        }
    }

    static void Add(DateTime at, string key)
    {
        scratch.Clear();
        HistoryFacts.CollectNames(key, scratch);
        foreach (var named in scratch)
            if (!names.TryGetValue(named.SteamId, out var seen) || at >= seen.At)
                names[named.SteamId] = (at, named.Name);
        // a kick or a ban settles the target's room entry AND counts as activity - one line, both facts
        if (HistoryFacts.TryParseRemoval(at, key, out var removal))
        {
            if (!removals.TryGetValue(removal.TargetSteamId, out var list))
                removals[removal.TargetSteamId] = list = new List<RemovalFact>();
            list.Add(removal);
            // The actor side of a removal is also filed as activity, so one kick line shows up on
            // both accounts.
            if (HistoryFacts.ActivityOf(removal, out var action))
            {
                if (!activity.TryGetValue(action.ActorSteamId, out var actioned))
                    activity[action.ActorSteamId] = actioned = new List<ActivityFact>();
                actioned.Add(action);
            }
            // A line parsed as a removal is not also tried as plain activity, which avoids
            // counting it twice.
            return;
        }
        if (!HistoryFacts.TryParseActivity(at, key, out var acted)) return;
        if (!activity.TryGetValue(acted.ActorSteamId, out var listed))
            activity[acted.ActorSteamId] = listed = new List<ActivityFact>();
        listed.Add(acted);
    }
}
