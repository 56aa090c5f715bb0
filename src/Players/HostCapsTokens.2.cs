using System;

namespace SharePermissions.Players
{
    // The 1-on-1 voice limits a moderator's grant token carries beside its send
    // caps: "1on1:<max>:<cooldown>". A fixed prefix and two bounded decimal
    // fields, in whole minutes.
    internal static class HostCapsTokens
    {
        /// <summary>
        /// The prefix is matched ordinally and includes the colon, so "1on1" alone or a different
        /// case is not a limits token.
        /// </summary>
        internal const string Voice1on1LimitsPrefix = "1on1:";

        // The optional temp ban token.
        internal const string TempBanToken = "tban";

        // A kick's reason token.
        internal const string ReasonsToken = "rsn";

        // Admitting a kick's target straight onto the ban list.
        internal const string OwnBanListToken = "oban";

        // Hard ceiling both fields clamp to.
        internal const int MaxMinutes = 30;
        /// <summary>
        /// Four digits cap a field at 9999, so the digit loop cannot overflow an int before
        /// clamping.
        /// </summary>
        private const int MaxDigits = 4;

        internal static string Format(int maxMinutes, int cooldownMinutes)
        {
            // Both fields are clamped on the way out too, so Format(45, -2) yields "1on1:30:0".
            return Voice1on1LimitsPrefix + Clamp(maxMinutes) + ":" + Clamp(cooldownMinutes);
        }

        // False for anything that is not exactly a 1-on-1 limits token. The
        // values are clamped rather than trusted.
        internal static bool TryParse(string token, out int maxMinutes, out int cooldownMinutes)
        {
            maxMinutes = 0;
            cooldownMinutes = 0;

            if (token == null || !token.StartsWith(Voice1on1LimitsPrefix, StringComparison.Ordinal))
            {
                return false;
            }

            string rest = token.Substring(Voice1on1LimitsPrefix.Length);
            // Only the first colon splits; any later colon lands in the cooldown field and fails
            // the digit check.
            int separator = rest.IndexOf(':');
            if (separator < 0)
            {
                return false;
            }

            // String-level parse, not int.TryParse: only ASCII decimal digits
            // are accepted.
            if (!TryParseField(rest.Substring(0, separator), out int max) ||
                !TryParseField(rest.Substring(separator + 1), out int cooldown))
            {
                return false;
            }

            maxMinutes = Clamp(max);
            cooldownMinutes = Clamp(cooldown);
            return true;
        }

        private static bool TryParseField(string text, out int value)
        {
            value = 0;
            if (text.Length == 0 || text.Length > MaxDigits)
            {
                return false;
            }

            foreach (char c in text)
            {
                if (c < '0' || c > '9')
                {
                    return false;
                }
                // Accumulates left to right: "15" gives 1, then 1*10+5 = 15.
                value = value * 10 + (c - '0');
            }
            return true;
        }

        private static int Clamp(int minutes)
        {
            if (minutes < 0) return 0;
            return minutes > MaxMinutes ? MaxMinutes : minutes;
        }
    }
}
