/*
 * Keeps a bounded table of players seen in rooms, keyed by canonical Steam ID text, and converts
 * it to and from one line of text. In that text, entries are separated by commas, and each entry
 * has nine '|' fields. Name and lobby are base64-encoded, so separators inside them cannot split a
 * field. NoteSeen and AddMinute update the map in place, with NoteSeen calling Evict to hold the
 * size at MaxEntries. CountsSession decides whether a sighting starts a session, and SaveDue paces
 * the disk writes. Matches filters by a query, Ordered sorts, and Split turns minutes into hours
 * and minutes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SharePermissions.Players
{
    internal static class RecentPlayersCore
    {
        /// <summary>
        /// Starred entries are never evicted, so a table holding more starred players than this can
        /// stay above the bound.
        /// </summary>
        internal const int MaxEntries = 300;
        internal const int MaxName = 32;
        internal const int MaxLobby = 40;
        /// <summary>
        /// Every counter saturates here, through Bump when counting and through TryCount when
        /// parsing.
        /// </summary>
        private const int MaxCount = 1000000;

        internal static Dictionary<string, RecentPlayer> Parse(string text)
        {
            var map = new Dictionary<string, RecentPlayer>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(text)) return map;
            foreach (var raw in text.Split(','))
            {
                var p = ParseEntry(raw.Trim());
                // A later entry with the same id replaces an earlier one.
                if (p != null) map[p.SteamId] = p;
            }
            return map;
        }

        private static RecentPlayer ParseEntry(string entry)
        {
            if (entry.Length == 0 || entry[0] == '#') return null;
            var parts = entry.Split('|');
            // Entries with fewer than nine fields are dropped, and any extra fields are ignored.
            if (parts.Length < 9) return null;
            ulong id;
            // The key is re-rendered from the parsed value, so stored ids are always in canonical
            // digit form.
            if (!SteamIdText.TryParse(parts[0], out id) || id == 0UL) return null;
            long first, last;
            // Timestamps must be plain non-negative digits; otherwise the whole entry is dropped.
            if (!TryLong(parts[2], out first) || !TryLong(parts[3], out last)) return null;
            int sessions, minutes, hosted;
            if (!TryCount(parts[4], out sessions) || !TryCount(parts[5], out minutes) || !TryCount(parts[6], out hosted)) return null;
            var name = Decode(parts[1]);
            var lobby = Decode(parts[7]);
            // Decode returns null only for invalid base64. That drops the entry, while an empty
            // field is accepted as "".
            if (name == null || lobby == null) return null;
            // Example: first=200 and last=100 become first=200 and last=200, so LastUnix is never
            // earlier than FirstUnix.
            if (last < first) last = first;
            return new RecentPlayer
            {
                SteamId = id.ToString(CultureInfo.InvariantCulture),
                Name = Cap(name, MaxName),
                FirstUnix = first,
                LastUnix = last,
                Sessions = sessions,
                Minutes = minutes,
                Hosted = hosted,
                Lobby = Cap(lobby, MaxLobby),
                Starred = parts[8].IndexOf('s') >= 0,
            };
        }

        internal static string Serialize(IEnumerable<RecentPlayer> players)
        {
            // Entries without a well-formed id are skipped. The ordinal sort keeps the output
            // stable; note that it sorts as text, so "10…" comes before "9…".
            return string.Join(",", players
                .Where(p => SteamIdText.IsWellFormed(p.SteamId))
                .OrderBy(p => p.SteamId, StringComparer.Ordinal)
                .Select(p => string.Join("|", p.SteamId, Encode(Cap(p.Name, MaxName)),
                    p.FirstUnix.ToString(CultureInfo.InvariantCulture), p.LastUnix.ToString(CultureInfo.InvariantCulture),
                    p.Sessions.ToString(CultureInfo.InvariantCulture), p.Minutes.ToString(CultureInfo.InvariantCulture),
                    p.Hosted.ToString(CultureInfo.InvariantCulture), Encode(Cap(p.Lobby, MaxLobby)),
                    p.Starred ? "s" : "")));
        }

        // Records a sighting; the entry just touched is the last one considered when the table is bounded.
        internal static RecentPlayer NoteSeen(Dictionary<string, RecentPlayer> map, string steamId, string name,
            string lobby, long nowUnix, bool newSession, bool hosting)
        {
            RecentPlayer p;
            if (!map.TryGetValue(steamId, out p))
            {
                // A new entry starts with FirstUnix set to the current time. Its counters start at
                // zero until the newSession branch below runs.
                p = new RecentPlayer { SteamId = steamId, FirstUnix = nowUnix };
                map[steamId] = p;
            }
            var cleanName = Cap((name ?? "").Trim(), MaxName);
            // A blank name never overwrites a known name; the same rule applies to the lobby.
            if (cleanName.Length > 0) p.Name = cleanName;
            var cleanLobby = Cap((lobby ?? "").Trim(), MaxLobby);
            if (cleanLobby.Length > 0) p.Lobby = cleanLobby;
            if (nowUnix > p.LastUnix) p.LastUnix = nowUnix;
            // FirstUnix moves back if this sighting is earlier, or if it was never set. LastUnix
            // only ever moves forward.
            if (p.FirstUnix == 0L || p.FirstUnix > nowUnix) p.FirstUnix = nowUnix;
            if (newSession)
            {
                p.Sessions = Bump(p.Sessions);
                // A hosted count only increases together with a new session.
                if (hosting) p.Hosted = Bump(p.Hosted);
            }
            // The entry just touched is passed as keep, so Evict removes it only when no other
            // unstarred entry is left.
            Evict(map, MaxEntries, steamId);
            return p;
        }

        // Counted even when the player is not remembered, so observing more players than the memory bound cannot
        // inflate one remembered player's session count across flickers.
        internal static bool CountsSession(HashSet<string> countedThisRoom, Dictionary<string, RecentPlayer> map,
            string steamId)
        {
            // Example: the first call for an id in a room returns true. A second call returns
            // false while that player is still in the map, and true again after the player has
            // been evicted.
            return countedThisRoom.Add(steamId) || !map.ContainsKey(steamId);
        }

        // Debounces the disk write: quiet for SaveQuietSeconds before saving, never later than SaveMaxDelaySeconds
        // after the first change; a failed write waits SaveRetrySeconds before the next attempt.
        internal const float SaveQuietSeconds = 1f;
        internal const float SaveMaxDelaySeconds = 10f;
        internal const float SaveRetrySeconds = 5f;

        /// <summary>
        /// immediate bypasses even the retry wait. Example: pendingSince=0, lastChange=3.0 and
        /// now=3.5 give false, because the quiet time is 0.5 and the total delay is 3.5. At now=4.0
        /// the result is true.
        /// </summary>
        internal static bool SaveDue(bool immediate, float now, float lastChange, float pendingSince, float retryNotBefore)
        {
            if (immediate) return true;
            if (now < retryNotBefore) return false;
            return now - lastChange >= SaveQuietSeconds || now - pendingSince >= SaveMaxDelaySeconds;
        }

        /// <summary>
        /// Only remembered players get a minute. An unknown id returns false, and no entry is
        /// created for it.
        /// </summary>
        internal static bool AddMinute(Dictionary<string, RecentPlayer> map, string steamId, long nowUnix)
        {
            RecentPlayer p;
            if (!map.TryGetValue(steamId, out p)) return false;
            p.Minutes = Bump(p.Minutes);
            if (nowUnix > p.LastUnix) p.LastUnix = nowUnix;
            return true;
        }

        // Evict the oldest non-starred entry, never the one that just triggered an insert or update (when such an
        // entry is needed to make room it is evicted anyway, so the bound always holds).
        internal static void Evict(Dictionary<string, RecentPlayer> map, int max, string keep = null)
        {
            // Candidates are ordered with keep last, then by oldest LastUnix, then by id text.
            // Removal stops as soon as the count is within max.
            if (map.Count <= max) return;
            var candidates = map.Values.Where(p => !p.Starred)
                .OrderBy(p => p.SteamId == keep ? 1 : 0)
                .ThenBy(p => p.LastUnix).ThenBy(p => p.SteamId, StringComparer.Ordinal).Select(p => p.SteamId).ToList();
            foreach (var id in candidates)
            {
                if (map.Count <= max) break;
                map.Remove(id);
            }
        }

        internal static bool Matches(RecentPlayer p, string query)
        {
            var q = (query ?? "").Trim();
            // An empty or null query matches everyone. Names match case-insensitively, while ids
            // must contain the query exactly.
            if (q.Length == 0) return true;
            return p.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                || p.SteamId.IndexOf(q, StringComparison.Ordinal) >= 0;
        }

        internal static List<RecentPlayer> Ordered(IEnumerable<RecentPlayer> players, ICollection<string> inRoom)
        {
            // Order: players in the room first, then starred players, then the most recently seen,
            // with ties broken by id text.
            return players.OrderByDescending(p => inRoom.Contains(p.SteamId)).ThenByDescending(p => p.Starred)
                .ThenByDescending(p => p.LastUnix).ThenBy(p => p.SteamId, StringComparer.Ordinal).ToList();
        }

        internal static (int hours, int minutes) Split(int minutes)
        {
            // Negative minutes count as zero. Example: 135 gives (2, 15).
            return (Math.Max(0, minutes) / 60, Math.Max(0, minutes) % 60);
        }

        /// <summary>
        /// A counter never passes MaxCount, so it cannot overflow int.
        /// </summary>
        private static int Bump(int n) { return n >= MaxCount ? MaxCount : n + 1; }

        // Canonical non-negative non-empty digit count: untrusted text crosses process boundaries here.
        private static bool TryLong(string s, out long v)
        {
            // NumberStyles.None already rejects a sign; the >= 0 check states the range
            // explicitly.
            return long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out v) && v >= 0;
        }

        // A non-negative count of any size is accepted (out-of-range text saturates at MaxCount instead of
        // dropping the whole entry).
        private static bool TryCount(string s, out int v)
        {
            v = 0;
            long wide;
            if (!long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out wide) || wide < 0) return false;
            // Example: "5000000" parses to MaxCount (1000000), so the entry is kept.
            v = (int)Math.Min(wide, MaxCount);
            return true;
        }

        private static string Cap(string s, int max)
        {
            if (s.Length <= max) return s;
            var end = max;
            // This follows the same surrogate-pair rule as SafeName: the cut never leaves half a
            // pair.
            if (char.IsHighSurrogate(s[end - 1])) end--;
            return s.Substring(0, end);
        }

        private static string Encode(string s)
        {
            // Base64 output never contains ',' or '|', so encoded fields cannot break the entry or
            // field separators.
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s));
        }

        private static string Decode(string b64)
        {
            // An empty field decodes to "", not null, so an empty name or lobby keeps the entry.
            if (b64.Length == 0) return "";
            try
            {
                return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(b64));
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
