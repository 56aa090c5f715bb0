using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.Core
{
    /// <summary>
    /// The in-panel history's copy on disk (JSON lines) - kept so re-opening the panel after a game restart
    /// still shows recent moderation. Each line records its event time, the audit line and the history scope
    /// it entered under; only the newest <see cref="MaxSnapshot"/> entries are held in memory.
    /// </summary>
    internal static class AuditStore
    {
        /// <summary>Upper bound of entries held in memory and loaded at startup.</summary>
        private const int MaxSnapshot = 500;

        /// <summary>
        /// Oldest first. knownKeys mirrors the keys held here so that duplicates are refused
        /// without a scan.
        /// </summary>
        private static readonly List<(string display, string key, DateTime when, string scope)> past = new();
        private static readonly HashSet<string> knownKeys = new();
        private static string storePath;
        private static bool loaded;

        /// <summary>Bumps whenever the snapshot changes (append, load, clear) so an open panel can refresh.</summary>
        internal static int Revision { get; private set; }

        private static string StorePath
        {
            get
            {
                if (!string.IsNullOrEmpty(storePath)) return storePath;
                storePath = ModPaths.InDataDir("sharepermissions-history.jsonl", "sharepermissions-history.jsonl");
                return storePath;
            }
        }

        /// <summary>Reads the snapshot once (startup). Unreadable/missing store -> empty snapshot; never throws outward,
        /// so a broken file can't stop the plugin - the feature just degrades to "no carry-over" for this run.</summary>
        internal static void Init()
        {
            if (loaded) return;
            // Set before reading, so a load that fails is not retried later in the session.
            loaded = true;
            try
            {
                if (!File.Exists(StorePath)) return;

                var all = new List<(DateTime t, string k, string h)>();
                var seen = new HashSet<string>(); // duplicate keys collapse to their first row
                int total = 0, badLines = 0;    // lines that don't parse / carry no key — compacted away below

                foreach (var raw in File.ReadAllLines(StorePath))
                {
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    total++;
                    Line line = null;
                    try { line = JsonUtility.FromJson<Line>(raw); }
                    catch { /* torn partial write from a crash, or hand-edited junk */ }
                    if (line == null || string.IsNullOrEmpty(line.k)) { badLines++; continue; }
                    if (!seen.Add(line.k)) continue;
                    // An empty or unparsable time leaves t at default. Such rows show their raw
                    // line and report no instant.
                    DateTime.TryParse(line.t, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t);
                    all.Add((t, line.k, HistoryScopeCore.Clean(line.h)));
                }

                // Only the newest MaxSnapshot rows are kept.
                var tail = all.GetRange(Math.Max(0, all.Count - MaxSnapshot), all.Count - Math.Max(0, all.Count - MaxSnapshot));
                // With 800 readable rows the tail is rows 300 to 799. Scopes are settled on this
                // tail before the snapshot is built, so memory holds the final scope.
                bool changed = SettleLegacy(tail);
                foreach (var (t, k, h) in tail)
                {
                    knownKeys.Add(k);
                    past.Add((DisplayOf(t, k), k, t, h));
                }
                Revision++; // a window open at startup gets this initial snapshot

                if (past.Count > 0)
                    Plugin.Logger.LogInfo(string.Format("[SharePermissions] Loaded {0} persisted history entries", past.Count));

                if (badLines > 0)
                    Plugin.Logger.LogWarning(string.Format("[SharePermissions] History store: {0} unreadable line(s) skipped (hand edit or truncated write) - dropped at the next compaction", badLines));

                // Rewrites the file only when scopes were filled in or it holds more than 1000
                // non-blank lines (bad and duplicate ones included). Nothing is rewritten while
                // persistence is off.
                if (ModConfig.PersistHistory.Value && (changed || total > 1000))
                    Compact(tail);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("[SharePermissions] History snapshot load failed: " + e.Message);
            }
        }

        /// <summary>
        /// Gives rows without a scope (written by an earlier version) one: a row whose forensic-log line is found in
        /// this computer's forensic log becomes "me", every other one "other". Returns true when rows were changed;
        /// false when there was nothing to settle or the forensic log couldn't be read.
        /// </summary>
        private static bool SettleLegacy(List<(DateTime t, string k, string h)> tail)
        {
            // Groups rows by the line they would have in the forensic log, so one file line marks
            // every row that produced it.
            var pool = new Dictionary<string, List<int>>();
            for (int i = 0; i < tail.Count; i++)
            {
                if (tail[i].h != "") continue;
                // ForensicLine gives null for a row without a time. The NUL-prefixed placeholder
                // can't equal a line this plugin wrote, since written lines have control
                // characters replaced by spaces.
                string f = HistoryScopeCore.ForensicLine(tail[i].t, tail[i].k);
                string key = f ?? "\0" + i; // no time (unmatchable) -> always Others
                if (!pool.TryGetValue(key, out var q)) pool[key] = q = new List<int>();
                q.Add(i);
            }
            if (pool.Count == 0) return false;

            var mine = new HashSet<int>();
            try
            {
                // If the file can't be read, every legacy row keeps its empty scope and no
                // compaction is triggered by them, so matching is tried again at the next start.
                var path = AuditLog.ForensicLogPath;
                if (File.Exists(path))
                    foreach (var fl in File.ReadLines(path))
                        if (pool.TryGetValue(fl, out var idxs)) mine.UnionWith(idxs);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("[SharePermissions] History store: old entries could not be matched to the forensic log (" + e.Message + ") - they stay hidden until the next start");
                return false;
            }

            int legacy = 0;
            // Legacy rows with no match, including those without a time, become "other".
            for (int i = 0; i < tail.Count; i++)
                if (tail[i].h == "") { legacy++; tail[i] = (tail[i].t, tail[i].k, mine.Contains(i) ? "me" : "other"); }

            Plugin.Logger.LogInfo($"[SharePermissions] History store: {legacy} entries from before lobbies were told apart - {mine.Count} are this computer's own, {legacy - mine.Count} came from other hosts' lobbies and are no longer shown");
            return true;
        }

        /// <summary>Called per memory-buffer append (audit line, raw key unstripped).</summary>
        internal static void TryAppend(string entry, string scope)
        {
            try
            {
                // With persistence off nothing is recorded, not even in memory. PastEntries then
                // lists only what was loaded at startup.
                if (!ModConfig.PersistHistory.Value) return;
                if (!knownKeys.Add(entry)) return; // AddSynced/relay paths could feed the same line twice -> keeps the snapshot duplication-free

                if (string.IsNullOrEmpty(scope)) scope = "other"; // fail safe: unknown origin lands under Others, never in the personal row

                // A line without an [HH:mm:ss] prefix is stamped with the current time.
                var t = EventTimeOf(entry);
                string json = JsonUtility.ToJson(new Line { t = t.ToString("o", CultureInfo.InvariantCulture), k = entry, h = scope });
                // Disk is written before memory. If this throws, the catch takes the key back out,
                // so memory never holds a row the file lacks.
                File.AppendAllText(StorePath, json + Environment.NewLine);

                past.Add((DisplayOf(t, entry), entry, t, scope));
                Revision++; // an open panel sees the new record on its next refresh
                // At capacity the oldest entry leaves memory and its key may be appended again.
                if (past.Count > MaxSnapshot)
                {
                    // The 501st append evicts the oldest row, and that row's key can then be
                    // stored again.
                    var dropped = past[0].key;
                    past.RemoveAt(0);
                    knownKeys.Remove(dropped);
                }
            }
            catch (Exception e)
            {
                knownKeys.Remove(entry); // not written -> don't pretend it was
                Plugin.Logger.LogError(string.Format("[SharePermissions] History persist failed: {0}", e));
            }
        }

        /// <summary>
        /// Instant of the entry's [HH:mm:ss] prefix on today's date (or yesterday's when that lies more than 12 hours
        /// ahead); the current time when the entry has no prefix.
        /// </summary>
        internal static DateTime EventTimeOf(string entry) => TryEventTimeOf(entry, out var when) ? when : DateTime.Now;

        /// <summary> <see cref="EventTimeOf"/> without the Now fallback: false when the entry carries no readable prefix. </summary>
        internal static bool TryEventTimeOf(string entry, out DateTime when)
        {
            var now = DateTime.Now;
            int end = entry.IndexOf(']');
            // Parses the text from index 1 up to the first ']'. Anything that isn't an exact
            // hh:mm:ss gives false.
            if (end > 1 && TimeSpan.TryParseExact(entry.Substring(1, end - 1), @"hh\:mm\:ss", CultureInfo.InvariantCulture, out var tod))
            {
                // At 01:00 a [23:30:00] prefix gives today 23:30. That is more than 12 hours
                // ahead, so it becomes yesterday 23:30.
                var candidate = now.Date + tod;
                if (candidate > now.AddHours(12)) candidate = candidate.AddDays(-1); // far ahead of the clock -> it was yesterday
                when = candidate;
                return true;
            }
            when = default;
            return false;
        }

        /// <summary>
        /// Rewrites the store with <paramref name="keep"/> through a .tmp file and replace, so a crash leaves either
        /// the old or the new file whole.
        /// </summary>
        private static void Compact(List<(DateTime t, string k, string h)> keep)
        {
            string tmp = StorePath + ".tmp";
            bool built = false;
            try
            {
                var lines = new List<string>(keep.Count);
                foreach (var (t, k, h) in keep)
                    lines.Add(JsonUtility.ToJson(new Line { t = t.ToString("o", CultureInfo.InvariantCulture), k = k, h = h }));
                // The whole new content goes to the temp file before the store itself is touched.
                File.WriteAllLines(tmp, lines);
                built = true;
                // When Replace throws, the copy overwrites the store and the temp file is dropped
                // on a best-effort basis.
                try { File.Replace(tmp, StorePath, null); }
                catch { File.Copy(tmp, StorePath, true); try { File.Delete(tmp); } catch { } }
                Plugin.Logger.LogInfo(string.Format("[SharePermissions] Compacted history store to {0} entries", lines.Count));
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("[SharePermissions] History compaction skipped: " + e.Message);
                try
                {
                    if (built && !File.Exists(StorePath)) File.Move(tmp, StorePath); // Replace failed midway -> install the built file
                    else if (File.Exists(tmp)) File.Delete(tmp);
                }
                catch { }
            }
        }

        /// <summary>Snapshot entries for panel seeding: (display line, generation instant or null when unknown). The newest up to <paramref name="maxCount"/> entries visible in <paramref name="scope"/> and not in <paramref name="excludeKeys"/>, returned oldest first.</summary>
        internal static List<(string line, DateTime? when)> PastEntries(int maxCount, ICollection<string> excludeKeys, string scope)
        {
            var result = new List<(string, DateTime?)>();
            if (maxCount <= 0) return result; // "make it 0 to stop it listing" must really list nothing, not skip the filter below
            // Walks from newest to oldest so the cap keeps the latest rows, then reverses to
            // oldest first.
            for (int i = past.Count - 1; i >= 0 && result.Count < maxCount; i--)
                if (HistoryScopeCore.Shows(past[i].scope, scope) && !excludeKeys.Contains(past[i].key))
                    result.Add((past[i].display, past[i].when == default ? (DateTime?)null : past[i].when));
            result.Reverse();
            return result;
        }

        /// <summary> Stored generation instant of the newest snapshot entry with this key; false when it's absent or has no instant. </summary>
        internal static bool TryStoredTimeOf(string key, out DateTime when)
        {
            for (int i = past.Count - 1; i >= 0; i--)
                if (past[i].key == key) { when = past[i].when; return when != default; }
            when = default;
            return false;
        }

        /// <summary> Snapshot entries with their generation instants that are visible in <paramref name="scope"/>. </summary>
        internal static List<(DateTime when, string entry)> PastRecords(string scope)
        {
            var result = new List<(DateTime, string)>(past.Count);
            foreach (var (_, key, when, s) in past)
                if (HistoryScopeCore.Shows(s, scope)) result.Add((when, key));
            return result;
        }

        /// <summary>User-requested delete: removes (or empties) the store file, then clears the in-memory snapshot.</summary>
        internal static bool ClearAll()
        {
            try
            {
                // If deleting fails, the file is emptied instead. Either way the next load finds
                // no rows.
                if (File.Exists(StorePath)) File.Delete(StorePath);
            }
            catch
            {
                try { File.WriteAllText(StorePath, ""); }
                catch (Exception e)
                {
                    Plugin.Logger.LogError(string.Format("[SharePermissions] History clear failed: {0}", e));
                    return false; // the file wasn't emptied -> don't claim it was cleared
                }
            }
            // Memory is wiped only after the disk succeeded, so store and panel stay the same history.
            past.Clear();
            // Clearing the keys lets the same lines be stored again after a wipe.
            knownKeys.Clear();
            Revision++;
            return true;
        }

        /// <summary> Replaces the entry's [HH:mm:ss] prefix with a [MM-dd HH:mm] stamp of <paramref name="t"/>. </summary>
        private static string DisplayOf(DateTime t, string key)
        {
            // Rows without an instant keep their raw text.
            if (t == default) return key;
            var bracket = key.IndexOf("] ", StringComparison.Ordinal);
            var rest = bracket >= 0 ? key.Substring(bracket + 2) : key;
            // For example, "[14:05:09] text" becomes "[MM-dd 14:05] text", with t supplying the
            // month and day.
            return string.Format("[{0:MM-dd HH:mm}] {1}", t, rest);
        }

        /// <summary>
        /// JsonUtility reads and writes public fields by name, so renaming t, k or h stops existing
        /// store lines from loading.
        /// </summary>
        [Serializable]
        private sealed class Line
        {
            public string t = ""; // ISO 8601 — event time
            public string k = ""; // Audit line as written (the dedup key)
            public string h = ""; // History scope a line entered under - empty in store files of earlier versions
        }
    }
}
