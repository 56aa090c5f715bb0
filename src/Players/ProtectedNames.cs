using System;
using System.Collections.Generic;
using SharePermissions.Core;
using SharePermissions.Net;

namespace SharePermissions.Players
{
    // Display names remembered for the protected roster, keyed by Steam id. No gameplay weight —
    // purely so the menu can name someone who isn't currently in the room.
    internal static class ProtectedNames
    {
        private static readonly PrivateTextFile file = new PrivateTextFile("SharePermissions.ProtectedNames.dat");
        private static Dictionary<string, string> names;

        // A valid on-disk file never trips this. An unreadable one does — only while there's
        // something on disk we failed to read; a fresh install has nothing to retry.
        private static bool fileUnreadable;
        private static DateTime nextRetryUtc;
        private static readonly TimeSpan UnreadableRetry = TimeSpan.FromSeconds(5);

        private static Dictionary<string, string> Names
        {
            get
            {
                // The cached map is returned unless the last read failed and the retry window has
                // passed.
                if (names != null && (!fileUnreadable || DateTime.UtcNow < nextRetryUtc)) return names;
                // The next retry is scheduled before reading, so a failing file is read at most
                // once every five seconds, not on every access.
                nextRetryUtc = DateTime.UtcNow + UnreadableRetry;

                string payload = file.Read();
                var fresh = ProtectedNamesCore.Parse(payload);
                bool keptInMemory = false;
                if (names != null)
                {
                    // Record calls that happened after we gave up writing the file — their names
                    // are only in memory, so re-apply them (and flush, below) instead of losing them.
                    foreach (var kv in names)
                        if (!fresh.TryGetValue(kv.Key, out string loadedName) || loadedName != kv.Value)
                        {
                            fresh[kv.Key] = kv.Value;
                            keptInMemory = true;
                        }
                }
                names = fresh;

                bool wasUnreadable = fileUnreadable;
                // A null payload is what marks the file as unreadable.
                fileUnreadable = payload == null;
                // Write only when the file has just become readable again and memory held names
                // the file lacked. Otherwise there is nothing new to persist.
                if (wasUnreadable && !fileUnreadable && keptInMemory) Save(names);
                return names;
            }
        }

        // A protected player's last known display name, if anyone ever recorded one. A lobby
        // copy answers from its own list; otherwise the file is what's in hand.
        internal static string NameFor(string steamId)
        {
            // Malformed ids never reach either the lobby copy or the file.
            if (!SteamIdText.IsWellFormed(steamId)) return null;
            LobbyCopy copy = LobbyScope.Copy;
            if (copy != null)
                return copy.Protected.TryGetValue(steamId, out string lobby) && lobby.Length > 0
                    ? lobby : null;
            try
            {
                return Names.TryGetValue(steamId, out string name) ? name : null;
            }
            catch
            {
                return null;
            }
        }

        internal static void Record(string steamId, string name)
        {
            // Only people actually on the list are remembered.
            if (!SteamIdText.IsWellFormed(steamId) || !ProtectedPlayers.Contains(steamId)) return;
            string clean = ProtectedNamesCore.Clean(name);
            if (clean.Length == 0) return;

            // A stand-in's names go to its own place.
            if (LobbyScope.IsStandIn)
            {
                LobbyScope.NoteProtectedName(steamId, clean);
                return;
            }

            try
            {
                var map = Names;
                // An unchanged name skips both the prune and the write.
                if (map.TryGetValue(steamId, out string current) && current == clean) return;
                map[steamId] = clean;
                // Prune against the whole configured list, not just who is on screen right now.
                ProtectedNamesCore.Prune(map, new HashSet<string>(ProtectedPlayers.ConfiguredIds(), StringComparer.Ordinal));
                // While the file is unreadable the name stays in memory only. The Names getter
                // re-applies it and saves once a read succeeds.
                if (fileUnreadable) return;
                Save(map);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("Protected player name record failed: " + e.Message);
            }
        }

        private static void Save(Dictionary<string, string> map)
        {
            file.Write(ProtectedNamesCore.Serialize(map));
        }
    }
}
