using System;
using System.Collections.Generic;
using System.Linq;
using SharePermissions.Authorization;
using SharePermissions.Core;

namespace SharePermissions.Players
{
    /// <summary>
    /// An issued moderator grant, persisted in a file the host does not edit by hand.
    /// </summary>
    internal readonly struct IssuedToken
    {
        internal IssuedToken(string token, string steamId, string name, ModeratorCaps caps)
        {
            Token = token;
            SteamId = steamId;
            Name = name;
            Caps = caps;
        }

        internal string Token { get; }
        internal string SteamId { get; }
        internal string Name { get; }

        /// <summary>What this grant may do.</summary>
        internal ModeratorCaps Caps { get; }
    }

    internal static class PromotedTokenStore
    {
        /// <summary>
        /// All grants live in this one file; the config entry only feeds a one-time migration in
        /// Load.
        /// </summary>
        private static readonly PrivateTextFile @file = new PrivateTextFile("SharePermissions.PromotedTokens.dat", null);

        private static Dictionary<string, IssuedToken> tokens;
        private static string lastCsv = "";

        /// <summary>The on-disk copy could not be read - every write is held back instead of
        /// rewriting the file from memory and erasing the grants, and the read is retried on
        /// an interval.</summary>
        internal static bool FileUnreadable => fileUnreadable;

        private static bool fileUnreadable;
        private static DateTime nextUnreadableRetryUtc;
        private static readonly TimeSpan UnreadableRetry = TimeSpan.FromSeconds(5);

        /// <summary>How many grant changes are waiting for the file to become readable.</summary>
        internal static int ChangesHeldBack => heldBack.Count;

        /// <summary>True while this store itself writes the config entry.</summary>
        internal static bool IsApplyingConfig => suppressReload;

        /// <summary>The latest change per token made while the file could not be read: a
        /// value is the grant to write, null is a removal.</summary>
        private static readonly Dictionary<string, IssuedToken?> heldBack = new Dictionary<string, IssuedToken?>();

        /// <summary>Guards the store's own write to the config entry so it does not drop
        /// the cache.</summary>
        private static bool suppressReload;

        /// <summary>The grants, loaded from the file on first use.</summary>
        private static Dictionary<string, IssuedToken> Tokens
        {
            get
            {
                // Load runs again after InvalidateCache or a retry sets tokens to null.
                return tokens ?? (tokens = Load());
            }
        }

        /// <summary>Drop the cache so the next read loads the file again, unless the store
        /// itself is writing the config entry.</summary>
        internal static void InvalidateCache()
        {
            if (!suppressReload)
            {
                tokens = null;
            }
        }

        /// <summary>Populate the cache now.</summary>
        internal static void LoadNow()
        {
            _ = Tokens;
        }

        /// <summary>Whether the file was changed by someone else since this store last read
        /// or wrote it. While the file is unreadable the read is retried on an interval, and
        /// a successful retry reports a change.</summary>
        internal static bool EditedOutside()
        {
            if (tokens == null)
            {
                // Never read: the next access reads the current file anyway.
                return false;
            }
            if (!fileUnreadable)
            {
                // The last read or write is tracked so this store's own write is not reported as
                // an outside edit.
                return @file.ChangedOutside();
            }
            if (DateTime.UtcNow < nextUnreadableRetryUtc)
            {
                return false;
            }
            // Retry through the property, so the held-back changes are applied.
            tokens = null;
            _ = Tokens;
            return !fileUnreadable;
        }

        internal static bool Contains(string token)
        {
            // The hex-shape check comes first, so a malformed token never forces a load of the
            // file.
            return TokenGenerator.IsHexToken(token) && Tokens.ContainsKey(token);
        }

        internal static IssuedToken? Find(string token)
        {
            return TokenGenerator.IsHexToken(token) && Tokens.TryGetValue(token, out IssuedToken issued) ? issued : default(IssuedToken?);
        }

        internal static List<string> AllTokens()
        {
            return Tokens.Keys.ToList();
        }

        /// <summary>
        /// Issued grants, named ones before anonymous ones, then by name and token so the
        /// order is stable.
        /// </summary>
        internal static List<IssuedToken> Entries()
        {
            return Tokens.Values
                .OrderBy(t => t.Name.Length == 0 ? 1 : 0)
                .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(t => t.Token, StringComparer.Ordinal)
                .ToList();
        }

        internal static void Add(string token, string steamId, string name, ModeratorCaps caps)
        {
            if (!TokenGenerator.IsHexToken(token))
            {
                return;
            }
            // Add overwrites an existing grant with the same token.
            Tokens[token] = new IssuedToken(token,
                TokenEntryText.SafeSteamId(steamId),
                TokenEntryText.SafeName(name),
                caps);
            Changed(token);
            // Recorded even while the file is unreadable and the change is only held back.
            TokenLastSeen.Record(token);
        }

        /// <summary>Fill in the Steam ID and display name of an issued grant that has
        /// neither yet. A grant that already carries either is left as it is.</summary>
        internal static void Relabel(string token, string steamId, string name)
        {
            if (!TokenGenerator.IsHexToken(token))
            {
                return;
            }
            if (!Tokens.TryGetValue(token, out IssuedToken issued))
            {
                return;
            }
            // Relabel fills a blank grant once and never overwrites an existing label.
            if (issued.SteamId.Length > 0 || issued.Name.Length > 0)
            {
                return;
            }
            string currentSteamId = TokenEntryText.SafeSteamId(steamId);
            if (currentSteamId.Length == 0)
            {
                return;
            }
            Tokens[token] = new IssuedToken(token, currentSteamId, TokenEntryText.SafeName(name), issued.Caps);
            Changed(token);
        }

        internal static void Remove(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return;
            }
            // Removing a token that is not present writes nothing.
            if (Tokens.Remove(token))
            {
                Changed(token);
            }
        }

        private static Dictionary<string, IssuedToken> Parse(string csv)
        {
            Dictionary<string, IssuedToken> map = new Dictionary<string, IssuedToken>();
            if (string.IsNullOrWhiteSpace(csv))
            {
                return map;
            }
            foreach (string entry in csv.Split(','))
            {
                // Malformed entries are dropped, and a later duplicate token replaces an earlier
                // one.
                IssuedToken?issued = TokenEntryText.ParseEntry(entry);
                if (issued.HasValue)
                {
                    map[issued.Value.Token] = issued.Value;
                }
            }
            return map;
        }

        private static Dictionary<string, IssuedToken> Load()
        {
            string raw = @file.Read();
            // Null means unreadable; an empty file is readable and holds no grants.
            fileUnreadable = raw == null;
            // Set on every load so a failed read waits UnreadableRetry (5 seconds) before
            // EditedOutside retries.
            nextUnreadableRetryUtc = DateTime.UtcNow + UnreadableRetry;
            Dictionary<string, IssuedToken> map = Parse(raw);
            // What this store last read or wrote, so its own write is not seen as an edit.
            lastCsv = raw ?? "";
            // Grants still in the config entry are migrated into the file once, and the
            // entry is then cleared.
            string csv = ModConfig.PromotedTokens.Value;
            int migrated = 0;
            if (!string.IsNullOrWhiteSpace(csv))
            {
                foreach (KeyValuePair<string, IssuedToken> pair in Parse(csv))
                {
                    // The file wins over the config entry when both hold the same token.
                    if (!map.ContainsKey(pair.Key))
                    {
                        map[pair.Key] = pair.Value;
                        migrated++;
                    }
                }
            }
            // Changes made while the file could not be read are applied on top.
            int releasing = heldBack.Count;
            foreach (KeyValuePair<string, IssuedToken?> held in heldBack)
            {
                if (held.Value.HasValue)
                {
                    map[held.Key] = held.Value.Value;
                }
                else
                {
                    map.Remove(held.Key);
                }
            }
            if (raw == null)
            {
                // While still unreadable, heldBack is kept and nothing is written, so the real
                // grants on disk are not overwritten by memory.
                return map;
            }
            heldBack.Clear();
            if (migrated == 0 && releasing == 0)
            {
                return map;
            }
            string written = Serialize(map);
            if (written == lastCsv || @file.Write(written))
            {
                lastCsv = written;
            }
            else
            {
                // On a failed write, the config entry is left intact so a migration is not lost.
                return map;
            }
            if (releasing > 0)
            {
                Plugin.Logger.LogInfo($"{@file.FilePath} could be read again - {releasing} grant change(s) made while it could not are now saved");
            }
            if (migrated == 0)
            {
                return map;
            }
            // Setting the entry fires the config reload path, which calls InvalidateCache;
            // suppressReload keeps that from discarding the map being returned.
            suppressReload = true;
            try
            {
                ModConfig.PromotedTokens.Value = "";
            }
            finally
            {
                suppressReload = false;
            }
            Plugin.Logger.LogInfo($"Moved {migrated} issued moderator grant(s) from the config file into {@file.FilePath}");
            return map;
        }

        /// <summary>What this grant may do - None when the token is no grant at all.</summary>
        internal static ModeratorCaps CapsFor(string token)
        {
            return Find(token)?.Caps ?? ModeratorCaps.None;
        }

        /// <summary>Replace an issued grant's cap set and persist it. Returns whether
        /// anything changed.</summary>
        internal static bool SetCaps(string token, ModeratorCaps caps)
        {
            if (!TokenGenerator.IsHexToken(token) || !Tokens.TryGetValue(token, out IssuedToken issued))
            {
                return false;
            }
            if (issued.Caps == caps)
            {
                return false;
            }
            Tokens[token] = new IssuedToken(issued.Token, issued.SteamId, issued.Name, caps);
            Changed(token);
            return true;
        }

        private static string Serialize(Dictionary<string, IssuedToken> map)
        {
            // Sorted ordinally so the string is stable for the file and for the no-change
            // guard in Save.
            return string.Join(",", map.Values.Select(TokenEntryText.EncodeEntry).OrderBy(s => s, StringComparer.Ordinal));
        }

        private static void Changed(string token)
        {
            if (fileUnreadable)
            {
                // Only the latest state per token is kept; a removed token is stored as null so
                // the removal also replays on top of the file.
                heldBack[token] = Tokens.TryGetValue(token, out IssuedToken issued) ? (IssuedToken?)issued : default(IssuedToken?);
            }
            Save();
        }

        /// <summary>Write the grants to the file unless it could not be read or nothing
        /// changed. <c>lastCsv</c> only follows a write that succeeded.</summary>
        private static void Save()
        {
            // While unreadable the change stays in memory only; Load applies it after a successful
            // retry.
            if (fileUnreadable)
            {
                Plugin.Logger.LogWarning($"{@file.FilePath} could not be read yet - this change is held in memory and saved once a retry reads the file, so the issued grants in it are not overwritten");
                return;
            }
            string csv = Serialize(Tokens);
            if (csv == lastCsv)
            {
                return;
            }
            if (@file.Write(csv))
            {
                lastCsv = csv;
            }
        }
    }
}
