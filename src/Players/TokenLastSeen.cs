using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SharePermissions.Core;

namespace SharePermissions.Players
{
    /// <summary>
    /// When each moderator token was last recorded as held on this device. Read with
    /// <see cref="LastSeenUnix"/> for a staleness review.
    /// The file is never an authentication factor; the ages are a SIGNAL for a human. It is device-local.
    /// File: a comma list of "fingerprint":"unixtime" entries, the fingerprint being the first 12 bytes of
    /// SHA256(domain || token) as 24 lowercase hex characters. The token itself is never persisted, and
    /// the file is re-read and merged while it is unreadable.
    /// </summary>
    internal static class TokenLastSeen
    {
        private static readonly PrivateTextFile file = new PrivateTextFile("SharePermissions.TokenLastSeen.dat");
        private static Dictionary<string, long> seen;
        private static bool fileUnreadable;
        private static DateTime nextRetryUtc;
        private static readonly TimeSpan UnreadableRetry = TimeSpan.FromSeconds(5);
        private const string Domain = "SharePermissions/token-last-seen/v1\n";

        private static Dictionary<string, long> Seen
        {
            get
            {
                // The cached map is used unless the last read failed and the retry window has
                // passed.
                if (seen != null && (!fileUnreadable || DateTime.UtcNow < nextRetryUtc)) return seen;
                // The retry time is set before reading, so a failing file is read at most once
                // every 5 seconds.
                nextRetryUtc = DateTime.UtcNow + UnreadableRetry;
                string disk = file.Read();
                Dictionary<string, long> fromDisk = Parse(disk);
                // The merge keeps the newer time per fingerprint, so records made in memory while
                // the file was unreadable survive the next successful read.
                if (seen != null)
                    foreach (KeyValuePair<string, long> kv in seen)
                        if (!fromDisk.TryGetValue(kv.Key, out long diskAt) || diskAt < kv.Value) fromDisk[kv.Key] = kv.Value;
                seen = fromDisk;
                // Only a null read counts as unreadable; an empty file is a readable, empty map.
                fileUnreadable = disk == null;
                return seen;
            }
        }

        private static string Fingerprint(string token)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // The domain prefix makes these fingerprints differ from a plain SHA-256 of the
                // token.
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(Domain + token));
                StringBuilder sb = new StringBuilder(24);
                // 12 bytes give 24 hex characters, the exact length Parse accepts.
                for (int i = 0; i < 12; i++) sb.Append(digest[i].ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>This token is currently held, so refresh its last-seen time.</summary>
        internal static void Record(string token)
        {
            if (!TokenGenerator.IsHexToken(token)) return;
            try
            {
                Dictionary<string, long> map = Seen;
                map[Fingerprint(token)] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Pruning waits for a readable store file; otherwise an unreadable store would
                // look empty and every entry would be dropped.
                if (!PromotedTokenStore.FileUnreadable)
                {
                    // Drop entries for tokens the store no longer holds, only when the store's file was readable.
                    HashSet<string> live = new HashSet<string>(PromotedTokenStore.AllTokens().Select(Fingerprint), StringComparer.Ordinal);
                    foreach (string stale in map.Keys.Where(k => !live.Contains(k)).ToList()) map.Remove(stale);
                }
                // Blocking the write keeps a partial in-memory map from replacing the disk copy.
                if (fileUnreadable) return;  // unreadable mem copy never overwrites the disk copy
                file.Write(Serialize(map));
            }
            catch (Exception ex) { Plugin.Logger.LogWarning($"Moderator last-seen record failed: {ex.Message}"); }
        }

        /// <summary>The token's last recorded time on this device (unix seconds), or null if never.</summary>
        /// <remarks>An in-memory MISS does not mean "never seen": an unreadable file yields an EMPTY map.
        /// Writing stays blocked until the file reads again.</remarks>
        internal static long? LastSeenUnix(string token)
        {
            if (!TokenGenerator.IsHexToken(token)) return null;
            try { return Seen.TryGetValue(Fingerprint(token), out long at) ? (long?)at : null; }
            catch { return null; }
        }

        /// <summary>Whole days since the token's recorded last-seen time (0 = recorded today), or null if
        /// the token was never recorded on this device.</summary>
        /// <remarks>LOCAL-calendar days between DATES, so a daylight-saving shift cannot turn yesterday into
        /// zero days. Clamped at 0 against system-clock jumps into the past.</remarks>
        internal static int? DaysSinceSeen(string token)
        {
            long? at = LastSeenUnix(token);
            if (!at.HasValue) return null;
            DateTime seenDay = DateTimeOffset.FromUnixTimeSeconds(at.Value).LocalDateTime.Date;
            // Example: seen at 23:30 and asked at 00:10 the next day is 1 day, although only 40
            // minutes passed.
            return Math.Max(0, (DateTime.Now.Date - seenDay).Days);
        }

        private static Dictionary<string, long> Parse(string csv)
        {
            Dictionary<string, long> map = new Dictionary<string, long>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(csv)) return map;
            foreach (string entry in csv.Split(','))
            {
                string[] kv = entry.Trim().Split(':');
                // Wrong-length keys and signed or non-numeric times are dropped. A later duplicate
                // key overwrites an earlier one.
                if (kv.Length == 2 && kv[0].Length == 24 && long.TryParse(kv[1], NumberStyles.None, CultureInfo.InvariantCulture, out long at))
                    map[kv[0]] = at;
            }
            return map;
        }

        /// <summary>
        /// Ordinal key order means the same map always serializes to the same text.
        /// </summary>
        private static string Serialize(Dictionary<string, long> map) => string.Join(",",
            map.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + ":" + kv.Value.ToString(CultureInfo.InvariantCulture)));
    }
}
