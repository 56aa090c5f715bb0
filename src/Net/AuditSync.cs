using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;

namespace SharePermissions.Net
{
    internal static class AuditSync
    {
        private static bool initialized;

        // Master side: mirror every new audit entry to the moderators in
        // the room; the kind rides along unless it is "none"
        internal static void Init()
        {
            // Subscribing twice would send every entry twice to each moderator.
            if (initialized)
                return;
            initialized = true;
            AuditLog.EntryWritten += (line, kind) => OnEntryWritten(line, kind);
        }

        private static void OnEntryWritten(string entry, string kind)
        {
            // Only the master client forwards entries.
            if (!SemiFunc.IsMasterClient())
                return;
            // -1 excludes nobody, since actor numbers are positive.
            int[] targets = ModeratorActors.InRoomExcept(-1);
            if (targets.Length == 0)
                return;

            // With "none" the payload has one element; otherwise it has two.
            object[] args = kind == "none"
                ? new object[] { entry }
                : new object[] { entry, kind };
            CommandSender.SendToActors("AuditSync", args, targets);
        }

        // Replays the whole audit backlog to one moderator; duplicates are
        // tolerated on the receiving side.
        internal static void SendBacklogTo(int actorNumber)
        {
            if (!SemiFunc.IsMasterClient())
                return;
            int[] target = new[] { actorNumber };
            // One message per line, sent without a kind.
            foreach (string line in AuditLog.GetEntries())
                CommandSender.SendToActors("AuditSync", new object[] { line }, target);
        }
    }

    // SHA-256 of the secret joined with the SteamID, as lowercase hex.
    internal static class Auth
    {
        internal static string ComputeAuthHash(string secret, string steamId)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                // The two strings are joined with no separator before hashing, so only their
                // concatenation counts.
                byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(secret + steamId));
                System.Text.StringBuilder sb = new System.Text.StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }

    // The ban list, enforced on arrival by the master client. Every joiner
    // is checked against both their Steam login and their announced Steam
    // id; checks retry until both sides are read or the give-up time runs
    // out. Banned joiners who were in the room before a hand-over are
    // spared.
    internal static class BanGate
    {
        private const float TickSeconds = 1f;
        /// <summary>
        /// A joiner still unresolved 60 seconds after arrival or re-queueing is dropped from the
        /// queue.
        /// </summary>
        private const float GiveUpSeconds = 60f;
        private static float nextTick;

        // actor -> arrival time + per-side done marks
        private sealed class Pending
        {
            internal float Since;
            internal bool VerifiedChecked;
            internal bool AnnouncedChecked;
        }

        private static readonly Dictionary<int, Pending> pending = new Dictionary<int, Pending>();

        // actors already refused, so the audit line is written once per stay
        private static readonly HashSet<int> refused = new HashSet<int>();

        // spared actors already logged, so the note is written once per stay
        private static readonly HashSet<int> exemptLogged = new HashSet<int>();

        // set when the ban list changes: everyone in the room is re-checked
        private static bool requeueAll;
        private static bool subscribed;
        private static bool wasMaster;

        private static bool unreadableLogged;

        internal static void Reset()
        {
            pending.Clear();
            refused.Clear();
            exemptLogged.Clear();
            requeueAll = false;
        }

        internal static void Forget(int actor)
        {
            pending.Remove(actor);
            refused.Remove(actor);
            exemptLogged.Remove(actor);
        }

        internal static void OnPlayerEntered(Player player)
        {
            EnsureSubscribed();
            // Only the master client queues joiners; others just make sure the subscription
            // exists.
            if (player == null || player.IsLocal || !PhotonNetwork.IsMasterClient)
                return;
            // Real time since startup is unaffected by the game's time scale.
            float now = UnityEngine.Time.realtimeSinceStartup;
            pending[player.ActorNumber] = new Pending { Since = now };
            // The first check runs at once; unfinished checks are retried in Tick.
            Check(player.ActorNumber, now);
        }

        internal static void Tick()
        {
            EnsureSubscribed();
            float now = UnityEngine.Time.realtimeSinceStartup;
            if (now < nextTick)
                return;
            nextTick = now + TickSeconds;
            // Clearing wasMaster makes a later takeover re-check everyone in the room.
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
            {
                if (pending.Count > 0)
                    pending.Clear();
                requeueAll = false;
                wasMaster = false;
                return;
            }
            if (!wasMaster)
            {
                // authority handed over: everyone already in the room is
                // re-checked
                wasMaster = true;
                requeueAll = true;
            }

            // refused joiners stay gone until they leave and rejoin
            if (requeueAll)
            {
                requeueAll = false;
                foreach (Player p in PhotonNetwork.PlayerListOthers)
                {
                    if (p == null || refused.Contains(p.ActorNumber))
                        continue;
                    pending[p.ActorNumber] = new Pending { Since = now };   // fresh grace window
                }
            }
            if (pending.Count == 0)
                return;
            // A copy is iterated because Check removes entries.
            foreach (int actor in new List<int>(pending.Keys))
                Check(actor, now);
        }

        private static void EnsureSubscribed()
        {
            if (subscribed)
                return;
            subscribed = true;
            // Subscribed only once; after a change, everyone is re-checked on the next tick.
            Bans.Changed += () => { requeueAll = true; };
        }

        private static void Check(int actor, float now)
        {
            if (!pending.TryGetValue(actor, out Pending entry))
                return;
            bool exempt = HandoverExemptActors.Contains(actor);
            Room room = PhotonNetwork.CurrentRoom;
            Player player = room?.GetPlayer(actor);
            // Departed players, this machine and the master client are never checked.
            if (room == null || player == null || player.IsLocal || player.IsMasterClient)
            {
                pending.Remove(actor);
                return;
            }
            // The lobby owner is never checked.
            if (LobbyOwner.IsOwnerActor(actor))
            {
                pending.Remove(actor);
                return;
            }

            bool couldNotTell = false;
            if (!entry.VerifiedChecked)
            {
                // Without PublishUserId the room shares no Steam login, so this side counts as
                // done.
                if (!room.PublishUserId)
                {
                    entry.VerifiedChecked = true;   // no Steam login to read
                }
                else if (SteamIdText.TryParse(player.UserId, out ulong verifiedId) && verifiedId != 0)
                {
                    // A side counts as done only on a decisive verdict; otherwise it is retried
                    // next tick.
                    entry.VerifiedChecked = Ask(verifiedId, out bool banned, ref couldNotTell);
                    if (banned)
                    {
                        if (exempt)
                        {
                            Spare(player, verifiedId.ToString(), true);
                            return;
                        }
                        Refuse(player, verifiedId, true);
                        return;
                    }
                }
            }
            if (!entry.AnnouncedChecked)
            {
                PlayerAvatar avatar = PlayerRegistry.Instance.AvatarForActor(actor);
                string announced = avatar != null ? SemiFunc.PlayerGetSteamID(avatar) : null;
                // With no avatar or no parseable id yet, this side stays open for a retry.
                if (SteamIdText.TryParse(announced, out ulong announcedId) && announcedId != 0)
                {
                    entry.AnnouncedChecked = Ask(announcedId, out bool banned, ref couldNotTell);
                    if (banned)
                    {
                        if (exempt)
                        {
                            Spare(player, announcedId.ToString(), false);
                            return;
                        }
                        Refuse(player, announcedId, false);
                        return;
                    }
                }
            }
            if (entry.VerifiedChecked && entry.AnnouncedChecked)
            {
                pending.Remove(actor);
                return;
            }
            // couldNotTell reflects only this last attempt, so the warning depends on that alone.
            if (now - entry.Since > GiveUpSeconds)
            {
                pending.Remove(actor);
                if (couldNotTell)
                    Plugin.Logger.LogWarning(
                        $"Ban list: actor {actor} could not be checked - no ban list could be read");
            }
        }

        // one side of the check; returns true when the verdict is decisive
        private static bool Ask(ulong steamId, out bool banned,
            ref bool couldNotTell)
        {
            // The verdict is undecided only when known is false and the own list is
            // unreadable. In every other case it is final.
            banned = Bans.IsBanned(steamId, out bool known);
            if (!known && Bans.OwnListReadable)
                return true;   // decisive: "clean" is the true verdict
            if (known && !Bans.OwnListReadable
                && !unreadableLogged)
            {
                unreadableLogged = true;
                Plugin.Logger.LogWarning(
                    "Ban list: SharePermissions.Bans.dat is unreadable - joiners are checked against BanEnforcer only until it can be read");
            }
            if (!known)
            {
                couldNotTell = true;
                // One flag guards both warnings, so only the first of them is ever logged.
                if (!unreadableLogged)
                {
                    unreadableLogged = true;
                    Plugin.Logger.LogWarning(
                        "Ban list: no ban list can be read - joiners are not checked until one can");
                }
            }
            return known;
        }

        // A banned player who was in the room before the hand-over is kept;
        // the note is logged once per stay.
        private static void Spare(Player player, string steamId, bool verified)
        {
            int actor = player.ActorNumber;
            pending.Remove(actor);   // nothing more to check
            // Forget or Reset clears this mark; until then the log line, audit entry and notice
            // are written once.
            if (!exemptLogged.Add(actor))
                return;
            // an unnamed joiner logs as "Unknown", not a blank
            string name = MenuUiHelpers.SanitizePlayerName(player.NickName, "Unknown");
            Plugin.Logger.LogWarning(
                $"Ban list: {name} (actor {actor}, Steam ID {steamId}, {(verified ? "Steam login" : "announced id")}) is on the ban list but was in the room before the hand-over - not removed");
            AuditEvents.BannedKeptAfterHandover(player.NickName, actor, steamId, verified);
            NotificationCenter.EnqueueReply(
                Loc.T("On your ban list, kept after the hand-over: {0}",
                MenuUiHelpers.ShownPlayerName(player.NickName, actor)),
                ModStyle.SevBan);
        }

        private static void Refuse(Player player, ulong steamId, bool verified)
        {
            int actor = player.ActorNumber;
            pending.Remove(actor);   // nothing more to check
            // A default expiry means no expiry is stored, so only a ban with a stored expiry
            // counts as timed.
            bool timed = BanExpiryStore.ExpiryOf(steamId) != default(DateTime);
            string steamIdText = steamId.ToString();
            // The log and audit line are written once per stay, but the kick is repeated on every
            // call.
            if (refused.Add(actor))
            {
                // an unnamed refusal must still log a findable name
                string name = MenuUiHelpers.SanitizePlayerName(player.NickName, "Unknown");
                Plugin.Logger.LogWarning(
                    $"Banned player refused: {name} (actor {actor}, Steam ID {steamIdText}, {(verified ? "Steam login" : "announced id")}) - on the ban list{(timed ? " (timed: kicked, not room-banned)" : "")}");
                AuditEvents.BannedJoinRefused(player.NickName, actor, steamIdText, verified);
            }
            GameActions.TellRemoved(actor, true, true, true, "");
            // A room ban is applied only for bans that are not timed.
            GameActions.KickByActorNumber(actor, !timed);
        }
    }
}
