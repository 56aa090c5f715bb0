using System;
using System.Collections.Generic;
using SharePermissions.Core;

namespace SharePermissions.Players
{
    /// Host-local memory of display names for protected IDs so the Data tab can
    /// show a name while the player is offline. Names are not sent to clients and
    /// never enter the protected ID config.
    internal static class ProtectedNames
    {
        /// <summary>
        /// Stored beside the mod as its own file; only this host reads or writes it.
        /// </summary>
        private static readonly PrivateTextFile file = new PrivateTextFile("SharePermissions.ProtectedNames.dat");
        private static Dictionary<string, string> names;
        private static bool fileUnreadable;
        private static DateTime nextRetryUtc;
        private static readonly TimeSpan UnreadableRetry = TimeSpan.FromSeconds(5);

        private static Dictionary<string, string> Names {
            get {
                // While the file stays unreadable the cached map is served until nextRetryUtc, so
                // a failing read costs at most one attempt every five seconds.
                if (names != null && (!fileUnreadable || DateTime.UtcNow < nextRetryUtc))
                    return names;
                // Loaded on first use and, while the file is unreadable, once
                // per retry window. Names recorded in memory meanwhile win per
                // ID and are written back once the file becomes readable.
                nextRetryUtc = DateTime.UtcNow + UnreadableRetry;
                string retained = file.Read();
                var loaded = ProtectedNamesCore.Parse(retained);
                bool restored = false;
                // Entries recorded while the file was unreadable are laid over the freshly loaded
                // map, so a name set in memory replaces a differing stored one for the same ID.
                if (names != null) {
                    foreach (KeyValuePair<string, string> kv in names) {
                        string loadedName;
                        if (!loaded.TryGetValue(kv.Key, out loadedName) || loadedName != kv.Value) {
                            loaded[kv.Key] = kv.Value;
                            restored = true;
                        }
                    }
                }
                names = loaded;
                bool wasUnreadable = fileUnreadable;
                // A null read marks the file unreadable; an empty or absent payload still parses
                // to an empty map.
                fileUnreadable = retained == null;
                // Written back only on the transition to readable and only if memory added or
                // changed something, so an ordinary first load never rewrites the file.
                if (wasUnreadable && !fileUnreadable && restored)
                    Save(names);
                return names;
            }
        }

        internal static string NameFor(string steamId)
        {
            if (!SteamIdText.IsWellFormed(steamId))
                return null;
            try {
                string value;
                return Names.TryGetValue(steamId, out value) ? value : null;
            } catch {
                return null;
            }
        }

        /// Store the name for a protected ID. Unprotected IDs are ignored and
        /// stored names are pruned to the current protected set.
        internal static void Record(string steamId, string name)
        {
            if (!SteamIdText.IsWellFormed(steamId) || !ProtectedPlayers.Contains(steamId))
                return;
            string cleaned = ProtectedNamesCore.Clean(name);
            // Blank or whitespace-only names are never stored, so they cannot overwrite a known
            // name.
            if (cleaned.Length == 0)
                return;
            try {
                var map = Names;
                string existing;
                // An unchanged name returns before pruning or writing, keeping repeated sightings
                // from rewriting the file.
                if (map.TryGetValue(steamId, out existing) && existing == cleaned)
                    return;
                map[steamId] = cleaned;
                // Pruning runs on every changed record, so names for IDs removed from the
                // protected list are dropped with the next write.
                ProtectedNamesCore.Prune(map, new HashSet<string>(ProtectedPlayers.ConfiguredIds(), StringComparer.Ordinal));
                // While unreadable the change stays in memory only; the getter merges and saves it
                // once a read succeeds.
                if (fileUnreadable)
                    return;
                Save(map);
            } catch (Exception ex) {
                Plugin.Logger.LogWarning("Protected player name record failed: " + ex.Message);
            }
        }

        private static void Save(Dictionary<string, string> map)
        {
            file.Write(ProtectedNamesCore.Serialize(map));
        }
    }
}
