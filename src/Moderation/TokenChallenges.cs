/*
 * Holds per-actor host challenges, reads and writes entries of the online-token file, and produces
 * and checks the 32-character lowercase hex tokens that both of these use. TokenChallenges maps an
 * actor number to its challenge: IssueOrCurrent creates one on the first request and returns that
 * same string until Forget or Clear drops it. TokenEntryText.ParseEntry and EncodeEntry round-trip
 * an IssuedToken. SafeSteamId and SafeName blank or shorten an id or name so it fits that format.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace SharePermissions.Moderation
{
    // The host's per-client authentication challenge: one standing random token per remote actor.
    internal static class TokenChallenges
    {
        /// <summary>
        /// Entries stay until Forget or Clear removes them; nothing here expires them.
        /// </summary>
        private static readonly Dictionary<int, string> byActor = new Dictionary<int, string>();

        internal static string IssueOrCurrent(int actor)
        {
            string challenge;
            // A token is generated only on the first call for an actor. Later calls return the
            // stored token, so a repeated request does not rotate the challenge.
            if (!byActor.TryGetValue(actor, out challenge))
            {
                challenge = TokenGenerator.NewToken();
                byActor[actor] = challenge;
            }
            return challenge;
        }

        // The issued challenge, or null; never issues one.
        internal static string Current(int actor)
        {
            string challenge;
            return byActor.TryGetValue(actor, out challenge) ? challenge : null;
        }

        internal static void Forget(int actor) { byActor.Remove(actor); }
        internal static void Clear() { byActor.Clear(); }
    }

    // One parsed entry of the host's online-token file.
    internal readonly struct IssuedToken
    {
        internal readonly string Token;
        internal readonly string SteamId;
        internal readonly string Name;
        internal readonly ModeratorCaps Caps;

        internal IssuedToken(string token, string steamId, string name, ModeratorCaps caps)
        {
            Token = token;
            SteamId = steamId;
            Name = name;
            Caps = caps;
        }
    }

    // Pure token-file entry text: "hex" or "hex:steamid:name:caps" (name base64-encoded so colons
    // and commas in a display name cannot break the format), entries comma-separated.
    internal static class TokenEntryText
    {
        private const int MaxNameChars = 24;

        /// <summary>
        /// Returns null only for blank input or a token that fails IsHexToken. A bad id, name or
        /// caps field degrades to a default instead of rejecting the entry.
        /// </summary>
        internal static IssuedToken? ParseEntry(string entry)
        {
            string trimmed = entry.Trim();
            if (trimmed.Length == 0) return null;
            int first = trimmed.IndexOf(':');
            if (first < 0)
            {
                // Bare entry: a token alone, with the legacy full permissions.
                return TokenGenerator.IsHexToken(trimmed) ? new IssuedToken(trimmed, "", "", ModeratorCaps.LegacyAll) : (IssuedToken?)null;
            }
            string token = trimmed.Substring(0, first).Trim();
            if (!TokenGenerator.IsHexToken(token)) return null;
            string rest = trimmed.Substring(first + 1);
            int second = rest.IndexOf(':');
            // With no second colon, the rest is the id alone. Example: "<token>:123" gives sid
            // "123", name "" and caps LegacyAll.
            string sid = (second < 0 ? rest : rest.Substring(0, second)).Trim();
            ulong parsedSid;
            // Non-numeric id text is blanked, and the entry itself is kept.
            if (!ulong.TryParse(sid, out parsedSid)) sid = "";
            string name = "";
            // Caps stay LegacyAll unless a third colon introduces a caps field.
            var caps = ModeratorCaps.LegacyAll;
            if (second >= 0)
            {
                string rest2 = rest.Substring(second + 1);
                int third = rest2.IndexOf(':');
                // The name field ends at the third colon. Base64 text never contains ':', so a
                // colon in the original name cannot shift the fields.
                name = DecodeName((third < 0 ? rest2 : rest2.Substring(0, third)).Trim());
                if (third >= 0) caps = ModeratorCapsText.Parse(rest2.Substring(third + 1).Trim());
            }
            return new IssuedToken(token, sid, name, caps);
        }

        internal static string EncodeEntry(IssuedToken t)
        {
            // With no id, no name and LegacyAll caps, the bare form is written, and ParseEntry
            // reads it back as the same entry.
            if (t.SteamId.Length == 0 && t.Name.Length == 0 && t.Caps == ModeratorCaps.LegacyAll) return t.Token;
            // An empty name is written as an empty field, which DecodeName maps back to "".
            string nameB64 = t.Name.Length == 0 ? "" : Convert.ToBase64String(Encoding.UTF8.GetBytes(t.Name));
            return t.Token + ":" + t.SteamId + ":" + nameB64 + ":" + ModeratorCapsText.Format(t.Caps);
        }

        internal static string SafeSteamId(string steamId)
        {
            // Only canonical, non-zero digit text survives; anything else becomes "".
            return SteamIdText.IsWellFormed(steamId) ? steamId : "";
        }

        internal static string SafeName(string name)
        {
            // Null becomes "" and the value is trimmed before its length is measured.
            string n = (name ?? "").Trim();
            if (n.Length <= MaxNameChars) return n;
            int end = MaxNameChars;
            // If cutting at 24 characters would split a surrogate pair, the cut moves back one, so
            // a name whose 24th character is a high surrogate keeps 23 characters.
            if (char.IsHighSurrogate(n[end - 1])) end--;
            return n.Substring(0, end);
        }

        private static string DecodeName(string base64)
        {
            if (base64.Length == 0) return "";
            // Invalid base64 yields "", so a damaged name field still leaves the token usable.
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(base64)); }
            catch { return ""; }
        }
    }

    // Random 128-bit tokens as lowercase hex.
    internal static class TokenGenerator
    {
        internal static string NewToken()
        {
            // 16 bytes from the cryptographic generator, each written as two hex digits, give 32
            // lowercase characters: exactly the shape IsHexToken accepts.
            var bytes = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
                var sb = new StringBuilder(32);
                foreach (var b in bytes) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // Exactly 32 lowercase hex characters.
        internal static bool IsHexToken(string s)
        {
            // Uppercase hex digits are rejected, so "ABCD…" never matches a token from NewToken.
            if (s == null || s.Length != 32) return false;
            foreach (var c in s)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }
    }
}
