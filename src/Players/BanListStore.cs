using System;
using System.Collections.Generic;

namespace SharePermissions.Players
{
    /// <summary>
    /// A READ-ONLY copy of the host's current ban list, kept on every non-host machine: the ban board the Ban list tab
    /// builds its rows from. Local session memory, nothing is persisted: it arrives whole or in chunks from the host.
    /// </summary>
    internal static class BanListStore
    {
        /// <summary>
        /// Null means no chunked list is being received.
        /// </summary>
        private static List<BanRecord> staging;

        internal static List<BanRecord> Records { get; private set; } = new List<BanRecord>();

        // The host could not send the whole list - the tab shows a "truncated" notice.
        internal static bool Truncated { get; private set; }

        // Whether the host could read her ban list when it was built.
        internal static bool Available { get; private set; }

        // The host had to split the list when sending it.
        internal static bool Split { get; private set; }

        internal static event Action Changed;

        // One-shot transport.
        internal static void Replace(List<BanRecord> records, bool truncated, bool available)
        {
            // A null list becomes an empty one.
            Records = records ?? new List<BanRecord>();
            Truncated = truncated;
            Available = available;
            Split = false;
            Changed?.Invoke();
        }

        // Chunked transport: the view is filled from a staging list and committed only by Finish, so a half
        // arrived list never shows.
        internal static void BeginReceive()
        {
            // A second BeginReceive throws away any half-received list.
            staging = new List<BanRecord>();
        }

        internal static void Append(IEnumerable<BanRecord> chunk)
        {
            // Chunks arriving outside a BeginReceive/Finish pair are dropped.
            if (staging == null)
                return;

            staging.AddRange(chunk);
        }

        internal static void Finish(bool truncated, bool available, bool split)
        {
            if (staging == null)
                return;

            // The staging list itself becomes the view, so the next chunked transfer must begin
            // with BeginReceive.
            Records = staging;
            staging = null;
            Truncated = truncated || split; // a split list counts as truncated too
            Available = available;
            Split = split;
            Changed?.Invoke();
        }

        // Forgets the copy, e.g. when leaving the room.
        internal static void Clear()
        {
            // Changed is not raised here, whether or not anything was cleared.
            if (Records.Count == 0 && !Truncated && !Available && !Split && staging == null)
                return;

            Records = new List<BanRecord>();
            Truncated = false;
            Available = false;
            Split = false;
            staging = null;
        }
    }
}
