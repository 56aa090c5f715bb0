using System;
using System.Collections.Generic;
using SharePermissions.Net;

namespace SharePermissions.Players
{
    /// <summary>
    /// The host's REMOVAL REASONS per steam id, each tied to the ban's created moment. FILE not room data - the same
    /// arrangement as the expiry store: host material kept on the host's machine.
    /// </summary>
    internal static class BanReasonStore
    {
        private static readonly SharePermissions.Core.PrivateTextFile file =
            new SharePermissions.Core.PrivateTextFile("SharePermissions.BanReasons.dat");

        // Steam ids forgotten while the file sat unreadable - see Forget.
        private static readonly HashSet<ulong> forgottenWhileUnreadable = new HashSet<ulong>();

        private static Dictionary<ulong, BanReasonEntry> entries;
        private static bool fileUnreadable;
        private static DateTime nextUnreadableRetry;

        private static Dictionary<ulong, BanReasonEntry> Entries
        {
            get
            {
                // An edit made to the file from outside drops the cache, so the file is read again
                // below.
                if (entries != null && file.ChangedOutside())
                    entries = null;

                // While unreadable, a disk re-read is tried at most every 30 seconds, and a
                // successful merge is saved at once.
                if (entries != null && fileUnreadable && DateTime.UtcNow >= nextUnreadableRetry)
                {
                    nextUnreadableRetry = DateTime.UtcNow.AddSeconds(30);

                    if (MergeFromDisk(file.Read()))
                        Save();
                }

                if (entries != null)
                    return entries;

                string text = file.Read();
                // A null read marks the file unreadable, and Save refuses to write until a merge
                // succeeds.
                fileUnreadable = text == null;
                entries = RemovalReasons.ParseStore(text);
                return entries;
            }
        }

        // Stores the reason code for a ban's created moment. An empty code forgets the reason.
        // StandIn: the code travels in the room copy (BanReasonCode column).
        internal static void Record(ulong steamId, string code, long createdTicks)
        {
            if (steamId == 0)
                return;

            // Normalize runs first, so a code that normalizes to "" counts as no reason.
            string normalized = RemovalReasons.Normalize(code);

            if (LobbyScope.IsStandIn)
            {
                LobbyCopy view = LobbyScope.Copy;

                if (view != null && view.Bans.TryGetValue(steamId, out LobbyBan ban) && ban.ReasonCode != normalized)
                    LobbyScope.SetBanReasonCode(steamId, normalized);

                return;
            }

            if (normalized.Length == 0)
            {
                Forget(steamId);
                return;
            }

            // The created moment ties the reason to this ban. Annotate matches on it, so a ban
            // made again later does not inherit the reason.
            Entries[steamId] = new BanReasonEntry(steamId, normalized, createdTicks);
            Save();
        }

        internal static void Forget(ulong steamId)
        {
            if (LobbyScope.IsStandIn)
                return; // StandIn: an unbanned player's room copy has no ban - nothing local to forget

            // If the file sat unreadable, the automatic merge-retry would re-add the forgotten entry from disk.
            // The mark below survives the merge retry and is consumed the moment the disk is readable again.
            if (fileUnreadable)
                forgottenWhileUnreadable.Add(steamId);

            // No entry means no write.
            if (!Entries.Remove(steamId))
                return;

            Save();
        }

        // Decorates a ban list (for the ban board) with the reason codes - match by steam id AND created moment.
        internal static void Annotate(List<BanRecord> records)
        {
            // StandIn: the room copy IS the view - reasons are decoded straight off its ban rows.
            if (LobbyScope.IsStandIn)
                return;

            Dictionary<ulong, BanReasonEntry> reasons = Entries;

            if (reasons.Count == 0)
                return;

            // Every stored reason starts out unmatched.
            HashSet<ulong> seen = new HashSet<ulong>(reasons.Keys);

            for (int index = 0; index < records.Count; index++)
            {
                // Both the id and the created moment must match. A ban lifted and made again has a
                // new created moment and gets no reason.
                if (reasons.TryGetValue(records[index].SteamId, out BanReasonEntry reason) &&
                    RemovalReasons.Matches(reason, records[index].CreatedUtc.Ticks))
                {
                    seen.Remove(reason.SteamId);
                    records[index] = records[index].WithReasonCode(reason.Code);
                }
            }

            // A reason that matched no ban on the list is dead: the ban was lifted or made again outside this mod.
            if (seen.Count == 0 || fileUnreadable)
                return;

            foreach (ulong steamId in seen)
                reasons.Remove(steamId);

            // For example, 3 stored reasons of which 2 matched drops 1 and logs "1 entry".
            Core.Plugin.Logger.LogInfo($"Ban reasons: {seen.Count} entr{(seen.Count == 1 ? "y" : "ies")} dropped - the ban was lifted or made again outside this mod");
            Save();
        }

        // Same protocol as BanExpiryStore.MergeFromDisk - fold the disk's lines in, so a later Save rewrites the whole
        // file rather than losing entries on disk.
        private static bool MergeFromDisk(string text)
        {
            if (text == null || entries == null)
                return false;

            fileUnreadable = false;

            Dictionary<ulong, BanReasonEntry> fromDisk = RemovalReasons.ParseStore(text);

            // Forgetting an entry must not be undone by the merge-retry.
            foreach (ulong steamId in forgottenWhileUnreadable)
                fromDisk.Remove(steamId);

            forgottenWhileUnreadable.Clear();

            foreach (KeyValuePair<ulong, BanReasonEntry> kv in entries)
                fromDisk[kv.Key] = kv.Value;

            entries = fromDisk;
            return true;
        }

        private static void Save()
        {
            if (entries == null)
                return;

            // While unreadable, a write happens only after the disk lines are merged in, so none
            // are erased unseen.
            if (fileUnreadable && !MergeFromDisk(file.Read()))
            {
                Core.Plugin.Logger.LogWarning("SharePermissions.BanReasons.dat is unreadable - ban reason change not saved");
                return;
            }

            file.Write(RemovalReasons.SerializeStore(entries.Values));
        }
    }
}
