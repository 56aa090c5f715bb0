using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace SharePermissions.Players
{
    /// Pure decisions for the protected-player list. Host may read room+identity
    /// state to reject protected targets; clients trust only host-supplied set.
    internal static class ProtectedPlayersCore
    {
        internal const int MaxEntries = 64;
        private const char Separator = ',';

        /// <summary>
        /// Splits on commas, strips zero padding and keeps well-formed IDs only. The cap is checked
        /// before each item, so malformed entries do not use up one of the MaxEntries slots.
        /// </summary>
        internal static HashSet<string> ParseCsv(string csv)
        {
            var result = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(csv))
                return result;
            foreach (var item in csv.Split(Separator)) {
                if (result.Count >= MaxEntries)
                    break;
                string id = Unpadded(item.Trim());
                if (SteamIdText.IsWellFormed(id))
                    result.Add(id);
            }
            return result;
        }

        /// Normalize legacy zero-padded all-digit entries.
        private static string Unpadded(string id)
        {
            // Only all-digit IDs of length two or more with a leading zero change, so "007"
            // becomes "7"; "0" and "0a1" are returned as given.
            if (id.Length < 2 || id[0] != '0')
                return id;
            foreach (char ch in id)
                if (ch < '0' || ch > '9')
                    return id;
            return id.TrimStart('0');
        }

        internal static string FormatCsv(IEnumerable<string> ids)
        {
            // Ordinal sorting compares characters, so "10" sorts before "9".
            return string.Join(Separator.ToString(), ids
                .Where(id => SteamIdText.IsWellFormed(id))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(id => id, StringComparer.Ordinal)
                .Take(MaxEntries));
        }

        internal static bool TryToggle(string csv, string steamId, bool on, out string newCsv)
        {
            var set = ParseCsv(csv);
            // Adding fails when the ID is already present or the list is full; removing fails when
            // it is absent. A malformed ID short-circuits to false without touching the set.
            bool changed = SteamIdText.IsWellFormed(steamId)
                && (on ? set.Count < MaxEntries && set.Add(steamId) : set.Remove(steamId));
            // The CSV is always re-formatted, even when nothing changed, so newCsv is the
            // normalized form of the input.
            newCsv = FormatCsv(set);
            return changed;
        }

        /// Protection decision: the ID must be listed, and no lower live actor
        /// may already be bound to the same ID.
        internal static bool IsProtected(ICollection<string> set, string targetId, int targetActor, IEnumerable<(int actor, string id)> liveBindings)
        {
            if (targetActor <= 0 || string.IsNullOrEmpty(targetId) || !set.Contains(targetId))
                return false;
            // When actors 3 and 5 are both bound to the same listed ID, actor 5 finds actor 3 and
            // is refused, while actor 3 passes because its own and all higher entries are skipped.
            foreach (var (actor, id) in liveBindings) {
                if (actor <= 0 || actor >= targetActor)
                    continue;
                if (string.Equals(id, targetId, StringComparison.Ordinal))
                    return false;
            }
            return true;
        }

        internal static bool IsProtectedRecordId(string rawId, IEnumerable<string> set)
        {
            // IDs are compared as numbers, so a raw "007" matches a listed "7"; zero and
            // non-numeric input never match.
            if (string.IsNullOrEmpty(rawId) || !ulong.TryParse(rawId, out ulong candidate) || candidate == 0)
                return false;
            foreach (string id in set) {
                if (SteamIdText.TryParse(id, out ulong protectedId) && protectedId == candidate)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Encodes positive actor numbers as an ascending, deduplicated comma list of at most
        /// MaxEntries, using invariant culture so it reads the same on every machine.
        /// </summary>
        internal static string FormatActors(IEnumerable<int> actors)
        {
            return string.Join(Separator.ToString(), actors
                .Where(a => a > 0)
                .Distinct()
                .OrderBy(a => a)
                .Take(MaxEntries)
                .Select(a => a.ToString(CultureInfo.InvariantCulture)));
        }

        internal static HashSet<int> ParseActors(string csv)
        {
            var result = new HashSet<int>();
            if (string.IsNullOrWhiteSpace(csv))
                return result;
            foreach (var item in csv.Split(Separator)) {
                if (result.Count >= MaxEntries)
                    break;
                // NumberStyles.None rejects signs, separators and inner spaces, so only plain
                // digits are read, and an actor of 0 is dropped.
                if (int.TryParse(item.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int actor) && actor > 0)
                    result.Add(actor);
            }
            return result;
        }
    }
}
