using System;
using System.Collections.Generic;
using Photon.Pun;
using SharePermissions.Net;

namespace SharePermissions.Players
{
    /// <summary>
    /// The host's record of timed bans: steam id -> moment the ban lifts. The underlying ban is permanent and untimed
    /// (the game's ban APIs take no duration); this store is what makes a timed ban timed, by remembering when it runs out
    /// and lifting it then.
    ///
    /// FILE not room data: the expiry is host state and is kept on the host's machine. While this machine stands in
    /// for a lobby, expiries travel in the lobby copy instead.
    /// </summary>
    internal static class BanExpiryStore
    {
        // How often the host re-checks. A ban may run past its moment by up to this much before it is lifted.
        private const float SweepIntervalSeconds = 60f;

        // A short beat after the game starts, before the first look at the list - so that Steam has a chance to deliver
        // the ban list before it is judged.
        private const float StartupSweepDelaySeconds = 10f;

        private static readonly SharePermissions.Core.PrivateTextFile file =
            new SharePermissions.Core.PrivateTextFile("SharePermissions.BanExpiry.dat");

        // Steam ids forgotten while the file sat unreadable - see Forget.
        private static readonly HashSet<ulong> forgottenWhileUnreadable = new HashSet<ulong>();

        // Steam ids whose expired ban could not be lifted yet - only the first failure per ban is logged (the sweep
        // tries again every minute). Cleared when the ban is forgotten.
        private static readonly HashSet<ulong> liftFailuresLogged = new HashSet<ulong>();

        private static Dictionary<ulong, BanExpiryEntry> entries;
        private static bool fileUnreadable;
        private static DateTime nextUnreadableRetry;

        // Whether the startup sweep has run, and whether this machine was hosting at the last tick.
        private static bool startupSweepDone;
        private static bool wasHosting;

        // When the next sweep is due.
        private static float nextSweepAt;

        private static Dictionary<ulong, BanExpiryEntry> Entries
        {
            get
            {
                // An edit made to the file from outside drops the cached dictionary, so the read
                // further down loads the file afresh.
                if (entries != null && file.ChangedOutside())
                    entries = null;

                // While the file is unreadable, the dictionary holds only this session's changes.
                // A re-read is tried at most once every 30 seconds, and a successful merge is
                // written straight back.
                if (entries != null && fileUnreadable && DateTime.UtcNow >= nextUnreadableRetry)
                {
                    // The next retry is scheduled before reading, so a read that keeps failing is
                    // still tried only every 30 seconds.
                    nextUnreadableRetry = DateTime.UtcNow.AddSeconds(30);

                    if (MergeFromDisk(file.Read()))
                        Save();
                }

                if (entries != null)
                    return entries;

                string text = file.Read();
                // A null read marks the file unreadable. Save then refuses to write until a later
                // read can be merged, so lines on disk are never overwritten unseen.
                fileUnreadable = text == null;
                entries = BanExpiryCore.Parse(text);
                return entries;
            }
        }

        // StandIn: expiries travel in the room copy's BanEnds column.
        internal static bool Supported
        {
            get => LobbyScope.IsStandIn || (Core.Bans.IsAvailable && Core.Bans.UnbanAvailable);
        }

        // Expiries this store holds.
        internal static int Count
        {
            get
            {
                // StandIn: the timed bans are the copy's own expiries.
                if (LobbyScope.IsStandIn)
                    return CopyTimedCount();

                return Entries.Count;
            }
        }

        // Records an expiry moment for a ban and returns the moment (UTC) it recorded, or default when nothing was recorded.
        internal static DateTime Record(ulong steamId, int hours)
        {
            // Steam id 0 is never recorded.
            if (steamId == 0)
                return default(DateTime);

            // StandIn: the expiry is the copy's own - a permanent ban (zeroed expiry) strips a stale one at once.
            if (LobbyScope.IsStandIn)
            {
                if (hours <= 0)
                {
                    // The room is written only when the copy still carries an expiry, so making a
                    // permanent ban permanent again costs no room write.
                    if (TryGetLobbyBan(steamId, out LobbyBan current) && current.EndsTicks != 0)
                        LobbyScope.SetBanEnds(steamId, 0);

                    return default(DateTime);
                }

                DateTime lobbyExpires = DateTime.UtcNow.AddHours(hours);

                // A room write that fails counts as nothing recorded.
                if (!LobbyScope.SetBanEnds(steamId, lobbyExpires.Ticks))
                    return default(DateTime);

                return lobbyExpires;
            }

            // Zero or negative hours means a permanent ban, which takes the same path as Forget.
            if (hours <= 0)
            {
                Forget(steamId);
                return default(DateTime);
            }

            // With hours = 24, the entry lifts 24 hours from now, kept in Unix form. The ban's
            // created moment is stored with it and compared by Judge during the sweep.
            DateTime expires = DateTime.UtcNow.AddHours(hours);
            Entries[steamId] = new BanExpiryEntry(steamId, BanExpiryCore.ToUnix(expires), CreatedTicksOf(steamId));
            Save();
            return expires;
        }

        // Drops any expiry, so a ban is permanent. Called when a ban is placed without a duration.
        internal static void Forget(ulong steamId)
        {
            if (LobbyScope.IsStandIn)
                return; // StandIn: a permanent ban's room copy carries a zeroed expiry - nothing local to forget

            // If the file sat unreadable, the automatic merge-retry would re-add the forgotten entry from disk.
            // The mark below survives the merge retry.
            if (fileUnreadable)
                forgottenWhileUnreadable.Add(steamId);

            // When there is no entry, nothing is saved and the lift-failure mark is left alone.
            if (!Entries.Remove(steamId))
                return;

            // Forgotten for good - a later expiry for the same id starts a fresh attempt sequence.
            liftFailuresLogged.Remove(steamId);

            Save();
        }

        // The moment a ban is meant to lift, or default. StandIn: read from the room copy's BanEnds column.
        internal static DateTime ExpiryOf(ulong steamId)
        {
            if (LobbyScope.IsStandIn || LobbyScope.IsOverlayBan(steamId))
            {
                // Zero or negative EndsTicks means the ban has no expiry.
                if (!TryGetLobbyBan(steamId, out LobbyBan ban) || ban.EndsTicks <= 0)
                    return default(DateTime);

                return Core.Bans.LobbyTimeUtc(ban.EndsTicks);
            }

            if (!Entries.TryGetValue(steamId, out BanExpiryEntry entry))
                return default(DateTime);

            return BanExpiryCore.FromUnix(entry.ExpiresUnix);
        }

        // Decorates a ban list (for the ban board) with the moments its timed bans lift.
        internal static void Annotate(List<BanRecord> records)
        {
            // StandIn: the room copy IS the view - its timed records are decorated when the room columns are decoded.
            if (LobbyScope.IsStandIn)
                return;

            // The getter is read once, because a later read could reload the file and hand back a
            // different dictionary.
            Dictionary<ulong, BanExpiryEntry> entries = Entries;

            if (entries.Count == 0)
                return;

            for (int index = 0; index < records.Count; index++)
            {
                if (entries.TryGetValue(records[index].SteamId, out BanExpiryEntry entry))
                    records[index] = records[index].WithExpiry(BanExpiryCore.FromUnix(entry.ExpiresUnix));
            }
        }

        // Runs each frame; sweeps once the interval has passed, and at once on becoming host.
        internal static void Tick()
        {
            // Real time since startup is used, so Time.timeScale does not stretch the interval.
            float now = UnityEngine.Time.realtimeSinceStartup;
            bool inRoom = PhotonNetwork.InRoom;
            bool hosting = inRoom && SemiFunc.IsMasterClient();

            // StandIn: the hosting machine lifts expired bans from the lobby copy.
            if (LobbyScope.IsStandIn)
            {
                if (!hosting || now < nextSweepAt)
                    return;

                nextSweepAt = now + SweepIntervalSeconds;

                // A lifted expiry is a host move - it travels up so every other copy stops carrying it.
                if (LiftExpiredLobbyBans())
                    Net.BanSync.SendListToAllModerators();

                return;
            }

            // wasHosting is updated on every tick, including during the startup wait, so each
            // change to host is seen exactly once.
            bool justBecameHost = hosting && !wasHosting;
            wasHosting = hosting;

            if (!startupSweepDone)
            {
                // Give Steam a beat to deliver the list before the first look - see StartupSweepDelaySeconds.
                if (now < StartupSweepDelaySeconds)
                    return;

                startupSweepDone = true;

                // Outside a room, or as host, the startup sweep runs; a member in someone else's room skips it.
                if (!inRoom || hosting)
                {
                    SweepAll();
                    nextSweepAt = now + SweepIntervalSeconds;
                }

                // A member who skipped the startup sweep still has nextSweepAt at 0. On becoming
                // host they sweep at once through justBecameHost.
                return;
            }

            // Apart from the startup sweep, only the host lifts bans.
            if (!hosting)
                return;

            // The first sweep as host runs at once. After that the sweep follows the interval.
            if (!justBecameHost && now < nextSweepAt)
                return;

            nextSweepAt = now + SweepIntervalSeconds;
            SweepAll();
        }

        // A single pass over the host's own ban file, and - when the lobby's owner is back - the lobby copy's expiries.
        private static void SweepAll()
        {
            // The file sweep always runs. The lobby copy is also swept only when its owner is
            // back.
            bool unbanned = Sweep();

            if (LobbyScope.IsOwnerBack)
            {
                if (LiftExpiredLobbyBans())
                    unbanned = true;
            }

            // A lifted ban must leave every moderator's list, not just the file's owner's.
            if (unbanned && PhotonNetwork.InRoom && SemiFunc.IsMasterClient())
                Net.BanSync.SendListToAllModerators();
        }

        // Lifts from this lobby's list every timed ban whose moment has passed.
        private static bool LiftExpiredLobbyBans()
        {
            bool changed = false;

            foreach (LobbyBan ban in LobbyScope.ExpiredBans(DateTime.UtcNow.Ticks))
            {
                // A failed unban is skipped and does not count as a change.
                if (!LobbyScope.TryUnban(ban.SteamId))
                    continue;

                string steamId = ban.SteamId.ToString();
                string name = UI.MenuUiHelpers.SanitizePlayerName(ban.Name, steamId);

                Core.AuditEvents.BanExpired(name, steamId);
                Core.Plugin.Logger.LogInfo($"Timed ban expired: {name} ({steamId}) - lifted from this lobby's list");
                changed = true;
            }

            return changed;
        }

        // The ban in THIS session's copy - the STANDIN host's own copy, or the login OVERLAY's copy.
        private static bool TryGetLobbyBan(ulong steamId, out LobbyBan ban)
        {
            ban = default(LobbyBan);

            if (LobbyScope.IsStandIn)
            {
                LobbyCopy view = LobbyScope.Copy;
                return view != null && view.Bans.TryGetValue(steamId, out ban);
            }

            if (!LobbyScope.IsOverlayBan(steamId))
                return false;

            foreach (LobbyBan candidate in LobbyScope.Bans)
            {
                if (candidate.SteamId != steamId)
                    continue;

                ban = candidate;
                return true;
            }

            return false;
        }

        // Timed bans in the host's own copy - the STANDIN counterpart of the file store's Count.
        private static int CopyTimedCount()
        {
            LobbyCopy view = LobbyScope.Copy;

            if (view == null)
                return 0;

            int count = 0;

            foreach (LobbyBan ban in view.Bans.Values)
            {
                // EndsTicks of zero marks a permanent ban, which is not counted.
                if (ban.EndsTicks > 0)
                    count++;
            }

            return count;
        }

        // Lifts any ban whose moment has passed: looks up the ban's name, unbans it, writes to the log.
        private static bool Sweep()
        {
            Dictionary<ulong, BanExpiryEntry> entries = Entries;

            if (entries.Count == 0)
                return false;

            // Without an unban call nothing is lifted or dropped, and every entry waits for a
            // later sweep.
            if (!Core.Bans.UnbanAvailable)
                return false;

            // One read of the whole list before any unbanning starts.
            Dictionary<ulong, BanRecord> snapshot = null;
            if (Core.Bans.ListAvailable)
            {
                List<BanRecord> records = Core.Bans.Snapshot(out bool listed, out bool complete);

                // The snapshot is used only when the list was read whole. Otherwise presence is
                // checked one id at a time below.
                if (listed && complete)
                {
                    snapshot = new Dictionary<ulong, BanRecord>(records.Count);

                    foreach (BanRecord record in records)
                        snapshot[record.SteamId] = record;
                }
            }

            long nowUnix = BanExpiryCore.ToUnix(DateTime.UtcNow);
            bool changed = false;
            bool liftedAny = false;

            // A list copy: entries may change while the loop runs.
            foreach (BanExpiryEntry entry in new List<BanExpiryEntry>(entries.Values))
            {
                // A login overlay's copy expiry: the overlay never sweeps.
                if (LobbyScope.IsOverlayBan(entry.SteamId))
                    continue;

                bool listAvailable;
                // createdTicks stays 0 when the ban is absent from the snapshot, and when presence
                // comes from IsBanned, which gives no created moment.
                long createdTicks = 0;
                bool present;
                BanRecord record;

                if (snapshot != null)
                {
                    listAvailable = true;
                    present = snapshot.TryGetValue(entry.SteamId, out record);

                    if (present)
                        createdTicks = record.CreatedUtc.Ticks;
                }
                else if (Core.Bans.IsBannedAvailable)
                    present = Core.Bans.IsBanned(entry.SteamId, out listAvailable);
                else
                {
                    // With no way to look, the ban is taken as present and the list as unreadable,
                    // and Judge decides from that.
                    listAvailable = false;
                    present = true;
                }

                BanExpiryVerdict verdict = BanExpiryCore.Judge(entry, nowUnix, listAvailable, present, createdTicks);

                if (verdict != BanExpiryVerdict.Lift)
                {
                    if (verdict == BanExpiryVerdict.Drop)
                    {
                        // The ban was lifted by hand or made again since - the expiry no longer applies to it.
                        Core.Plugin.Logger.LogInfo($"Timed ban of {entry.SteamId}: no longer this mod's to lift (lifted by hand, or banned again since) - expiry dropped");
                        entries.Remove(entry.SteamId);
                        changed = true;
                    }

                    continue;
                }

                // The name comes from the snapshot when there is one, otherwise from the steam id
                // as text.
                string name = snapshot != null && snapshot.TryGetValue(entry.SteamId, out BanRecord unbannedRecord)
                    ? UI.MenuUiHelpers.SanitizedBanName(unbannedRecord)
                    : entry.SteamId.ToString();

                if (Core.Bans.TryUnban(entry.SteamId))
                {
                    Core.AuditEvents.BanExpired(name, entry.SteamId.ToString());
                    Core.Plugin.Logger.LogInfo($"Timed ban expired: {name} ({entry.SteamId}) - lifted");
                    liftedAny = true;
                }
                else if (liftFailuresLogged.Add(entry.SteamId))
                {
                    // Kept and retried on the next sweep - the ban was not lifted.
                    // Logged once per expiry, not once per sweep.
                    Core.Plugin.Logger.LogWarning($"Timed ban of {name} ({entry.SteamId}) ran out but it could not be lifted - retrying every {SweepIntervalSeconds:0} s");
                }
            }

            // Only dropped entries cause a write. A lift alone writes nothing here.
            if (changed)
                Save();

            // This reports lifts only, and drives the list broadcast in SweepAll.
            return liftedAny;
        }

        internal static long CreatedTicksOf(ulong steamId) => Core.Bans.CreatedTicksOf(steamId);

        // Folds a re-read of the expiry file into the in-memory dictionary - the disk's own lines plus this session's.
        private static bool MergeFromDisk(string text)
        {
            // A merge needs both readable text and a dictionary already in memory.
            if (text == null || entries == null)
                return false;

            fileUnreadable = false;

            Dictionary<ulong, BanExpiryEntry> fromDisk = BanExpiryCore.Parse(text);

            // Ids forgotten during the outage are removed from the disk side first, so the merge
            // cannot bring them back.
            foreach (ulong steamId in forgottenWhileUnreadable)
                fromDisk.Remove(steamId);

            forgottenWhileUnreadable.Clear();

            // For the same id, the in-memory entry beats the disk line. For example, disk {A, B}
            // and memory {A', C} merge to {A', B, C}.
            foreach (KeyValuePair<ulong, BanExpiryEntry> kv in entries)
                fromDisk[kv.Key] = kv.Value;

            entries = fromDisk;
            return true;
        }

        private static void Save()
        {
            if (entries == null)
                return;

            // While the file is unreadable, a write happens only after a merge. Writing this
            // session's entries alone would erase disk lines that were never read.
            if (fileUnreadable && !MergeFromDisk(file.Read()))
            {
                Core.Plugin.Logger.LogWarning("SharePermissions.BanExpiry.dat is unreadable - timed ban change not saved");
                return;
            }

            file.Write(BanExpiryCore.Serialize(entries.Values));
        }
    }
}
