/*
 * Hashes a secret joined with a Steam id using SHA-256 and returns the digest as lowercase hex
 * text.
 */
using System.Security.Cryptography;
using System.Text;

namespace SharePermissions.Net;

internal static class Auth
{
    internal static string ComputeAuthHash(string secret, string steamId)
    {
        using var sha = SHA256.Create();
        byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(secret + steamId));

        var sb = new StringBuilder(bytes.Length * 2);
        // Each byte becomes two lowercase digits, so the 32-byte digest gives 64 characters.
        foreach (byte b in bytes)
            sb.Append(b.ToString("x2"));
        return sb.ToString();
    }
}
