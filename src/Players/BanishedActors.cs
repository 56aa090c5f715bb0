using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SharePermissions.Players
{
    /// <summary>
    /// Banished actor numbers this machine knows of, plus each banishment's banisher. Session memory on every machine;
    /// rebuilt from the host's announcement. The set is plain data - the caller acts on it with its own game calls.
    /// </summary>
    internal static class BanishedActors
    {
        private static readonly HashSet<int> actors = new HashSet<int>();
        /// <summary>
        /// Maps a banished actor to the actor who banished it. SetFromWire and BanishersToWire keep
        /// only pairs whose actor is banished.
        /// </summary>
        private static readonly Dictionary<int, int> banishers = new Dictionary<int, int>();

        internal static int Count => actors.Count;

        internal static IEnumerable<int> Actors => actors;

        // 0 = unknown: no banisher was announced for this actor.
        internal static int BanisherOf(int actor) => banishers.TryGetValue(actor, out int banisher) ? banisher : 0;

        // Bumped on every change - for a consumer that wants to act when the set changes.
        internal static int Revision { get; private set; }

        /// <summary>
        /// Actor numbers of zero or below are never banished.
        /// </summary>
        internal static bool Contains(int actor) => actor > 0 && actors.Contains(actor);

        /// <summary>
        /// Returns true when anything changed, and Revision is bumped only then.
        /// </summary>
        internal static bool Set(int actor, bool on, int banisher = 0)
        {
            if (actor <= 0)
                return false;

            bool changed;

            if (on)
            {
                changed = actors.Add(actor);

                // A known banisher is recorded even when the actor is already banished.
                if (banisher > 0 && BanisherOf(actor) != banisher)
                {
                    banishers[actor] = banisher;
                    changed = true;
                }
            }
            else
            {
                changed = actors.Remove(actor);
                banishers.Remove(actor);
            }

            if (changed)
                Revision++;
            return changed;
        }

        /// <summary>
        /// Replaces everything from the host's announcement. Revision is bumped even when the
        /// content is unchanged.
        /// </summary>
        internal static void SetFromWire(string csv, string pairs)
        {
            HashSet<int> parsed = ProtectedPlayersCore.ParseActors(csv);
            actors.Clear();
            actors.UnionWith(parsed);
            banishers.Clear();

            // "ACTOR:BANISHER,..." - pairs retained only where the actor is still banished.
            foreach (string token in (pairs ?? "").Split(','))
            {
                int colon = token.IndexOf(':');

                // A token with no colon, or with nothing before it, is skipped.
                if (colon <= 0)
                    continue;

                // NumberStyles.None accepts digits only. "12:7" gives actor 12 and banisher 7,
                // while "-3:7" and "+3:7" are skipped.
                if (!int.TryParse(token.Substring(0, colon).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int actor) ||
                    !int.TryParse(token.Substring(colon + 1).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int banisher))
                    continue;

                // When an actor appears twice, its last pair wins.
                if (actor > 0 && banisher > 0 && actors.Contains(actor))
                    banishers[actor] = banisher;
            }

            Revision++;
        }

        internal static string ToWire()
        {
            // Sorting makes the same set always encode to the same string.
            int[] sorted = actors.ToArray();
            Array.Sort(sorted);
            return ProtectedPlayersCore.FormatActors(sorted);
        }

        internal static string BanishersToWire()
        {
            int[] sorted = banishers.Keys.Where(actors.Contains).ToArray();
            Array.Sort(sorted);

            StringBuilder builder = new StringBuilder();

            foreach (int actor in sorted)
            {
                if (builder.Length > 0)
                    builder.Append(',');

                builder.Append(actor.ToString(CultureInfo.InvariantCulture))
                    .Append(':')
                    .Append(banishers[actor].ToString(CultureInfo.InvariantCulture));
            }

            return builder.ToString();
        }

        // The banishment ended: its actor number and banisher go with it.
        internal static bool Remove(int actor)
        {
            bool removed = actors.Remove(actor);

            banishers.Remove(actor);

            // Banishments this actor made lose their banisher too.
            List<int> stale = banishers.Where(p => p.Value == actor).Select(p => p.Key).ToList();

            foreach (int forgotten in stale)
                banishers.Remove(forgotten);

            // Revision is also bumped when only stale banishers went. The return value reports
            // only the actor's own removal.
            if (removed || stale.Count > 0)
                Revision++;

            return removed;
        }

        internal static void Clear()
        {
            // An already empty set causes no Revision bump.
            if (actors.Count == 0 && banishers.Count == 0)
                return;

            actors.Clear();
            banishers.Clear();
            Revision++;
        }
    }
}
