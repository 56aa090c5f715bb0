/*
 * Keeps the mod's own records about bans: when each timed ban runs out and why each ban was made.
 * Both are saved in private text files, cached in memory, and reloaded when another writer changes
 * the file. While a file cannot be read, changes pile up in memory and are merged over the file's
 * contents once a later read succeeds. The expiry store's Tick drives a sweep that lifts bans
 * whose time has run out, run only by the host or by a client outside a room. BanListStore holds
 * the listing the host sent, BanRecord and BanRecordText define a ban and its colon-separated wire
 * text, and CallCapableActors and HeldToken hold per-room actor flags and per-host tokens.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using SharePermissions.Core; 
using SharePermissions.Net;
using SharePermissions.UI;
using UnityEngine;

namespace SharePermissions.Players
{
    /// <summary>When each timed ban must be lifted, and thus who this mod may have banned.</summary>
    internal static class BanExpiryStore
    {
				private static readonly PrivateTextFile file = new PrivateTextFile("SharePermissions.BanExpiry.dat", null);
        /// <summary>
        /// Ids removed while the file could not be read; MergeFromDisk strips them from the disk
        /// contents so a removed entry does not come back when the file reads again.
        /// </summary>
        private static readonly HashSet<ulong> forgottenWhileUnreadable = new HashSet<ulong>();
        private const float SweepIntervalSeconds = 60f;
        /// <summary>
        /// Compared with Time.realtimeSinceStartup, so the first sweep waits until ten seconds
        /// after the process started, not ten seconds after the first Tick.
        /// </summary>
        private const float StartupSweepDelaySeconds = 10f;
        /// <summary>
        /// Null means not loaded yet; the Entries getter fills it on first use and after an outside
        /// change.
        /// </summary>
        private static Dictionary<ulong, BanExpiryEntry> entries;
        /// <summary>
        /// Set when the last read returned null; from then on Save writes only after a merge with a
        /// successful read, so the file is never overwritten by the in-memory set alone.
        /// </summary>
        private static bool fileUnreadable;
        /// <summary>
        /// Limits read retries on an unreadable file to one every 30 seconds.
        /// </summary>
        private static DateTime nextUnreadableRetry;

        private static Dictionary<ulong, BanExpiryEntry> Entries
        {
            get
            {
                // A change made by another writer drops the cache, so the load below picks up that
                // writer's contents.
                if (entries != null && file.ChangedOutside())
                    entries = null; 
                if (entries != null && fileUnreadable && DateTime.UtcNow >= nextUnreadableRetry)
                {
                    nextUnreadableRetry = DateTime.UtcNow.AddSeconds(30);
                    // A successful merge is written back at once, so the file again holds the
                    // changes made while it was unreadable.
                    if (MergeFromDisk(file.Read())) Save();
                }
                // The flag is set from whether the read returned null, and this happens before
                // parsing, so an unreadable file still yields a working cache.
                if (entries != null) return entries;
                string text = file.Read();
                fileUnreadable = text == null;
                entries = BanExpiryCore.Parse(text);
                return entries;
            }
        }

        internal static bool Supported
        {
            // Timed bans need both the ban API and a way to unban; without unban an expiry could
            // never be acted on.
            get { return Bans.IsAvailable && Bans.UnbanAvailable; }
        }

        internal static int Count
        {
            get { return Entries.Count; }
        }

        /// <summary>
        /// Returns the UTC expiry, or default(DateTime) when nothing was stored. Zero hours or
        /// fewer removes any existing expiry. Example: 24 hours asked at 12:00 UTC gives 12:00 UTC
        /// the next day. The ban's creation ticks are stored with the entry, and Sweep later passes
        /// them to Judge together with the listed ban's ticks.
        /// </summary>
        internal static DateTime Record(ulong steamId, int hours)
        {
            if (steamId == 0) return default(DateTime);
            if (hours <= 0)
            {
                Forget(steamId);
                return default(DateTime);
            }
            DateTime now = DateTime.UtcNow;
            DateTime expires = now.AddHours((double)hours);
            Entries[steamId] = new BanExpiryEntry(steamId, BanExpiryCore.ToUnix(expires), CreatedTicksOf(steamId));
            Save();
            return expires;
        }

        /// <summary>
        /// The id is noted while the file is unreadable even if the cache lacks it, because the
        /// file may still hold it. Its failure flag is cleared so a later ban of the same player
        /// that cannot be lifted is warned about again. The file is written only when an entry was
        /// actually removed.
        /// </summary>
        internal static void Forget(ulong steamId)
        {
            if (fileUnreadable) forgottenWhileUnreadable.Add(steamId);
            if (!Entries.Remove(steamId)) return; 
            liftFailuresLogged.Remove(steamId); 
            Save();
        }

        internal static DateTime ExpiryOf(ulong steamId)
        {
            BanExpiryEntry entry;
            // A missing entry gives default(DateTime), which is the same value BanRecord uses for
            // "no expiry".
            return Entries.TryGetValue(steamId, out entry) ? BanExpiryCore.FromUnix(entry.ExpiresUnix)
                                                           : default(DateTime);
        }

        /// <summary>
        /// Replaces each matching record in the list with a copy that carries the stored expiry.
        /// Records without an entry are left as they are, and an empty store returns before the
        /// loop.
        /// </summary>
        internal static void Annotate(List<BanRecord> records)
        {
            Dictionary<ulong, BanExpiryEntry> e = Entries;
            if (e.Count == 0) return;
            for (int i = 0; i < records.Count; i++)
            {
                BanExpiryEntry entry;
                if (e.TryGetValue(records[i].SteamId, out entry))
                    records[i] = records[i].WithExpiry(BanExpiryCore.FromUnix(entry.ExpiresUnix));
            }
        }
        /// <summary>
        /// Reads the host state on every call. hostChanged is true only on the tick where this
        /// client first becomes master client, and that forces an immediate sweep. Example:
        /// becoming host at t=125 while nextSweepAt is 130 sweeps now and moves the next sweep to
        /// 185.
        /// </summary>
        internal static void Tick()
        {
            float now = Time.realtimeSinceStartup;
            bool pun = PhotonNetwork.InRoom;
            bool host = pun && SemiFunc.IsMasterClient();
            bool hostChanged = host && !wasHosting;
            // Updated before the startup check, so a change of host that happens during the
            // startup delay is used up there and does not later count as hostChanged.
            wasHosting = host;

            // Only one startup sweep is attempted. A client that is in a room but not hosting
            // marks it done without sweeping.
            if (!startupSweepDone)
            {
								if (now < StartupSweepDelaySeconds) return;
                startupSweepDone = true;
                if (!pun || host)
                {
                    Sweep();
                    nextSweepAt = now + SweepIntervalSeconds;
                }
                return;
            }
            // After startup, only the master client of a room sweeps. Outside a room nothing
            // sweeps.
            if (!host) return;                 
            if (!hostChanged && now < nextSweepAt) return;
            nextSweepAt = now + SweepIntervalSeconds;
            Sweep();
        }

        private static bool startupSweepDone, wasHosting;
        private static float nextSweepAt;

        /// <summary>
        /// Gets each pending ban's current state from a full snapshot when a list is available and
        /// loaded, else from one IsBanned query per id, else not at all. Judge then returns a
        /// verdict for each entry. Lift tries to unban. Drop removes the entry. Any other verdict
        /// keeps the entry for a later sweep. Lifting does not remove the entry here; only a Drop
        /// verdict does.
        /// </summary>
        private static void Sweep()
        {
            Dictionary<ulong, BanExpiryEntry> pending = Entries;
            if (pending.Count == 0) return;
            // Without unban no verdict could be carried out, so the entries are kept untouched.
            if (!Bans.UnbanAvailable) return;

            Dictionary<ulong, BanRecord> bansById = null;
            if (Bans.ListAvailable)
            {
                bool loaded;
                bool supported;
                List<BanRecord> list = Bans.Snapshot(out loaded, out supported);
                // A snapshot that is not loaded or not supported is ignored, and the per-id query
                // below is used instead.
                if (loaded && supported)
                {
                    bansById = new Dictionary<ulong, BanRecord>(list.Count);
                    foreach (BanRecord record in list) bansById[record.SteamId] = record;
                }
            }

            long nowUnix = BanExpiryCore.ToUnix(DateTime.UtcNow);
            bool lifted = false;
            bool changed = false;
            // Loops over a copy of the values, because a Drop removes entries from pending during
            // the loop.
            using (List<BanExpiryEntry>.Enumerator enumerator = new List<BanExpiryEntry>(pending.Values).GetEnumerator())
                while (enumerator.MoveNext())
                {
                    BanExpiryEntry entry = enumerator.Current;
                    bool known;
                    bool banned;
                    long createdTicks = 0L;
                    if (bansById != null)
                    {
                        known = true;
                        BanRecord current;
                        banned = bansById.TryGetValue(entry.SteamId, out current);
                        // Only a ban found in the snapshot supplies creation ticks; the other
                        // paths pass 0.
                        if (banned) createdTicks = current.CreatedUtc.Ticks;
                    }
                    else if (Bans.IsBannedAvailable)
                    {
                        banned = Bans.IsBanned(entry.SteamId, out known);
                    }
                    else
                    {
                        // When nothing can report the ban state, Judge is told the state is
                        // unknown and the ban still stands.
                        known = false;
                        banned = true;
                    }
                    BanExpiryVerdict verdict = BanExpiryCore.Judge(entry, nowUnix, known, banned, createdTicks);
                    if (verdict != BanExpiryVerdict.Lift)
                    {
                        if (verdict == BanExpiryVerdict.Drop)
                        {
                            Plugin.Logger.LogInfo(string.Format("Timed ban of {0}: no longer this mod's to lift (lifted by hand, or banned again since) - expiry dropped", entry.SteamId));
                            pending.Remove(entry.SteamId);
                            changed = true;
                        }
                        continue;
                    }
                    string name;
                    BanRecord named;
                    // Uses the sanitized name from the snapshot when there is one; otherwise the
                    // Steam id is used as text.
                    name = bansById != null && bansById.TryGetValue(entry.SteamId, out named)
                        ? MenuUiHelpers.SanitizedBanName(named)
                        : entry.SteamId.ToString();
										if (Bans.TryUnban(entry.SteamId))
                    {
                        AuditEvents.BanExpired(name, entry.SteamId.ToString());
                        Plugin.Logger.LogInfo(string.Format("Timed ban expired: {0} ({1}) - lifted", name, entry.SteamId));
                        lifted = true;
                    }
                    else if (liftFailuresLogged.Add(entry.SteamId))
                    {
                        Plugin.Logger.LogWarning(string.Format("Timed ban of {0} ({1}) ran out but it could not be lifted - retrying every {2:0} s", name, entry.SteamId, SweepIntervalSeconds));
                    }
                }
            // Only Drop verdicts change the store; a successful lift alone writes nothing.
            if (changed) Save();
            // Only the master client of a room sends the updated list to moderators after a lift.
            if (lifted && PhotonNetwork.InRoom && SemiFunc.IsMasterClient()) BanSync.SendListToAllModerators();
        }
				internal static long CreatedTicksOf(ulong steamId)
        {
						return Bans.CreatedTicksOf(steamId);
        }

        /// <summary>
        /// Ids whose failed lift was already warned about; Forget clears an id from it.
        /// </summary>
        private static readonly HashSet<ulong> liftFailuresLogged = new HashSet<ulong>();

        /// <summary>Reads the file back after it was unreadable, keeping this process's own changes over it.</summary>
        private static bool MergeFromDisk(string text)
        {
            if (text == null || entries == null) return false;
            fileUnreadable = false;
            Dictionary<ulong, BanExpiryEntry> merged = BanExpiryCore.Parse(text);
            foreach (ulong id in forgottenWhileUnreadable) merged.Remove(id);
            forgottenWhileUnreadable.Clear();
            foreach (KeyValuePair<ulong, BanExpiryEntry> pair in entries)
                merged[pair.Key] = pair.Value;
            entries = merged;
            return true;
        }
        private static void Save()
        {
            // Nothing loaded means nothing changed, so nothing is written.
            if (entries == null) return;
            if (fileUnreadable && !MergeFromDisk(file.Read()))
            {
                Plugin.Logger.LogWarning("SharePermissions.BanExpiry.dat is unreadable - timed ban change not saved");
                return;
            }
            file.Write(BanExpiryCore.Serialize(entries.Values));
        }
    }

    /// <summary>The ban list as the host reported it, and nothing more.</summary>
    internal static class BanListStore
    {
        /// <summary>
        /// Non-null only between BeginReceive and Finish; Append and Finish are ignored when it is
        /// null.
        /// </summary>
        private static List<BanRecord> staging;

        internal static List<BanRecord> Records
        {
            get;
            private set;
        } = new List<BanRecord>();

        internal static bool Truncated { get; private set; }
        internal static bool Available { get; private set; }

        /// <summary>The host could account for more bans than one listing can name, and may have shown a consistent range.</summary>
        internal static bool Split { get; private set; }

        internal static event Action Changed;

        /// <summary>
        /// Sets a listing sent in one piece. A null list becomes empty, and Split is cleared.
        /// </summary>
        internal static void Replace(List<BanRecord> records, bool truncated, bool available)
        {
            Records = records ?? new List<BanRecord>();
            Truncated = truncated;
            Available = available;
            Split = false;
            Changed?.Invoke();
        }

        /// <summary>A listing is a sequence of messages, and a reply showing it must not appear before its last line has arrived.</summary>
        internal static void BeginReceive()
        {
            staging = new List<BanRecord>();
        }

        internal static void Append(IEnumerable<BanRecord> chunk)
        {
            if (staging == null) return;
            staging.AddRange(chunk);
        }

        /// <summary>
        /// Swaps the finished listing in and raises Changed once. Truncated is also set when the
        /// listing is split, so a split listing reads as incomplete.
        /// </summary>
        internal static void Finish(bool truncated, bool available, bool split)
        {
            if (staging == null) return;
            Records = staging;
            staging = null;
            Truncated = truncated || split;
            Available = available;
            Split = split;
            Changed?.Invoke();
        }

        internal static void Clear()
        {
            // Returns early when everything is already clear. Unlike Replace and Finish, Clear
            // never raises Changed.
            if (Records.Count == 0 && !Truncated && !Available && !Split && staging == null) return;
            Records = new List<BanRecord>();
            Truncated = false;
            Available = false;
            Split = false;
            staging = null;
        }
    }

    /// <summary>Why each ban was made, kept because the game asks nothing when one is.</summary>
    /// <remarks>Each entry notes when the ban was made, so an entry whose ban was lifted or made again elsewhere is dropped rather than shown.</remarks>
    internal static class BanReasonStore
    {
        private static readonly PrivateTextFile file = new PrivateTextFile("SharePermissions.BanReasons.dat", null);
        private static readonly HashSet<ulong> forgottenWhileUnreadable = new HashSet<ulong>();

        private static Dictionary<ulong, BanReasonEntry> entries;
        private static bool fileUnreadable;
        private static DateTime nextUnreadableRetry;

        /// <summary>
        /// Same lazy load, outside-change reload and throttled retry as the expiry store, applied
        /// to the reasons file.
        /// </summary>
        private static Dictionary<ulong, BanReasonEntry> Entries
        {
            get
            {
                if (entries != null && file.ChangedOutside())
                    entries = null;
                if (entries != null && fileUnreadable && DateTime.UtcNow >= nextUnreadableRetry)
                {
                    nextUnreadableRetry = DateTime.UtcNow.AddSeconds(30);
                    if (MergeFromDisk(file.Read())) Save();
                }
                if (entries != null) return entries;
                string text = file.Read();
                fileUnreadable = text == null;
                entries = RemovalReasons.ParseStore(text);
                return entries;
            }
        }

        /// <summary>
        /// Stores the normalized code together with the ban's creation ticks, which Annotate uses
        /// to tell whether the same ban still stands. A code that normalizes to empty removes the
        /// entry.
        /// </summary>
        internal static void Record(ulong steamId, string code, long createdTicks)
        {
            if (steamId == 0) return;
            string normalized = RemovalReasons.Normalize(code);
            if (normalized.Length == 0)
            {
                Forget(steamId);
                return;
            }
            Entries[steamId] = new BanReasonEntry(steamId, normalized, createdTicks);
            Save();
        }

        internal static void Forget(ulong steamId)
        {
            if (fileUnreadable) forgottenWhileUnreadable.Add(steamId);
            if (!Entries.Remove(steamId)) return;        // nothing noted, and nothing to write
            Save();
        }

        /// <summary>
        /// Every entry not matched to a listed record whose creation ticks agree is treated as
        /// superseded and removed, so the list passed in decides which bans still stand. Example:
        /// store {A, B}; A is listed with matching ticks and B with other ticks, so A gets its code
        /// and B is dropped, logged as "1 entry dropped".
        /// </summary>
        internal static void Annotate(List<BanRecord> records)
        {
            Dictionary<ulong, BanReasonEntry> e = Entries;
            if (e.Count == 0) return;
            HashSet<ulong> superseded = new HashSet<ulong>(e.Keys);
            for (int i = 0; i < records.Count; i++)
            {
                BanReasonEntry entry;
                if (e.TryGetValue(records[i].SteamId, out entry))
                    if (RemovalReasons.Matches(entry, records[i].CreatedUtc.Ticks))
                    {
                        superseded.Remove(entry.SteamId);
                        records[i] = records[i].WithReasonCode(entry.Code);
                    }
            }
            if (superseded.Count == 0 || fileUnreadable) return;       // an unreadable file is left for its user to fix, as expiry's is
            foreach (ulong entryId in superseded)
                e.Remove(entryId);
            Plugin.Logger.LogInfo($"Ban reasons: {superseded.Count} entr{(superseded.Count == 1 ? "y" : "ies")} dropped - the ban was lifted or made again outside this mod");
            Save();
        }

        /// <summary>
        /// Same merge as the expiry store: disk contents, minus ids forgotten meanwhile, then
        /// overlaid with the cached entries.
        /// </summary>
        private static bool MergeFromDisk(string text)
        {
            if (text == null || entries == null) return false;
            fileUnreadable = false;
            Dictionary<ulong, BanReasonEntry> merged = RemovalReasons.ParseStore(text);
            foreach (ulong id in forgottenWhileUnreadable) merged.Remove(id);
            forgottenWhileUnreadable.Clear();
            foreach (KeyValuePair<ulong, BanReasonEntry> pair in entries)
                merged[pair.Key] = pair.Value;
            entries = merged;
            return true;
        }

        private static void Save()
        {
            if (entries == null) return;
            if (fileUnreadable && !MergeFromDisk(file.Read()))
            {
                Plugin.Logger.LogWarning("SharePermissions.BanReasons.dat is unreadable - ban reason change not saved");
                return;
            }
            file.Write(RemovalReasons.SerializeStore(entries.Values));
        }
    }

    /// <summary>One ban as it is shared with the moderators watching it.</summary>
    internal readonly struct BanRecord
    {
        internal readonly DateTime CreatedUtc;
        internal readonly string DisplayName;
        /// <summary>
        /// default(DateTime) means the ban has no expiry.
        /// </summary>
        internal readonly DateTime ExpiresUtc;
        internal readonly string Reason;
        internal readonly string ReasonCode;
        internal readonly ulong SteamId;

        /// <summary>
        /// Null text becomes empty and the reason code is always normalized, so the fields are
        /// never null when read.
        /// </summary>
        internal BanRecord(ulong steamId, string displayName, string reason, DateTime createdUtc,
                           DateTime expiresUtc = default(DateTime), string reasonCode = "")
        {
            SteamId = steamId;
            DisplayName = displayName ?? "";
            Reason = reason ?? "";
            CreatedUtc = createdUtc;
            ExpiresUtc = expiresUtc;
            ReasonCode = RemovalReasons.Normalize(reasonCode);
        }

        /// <summary>
        /// Copies the record with one field changed; the struct is readonly.
        /// </summary>
        internal BanRecord WithExpiry(DateTime expiresUtc)
        {
            return new BanRecord(SteamId, DisplayName, Reason, CreatedUtc, expiresUtc, ReasonCode);
        }

        internal BanRecord WithReasonCode(string reasonCode)
        {
            return new BanRecord(SteamId, DisplayName, Reason, CreatedUtc, ExpiresUtc, reasonCode);
        }
    }

    /// <summary>The reason field's codec and the ban record's wire text.</summary>
    internal static class BanRecordText
    {
        /// <summary>The reason field's shape is a compatibility surface: a moderator menu may read reasons it did not write. These strings are part of it.</summary>
        internal const string ModReasonByHost = "SharePermissions: banned by host";
        internal const string ModReasonModeratorPrefix = "SharePermissions: banned via moderator ";

        /// <summary>A host ban written with a moderator reason; it is read as the host's own.</summary>
        internal const string MisfiledHostReason = "SharePermissions: banned via moderator Unknown ()";

        /// <summary>
        /// A null sender name means the host made the ban. Example: "Guard" with "123" gives
        /// "SharePermissions: banned via moderator Guard (123)".
        /// </summary>
        internal static string ModReason(string senderName, string senderSteamId)
        {
            if (senderName == null) return ModReasonByHost;
            return ModReasonModeratorPrefix + senderName + " (" + senderSteamId + ")";
        }

        internal static string CorrectedReason(string reason)
        {
            // Only an exact match of the misfiled text is rewritten; any other reason is returned
            // unchanged.
            if (!string.Equals(reason, MisfiledHostReason, StringComparison.Ordinal)) return reason;
            return ModReasonByHost;
        }

        /// <summary>Complete, or absent: a half-recognised value would disagree with the reason shown next to it.</summary>
        internal static bool TryReadModReason(string reason, out bool byHost, out string moderatorName)
        {
            byHost = false;
            moderatorName = "";
            if (string.IsNullOrEmpty(reason)) return false;
            string s = reason;
            if (string.Equals(s, ModReasonByHost, StringComparison.Ordinal)
                || string.Equals(s, MisfiledHostReason, StringComparison.Ordinal))
            {
                byHost = true;
                return true;
            }
            if (!s.StartsWith(ModReasonModeratorPrefix, StringComparison.Ordinal)) return false;
            string name = s.Substring(ModReasonModeratorPrefix.Length);
            int i = name.LastIndexOf(" (", StringComparison.Ordinal);
            if (i >= 0 && name.EndsWith(")", StringComparison.Ordinal)) name = name.Substring(0, i);
            moderatorName = name;
            return true;
        }

        /// <summary>
        /// Writes id:name:reason:createdTicks, with name and reason in base64, whose alphabet has
        /// no colon. Expiry ticks come fifth only when needed. When a reason code is present, the
        /// expiry slot is written as 0 if there is no expiry, so the code always sits in the sixth
        /// field.
        /// </summary>
        internal static string Encode(BanRecord r)
        {
            return $"{r.SteamId}:{B64(r.DisplayName)}:{B64(r.Reason)}:{r.CreatedUtc.Ticks}"
                 + (r.ReasonCode.Length > 0
                        ? $":{(r.ExpiresUtc == default(DateTime) ? 0L : r.ExpiresUtc.Ticks)}:{r.ReasonCode}"
                        : r.ExpiresUtc == default(DateTime) ? "" : $":{r.ExpiresUtc.Ticks}");
        }

        /// <summary>
        /// Returns null when there are fewer than four fields or the id is invalid or zero.
        /// Creation ticks that are bad or out of range fall back to 0. A zero or invalid expiry
        /// means no expiry. Fields after the sixth are ignored.
        /// </summary>
        internal static BanRecord? Decode(string wire)
        {
            if (string.IsNullOrEmpty(wire)) return null;
            string[] f = wire.Split(':');
            if (f.Length < 4) return null;
            ulong id;
            if (!ulong.TryParse(f[0], out id) || id == 0) return null;
            long ticks;
            ticks = long.TryParse(f[3], out ticks) && ticks >= 0 && ticks <= DateTime.MaxValue.Ticks ? ticks : 0L;
            long expiryTicks;
            expiryTicks = f.Length >= 5 && long.TryParse(f[4], out expiryTicks) && expiryTicks > 0 && expiryTicks <= DateTime.MaxValue.Ticks
                              ? expiryTicks : 0L;
            string reasonCode = f.Length >= 6 ? RemovalReasons.Normalize(f[5]) : "";
            string displayName = FromB64(f[1]);
            string reason = FromB64(f[2]);
            DateTime created = new DateTime(ticks, DateTimeKind.Utc);
            DateTime expiresUtc;
            if (expiryTicks != 0L)
                expiresUtc = new DateTime(expiryTicks, DateTimeKind.Utc);
            else
                expiresUtc = default(DateTime);
            return new BanRecord(id, displayName, reason, created, expiresUtc, reasonCode);
        }

        private static string B64(string s)
        {
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s ?? ""));
        }

        /// <summary>
        /// Any decoding failure gives an empty string rather than an exception.
        /// </summary>
        private static string FromB64(string s)
        {
            if (s.Length == 0) return "";
            try
            {
                return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(s));
            }
            catch
            {
                return "";
            }
        }
    }

    /// <summary>Who among this room's actors has declared they can make an Ally Call.</summary>
    internal static class CallCapableActors
    {
				/// <summary>
				/// Actors that announced they can call; joinable is a separate set and is updated
				/// independently.
				/// </summary>
				private static readonly System.Collections.Generic.HashSet<int> actors = new System.Collections.Generic.HashSet<int>();
        private static readonly System.Collections.Generic.HashSet<int> joinable = new System.Collections.Generic.HashSet<int>();

				/// <summary>
				/// Each call sets both flags for the actor, so leaving acceptsJoin out removes the
				/// actor from joinable. Actor numbers of zero or less are ignored.
				/// </summary>
				internal static void Announce(int actor, bool callable, bool acceptsJoin = false)
        {
						if (actor <= 0)
								return;
						if (callable)
								actors.Add(actor);
						else
								actors.Remove(actor);
						if (acceptsJoin)
								joinable.Add(actor);
						else
								joinable.Remove(actor);
        }

        /// <summary>Zero is none, and never holds.</summary>
				internal static bool Contains(int actor)
        {
						return actor > 0 && actors.Contains(actor);
        }

        internal static bool AcceptsJoinInvites(int actor)
        {
            return actor > 0 && joinable.Contains(actor);
        }

				/// <summary>
				/// Returns a sorted copy, so the order is the same on every call and changing it
				/// does not touch the set.
				/// </summary>
				internal static int[] Snapshot()
				{
						var result = System.Linq.Enumerable.ToArray(actors);
						System.Array.Sort(result);
						return result;
				}

        /// <summary>
        /// Replaces only the callable set; joinable flags are kept.
        /// </summary>
        internal static void SetFromWire(string csv)
        {
            actors.Clear();
            actors.UnionWith(PlayerCallTokens.ParseActors(csv));
        }

				/// <summary>
				/// Drops the actor from both sets.
				/// </summary>
				internal static void Remove(int actor)
				{
						actors.Remove(actor);
						joinable.Remove(actor);
				}

				internal static void Clear()
				{
						actors.Clear();
						joinable.Clear();
				}
		}

		/// <summary>A token held for a host.</summary>
		/// <remarks><c>Previous</c> keeps the earlier token, and <c>Proven</c> records whether this token was once accepted.</remarks>
		internal readonly struct HeldToken
		{
				internal readonly string HostSteamId;
				internal readonly string Token;
				internal readonly string HostName;
				internal readonly string Lobby;
				internal readonly string Previous;
				internal readonly int Proven;

				/// <summary>
				/// Previous and proven default to empty and 0 when they are not given.
				/// </summary>
				internal HeldToken(string hostSteamId, string token, string hostName, string lobby, string previous = "", int proven = 0)
				{
						HostSteamId = hostSteamId;
						Token = token;
						HostName = hostName;
						Lobby = lobby;
						Previous = previous;
						Proven = proven;
				}
		}
}
