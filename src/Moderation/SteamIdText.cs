using System.Globalization;

namespace SharePermissions.Moderation
{
    // Canonical 64-bit SteamID text: non-empty ASCII digits only, bounded before decoding, value != 0. Every
    // trust boundary in the mod decodes remote id text through here so the rules agree everywhere.
    internal static class SteamIdText
    {
        // u64 maximum is 18446744073709551615 (20 digits); longer input is unrepresentable.
        internal const int MaxDigits = 20;

        internal static bool TryParse(string text, out ulong value)
        {
            value = 0UL;
            // Length is checked before parsing so long input is rejected without further work.
            if (string.IsNullOrEmpty(text) || text.Length > MaxDigits) return false;
            // Leading zeros are rejected so each value has exactly one text form usable as a key.
            if (text.Length > 1 && text[0] == '0') return false; // canonical form: no leading zeros
            foreach (var c in text)
                if (c < '0' || c > '9') return false; // explicit ASCII, never locale/Unicode digit semantics
            // Still needed: 20 digits can exceed the u64 maximum, and the parse then fails.
            return ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
        }

        // A usable remote id: digits and non-zero. A plain numeric parse would let whitespace and signs through;
        // filter keys and published identities must pass this instead.
        internal static bool IsWellFormed(string text)
        {
            ulong value;
            return TryParse(text, out value) && value != 0UL;
        }
    }
}
