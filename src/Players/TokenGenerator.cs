using System.Security.Cryptography;
using System.Text;

namespace SharePermissions.Players
{
    /// <summary>
    /// Generates cryptographically-random moderator tokens and validates their shape.
    /// </summary>
    internal static class TokenGenerator
    {
        /// <summary>Cryptographically random token: 16 random bytes as lowercase ASCII hex.</summary>
        internal static string NewToken()
        {
            // 16 bytes = 128 random bits; two hex characters per byte give the 32-character shape.
            byte[] bytes = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            StringBuilder hex = new StringBuilder(32);
            // "x2" gives exactly two lowercase digits per byte, matching IsHexToken.
            foreach (byte b in bytes) hex.Append(b.ToString("x2"));
            return hex.ToString();
        }

        /// <summary>True iff <paramref name="s"/> is exactly the 32-lowercase-hex-character token shape this mod
        /// uses. The single shared validator for tokens and challenge nonces.</summary>
        internal static bool IsHexToken(string s)
        {
            // Only lowercase is accepted, so an uppercase copy of a token does not validate.
            if (s == null || s.Length != 32) return false;
            foreach (char c in s)
                if (!(c >= '0' && c <= '9') && !(c >= 'a' && c <= 'f')) return false;
            return true;
        }
    }
}
