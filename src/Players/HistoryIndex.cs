/*
 * Answers per-player questions about the lobby's history: which removals target a player, what a
 * player did, and the newest name seen for a SteamID. Each public lookup parses the SteamID, calls
 * EnsureBuilt, then reads one of three dictionaries. EnsureBuilt rebuilds all three together
 * whenever its stamps show that the stored log, the buffered log, the persistence setting or the
 * history scope has changed. A rebuild walks stored past records first and buffered entries
 * second, feeding each distinct key once through Add, which sorts the entry into names, removals
 * and activity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SharePermissions.Core;

namespace SharePermissions.Players
{
    // The keyed view over the lobby's history, for the Members panel: one walk of the log (its memory and
    // the trimmed past), however many players the panel ranks. The shape keys the lobby list builds off:
    // one keyed index, rebuilt on a change.
    internal static class HistoryIndex
    {
        /// <summary>
        /// Removals keyed by target SteamID, each list in walk order: past records before buffered
        /// ones.
        /// </summary>
        private static readonly Dictionary<string, List<UI.RemovalFact>> removals
            = new Dictionary<string, List<UI.RemovalFact>>();
        /// <summary>
        /// Shared empty answer for an unknown or unreadable SteamID; callers receive it read-only,
        /// and nothing ever adds to it.
        /// </summary>
        private static readonly List<UI.RemovalFact> None = new List<UI.RemovalFact>();

        private static readonly Dictionary<string, List<UI.ActivityFact>> activity
            = new Dictionary<string, List<UI.ActivityFact>>();
        private static readonly List<UI.ActivityFact> NoActivity = new List<UI.ActivityFact>();

        private static readonly Dictionary<string, (DateTime when, string name)> names
            = new Dictionary<string, (DateTime, string)>();

        private static readonly List<UI.NamedId> scratch = new List<UI.NamedId>();

        /// <summary>
        /// The lookup key is the parsed value rewritten in invariant decimal digits; zero counts as
        /// no player.
        /// </summary>
        internal static IReadOnlyList<UI.RemovalFact> RemovalsOf(string steamId)
        {
            if (!SteamIdText.TryParse(steamId, out ulong v) || v == 0) return None;
            EnsureBuilt();
            string k = v.ToString(CultureInfo.InvariantCulture);
            return removals.TryGetValue(k, out List<UI.RemovalFact> list) ? list : None;
        }

        internal static IReadOnlyList<UI.ActivityFact> ActivityOf(string steamId)
        {
            if (!SteamIdText.TryParse(steamId, out ulong v) || v == 0) return NoActivity;
            EnsureBuilt();
            string k = v.ToString(CultureInfo.InvariantCulture);
            return activity.TryGetValue(k, out List<UI.ActivityFact> list) ? list : NoActivity;
        }

        internal static string LatestNameOf(string steamId)
        {
            if (!SteamIdText.TryParse(steamId, out ulong v) || v == 0) return null;
            EnsureBuilt();
            return names.TryGetValue(v.ToString(CultureInfo.InvariantCulture), out (DateTime when, string name) hit)
                ? hit.name : null;
        }

        /// <summary>
        /// Stamps of the inputs the dictionaries were last built from; builtBufferCount starts at
        /// -1, which no list count can match, so the first lookup always builds.
        /// </summary>
        private static int builtRevision = -1;
        private static int builtAppended = -1;
        private static int builtBufferCount = -1;
        private static bool builtPersist;
        private static string builtScope = "";

        private static void EnsureBuilt()
        {
            IReadOnlyList<string> buffered = AuditLog.GetEntries();
            bool persist = ModConfig.PersistHistory.Value;
            string scope = HistoryScope.Current();
            // All five stamps must match to reuse the dictionaries; a change in any one clears and
            // rebuilds all three.
            if (builtRevision == AuditStore.Revision && builtAppended == AuditLog.Appended
                && builtBufferCount == buffered.Count && builtPersist == persist && builtScope == scope)
                return;
            builtScope = scope;
            builtRevision = AuditStore.Revision;
            builtAppended = AuditLog.Appended;
            builtBufferCount = buffered.Count;
            builtPersist = persist;
            removals.Clear();
            activity.Clear();
            names.Clear();
            // A key seen in past records is skipped among buffered ones, so an entry kept in both
            // counts once, timed from its stored record.
            HashSet<string> seen = new HashSet<string>();
            // Past records come only with persistence on; a record stored without a time takes the
            // time read from its own text.
            if (persist)
                foreach ((DateTime when, string key) in AuditStore.PastRecords(scope))
                    if (seen.Add(key))
                        Add(when == default ? AuditStore.EventTimeOf(key) : when, key);
            foreach (string key in buffered)
                if (seen.Add(key))
                    Add(AuditStore.EventTimeOf(key), key);
        }

        /// <summary>
        /// For names, a later or equal time replaces the kept one, so of two entries with the same
        /// time the one walked later wins.
        /// </summary>
        private static void Add(DateTime when, string key)
        {
            scratch.Clear();
            UI.HistoryFacts.CollectNames(key, scratch);
            for (int n = 0; n < scratch.Count; n++)
            {
                UI.NamedId piece = scratch[n];
                if (!names.TryGetValue(piece.SteamId, out (DateTime when, string name) newest)
                    || when >= newest.when)
                    names[piece.SteamId] = (when, piece.Name);
            }
            if (UI.HistoryFacts.TryParseRemoval(when, key, out UI.RemovalFact fact))
            {
                if (!removals.TryGetValue(fact.TargetSteamId, out List<UI.RemovalFact> list))
                    removals[fact.TargetSteamId] = list = new List<UI.RemovalFact>();
                list.Add(fact);
                // A removal may also count as the actor's activity; either way the method returns,
                // so a removal is never also run through TryParseActivity.
                if (!UI.HistoryFacts.ActivityOf(fact, out UI.ActivityFact drop)) return;
                if (!activity.TryGetValue(drop.ActorSteamId, out List<UI.ActivityFact> dropList))
                    activity[drop.ActorSteamId] = dropList = new List<UI.ActivityFact>();
                dropList.Add(drop);
                return;
            }
            if (!UI.HistoryFacts.TryParseActivity(when, key, out UI.ActivityFact doing)) return;
            if (!activity.TryGetValue(doing.ActorSteamId, out List<UI.ActivityFact> doingList))
                activity[doing.ActorSteamId] = doingList = new List<UI.ActivityFact>();
            doingList.Add(doing);
        }
    }
}
