/*
 * Writes and reads the two host tokens that carry values: the 1-on-1 limits as the prefix plus
 * max:cooldown, and punish as the prefix plus tumble:wait:strength. Each field is clamped into its
 * range both when formatting and when parsing. For example, FormatPunish(15, 30, 20) yields the
 * prefix followed by 10:30:25, and parsing that text returns 10, 30 and 25. A token with the wrong
 * prefix, the wrong field count or any field that is not plain digits parses as false, with every
 * out value zero.
 */
using System;

namespace SharePermissions.Players
{
    // The capability tokens a host announces, with the formatting and parsing of those that carry values.
    internal static class HostCapsTokens
    {
        internal const string Voice1on1LimitsPrefix = "1on1:";
        internal const string TempBanToken = "tban";
        internal const string ReasonsToken = "rsn";
        internal const string MoreReasonsToken = "rsn2";
        internal const string OwnBanListToken = "oban";
        internal const string AbsentBanToken = "aban";
        internal const string PunishPrefix = "ptumble:";
        internal const int MinPunishTumbleSeconds = 1;
        internal const int MaxPunishTumbleSeconds = 10;
        internal const int MaxPunishWaitSeconds = 600;
        internal const int MinPunishStrengthPercent = 25;
        internal const int MaxPunishStrengthPercent = 300;
        internal const int MaxMinutes = 30;
        /// <summary>
        /// Fields longer than four digits are refused, so a parsed field is at most 9999 and the
        /// accumulation in TryParseField cannot overflow.
        /// </summary>
        private const int MaxDigits = 4;

        internal static string FormatPunish(int tumbleSeconds, int waitSeconds, int strengthPercent)
        {
            return PunishPrefix + ClampTumble(tumbleSeconds) + ":"
                + ClampWait(waitSeconds) + ":" + ClampStrength(strengthPercent);
        }

        internal static bool TryParsePunish(
            string token, out int tumbleSeconds, out int waitSeconds, out int strengthPercent)
        {
            tumbleSeconds = 0;
            waitSeconds = 0;
            strengthPercent = 0;
            if (token == null || !token.StartsWith(PunishPrefix, StringComparison.Ordinal)) return false;
            string body = token.Substring(PunishPrefix.Length);
            string[] parts = body.Split(':');
            // Exactly three fields are required: a trailing colon leaves an empty fourth part and
            // fails.
            if (parts.Length != 3) return false;
            if (!TryParseField(parts[0], out int tumbleRaw)) return false;
            if (!TryParseField(parts[1], out int waitRaw)) return false;
            if (!TryParseField(parts[2], out int strengthRaw)) return false;
            tumbleSeconds = ClampTumble(tumbleRaw);
            waitSeconds = ClampWait(waitRaw);
            strengthPercent = ClampStrength(strengthRaw);
            return true;
        }

        private static int ClampTumble(int s)
        {
            if (s < MinPunishTumbleSeconds) return MinPunishTumbleSeconds;
            return s > MaxPunishTumbleSeconds ? MaxPunishTumbleSeconds : s;
        }

        private static int ClampWait(int s)
        {
            if (s < 0) return 0;
            return s > MaxPunishWaitSeconds ? MaxPunishWaitSeconds : s;
        }

        private static int ClampStrength(int p)
        {
            if (p < MinPunishStrengthPercent) return MinPunishStrengthPercent;
            return p > MaxPunishStrengthPercent ? MaxPunishStrengthPercent : p;
        }

        internal static string Format(int maxMinutes, int cooldownMinutes)
        {
            return Voice1on1LimitsPrefix + Clamp(maxMinutes) + ":" + Clamp(cooldownMinutes);
        }

        internal static bool TryParse(string token, out int maxMinutes, out int cooldownMinutes)
        {
            maxMinutes = 0;
            cooldownMinutes = 0;
            if (token == null || !token.StartsWith(Voice1on1LimitsPrefix, StringComparison.Ordinal)) return false;
            string body = token.Substring(Voice1on1LimitsPrefix.Length);
            // Splits at the first colon only; any further colon stays in the cooldown field and
            // fails its digit check, so 1on1:5:10:3 is refused.
            int colon = body.IndexOf(':');
            if (colon < 0) return false;
            if (!TryParseField(body.Substring(0, colon), out int m)) return false;
            if (!TryParseField(body.Substring(colon + 1), out int c)) return false;
            maxMinutes = Clamp(m);
            cooldownMinutes = Clamp(c);
            return true;
        }

        private static bool TryParseField(string text, out int value)
        {
            value = 0;
            // Only ASCII digits are accepted, so a sign, a space or an empty field fails rather
            // than being clamped.
            if (text.Length == 0 || text.Length > MaxDigits) return false;
            foreach (char c in text)
            {
                if (c < '0' || c > '9') return false;
                value = value * 10 + (c - '0');
            }
            return true;
        }

        /// <summary>
        /// Bounds both 1-on-1 fields to 0..30 minutes, so 45 becomes 30; parsed fields are never
        /// negative, so the lower bound only matters for Format.
        /// </summary>
        private static int Clamp(int minutes)
        {
            if (minutes < 0) return 0;
            return minutes > MaxMinutes ? MaxMinutes : minutes;
        }
    }
}
