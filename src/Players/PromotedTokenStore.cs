using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using SharePermissions.Core;
using UnityEngine;

namespace SharePermissions.Players
{
    internal static class PromotedTokenStore
    {
        static readonly PrivateTextFile file = new PrivateTextFile(
            "SharePermissions.PromotedTokens.dat");

        static Dictionary<string, IssuedToken> tokens;

        static bool fileUnreadable = false;

        // Delay before the next read attempt of an unreadable file. The game
        // thread invokes this store every frame, and an anti-virus holding
        // the file for a few seconds is enough to turn "retry now" into a
        // disk read per frame. Makes no difference once the file reads again.
        static readonly TimeSpan UnreadableRetry = TimeSpan.FromSeconds(5);

        static DateTime nextUnreadableRetryUtc;

        // Changes made while the file could not be read, by token.
        // The file was never consulted for them, so writing memory back at
        // that moment could overwrite grants the file already holds. They
        // wait here instead, and the next load reads the file and applies
        // these onto it.
        //
        // Present with no value means remove that entry. Each key holds the
        // full token as it stood after the change, never an edit on top of
        // an older one.
        static readonly Dictionary<string, IssuedToken?> heldBack = new Dictionary<string, IssuedToken?>();

        // The CSV last read or written, so a write that changed nothing
        // touches no file.
        static string lastCsv = "";

        static bool suppressReload = false;

        static Dictionary<string, IssuedToken> Tokens
        {
            get
            {
                if (tokens == null)
                {
                    tokens = Load();
                }
                return tokens;
            }
        }

        internal static bool FileUnreadable => fileUnreadable;

        internal static int ChangesHeldBack => heldBack.Count;

        internal static bool IsApplyingConfig => suppressReload;

        internal static void InvalidateCache()
        {
            if (suppressReload)
            {
                return;
            }
            tokens = null;
        }

        // Eager form of the lazy load.
        internal static void LoadNow()
        {
            var once = Tokens;
        }

        // Whether the grants file holds a different state than this store has
        // already acted on.
        internal static bool EditedOutside()
        {
            if (tokens == null)
            {
                // Nothing has been loaded yet, so nothing has been acted on that could be stale.
                return false;
            }
            if (!fileUnreadable)
            {
                return file.ChangedOutside();
            }
            // Unreadable: retry the read, but at the throttled rate rather
            // than on every call.
            if (DateTime.UtcNow < nextUnreadableRetryUtc)
            {
                return false;
            }
            // Forcing a reload is the retry. It returns true only when the file has become
            // readable, so the caller treats that like an outside edit.
            tokens = null;
            var retry = Tokens;
            return !fileUnreadable;
        }

        internal static bool Contains(string token)
        {
            // The hex check runs first, so a malformed token is rejected without loading the file.
            return TokenGenerator.IsHexToken(token) && Tokens.ContainsKey(token);
        }

        // A token issued with fewer caps must still be told apart from a
        // token that isn't here at all.
        internal static IssuedToken? Find(string token)
        {
            if (!TokenGenerator.IsHexToken(token) || !Tokens.TryGetValue(token, out var entry))
            {
                return null;
            }
            return entry;
        }

        internal static List<string> AllTokens()
        {
            return Tokens.Keys.ToList();
        }

        // Every token with who it was issued to and with what caps, in the
        // display order the screens use: named rows first by name
        // (case-folded), unnamed rows last, token as the final tiebreak so
        // two rows whose names compare equal still have one stable place.
        internal static List<IssuedToken> Entries()
        {
            // Names "bob", "Alice" and "" sort as Alice, bob, then the unnamed row.
            return Tokens.Values
                .OrderBy(t => t.Name.Length == 0 ? 1 : 0)
                .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(t => t.Token, StringComparer.Ordinal)
                .ToList();
        }

        // Records who a freshly-issued token was given to and with what
        // caps. Overwrites any earlier record of the same token.
        internal static void Add(string token, string steamId, string name, ModeratorCaps caps)
        {
            if (!TokenGenerator.IsHexToken(token))
            {
                return;
            }
            Tokens[token] = new IssuedToken(token, TokenEntryText.SafeSteamId(steamId), TokenEntryText.SafeName(name), caps);
            Changed(token);
            TokenLastSeen.Record(token);
        }

        // Fills in who a token was issued to, but only where nothing has been
        // recorded for it at all. A row that already shows a Steam id or
        // player name is never overwritten.
        internal static void Relabel(string token, string steamId, string name)
        {
            if (!TokenGenerator.IsHexToken(token))
            {
                return;
            }
            if (!Tokens.TryGetValue(token, out var existing))
            {
                return;
            }
            if (existing.SteamId.Length > 0 || existing.Name.Length > 0)
            {
                return;
            }
            var sid = TokenEntryText.SafeSteamId(steamId);
            // Nothing is relabelled without a usable Steam id, even when a name is given.
            if (sid.Length == 0)
            {
                return;
            }
            Tokens[token] = new IssuedToken(token, sid, TokenEntryText.SafeName(name), existing.Caps);
            Changed(token);
        }

        internal static void Remove(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return;
            }
            // Only a token that was present counts as a change.
            if (Tokens.Remove(token))
            {
                Changed(token);
            }
        }

        static Dictionary<string, IssuedToken> Parse(string csv)
        {
            var map = new Dictionary<string, IssuedToken>();
            if (string.IsNullOrWhiteSpace(csv))
            {
                return map;
            }
            foreach (var part in csv.Split(','))
            {
                var entry = TokenEntryText.ParseEntry(part);
                if (entry.HasValue)
                {
                    // A token that appears twice keeps its last entry; entries that fail to parse
                    // are dropped.
                    map[entry.Value.Token] = entry.Value;
                }
            }
            return map;
        }

        static Dictionary<string, IssuedToken> Load()
        {
            var csv = file.Read();
            fileUnreadable = csv == null;
            // Set on every load, so an unreadable file is retried at most once per
            // UnreadableRetry.
            nextUnreadableRetryUtc = DateTime.UtcNow + UnreadableRetry;
            var map = Parse(csv);
            lastCsv = csv ?? "";

            // Grants still kept in the config file are moved into the grants file.
            var configCsv = ModConfig.PromotedTokens.Value;
            int moved = 0;
            if (!string.IsNullOrWhiteSpace(configCsv))
            {
                foreach (var pair in Parse(configCsv))
                {
                    // The grants file wins over the config for the same token; config entries only
                    // fill gaps.
                    if (!map.ContainsKey(pair.Key))
                    {
                        map[pair.Key] = pair.Value;
                        moved++;
                    }
                }
            }

            int held = heldBack.Count;
            foreach (var pair in heldBack)
            {
                if (pair.Value.HasValue)
                {
                    map[pair.Key] = pair.Value.Value;
                }
                else
                {
                    map.Remove(pair.Key);
                }
            }

            // While the file is unreadable, held-back changes stay queued so every later load
            // reapplies them. Only a successful read clears them.
            if (csv == null)
            {
                return map;
            }
            heldBack.Clear();
            if (moved == 0 && held == 0)
            {
                return map;
            }

            var merged = Serialize(map);
            // If the write fails, the config value is left as it is, so the moved grants are
            // merged again on the next load.
            if (merged != lastCsv && !file.Write(merged))
            {
                return map;
            }
            lastCsv = merged;
            if (held > 0)
            {
                Plugin.Logger.LogInfo(
                    $"{file.FilePath} could be read again - {held} grant change(s) made while it could not are now saved");
            }
            if (moved == 0)
            {
                return map;
            }

            // While this is set, InvalidateCache leaves the cache alone, so anything reacting to
            // this config write cannot discard the map being returned.
            suppressReload = true;
            try
            {
                ModConfig.PromotedTokens.Value = "";
            }
            finally
            {
                suppressReload = false;
            }
            Plugin.Logger.LogInfo($"Moved {moved} issued moderator grant(s) from the config file into {file.FilePath}");
            return map;
        }

        internal static ModeratorCaps CapsFor(string token)
        {
            // A session grant overrides the stored caps; a token found nowhere has None.
            if (SessionGrants.TryGet(token, out var sessionCaps))
            {
                return sessionCaps;
            }
            var entry = Find(token);
            if (!entry.HasValue)
            {
                return ModeratorCaps.None;
            }
            return entry.Value.Caps;
        }

        internal static bool SetCaps(string token, ModeratorCaps caps)
        {
            if (!TokenGenerator.IsHexToken(token))
            {
                return false;
            }
            if (!Tokens.TryGetValue(token, out var existing))
            {
                return false;
            }
            // Unchanged caps return false and write nothing.
            if (existing.Caps == caps)
            {
                return false;
            }
            Tokens[token] = new IssuedToken(existing.Token, existing.SteamId, existing.Name, caps);
            Changed(token);
            return true;
        }

        static string Serialize(Dictionary<string, IssuedToken> map)
        {
            return string.Join(",", map.Values
                .Select(TokenEntryText.EncodeEntry)
                .OrderBy(s => s, StringComparer.Ordinal));
        }

        static void Changed(string token)
        {
            if (fileUnreadable)
            {
                // Holds the full entry after the change, or null when it was removed, so replaying
                // onto a freshly read file gives the same end state.
                heldBack[token] = Tokens.TryGetValue(token, out var entry) ? entry : (IssuedToken?)null;
            }
            Save();
        }

        static void Save()
        {
            if (fileUnreadable)
            {
                Plugin.Logger.LogWarning(
                    $"{file.FilePath} could not be read yet - this change is held in memory and saved once a retry reads the file, so the issued grants in it are not overwritten");
                return;
            }
            var csv = Serialize(Tokens);
            if (csv == lastCsv)
            {
                return;
            }
            // On a failed write lastCsv keeps the old text, so the next save tries again.
            if (file.Write(csv))
            {
                lastCsv = csv;
            }
        }
    }
}
