using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SharePermissions.Core;

namespace SharePermissions.Players
{
    // The pure parse/format logic behind the display names remembered for protected players.
    //
    // The file maps Steam id → last known display name, for the protected roster only — the
    // names exist purely so the menu can show someone who isn't in the room right now.
    // Nothing granted or configured depends on it.
    internal static class ProtectedNamesCore
    {
        // Caps both the length of a name and the number of entries kept.
        internal const int MaxNameLength = 64;

        // "<steamid>:<base64 utf8 name>" entries, comma-joined. Names are base64'd because
        // commas and colons are both allowed inside nicknames.
        internal static Dictionary<string, string> Parse(string payload)
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(payload)) return map;
            foreach (string raw in payload.Split(','))
            {
                string entry = raw.Trim();
                int colon = entry.IndexOf(':');
                // No colon, or an empty id before it, skips the entry.
                if (colon <= 0) continue;
                string id = entry.Substring(0, colon);
                if (!SteamIdText.IsWellFormed(id)) continue;
                string name = Decode(entry.Substring(colon + 1));
                if (name == null) continue;
                // Whatever we write is capped, so the read keeps no more entries than that.
                if (map.ContainsKey(id) || map.Count < MaxNameLength) map[id] = name;
            }
            return map;
        }

        internal static string Serialize(IDictionary<string, string> map)
        {
            // Entries whose cleaned name is empty are dropped. The ordinal sort makes the same map
            // always write the same text, and makes the cap keep the lowest ids.
            return string.Join(",",
                map.Where(kv => SteamIdText.IsWellFormed(kv.Key) && Clean(kv.Value).Length > 0)
                   .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                   .Take(MaxNameLength)
                   .Select(kv => kv.Key + ":" + Convert.ToBase64String(Encoding.UTF8.GetBytes(Clean(kv.Value)))));
        }

        // Forget the ids not in the current roster — removing someone from the protected list
        // retires their name too. Returns whether anything was removed.
        internal static bool Prune(Dictionary<string, string> map, ICollection<string> protectedIds)
        {
            // Collected into a list first, because removing keys while enumerating them would
            // throw.
            var stale = map.Keys.Where(id => !protectedIds.Contains(id)).ToList();
            foreach (string id in stale) map.Remove(id);
            return stale.Count > 0;
        }

        // Trim to the display limit without cutting a surrogate pair in half.
        internal static string Clean(string name)
        {
            string trimmed = (name ?? "").Trim();
            if (trimmed.Length <= MaxNameLength) return trimmed;
            int end = MaxNameLength;
            // A high surrogate in the last kept slot would lose its low half, so the cut moves
            // back one. For example, a 70-char name with a high surrogate at index 63 keeps 63
            // chars, then trailing spaces go.
            if (char.IsHighSurrogate(trimmed[end - 1])) end--;
            return trimmed.Substring(0, end).TrimEnd();
        }

        private static string Decode(string b64)
        {
            if (b64.Length == 0) return null;
            try
            {
                // Decoded names pass through Clean again, so an over-long or padded stored name is
                // capped like a new one.
                string text = Clean(Encoding.UTF8.GetString(Convert.FromBase64String(b64)));
                return text.Length > 0 ? text : null;
            }
            catch (FormatException)
            {
                return null; // corrupt entry: skip it, keep the rest
            }
        }
    }
}
