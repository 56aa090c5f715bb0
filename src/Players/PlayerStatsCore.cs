/*
 * Keeps per-actor tallies of players killed, deaths and value lost, and decides who caused a
 * player's death. RecordHit stores the latest attacker for each victim, and a later RecordDeath
 * credits that attacker if the death is not by an enemy and falls within KillWindowSeconds of the
 * hit. Failing that, it credits the holder passed in. Every change through For, Forget or Reset
 * raises Revision, so a reader can detect new data by comparing it with the value it saw last.
 */
using System.Collections.Generic;

namespace SharePermissions.Players
{
    /// <summary>
    /// Read-only snapshot returned by Get; the default value is all zeros.
    /// </summary>
    internal readonly struct PlayerTally
    {
        internal PlayerTally(int playersKilled, int deaths, float valueLost)
        {
            PlayersKilled = playersKilled;
            Deaths = deaths;
            ValueLost = valueLost;
        }

        internal int PlayersKilled { get; }

        internal int Deaths { get; }

        internal float ValueLost { get; }
    }

    internal static class PlayerStatsCore
    {
        internal const float KillWindowSeconds = 3f;
        static readonly Dictionary<int, Entry> tallies = new Dictionary<int, Entry>();
        /// <summary>
        /// One entry per victim; a newer hit overwrites the older one.
        /// </summary>
        static readonly Dictionary<int, (int Attacker, float At)> lastHit = new Dictionary<int, (int, float)>();

        internal static int Revision { get; private set; }

        internal static void RecordHit(int victim, int attacker, float now)
        {
            // Self-hits and non-positive actor numbers are ignored.
            if (victim <= 0 || attacker <= 0 || victim == attacker)
            {
                return;
            }
            lastHit[victim] = (attacker, now);
        }

        internal static int RecordDeath(int victim, bool byEnemy, float now, int holder = 0)
        {
            if (victim <= 0)
            {
                return 0;
            }
            For(victim).Deaths++;

            int culprit = 0;
            if (lastHit.TryGetValue(victim, out var hit))
            {
                lastHit.Remove(victim);
                // Example: a hit at 10.0 and a death at 12.5 credit the attacker (2.5 ≤ 3), while
                // a death at 13.5 does not. The entry is removed either way, so one hit cannot
                // credit two deaths.
                if (!byEnemy && now - hit.At <= KillWindowSeconds && now >= hit.At)
                {
                    culprit = hit.Attacker;
                }
            }
            // The holder is used only when no recent hit qualified, the death was not by an enemy,
            // and the holder is not the victim.
            if (culprit == 0 && !byEnemy && holder > 0 && holder != victim)
            {
                culprit = holder;
            }
            if (culprit > 0)
            {
                For(culprit).Killed++;
            }
            return culprit;
        }

        /// <summary>
        /// Pure decision with no tally changes: a known causer wins even if an enemy reached the
        /// player.
        /// </summary>
        internal static int Culprit(int holder, int causer, bool enemyReached)
        {
            if (causer > 0)
            {
                return causer;
            }
            if (enemyReached)
            {
                return 0;
            }
            // Untracked hurt with no other suspect - self/fall/map damage.
            // The last hand that grabbed the item counts.
            return holder > 0 ? holder : 0;
        }

        internal static void RecordValueLost(int actor, float amount)
        {
            // The negated comparison also rejects NaN, and together with the infinity check keeps
            // ValueLost finite.
            if (actor <= 0 || !(amount > 0f) || float.IsInfinity(amount))
            {
                return;
            }
            For(actor).ValueLost += amount;
        }

        internal static PlayerTally Get(int actor)
        {
            if (!tallies.TryGetValue(actor, out var entry))
            {
                // An actor with no entry reads as all zeros.
                return default;
            }
            return new PlayerTally(entry.Killed, entry.Deaths, entry.ValueLost);
        }

        internal static void Forget(int actor)
        {
            tallies.Remove(actor);
            lastHit.Remove(actor);
            // Matching victims are gathered first, because lastHit cannot be changed while it is
            // being enumerated.
            List<int> victims = null;
            foreach (var pair in lastHit)
            {
                if (pair.Value.Attacker == actor)
                {
                    (victims ?? (victims = new List<int>())).Add(pair.Key);
                }
            }
            if (victims != null)
            {
                foreach (int victim in victims)
                {
                    lastHit.Remove(victim);
                }
            }
            // Raised even when nothing was removed.
            Revision++;
        }

        internal static void Reset()
        {
            tallies.Clear();
            lastHit.Clear();
            Revision++;
        }

        /// <summary>
        /// Creates the entry on demand and raises Revision before the caller changes it.
        /// </summary>
        private static Entry For(int actor)
        {
            Revision++;
            if (!tallies.TryGetValue(actor, out var entry))
            {
                tallies[actor] = entry = new Entry();
            }
            return entry;
        }

        private sealed class Entry
        {
            internal int Killed;
            internal int Deaths;
            internal float ValueLost;
        }
    }
}
