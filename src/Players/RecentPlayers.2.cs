using System;
using System.Collections.Generic;
using Photon.Pun;
using SharePermissions.Core;
using SharePermissions.UI;
using Steamworks;
using UnityEngine;

namespace SharePermissions.Players
{
    /// Persisted known-player directory (`Recently Played With`), remembered
    /// across room leaves and restarts. Stars, recency, sessions, playtime and
    /// hosted counts are this client's alone.
    internal sealed class RecentPlayer
    {
        internal string SteamId = "";
        internal string Name = "";
        internal long FirstUnix;
        internal long LastUnix;
        internal int Sessions;
        internal int Minutes;
        internal int Hosted;
        internal string Lobby = "";
        internal bool Starred;
    }

    internal static class RecentPlayers
    {
        private const float MinuteSeconds = 60f;
        private static readonly PrivateTextFile file = new PrivateTextFile("SharePermissions.RecentPlayers.dat");
        private static readonly TimeSpan UnreadableRetry = TimeSpan.FromSeconds(5);
        /// Per-room sighting throttle: one bump per Steam ID per room.
        private static readonly HashSet<string> countedThisRoom = new HashSet<string>(StringComparer.Ordinal);

        private static Dictionary<string, RecentPlayer> players;
        private static bool fileUnreadable;
        private static DateTime nextRetryUtc;
        /// <summary>
        /// Zero means "not timing"; the first Tick in a room only starts the minute clock.
        /// </summary>
        private static float nextMinuteAt;

        /// Debounced persistence state.
        private static bool dirty;
        /// <summary>
        /// dirtySince marks the first unsaved change and lastChange the newest; SaveDue receives
        /// both, together with the retry backoff.
        /// </summary>
        private static float dirtySince;
        private static float lastChange;
        private static float retryNotBefore;
        private static bool steamFailureLogged;

        /// Monotonic mutation counter for menu lists (mutation, reload).
        internal static int Revision { get; private set; }

        private static Dictionary<string, RecentPlayer> Players {
            get {
                // Another process (a second open game, a manual edit) may have
                // changed the file outside our view. With no pending changes,
                // drop the cache and re-read instead of overwriting those
                // players later. An unreadable file is retried below instead.
                if (players != null && !fileUnreadable && !dirty && file.ChangedOutside())
                    players = null;
                if (players != null && (!fileUnreadable || DateTime.UtcNow < nextRetryUtc)) {
                    // During the retry window an unreadable file makes every reader see no
                    // directory, so no sighting or edit is applied to a placeholder cache.
                    if (fileUnreadable)
                        return null;
                    return players;
                }
                nextRetryUtc = DateTime.UtcNow + UnreadableRetry;
                string payload = file.Read();
                fileUnreadable = payload == null;
                // Even an unreadable read replaces the cache, dropping any previously loaded
                // players from memory.
                players = RecentPlayersCore.Parse(payload);
                // Every reload bumps Revision so menus rebuild their lists.
                Revision++;
                return fileUnreadable ? null : players;
            }
        }

        /// True while the file is unreadable: the directory is live but its
        /// updates are not retained. Probing forces the retry.
        internal static bool FileUnreadable { get { _ = Players; return fileUnreadable; } }

        internal static int Count => Players?.Count ?? 0;

        internal static List<RecentPlayer> All()
        {
            var map = Players;
            if (map == null)
                return new List<RecentPlayer>();
            return new List<RecentPlayer>(map.Values);
        }

        internal static RecentPlayer Find(string steamId)
        {
            if (steamId != null) {
                var map = Players;
                if (map != null && map.TryGetValue(steamId, out RecentPlayer player))
                    return player;
            }
            return null;
        }

        /// A remote player joined the room: upsert their directory entry.
        /// Runs for every remote join — gate inside.
        internal static void OnPresent(Photon.Realtime.Player player)
        {
            try {
                if (player == null || player.IsLocal || !ModConfig.RememberRecentPlayers.Value)
                    return;
                string steamId = PlayerRegistry.Instance.ResolveNow(player.ActorNumber);
                // The local player is never listed.
                if (!SteamIdText.IsWellFormed(steamId) || steamId == ModerationActions.LocalSteamId)
                    return;
                var map = Players;
                if (map == null)
                    return;
                // CountsSession is decided before NoteSeen, so only the first sighting of an ID in
                // a room counts a session and reports it to Steam.
                bool counted = RecentPlayersCore.CountsSession(countedThisRoom, map, steamId);
                string name = MenuUiHelpers.SanitizePlayerName(player.NickName, "");
                RecentPlayersCore.NoteSeen(map, steamId, name,
                    SharePermissions.Net.Commands.GrantTokenCommand.CurrentLobbyLabel(),
                    NowUnix, counted, player.IsMasterClient);
                MarkChanged();
                // Steam is told once per player per room, not on every rejoin.
                if (counted)
                    TellSteam(steamId);
            } catch (Exception ex) {
                Plugin.Logger.LogWarning("Recent players: recording a sighting failed: " + ex.Message);
            }
        }

        internal static bool SetStar(string steamId, bool starred)
        {
            var player = Find(steamId);
            if (player == null || player.Starred == starred)
                return false;
            player.Starred = starred;
            MarkChanged();
            return true;
        }

        internal static bool Forget(string steamId)
        {
            var map = Players;
            if (map == null || !map.Remove(steamId))
                return false;
            MarkChanged();
            return true;
        }

        /// Start over: everyone forgotten, immediate write.
        internal static void Clear()
        {
            var map = Players;
            if (map == null || map.Count == 0)
                return;
            map.Clear();
            MarkChanged();
            // Clearing is written at once instead of waiting out the debounce window.
            Flush(immediate: true);
        }

        /// Game-thread heartbeat: awards playtime in room and writes on the
        /// debounce schedule.
        internal static void Tick()
        {
            float now = Time.realtimeSinceStartup;
            if (PhotonNetwork.InRoom && ModConfig.RememberRecentPlayers.Value) {
                if (nextMinuteAt <= 0f) {
                    nextMinuteAt = now + MinuteSeconds;
                } else if (now >= nextMinuteAt) {
                    nextMinuteAt = now + MinuteSeconds;
                    // The clock is re-armed from now rather than from the old deadline, so a late
                    // Tick grants one minute, not a burst.
                    AccrueMinute();
                }
            }
            // Flushing runs on every Tick, even outside a room or with recording off, so pending
            // changes are still saved.
            Flush(immediate: false);
        }

        /// Leaving the room: flush now and allow a fresh session bump on the
        /// next join. Entries are never removed by this.
        internal static void ResetRoom()
        {
            // Flushed before the per-room set is cleared, so the last minutes and sightings of the
            // room are written first.
            Flush(immediate: true);
            countedThisRoom.Clear();
            nextMinuteAt = 0f;
        }

        /// Write a pending change now (leaving, quitting) or once it has aged
        /// past the debounce window. Failures retry on a backoff.
        internal static void Flush(bool immediate)
        {
            if (!dirty)
                return;
            float now = Time.realtimeSinceStartup;
            if (!RecentPlayersCore.SaveDue(immediate, now, lastChange, dirtySince, retryNotBefore))
                return;
            // The pending change is discarded; when the cache reloads it replaces the in-memory
            // edits.
            if (players == null || fileUnreadable) {
                // Nothing loaded to write, or the file had content we could
                // not parse: never overwrite it from a cache.
                dirty = false;
                return;
            }
            if (file.Write(RecentPlayersCore.Serialize(players.Values))) {
                dirty = false;
                retryNotBefore = 0f;
            } else {
                // A failed write stays dirty and is retried no sooner than five seconds later.
                retryNotBefore = now + 5f;
            }
        }

        private static void AccrueMinute()
        {
            var room = PhotonNetwork.CurrentRoom;
            if (room == null)
                return;
            var map = Players;
            if (map == null)
                return;
            long now = NowUnix;
            bool changed = false;
            foreach (Photon.Realtime.Player player in room.Players.Values) {
                if (player == null || player.IsLocal || MemberPresence.StateOf(player.ActorNumber) != MemberState.Present)
                    continue;
                string steamId = PlayerRegistry.Instance.TryGetSteamId(player.ActorNumber);
                // Minutes go only to players whose session was counted in this room and who are
                // currently Present.
                if (steamId == null || !countedThisRoom.Contains(steamId))
                    continue;
                changed |= RecentPlayersCore.AddMinute(map, steamId, now);
            }
            if (changed)
                MarkChanged();
        }

        private static void MarkChanged()
        {
            float now = Time.realtimeSinceStartup;
            // dirtySince is set only on the clean-to-dirty transition, so continuous changes
            // cannot push it forward.
            if (!dirty)
                dirtySince = now;
            dirty = true;
            lastChange = now;
            Revision++;
        }

        private static void TellSteam(string steamId)
        {
            if (!SteamUtils.TryParseValidSteamId(steamId, out SteamId id))
                return;
            try {
                if (SteamClient.IsValid)
                    SteamFriends.SetPlayedWith(id);
            } catch (Exception ex) {
                // Only the first failure is logged for the rest of the process, so a broken Steam
                // client does not flood the log.
                if (steamFailureLogged)
                    return;
                steamFailureLogged = true;
                Plugin.Logger.LogWarning("Recent players: Steam's played-with call failed (logged once): " + ex.Message);
            }
        }

        private static long NowUnix => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }
}
