using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using SharePermissions.Core;
using SharePermissions.UI;

namespace SharePermissions.Players
{
    /// <summary>
    /// When a token-issued moderator grant stops being honored - the third "length" of a grant, beside lasting only
    /// while the moderator holds the current host token and lasting for the whole lobby. Lives in its own file, not
    /// inside MyModeratorTokens, because that file holds TOKENS and is validated against token shape.
    /// </summary>
    internal static class GrantExpiry
    {
        /// <summary>
        /// Real-time seconds, so a paused or slowed game clock does not delay expiry.
        /// </summary>
        private const float SweepIntervalSeconds = 60f;
        private static readonly PrivateTextFile file = new PrivateTextFile("SharePermissions.GrantExpiry.dat");
        private static readonly TimeSpan UnreadableRetry = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Changes made while the file could not be read, re-applied once it reads. Without this the file kept the stale
        /// entry, and a regrant's new - later - expiry would be lost.
        ///
        /// Only what this instance CHANGED is held - not a snapshot of the file it could not read, which would write the
        /// map back over entries another instance wrote meanwhile. The same reason <see cref="ClientTokenStore"/> holds
        /// changes rather than the whole store.
        /// </summary>
        private static readonly Dictionary<string, long?> pendingWhileUnreadable =
            new Dictionary<string, long?>(StringComparer.Ordinal);

        private static Dictionary<string, long> entries;
        private static bool fileUnreadable;
        private static DateTime nextRetryUtc;
        private static bool wasHosting;
        private static float nextSweepAt;
        /// <summary>
        /// Set by SweepSoon; cleared without sweeping whenever this client is not host.
        /// </summary>
        private static bool sweepSoon;

        /// <summary>True while the file could not be read - a sweep is skipped for that long.</summary>
        internal static bool FileUnreadable { get { return fileUnreadable; } }

        private static Dictionary<string, long> Entries
        {
            get
            {
                // Another process's write is simply applied when the copy here was read cleanly.
                if (entries != null && file.ChangedOutside() && !fileUnreadable) entries = null;

                // The cached map is used until the retry time passes; while unreadable each access
                // after that time tries one read.
                if (entries != null && (!fileUnreadable || DateTime.UtcNow < nextRetryUtc)) return entries;

                // Set before the read, so a read that keeps failing is attempted at most once per
                // interval.
                nextRetryUtc = DateTime.UtcNow + UnreadableRetry;
                string text = file.Read();
                var map = GrantExpiryCore.Parse(text);
                fileUnreadable = text == null;

                // A change made while the file could not be read has to win over the file's own entry for the same
                // fingerprint.
                if (!fileUnreadable && pendingWhileUnreadable.Count > 0)
                {
                    foreach (var kv in pendingWhileUnreadable)
                    {
                        // A null value re-applies a cleared limit, so a revocation made while
                        // unreadable is not undone by the old file entry.
                        if (kv.Value is long at) map[kv.Key] = at; else map.Remove(kv.Key);
                    }
                    pendingWhileUnreadable.Clear();
                    entries = map;
                    // A read never writes, so without this the file would keep the old entries until something else saved.
                    Save();
                    return entries;
                }

                entries = map;
                return entries;
            }
        }

        /// <summary>
        /// Record (or, with <paramref name="hours"/> of 0, clear) when a token stops being honored. The sweep replays
        /// the token through the ordinary revocation path once its time is up.
        /// </summary>
        internal static void Set(string token, int hours)
        {
            // Refuse rather than normalise: dropping the entry instead would make the token read as unlimited.
            if (!TokenGenerator.IsHexToken(token)) return;

            string fingerprint = GrantExpiryCore.Fingerprint(token);
            // Example: hours 3 at Unix 1000 gives 1000 + 10800 = 11800. Zero or a negative count
            // clears the limit.
            long? expires = hours > 0
                ? (DateTimeOffset.UtcNow.AddHours(hours)).ToUnixTimeSeconds()
                : (long?)null;

            var map = Entries;
            if (expires != null) map[fingerprint] = expires.Value;
            else if (!map.Remove(fingerprint) && !fileUnreadable) return;

            // Assigning here too, not only in the load branch: when the map is already in memory it is returned as-is,
            // so a revocation made while the file is unreadable would otherwise never be held.
            if (fileUnreadable) pendingWhileUnreadable[fingerprint] = expires;
            Save();
        }

        /// <summary>Unix time a token stops being honored, or 0 when it never expires. A read only - the grant sweep is what acts on it.</summary>
        internal static long ExpiresUnix(string token)
        {
            if (!TokenGenerator.IsHexToken(token)) return 0;
            // Any failure reading or hashing reads as no limit.
            try { return Entries.TryGetValue(GrantExpiryCore.Fingerprint(token), out var at) ? at : 0; }
            catch { return 0; }
        }

        /// <summary>
        /// Already past its limit, although the sweep has not removed it yet. Same notion as the sweep
        /// (<see cref="GrantExpiryCore.Due"/>) acts on, so the two cannot disagree.
        ///
        /// Not reported while the file is unreadable: the sweep holds everything then (<see cref="Sweep"/>), so
        /// reporting those clocks as expired would say the opposite of what will happen.
        /// </summary>
        internal static bool IsExpired(string token)
        {
            long at = ExpiresUnix(token);
            // At the stored second itself the grant already counts as expired, the same >= that
            // Due uses.
            return at > 0 && !fileUnreadable && DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= at;
        }

        /// <summary>
        /// A revocation lands a moment later over the network, so the next tick sweeps at once rather than waiting
        /// for the next 60-second check.
        /// </summary>
        internal static void SweepSoon()
        {
            sweepSoon = true;
        }

        /// <summary>
        /// Per frame, and cheap on every frame but the rare ones that matter: one comparison unless it is hosting and a
        /// sweep is due. Becoming host sweeps at once.
        /// </summary>
        internal static void Tick()
        {
            float now = Time.realtimeSinceStartup;
            bool hosting = PhotonNetwork.InRoom && SemiFunc.IsMasterClient();
            // True only on the first hosting frame, so a client that becomes host sweeps at once.
            bool justStarted = hosting && !wasHosting;
            wasHosting = hosting;

            if (!hosting) { sweepSoon = false; return; }
            // On any other frame, sweeps only when asked or when the interval has run out.
            if (!justStarted && !sweepSoon && now < nextSweepAt) return;

            sweepSoon = false;
            // Scheduled before sweeping, so a sweep that returns early still waits the full
            // interval.
            nextSweepAt = now + SweepIntervalSeconds;
            Sweep();
        }

        private static void Sweep()
        {
            var map = Entries;
            // Nothing runs on an empty map, so a host with no limited grants never touches the
            // token file.
            if (map.Count == 0 || fileUnreadable) return;

            // The parallel file says which tokens are granted. Without it sweeping would act on a guess - so wait it out.
            if (PromotedTokenStore.FileUnreadable) return;

            var due = GrantExpiryCore.Due(map, PromotedTokenStore.AllTokens(), DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            if (due.Count == 0) return;

            Plugin.Logger.LogInfo($"Moderator access: {due.Count} time-limited grant{(due.Count == 1 ? "" : "s")} ran out - revoking");
            // Revoke first, then forget the limit; if the order were reversed, a failure part-way
            // would leave grants with no expiry on record.
            ModerationActions.RevokeIssuedTokens(due, "access expired");

            foreach (string token in due) map.Remove(GrantExpiryCore.Fingerprint(token));
            Save();
        }

        private static void Save()
        {
            // Nothing has been loaded, so there is nothing to write.
            if (entries == null) return;
            // Until the file reads, nothing is written, so entries kept in it are not lost.
            if (fileUnreadable)
            {
                Plugin.Logger.LogWarning("SharePermissions.GrantExpiry.dat is unreadable - access length change kept in memory until it reads");
                return;
            }
            // The token list is empty while it is unreadable, which would look exactly like every grant having ended.
            if (!PromotedTokenStore.FileUnreadable) GrantExpiryCore.Prune(entries, PromotedTokenStore.AllTokens());
            file.Write(GrantExpiryCore.Serialize(entries));
        }
    }

    /// <summary>
    /// The rules for GrantExpiry, with no I/O - kept apart so the file format and the sweep decision can be
    /// exercised directly.
    /// </summary>
    internal static class GrantExpiryCore
    {
        /// <summary>
        /// Prefixed to the token before hashing, so this fingerprint differs from a plain SHA-256
        /// of the token.
        /// </summary>
        private const string Domain = "SharePermissions/grant-expiry/v1\n";

        /// <summary>24 hex characters of the token's hash - enough to tell two tokens apart, and the same every day.</summary>
        internal const int FingerprintLength = 24;

        /// <summary>The token itself is not stored; this is stored instead. Stable across days, so a restart or
        /// reconnect keeps reading the same line.</summary>
        internal static string Fingerprint(string token)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Domain + token));
                var sb = new System.Text.StringBuilder(FingerprintLength);
                // 12 bytes as two lowercase hex digits each give the 24 characters Parse checks
                // for.
                for (int i = 0; i < 12; i++) sb.Append(hash[i].ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>Fingerprint keys are compared ordinally and must be lowercase hex of the right length; any other
        /// entry, or one without a positive time, is skipped.</summary>
        internal static Dictionary<string, long> Parse(string text)
        {
            var map = new Dictionary<string, long>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(text)) return map;
            foreach (string entry in text.Split(','))
            {
                string[] parts = entry.Trim().Split(':');
                if (parts.Length != 2 || !IsFingerprint(parts[0])) continue;
                // NumberStyles.None refuses signs, spaces and separators, so only plain digits are
                // read.
                if (!long.TryParse(parts[1], System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out long at) || at <= 0) continue;
                map[parts[0]] = at;
            }
            return map;
        }

        private static bool IsFingerprint(string s)
        {
            if (s.Length != FingerprintLength) return false;
            foreach (char c in s)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }

        internal static string Serialize(IReadOnlyDictionary<string, long> map)
        {
            // Sorted by key, so the same map always serializes to the same text.
            return string.Join(",", map.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => kv.Key + ":" + kv.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// The granted tokens whose time is up. Compared token by token, so a stale fingerprint in the file can only
        /// ever match the token it was made from.
        /// </summary>
        internal static List<string> Due(IReadOnlyDictionary<string, long> map, IEnumerable<string> tokens, long nowUnix)
        {
            var due = new List<string>();
            if (map.Count == 0) return due;
            foreach (string tok in tokens)
            {
                // Each live token is hashed again, so an entry whose token is no longer granted is
                // never returned.
                if (map.TryGetValue(Fingerprint(tok), out long at) && nowUnix >= at) due.Add(tok);
            }
            return due;
        }

        /// <summary>
        /// Drop fingerprints with no grant behind them, so a host whose grants never end does not carry one line per
        /// grant ever issued. Grant count bounds this - each entry belongs to a token the host can currently re-issue
        /// or revoke, and an expired entry leaves with its grant in the sweep.
        /// </summary>
        /// <returns>True when anything was removed.</returns>
        internal static bool Prune(Dictionary<string, long> map, IEnumerable<string> liveTokens)
        {
            var live = new HashSet<string>(liveTokens.Select(Fingerprint), StringComparer.Ordinal);
            // Listed first, since a dictionary cannot be changed while its keys are enumerated.
            var gone = map.Keys.Where(k => !live.Contains(k)).ToList();
            foreach (string k in gone) map.Remove(k);
            return gone.Count > 0;
        }
    }
}
