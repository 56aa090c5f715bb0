/*
 * Stores hold levels per steam id, each with the requester who set it, alongside a one-to-one map
 * between actor ids and steam ids that BindCore keeps consistent in both directions. Set can bind
 * an actor and record a level in one step; setting the normal level of 100 deletes the entry, so
 * only real holds are stored. Lookups by actor go through the map, so a hold outlives Unbind and
 * reappears once the same steam id is bound again. Revision goes up on every Set and Clear, and on
 * every Bind or Unbind that changes the map. VoiceHoldCapableActors is a separate static set of
 * actors that announced support.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SharePermissions.Players
{
    /// <summary>Hold book keyed by steam id, carrying the level and the
    /// requester, plus the bridge between actor ids and steam ids.</summary>
    internal sealed class VoiceHoldBook
    {
        /// <summary>
        /// Holds only non-normal levels, with steam ids compared ordinally.
        /// </summary>
        private readonly Dictionary<string, (int level, int requester)> entries =
            new Dictionary<string, (int level, int requester)>(StringComparer.Ordinal);
        private readonly Dictionary<int, string> steamByActor = new Dictionary<int, string>();
        private readonly Dictionary<string, int> actorBySteam = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Set bumps this even when nothing changes; Bind bumps it only when the mapping changes.
        /// </summary>
        internal int Revision { get; private set; }

        /// <summary>
        /// A copied array, so callers can Set while iterating it.
        /// </summary>
        internal IReadOnlyCollection<string> SteamIds => entries.Keys.ToArray();

        internal void Set(string steamId, int actor, int level, int requester)
        {
            if (string.IsNullOrEmpty(steamId)) return;
            // An actor <= 0 leaves the existing binding untouched.
            if (actor > 0) BindCore(actor, steamId);
            // The normal level erases the entry instead of storing 100.
            if (level == VoiceHoldCore.Normal) entries.Remove(steamId);
            else entries[steamId] = (level, requester);
            Revision++;
        }

        internal bool TryGet(string steamId, out int level, out int requester)
        {
            // Returns -1 for both outputs when the steam id is empty or has no hold.
            level = -1; requester = -1;
            if (string.IsNullOrEmpty(steamId) || !entries.TryGetValue(steamId, out var e)) return false;
            level = e.level; requester = e.requester;
            return true;
        }

        /// <summary>
        /// Returns -1 when the actor is unbound or its steam id has no hold.
        /// </summary>
        internal int LevelForActor(int actor)
            => steamByActor.TryGetValue(actor, out string s) && entries.TryGetValue(s, out var e)
                ? e.level : -1;

        internal int Bind(int actor, string steamId)
        {
            if (actor <= 0 || string.IsNullOrEmpty(steamId)) return -1;
            if (BindCore(actor, steamId)) Revision++;
            // Returns the steam id's current level, or -1 if it has none.
            return entries.TryGetValue(steamId, out var e) ? e.level : -1;
        }

        internal void Unbind(int actor)
        {
            if (!steamByActor.TryGetValue(actor, out string s)) return;
            // Drops only the mapping; the hold entry stays under its steam id.
            steamByActor.Remove(actor); actorBySteam.Remove(s); Revision++;
        }

        internal string SteamIdOf(int actor)
            => steamByActor.TryGetValue(actor, out string s) ? s : null;

        internal IEnumerable<(int actor, int level, int requester)> Bound
        {
            get
            {
                // Only actors that are bound and have a hold are listed.
                var b = new List<(int actor, int level, int requester)>();
                foreach (var kv in steamByActor)
                    if (entries.TryGetValue(kv.Value, out var e)) b.Add((kv.Key, e.level, e.requester));
                return b;
            }
        }

        internal List<(string steamId, int actor, int level, int requester)> Entries
        {
            get
            {
                // Uses actor 0 for entries whose steam id is not bound.
                var list = new List<(string, int, int, int)>();
                foreach (var kv in entries)
                    list.Add((kv.Key,
                        actorBySteam.TryGetValue(kv.Key, out int a) ? a : 0,
                        kv.Value.level, kv.Value.requester));
                return list;
            }
        }

        internal VoiceHoldBook Copy()
        {
            var copy = new VoiceHoldBook();
            // Unbound entries come through with actor 0, which Set does not bind, so the copy
            // keeps the same bindings.
            foreach (var (steamId, actor, level, requester) in Entries)
                copy.Set(steamId, actor, level, requester);
            return copy;
        }

        internal void Clear() { entries.Clear(); steamByActor.Clear(); actorBySteam.Clear(); Revision++; }

        /// <summary>
        /// Example: actor 5 on "a" then bound to "b" frees "a"; if "b" was on actor 9, actor 9
        /// loses its mapping. Returns false when nothing changes.
        /// </summary>
        private bool BindCore(int actor, string steamId)
        {
            if (steamByActor.TryGetValue(actor, out var oldSteam)
                && string.Equals(oldSteam, steamId, StringComparison.Ordinal)) return false;
            if (steamByActor.TryGetValue(actor, out string displaced)) actorBySteam.Remove(displaced);
            if (actorBySteam.TryGetValue(steamId, out int oldActor)) steamByActor.Remove(oldActor);
            steamByActor[actor] = steamId;
            actorBySteam[steamId] = actor;
            return true;
        }
    }

    /// <summary>Actors that announced support for the hold feature.</summary>
    internal static class VoiceHoldCapableActors
    {
        internal static void Announce(int actor, bool capable)
        {
            // Non-positive actors are ignored, matching Contains, which never reports them.
            if (actor <= 0) return;
            if (capable) actors.Add(actor); else actors.Remove(actor);
        }

        internal static bool Contains(int actor) => actor > 0 && actors.Contains(actor);
        internal static void Forget(int actor) => actors.Remove(actor);
        internal static void Clear() => actors.Clear();

        private static readonly HashSet<int> actors = new HashSet<int>();
    }
}
