using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Net.Commands;
using SharePermissions.UI;
using Steamworks;
using UnityEngine;

namespace SharePermissions.Players
{
    // One remembered player, keyed by Steam id, with enough kept to name them later.
    internal sealed class RecentPlayer
    {
        internal string SteamId = "";
        internal string Name = "";
        internal string Lobby = "";
        internal long FirstUnix;
        internal long LastUnix;
        internal int Sessions;
        internal int Minutes;
        internal int Hosted;

        // Names seen over time.
        internal List<string> Names = new List<string>();

        // Last seen looks, as look text and hex colours.
        internal string Look = "";
        internal string BuiltLook = "";
        internal string TopHex = "";
        internal string BottomHex = "";
        internal string NameHex = "";

        // Last seen health and death.
        internal int Health = -1;
        internal int HealthMax;
        internal bool Died;

        internal bool Starred;
    }

    // The recorder of players met in rooms, and its Steam played-with report.
    internal static class RecentPlayers
    {
        // Time together accrues a minute at a time while the member is present.
        const float MinuteSeconds = 60f;

        // Every member's look and colours are re-snapshotted every couple of seconds.
        const float LooksSeconds = 2f;
        static float nextLooksAt;
        static float nextMinuteAt;

        /// <summary>
        /// Null until first loaded, and again whenever an outside edit forces a re-read.
        /// </summary>
        static Dictionary<string, RecentPlayer> players;
        private static readonly PrivateTextFile file = new PrivateTextFile("SharePermissions.RecentPlayers.dat");

        static bool fileUnreadable;
        static DateTime nextRetryUtc;
        static readonly TimeSpan UnreadableRetry = TimeSpan.FromSeconds(5);

        // Saves are coalesced: SaveDue decides from the last change and the first unsaved one.
        static bool dirty;
        static float dirtySince;
        static float lastChange;
        static float retryNotBefore;
        static bool steamFailureLogged;

        // Sessions count once per Steam id per room; process-local, cleared at the room reset.
        static readonly HashSet<string> countedThisRoom = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Bumped on every load and every change, so a view knows when to re-read.
        /// </summary>
        internal static int Revision { get; private set; }

        static Dictionary<string, RecentPlayer> Players
        {
            get
            {
                // An outside edit is picked up only while nothing is unsaved. With pending
                // changes, the next save writes over it.
                if (players != null && !fileUnreadable && !dirty && file.ChangedOutside())
                    players = null; // edited on disk: re-read instead of clobbering
                // Inside the retry window an unreadable file keeps answering null, so callers
                // record nothing.
                if (players != null && (!fileUnreadable || DateTime.UtcNow < nextRetryUtc))
                    return fileUnreadable ? null : players;
                nextRetryUtc = DateTime.UtcNow + UnreadableRetry;
                // An unreadable file is never saved over until it reads again.
                string payload = file.Read();
                fileUnreadable = payload == null;
                players = RecentPlayersCore.Parse(payload); // a genuinely fresh install parses empty, writable
                // Every open view re-reads instead of rendering the stale copy.
                Revision++;
                return fileUnreadable ? null : players;
            }
        }

        // True while the file can't be read; nothing is recorded then.
        internal static bool FileUnreadable
        {
            get
            {
                // Touching Players runs the load or retry, so the flag reflects the latest
                // attempt.
                _ = Players;
                return fileUnreadable;
            }
        }

        internal static int Count => Players?.Count ?? 0;

        internal static List<RecentPlayer> All()
        {
            var map = Players;
            return map == null ? new List<RecentPlayer>() : new List<RecentPlayer>(map.Values);
        }

        internal static RecentPlayer Find(string steamId)
        {
            var map = Players;
            return steamId != null && map != null && map.TryGetValue(steamId, out RecentPlayer player)
                ? player : null;
        }

        // A member appeared (or was already here when this machine joined): one sighting, with
        // the nickname as shown — names are display, never keys. A new session is also reported
        // to Steam.
        internal static void OnPresent(Photon.Realtime.Player player)
        {
            try
            {
                if (player == null || player.IsLocal || !ModConfig.RememberRecentPlayers.Value) return;
                string steamId = PlayerRegistry.Instance.ResolveNow(player.ActorNumber);
                if (!SteamIdText.IsWellFormed(steamId) || steamId == ModerationActions.LocalSteamId) return;

                var map = Players;
                if (map == null) return;
                // Decided before NoteSeen. A second appearance of the same id in the same room is
                // a sighting, not a session.
                bool session = RecentPlayersCore.CountsSession(countedThisRoom, map, steamId);
                string name = MenuUiHelpers.SanitizePlayerName(player.NickName, "");
                RecentPlayersCore.NoteSeen(
                    map, steamId, name,
                    GrantTokenCommand.CurrentLobbyLabel(), NowUnix,
                    session, player.IsMasterClient);
                MarkChanged();

                // Steam hears about each id at most once per room.
                if (session) TellSteam(steamId);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("Recent players: recording a sighting failed: " + e.Message);
            }
        }

        // A star change is saved like any other edit.
        internal static bool SetStar(string steamId, bool starred)
        {
            RecentPlayer player = Find(steamId);
            // A missing player or an unchanged star neither marks a change nor bumps Revision.
            if (player == null || player.Starred == starred) return false;
            player.Starred = starred;
            MarkChanged();
            return true;
        }

        internal static bool Forget(string steamId)
        {
            var map = Players;
            if (map == null || !map.Remove(steamId)) return false;
            MarkChanged();
            return true;
        }

        internal static void Clear()
        {
            var map = Players;
            if (map == null || map.Count == 0) return;
            map.Clear();
            MarkChanged();
            Flush(immediate: true); // a wipe is written at once
        }

        // Every render reads the store; this changes what it reads (and so the version).
        static void MarkChanged()
        {
            var now = Time.realtimeSinceStartup;
            // dirtySince keeps the time of the first unsaved change, while lastChange moves with
            // every edit. SaveDue weighs both.
            if (!dirty) dirtySince = now;
            dirty = true;
            lastChange = now;
            Revision++;
        }

        internal static void Tick()
        {
            float now = Time.realtimeSinceStartup;
            if (PhotonNetwork.InRoom && ModConfig.RememberRecentPlayers.Value)
            {
                if (nextMinuteAt <= 0f) nextMinuteAt = now + MinuteSeconds; // the first tick arms, never fires
                else if (now >= nextMinuteAt)
                {
                    // Rescheduled from now rather than from the due time, so a long stall accrues
                    // one minute, not a catch-up.
                    nextMinuteAt = now + MinuteSeconds;
                    AccrueMinute();
                }

                if (now >= nextLooksAt)
                {
                    nextLooksAt = now + LooksSeconds;
                    SnapshotLooks();
                }
            }
            // Runs on every tick, even outside a room, so pending saves still land after leaving.
            Flush(immediate: false);
        }

        // The room reset: save what is pending and start counting afresh.
        internal static void ResetRoom()
        {
            // Pending edits are written before the per-room counters are cleared.
            Flush(immediate: true);
            countedThisRoom.Clear();
            nextMinuteAt = 0f;
            nextLooksAt = 0f;
        }

        // Writes the store once a save is due.
        internal static void Flush(bool immediate)
        {
            if (!dirty) return;
            float now = Time.realtimeSinceStartup;
            if (!RecentPlayersCore.SaveDue(immediate, now, lastChange, dirtySince, retryNotBefore)) return;
            // With no readable store, the pending flag is dropped instead of writing over the
            // file.
            if (players == null || fileUnreadable) { dirty = false; return; } // unreadable: never written over
            if (file.Write(RecentPlayersCore.Serialize(players.Values))) { dirty = false; retryNotBefore = 0f; }
            else retryNotBefore = now + RecentPlayersCore.SaveRetrySeconds;
        }

        internal static void OnLeft(Photon.Realtime.Player player)
        {
            if (player == null || player.IsLocal) return;
            // The departure keeps the member's last health and death along with the look.
            if (Snapshot(player.ActorNumber, withState: true)) MarkChanged();
        }

        static void SnapshotLooks()
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null) return;
            bool changed = false;
            foreach (Photon.Realtime.Player player in room.Players.Values)
            {
                if (player == null || player.IsLocal) continue;
                // Only members present right now.
                if (MemberPresence.StateOf(player.ActorNumber) != MemberPresenceState.Present) continue;
                changed |= Snapshot(player.ActorNumber, withState: true);
            }
            if (changed) MarkChanged();
        }

        // One member's look and (optionally) state, read from their avatar.
        static bool Snapshot(int actor, bool withState)
        {
            try
            {
                if (!ModConfig.RememberRecentPlayers.Value) return false;
                string steamId = PlayerRegistry.Instance.Resolve(actor);
                if (!SteamIdText.IsWellFormed(steamId) || steamId == ModerationActions.LocalSteamId) return false;
                var map = Players;
                // Only ids already recorded by OnPresent get looks. A snapshot never creates an
                // entry.
                if (map == null || !map.TryGetValue(steamId, out RecentPlayer stored)) return false;

                // The head as the rows draw it, when lobby heads are shown.
                PlayerAvatar avatar = PlayerRegistry.Instance.AvatarForActor(actor);
                string look = avatar != null && ModConfig.ShowLobbyHeads.Value
                    ? RecentPlayersCore.LookToText(HeadStyles.ResolveLookForAvatar(avatar)) : null;
                // What the rig is built as right now.
                HeadLook built = HeadStyles.BuiltFor(actor);
                // A stock rig is passed as null rather than as text.
                string builtLook = built.IsStock ? null : RecentPlayersCore.LookToText(built);
                string topHex = null, bottomHex = null;
                if (avatar != null && EscRowHeads.HeadColors(avatar, out Color top, out Color bottom))
                { topHex = ToHex(top); bottomHex = ToHex(bottom); }
                string nameHex = null;
                // The avatar may be null here, and it is passed on as is.
                Color? nameColor = NameColors.ResolveForAvatar(avatar);
                if (nameColor.HasValue) nameHex = ToHex(nameColor.Value);

                bool changed = RecentPlayersCore.NoteLooks(
                    stored, look, builtLook, topHex, bottomHex, nameHex);

                // The state: the very poll the panel reads.
                if (withState && avatar != null)
                {
                    changed |= RecentPlayersCore.NoteState(
                        stored, MembersPanelController.HealthOf(avatar, out int max), max,
                        MembersPanelController.IsDead(avatar));
                }
                return changed;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("Recent players: recording a look failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Six lowercase hex digits with no hash, for example pure red becomes "ff0000".
        /// </summary>
        static string ToHex(Color c) => ColorUtility.ToHtmlStringRGB(c).ToLowerInvariant();

        static void AccrueMinute()
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null) return;
            var map = Players;
            if (map == null) return;
            long now = NowUnix;
            bool changed = false;
            foreach (Photon.Realtime.Player player in room.Players.Values)
            {
                if (player == null || player.IsLocal) continue;
                // Time counts only for members present.
                if (MemberPresence.StateOf(player.ActorNumber) != MemberPresenceState.Present) continue;
                string steamId = PlayerRegistry.Instance.TryGetSteamId(player.ActorNumber);
                // Minutes accrue only for ids whose session was counted this room. Unresolved
                // actors give a null id and are skipped.
                if (steamId != null && countedThisRoom.Contains(steamId))
                    changed |= RecentPlayersCore.AddMinute(map, steamId, now);
            }
            if (changed) MarkChanged();
        }

        static void TellSteam(string steamId)
        {
            // Ids that don't parse as valid Steam ids never reach Steam.
            if (!SteamUtils.TryParseValidSteamId(steamId, out SteamId id)) return;
            try
            {
                // Skipped silently while the Steam client is not initialised.
                if (SteamClient.IsValid) SteamFriends.SetPlayedWith(id);
            }
            catch (Exception e)
            {
                // Logged once only.
                if (steamFailureLogged) return;
                steamFailureLogged = true;
                Plugin.Logger.LogWarning("Recent players: Steam's played-with call failed (logged once): " + e.Message);
            }
        }

        // Wall-clock seconds.
        static long NowUnix => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }
}
