using System.Collections.Generic;

namespace SharePermissions.Players
{
    /// <summary>Actors granted Host exemption by the closing build's roster; replaced wholesale per transfer.</summary>
    internal static class HandoverExemptActors
    {
        private static readonly HashSet<int> actors = new HashSet<int>();

        /// <summary>Replace the set with the actors present in the landed roster.</summary>
        internal static void SetAll(IEnumerable<int> present)
        {
            // Cleared first, so an actor missing from the new roster loses the exemption.
            // Duplicates collapse, and non-positive actors are skipped.
            actors.Clear();
            foreach (int actor in present)
            {
                if (actor > 0)
                {
                    actors.Add(actor);
                }
            }
        }

        internal static bool Contains(int actor)
        {
            // Non-positive actors always read as not exempt, whatever the set holds.
            return actor > 0 && actors.Contains(actor);
        }

        /// <summary>An actor left the game at the transfer.</summary>
        internal static void Forget(int actor)
        {
            actors.Remove(actor);
        }

        internal static void Clear()
        {
            actors.Clear();
        }
    }
}
