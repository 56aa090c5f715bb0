using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SharePermissions.Players
{
    /// <summary>
    /// The roster's pure core: the wire format, the parse, the line shapes.
    /// No Unity, no config entries, no clock: a whole file parses leniently.
    /// Log-on traffic creates roster entries, so the map is evicted to
    /// MaxEntries rather than rejected.
    /// </summary>
    internal static class RecentPlayersCore
    {
        /// <summary>
        /// Evict only removes unstarred records, so more than MaxEntries starred records keep the
        /// map above this cap.
        /// </summary>
        internal const int MaxEntries = 300;
        internal const int MaxName = 32;
        internal const int MaxLobby = 40;
        internal const int MaxNames = 5;

        /// <summary>Longest look text accepted per field.</summary>
        internal const int MaxLook = 200;

        /// <summary>
        /// Marks a Look field that holds a whole owned model (the whole-char
        /// pick's Steam identity) instead of slot shares; only that owner
        /// applies it, everyone else sees the stand-in slots.
        /// </summary>
        internal const string WholePrefix = "whole:";

        /// <summary>
        /// Upper bound for every counter: a hostile file must not pin a count
        /// at int.MaxValue.
        /// </summary>
        const int MaxCount = 1_000_000;

        /// <summary>Quiet window after the last change before a save runs.</summary>
        internal const float SaveQuietSeconds = 1f;

        /// <summary>Longest a changed record may sit unsaved.</summary>
        internal const float SaveMaxDelaySeconds = 10f;

        /// <summary>Back-off when the file could not be written.</summary>
        internal const float SaveRetrySeconds = 5f;

        /// <summary>The Look field text of one shape.</summary>
        internal static string LookToText(HeadLook look) =>
            look.IsWhole ? WholePrefix + look.Key : AvatarSlotsCore.ToConfig(look);

        /// <summary>Parses a Look field back; every failure is a stock head.</summary>
        internal static HeadLook LookFromText(string text)
        {
            // Null and empty both read as a stock head, never as a failure.
            if (string.IsNullOrEmpty(text))
            {
                return HeadLook.Stock;
            }
            // The prefix test is ordinal. Anything without the prefix goes through the slot
            // parser.
            return text.StartsWith(WholePrefix, StringComparison.Ordinal)
                ? HeadLook.Whole(text[WholePrefix.Length..])
                : AvatarSlotsCore.ParseConfig(text);
        }

        /// <summary>
        /// Reads the file's text into its entries keyed by SteamId: only
        /// well-formed lines, every string decoded and capped, counters
        /// clamped, a duplicate SteamId's later line winning. Older files
        /// parse as before (missing fields stay default).
        /// </summary>
        internal static Dictionary<string, RecentPlayer> Parse(string text)
        {
            // Ordinal keys, so two SteamIds match only on the exact same text.
            Dictionary<string, RecentPlayer> parsed = new(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(text))
            {
                return parsed;
            }

            // Base64 never contains ',', '|' or '.', so encoded names and lobbies can never break
            // the line, field or name separators.
            foreach (string raw in text.Split(','))
            {
                RecentPlayer entry = ParseEntry(raw.Trim());
                if (entry != null)
                {
                    // A later line with the same SteamId replaces the earlier one.
                    parsed[entry.SteamId] = entry;
                }
            }
            return parsed;
        }

        /// <summary>Parses one line; null for anything malformed.</summary>
        static RecentPlayer ParseEntry(string entry)
        {
            // Empty pieces, such as those from a trailing or doubled ',', and '#' lines are
            // skipped.
            if (entry.Length == 0 || entry[0] == '#')
            {
                return null;
            }
            string[] parts = entry.Split('|');
            // Fields 0 to 8 are required. Fields 9 and up are optional, so shorter lines from
            // older files still load.
            if (parts.Length < 9)
            {
                return null;
            }
            // A SteamId of zero drops the line.
            if (!SteamIdText.TryParse(parts[0], out ulong steamId) || steamId == 0)
            {
                return null;
            }
            // Any bad number drops the whole line. Counters clamp rather than fail: "5000000"
            // reads as 1000000.
            if (!TryLong(parts[2], out long first) || !TryLong(parts[3], out long last)
                || !TryCount(parts[4], out int sessions) || !TryCount(parts[5], out int minutes)
                || !TryCount(parts[6], out int hosted))
            {
                return null;
            }
            string name = Decode(parts[1]);
            string lobby = Decode(parts[7]);
            // Invalid base64 drops the line. An empty field decodes to "" and is kept.
            if (name == null || lobby == null)
            {
                return null;
            }
            // A last-seen time before the first-seen time is pulled up to the first-seen time.
            if (last < first)
            {
                last = first;
            }
            // Name and lobby are capped after decoding. Any 's' in field 8 marks the record as
            // starred.
            RecentPlayer loaded = new()
            {
                SteamId = steamId.ToString(CultureInfo.InvariantCulture),
                Name = Cap(name, MaxName),
                FirstUnix = first,
                LastUnix = last,
                Sessions = sessions,
                Minutes = minutes,
                Hosted = hosted,
                Lobby = Cap(lobby, MaxLobby),
                Starred = parts[8].IndexOf('s', StringComparison.Ordinal) >= 0
            };
            // Each optional field is read only when the line reaches it, so missing fields keep
            // the record's defaults.
            if (parts.Length > 9)
            {
                loaded.Look = DecodeLook(parts[9]);
            }
            if (parts.Length > 10)
            {
                loaded.BuiltLook = DecodeLook(parts[10]);
            }
            if (parts.Length > 11)
            {
                // A colour that does not normalize is stored as "" rather than kept raw.
                loaded.TopHex = NameColorsCore.NormalizeHex(parts[11]) ?? "";
            }
            if (parts.Length > 12)
            {
                loaded.BottomHex = NameColorsCore.NormalizeHex(parts[12]) ?? "";
            }
            if (parts.Length > 13)
            {
                loaded.NameHex = NameColorsCore.NormalizeHex(parts[13]) ?? "";
            }
            if (parts.Length > 14)
            {
                loaded.Names = DecodeNames(parts[14]);
            }
            if (parts.Length > 15)
            {
                ParseState(parts[15], loaded);
            }
            return loaded;
        }

        /// <summary>A Look field decodes like a name, over-long reads as stock.</summary>
        static string DecodeLook(string b64)
        {
            string look = Decode(b64);
            // An over-long look is discarded entirely rather than cut, since a truncated look text
            // would not be a valid look.
            return look == null || look.Length > MaxLook ? "" : look;
        }

        /// <summary>
        /// Last name first, base64 joined by '.', trimmed, capped, deduped
        /// ordinally, at most MaxNames. Returns an empty list if any part is
        /// not valid base64.
        /// </summary>
        static List<string> DecodeNames(string field)
        {
            List<string> names = new();
            if (field.Length == 0)
            {
                return names;
            }
            foreach (string raw in field.Split('.'))
            {
                string decoded = Decode(raw);
                if (decoded == null)
                {
                    // One invalid part discards the whole name list, not just that one name.
                    return new List<string>();
                }
                decoded = Cap(decoded.Trim(), MaxName);
                // Blank names, repeats and anything past MaxNames are skipped. The first
                // occurrence keeps its position.
                if (decoded.Length > 0 && !names.Contains(decoded, StringComparer.Ordinal) && names.Count < MaxNames)
                {
                    names.Add(decoded);
                }
            }
            return names;
        }

        /// <summary>Field 15's readable states: the literal d, H/M, or nothing.</summary>
        static void ParseState(string field, RecentPlayer rec)
        {
            // Only the exact text "d" means dead.
            if (field == "d")
            {
                rec.Died = true;
                return;
            }
            // Only a well-formed H/M reads.
            int split = field.IndexOf('/');
            // A missing '/' or an empty health half, as in "/100", leaves the state untouched.
            if (split <= 0)
            {
                return;
            }
            // Both halves must parse or neither is applied. "50/" fails because the empty half
            // does not parse.
            if (TryCount(field[..split], out int health) && TryCount(field[(split + 1)..], out int healthMax))
            {
                rec.Health = health;
                rec.HealthMax = healthMax;
            }
        }

        /// <summary>
        /// The file's text: one '|'-joined line per well-formed SteamId,
        /// SteamId-ordered, lines joined by ','; strings as UTF-8 base64.
        /// </summary>
        internal static string Serialize(IEnumerable<RecentPlayer> players) =>
            string.Join(
                ",",
                players
                    .Where(p => SteamIdText.IsWellFormed(p.SteamId))
                    .OrderBy(p => p.SteamId, StringComparer.Ordinal)
                    .Select(p => string.Join("|", new[]
                        {
                            p.SteamId,
                            Encode(Cap(p.Name, MaxName)),
                            p.FirstUnix.ToString(CultureInfo.InvariantCulture),
                            p.LastUnix.ToString(CultureInfo.InvariantCulture),
                            p.Sessions.ToString(CultureInfo.InvariantCulture),
                            p.Minutes.ToString(CultureInfo.InvariantCulture),
                            p.Hosted.ToString(CultureInfo.InvariantCulture),
                            Encode(Cap(p.Lobby, MaxLobby)),
                            p.Starred ? "s" : "",
                            Encode(p.Look),
                            Encode(p.BuiltLook),
                            p.TopHex,
                            p.BottomHex,
                            p.NameHex,
                            string.Join(".", p.Names.Take(MaxNames).Select(Encode)),
                            // A dead player writes d, a known reading H/M, else nothing.
                            p.Died ? "d" : p.Health >= 0
                                ? p.Health.ToString(CultureInfo.InvariantCulture)
                                    + "/" + p.HealthMax.ToString(CultureInfo.InvariantCulture)
                                : ""
                        })));

        /// <summary>
        /// Refreshes one player's record with what this player just saw and
        /// returns it. A map full of new SteamIds evicts the least-recently-seen
        /// unstarred records, so broadcasts from fabricated ids cannot grow
        /// the file without bound.
        /// </summary>
        internal static RecentPlayer NoteSeen(
            Dictionary<string, RecentPlayer> map,
            string steamId,
            string name,
            string lobby,
            long nowUnix,
            bool newSession,
            bool hosting)
        {
            // A new record starts its first-seen time at this sighting.
            if (!map.TryGetValue(steamId, out RecentPlayer rec))
            {
                rec = new RecentPlayer { SteamId = steamId, FirstUnix = nowUnix };
                map[steamId] = rec;
            }

            // A blank name keeps the previous one instead of wiping it.
            string shaped = Cap((name ?? "").Trim(), MaxName);
            if (shaped.Length > 0)
            {
                rec.Name = shaped;
                // The current name also moves to the front of the name history.
                NoteName(rec, shaped);
            }
            string lob = Cap((lobby ?? "").Trim(), MaxLobby);
            if (lob.Length > 0)
            {
                rec.Lobby = lob;
            }
            // Last-seen only moves forward, so a clock stepping back never ages a record.
            if (nowUnix > rec.LastUnix)
            {
                rec.LastUnix = nowUnix;
            }
            // A zero or future first-seen time is pulled back to now.
            if (rec.FirstUnix == 0 || rec.FirstUnix > nowUnix)
            {
                rec.FirstUnix = nowUnix;
            }
            // Hosting is counted only on a new session, so sessions always stay at or above
            // hosted, short of the shared saturation.
            if (newSession)
            {
                rec.Sessions = Bump(rec.Sessions);
                if (hosting)
                {
                    rec.Hosted = Bump(rec.Hosted);
                }
            }
            // Passing this id sorts it last among eviction victims. It is removed only if every
            // other unstarred record is gone and the map still exceeds MaxEntries.
            Evict(map, MaxEntries, steamId);
            return rec;
        }

        /// <summary>
        /// Records a name as this player's newest: front of the memory,
        /// trimmed, capped at MaxNames. Returns whether anything changed.
        /// </summary>
        internal static bool NoteName(RecentPlayer p, string name)
        {
            // Same shaping as NoteSeen, so direct callers get the same trim and cap.
            string shaped = Cap((name ?? "").Trim(), MaxName);
            if (shaped.Length == 0)
            {
                return false;
            }
            int existing = p.Names.FindIndex(x => string.Equals(x, shaped, StringComparison.Ordinal));
            // A name that is already newest reports no change.
            if (existing == 0)
            {
                return false;
            }
            // A known name is moved to the front, not duplicated.
            if (existing > 0)
            {
                p.Names.RemoveAt(existing);
            }
            p.Names.Insert(0, shaped);
            // Only the oldest names fall off. A sixth distinct name drops the last one.
            if (p.Names.Count > MaxNames)
            {
                p.Names.RemoveRange(MaxNames, p.Names.Count - MaxNames);
            }
            return true;
        }

        /// <summary>Records a player's wire appearance; null keeps the field.</summary>
        internal static bool NoteLooks(RecentPlayer p, string look, string built,
            string topHex, string bottomHex, string nameHex)
        {
            // '|=' rather than '||' so every field is applied even after an earlier one changed.
            bool changed = false;
            changed |= SetLook(ref p.Look, look);
            changed |= SetLook(ref p.BuiltLook, built);
            changed |= SetHex(ref p.TopHex, topHex);
            changed |= SetHex(ref p.BottomHex, bottomHex);
            changed |= SetHex(ref p.NameHex, nameHex);
            return changed;
        }

        static bool SetLook(ref string field, string value)
        {
            // Null keeps the field. An over-long value is ignored rather than truncated, matching
            // what DecodeLook would read back.
            if (value == null || value.Length > MaxLook || string.Equals(field, value, StringComparison.Ordinal))
            {
                return false;
            }
            field = value;
            return true;
        }

        static bool SetHex(ref string field, string value)
        {
            // A value that does not normalize keeps the old colour. The comparison runs on the
            // normalized text.
            string hex = NameColorsCore.NormalizeHex(value);
            if (hex == null || field == hex)
            {
                return false;
            }
            field = hex;
            return true;
        }

        /// <summary>
        /// A player's last readable state: a set of vitals clears the death,
        /// a negative health reading is no reading, and only a changed state
        /// counts as a change. Returns whether anything changed.
        /// </summary>
        internal static bool NoteState(RecentPlayer p, int health, int max, bool died)
        {
            if (died)
            {
                // A repeated death report is not a change.
                if (p.Died && p.Health == -1)
                {
                    return false;
                }
                p.Died = true;
                // Health -1 marks "no reading". The repeat check above relies on it.
                p.Health = -1;
                return true;
            }
            // A negative reading changes nothing, including a recorded death.
            if (health < 0)
            {
                return false;
            }
            // A living reading after a death always counts as a change and clears Died.
            if (!p.Died && p.Health == health && p.HealthMax == max)
            {
                return false;
            }
            p.Health = health;
            p.HealthMax = max;
            p.Died = false;
            return true;
        }

        /// <summary>
        /// Whether this arrival opens a session: once per room per identity,
        /// and always for an identity the map does not know yet.
        /// </summary>
        internal static bool CountsSession(
            HashSet<string> countedThisRoom, Dictionary<string, RecentPlayer> map, string steamId)
        {
            // An id already counted this room still opens a new session if eviction has dropped it
            // from the map.
            return countedThisRoom.Add(steamId) | !map.ContainsKey(steamId);
        }

        /// <summary>
        /// The save decision: immediate path, back-off, quiet window, delay
        /// cap. A failed save must not re-run every tick, and a burst of
        /// joins must coalesce into one write rather than one per arrival.
        /// </summary>
        internal static bool SaveDue(bool immediate, float now, float lastChange, float pendingSince, float retryNotBefore)
        {
            // Immediate saves ignore the retry back-off.
            if (immediate)
            {
                return true;
            }
            // After a failed write nothing else is due until the back-off ends.
            if (now < retryNotBefore)
            {
                return false;
            }
            // Times are in seconds. Changes every 0.5 s never leave a 1 s quiet gap, so the 10 s
            // cap forces the write.
            return (now - lastChange) >= SaveQuietSeconds || (now - pendingSince) >= SaveMaxDelaySeconds;
        }

        /// <summary>
        /// Adds one minute to a known player, capped at what a file's clamp
        /// would accept anyway, and refreshes LastUnix to the wall clock.
        /// </summary>
        internal static bool AddMinute(Dictionary<string, RecentPlayer> map, string steamId, long nowUnix)
        {
            // Unknown ids are ignored. Minutes never create a record.
            if (!map.TryGetValue(steamId, out RecentPlayer rec))
            {
                return false;
            }
            // Saturates at MaxCount like the parse clamp, so a saved value reloads unchanged.
            rec.Minutes = Bump(rec.Minutes);
            if (nowUnix > rec.LastUnix)
            {
                rec.LastUnix = nowUnix;
            }
            return true;
        }

        /// <summary>
        /// Drops least-recently-seen unstarred records until the map fits.
        /// </summary>
        internal static void Evict(Dictionary<string, RecentPlayer> map, int max, string keep = null)
        {
            // Starred records are never candidates. Victims are snapshotted with ToList first,
            // since removing from a Dictionary while enumerating its values throws.
            if (map.Count <= max)
            {
                return;
            }
            // Same-second ties need a total order: Ordinal keeps the eviction's
            // victim list identical on every machine running this core.
            foreach (string steamId in map.Values
                .Where(p => !p.Starred)
                .OrderBy(p => p.SteamId == keep ? 1 : 0)
                .ThenBy(p => p.LastUnix)
                .ThenBy(p => p.SteamId, StringComparer.Ordinal)
                .Select(p => p.SteamId)
                .ToList())
            {
                // Stops as soon as the map fits, so only the oldest surplus goes.
                if (map.Count <= max)
                {
                    return;
                }
                map.Remove(steamId);
            }
        }

        /// <summary>Whether a record matches a panel search, case-insensitive.</summary>
        internal static bool Matches(RecentPlayer p, string query)
        {
            // An empty query matches everything. Names match ignoring case, SteamIds match
            // exactly.
            string filter = (query ?? "").Trim();
            return filter.Length == 0
                || p.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                || p.SteamId.IndexOf(filter, StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// The panel order: in this lobby first, then starred, then freshest
        /// seen, then SteamId, so equal-timestamp rows keep a total order.
        /// </summary>
        internal static List<RecentPlayer> Ordered(IEnumerable<RecentPlayer> players, ICollection<string> inRoom) =>
            players
                .OrderByDescending(p => inRoom.Contains(p.SteamId))
                .ThenByDescending(p => p.Starred)
                .ThenByDescending(p => p.LastUnix)
                .ThenBy(p => p.SteamId, StringComparer.Ordinal)
                .ToList();

        /// <summary>Splits total minutes into whole hours and the leftover minutes.</summary>
        internal static (int hours, int mins) Split(int minutes) =>
            (Math.Max(0, minutes) / 60, Math.Max(0, minutes) % 60);

        // Counters saturate at MaxCount.
        static int Bump(int n) => n < MaxCount ? n + 1 : MaxCount;

        /// <summary>Strict, culture-free, non-negative: no "+9" / " 42" forms.</summary>
        static bool TryLong(string s, out long v) =>
            long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out v) && v >= 0;

        /// <summary>
        /// Parsed as long so values past int.MaxValue clamp instead of failing: "3000000000" reads
        /// as 1000000.
        /// </summary>
        static bool TryCount(string s, out int v)
        {
            // Out stays 0 on failure.
            v = 0;
            if (!long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out long raw) || raw < 0)
            {
                return false;
            }
            v = (int)Math.Min(raw, MaxCount);
            return true;
        }

        /// <summary>Shortens to at most max chars, keeping both surrogates of any pair.</summary>
        static string Cap(string s, int max)
        {
            // Null input throws here, so callers pass "" instead.
            if (s.Length <= max)
            {
                return s;
            }
            int take = max;
            // A cut ending on a high surrogate drops it too. With max 32 and a pair at indexes 31
            // and 32, 31 chars remain.
            if (char.IsHighSurrogate(s[take - 1]))
            {
                take--;
            }
            return s[..take];
        }

        static string Encode(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

        /// <summary>The decoded text, null for anything that is not valid base64.</summary>
        static string Decode(string b64)
        {
            // An empty field is valid and means "", not a decode failure.
            if (b64.Length == 0)
            {
                return "";
            }
            try
            {
                // Invalid UTF-8 bytes become replacement characters rather than failing. Only bad
                // base64 yields null.
                return Encoding.UTF8.GetString(Convert.FromBase64String(b64));
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
