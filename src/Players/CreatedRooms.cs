using System;
using System.Collections.Generic;

namespace SharePermissions.Players
{
    /// <summary>
    /// Names of the rooms THIS client has created itself, recorded at create-intent time
    /// (which is why this is not read off <c>PhotonNetwork.CurrentRoom</c>).
    /// </summary>
    internal static class CreatedRooms
    {
        internal const int Max = 256;

        private static readonly Queue<string> order = new Queue<string>();
        private static readonly HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);

        internal static void Note(string roomName)
        {
            // A room that was already noted is not re-queued, so noting it again does not renew
            // its place against the 256 limit.
            if (string.IsNullOrEmpty(roomName) || names.Contains(roomName)) return;
            order.Enqueue(roomName);
            names.Add(roomName);
            // Bounded: the oldest names are forgotten first.
            while (order.Count > Max) names.Remove(order.Dequeue());
        }

        internal static bool Contains(string roomName) => !string.IsNullOrEmpty(roomName) && names.Contains(roomName);
    }
}
