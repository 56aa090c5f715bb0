using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SharePermissions.Core;

namespace SharePermissions.Players
{
    /// <summary>
    /// Participants' own copies of moderator tokens that hosts handed them - kept in
    /// <c>SharePermissions.MyModeratorTokens.dat</c>, comma-separated
    /// <c>{hostSteamId}:{hex token}</c> entries (optionally followed by the host's name,
    /// the lobby, an earlier token and how often the newest one was accepted).
    ///
    /// One token per host, not per room. When a host rejects the card it is forgotten.
    /// This is specifically NOT the moderator registry: only the host ever decides access.
    /// </summary>
    internal static class ClientTokenStore
    {
        private static readonly PrivateTextFile file =
            new PrivateTextFile("SharePermissions.MyModeratorTokens.dat");

        // Changes that could not be written while the file was unreadable, key -> value
        // (null = removed). Applied to the next successful read before anything else is
        // written, so a token another writer put in the file in the meantime
        // survives this client's retry.
        private static readonly Dictionary<string, HeldToken?> heldBack = new Dictionary<string, HeldToken?>();
        private static readonly TimeSpan UnreadableRetry = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Null until the first read. The Map getter loads the file on first use, so every member
        /// below sees loaded data.
        /// </summary>
        private static Dictionary<string, HeldToken> map;    // null until the first read
        private static string lastCsv = "";                  // what the file contains; this client is the only writer
        private static bool fileUnreadable;
        private static DateTime nextUnreadableRetryUtc;
        /// <summary>
        /// True only while Load clears the config entry itself, so an InvalidateCache call caused
        /// by that assignment keeps the freshly loaded map.
        /// </summary>
        private static bool suppressReload;

        /// <summary>
        /// Host ids whose accepted proof has already counted in the current room. Cleared by
        /// ResetRoom.
        /// </summary>
        private static readonly HashSet<string> creditedThisRoom = new HashSet<string>();

        /// <summary>
        /// Accepted proofs of the newest token needed before the earlier fallback is dropped. It
        /// also caps Proven, both when read from the file and when credited.
        /// </summary>
        private const int ProvenToRetirePrevious = 2;

        private static Dictionary<string, HeldToken> Map => map ?? (map = Load());

        /// <summary>True while the held-token file exists but cannot be read - entries may be missing until a retry succeeds.</summary>
        internal static bool FileUnreadable => fileUnreadable;

        /// <summary>Saves and removals that have not reached the file yet, because it could not be read when they were made - they are applied to the next successful read.</summary>
        internal static int ChangesHeldBack => heldBack.Count;

        /// <summary>
        /// Makes the next read come from the config file - needed when something outside
        /// this class (a config reload) has changed what it contains.
        /// </summary>
        internal static void InvalidateCache()
        {
            // A config change made by Load itself must not force another read of the map being
            // built.
            if (!suppressReload) map = null;
        }

        /// <summary>
        /// Reads the held-token file into memory now, off the connect path, so no later
        /// room change stalls on disk I/O mid-room.
        /// </summary>
        internal static void LoadNow() { _ = Map; }

        /// <summary>
        /// True when another writer has changed the held-token file since this process
        /// last read or wrote it.
        /// </summary>
        internal static bool EditedOutside()
        {
            // Nothing read yet, so there is nothing to compare against. The first access reads the
            // file anyway.
            if (map == null) return false;
            if (!fileUnreadable) return file.ChangedOutside();

            // Unreadable: retry the read every few seconds.
            if (DateTime.UtcNow < nextUnreadableRetryUtc) return false;
            map = null;      // Map (above) reads it now and tells "unreadable" apart properly
            // Load resets the retry deadline, so a file that is still unreadable is tried again
            // five seconds later.
            _ = Map;
            return false;
        }

        private static Dictionary<string, HeldToken> Load()
        {
            string csv = file.Read();
            // A null read is the only unreadable signal. The retry deadline is set on every load,
            // whether the read worked or not.
            fileUnreadable = csv == null;
            nextUnreadableRetryUtc = DateTime.UtcNow + UnreadableRetry;
            // Parse returns an empty map for null, so an unreadable file starts from no entries
            // and only the held-back changes are laid over it.
            var entries = new Dictionary<string, HeldToken>(Parse(csv));
            lastCsv = csv ?? "";

            // Old builds kept these tokens in the config file; carry them over the first
            // time this build reads one that has some, then clear that entry.
            string config = ModConfig.MyModeratorTokens.Value;
            // An entry already in the file wins over the config entry for the same host.
            int migrated = 0;
            if (!string.IsNullOrWhiteSpace(config))
                foreach (var e in Parse(config))
                    if (!entries.ContainsKey(e.Key)) { entries[e.Key] = e.Value; migrated++; }

            // Changes made while the file could not be read win over what was in it -
            // they are the user's most recent intent.
            int restored = heldBack.Count;
            // A null value is a removal. Any other value replaces the whole entry for that host.
            foreach (var kv in heldBack)
            {
                if (kv.Value != null) entries[kv.Key] = kv.Value.Value;
                else entries.Remove(kv.Key);
            }

            if (csv == null) return entries;   // still unreadable - the next retry starts over from the file
            heldBack.Clear();                  // recorded over whatever the file held at that time, so replaying them later could undo ANOTHER writer's change to the same key

            // Nothing new compared with the file, so there is nothing to write.
            if (migrated == 0 && restored == 0) return entries;

            // File first, config second: if this write fails the entries survive in memory
            // and the config entry is kept for the next try.
            string csvNow = Serialize(entries);
            if (csvNow != lastCsv && !file.Write(csvNow)) return entries;

            lastCsv = csvNow;
            if (restored > 0)
                Plugin.Logger.LogInfo($"{file.FilePath} could be read again - {restored} held-token change(s) made while it could not are now saved");
            if (migrated == 0) return entries;

            // Without this flag, an InvalidateCache triggered by clearing the entry would drop the
            // map Load is about to return.
            suppressReload = true;
            try { ModConfig.MyModeratorTokens.Value = ""; }
            finally { suppressReload = false; }
            Plugin.Logger.LogInfo($"Moved {migrated} held moderator token(s) from the config file into {file.FilePath}");
            return entries;
        }

        /// <summary>Returns the token held for <paramref name="hostSteamId"/>, or null.</summary>
        internal static string Get(string hostSteamId)
        {
            if (string.IsNullOrEmpty(hostSteamId)) return null;
            return Map.TryGetValue(hostSteamId, out var held) ? held.Token : null;
        }

        /// <summary>
        /// Tokens to offer for this host, best first: the newest one held, then the
        /// earlier one kept as a fallback (if any).
        /// </summary>
        internal static List<string> ProofCandidates(string hostSteamId)
        {
            var candidates = new List<string>(2);
            // An empty id or an unknown host gives an empty list, never null.
            if (string.IsNullOrEmpty(hostSteamId) || !Map.TryGetValue(hostSteamId, out var held)) return candidates;
            candidates.Add(held.Token);
            // Never offers the same token twice.
            if (held.Previous.Length > 0 && held.Previous != held.Token) candidates.Add(held.Previous);
            return candidates;
        }

        /// <summary>
        /// This room's host accepted <paramref name="token"/>. Credited at most once per
        /// host per room: once the newest token has been accepted often enough the earlier
        /// fallback is dropped; if the earlier one was accepted instead, it becomes the newest.
        /// </summary>
        internal static void ProofAccepted(string hostSteamId, string token)
        {
            if (string.IsNullOrEmpty(hostSteamId) || string.IsNullOrEmpty(token)) return;
            if (!Map.TryGetValue(hostSteamId, out var held)) return;
            // Marked only after the host is known to hold a card. A second acceptance in the same
            // room adds no credit.
            if (!creditedThisRoom.Add(hostSteamId)) return;

            HeldToken updated;
            if (token == held.Token)
            {
                // Proven 0 becomes 1 and the fallback is kept. 1 becomes 2 and the fallback is
                // dropped. 2 stays 2.
                int proven = Math.Min(held.Proven + 1, ProvenToRetirePrevious);
                string previous = proven >= ProvenToRetirePrevious ? "" : held.Previous;
                // Already at the cap with no fallback, so there is no write.
                if (proven == held.Proven && previous == held.Previous) return;
                if (previous.Length == 0 && held.Previous.Length > 0) Plugin.Logger.LogInfo("Held moderator token: the newest one for this host has been accepted twice - the older fallback is dropped");
                updated = new HeldToken(held.HostSteamId, held.Token, held.HostName, held.Lobby, previous, proven);
            }
            else if (token == held.Previous)
            {
                Plugin.Logger.LogWarning("Held moderator token: this host did not accept the newest token held for it but accepted the earlier one - the earlier one is proven first from now on");
                // The two tokens swap: the accepted earlier one becomes the newest with one proof,
                // and the one the host did not accept stays as the fallback.
                updated = new HeldToken(held.HostSteamId, held.Previous, held.HostName, held.Lobby, held.Token, 1);
            }
            else return;

            Map[hostSteamId] = updated;
            Changed(hostSteamId);
        }

        /// <summary>The local participant left or re-joined a room: per-room host-claim credit starts over.</summary>
        internal static void ResetRoom() => creditedThisRoom.Clear();

        /// <summary>Records <paramref name="token"/> as this participant's token for that host, replacing any one held.</summary>
        internal static void Save(string hostSteamId, string token, string hostName, string lobby)
        {
            // Only hex tokens are stored. Anything else is ignored without a log.
            if (string.IsNullOrEmpty(hostSteamId) || !TokenGenerator.IsHexToken(token)) return;
            string name = SafeLabel(hostName);
            string roomName = SafeLabel(lobby);
            string previous = "";
            int proven = 0;
            if (Map.TryGetValue(hostSteamId, out var held))
            {
                // Empty labels keep the stored ones instead of blanking them.
                if (name.Length == 0) name = held.HostName;
                if (roomName.Length == 0) roomName = held.Lobby;
                if (held.Token == token)
                {
                    // Same token and same labels, so there is no write.
                    if (held.HostName == name && held.Lobby == roomName) return;
                    previous = held.Previous;
                    proven = held.Proven;
                }
                else
                {
                    // An ever-accepted newest token, or one with no fallback, becomes the
                    // fallback. Otherwise the old fallback stays and the unproven newest token is
                    // dropped. For example, {A, fallback B, Proven 0} saved with C gives {C,
                    // fallback B}, while {A, no fallback} gives {C, fallback A}. Proven restarts
                    // at 0.
                    previous = held.Proven > 0 || held.Previous.Length == 0 ? held.Token : held.Previous;
                    // If the host resends the earlier token, it is kept as the newest only, never
                    // as its own fallback.
                    if (previous == token) previous = "";
                    Plugin.Logger.LogInfo(previous.Length > 0
                        ? "A host sent a new moderator token for a host id that already had one - the earlier token is kept as a fallback"
                        : "A host sent a moderator token for a host id that already had one");
                }
            }
            Map[hostSteamId] = new HeldToken(hostSteamId, token, name, roomName, previous, proven);
            Changed(hostSteamId);
        }

        /// <summary>Keeps <paramref name="hostSteamId"/>'s display label and lobby current after a room check or reconnect.</summary>
        internal static void UpdateLabel(string hostSteamId, string hostName, string lobby)
        {
            if (string.IsNullOrEmpty(hostSteamId)) return;
            if (!Map.TryGetValue(hostSteamId, out var held)) return;

            string name = SafeLabel(hostName);
            string roomName = SafeLabel(lobby);
            if (name.Length == 0) name = held.HostName;
            if (roomName.Length == 0) roomName = held.Lobby;
            if (held.HostName == name && held.Lobby == roomName) return;

            Map[hostSteamId] = new HeldToken(hostSteamId, held.Token, name, roomName, held.Previous, held.Proven);
            Changed(hostSteamId);
        }

        /// <summary>Forgets whatever this participant holds for <paramref name="hostSteamId"/>; used when that host rejects the card.</summary>
        internal static void Remove(string hostSteamId)
        {
            if (string.IsNullOrEmpty(hostSteamId)) return;
            if (Map.Remove(hostSteamId)) Changed(hostSteamId);
        }

        /// <summary>Snapshot of every held card for the Moderation "My held tokens" list, sorted by host id; take a new one after the map changes.</summary>
        internal static List<HeldToken> Entries()
        {
            return Map.Values.OrderBy(t => t.HostSteamId, StringComparer.Ordinal).ToList();
        }

        // A host-chosen room name or display name could be abusive or enormous. Bound what
        // is stored and shown: 24 characters is room for a genuinely long host name or a
        // private room's display label, which is all the list uses it for.
        private const int MaxLabelChars = 24;
        private static string SafeLabel(string label)
        {
            // Null is treated as empty.
            string trimmed = (label ?? "").Trim();
            if (trimmed.Length <= MaxLabelChars) return trimmed;
            int cut = MaxLabelChars;
            // If character 24 is the first half of a pair, only 23 are kept.
            if (char.IsHighSurrogate(trimmed[cut - 1])) cut--;   // never split a surrogate pair
            return trimmed.Substring(0, cut);
        }

        private static Dictionary<string, HeldToken> Parse(string csv)
        {
            var dict = new Dictionary<string, HeldToken>();
            if (string.IsNullOrWhiteSpace(csv)) return dict;
            foreach (var entry in csv.Split(','))
            {
                string trimmed = entry.Trim();
                if (trimmed.Length == 0) continue;
                // Labels are Base64 and tokens are hex, and neither alphabet contains ':' or ','.
                // The split therefore cannot cut a field.
                string[] parts = trimmed.Split(':');
                if (parts.Length < 2) continue;   // skip malformed entries rather than failing the card
                string host = parts[0].Trim();
                string hex = parts[1].Trim();
                // The host id must parse as an unsigned 64-bit number.
                if (host.Length == 0 || !ulong.TryParse(host, out _) || !TokenGenerator.IsHexToken(hex)) continue;
                string name = parts.Length > 2 ? SafeLabel(DecodeLabel(parts[2].Trim())) : "";
                string roomName = parts.Length > 3 ? SafeLabel(DecodeLabel(parts[3].Trim())) : "";
                string previous = parts.Length > 4 ? parts[4].Trim() : "";
                // A fallback that is not a hex token, or that equals the newest token, is dropped.
                if (!TokenGenerator.IsHexToken(previous) || previous == hex) previous = "";
                int proven = 0;
                if (parts.Length > 5 && int.TryParse(parts[5].Trim(), out int value))
                    proven = Math.Max(0, Math.Min(value, ProvenToRetirePrevious));
                dict[host] = new HeldToken(host, hex, name, roomName, previous, proven);
            }
            return dict;
        }

        private static string DecodeLabel(string base64)
        {
            if (base64.Length == 0) return "";
            try
            {
                return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64));
            }
            catch { return ""; }   // garbled or truncated name: forget the name, keep the card
        }

        private static string EncodeEntry(HeldToken t)
        {
            // Fields are appended only as far as needed, so short entries stay in the older shape.
            bool hasPrevious = t.Previous.Length > 0 || t.Proven > 0;
            // The shapes are host:token, then host:token:name, then host:token:name:lobby. The
            // full six-field shape is used whenever there is a fallback or any proof, even with
            // empty labels.
            if (!hasPrevious && t.HostName.Length == 0 && t.Lobby.Length == 0) return t.HostSteamId + ":" + t.Token;
            string name = t.HostName.Length == 0
                ? ""
                : Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(t.HostName));
            if (!hasPrevious && t.Lobby.Length == 0) return $"{t.HostSteamId}:{t.Token}:{name}";

            string roomName = t.Lobby.Length == 0
                ? ""
                : Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(t.Lobby));
            if (!hasPrevious) return $"{t.HostSteamId}:{t.Token}:{name}:{roomName}";
            return $"{t.HostSteamId}:{t.Token}:{name}:{roomName}:{t.Previous}:{t.Proven}";
        }
        private static string Serialize(Dictionary<string, HeldToken> m) => string.Join(",", m.Values
            .OrderBy(t => t.HostSteamId, StringComparer.Ordinal)  // keep the file stable for diffs and support logs
            .Select(EncodeEntry));

        private static void Changed(string hostSteamId)
        {
            // The latest state per host wins while the file is unreadable. Removals are stored as
            // null.
            if (fileUnreadable) heldBack[hostSteamId] = Map.TryGetValue(hostSteamId, out var held) ? held : (HeldToken?)null;
            Persist();
        }

        private static void Persist()
        {
            // The file could not be READ (locked, say). Writing the entries that DID load
            // to it would wipe the ones it refused to give us - so changes are held in
            // memory until a read succeeds (ChangesHeldBack).
            if (fileUnreadable)
            {
                Plugin.Logger.LogWarning($"{file.FilePath} could not be read yet - this change is held in memory and saved once a retry reads the file, so the held tokens in it are not overwritten");
                return;
            }

            string csv = Serialize(Map);
            if (csv == lastCsv) return;   // memory already matches what the file holds
            // After a failed write lastCsv keeps the file's content, so the next change retries
            // the whole serialized map.
            if (file.Write(csv)) lastCsv = csv;
        }
    }
}
