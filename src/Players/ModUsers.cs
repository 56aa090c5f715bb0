using System;
using System.Collections.Generic;
using System.Linq;
using SharePermissions.Core;

namespace SharePermissions.Players
{
    // The Steam IDs of players running the mod, with the version each reported.
    internal sealed class ModUsers
    {
        private readonly Dictionary<string, string> modUsers = new Dictionary<string, string>();

        // Length bound for a reported version.
        private const int MaxVersionLength = 24;

        internal static ModUsers Instance { get; } = new ModUsers();

        internal event Action Changed;

        private ModUsers()
        {
        }

        // Each subscriber runs on its own, so one throwing handler cannot keep
        // the others from hearing about the change.
        private void RaiseChanged()
        {
            var handlers = Changed;
            if (handlers == null)
            {
                return;
            }

            foreach (Action handler in handlers.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (Exception e)
                {
                    Plugin.Logger.LogError($"ModUsers.Changed subscriber failed: {e}");
                }
            }
        }

        internal void Add(string steamId)
        {
            Add(steamId, null);
        }

        internal void Add(string steamId, string version)
        {
            if (string.IsNullOrEmpty(steamId))
            {
                return;
            }

            // An unreadable version becomes null and is stored as a known user with an unknown
            // version.
            var cleanVersion = SanitizeVersion(version);
            // A known id never drops a version it already has, and matching
            // versions raise nothing.
            if (modUsers.TryGetValue(steamId, out var known))
            {
                // A null version never overwrites a known one, so a later bare Add keeps the
                // reported version.
                if (cleanVersion == null || cleanVersion == known)
                {
                    return;
                }

                // The mod build changed mid-session.
                modUsers[steamId] = cleanVersion;
                Plugin.Logger.LogInfo($"Mod user {steamId} version: {cleanVersion}");
                RaiseChanged();
                return;
            }

            // A first sighting is recorded even when the version is null.
            modUsers[steamId] = cleanVersion;
            Plugin.Logger.LogInfo($"Added mod user: {steamId}"
                + (cleanVersion != null ? $" (v{cleanVersion})" : ""));
            RaiseChanged();
        }

        internal void Remove(string steamId)
        {
            // Dictionary.Remove throws on a null key, unlike Contains and VersionOf, which check
            // first.
            if (!modUsers.Remove(steamId))
            {
                return;
            }
            Plugin.Logger.LogInfo($"Removed mod user: {steamId}");
            RaiseChanged();
        }

        internal bool Contains(string steamId)
        {
            return !string.IsNullOrEmpty(steamId) && modUsers.ContainsKey(steamId);
        }

        // The version this Steam ID reported; null when it is unknown or the
        // claim was unreadable.
        internal string VersionOf(string steamId)
        {
            return !string.IsNullOrEmpty(steamId) && modUsers.TryGetValue(steamId, out var v)
                ? v
                : null;
        }

        internal List<string> GetAll()
        {
            // A copy of the keys, so callers can iterate while the set changes.
            return modUsers.Keys.ToList();
        }

        internal void Clear()
        {
            if (modUsers.Count == 0)
            {
                return;
            }
            modUsers.Clear();
            Plugin.Logger.LogInfo("Cleared all mod users");
            RaiseChanged();
        }

        // A version is a display label, but still a player-chosen string, so it
        // is held to a version-label charset (letters, digits, dot, dash, plus)
        // under a length bound and dropped whole otherwise.
        private static string SanitizeVersion(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                return null;
            }

            var trimmed = version.Trim();
            // The bound applies after trimming, so surrounding whitespace does not count toward
            // 24.
            if (trimmed.Length > MaxVersionLength)
            {
                return null;
            }

            foreach (var c in trimmed)
            {
                // char.IsLetterOrDigit accepts non-ASCII letters and digits too, not only ASCII.
                if (!(char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '+'))
                {
                    return null;
                }
            }

            return trimmed;
        }
    }
}
