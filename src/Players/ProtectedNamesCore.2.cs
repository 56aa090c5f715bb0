/*
 * Encodes and decodes the host-local name cache as a comma-separated list of "id:base64" entries,
 * holding at most MaxNameLength entries of names at most MaxNameLength characters. Clean is the
 * single normalizer: Parse runs it on decoded names through Decode, and Serialize runs it again
 * before encoding. Prune works on a live map in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SharePermissions.Players
{
    /// Payload codec for protected-player host-local name cache.
    internal static class ProtectedNamesCore
    {
        internal const int MaxNameLength = 64;

        /// Parse "<id>:<b64name>,..." → id → name. Malformed entries are
        /// skipped; well-formed entries are capped like protected IDs.
        internal static Dictionary<string, string> Parse(string payload)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(payload))
                return result;
            foreach (var item in payload.Split(',')) {
                string entry = item.Trim();
                int sep = entry.IndexOf(':');
                if (sep <= 0)
                    continue;
                string id = entry.Substring(0, sep);
                if (!SteamIdText.IsWellFormed(id))
                    continue;
                string name = Decode(entry.Substring(sep + 1));
                if (name == null)
                    continue;
                // A repeated ID overwrites its earlier name; a new ID is accepted only while fewer
                // than MaxNameLength entries are held, so a 65th distinct ID is dropped.
                if (result.ContainsKey(id) || result.Count < MaxNameLength)
                    result[id] = name;
            }
            return result;
        }

        /// Canonical payload ordered by Steam ID ordinal comparison, capped at
        /// MaxNameLength entries. Skips malformed IDs and blank names.
        internal static string Serialize(IDictionary<string, string> map)
        {
            // Sorting before Take makes the output stable for the same map and keeps the lowest
            // IDs by ordinal order when more than MaxNameLength qualify.
            return string.Join(",", map
                .Where(kv => SteamIdText.IsWellFormed(kv.Key) && Clean(kv.Value).Length > 0)
                .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Take(MaxNameLength)
                .Select(kv => kv.Key + ":" + Convert.ToBase64String(Encoding.UTF8.GetBytes(Clean(kv.Value)))));
        }

        /// Drop names for IDs no longer protected.
        internal static bool Prune(Dictionary<string, string> map, ICollection<string> protectedIds)
        {
            // The keys are copied with ToList first because removing from a Dictionary while
            // enumerating its Keys throws InvalidOperationException.
            var drop = map.Keys.Where(id => !protectedIds.Contains(id)).ToList();
            foreach (string id in drop)
                map.Remove(id);
            return drop.Count > 0;
        }

        internal static string Clean(string name)
        {
            string value = (name ?? "").Trim();
            if (value.Length <= MaxNameLength)
                return value;
            int cut = MaxNameLength;
            // For a name longer than 64 characters, a high surrogate at index 63 would lose its
            // low half, so the cut moves to 63 characters and the pair is dropped whole.
            if (char.IsHighSurrogate(value[cut - 1]))
                cut--;
            return value.Substring(0, cut).TrimEnd();
        }

        private static string Decode(string b64)
        {
            if (b64.Length == 0)
                return null;
            try {
                // Bad base64 throws FormatException and is skipped; a name that is blank after
                // Clean is also treated as malformed.
                string value = Clean(Encoding.UTF8.GetString(Convert.FromBase64String(b64)));
                return value.Length > 0 ? value : null;
            } catch (FormatException) {
                return null;
            }
        }
    }
}
