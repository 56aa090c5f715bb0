/*
 * Holds one lobby's host settings as plain data so they can be cloned and handed over. The
 * override maps travel as text: the Csv methods write sorted key:value pairs and ParseOverridesCsv
 * reads them back, dropping malformed entries and capping the count.
 */
namespace SharePermissions.Net
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Players;

    /// <summary>
    /// One lobby's copy of every host setting a hand-over must hand over - the owner, bans,
    /// protected players, colours, head picks and the rule set.
    /// </summary>
    internal sealed class LobbyCopy
    {
        internal string OwnerSteamId { get; set; } = "";
        internal string OwnerName { get; set; } = "";
        /// <summary>
        /// SteamID -&gt; that player's ban.
        /// </summary>
        internal Dictionary<ulong, LobbyBan> Bans { get; } = new Dictionary<ulong, LobbyBan>();

        /// <summary>SteamId -> the display name recorded for a protected player.</summary>
        internal Dictionary<string, string> Protected { get; } =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Empty = the mod's own default.
        /// </summary>
        internal string HostColor { get; set; } = "";
        internal string ModeratorColor { get; set; } = "";

        /// <summary>
        /// Per-player colour overrides: SteamId -> hex. Empty = nobody's colour is overridden.
        /// </summary>
        internal Dictionary<string, string> ColorOverrides { get; } =
            new Dictionary<string, string>(StringComparer.Ordinal);

        internal string HostHead { get; set; } = "halo";
        internal string ModeratorHead { get; set; } = "horns";
        internal bool HasLooks { get; set; }

        internal string ColorOverridesCsv()
            => Csv(ColorOverrides);

        /// <summary>
        /// Keys are sorted ordinally, so equal maps always produce the same text. Example: entries
        /// b:2 and a:1 give a:1,b:2.
        /// </summary>
        private static string Csv(Dictionary<string, string> map)
            => string.Join(",", map.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + ":" + kv.Value));

        /// <summary>Per-player head overrides: SteamId -> pick.</summary>
        internal Dictionary<string, string> HeadOverrides { get; } =
            new Dictionary<string, string>(StringComparer.Ordinal);

        internal string HeadOverridesCsv()
            => Csv(HeadOverrides);

        /// <summary>
        /// headMode picks the head cleaner over the colour cleaner; a pair is skipped when it has
        /// no colon, a malformed SteamID, or a value the cleaner rejects with null.
        /// </summary>
        internal static Dictionary<string, string> ParseOverridesCsv(string csv, bool headMode)
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(csv)) return map;
            foreach (string pair in csv.Split(','))
            {
                int colon = pair.IndexOf(':');
                if (colon < 0) continue;
                string steamId = pair.Substring(0, colon).Trim();
                string value = pair.Substring(colon + 1).Trim();
                if (!SteamIdText.IsWellFormed(steamId)) continue;
                string cleaned = headMode ? LobbyCopyWire.CleanHead(value, true) : LobbyCopyWire.CleanColor(value, false);
                if (cleaned == null) continue;
                // Once MaxOverrides distinct ids are held, parsing stops at the next new id; a
                // repeated id still overwrites, so its last value wins.
                if (map.Count >= LobbyCopyWire.MaxOverrides && !map.ContainsKey(steamId)) break;
                map[steamId] = cleaned;
            }
            return map;
        }

        // The rule values, keyed by rule name.
        internal Dictionary<string, string> Rules { get; } =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>A field-for-field copy.</summary>
        internal LobbyCopy Clone()
        {
            // Each dictionary is filled into the copy's own new instance, so later edits to either
            // object leave the other alone; LobbyBan is a struct, so bans are copied by value.
            var copy = new LobbyCopy
            {
                OwnerSteamId = OwnerSteamId,
                OwnerName = OwnerName,
                HostColor = HostColor,
                ModeratorColor = ModeratorColor,
                HostHead = HostHead,
                ModeratorHead = ModeratorHead,
                HasLooks = HasLooks
            };
            foreach (var kv in Bans) copy.Bans[kv.Key] = kv.Value;
            foreach (var kv in Protected) copy.Protected[kv.Key] = kv.Value;
            foreach (var kv in ColorOverrides) copy.ColorOverrides[kv.Key] = kv.Value;
            foreach (var kv in HeadOverrides) copy.HeadOverrides[kv.Key] = kv.Value;
            foreach (var kv in Rules) copy.Rules[kv.Key] = kv.Value;
            return copy;
        }
    }
}
