using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SharePermissions.Players
{
    /// <summary>
    /// Moderator identity as a challenge-response proof, NEVER shared key material. Each client's token is
    /// a 32-hex credential (<see cref="TokenGenerator.NewToken"/>). The host draws a random nonce and asks
    /// the client to prove possession of a token; the client answers HMAC-SHA256 (RFC 2104) keyed BY THE
    /// TOKEN over a fixed-field transcript. The token itself is never transmitted.
    /// Transcript (each field <c>&lt;char-length&gt;:&lt;text&gt;\n</c>, in this exact order):
    ///   domain       "SharePermissions token proof v1"
    ///   nonce        the host's challenge (32 lowercase hex chars = 16 random bytes)
    ///   region       the Photon region, canonicalized by <see cref="NormalizeRegion"/>
    ///   room         the room name
    ///   prover       prover's PLAYER ACTOR NUMBER, decimal
    ///   verifier     verifier's PLAYER ACTOR NUMBER, decimal
    /// </summary>
    internal static class TokenProof
    {
        private const string Purpose = "SharePermissions token proof v1";

        /// <summary>Lowercase-hex HMAC-SHA256: 64 characters.</summary>
        internal const int ProofLength = 64;

        /// <summary>Compute the proof for (<paramref name="nonce"/>, host parameters) under
        /// <paramref name="token"/>.</summary>
        internal static string Compute(string token, string nonce, string region, string roomName, int proverActor, int verifierActor)
        {
            // The key is the token's 32 ASCII characters, not its 16 decoded bytes, and both sides
            // must use the same form.
            byte[] key = Encoding.UTF8.GetBytes(token);
            byte[] msg = Encoding.UTF8.GetBytes(Transcript(nonce, region, roomName, proverActor, verifierActor));
            using (HMACSHA256 hmac = new HMACSHA256(key))
            {
                byte[] digest = hmac.ComputeHash(msg);
                StringBuilder sb = new StringBuilder(digest.Length * 2);
                foreach (byte b in digest) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>Find which of the issued tokens makes <paramref name="proof"/> verify, or null. Requires a
        /// well-formed proof and a 32-lowercase-hex nonce, and scans EVERY token with no early exit, keeping
        /// the first match.</summary>
        internal static string FindHolder(IEnumerable<string> issuedTokens, string proof,
            string nonce, string region, string roomName, int proverActor, int verifierActor)
        {
            // Malformed input is refused before any HMAC, so timing shows only the input's shape.
            if (!IsWellFormed(proof) || !TokenGenerator.IsHexToken(nonce)) return null;
            string matched = null;
            foreach (string t in issuedTokens)
            {
                // Malformed config entries are skipped rather than used as keys.
                if (!TokenGenerator.IsHexToken(t)) continue;
                string expected = Compute(t, nonce, region, roomName, proverActor, verifierActor);
                // Constant-time compare; the loop still visits every token (no early exit) and keeps the FIRST match.
                if (FixedTimeEquals(expected, proof) && matched == null) matched = t;
            }
            return matched;
        }

        /// <summary>True iff <paramref name="proof"/> is exactly 64 lowercase-hex characters.</summary>
        internal static bool IsWellFormed(string proof)
        {
            if (proof == null || proof.Length != ProofLength) return false;
            foreach (char c in proof)
                if (!(c >= '0' && c <= '9') && !(c >= 'a' && c <= 'f')) return false;
            return true;
        }

        /// <summary>The transcript's region canonicalization: everything before the first '/', trimmed,
        /// lowercased, or empty for no region. "eu" and "eu/..." agree.</summary>
        internal static string NormalizeRegion(string region)
        {
            if (string.IsNullOrEmpty(region)) return "";
            int i = region.IndexOf('/');
            // Example: " EU /x" becomes "eu".
            string baseRegion = i >= 0 ? region.Substring(0, i) : region;
            return baseRegion.Trim().ToLowerInvariant();
        }

        /// <summary>The exact canonical string both sides MAC.</summary>
        internal static string Transcript(string nonce, string region, string roomName, int proverActor, int verifierActor)
        {
            StringBuilder sb = new StringBuilder(160);
            Field(sb, Purpose);
            Field(sb, nonce);
            Field(sb, NormalizeRegion(region));
            // A null room name MACs the same as an empty one.
            Field(sb, roomName ?? "");
            // Invariant culture keeps the decimal text identical on every locale.
            Field(sb, proverActor.ToString(CultureInfo.InvariantCulture));
            Field(sb, verifierActor.ToString(CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        private static void Field(StringBuilder sb, string value)
        {
            // The length prefix makes the split unambiguous: "ab" becomes "2:ab\n", so a field
            // containing '\n' cannot pose as two fields. The length counts UTF-16 characters, not
            // bytes.
            sb.Append(value.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(value).Append('\n');
        }

        internal static bool FixedTimeEquals(string a, string b)
        {
            // The length check is not secret.
            if (a.Length != b.Length) return false;
            int diff = 0;
            // OR-ing every XOR visits all characters whatever the first mismatch, and the result
            // is 0 only if all of them match.
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }
    }
}
