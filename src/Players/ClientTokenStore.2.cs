using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using SharePermissions.Core;

namespace SharePermissions.Players
{
    /// <summary>
    /// Moderator tokens held when a host could not be joined, so the host can be rejoined later without re-entering
    /// them. A host only learns the grant already worked when its player arrives, so every token sent before that is
    /// provisional - press Moderate during the connect and it stays out of this file. One token is kept per host:
    /// the most recent one that was actually accepted.
    ///
    /// Every save replaces the whole file, so a second game instance that adopted an older in-memory copy would wind
    /// the file back to it. The copy is therefore re-read whenever the file has been edited outside this process.
    /// Two instances both mutating may still lose one token's worth of update; the win-back then stays for that host
    /// until made again. On a read error the last good copy is kept rather than promoting a transient failure into a wipe.
    /// </summary>
    internal static class ClientTokenStore
    {
        // Labels are capped in UTF-16 code units, not display width; a longer label is cut to this length. Trimmed
        // first, so a saved copy is the value that was checked.
        private const int MaxLabelChars = 24;
        /// <summary>
        /// After this many accepts of the newest token, the older fallback is dropped; the literal
        /// 2 is written out in ProofAccepted and Parse rather than this name, so all three must
        /// change together.
        /// </summary>
        private const int ProvenToRetirePrevious = 2;
        private static readonly PrivateTextFile file = new PrivateTextFile("SharePermissions.MyModeratorTokens.dat");
        /// <summary>
        /// Null means no copy in memory; the Map property then loads it, so code that reads through
        /// Map never sees null.
        /// </summary>
        private static Dictionary<string, HeldToken> map;

        /// <summary>A save that could not be written: sent again once the file reads or is replaced so it is not lost to the next edit-check.</summary>
        private static readonly Dictionary<string, HeldToken?> heldBack = new Dictionary<string, HeldToken?>();

        /// <summary>
        /// Set by each Load from whether the read returned text; while true, nothing is written and
        /// changes collect in heldBack.
        /// </summary>
        private static bool fileUnreadable;
        /// <summary>
        /// Set only while Load clears the config value, so the change notice that assignment raises
        /// does not drop the map being built.
        /// </summary>
        private static bool suppressReload;
        // Once a read has failed, the file is read again only after this much time has passed, not on every check.
        private static readonly TimeSpan UnreadableRetry = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Set on every load, failed or clean, so the wait only counts from the last attempt.
        /// </summary>
        private static DateTime nextUnreadableRetryUtc;
        /// <summary>
        /// The text last read or written, so a save that serializes to the same text skips the
        /// write.
        /// </summary>
        private static string lastCsv = "";

        private static Dictionary<string, HeldToken> Map
        {
            get { return map ?? (map = Load()); }
        }

        /// <summary>The store could not be read - another process has made it unreadable. The copy in memory may be older than what is on disk.</summary>
        internal static bool FileUnreadable { get { return fileUnreadable; } }

        /// <summary>Token sends deferred while the file could not be read, so they reach it once it can be again.</summary>
        internal static int ChangesHeldBack { get { return heldBack.Count; } }

        /// <summary>
        /// Forget the copy in memory so the file is read again on the next use. Must be called whenever MyModeratorTokens
        /// changes from outside this store - rejoining a lobby - which the edit check below deliberately never sees.
        /// </summary>
        internal static void InvalidateCache()
        {
            // A reload during Load's own config write would discard the map Load is about to
            // return.
            if (!suppressReload) map = null;
        }

        /// <summary>
        /// Read the store now, so a write or read that is wrong shows up at the join that caused it rather than
        /// at the next press or auto-win-back. Cheap when the file has not changed since the last read.
        /// </summary>
        internal static void LoadNow()
        {
            _ = Map;
        }

        /// <summary>True when the store has been edited outside this process. While the file cannot be read, it is
        /// re-read once the retry time has passed, since deferred sends wait on that and MyModeratorTokens is not watched.</summary>
        internal static bool EditedOutside()
        {
            // Nothing has been loaded yet, so the next use reads the file anyway.
            if (map == null) return false;

            if (!fileUnreadable) return file.ChangedOutside();

            // Retry the read once the wait is over, or a deferred win-back would sit until restart. The change stays
            // held back either way, so nothing is lost.
            if (DateTime.UtcNow < nextUnreadableRetryUtc) return false;
            // Clearing first forces Load, which also re-applies heldBack and writes it out if the
            // read now succeeds.
            map = null;
            _ = Map;
            // Reports false even after a reload; the caller only has to act on edits made while
            // the copy was readable.
            return false;
        }

        private static Dictionary<string, HeldToken> Load()
        {
            string text = file.Read();
            // Never let a transient read failure (AV scan, sharing violation) turn into a blank map: the copy in
            // memory is the last good read and Persist only overwrites the file once writes succeed again.
            fileUnreadable = text == null;
            // Set on a clean read too, so a read that fails right after a clean one still waits
            // the full interval.
            nextUnreadableRetryUtc = DateTime.UtcNow + UnreadableRetry;
            // Parse of null gives an empty map, so a failed read starts from nothing plus the
            // config and held-back entries.
            var dict = Parse(text);
            lastCsv = text ?? "";

            // The config value is corrected either way, so it must be handled before anything else: migrated into the
            // file on a clean read, kept as given on a failed one so it is not lost while the file reads again.
            string legacy = ModConfig.MyModeratorTokens.Value;
            int migrated = 0;
            if (!string.IsNullOrWhiteSpace(legacy))
            {
                // Entries in the file win over the same host id in the config value, so migration
                // never replaces a newer token.
                foreach (var kv in Parse(legacy))
                    if (!dict.ContainsKey(kv.Key)) { dict[kv.Key] = kv.Value; migrated++; }
            }

            // Everything below that can drop an entry is gated on the read having been clean - reacting to a failed
            // read would clear the config value while the file copy is still the last good read.
            int backHeld = heldBack.Count;
            foreach (var kv in heldBack)
            {
                // A null value is a remove held back, so it takes the entry out of the fresh read
                // instead of adding it.
                if (kv.Value is HeldToken t) dict[kv.Key] = t; else dict.Remove(kv.Key);
            }
            // A failed read returns the merged map but keeps heldBack and the config value, so
            // both apply again on the next clean read.
            if (text == null) return dict;

            heldBack.Clear();
            // A clean read with nothing to merge writes nothing, leaving the file as another
            // instance left it.
            if (migrated == 0 && backHeld == 0) return dict;

            // Write before clearing the source, and only if the write took - losing the tokens to save a config line is
            // the wrong way round.
            string csvOut = Serialize(dict);
            // A failed write keeps the config value, so the migrated tokens are still somewhere on
            // the next load.
            if (csvOut != lastCsv && !file.Write(csvOut)) return dict;
            lastCsv = csvOut;

            if (backHeld > 0)
                Plugin.Logger.LogInfo($"{file.FilePath} could be read again - {backHeld} held-token change(s) made while it could not are now saved");

            if (migrated == 0) return dict;

            // Writing the config raises its change handler, which would call InvalidateCache while
            // map is still unset.
            suppressReload = true;
            try { ModConfig.MyModeratorTokens.Value = ""; } finally { suppressReload = false; }
            Plugin.Logger.LogInfo($"Moved {migrated} held moderator token(s) from the config file into {file.FilePath}");
            return dict;
        }

        internal static string Get(string hostSteamId)
        {
            if (string.IsNullOrEmpty(hostSteamId)) return null;
            return Map.TryGetValue(hostSteamId, out var t) ? t.Token : null;
        }

        /// <summary>
        /// Every token worth offering this host first, newest first. A win-back token can be refused by its own host
        /// a moment after being accepted (respawn re-mints and drops it), and a token whose host lost its record of it
        /// (a reset that only rewrote the admin lists) looks exactly that way - so the previous one is still tried,
        /// and the first answer credits the grant this plugin reinstated.
        /// </summary>
        internal static List<string> ProofCandidates(string hostSteamId)
        {
            var list = new List<string>(2);
            // An unknown host gives an empty list, never null.
            if (string.IsNullOrEmpty(hostSteamId) || !Map.TryGetValue(hostSteamId, out var t)) return list;
            list.Add(t.Token);
            // The earlier token is offered as well, unless it is the same as the newest one.
            if (t.Previous.Length > 0 && t.Previous != t.Token) list.Add(t.Previous);
            return list;
        }

        // One credit per host id per game session, so a repeat login to an already-credited host is not counted
        // twice. Cleared at lobby exit by ResetRoom.
        private static readonly HashSet<string> creditedThisRoom = new HashSet<string>();

        /// <summary>
        /// Called when a host admitted a moderator by that token. Stops the previous fallback being re-sent for a host
        /// that has both, and stops the older one being tried first once a host has proven it remembers.
        /// </summary>
        internal static void ProofAccepted(string hostSteamId, string token)
        {
            if (string.IsNullOrEmpty(hostSteamId) || string.IsNullOrEmpty(token)) return;
            var map = Map;
            if (!map.TryGetValue(hostSteamId, out var t)) return;

            // A re-login without re-minting produces a second accept on the same token; it is only credited once.
            if (!creditedThisRoom.Add(hostSteamId)) return;

            HeldToken updated;
            if (token == t.Token)
            {
                // Capped at 2: a third accept for the same token changes nothing and the next
                // check returns early.
                int proven = Math.Min(t.Proven + 1, 2);
                string previous = proven >= 2 ? "" : t.Previous;
                if (proven == t.Proven && previous == t.Previous) return;
                if (previous.Length == 0 && t.Previous.Length > 0)
                    Plugin.Logger.LogInfo("Held moderator token: the newest one for this host has been accepted twice - the older fallback is dropped");
                updated = new HeldToken(t.HostSteamId, t.Token, t.HostName, t.Lobby, previous, proven);
            }
            else if (token == t.Previous)
            {
                Plugin.Logger.LogWarning("Held moderator token: this host did not accept the newest token held for it but accepted the earlier one - the earlier one is proven first from now on");
                // The two tokens swap places and the count restarts at 1, so one more accept of
                // the now-newest drops the other.
                updated = new HeldToken(t.HostSteamId, t.Previous, t.HostName, t.Lobby, t.Token, 1);
            }
            else
            {
                return;
            }

            // Writes through Map rather than the local copy; they are the same dictionary unless
            // Map was reloaded in between.
            Map[hostSteamId] = updated;
            Changed(hostSteamId);
        }

        internal static void ResetRoom() { creditedThisRoom.Clear(); }

        /// <summary>
        /// Remember a token for a host, with whatever name and lobby went with it when the host is reachable. The
        /// moderator has to be saved too, not only the host: a session-issued token's issuer names are empty (the token,
        /// not a name, is what binds it), so without this a win-back is joinable but reads as an anonymous invite.
        /// </summary>
        internal static void Save(string hostSteamId, string token, string hostName, string lobby)
        {
            // Only hex tokens are stored, the same check Parse applies, so a saved entry always
            // reads back.
            if (string.IsNullOrEmpty(hostSteamId) || !TokenGenerator.IsHexToken(token)) return;
            string host = SafeLabel(hostName), lob = SafeLabel(lobby);

            var map = Map;
            string previous = ""; int proven = 0;
            if (map.TryGetValue(hostSteamId, out var cur))
            {
                // An empty label keeps the stored one, so a save without a name never wipes a name
                // learned earlier.
                if (host.Length == 0) host = cur.HostName;
                if (lob.Length == 0) lob = cur.Lobby;
                if (cur.Token == token)
                {
                    // The same token with the same labels changes nothing and causes no write.
                    if (cur.HostName == host && cur.Lobby == lob) return;
                    // A label-only update keeps the fallback and proof count of the token as they
                    // are.
                    previous = cur.Previous; proven = cur.Proven;
                }
                else
                {
                    // An unproven new token keeps the older fallback rather than shifting it out:
                    // if the current token was never accepted, the one before is more likely to
                    // work. Example: Token B, Previous A, Proven 0, then C arrives: Previous stays
                    // A.
                    previous = cur.Proven > 0 || cur.Previous.Length == 0 ? cur.Token : cur.Previous;
                    // A token coming back to a host that already held it as fallback must not be
                    // listed twice.
                    if (previous == token) previous = "";
                    if (previous.Length == 0)
                        Plugin.Logger.LogInfo("A host sent a moderator token for a host id that already had one");
                    else
                        Plugin.Logger.LogInfo("A host sent a new moderator token for a host id that already had one - the earlier token is kept as a fallback");
                }
            }
            // A new token always starts unproven.
            map[hostSteamId] = new HeldToken(hostSteamId, token, host, lob, previous, proven);
            Changed(hostSteamId);
        }

        internal static void UpdateLabel(string hostSteamId, string hostName, string lobby)
        {
            if (string.IsNullOrEmpty(hostSteamId)) return;
            var map = Map;
            if (!map.TryGetValue(hostSteamId, out var t)) return;
            string host = SafeLabel(hostName), lob = SafeLabel(lobby);
            if (host.Length == 0) host = t.HostName;
            if (lob.Length == 0) lob = t.Lobby;
            if (t.HostName == host && t.Lobby == lob) return;
            map[hostSteamId] = new HeldToken(hostSteamId, t.Token, host, lob, t.Previous, t.Proven);
            Changed(hostSteamId);
        }

        internal static void Remove(string hostSteamId)
        {
            if (string.IsNullOrEmpty(hostSteamId)) return;
            if (Map.Remove(hostSteamId)) Changed(hostSteamId);
        }

        /// <summary>
        /// Ordered by host id so the list order does not follow dictionary insertion.
        /// </summary>
        internal static List<HeldToken> Entries() { return Map.Values.OrderBy(t => t.HostSteamId, StringComparer.Ordinal).ToList(); }

        private static string SafeLabel(string label)
        {
            // Sanitize before the value is stored or preserved. A long printable name would otherwise fill the local
            // picker and could become a remote-lobby picker label through a win-back token.
            // Trim FIRST: a value with leading/trailing padding must not be cut merely because the whitespace inflates
            // a valid name past MaxLabelChars, and the saved copy must be the value that was checked.
            string trimmed = (label ?? "").Trim();
            if (trimmed.Length <= MaxLabelChars) return trimmed;
            // A cut that splits a surrogate pair leaves a lone surrogate that console/log output rejects - shorten by
            // one instead so the round-trip is clean.
            int cut = MaxLabelChars;
            // Example: with 24 chars and char 23 a high surrogate, the result is 23 chars,
            // dropping the whole pair.
            if (char.IsHighSurrogate(trimmed[cut - 1])) cut--;
            return trimmed.Substring(0, cut);
        }

        private static Dictionary<string, HeldToken> Parse(string csv)
        {
            var dict = new Dictionary<string, HeldToken>();
            if (string.IsNullOrWhiteSpace(csv)) return dict;
            // Entries are comma-separated and fields colon-separated; labels are base64 so neither
            // separator can appear inside them.
            foreach (string entry in csv.Split(','))
            {
                string e = entry.Trim();
                if (e.Length == 0) continue;
                string[] parts = e.Split(':');
                // An entry with only a host id is skipped.
                if (parts.Length < 2) continue;
                string id = parts[0].Trim(), tok = parts[1].Trim();
                // Host ids must parse as ulong, so a line whose first field is not a number cannot
                // become a key.
                if (id.Length == 0 || !ulong.TryParse(id, out _) || !TokenGenerator.IsHexToken(tok)) continue;
                // Labels are checked again on read, so a hand-edited file cannot get a longer
                // label into the map.
                string name = parts.Length > 2 ? SafeLabel(DecodeLabel(parts[2].Trim())) : "";
                string lob = parts.Length > 3 ? SafeLabel(DecodeLabel(parts[3].Trim())) : "";
                // A grant the host refused is still worth offering - it covers the host resetting its admin files
                // between sessions. The older of the two is kept and retired once the host has proven the newer one.
                string previous = parts.Length > 4 ? parts[4].Trim() : "";
                if (!TokenGenerator.IsHexToken(previous) || previous == tok) previous = "";
                int proven = 0;
                // Proof counts outside 0..2 are clamped, and a non-number reads as 0.
                if (parts.Length > 5 && int.TryParse(parts[5].Trim(), out int p)) proven = Math.Max(0, Math.Min(p, 2));
                // A later entry with the same id replaces an earlier one.
                dict[id] = new HeldToken(id, tok, name, lob, previous, proven);
            }
            return dict;
        }

        private static string DecodeLabel(string base64)
        {
            if (base64.Length == 0) return "";
            // Bad base64 gives an empty label rather than dropping the whole entry.
            try { return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64)); }
            catch { return ""; }
        }

        // Name and lobby after the token are only written when set, so a file saved before labels existed still parses
        // and a key nobody chose a label for keeps the shorter line. They are base64 before the separators are split
        // on, since a colon or comma in a display name would otherwise add fields. Six fields means a fallback or a
        // proof count is present, written after the name and lobby.
        private static string EncodeEntry(HeldToken t)
        {
            // A proof count alone still needs the six-field form, or Parse would read it back as
            // 0.
            bool hasPrevious = t.Previous.Length > 0 || t.Proven > 0;
            if (!hasPrevious && t.HostName.Length == 0 && t.Lobby.Length == 0) return $"{t.HostSteamId}:{t.Token}";
            string b64n = t.HostName.Length == 0 ? "" : Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(t.HostName));
            // An empty name is written as an empty field so the lobby stays in the fourth
            // position.
            if (!hasPrevious && t.Lobby.Length == 0) return $"{t.HostSteamId}:{t.Token}:{b64n}";
            string b64l = t.Lobby.Length == 0 ? "" : Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(t.Lobby));
            if (!hasPrevious) return $"{t.HostSteamId}:{t.Token}:{b64n}:{b64l}";
            return $"{t.HostSteamId}:{t.Token}:{b64n}:{b64l}:{t.Previous}:{t.Proven}";
        }

        private static string Serialize(Dictionary<string, HeldToken> m)
        {
            return string.Join(",", m.Values.OrderBy(t => t.HostSteamId, StringComparer.Ordinal).Select(EncodeEntry));
        }

        /// <summary>A save and a remove both land here - either one is what the next successful read must apply.</summary>
        private static void Changed(string hostSteamId)
        {
            // Records the entry as it is now, or a remove when it is gone, so only the latest
            // change per host is replayed.
            if (fileUnreadable) heldBack[hostSteamId] = Map.TryGetValue(hostSteamId, out var t) ? t : (HeldToken?)null;
            Persist();
        }

        private static void Persist()
        {
            // While the file cannot be read, a write could overwrite held tokens that are in it - so leave it until a
            // retry reads the file.
            if (fileUnreadable)
            {
                Plugin.Logger.LogWarning($"{file.FilePath} could not be read yet - this change is held in memory and saved once a retry reads the file, so the held tokens in it are not overwritten");
                return;
            }
            // Only write when the serialized set actually changed: a press or a password win-back for a host already in
            // the store must not rewrite the file when there is nothing to change.
            string csv = Serialize(Map);
            // Skipped when unchanged; a failed write leaves lastCsv as it was so the next change
            // tries again.
            if (csv == lastCsv) return;
            if (file.Write(csv)) lastCsv = csv;
        }
    }
}
