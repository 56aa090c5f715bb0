using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using SharePermissions.Core;

namespace SharePermissions.Players
{
    /// <summary>
    /// The room-wide set of actor numbers that are currently spectating, the mod's own bookkeeping since the
    /// game keeps none. Owned on the MENU HOST, synced as a CSV room property like the protected set.
    /// </summary>
    internal static class SpectatorActors
    {
        // copied to a list before any egress.
        private static readonly HashSet<int> actors = new HashSet<int>();

        /// <summary>How many actors are marked.</summary>
        internal static int Count => actors.Count;
        /// <summary>Bumps with every change that altered the set: the client half's restore gate.</summary>
        internal static int Revision { get; private set; } = 0;

        /// <summary>
        /// Non-positive numbers are never members, because Set refuses them.
        /// </summary>
        internal static bool Contains(int actor) => actor > 0 && actors.Contains(actor);
        /// <summary>
        /// Sorted ascending, so the same set always gives the same wire text whatever the hash
        /// order is.
        /// </summary>
        internal static int[] Snapshot() { int[] a = actors.ToArray(); Array.Sort(a); return a; }
        /// <summary>Copy the marked numbers into a caller list.</summary>
        internal static void CopyTo(List<int> into) => into.AddRange(actors);

        /// <returns>true if membership changed.</returns>
        internal static bool Set(int actor, bool on)
        {
            // Rejected before any change, so Revision does not bump.
            if (actor <= 0) return false;
            bool changed = on ? actors.Add(actor) : actors.Remove(actor);
            if (changed) Revision++;
            return changed;
        }

        /// <summary>Client half: replace from the room property.</summary>
        internal static void SetFromWire(string csv)
        {
            // Revision bumps even when the parsed set matches the current one, so every wire
            // update passes the restore gate.
            HashSet<int> next = ProtectedPlayersCore.ParseActors(csv);
            actors.Clear(); actors.UnionWith(next);
            Revision++;
        }

        internal static string ToWire() => ProtectedPlayersCore.FormatActors(Snapshot());

        internal static bool Remove(int actor) { bool r = actors.Remove(actor); if (r) Revision++; return r; }

        /// <summary>Session teardown / scene load.</summary>
        internal static void Clear() { if (actors.Count > 0) { actors.Clear(); Revision++; } }
    }
}
