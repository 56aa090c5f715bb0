using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SharePermissions.Players
{
    /// <summary>
    /// Pure parsing and formatting for name colours, with no Photon or Unity calls. A colour is six
    /// lowercase hex digits, "rrggbb", with no '#'.
    /// </summary>
    internal static class NameColorsCore
    {
        /// <summary>The out-of-the-box role colours (the config defaults).</summary>
        internal const string DefaultHostHex = "ffd24a";

        internal const string DefaultModeratorHex = "66b2ff";

        /// <summary>One cap shared by per-player overrides and own colours on the wire, as for heads.</summary>
        internal const int MaxOverrides = 64;

        private const string KeyHost = "host";

        private const string KeyModerator = "mod";

        /// <summary>
        /// The wire uses ';' and '=', as in "host=ffd24a;mod=66b2ff", while the config uses ',' and
        /// ':', as in "76561198000000000:ff0000". The two pairs are never mixed.
        /// </summary>
        private const char WirePairSeparator = ';';

        private const char WireKeySeparator = '=';

        private const char ConfigPairSeparator = ',';

        private const char ConfigKeySeparator = ':';

        /// <summary>Steam ids that always wear a colour, no host picking required - the same holders
        /// as the signature heads in <see cref="HeadStylesCore"/>.</summary>
        private static readonly IReadOnlyDictionary<string, string> Signatures =
            new Dictionary<string, string>(System.StringComparer.Ordinal)
            {
                { "76561190000000001", "c9a227" },
                { "76561190000000002", "d6453d" },
                { "76561190000000003", "b07a4f" },
            };

        /// <summary>
        /// Six hex digits, with or without a leading '#' and surrounding spaces, lower-cased; null for
        /// anything else, an empty value included. For example " #FFD24A " gives "ffd24a".
        /// </summary>
        internal static string NormalizeHex(string raw)
        {
            string text = (raw ?? "").Trim();
            if (text.StartsWith("#", System.StringComparison.Ordinal)) text = text.Substring(1);
            if (text.Length != 6) return null;
            foreach (char c in text)
            {
                bool hex = c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F';
                if (!hex) return null;
            }
            return text.ToLowerInvariant();
        }

        /// <summary>The colour this Steam id always wears, or null when it is not a signature holder.</summary>
        internal static string SignatureHexFor(string steamId)
        {
            return !string.IsNullOrEmpty(steamId) && Signatures.TryGetValue(steamId, out string hex)
                ? hex
                : null;
        }

        /// <summary>The per-player overrides of a config string ("steamid:rrggbb,..."): malformed ids
        /// and colours are dropped, and a new id past the cap is dropped.</summary>
        internal static Dictionary<string, string> OverridesFromConfig(string csv)
        {
            return ParseOverrides(csv, ConfigPairSeparator, ConfigKeySeparator);
        }

        internal static string OverridesToConfig(IReadOnlyDictionary<string, string> overrides)
        {
            // The ordinal sort makes the string deterministic, so re-saving an unchanged map gives
            // identical text and writes nothing.
            return string.Join(ConfigPairSeparator.ToString(),
                overrides.OrderBy(kv => kv.Key, System.StringComparer.Ordinal)
                    .Select(kv => kv.Key + ConfigKeySeparator + kv.Value));
        }

        /// <summary>The wire form of the colour state: host colour, moderator colour, then at most
        /// <see cref="MaxOverrides"/> per-player overrides.</summary>
        internal static string ToWire(string hostHex, string moderatorHex, IReadOnlyDictionary<string, string> overrides)
        {
            var sb = new StringBuilder();
            sb.Append(KeyHost).Append(WireKeySeparator).Append(hostHex);
            sb.Append(WirePairSeparator).Append(KeyModerator).Append(WireKeySeparator).Append(moderatorHex);
            foreach (var pair in overrides.OrderBy(kv => kv.Key, System.StringComparer.Ordinal).Take(MaxOverrides))
            {
                sb.Append(WirePairSeparator).Append(pair.Key).Append(WireKeySeparator).Append(pair.Value);
            }
            return sb.ToString();
        }

        /// <summary>Reads <see cref="ToWire"/>. A missing or malformed role colour keeps its default.</summary>
        internal static void FromWire(string payload, out string hostHex, out string moderatorHex,
            out Dictionary<string, string> overrides)
        {
            hostHex = DefaultHostHex;
            moderatorHex = DefaultModeratorHex;
            overrides = new Dictionary<string, string>(System.StringComparer.Ordinal);
            foreach ((string key, string hex) in ParseEntries(payload, WirePairSeparator, WireKeySeparator))
            {
                if (key == KeyHost) hostHex = hex;
                else if (key == KeyModerator) moderatorHex = hex;
                else if (SteamIdText.IsWellFormed(key)
                         && (overrides.ContainsKey(key) || overrides.Count < MaxOverrides))
                    overrides[key] = hex;
            }
        }

        /// <summary>Actors' own colours, "actor=rrggbb;...", lowest actors first, at most
        /// <see cref="MaxOverrides"/>.</summary>
        internal static string OwnColorsToWire(IEnumerable<KeyValuePair<int, string>> colors)
        {
            return string.Join(WirePairSeparator.ToString(),
                colors.Where(kv => kv.Key > 0 && NormalizeHex(kv.Value) != null)
                    .OrderBy(kv => kv.Key).Take(MaxOverrides)
                    .Select(kv => kv.Key.ToString(CultureInfo.InvariantCulture) + WireKeySeparator + kv.Value));
        }

        internal static Dictionary<int, string> OwnColorsFromWire(string payload)
        {
            var colors = new Dictionary<int, string>();
            foreach ((string key, string hex) in ParseEntries(payload, WirePairSeparator, WireKeySeparator))
            {
                if (HeadStylesCore.TryParseActorKey(key, out int actor)
                    && (colors.ContainsKey(actor) || colors.Count < MaxOverrides))
                    colors[actor] = hex;
            }
            return colors;
        }

        private static Dictionary<string, string> ParseOverrides(string text, char pairSeparator, char keySeparator)
        {
            var map = new Dictionary<string, string>(System.StringComparer.Ordinal);
            foreach ((string steamId, string hex) in ParseEntries(text, pairSeparator, keySeparator))
            {
                if (!SteamIdText.IsWellFormed(steamId)) continue;
                if (!map.ContainsKey(steamId) && map.Count >= MaxOverrides) continue;
                map[steamId] = hex;
            }
            return map;
        }

        /// <summary>Key/colour pairs of a separated list; a pair with an empty key or a malformed
        /// colour is skipped.</summary>
        private static IEnumerable<(string Key, string Hex)> ParseEntries(string text, char pairSeparator, char keySeparator)
        {
            if (string.IsNullOrWhiteSpace(text)) yield break;
            foreach (string raw in text.Split(pairSeparator))
            {
                int split = raw.IndexOf(keySeparator);
                if (split <= 0) continue;
                string key = raw.Substring(0, split).Trim();
                string hex = NormalizeHex(raw.Substring(split + 1));
                if (key.Length == 0 || hex == null) continue;
                yield return (key, hex);
            }
        }
    }
}
