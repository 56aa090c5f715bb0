using System;
using System.Collections.Generic;
using System.Globalization;
using SharePermissions.Core;
using UnityEngine;

namespace SharePermissions.Players
{
    // One entry of the player's own ban list.
    internal readonly struct OwnBanEntry
    {
        internal readonly ulong SteamId;
        internal readonly string DisplayName;
        internal readonly string Reason;
        // When the entry was made, in UTC ticks.
        internal readonly long CreatedTicks;
        internal readonly OwnBanFlags Flags;

        internal OwnBanEntry(ulong steamId, string displayName, string reason, long createdTicks,
                             OwnBanFlags flags)
        {
            SteamId = steamId;
            DisplayName = displayName ?? "";
            Reason = reason ?? "";
            CreatedTicks = createdTicks;
            Flags = flags;
        }

        // An entry that is not an owed lift is a ban.
        internal bool IsBan => (Flags & OwnBanFlags.OwedLift) == 0;
        internal bool IsMirrored => (Flags & OwnBanFlags.Mirrored) != 0;
    }

    // File format, one ban per line ('#' comments and blank lines skipped on read):
    //   STEAMID:NAME(base64):REASON(base64):CREATED(UTC ticks):FLAGS
    // Names and reasons are arbitrary text, so they travel UTF-8 inside base64 - never
    // delimiter-escaped raw. The created time needs no base64: a decimal integer cannot
    // contain the delimiter.
    internal static class OwnBanListCore
    {
        internal static Dictionary<ulong, OwnBanEntry> Parse(string text, out int skipped)
        {
            var map = new Dictionary<ulong, OwnBanEntry>();
            skipped = 0;
            if (string.IsNullOrEmpty(text)) return map;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                // Comment and blank lines are not counted as skipped.
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (!TryParseLine(line, out OwnBanEntry e)) { skipped++; continue; }
                // When an id appears twice, the later line wins.
                map[e.SteamId] = e;
            }
            return map;
        }

        private static bool TryParseLine(string line, out OwnBanEntry entry)
        {
            entry = default;
            string[] f = line.Split(':');
            // Base64 never contains ':', so every valid line has exactly five fields; extra fields
            // are ignored.
            if (f.Length < 5) return false;

            // NumberStyles.None refuses a sign, spaces and separators; SteamID 0 is refused
            // because it cannot be a lookup key.
            if (!ulong.TryParse(f[0], NumberStyles.None, CultureInfo.InvariantCulture, out ulong steamId) || steamId == 0)
                return false;
            if (!long.TryParse(f[3], NumberStyles.None, CultureInfo.InvariantCulture, out long createdTicks)
                || createdTicks < 0 || createdTicks > DateTime.MaxValue.Ticks)
                return false;
            if (!int.TryParse(f[4], NumberStyles.None, CultureInfo.InvariantCulture, out int rawFlags))
                return false;
            if (!TryFromB64(f[1], out string name) || !TryFromB64(f[2], out string reason)) return false;

            // Only bits 1 and 2 are kept, so unknown flag bits are dropped when the file is next
            // written.
            entry = new OwnBanEntry(steamId, name, reason, createdTicks, (OwnBanFlags)(rawFlags & 3));
            return true;
        }

        internal static string Serialize(IEnumerable<OwnBanEntry> entries)
        {
            var sorted = new List<OwnBanEntry>(entries);
            // Sorting by id makes the same set of entries always give the same file text.
            sorted.Sort((a, b) => a.SteamId.CompareTo(b.SteamId));
            var sb = new System.Text.StringBuilder();
            sb.Append("# SharePermissions ban list: STEAMID:NAME(base64):REASON(base64):CREATED(UTC ticks):FLAGS(1 copied to BanEnforcer, 2 lift owed to BanEnforcer)\n");
            foreach (OwnBanEntry e in sorted)
                sb.Append(e.SteamId.ToString(CultureInfo.InvariantCulture)).Append(':')
                  .Append(B64(e.DisplayName)).Append(':')
                  .Append(B64(e.Reason)).Append(':')
                  .Append(e.CreatedTicks.ToString(CultureInfo.InvariantCulture)).Append(':')
                  .Append(((int)e.Flags).ToString(CultureInfo.InvariantCulture)).Append('\n');
            return sb.ToString();
        }

        // Projection for the ban list column only.
        internal static BanRecord ToRecord(OwnBanEntry e)
        {
            return new BanRecord(e.SteamId, e.DisplayName, e.Reason,
                new DateTime(e.CreatedTicks, DateTimeKind.Utc), default(DateTime), "");
        }

        // BanEnforcer.dat with the player's list folded in: on a player-id collision the
        // BanEnforcer row keeps its name and reason but takes the own entry's created time,
        // everything else BanEnforcer holds passes through untouched, and the final order is
        // newest-ban-first regardless of which list an entry came from. `be` is null when
        // BanEnforcer is absent/unreadable.
        internal static List<BanRecord> Merge(List<BanRecord> be, IEnumerable<OwnBanEntry> own)
        {
            var ownMap = new Dictionary<ulong, OwnBanEntry>();
            foreach (OwnBanEntry e in own)
                if (e.IsBan)
                    ownMap[e.SteamId] = e;

            var merged = new List<BanRecord>();
            var seen = new HashSet<ulong>();
            if (be != null)
                foreach (BanRecord r in be)
                {
                    // Zero ids and repeated BanEnforcer rows are dropped; the first row for each
                    // id is kept.
                    if (r.SteamId == 0 || !seen.Add(r.SteamId)) continue;
                    merged.Add(ownMap.TryGetValue(r.SteamId, out OwnBanEntry e)
                        ? new BanRecord(r.SteamId, r.DisplayName, r.Reason,
                                        new DateTime(e.CreatedTicks, DateTimeKind.Utc), default(DateTime), "")
                        : r);
                }
            foreach (OwnBanEntry e in ownMap.Values)
                if (seen.Add(e.SteamId)) merged.Add(ToRecord(e));

            // Newest ban first. Ties keep intake order.
            var idx = new List<KeyValuePair<int, BanRecord>>(merged.Count);
            for (int i = 0; i < merged.Count; i++) idx.Add(new KeyValuePair<int, BanRecord>(i, merged[i]));
            idx.Sort((a, b) =>
            {
                int c = b.Value.CreatedUtc.CompareTo(a.Value.CreatedUtc);
                return c != 0 ? c : a.Key.CompareTo(b.Key);
            });
            merged.Clear();
            foreach (KeyValuePair<int, BanRecord> kv in idx) merged.Add(kv.Value);
            return merged;
        }

        // Mirrored bans that were seen in BanEnforcer this session and are gone from it now.
        // `beIdsNow` is BanEnforcer's id set right now.
        internal static List<ulong> MirroredLiftedOutside(IEnumerable<OwnBanEntry> own,
                                                          HashSet<ulong> beIdsNow,
                                                          HashSet<ulong> seenOnBeThisSession)
        {
            var lifted = new List<ulong>();
            foreach (OwnBanEntry e in own)
                if (e.IsBan && e.IsMirrored
                    && seenOnBeThisSession.Contains(e.SteamId)
                    && !beIdsNow.Contains(e.SteamId))
                    lifted.Add(e.SteamId);
            return lifted;
        }

        private static string B64(string s) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s ?? ""));

        // An empty field reads as empty text; malformed base64 rejects the line.
        private static bool TryFromB64(string s, out string text)
        {
            text = "";
            // An empty name or reason serialises to an empty string, so an empty field is
            // accepted.
            if (s.Length == 0) return true;
            try
            {
                text = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(s));
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }

    // The file access over the shared PrivateTextFile. An unreadable file is retried at most
    // every 30s. `Changed` fires after a successful save and when a re-read changes the list.
    internal static class OwnBanStore
    {
        private const double RetrySeconds = 30;

        internal static event System.Action Changed;

        private static readonly PrivateTextFile file = new PrivateTextFile("SharePermissions.Bans.dat", null);

        // Null until the first read. While the file is unreadable every ban-list change is
        // refused - treating an unreadable file as empty and then saving would overwrite the
        // player's own ban list with just this session's changes.
        private static Dictionary<ulong, OwnBanEntry> entries;
        private static bool fileUnreadable;
        private static DateTime nextUnreadableRetry;
        private static bool unreadableWriteLogged;

        private static Dictionary<ulong, OwnBanEntry> Entries
        {
            get
            {
                // Another process saved the file: take its version before anything changes.
                bool reread = entries != null && !fileUnreadable && file.ChangedOutside();
                if (entries != null && fileUnreadable && DateTime.UtcNow >= nextUnreadableRetry)
                    reread = true;
                if (entries != null && !reread) return entries;

                bool wasNull = entries == null;
                string text = file.Read();
                bool wasUnreadable = fileUnreadable;
                // Read returns null when the file is unreadable.
                fileUnreadable = text == null;
                if (fileUnreadable)
                {
                    nextUnreadableRetry = DateTime.UtcNow.AddSeconds(RetrySeconds);
                    if (entries == null) entries = new Dictionary<ulong, OwnBanEntry>();
                    // The first failure empties the map; a failed retry leaves it as it is.
                    if (!wasUnreadable) entries.Clear();
                    // Once per unreadable episode.
                    if (!wasUnreadable) Changed?.Invoke();
                    return entries;
                }

                entries = OwnBanListCore.Parse(text, out int skipped);
                if (skipped > 0)
                    Plugin.Logger.LogWarning(
                        $"SharePermissions.Bans.dat: {skipped} malformed line(s) skipped (they stay in the file until the next change rewrites it)");
                if (wasUnreadable) Plugin.Logger.LogInfo("SharePermissions.Bans.dat is readable again");
                unreadableWriteLogged = false;
                // The first read does not raise Changed; a later re-read does, even if nothing in
                // it changed.
                if (!wasNull) Changed?.Invoke(); // count/rows changed (first read is the file's start)
                return entries;
            }
        }

        // Forces a read first, so a list that was never read does not count as unreadable.
        internal static bool Available
        {
            get
            {
                // Reading Entries runs the re-read or retry logic that sets fileUnreadable.
                _ = Entries;
                return !fileUnreadable;
            }
        }

        internal static int Count
        {
            get
            {
                int n = 0;
                foreach (OwnBanEntry e in Entries.Values) if (e.IsBan) n++;
                return n;
            }
        }

        // Entries owed a lift (OwnBanFlags.OwedLift).
        internal static int OwedCount
        {
            get
            {
                int n = 0;
                foreach (OwnBanEntry e in Entries.Values) if (!e.IsBan) n++;
                return n;
            }
        }

        // Inserts or replaces a ban this player accepted. Returns false on a file problem so
        // callers can keep their own bookkeeping in step. SteamID 0 is refused - no lookup key.
        internal static bool TryAdd(BanRecord record, bool mirrored)
        {
            if (record.SteamId == 0) return false;
            var m = Entries;
            // The map has already been fetched, so the check reflects the state after any retry.
            if (fileUnreadable) { LogRefusedWrite(); return false; }
            bool had = m.TryGetValue(record.SteamId, out OwnBanEntry old);
            m[record.SteamId] = new OwnBanEntry(record.SteamId, record.DisplayName, record.Reason,
                                                record.CreatedUtc.Ticks,
                                                mirrored ? OwnBanFlags.Mirrored : OwnBanFlags.None);
            // On a failed save the previous entry is put back, so memory matches the file.
            if (Save()) return true;
            Restore(record.SteamId, had, old);
            return false;
        }

        // oweBeLift is the caller's verdict that a lift is still owed elsewhere: the entry is
        // then replaced by an owed-lift marker instead of being removed. An entry that is
        // already owed stays as it is.
        internal static bool TryRemove(ulong steamId, bool oweBeLift)
        {
            var m = Entries;
            if (fileUnreadable) { LogRefusedWrite(); return false; }
            bool had = m.TryGetValue(steamId, out OwnBanEntry old);
            if (!had && !oweBeLift) return true; // nothing here, nothing elsewhere to lift
            // Keeps the original time on an existing owed marker instead of restamping it.
            if (had && !old.IsBan && oweBeLift) return true; // already owed - nothing changes

            // An owed marker replaces a ban or is created even when there was no entry.
            if (oweBeLift) m[steamId] = new OwnBanEntry(steamId, "", "", DateTime.UtcNow.Ticks, OwnBanFlags.OwedLift);
            else           m.Remove(steamId);
            if (Save()) return true;
            Restore(steamId, had, old);
            return false;
        }

        // True when this own list holds a BAN for the id - an OwedLift marker is NOT a ban.
        // Use IsOwed to detect a pending lift.
        internal static bool TryGetBan(ulong steamId, out OwnBanEntry entry)
            => Entries.TryGetValue(steamId, out entry) && entry.IsBan;

        internal static bool Contains(ulong steamId) => TryGetBan(steamId, out _);

        // True when this own list owes a lift for the id.
        internal static bool IsOwed(ulong steamId)
            => Entries.TryGetValue(steamId, out OwnBanEntry e) && !e.IsBan;

        internal static List<OwnBanEntry> AllEntries() => new List<OwnBanEntry>(Entries.Values);

        // The ids of entries with the OwedLift flag.
        internal static List<ulong> OwedLifts()
        {
            var result = new List<ulong>();
            foreach (OwnBanEntry e in Entries.Values)
                if (!e.IsBan) result.Add(e.SteamId);
            return result;
        }

        // Removes an entry that is an owed lift; bans are left alone.
        internal static void ClearOwed(ulong steamId)
        {
            var m = Entries;
            if (fileUnreadable) return;
            // Saves only when an entry was actually removed.
            if (m.TryGetValue(steamId, out OwnBanEntry e) && !e.IsBan && m.Remove(steamId)) Save();
        }

        // Removes the given ids' bans in one save; owed-lift markers are left alone. Returns
        // false when the file could not be written - the bans are then kept in memory.
        internal static bool DropBans(IEnumerable<ulong> ids)
        {
            var m = Entries;
            if (fileUnreadable) return false;
            var dropped = new List<OwnBanEntry>();
            foreach (ulong id in ids)
                if (m.TryGetValue(id, out OwnBanEntry e) && e.IsBan && m.Remove(id)) dropped.Add(e);
            // When nothing matched there is nothing to write, so the save is skipped.
            if (dropped.Count == 0 || Save()) return true;
            foreach (OwnBanEntry e in dropped) m[e.SteamId] = e; // couldn't persist - keep in memory
            return false;
        }

        // Returns false on a file problem; the caller rolls the change back in memory.
        private static bool Save()
        {
            // Refuses to write a file that was never read, so an unseen list is never overwritten.
            if (entries == null) return false; // nothing was ever read or written
            bool saved = file.Write(OwnBanListCore.Serialize(entries.Values));
            if (saved) Changed?.Invoke();
            else Plugin.Logger.LogWarning("SharePermissions.Bans.dat could not be written - the ban list change was not made");
            return saved;
        }

        private static void Restore(ulong steamId, bool had, OwnBanEntry before)
        {
            if (entries == null) return;
            if (had) entries[steamId] = before;
            else entries.Remove(steamId);
        }

        // Logged once until the file reads again.
        private static void LogRefusedWrite()
        {
            if (unreadableWriteLogged) return;
            unreadableWriteLogged = true;
            Plugin.Logger.LogWarning("SharePermissions.Bans.dat is unreadable - the own ban list is not changed until it can be read again");
        }
    }
}
