using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Photon.Pun;
using SharePermissions.Core;

namespace SharePermissions.Players
{
    /// <summary>
    /// LOCAL persisted wall-clock expiry for the moderator tokens THIS host created with
    /// Access Length, <c>SharePermissions.GrantExpiry.dat</c>. Never replicated;
    /// keys are <see cref="GrantExpiryCore.Fingerprint"/> values, never raw tokens.
    ///
    /// <see cref="Tick"/> is called from the plugin's own frame tick and checks at most
    /// once per minute, on the master client only. A client that has just become master
    /// sweeps at once, as does one after <see cref="SweepSoon"/>.
    /// </summary>
    internal static class GrantExpiry
    {
        private const float SweepIntervalSeconds = 60f;

        private static readonly PrivateTextFile file =
            new PrivateTextFile("SharePermissions.GrantExpiry.dat");

        // While the file cannot be read, a new read is tried at most this often.
        private static readonly TimeSpan UnreadableRetry = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Fingerprint to deadline, where null means removed. These are laid over the next
        /// successful read and then written once.
        /// </summary>
        private static readonly Dictionary<string, long?> pendingWhileUnreadable =
            new Dictionary<string, long?>(StringComparer.Ordinal);

        private static Dictionary<string, long> entries;
        private static bool fileUnreadable;
        private static DateTime nextRetryUtc;
        private static bool wasHosting;
        private static float nextSweepAt;
        private static bool sweepSoon;

        private static Dictionary<string, long> Entries
        {
            get
            {
                // The file may be changed underneath (a second launch, a shared folder,
                // a copy put back over it) while this process is running: read it again.
                if (entries != null && file.ChangedOutside() && !fileUnreadable) entries = null;
                if (entries != null)
                {
                    // A healthy map is returned as it is. While the file is still
                    // unreadable, a new read is tried only once the retry interval passed.
                    if (!fileUnreadable || DateTime.UtcNow < nextRetryUtc) return entries;
                }

                // Set before reading, so a failed read is retried at most once every five seconds.
                nextRetryUtc = DateTime.UtcNow + UnreadableRetry;
                string text = file.Read();
                // Parse gives an empty map for null, and fileUnreadable marks it as not real data.
                var fresh = GrantExpiryCore.Parse(text);
                fileUnreadable = text == null;
                if (!fileUnreadable && pendingWhileUnreadable.Count > 0)
                {
                    // Every save/remove performed while the file could not be read is
                    // overlaid onto the freshly-parsed copy and written back once.
                    foreach (var pending in pendingWhileUnreadable)
                    {
                        if (pending.Value.HasValue) fresh[pending.Key] = pending.Value.Value; else fresh.Remove(pending.Key);
                    }
                    pendingWhileUnreadable.Clear();
                    entries = fresh;
                    // The merge is written at once, while fileUnreadable is false, so the pending
                    // changes reach the file.
                    Save();
                    return entries;
                }

                entries = fresh;
                return entries;
            }
        }

        /// <summary>True when the expiry file exists but cannot currently be read - existing times cannot be enforced.</summary>
        internal static bool FileUnreadable => fileUnreadable;

        /// <summary>
        /// Records when <paramref name="token"/>'s access runs out, <paramref name="hours"/>
        /// from now. <paramref name="hours"/> of 0 or less means Unlimited and clears any
        /// recorded deadline.
        /// </summary>
        internal static void Set(string token, int hours)
        {
            if (!TokenGenerator.IsHexToken(token)) return;
            string key = GrantExpiryCore.Fingerprint(token);
            // For example, 2 hours requested at Unix time T gives a deadline of T + 7200.
            long? until = hours <= 0
                ? (long?)null
                : DateTimeOffset.UtcNow.AddHours(hours).ToUnixTimeSeconds();
            var map = Entries;
            // Clearing a deadline that was never recorded writes nothing while the file is
            // readable. While it is unreadable, the removal is still queued for the file's copy.
            if (until.HasValue) map[key] = until.Value; else { if (!map.Remove(key) && !fileUnreadable) return; }
            if (fileUnreadable) pendingWhileUnreadable[key] = until;
            Save();
        }

        /// <summary>Unix utc seconds this host recorded for <paramref name="token"/> (0 = Unlimited or nothing recorded).</summary>
        internal static long ExpiresUnix(string token)
        {
            if (!TokenGenerator.IsHexToken(token)) return 0L;
            // Any failure while reading is treated as no deadline.
            try { return Entries.TryGetValue(GrantExpiryCore.Fingerprint(token), out long at) ? at : 0L; } catch { return 0L; }
        }

        /// <summary>
        /// True if THIS host has locally recorded <paramref name="token"/> as expired.
        /// Defaults to false whenever the file cannot be read (<see cref="FileUnreadable"/>).
        /// </summary>
        internal static bool IsExpired(string token)
        {
            long at = ExpiresUnix(token);
            // While the file is unreadable, nothing counts as expired.
            return at > 0L && !fileUnreadable && DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= at;
        }

        /// <summary>Schedules an immediate sweep for the next tick on the still-master client.</summary>
        internal static void SweepSoon() => sweepSoon = true;

        /// <summary>
        /// Driven from the plugin's own per-frame tick. A host that has not just become
        /// master checks at most once per 60 seconds, unless a sweep was asked for.
        /// </summary>
        internal static void Tick()
        {
            if (LobbyScope.IsStandIn) return;
            float now = UnityEngine.Time.realtimeSinceStartup;
            bool hosting = PhotonNetwork.InRoom && SemiFunc.IsMasterClient();
            // The first tick after becoming master sweeps at once, without waiting for the 60 s
            // interval.
            bool newlyCurrentHost = hosting && !wasHosting;
            wasHosting = hosting;
            // A pending request is dropped when master is lost, so it never fires on a later
            // hosting stint.
            if (!hosting) { sweepSoon = false; return; }
            if (!newlyCurrentHost && !sweepSoon && now < nextSweepAt) return;
            sweepSoon = false;
            // The 60 s interval restarts from every sweep, including forced ones.
            nextSweepAt = now + SweepIntervalSeconds;
            Sweep();
        }

        // Revokes every promoted token whose deadline has passed, on the host,
        // through the same central path manual revocation uses
        // (ModerationActions.RevokeIssuedTokens), then drops those entries from the map.
        private static void Sweep()
        {
            var map = Entries;
            // With the file unreadable, deadlines are unknown, so nothing is revoked.
            if (map.Count == 0 || fileUnreadable) return;

            // An unreadable promoted store must not be mistaken for "no tokens".
            if (PromotedTokenStore.FileUnreadable) return;

            var due = GrantExpiryCore.Due(map, PromotedTokenStore.AllTokens(), DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            if (due.Count == 0) return;
            Plugin.Logger.LogInfo($"Moderator access: {due.Count} time-limited grant{(due.Count == 1 ? "" : "s")} ran out - revoking");
            UI.ModerationActions.RevokeIssuedTokens(due, "access expired");
            // Entries are removed only after the revocation call. Save then also prunes
            // fingerprints with no live token.
            foreach (var token in due) map.Remove(GrantExpiryCore.Fingerprint(token));
            Save();
        }

        private static void Save()
        {
            // Nothing loaded yet: nothing to write.
            if (entries == null) return;
            if (fileUnreadable)
            {
                // An unreadable file is never written back, so its real data is not clobbered.
                Plugin.Logger.LogWarning("SharePermissions.GrantExpiry.dat is unreadable - access length change kept in memory until it reads");
                return;
            }

            // Prune only on a readable promoted store: an unreadable one must not be
            // mistaken for "no promoted tokens exist" and thereby cause valid
            // entries to be dropped.
            if (!PromotedTokenStore.FileUnreadable) GrantExpiryCore.Prune(entries, PromotedTokenStore.AllTokens());
            file.Write(GrantExpiryCore.Serialize(entries));
        }
    }

    /// <summary>
    /// Pure expiry logic for the local moderator-token expiry map - no Photon, no
    /// Unity, no token-store access. The map is keyed by <see cref="Fingerprint"/>, never
    /// the raw hex token: a fingerprint is a domain-separated SHA-256 truncation, short
    /// and constant, so the file neither enlarges with the token nor exposes it.
    /// </summary>
    internal static class GrantExpiryCore
    {
        // Domain-separates this map's hashes from other hashes of the same tokens.
        private const string Domain = "SharePermissions/grant-expiry/v1\n";

        /// <summary>
        /// 24 hex characters are the first 12 bytes of the hash.
        /// </summary>
        internal const int FingerprintLength = 24; // 96 bits: ample for an ephemeral local map

        internal static string Fingerprint(string token)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Domain + token));
                var sb = new StringBuilder(FingerprintLength);
                // Lowercase hex, the only form IsFingerprint accepts when the file is read back.
                for (int i = 0; i < FingerprintLength / 2; i++) sb.Append(hash[i].ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>Parses <c>fingerprint:unix,fingerprint:unix</c> CSV into a deadline map, skipping malformed entries rather than failing the whole map.</summary>
        internal static Dictionary<string, long> Parse(string text)
        {
            var map = new Dictionary<string, long>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(text)) return map;
            foreach (var entry in text.Split(','))
            {
                var parts = entry.Trim().Split(':');
                // Exactly fingerprint and time. Any extra field makes the entry malformed.
                if (parts.Length != 2) continue;
                if (!IsFingerprint(parts[0])) continue;
                // NumberStyles.None rejects signs and inner spaces, so "-5" and "5 0" are skipped.
                if (!long.TryParse(parts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long at)) continue;
                // Zero means Unlimited elsewhere, so a stored 0 is meaningless and skipped.
                if (at <= 0L) continue;
                map[parts[0]] = at;
            }
            return map;
        }

        // stable ordering (sort by fingerprint), so identical contents always produce
        // byte-identical CSV regardless of dictionary insertion order.
        internal static string Serialize(IReadOnlyDictionary<string, long> map) =>
            string.Join(",", map.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => kv.Key + ":" + kv.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)));

        /// <summary>Of <paramref name="tokens"/>, which have a deadline in <paramref name="map"/> that has come due (<paramref name="nowUnix"/> at or past it)?</summary>
        internal static List<string> Due(
            IReadOnlyDictionary<string, long> map, IEnumerable<string> tokens, long nowUnix)
        {
            var result = new List<string>();
            if (map.Count == 0) return result;   // the common "no Access Length in use" case: no hashing at all
            foreach (var token in tokens)
            {
                // Each token is hashed once per call, and only when the map has entries.
                if (map.TryGetValue(Fingerprint(token), out long at) && nowUnix >= at) result.Add(token);
            }
            return result;
        }

        /// <summary>
        /// Removes every fingerprint that no longer corresponds to any of
        /// <paramref name="liveTokens"/> - the token left for another reason before its
        /// expiry was reached. Returns true if anything was removed.
        /// </summary>
        internal static bool Prune(Dictionary<string, long> map, IEnumerable<string> liveTokens)
        {
            // An empty liveTokens clears the whole map, which is why callers skip pruning when the
            // promoted store is unreadable.
            var live = new HashSet<string>(liveTokens.Select(Fingerprint), StringComparer.Ordinal);
            var stale = map.Keys.Where(k => !live.Contains(k)).ToList();
            foreach (var key in stale) map.Remove(key);
            return stale.Count > 0;
        }

        private static bool IsFingerprint(string s) => s.Length == FingerprintLength && s.All(IsHex);

        private static bool IsHex(char c) => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f');
    }
}
