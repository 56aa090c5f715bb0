/*
 * Translates moderation reason codes between three text forms: the short code, a tail word in
 * which three codes get longer spellings, and one line per player in a sidecar store. Normalize is
 * the gatekeeper: TailValue runs its input through it, and ParseStore drops any line whose code it
 * rejects, so an unknown code never reaches a BanReasonEntry. SerializeStore writes the text that
 * ParseStore reads. Matches decides whether a parsed entry still belongs to a given ban record by
 * comparing creation stamps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SharePermissions.Moderation
{
    // The small fixed set of moderation reasons, named so they read cleanly in the audit log.
    internal static class RemovalReasons
    {
        internal const string Grief = "grief";
        internal const string Cheat = "cheat";
        internal const string Abuse = "abuse";
        internal const string Spam = "spam";
        internal const string Afk = "afk";
        internal const string Flood = "flood"; // internal: used by the automatic action, never offered to a moderator

        /// <summary>
        /// Matching is exact and case-sensitive, so "Grief" or " grief" is not recognized. Any
        /// unknown, empty or null code returns "", which callers treat as rejection.
        /// </summary>
        internal static string Normalize(string code)
        {
            switch (code)
            {
                case Grief: return Grief;
                case Cheat: return Cheat;
                case Abuse: return Abuse;
                case Spam: return Spam;
                case Afk: return Afk;
                case Flood: return Flood;
            }
            return "";
        }

        /// <summary>
        /// Input passes through Normalize first, so an unknown code yields "". Example: "abuse"
        /// becomes "harassment", while "spam" maps to itself.
        /// </summary>
        internal static string TailValue(string code)
        {
            switch (Normalize(code))
            {
                case Grief: return "griefing";
                case Cheat: return "cheating";
                case Abuse: return "harassment";
                case Spam: return Spam;
                case Afk: return Afk;
                case Flood: return Flood;
            }
            return "";
        }

        /// <summary>
        /// This is the inverse of TailValue, and it also matches exactly. For each recognized code
        /// c, FromTailValue(TailValue(c)) == c. A short code such as "grief" is not accepted here;
        /// only its tail word "griefing" is.
        /// </summary>
        internal static string FromTailValue(string value)
        {
            switch (value)
            {
                case "griefing": return Grief;
                case "cheating": return Cheat;
                case "harassment": return Abuse;
                case Spam: return Spam;
                case Afk: return Afk;
                case Flood: return Flood;
            }
            return "";
        }

        // The codes a moderator is offered. Narrower than Normalize(): `flood` is accepted there but never offered.
        internal static readonly string[] Offered = { Grief, Cheat, Abuse, Spam, Afk };

        // Per-player reasons are kept in a sidecar text file: one "STEAMID CODE CREATED" line per player.
        internal static Dictionary<ulong, BanReasonEntry> ParseStore(string text)
        {
            var map = new Dictionary<ulong, BanReasonEntry>();
            if (string.IsNullOrEmpty(text)) return map;
            // Trim removes a trailing '\r', so text with CRLF line endings parses the same as text
            // with LF endings.
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                // This also skips the '#' header line that SerializeStore writes.
                if (line.Length == 0 || line[0] == '#') continue;
                string[] p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                ulong sid;
                // NumberStyles.None rejects signs, spaces and separators. An unparsable or zero id
                // drops the whole line.
                if (p.Length < 2 || !ulong.TryParse(p[0], NumberStyles.None, CultureInfo.InvariantCulture, out sid) || sid == 0) continue;
                var code = Normalize(p[1]);
                if (code.Length == 0) continue;
                long created = 0;
                // If the third field is missing or invalid, created stays 0, because TryParse
                // writes 0 on failure. Matches treats 0 as an unset stamp.
                if (p.Length >= 3) long.TryParse(p[2], NumberStyles.None, CultureInfo.InvariantCulture, out created);
                // A later line for the same id overwrites an earlier one, so the last line wins.
                map[sid] = new BanReasonEntry(sid, code, created);
            }
            return map;
        }

        internal static string SerializeStore(IEnumerable<BanReasonEntry> entries)
        {
            var list = new List<BanReasonEntry>(entries);
            // Sorting by id makes the output text the same whatever order the entries arrive in.
            list.Sort(delegate(BanReasonEntry a, BanReasonEntry b) { return a.SteamId.CompareTo(b.SteamId); });
            var sb = new System.Text.StringBuilder();
            sb.Append("# SharePermissions ban reasons: STEAMID CODE CREATED(BanEnforcer ticks)\n");
            foreach (var e in list) sb.Append(e.SteamId.ToString(CultureInfo.InvariantCulture)).Append(' ').Append(e.Code).Append(' ').Append(e.CreatedTicks.ToString(CultureInfo.InvariantCulture)).Append('\n');
            return sb.ToString();
        }

        // A stored reason applies to a ban record when either stamp is unset or both stamps agree.
        internal static bool Matches(BanReasonEntry entry, long recordCreatedTicks)
        {
            // Example: an entry stamped 0 matches every record. An entry stamped 500 matches a
            // record stamped 500 or 0, but not one stamped 600.
            return entry.CreatedTicks == 0 || recordCreatedTicks == 0 || entry.CreatedTicks == recordCreatedTicks;
        }
    }

    internal readonly struct BanReasonEntry
    {
        internal readonly ulong SteamId;
        internal readonly string Code;
        internal readonly long CreatedTicks;
        internal BanReasonEntry(ulong steamId, string code, long createdTicks) { SteamId = steamId; Code = code; CreatedTicks = createdTicks; }
    }
}
