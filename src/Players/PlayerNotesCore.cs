/*
 * Keeps a capped collection of short notes about players, plus deletion tombstones, and converts
 * it to and from a colon-delimited wire form and a small JSON document. NotesState holds the
 * notes, the tombstone ids both in insertion order and as a lookup set, and the ids of notes
 * written locally. Incoming items are decoded and sanitized by TryDecode, can be metered by
 * UploadVetting, and are applied through TryAdd or Delete. SeedLocal marks locally authored notes
 * once the local Steam id is known. Those notes are evicted last and are what LocalItems returns
 * for sending in Chunk-sized pieces.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace SharePermissions.Players
{
    /// <summary>
    /// Note record whose Id is 16 lowercase hex characters when it comes from NewId. CreatedUnix is
    /// the time compared against nowUnix. When TryDecode builds a note, its text fields are already
    /// sanitized.
    /// </summary>
    internal readonly struct PlayerNote
    {
        internal readonly string Id;
        internal readonly string TargetSteamId;
        internal readonly string Text;
        internal readonly string AuthorSteamId;
        internal readonly string AuthorName;
        internal readonly string LobbyName;
        internal readonly long CreatedUnix;

        internal PlayerNote(string id, string targetSteamId, string text, string authorSteamId,
            string authorName, string lobbyName, long createdUnix)
        {
            Id = id;
            TargetSteamId = targetSteamId;
            Text = text;
            AuthorSteamId = authorSteamId;
            AuthorName = authorName;
            LobbyName = lobbyName;
            CreatedUnix = createdUnix;
        }
    }

    internal sealed class NotesState
    {
        /// <summary>
        /// Records that LocalIds has been filled from SeedLocal or from a saved "local" array.
        /// SeedLocal does nothing once this is set, and ToJson writes the local array only when it
        /// is set.
        /// </summary>
        internal bool LocalKnown;
        internal readonly List<PlayerNote> Notes = new List<PlayerNote>();
        /// <summary>
        /// TombstoneOrder keeps deleted ids oldest first for trimming and saving, and TombstoneSet
        /// holds the same ids for lookup. Delete keeps the two in step.
        /// </summary>
        internal readonly List<string> TombstoneOrder = new List<string>();
        internal readonly HashSet<string> TombstoneSet = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Ids of notes authored on this machine. TryAdd evicts these last, and LocalItems sends
        /// only these notes.
        /// </summary>
        internal readonly HashSet<string> LocalIds = new HashSet<string>(StringComparer.Ordinal);
    }

    internal sealed class NotedPlayer
    {
        internal readonly string SteamId;
        internal readonly List<PlayerNote> Notes;
        internal NotedPlayer(string steamId, List<PlayerNote> notes) { SteamId = steamId; Notes = notes; }
        /// <summary>
        /// Reads the first note, so it relies on Directory having sorted Notes newest first.
        /// Directory creates a list only when adding a note to it, so the list is never empty.
        /// </summary>
        internal long NewestUnix => Notes[0].CreatedUnix;
    }

    internal static class PlayerNotesCore
    {
        internal const int MaxText = 200;
        internal const int MaxAuthorName = 24;
        internal const int MaxLobbyName = 40;
        internal const int MaxPerTarget = 20;
        internal const int MaxTotal = 2000;
        internal const int MaxTombstones = 2000;
        internal const int ChunkSize = 15;
        internal const string WireMore = "more";
        internal const string WireDone = "done";

        /// <summary>
        /// Stored notes may be dated up to 24 hours ahead of now, but notes arriving through
        /// MergeIncoming may be only 10 minutes ahead.
        /// </summary>
        private const long MaxFutureSkewSeconds = 24L * 60 * 60;
        internal const long MaxWireFutureSkewSeconds = 10L * 60;

        /// <summary>
        /// Turns eight bytes from a cryptographic random generator into two lowercase hex digits
        /// each. The resulting 16-character id passes IsHexId.
        /// </summary>
        internal static string NewId()
        {
            byte[] b = new byte[8];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(b);
            }
            var sb = new StringBuilder(16);
            foreach (byte v in b)
            {
                sb.Append(v.ToString("x2"));
            }
            return sb.ToString();
        }

        internal static string SanitizeText(string raw)
        {
            return Sanitize(raw, MaxText);
        }

        internal static string SanitizeName(string raw, int max)
        {
            return Sanitize(raw, max);
        }

        internal static bool ExceedsMaxText(string raw)
        {
            return StoredLength(raw) > MaxText;
        }

        /// <summary>
        /// Sanitizes with no length cap, so ExceedsMaxText checks the full cleaned length. A
        /// 250-character text is therefore reported as too long instead of being cut to 200.
        /// </summary>
        internal static int StoredLength(string raw)
        {
            return Sanitize(raw, int.MaxValue).Length;
        }

        /// <summary>
        /// Drops control characters, removes each span from '&lt;' to the next '&gt;', and drops
        /// stray '&gt;', '[' and ']'. It then trims and truncates the result, so "hi
        /// &lt;b&gt;there&lt;/b&gt;" becomes "hi there".
        /// </summary>
        private static string Sanitize(string raw, int max)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return "";
            }
            var sb = new StringBuilder(raw.Length);
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (char.IsControl(c))
                {
                    continue;
                }
                if (c == '<')
                {
                    int close = raw.IndexOf('>', i + 1);
                    if (close >= 0) { i = close; continue; }
                    // With no closing '>', the '<' itself is dropped and the rest of the string is
                    // copied with the same filter, then scanning ends, so "a<b" becomes "ab".
                    for (int j = i + 1; j < raw.Length; j++)
                    {
                        char d = raw[j];
                        if (char.IsControl(d) || d == '<' || d == '>' || d == '[' || d == ']') { continue; }
                        sb.Append(d);
                    }
                    break;
                }
                if (c == '>' || c == '[' || c == ']')
                {
                    continue;
                }
                sb.Append(c);
            }
            string t = sb.ToString().Trim();
            if (t.Length <= max)
            {
                return t;
            }
            // If the cut would leave a high surrogate as the last character, one more character is
            // dropped so a surrogate pair is never split.
            int len = max;
            if (char.IsHighSurrogate(t[len - 1]))
            {
                len--;
            }
            return t.Substring(0, len);
        }

        /// <summary>
        /// Accepts exactly 16 characters drawn from digits and lowercase a to f, the shape NewId
        /// produces. Uppercase hex is rejected.
        /// </summary>
        internal static bool IsHexId(string s)
        {
            if (s == null || s.Length != 16)
            {
                return false;
            }
            foreach (char c in s)
            {
                bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f');
                if (!hex)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Matches the 8-4-4-4-12 layout, with dashes at indexes 8, 13, 18 and 23 and hex digits in
        /// either case everywhere else.
        /// </summary>
        internal static bool LooksLikeRoomGuid(string s)
        {
            if (s == null || s.Length != 36)
            {
                return false;
            }
            for (int i = 0; i < s.Length; i++)
            {
                bool dash = i == 8 || i == 13 || i == 18 || i == 23;
                char c = s[i];
                if (dash ? c != '-'
                    : !((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
                {
                    return false;
                }
            }
            return true;
        }

        internal static bool LooksLikeSteamLobbyId(string s)
        {
            // The length bounds come from ChunkSize and MaxPerTarget, so only strings of 15 to 20
            // ASCII digits are accepted.
            if (s == null || s.Length < ChunkSize || s.Length > MaxPerTarget)
            {
                return false;
            }
            foreach (char c in s)
            {
                if (c < '0' || c > '9')
                {
                    return false;
                }
            }
            return true;
        }

        internal static bool LooksLikeOpaqueRoomName(string s)
        {
            return LooksLikeRoomGuid(s) || LooksLikeSteamLobbyId(s);
        }

        internal static bool IsSteamId(string s)
        {
            ulong id;
            return SteamIdText.TryParse(s, out id);
        }

        /// <summary>
        /// Produces seven colon-separated fields. The author name, text and lobby name are stored
        /// as Base64 of their UTF-8 bytes, and the Base64 alphabet has no colon, so free text
        /// cannot add fields.
        /// </summary>
        internal static string Encode(in PlayerNote n)
        {
            return n.Id + ":" + n.TargetSteamId + ":" + n.AuthorSteamId + ":"
                + B64(n.AuthorName) + ":" + B64(n.Text) + ":" + B64(n.LobbyName) + ":" + n.CreatedUnix;
        }

        internal static bool TryDecode(string item, long nowUnix, out PlayerNote note)
        {
            return TryDecode(item, nowUnix, MaxFutureSkewSeconds, out note);
        }

        /// <summary>
        /// Rejects an item that does not split into exactly seven fields, has a malformed id or
        /// Steam id, contains bad Base64, or has a negative timestamp or one more than
        /// maxFutureSkewSeconds past nowUnix. For example, with nowUnix 1000 and a skew of 600, a
        /// timestamp of 1600 passes and 1601 fails.
        /// </summary>
        internal static bool TryDecode(string item, long nowUnix, long maxFutureSkewSeconds, out PlayerNote note)
        {
            note = default(PlayerNote);
            if (string.IsNullOrEmpty(item))
            {
                return false;
            }
            string[] parts = item.Split(':');
            if (parts.Length != 7)
            {
                return false;
            }
            if (!IsHexId(parts[0]) || !SteamIdText.IsWellFormed(parts[1]) || !IsSteamId(parts[2]))
            {
                return false;
            }
            string authorName, text, lobbyName;
            if (!TryB64(parts[3], out authorName) || !TryB64(parts[4], out text) || !TryB64(parts[5], out lobbyName))
            {
                return false;
            }
            long created;
            if (!long.TryParse(parts[6], out created) || created < 0 || created > nowUnix + maxFutureSkewSeconds)
            {
                return false;
            }
            // Text is sanitized after decoding, and a note whose text sanitizes to nothing is
            // rejected. Names are only cleaned and truncated, never rejected.
            text = SanitizeText(text);
            if (text.Length == 0)
            {
                return false;
            }
            note = new PlayerNote(parts[0], parts[1], text, parts[2],
                SanitizeName(authorName, MaxAuthorName), SanitizeName(lobbyName, MaxLobbyName), created);
            return true;
        }

        internal static bool TryAdd(NotesState state, in PlayerNote candidate, out string reason)
        {
            return TryAdd(state, in candidate, false, out reason);
        }

        /// <summary>
        /// Checks run in this order: a tombstoned id gives "deleted", an id already held gives
        /// "duplicate", and a target that already has 20 notes gives "target-full". The total cap
        /// is applied only after these, and reason stays empty on success.
        /// </summary>
        internal static bool TryAdd(NotesState state, in PlayerNote candidate, bool writtenHere, out string reason)
        {
            reason = "";
            if (state.TombstoneSet.Contains(candidate.Id))
            {
                reason = "deleted";
                return false;
            }
            foreach (PlayerNote held in state.Notes)
            {
                if (held.Id == candidate.Id)
                {
                    reason = "duplicate";
                    return false;
                }
            }
            int perTarget = 0;
            foreach (PlayerNote held in state.Notes)
            {
                if (held.TargetSteamId == candidate.TargetSteamId)
                {
                    perTarget++;
                }
            }
            if (perTarget >= MaxPerTarget)
            {
                reason = "target-full";
                return false;
            }
            // At 2000 notes, one note is evicted to make room, preferring the oldest note that is
            // not local. If every held note is local, a remote candidate is refused as "full",
            // while a local write evicts the oldest local note instead.
            if (state.Notes.Count >= MaxTotal)
            {
                int oldest = OldestIndex(state, true);
                if (oldest < 0)
                {
                    if (!writtenHere)
                    {
                        reason = "full";
                        return false;
                    }
                    oldest = OldestIndex(state, false);
                }
                // A remote note older than the eviction candidate is refused, so a full store
                // keeps its newest notes. Local writes skip this check.
                if (!writtenHere && IsOlder(in candidate, state.Notes[oldest]))
                {
                    reason = "too-old";
                    return false;
                }
                state.LocalIds.Remove(state.Notes[oldest].Id);
                state.Notes.RemoveAt(oldest);
            }
            state.Notes.Add(candidate);
            if (writtenHere)
            {
                state.LocalIds.Add(candidate.Id);
            }
            return true;
        }

        /// <summary>
        /// Returns -1 only when no note qualifies, which can happen only when skipLocal is set and
        /// every note is local.
        /// </summary>
        private static int OldestIndex(NotesState state, bool skipLocal)
        {
            int index = -1;
            for (int i = 0; i < state.Notes.Count; i++)
            {
                if (skipLocal && state.LocalIds.Contains(state.Notes[i].Id))
                {
                    continue;
                }
                if (index < 0 || IsOlder(state.Notes[i], state.Notes[index]))
                {
                    index = i;
                }
            }
            return index;
        }

        /// <summary>
        /// Compares by CreatedUnix, and breaks ties with an ordinal comparison of ids, so two notes
        /// with different ids never compare as equal.
        /// </summary>
        private static bool IsOlder(in PlayerNote a, in PlayerNote b)
        {
            return a.CreatedUnix < b.CreatedUnix
                || (a.CreatedUnix == b.CreatedUnix && string.CompareOrdinal(a.Id, b.Id) < 0);
        }

        internal static bool IsAuthoredBy(in PlayerNote note, string identity)
        {
            return !string.IsNullOrEmpty(identity) && note.AuthorSteamId == identity;
        }

        /// <summary>
        /// Meters one upload: noteAllowance limits new notes and allowance limits tombstones, and a
        /// negative limit is treated as zero. The counters record what was applied or refused.
        /// </summary>
        internal sealed class UploadVetting
        {
            internal readonly string Identity;
            int allowance;
            int noteAllowance;
            internal int Applied { get; private set; }
            internal int RefusedForeign { get; private set; }
            internal int RefusedOverAllowance { get; private set; }
            internal int NotesApplied { get; private set; }
            internal int NotesRefusedOverAllowance { get; private set; }

            internal UploadVetting(string identity, int allowance, int noteAllowance)
            {
                Identity = identity ?? "";
                this.allowance = Math.Max(0, allowance);
                this.noteAllowance = Math.Max(0, noteAllowance);
            }

            /// <summary>
            /// Only checks the remaining allowance. ChargeNote uses it up after the note is
            /// actually added, so a note that TryAdd rejects costs nothing.
            /// </summary>
            internal bool MayAddNote()
            {
                if (noteAllowance <= 0)
                {
                    NotesRefusedOverAllowance++;
                    return false;
                }
                return true;
            }

            internal void ChargeNote()
            {
                noteAllowance--;
                NotesApplied++;
            }

            /// <summary>
            /// A tombstone for a held note is refused unless Identity wrote that note. A tombstone
            /// for an id that is not held passes the author check. Either way, an admitted
            /// tombstone uses one unit of allowance, so with an allowance of 2 the third one is
            /// refused.
            /// </summary>
            internal bool Admit(NotesState state, string id)
            {
                foreach (PlayerNote held in state.Notes)
                {
                    if (held.Id != id)
                    {
                        continue;
                    }
                    if (!IsAuthoredBy(held, Identity))
                    {
                        RefusedForeign++;
                        return false;
                    }
                    break;
                }
                if (allowance <= 0)
                {
                    RefusedOverAllowance++;
                    return false;
                }
                allowance--;
                Applied++;
                return true;
            }
        }

        /// <summary>
        /// Items containing ':' are decoded as notes with the 10-minute skew. Other items count as
        /// tombstones only when they are 16-character hex ids, and anything else is ignored.
        /// Additions are appended to the caller's lists, and the return value reports whether
        /// anything changed.
        /// </summary>
        internal static bool MergeIncoming(NotesState state, IEnumerable<string> items, long nowUnix,
            UploadVetting vetting, List<PlayerNote> addedNotes, List<string> addedTombstones)
        {
            bool changed = false;
            foreach (string item in items)
            {
                if (string.IsNullOrEmpty(item))
                {
                    continue;
                }
                if (item.IndexOf(':') >= 0)
                {
                    PlayerNote note;
                    string ignored;
                    if (TryDecode(item, nowUnix, MaxWireFutureSkewSeconds, out note)
                        && (vetting == null || IsHeld(state, note.Id) || vetting.MayAddNote())
                        && TryAdd(state, in note, out ignored))
                    {
                        if (vetting != null)
                        {
                            vetting.ChargeNote();
                        }
                        addedNotes.Add(note);
                        changed = true;
                    }
                }
                else if (IsHexId(item))
                {
                    // Known tombstones are skipped before vetting, so a repeated tombstone uses no
                    // allowance.
                    if (state.TombstoneSet.Contains(item))
                    {
                        continue;
                    }
                    if (vetting != null && !vetting.Admit(state, item))
                    {
                        continue;
                    }
                    Delete(state, item);
                    addedTombstones.Add(item);
                    changed = true;
                }
            }
            return changed;
        }

        private static bool IsHeld(NotesState state, string id)
        {
            foreach (PlayerNote note in state.Notes)
            {
                if (note.Id == id)
                {
                    return true;
                }
            }
            return false;
        }

        internal static bool SeedLocal(NotesState state, string localSteamId)
        {
            if (state.LocalKnown || !SteamIdText.IsWellFormed(localSteamId))
            {
                return false;
            }
            foreach (PlayerNote note in state.Notes)
            {
                if (note.AuthorSteamId == localSteamId)
                {
                    state.LocalIds.Add(note.Id);
                }
            }
            state.LocalKnown = true;
            return true;
        }

        internal static List<string> LocalItems(NotesState state)
        {
            var items = new List<string>();
            foreach (PlayerNote note in state.Notes)
            {
                if (state.LocalIds.Contains(note.Id))
                {
                    items.Add(Encode(in note));
                }
            }
            items.AddRange(state.TombstoneOrder);
            return items;
        }

        /// <summary>
        /// Removes every held copy of the id and its local mark, even when the tombstone is already
        /// known. New tombstones are appended, and beyond 2000 the oldest are dropped, after which
        /// TryAdd no longer refuses that id as deleted.
        /// </summary>
        internal static void Delete(NotesState state, string id)
        {
            for (int i = state.Notes.Count - 1; i >= 0; i--)
            {
                if (state.Notes[i].Id == id)
                {
                    state.Notes.RemoveAt(i);
                }
            }
            state.LocalIds.Remove(id);
            if (!state.TombstoneSet.Add(id))
            {
                return;
            }
            state.TombstoneOrder.Add(id);
            while (state.TombstoneOrder.Count > MaxTombstones)
            {
                state.TombstoneSet.Remove(state.TombstoneOrder[0]);
                state.TombstoneOrder.RemoveAt(0);
            }
        }

        internal static int CountFor(NotesState state, string steamId)
        {
            if (string.IsNullOrEmpty(steamId))
            {
                return 0;
            }
            int count = 0;
            foreach (PlayerNote note in state.Notes)
            {
                if (note.TargetSteamId == steamId)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Returns the target's notes newest first. A null or empty id gives an empty list.
        /// </summary>
        internal static List<PlayerNote> For(NotesState state, string steamId)
        {
            var list = new List<PlayerNote>();
            if (string.IsNullOrEmpty(steamId))
            {
                return list;
            }
            foreach (PlayerNote note in state.Notes)
            {
                if (note.TargetSteamId == steamId)
                {
                    list.Add(note);
                }
            }
            list.Sort(NewestFirst);
            return list;
        }

        /// <summary>
        /// Groups notes by target, skipping notes with no target, and sorts each group newest
        /// first. Players are then ordered by their newest note, latest first, with ties broken by
        /// ordinal Steam id.
        /// </summary>
        internal static List<NotedPlayer> Directory(IReadOnlyList<PlayerNote> notes)
        {
            var map = new Dictionary<string, List<PlayerNote>>(StringComparer.Ordinal);
            foreach (PlayerNote note in notes)
            {
                if (string.IsNullOrEmpty(note.TargetSteamId))
                {
                    continue;
                }
                List<PlayerNote> list;
                if (!map.TryGetValue(note.TargetSteamId, out list))
                {
                    map[note.TargetSteamId] = list = new List<PlayerNote>();
                }
                list.Add(note);
            }
            var people = new List<NotedPlayer>(map.Count);
            foreach (KeyValuePair<string, List<PlayerNote>> kv in map)
            {
                kv.Value.Sort(NewestFirst);
                people.Add(new NotedPlayer(kv.Key, kv.Value));
            }
            people.Sort((a, b) =>
            {
                int byNewest = b.NewestUnix.CompareTo(a.NewestUnix);
                return byNewest != 0 ? byNewest : string.CompareOrdinal(a.SteamId, b.SteamId);
            });
            return people;
        }

        /// <summary>
        /// An empty or blank query matches every player. Otherwise it does a case-insensitive
        /// substring search over the name, the Steam id, and each note's text and author name.
        /// </summary>
        internal static bool Matches(NotedPlayer player, string name, string query)
        {
            string q = (query ?? "").Trim();
            if (q.Length == 0)
            {
                return true;
            }
            if (Contains(name, q) || Contains(player.SteamId, q))
            {
                return true;
            }
            foreach (PlayerNote note in player.Notes)
            {
                if (Contains(note.Text, q) || Contains(note.AuthorName, q))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool Contains(string text, string q)
        {
            return !string.IsNullOrEmpty(text) && text.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Sorts by CreatedUnix, latest first, and breaks ties by descending ordinal id, which is
        /// the reverse of IsOlder.
        /// </summary>
        private static int NewestFirst(PlayerNote a, PlayerNote b)
        {
            int byTime = b.CreatedUnix.CompareTo(a.CreatedUnix);
            return byTime != 0 ? byTime : string.CompareOrdinal(b.Id, a.Id);
        }

        /// <summary>
        /// Writes the JSON by hand without escaping, so any encoded note that contains a quote or
        /// backslash is left out. Tombstones are written as stored, and the "local" array is
        /// included only when LocalKnown is set.
        /// </summary>
        internal static string ToJson(NotesState state)
        {
            var sb = new StringBuilder(64 + state.Notes.Count * 96);
            sb.Append("{\"v\":1,\"notes\":[");
            bool first = true;
            foreach (PlayerNote note in state.Notes)
            {
                string enc = Encode(in note);
                if (enc.IndexOf('"') >= 0 || enc.IndexOf('\\') >= 0)
                {
                    continue;
                }
                if (!first)
                {
                    sb.Append(',');
                }
                first = false;
                sb.Append('"').Append(enc).Append('"');
            }
            sb.Append("],\"tombstones\":[");
            first = true;
            foreach (string id in state.TombstoneOrder)
            {
                if (!first)
                {
                    sb.Append(',');
                }
                first = false;
                sb.Append('"').Append(id).Append('"');
            }
            sb.Append(']');
            if (state.LocalKnown)
            {
                sb.Append(",\"local\":[");
                first = true;
                foreach (PlayerNote note in state.Notes)
                {
                    if (!state.LocalIds.Contains(note.Id))
                    {
                        continue;
                    }
                    if (!first)
                    {
                        sb.Append(',');
                    }
                    first = false;
                    sb.Append('"').Append(note.Id).Append('"');
                }
                sb.Append(']');
            }
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Fails if either the "notes" or "tombstones" array is missing. Notes are added as remote
        /// notes with the 24-hour skew, then tombstones are applied, which also removes any loaded
        /// note with a matching id.
        /// </summary>
        internal static bool TryParseJson(string json, long nowUnix, out NotesState state)
        {
            state = new NotesState();
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }
            List<string> noteItems;
            if (!TryExtractArray(json, "\"notes\"", out noteItems))
            {
                return false;
            }
            List<string> tombs;
            if (!TryExtractArray(json, "\"tombstones\"", out tombs))
            {
                return false;
            }
            for (int i = 0; i < noteItems.Count; i++)
            {
                PlayerNote note;
                if (TryDecode(noteItems[i], nowUnix, out note))
                {
                    string ignored;
                    TryAdd(state, in note, out ignored);
                }
            }
            for (int i = 0; i < tombs.Count; i++)
            {
                if (IsHexId(tombs[i]))
                {
                    Delete(state, tombs[i]);
                }
            }
            // The "local" key is optional, but if it is present and cannot be read, the whole load
            // fails. Only ids of notes that survived loading are marked local.
            if (json.IndexOf("\"local\"", StringComparison.Ordinal) >= 0)
            {
                List<string> localItems;
                if (!TryExtractArray(json, "\"local\"", out localItems))
                {
                    return false;
                }
                state.LocalKnown = true;
                var have = new HashSet<string>(StringComparer.Ordinal);
                foreach (PlayerNote note in state.Notes)
                {
                    have.Add(note.Id);
                }
                for (int i = 0; i < localItems.Count; i++)
                {
                    if (IsHexId(localItems[i]) && have.Contains(localItems[i]))
                    {
                        state.LocalIds.Add(localItems[i]);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// A minimal reader: it takes the first occurrence of key, the first '[' after it and the
        /// first ']' after that, and collects each quoted string in between. Nested arrays are not
        /// handled, and any backslash fails the read.
        /// </summary>
        private static bool TryExtractArray(string json, string key, out List<string> items)
        {
            items = new List<string>();
            int k = json.IndexOf(key, StringComparison.Ordinal);
            if (k < 0)
            {
                return false;
            }
            int open = json.IndexOf('[', k);
            int close = open < 0 ? -1 : json.IndexOf(']', open);
            if (open < 0 || close < 0)
            {
                return false;
            }
            int pos = open + 1;
            while (pos < close)
            {
                int q1 = json.IndexOf('"', pos);
                // Running out of quotes inside the brackets ends the scan normally, but a string
                // with no closing quote fails.
                if (q1 < 0 || q1 >= close)
                {
                    break;
                }
                int q2 = json.IndexOf('"', q1 + 1);
                if (q2 < 0 || q2 > close)
                {
                    return false;
                }
                string v = json.Substring(q1 + 1, q2 - q1 - 1);
                if (v.IndexOf('\\') >= 0)
                {
                    return false;
                }
                items.Add(v);
                pos = q2 + 1;
            }
            return true;
        }

        /// <summary>
        /// Splits the list into consecutive runs of size items, with a shorter last run. For
        /// example, 32 items with size 15 give runs of 15, 15 and 2, and an empty list gives no
        /// runs.
        /// </summary>
        internal static List<List<string>> Chunk(List<string> items, int size)
        {
            var lists = new List<List<string>>();
            for (int i = 0; i < items.Count; i += size)
            {
                lists.Add(items.GetRange(i, Math.Min(size, items.Count - i)));
            }
            return lists;
        }

        private static string B64(string s)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? ""));
        }

        /// <summary>
        /// Bad Base64 raises FormatException, which is turned into false. Invalid UTF-8 bytes are
        /// decoded by Encoding.UTF8 into replacement characters instead of failing.
        /// </summary>
        private static bool TryB64(string s, out string decoded)
        {
            decoded = "";
            try
            {
                decoded = Encoding.UTF8.GetString(Convert.FromBase64String(s));
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
