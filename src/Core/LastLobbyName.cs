/*
 * Keeps the last lobby name as one base64 UTF-8 line in a private file, trimmed and cut to
 * MaxLength; Get loads it lazily into a cache, and Set updates that cache only after a successful
 * write.
 */
using System;
using System.Text;

namespace SharePermissions.Core
{
    /// <summary>
    /// The most recent lobby name this install saw, kept as one base64 line
    /// in a private file.
    /// </summary>
    internal static class LastLobbyName
    {
        private const int MaxLength = 60;

        private static string cached;

        internal static string Get()
        {
            if (cached != null)
            {
                return cached;
            }
            // Set to empty before reading, so a missing, empty or undecodable file is not read
            // again on later calls.
            cached = "";
            try
            {
                string encoded = (file.Read() ?? "").Trim();
                if (encoded.Length > 0)
                {
                    cached = Clean(Encoding.UTF8.GetString(Convert.FromBase64String(encoded)));
                }
            }
            catch (FormatException)
            {
                Plugin.Logger.LogWarning("Last lobby name: the saved name could not be read - ignored");
            }
            return cached;
        }

        internal static void Set(string name)
        {
            string clean = Clean(name);
            // Empty names and names equal to the stored one write nothing; calling Get here also
            // loads the cache first.
            if (clean.Length == 0 || clean == Get())
            {
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(clean);
            // Cached only when the write succeeded.
            if (file.Write(Convert.ToBase64String(bytes)))
            {
                cached = clean;
            }
        }

        private static string Clean(string name)
        {
            string trimmed = (name ?? "").Trim();
            // Example: a 75-character name keeps its first 60 characters.
            return trimmed.Length <= MaxLength ? trimmed : trimmed.Substring(0, MaxLength);
        }

        private static readonly PrivateTextFile @file = new PrivateTextFile("SharePermissions.LastLobbyName.dat", null);
    }
}
