using System;
using System.Collections.Generic;
using System.Linq;
using SharePermissions.Core;

namespace SharePermissions.Players
{
    // The fast set of protected actors, mirrored from the wire: exempting someone is one O(1)
    // lookup at the checkpoints.
    internal static class ProtectedActors
    {
        private static readonly HashSet<int> actors = new HashSet<int>();

        // Fires when the set really changes.
        internal static event Action Changed;

        internal static int Count => actors.Count;

        /// <summary>
        /// Non-positive actor numbers are never protected. Set drops them as well, so this only
        /// skips the lookup.
        /// </summary>
        internal static bool Contains(int actor) => actor > 0 && actors.Contains(actor);

        // A sorted copy, so an unchanged set always reads the same no matter which order the
        // actors were added in.
        internal static int[] Snapshot()
        {
            int[] sorted = actors.ToArray();
            Array.Sort(sorted);
            return sorted;
        }

        // Replace the whole set (a manifest received from the master). Reports a change only
        // when the contents actually differ.
        internal static void Set(IEnumerable<int> incoming)
        {
            // Non-positive actors are dropped before the comparison, so a manifest that differs
            // only by them fires no Changed.
            var next = new HashSet<int>(incoming.Where(a => a > 0));
            if (next.SetEquals(actors)) return;
            actors.Clear();
            actors.UnionWith(next);
            Changed?.Invoke();
        }

        // The mirror's parser.
        internal static void SetFromWire(string csv) => Set(ProtectedPlayersCore.ParseActors(csv));

        internal static void Remove(int actor)
        {
            // Removing an actor that isn't in the set fires nothing.
            if (actors.Remove(actor)) Changed?.Invoke();
        }

        internal static void Clear()
        {
            // Clearing an already empty set fires nothing.
            if (actors.Count == 0) return;
            actors.Clear();
            Changed?.Invoke();
        }
    }
}
