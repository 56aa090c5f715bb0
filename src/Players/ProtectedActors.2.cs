using System;
using System.Collections.Generic;
using System.Linq;

namespace SharePermissions.Players
{
    /// <summary>
    /// The actors under restraint, held in memory for the session only.
    /// </summary>
    internal static class ProtectedActors
    {
        /// <summary>Raised whenever the set changes.</summary>
        internal static event Action Changed;

        private static readonly HashSet<int> actors = new HashSet<int>();

        /// <summary>How many actors are under restraint.</summary>
        internal static int Count => actors.Count;

        internal static bool Contains(int actor)
        {
            // Non-positive actors never match, consistent with Set dropping them.
            return actor > 0 && actors.Contains(actor);
        }

        /// <summary>The actor set, sorted - a stable wire form.</summary>
        internal static int[] Snapshot()
        {
            int[] values = actors.ToArray();
            Array.Sort(values);
            return values;
        }

        /// <summary>
        /// Replace the whole set; non-positive actors are dropped, and an unchanged set
        /// raises nothing.
        /// </summary>
        internal static void Set(IEnumerable<int> incoming)
        {
            // incoming is enumerated once here; a null argument throws.
            HashSet<int> next = new HashSet<int>(incoming.Where(actor => actor > 0));
            if (next.SetEquals(actors))
            {
                return;
            }
            // Updated in place so the same HashSet instance is kept.
            actors.Clear();
            actors.UnionWith(next);
            Changed?.Invoke();
        }

        /// <summary>Wire form: comma-joined actor numbers.</summary>
        internal static void SetFromWire(string csv)
        {
            Set(ProtectedPlayersCore.ParseActors(csv));
        }

        /// <summary>Actor numbers are never reused within a room, so a removed actor
        /// cannot match a newcomer.</summary>
        internal static void Remove(int actor)
        {
            // Changed fires only when the actor was actually present.
            if (actors.Remove(actor))
            {
                Changed?.Invoke();
            }
        }

        internal static void Clear()
        {
            // Returns early when already empty so no listener fires.
            if (actors.Count == 0)
            {
                return;
            }
            actors.Clear();
            Changed?.Invoke();
        }
    }
}
