using System.Globalization;

namespace SharePermissions.Players
{
    /// <summary>
    /// Canonical text form of a Steam id in this mod: the 64-bit id as plain decimal digits, with the limits
    /// every validation must share. Photon reports the login's id as a decimal STRING with no up-front length
    /// bound, so these limits are a client policy; only this exact shape ever becomes a UInt64.
    /// </summary>
    internal static class SteamIdText
    {
        /// <summary>The digit-string limit shared by every id validation.</summary>
        internal const int MaxDigits = 20;

        /// <summary>
        /// Strict parse for an external id: ASCII digits only (no sign, whitespace, hex, decimal point or
        /// grouping separators), no leading zeros except the single digit "0", and at most
        /// <see cref="MaxDigits"/> digits that fit in a UInt64 (at most 18,446,744,073,709,551,615).
        /// Empty or missing input is "no id"; "0" parses as 0.
        /// </summary>
        internal static bool TryParse(string text, out ulong value)
        {
            value = 0UL;
            // More than 20 characters cannot be a UInt64 in decimal, so such text is refused
            // before the digit scan.
            if (string.IsNullOrEmpty(text) || text.Length > MaxDigits) return false;
            // Refusing leading zeros gives each value exactly one text form: "007" fails while "7"
            // and "0" pass.
            if (text.Length > 1 && text[0] == '0') return false;
            for (int i = 0; i < text.Length; i++)
                if (text[i] < '0' || text[i] > '9') return false;
            // Twenty digits can still overflow: "99999999999999999999" passes the checks above and
            // fails here.
            return ulong.TryParse(text, NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        /// <summary>True iff <paramref name="text"/> parses strictly to a non-zero id.</summary>
        internal static bool IsWellFormed(string text) => TryParse(text, out ulong v) && v != 0UL;
    }
}
