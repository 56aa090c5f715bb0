/*
 * Validates and reads lobby rule values exchanged as string key/value pairs. TryClean is the
 * arrival check: for a known key it accepts or clamps the raw text into a canonical string and
 * reports whether it was usable, while an unknown key or null text is refused. IntOf, BoolOf and
 * TextOf then read a rules dictionary with a fallback supplied by the caller, without clamping
 * again, so values that skipped TryClean come through as they are. Keys lists every name once and
 * backs IsKnown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SharePermissions.Players
{
    // The host-decided knobs of one lobby, as the NetLobbyRules packet carries them: each known key is
    // checked and clamped on arrival, and a key that is absent or unreadable falls back to the reader's own.
    internal static class LobbyRulesCore
    {
        internal const string WhoCanJoin = "WhoCanJoin";
        internal const string Voice1on1MaxMinutes = "Voice1on1MaxMinutes";
        internal const string Voice1on1CooldownMinutes = "Voice1on1CooldownMinutes";
        internal const string Voice1on1PlayersMayCall = "Voice1on1PlayersMayCall";
        internal const string PlayersBuildHeads = "PlayersBuildHeads";
        internal const string StartCountdownSeconds = "StartCountdownSeconds";
        internal const string ShopStartNeedsRunControl = "ShopStartNeedsRunControl";
        internal const string GrantAdminMenu = "GrantAdminMenu";
        internal const string PunishTumbleSeconds = "PunishTumbleSeconds";
        internal const string PunishStrengthPercent = "PunishStrengthPercent";
        internal const string PunishModeratorWaitSeconds = "PunishModeratorWaitSeconds";
        internal const string AdvertiseInServerList = "AdvertiseInServerList";
        internal const string ServerListNameColor = "ServerListNameColor";
        internal const int MaxCountdownSeconds = 300;
        /// <summary>
        /// WhoCanJoin takes 0 through this value.
        /// </summary>
        internal const int MaxJoinPolicy = 3;

        internal static bool IsKnown(string key) => key != null && Known.Contains(key);

        internal static bool TryClean(string key, string raw, out string clean)
        {
            clean = "";
            if (raw == null) return false;
            switch (key)
            {
                // Boolean keys accept exactly "0" or "1", untrimmed; "true" or " 1" is refused
                // rather than coerced.
                case Voice1on1PlayersMayCall:
                case PlayersBuildHeads:
                case ShopStartNeedsRunControl:
                case GrantAdminMenu:
                case AdvertiseInServerList:
                    if (raw != "0" && raw != "1") return false;
                    clean = raw;
                    return true;
                case WhoCanJoin:
                    return TryClampInt(raw, 0, MaxJoinPolicy, out clean);
                case Voice1on1MaxMinutes:
                case Voice1on1CooldownMinutes:
                    return TryClampInt(raw, 0, HostCapsTokens.MaxMinutes, out clean);
                case StartCountdownSeconds:
                    return TryClampInt(raw, 0, MaxCountdownSeconds, out clean);
                // Punish and 1-on-1 bounds are shared with HostCapsTokens, so a rule and the
                // matching host token clamp to the same range.
                case PunishTumbleSeconds:
                    return TryClampInt(raw, HostCapsTokens.MinPunishTumbleSeconds, HostCapsTokens.MaxPunishTumbleSeconds, out clean);
                case PunishStrengthPercent:
                    return TryClampInt(raw, HostCapsTokens.MinPunishStrengthPercent, HostCapsTokens.MaxPunishStrengthPercent, out clean);
                case PunishModeratorWaitSeconds:
                    return TryClampInt(raw, 0, HostCapsTokens.MaxPunishWaitSeconds, out clean);
                case ServerListNameColor:
                    // Empty, or six hex digits normalized to lower case.
                    return TryHexOrEmpty(raw, out clean);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Parses as long so that a value past int range is still clamped rather than refused:
        /// WhoCanJoin "99999999999" becomes "3", and "-2" becomes "0". The text is trimmed because
        /// AllowLeadingSign alone admits no whitespace, and the cast to int cannot overflow after
        /// clamping.
        /// </summary>
        private static bool TryClampInt(string raw, int min, int max, out string clean)
        {
            clean = "";
            if (!long.TryParse(raw.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture,
                out long value)) return false;
            if (value < min) value = min;
            if (value > max) value = max;
            clean = ((int)value).ToString(CultureInfo.InvariantCulture);
            return true;
        }

        // A lenient color: six hex characters, with or without a leading '#'; empty "".
        internal static bool TryHexOrEmpty(string raw, out string hex)
        {
            hex = "";
            string text = (raw ?? "").Trim();
            if (text.StartsWith("#", StringComparison.Ordinal)) text = text.Substring(1);
            // A bare "#" or blank text counts as a valid empty color.
            if (text.Length == 0) return true;
            if (text.Length != 6) return false;
            foreach (char c in text)
            {
                bool isHexDigit = c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F';
                if (!isHexDigit) return false;
            }
            hex = text.ToLowerInvariant();
            return true;
        }

        internal static int IntOf(IReadOnlyDictionary<string, string> rules, string key, int fallback)
        {
            // A missing key, a null dictionary or non-integer text gives the fallback; range
            // checking is left to TryClean.
            if (rules == null || !rules.TryGetValue(key, out string raw)
                || !int.TryParse(raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int value))
                return fallback;
            return value;
        }

        internal static bool BoolOf(IReadOnlyDictionary<string, string> rules, string key, bool fallback)
        {
            // Anything but "0" or "1" gives the fallback, matching what TryClean lets through for
            // boolean keys.
            if (rules == null || !rules.TryGetValue(key, out string raw)
                || (raw != "1" && raw != "0"))
                return fallback;
            return raw == "1";
        }

        internal static string TextOf(IReadOnlyDictionary<string, string> rules, string key, string fallback)
        {
            // Returns the stored text unchecked, including an empty color.
            return rules != null && rules.TryGetValue(key, out string raw) ? raw : fallback;
        }

        internal static readonly IReadOnlyList<string> Keys = new[]
        {
            WhoCanJoin,
            Voice1on1MaxMinutes,
            Voice1on1CooldownMinutes,
            Voice1on1PlayersMayCall,
            PlayersBuildHeads,
            StartCountdownSeconds,
            ShopStartNeedsRunControl,
            GrantAdminMenu,
            PunishTumbleSeconds,
            PunishStrengthPercent,
            PunishModeratorWaitSeconds,
            AdvertiseInServerList,
            ServerListNameColor
        };

        /// <summary>
        /// Static initializers run in declaration order, so Keys must stay above this line;
        /// otherwise the HashSet would be built from null and the type would fail to initialize.
        /// Lookups are ordinal, so key case must match exactly.
        /// </summary>
        private static readonly HashSet<string> Known = new HashSet<string>(Keys, StringComparer.Ordinal);
    }
}
