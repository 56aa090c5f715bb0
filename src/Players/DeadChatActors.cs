using System;
using System.Collections.Generic;
using System.Linq;

namespace SharePermissions.Players
{
    /// <summary>
    /// The dead channel roster: which player actors are in the private dead chat right now.
    /// Membership here means excluded from the ordinary dead chat and admitted to the
    /// private one. The host writes a whole-room snapshot of this roster; each client
    /// replaces its copy from it.
    /// </summary>
    internal static class DeadChatActors
    {
        private static readonly HashSet<int> actors = new HashSet<int>();

        internal static int Count => actors.Count;

        /// <summary>
        /// A version stamp bumped on every change of the roster (wire sync included), so a
        /// consumer can re-evaluate a membership-addressed delivery exactly when it could
        /// have changed.
        /// </summary>
        internal static int Revision { get; private set; }

        /// <summary>
        /// Actor numbers of 0 or less are never members.
        /// </summary>
        internal static bool Contains(int actor) => actor > 0 && actors.Contains(actor);

        /// <summary>A sorted copy - deterministic snapshot wire fields and stable diff logs.</summary>
        internal static int[] Snapshot()
        {
            int[] result = actors.ToArray();
            Array.Sort(result);
            return result;
        }

        /// <summary>Appends every admitted actor (unsorted) without allocating a copy.</summary>
        internal static void CopyTo(List<int> into) => into.AddRange(actors);

        /// <summary>
        /// Returns whether the roster changed. Revision moves only on a real change, and actors of
        /// 0 or less are refused.
        /// </summary>
        internal static bool Set(int actor, bool on)
        {
            if (actor <= 0) return false;
            bool changed = on ? actors.Add(actor) : actors.Remove(actor);
            if (changed) Revision++;
            return changed;
        }

        /// <summary>Replaces the whole roster from a wire-encoded snapshot.</summary>
        internal static void SetFromWire(string csv)
        {
            HashSet<int> parsed = ProtectedPlayersCore.ParseActors(csv);
            actors.Clear();
            actors.UnionWith(parsed);
            // Bumped even when the snapshot matches the current roster, so every wire sync gives
            // consumers a chance to re-evaluate.
            Revision++;
        }

        internal static string ToWire() => ProtectedPlayersCore.FormatActors(Snapshot());

        /// <summary>
        /// Removing an actor that is not a member leaves Revision unchanged.
        /// </summary>
        internal static bool Remove(int actor)
        {
            bool changed = actors.Remove(actor);
            if (changed) Revision++;
            return changed;
        }

        internal static void Clear()
        {
            // Clearing an empty roster does not bump Revision.
            if (actors.Count == 0) return;
            actors.Clear();
            Revision++;
        }
    }
}
