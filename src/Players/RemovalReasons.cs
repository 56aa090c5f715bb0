using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SharePermissions.Players
{
    /// <summary>
    /// One removal reason as the durable store sees it: the SteamId, the
    /// code, and the ban record's UTC ticks for the same record.
    /// </summary>
    internal readonly struct BanReasonEntry
    {
        /// <summary>
        /// A Steam identity of zero never reaches an entry from ParseStore.
        /// </summary>
        internal readonly ulong SteamId;
        internal readonly string Code;

        /// <summary>The shared record's UTC ticks when written; 0 = unknown.</summary>
        internal readonly long CreatedTicks;

        internal BanReasonEntry(ulong steamId, string code, long createdTicks)
        {
            SteamId = steamId;
            Code = code;
            CreatedTicks = createdTicks;
        }
    }

    /// <summary>
    /// The fixed menu of removal reasons. Codes are wire-format constants:
    /// persist the code, never the blurb; unknown codes are dropped and
    /// never rewritten.
    /// </summary>
    internal static class RemovalReasons
    {
        /// <summary>Codes of the general reasons.</summary>
        internal const string Grief = "grief", Cheat = "cheat", Abuse = "abuse", Spam = "spam", Afk = "afk", Flood = "flood";

        /// <summary>Codes of the age and microphone reasons.</summary>
        internal const string Underage = "age", NoMic = "nomic";

        /// <summary>
        /// Flood is accepted by Normalize and the tail table but is not offered in this menu. Age
        /// and microphone reasons come first.
        /// </summary>
        internal static readonly string[] Offered = {
            Underage, NoMic, Grief, Cheat, Abuse, Spam, Afk
        };

        /// <summary>Age and microphone reasons open the second set.</summary>
        internal static bool NeedsSecondSet(string code) => code == Underage || code == NoMic;

        /// <summary>
        /// The wire form: a known code, else ""; uppercase and
        /// unknown codes are DROPPED, never rewritten to a blurb.
        /// </summary>
        internal static string Normalize(string code) =>
            code switch
            {
                Underage => Underage,
                NoMic => NoMic,
                Grief => Grief,
                Cheat => Cheat,
                Abuse => Abuse,
                Spam => Spam,
                Afk => Afk,
                Flood => Flood,
                _ => "",
            };

        // The readable tail text for a code, from a closed table.
        internal static string TailValue(string code) => Normalize(code) switch
            {
                Underage => "under 18",
                NoMic => "no microphone",
                Grief => "griefing",
                Cheat => "cheating",
                Abuse => "harassment",
                Spam => Spam,
                Afk => Afk,
                Flood => Flood,
                _ => "",
            };

        /// <summary>
        /// The tail value back to a removal code, the reverse of TailValue:
        /// Abuse's tail value is "harassment".
        /// </summary>
        internal static string FromTailValue(string value) => value switch
            {
                "under 18" => Underage,
                "no microphone" => NoMic,
                "griefing" => Grief,
                "cheating" => Cheat,
                "harassment" => Abuse,
                Spam => Spam,
                Afk => Afk,
                Flood => Flood,
                _ => "",
            };

        // --- The host's durable permanent-ban codes. ---

        /// <summary>
        /// "#"-headed store text to entries, malformed lines dropped for
        /// good (a forged code is not a reason). Three fields read;
        /// two-field lines load with CreatedTicks 0 (unknown record time).
        /// </summary>
        internal static Dictionary<ulong, BanReasonEntry> ParseStore(string text)
        {
            // Null or empty text gives an empty store.
            Dictionary<ulong, BanReasonEntry> map = new();
            if (string.IsNullOrEmpty(text))
            {
                return map;
            }
            // The per-line Trim also strips the '\r' from CRLF files.
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }
                // Runs of spaces or tabs count as one separator. Fields past the third are
                // ignored.
                string[] f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Signs, non-digits and id 0 drop the line.
                if (f.Length < 2
                    || !ulong.TryParse(f[0], NumberStyles.None, CultureInfo.InvariantCulture, out ulong id)
                    || id == 0)
                {
                    continue;
                }
                // Codes match case-sensitively, so "GRIEF" drops the line.
                string code = Normalize(f[1]);
                if (code.Length == 0)
                {
                    continue;
                }
                long created = 0;
                // An unparsable or negative third field keeps the line with time 0, which means
                // unknown, rather than dropping it.
                if (f.Length >= 3
                    && !long.TryParse(f[2], NumberStyles.None, CultureInfo.InvariantCulture, out created))
                {
                    created = 0;
                }
                // A later line for the same SteamId replaces the earlier one.
                map[id] = new BanReasonEntry(id, code, created);
            }
            return map;
        }

        /// <summary>
        /// The file's full text: the documenting header, then one "SteamId
        /// CODE CREATED" line per entry, SteamId-sorted so the file is stable
        /// however the dictionary happened to iterate.
        /// </summary>
        internal static string SerializeStore(IEnumerable<BanReasonEntry> entries)
        {
            // The input is copied, so the caller's collection is never reordered. Sorting is
            // numeric, not textual.
            List<BanReasonEntry> sorted = new(entries);
            sorted.Sort((a, b) => a.SteamId.CompareTo(b.SteamId));
            StringBuilder sb = new();
            // The header starts with '#', so ParseStore skips it on reload.
            sb.Append("# SharePermissions ban reasons: STEAMID CODE CREATED(BanEnforcer ticks)\n");
            foreach (BanReasonEntry e in sorted)
            {
                sb.Append(e.SteamId.ToString(CultureInfo.InvariantCulture))
                  .Append(' ').Append(e.Code).Append(' ')
                  .Append(e.CreatedTicks.ToString(CultureInfo.InvariantCulture))
                  .Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Whether a reason entry belongs to a record's ban: equal known
        /// times, or either side unknown (0) so upgrade-era entries keep
        /// applying until a stronger record replaces them.
        /// </summary>
        internal static bool Matches(BanReasonEntry entry, long recordCreatedTicks) =>
            entry.CreatedTicks == 0 || recordCreatedTicks == 0 || entry.CreatedTicks == recordCreatedTicks;
    }
}
