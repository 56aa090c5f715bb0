using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SharePermissions.Players
{
    /// <summary>
    /// Pure hold semantics: the bounded level vocabulary (0..100 in steps of 5),
    /// the volume math for held players, admission rules, and the wire codecs
    /// for outcomes and actor:value lists.
    /// </summary>
    internal static class VoiceHoldCore
    {
        internal const int Normal = 100;
        internal const int MaxActors = 64;
        internal const int Step = 5;
        /// <summary>
        /// The levels are 0, 5, …, 100: 21 values including Normal.
        /// </summary>
        internal static readonly int[] Levels = Enumerable.Range(0, Normal / Step + 1).Select(i => i * Step).ToArray();

        /// <summary>
        /// Normal is not a held level, so held levels are 0 to 95.
        /// </summary>
        internal static bool IsHeldLevel(int v) => v >= 0 && v < Normal && v % Step == 0;

        /// <summary>Typed wire parse: exact canonical number only.</summary>
        internal static bool TryParseLevel(string s, out int level)
        {
            level = 0;
            if (s == null) return false;
            // NumberStyles.None rejects signs, spaces and separators.
            if (!int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out int v)) return false;
            if (Array.IndexOf(Levels, v) < 0) return false;
            // The round-trip check rejects non-canonical forms such as "05", which parses to 5.
            if (!string.Equals(v.ToString(CultureInfo.InvariantCulture), s, StringComparison.Ordinal)) return false;
            level = v; return true;
        }

        /// <summary>Level heard from a held player: own level scaled by the
        /// hold, at least 1 unless silent.</summary>
        internal static float HeardLevel(int held, int own)
        {
            int o = Math.Max(0, Math.Min(Normal, own));
            // An out-of-range hold (negative, or Normal and above) counts as not held.
            if (held < 0 || held >= Normal) return o;
            if (held == 0 || o == 0) return 0f;
            // Example: held 50 with own 30 gives 15. Held 5 with own 10 gives 0.5, which is raised
            // to 1.
            return Math.Max(1f, o * held / (float)Normal);
        }

        /// <summary>
        /// Integer value to send: own level when not held; 0 when silent,
        /// else max(1, own*held/100).
        /// </summary>
        internal static int ValueToSend(int held, int own)
        {
            int o = Math.Max(0, Math.Min(Normal, own));
            if (held < 0 || held >= Normal) return o;
            if (held == 0 || o == 0) return 0;
            // Integer division truncates: own 30 with held 5 gives 1, and own 10 with held 5 gives
            // 0, which is raised to 1.
            return Math.Max(1, o * held / Normal);
        }

        /// <summary>
        /// Local volume factor: the heard level relative to the received
        /// value, capped at 1. Muted wins.
        /// </summary>
        internal static float LocalFactor(int held, int own, int received)
        {
            if (held < 0 || held >= Normal) return 1f;
            if (held == 0) return 0f;
            if (received <= 0) return 1f; // no received value
            // Example: held 50 with own 30 hears 15, so receiving 30 gives 0.5. The cap means the
            // factor never amplifies.
            return Math.Min(1f, HeardLevel(held, own) / (float)received);
        }

        /// <summary>Set/clear admission: the host may set anyone; others may
        /// always clear and may set only unprotected non-moderators; never
        /// oneself or the master.</summary>
        internal static bool Allowed(int target, int requester, int master, bool byHost,
            bool clearing, bool targetIsModerator, bool targetIsProtected)
        {
            // These refusals apply even to the host.
            if (target <= 0 || target == requester || target == master) return false;
            if (byHost) return true;
            if (clearing) return true;
            return !targetIsModerator && !targetIsProtected;
        }

        /// <summary>Command-result wire tokens.</summary>
        internal static string TokenFor(VoiceHoldOutcome outcome)
        {
            switch (outcome)
            {
                case VoiceHoldOutcome.Set: return "set";
                case VoiceHoldOutcome.Cleared: return "cleared";
                case VoiceHoldOutcome.Protected: return "protected";
                case VoiceHoldOutcome.Gone: return "gone";
                default: return "failed";
            }
        }

        /// <summary>Exact result token read; anything else fails closed.</summary>
        internal static bool TryParseOutcome(string s, out VoiceHoldOutcome outcome)
        {
            switch (s)
            {
                case "set": outcome = VoiceHoldOutcome.Set; return true;
                case "cleared": outcome = VoiceHoldOutcome.Cleared; return true;
                case "protected": outcome = VoiceHoldOutcome.Protected; return true;
                case "gone": outcome = VoiceHoldOutcome.Gone; return true;
                case "failed": outcome = VoiceHoldOutcome.Failed; return true;
                // An unknown token still yields Failed, but returns false so callers can tell it
                // from a real "failed".
                default: outcome = VoiceHoldOutcome.Failed; return false;
            }
        }

        /// <summary>Hold-list wire value ('actor:level' comma-separated,
        /// sorted by actor, max 64). Invalid pairs are dropped on read.</summary>
        internal static string FormatList(IEnumerable<(int actor, int level)> holds)
        {
            if (holds == null) return "";
            // Only Normal is filtered here, so off-step levels are written and then dropped by
            // ParseList. Sorting happens before Take, so the 64 lowest actors are kept.
            return string.Join(",", holds.Where(h => h.actor > 0 && h.level != Normal)
                .OrderBy(h => h.actor).Take(MaxActors)
                .Select(h => h.actor.ToString(CultureInfo.InvariantCulture) + ":"
                    + h.level.ToString(CultureInfo.InvariantCulture)));
        }

        internal static Dictionary<int, int> ParseList(string s)
        {
            var parsed = new Dictionary<int, int>();
            ParsePairs(s, parsed, (a, v) => a > 0 && IsHeldLevel(v));
            return parsed;
        }

        /// <summary>Requester-list wire value (same framing as the hold list:
        /// 'target:who' pairs, 64 max); pairs with a negative who are
        /// dropped.</summary>
        internal static string FormatRequesters(IEnumerable<(int target, int who)> pairs)
        {
            if (pairs == null) return "";
            // A who of 0 is kept.
            return string.Join(",", pairs.Where(p => p.target > 0 && p.who >= 0)
                .OrderBy(p => p.target).Take(MaxActors)
                .Select(p => p.target.ToString(CultureInfo.InvariantCulture) + ":"
                    + p.who.ToString(CultureInfo.InvariantCulture)));
        }

        internal static Dictionary<int, int> ParseRequesters(string s)
        {
            var parsed = new Dictionary<int, int>();
            ParsePairs(s, parsed, (a, v) => a > 0 && v >= 0);
            return parsed;
        }

        private static void ParsePairs(string s, Dictionary<int, int> into, Func<int, int, bool> valid)
        {
            if (string.IsNullOrEmpty(s)) return;
            foreach (string item in s.Split(','))
            {
                // The cap counts accepted pairs, so rejected items do not use it up.
                if (into.Count >= MaxActors) return;
                string[] p = item.Split(':');
                // Signs, spaces and values past int range fail to parse, and that pair is skipped.
                if (p.Length != 2 || !int.TryParse(p[0], NumberStyles.None, CultureInfo.InvariantCulture, out int a)
                    || !int.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out int v)
                    || !valid(a, v) || into.ContainsKey(a)) continue;
                into[a] = v;
            }
        }

        /// <summary>Ready once the listener has settled and both the target
        /// and the level have lasted the hold-off; a negative time means
        /// unknown and is never ready.</summary>
        internal static bool LendReady(float now, float listenerSince, float targetSince, float levelStartedAt,
            float settle = 3f, float holdOff = 10f)
        {
            if (listenerSince < 0f || targetSince < 0f || levelStartedAt < 0f) return false;
            // Example with the defaults: listener since 0, target since 5 and level since 2 at now
            // 14. The target has lasted only 9 s, so this is not ready.
            return now - listenerSince >= settle
                && now - targetSince >= holdOff
                && now - levelStartedAt >= holdOff;
        }
    }
}
