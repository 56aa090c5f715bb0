using System.Collections.Generic;

namespace SharePermissions.Players
{
    /// <summary>Actors known to carry a handover-capable build, for the manage panel's button gating (client only).</summary>
    internal static class HandoverCapableActors
    {
        private static readonly HashSet<int> actors = new HashSet<int>();

        internal static void Announce(int actor, bool capable)
        {
            // Photon actor numbers start at 1, so zero or a negative number names no player and is
            // never stored.
            if (actor <= 0)
            {
                return;
            }

            if (capable)
            {
                actors.Add(actor);
            }
            else
            {
                // An announcement of no capability removes the actor, so the button stops being
                // offered to that actor.
                actors.Remove(actor);
            }
        }

        internal static bool Contains(int actor)
        {
            // An absent build reads as incapable, the safe per-button default.
            return actor > 0 && actors.Contains(actor);
        }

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
