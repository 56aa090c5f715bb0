using System;
using System.Collections.Generic;
using System.Linq;

namespace SharePermissions.Players
{
    /// <summary>
    /// Session memory of which actors announced themselves Call-capable, and which of them accept join invitations.
    /// Recorded per sender from their announcements, and replaced from the host's list. Cleared on room entry.
    /// </summary>
    internal static class CallCapableActors
    {
        private static readonly HashSet<int> actors = new HashSet<int>();

        // Actors whose announcement allows join invitations. No value = refused.
        private static readonly HashSet<int> joinable = new HashSet<int>();

        /// <summary>
        /// Each announcement sets both flags. A later announcement without acceptsJoin withdraws
        /// join consent.
        /// </summary>
        internal static void Announce(int actor, bool callable, bool acceptsJoin = false)
        {
            if (actor <= 0)
                return;

            if (callable)
                actors.Add(actor);
            else
                actors.Remove(actor);

            if (acceptsJoin)
                joinable.Add(actor);
            else
                joinable.Remove(actor);
        }

        internal static bool Contains(int actor) => actor > 0 && actors.Contains(actor);

        internal static bool AcceptsJoinInvites(int actor) => actor > 0 && joinable.Contains(actor);

        /// <summary>
        /// Returns a new sorted array, so callers may keep or change it.
        /// </summary>
        internal static int[] Snapshot()
        {
            int[] sorted = actors.ToArray();
            Array.Sort(sorted);
            return sorted;
        }

        /// <summary>
        /// Only the call-capable set is replaced. Join consent stays as the senders last announced
        /// it.
        /// </summary>
        internal static void SetFromWire(string csv)
        {
            actors.Clear();
            actors.UnionWith(PlayerCallTokens.ParseActors(csv));
        }

        internal static void Remove(int actor)
        {
            actors.Remove(actor);
            joinable.Remove(actor); // no call capability, no join invitations
        }

        internal static void Clear()
        {
            actors.Clear();
            joinable.Clear();
        }
    }

    internal readonly struct HeldToken
    {
        internal readonly string HostSteamId;
        internal readonly string Token;
        internal readonly string HostName;
        internal readonly string Lobby;
        // The host's other token, and whether the token was proven.
        internal readonly string Previous;
        internal readonly int Proven;

        internal HeldToken(string hostSteamId, string token, string hostName, string lobby, string previous = "", int proven = 0)
        {
            HostSteamId = hostSteamId;
            Token = token;
            HostName = hostName;
            Lobby = lobby;
            Previous = previous;
            Proven = proven;
        }
    }
}
