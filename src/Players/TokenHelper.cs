using System;
using System.Text;

namespace SharePermissions.Players
{
    /// <summary>One moderator-token config entry, decoded.</summary>
    internal readonly struct IssuedToken
    {
        /// <summary>Lowercase 32-hex credential (<see cref="TokenGenerator.IsHexToken"/>).</summary>
        internal readonly string Token;
        /// <summary>Bound Steam id ("" for a legacy/standalone entry).</summary>
        internal readonly string SteamId;
        /// <summary>Memo display name ("" for a legacy/standalone entry).</summary>
        internal readonly string Name;
        /// <summary>Capabilities. Legacy/standalone entries carry <see cref="ModeratorCaps.LegacyAll"/>.</summary>
        internal readonly ModeratorCaps Caps;

        internal IssuedToken(string token, string steamId, string name, ModeratorCaps caps)
        {
            Token = token;
            SteamId = steamId;
            Name = name;
            Caps = caps;
        }
    }

    /// <summary>
    /// Pure format/parse logic for one moderator-token config entry (no Unity, no I/O).
    ///
    /// An entry is "TOKEN" (a bare 32-hex token: the standalone entry, carrying all legacy capabilities) or
    /// "TOKEN:STEAMID:NAMEB64:CAPS". A bare entry is written only when it has no id, no name and legacy caps.
    ///
    /// Decoding is TOTAL for everything after the token: an unreadable id reads as unbound, an undecodable
    /// name as unnamed, and the caps field is left to <see cref="ModeratorCapsText"/>.
    /// </summary>
    internal static class TokenEntryText
    {
        /// <summary>Memo display-name cap.</summary>
        private const int MaxNameChars = 24;

        /// <summary>Parse one config entry; null = not a token entry.</summary>
        internal static IssuedToken? ParseEntry(string entry)
        {
            string s = entry.Trim();
            if (s.Length == 0) return null;
            int sep = s.IndexOf(':');
            // No colon means a bare token with no id, no name and legacy caps. Any other text is
            // not an entry.
            if (sep < 0)
                return TokenGenerator.IsHexToken(s) ? new IssuedToken(s, "", "", ModeratorCaps.LegacyAll) : (IssuedToken?)null;
            string token = s.Substring(0, sep).Trim();
            if (!TokenGenerator.IsHexToken(token)) return null;
            string rest = s.Substring(sep + 1);
            int sep2 = rest.IndexOf(':');
            // With only "TOKEN:ID" the id runs to the end, and the name and caps keep their
            // defaults.
            string steam = (sep2 < 0 ? rest : rest.Substring(0, sep2)).Trim();
            // A corrupt id (overlong, non-decimal) leaves a NAMED entry unbound: still a usable credential.
            if (!ulong.TryParse(steam, out _)) steam = "";
            string name = "";
            ModeratorCaps caps = ModeratorCaps.LegacyAll;
            if (sep2 >= 0)
            {
                string tail = rest.Substring(sep2 + 1);
                int sep3 = tail.IndexOf(':');
                // The name field ends at the third colon. The field is Base64, whose alphabet has
                // no ':', so a name cannot shift the fields.
                name = DecodeName((sep3 < 0 ? tail : tail.Substring(0, sep3)).Trim());
                // Caps are parsed only when a fourth field exists; otherwise they stay LegacyAll.
                if (sep3 >= 0) caps = ModeratorCapsText.Parse(tail.Substring(sep3 + 1).Trim());
            }
            return new IssuedToken(token, steam, name, caps);
        }

        /// <summary>Encode an entry for the config file / summary lines.</summary>
        internal static string EncodeEntry(IssuedToken t)
        {
            // The bare form is written only when all three fields are defaults, which is exactly
            // what ParseEntry restores from a bare token.
            if (t.SteamId.Length == 0 && t.Name.Length == 0 && t.Caps == ModeratorCaps.LegacyAll) return t.Token;
            // Base64 keeps any ':' in a name from being read as a field separator.
            string b64 = t.Name.Length == 0 ? "" : Convert.ToBase64String(Encoding.UTF8.GetBytes(t.Name));
            return t.Token + ":" + t.SteamId + ":" + b64 + ":" + ModeratorCapsText.Format(t.Caps);
        }

        /// <summary>The steam id's egress gate: the UI must never see a non-decimal or out-of-range "id".
        /// Precise length/format policy: <see cref="SteamIdText.MaxDigits"/>.</summary>
        internal static string SafeSteamId(string steamId)
            => SteamIdText.IsWellFormed(steamId) ? steamId : "";

        /// <summary>Display-name hygiene applied uniformly: trimmed and capped.</summary>
        internal static string SafeName(string name)
        {
            // Null reads as an empty name.
            string n = (name ?? "").Trim();
            if (n.Length <= MaxNameChars) return n;
            int cut = MaxNameChars;
            // Example: if character 24 is a high surrogate, 23 characters are kept rather than
            // half a pair.
            if (char.IsHighSurrogate(n[cut - 1])) cut--;  // never split a surrogate pair
            return n.Substring(0, cut);
        }

        // Undecodable Base64 reads as unnamed.
        private static string DecodeName(string b64)
        {
            if (b64.Length == 0) return "";
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(b64)); }
            catch { return ""; }
        }
    }
}
