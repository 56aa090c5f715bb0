/*
 * Builds a list of labelled status rows that describe the mod's state in the current Photon room,
 * and writes them to the plugin log. Build calls each summary helper in a fixed order and adds one
 * Line per row through Row. WriteToLog turns those rows into a single framed log message. Most
 * helpers return "-" outside a room and branch on SemiFunc.IsMasterClient, so the same row reads
 * differently for the host and for a client. The helpers read static state held by the network,
 * voice, ban and player subsystems to produce their text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using SharePermissions.Net;
using SharePermissions.Patches;
using SharePermissions.Players;
using SharePermissions.UI;
using SharePermissions.Voice;
using BepInEx;

namespace SharePermissions.Core
{
    internal static class Diagnostics
    {
        /// <summary>
        /// Immutable label and value pair for one row. Build produces these rows and WriteToLog
        /// prints them as "Label: Value".
        /// </summary>
        internal readonly struct Line
        {
            internal string Label { get; }
            internal string Value { get; }
            internal Line(string label, string value) { Label = label; Value = value; }
        }

        /// <summary>
        /// Returns a new list on each call, with rows in the order they are added. The "access
        /// ends" row is added only for moderators, so the row count varies. The capacity of 20 is
        /// only a starting size, and the list grows past it.
        /// </summary>
        internal static List<Line> Build()
        {
            var lines = new List<Line>(20);
            Row("Version", "2.36.1", lines);
            Row("Room", RoomSummary(), lines);
            Row("Lobby advertised", AdvertSummary(), lines);
            Row("Your role", RoleSummary(), lines);
            Row("Host can", HostCapsSummary(), lines);
            Row("Moderator token", TokenSummary(), lines);
            Row("Private files", PrivateFilesSummary(), lines);
            Row("Recent players", RecentSummary(), lines);
            // Null outside a room. It is used only by the Steam IDs row further down.
            var room = PhotonNetwork.CurrentRoom;
            // Outside a room RoleSummary returns "-". That value matches neither named arm, so it
            // falls to the default arm, and ModeratorCapsText.Describe(LocalCaps.Current) is shown
            // even when there is no room.
            string youMay = RoleSummary() switch
            {
                "host" => "everything (you are the host)",
                "player" => "nothing (not a moderator)",
                _ => ModeratorCapsText.Describe(LocalCaps.Current),
            };
            Row("You may", youMay, lines);
            // Labels that start with two spaces read as sub-rows of the row above them. This one
            // belongs under "You may" and appears only when the role string is exactly
            // "moderator".
            if (RoleSummary() == "moderator")
            {
                // Zero or a negative value means no end was given. A positive value is Unix
                // seconds, formatted in UTC with the invariant culture as "yyyy-MM-dd HH:mm UTC",
                // so the text does not depend on the machine's locale.
                Row("  access ends", LocalCaps.AccessEndsUnix > 0L
                    ? DateTimeOffset.FromUnixTimeSeconds(LocalCaps.AccessEndsUnix)
                        .ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture)
                    : "never (permanent, or not said by this host)", lines);
            }
            // The indented rows that follow detail the private voice channel: the local link,
            // members, capture, DSP result, volume, invites, limits and player calls.
            Row("Private channel", ChannelSummary(), lines);
            Row("  your link", LocalChannelSummary(), lines);
            Row("  members", MemberSummary(), lines);
            Row($"  capture", CaptureSummary(), lines);
            Row("  DSP", PrivateVoiceDsp.LastResult, lines);
            Row("  volume", $"{PrivateVoiceLocalPrefs.VolumePercent}%",
                lines);
            Row("  1-on-1 invite", InviteSummary(), lines);
            Row("  1-on-1 limits", LimitSummary(), lines);
            Row("  player calls", PlayerCallsSummary(), lines);
        Row("Mod users", ModUserSummary(), lines);
            Row("LateJoinPlus", LateJoinPlusBridge.Status, lines);
            // Joins up to four parts. The first is the configured join rule. A note is added when
            // the player is in a room but is not the master client. Then comes the pending count,
            // shown only if it is above zero; for example, PendingCount 2 adds ", 2 joiner(s)
            // awaiting identity". A warning comes last when admission could not be verified.
            Row("Who can join", $"{LobbyAccess.Describe(ModConfig.WhoCanJoin.Value)}"
                + (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient ? " (applies when you host)" : "")
                + (LobbyAccess.PendingCount > 0
                    ? $", {LobbyAccess.PendingCount} joiner(s) awaiting identity" : "")
                + (LobbyAccess.AdmissionUnverified
                    ? "; WARNING: this room does not publish the Steam IDs Photon's login reported, "
                      + "so the membership check reads announced ids"
                    : ""),
                lines);
            Row("Host takeover guard",
                ModConfig.BlockHostHijack.Value ? $"on, {HostHijackGuard.Status}" : "off", lines);
            Row("Voice guard",
                ModConfig.VoiceGuard.Value
                    ? $"on, {VoiceGuardPatch.BlockedCount} voice(s) blocked this room"
                    : "off",
                lines);
            // The first part is "-" when there is no current room, otherwise whether this room
            // publishes user ids. The local config setting follows, and a mismatch count is
            // appended only when it is above zero.
            Row("Steam IDs",
                (room is not null
                    ? (room.PublishUserId ? "published by this room" : "not published by this room")
                    : "-")
                + (ModConfig.PublishSteamIds.Value ? "; your lobbies publish" : "; your lobbies do not publish")
                + (SteamIdCheck.Mismatches > 0
                    ? $"; {SteamIdCheck.Mismatches} mismatch(es) this room" : ""),
                lines);
            Row("Protected players", ProtectedSummary(), lines);
            // When the own ban store is unavailable, its count and owed lifts are left out
            // entirely. The BanEnforcer part is always appended, and the "cannot lift" note
            // appears only when that bridge is present but cannot unban.
            Row("Ban list",
                (OwnBanStore.Available
                    ? $"{OwnBanStore.Count} own record(s)"
                      + (OwnBanStore.OwedCount > 0 ? $", {OwnBanStore.OwedCount} lift(s) owed to BanEnforcer" : "")
                    : "own list UNREADABLE (SharePermissions.Bans.dat): nothing is written to it until it reads")
                    + (BanEnforcerBridge.IsAvailable
                        ? $"; BanEnforcer present"
                          + (BanEnforcerBridge.UnbanAvailable ? "" : " (cannot lift: not copied into)")
                        : "; BanEnforcer absent"),
                lines);
            // The ?? fallback text is shown only when DataDirForDisplay is null.
            Row("Private data",
                ModPaths.DataDirForDisplay
                    ?? "UNAVAILABLE - tokens, notes and History are in the BepInEx config folder, which a profile export shares",
                lines);
            return lines;
        }

        /// <summary>
        /// Builds the rows fresh, writes one "Label: Value" line per row between a header and a
        /// footer, and sends everything in one LogInfo call so the block stays together in the log.
        /// The footer is appended without a trailing newline.
        /// </summary>
        internal static void WriteToLog()
        {
            var sb = new StringBuilder(512);
            sb.AppendLine("---- SharePermissions diagnostics ----");
            foreach (Line line in Build())
            {
                sb.AppendLine($"{line.Label}: {line.Value}");
            }

            sb.Append("---- end diagnostics ----");
            Plugin.Logger.LogInfo(sb.ToString());
        }

        /// <summary>
        /// Single point where rows are appended, so every row passes through here in call order.
        /// </summary>
        private static void Row(string label, string value, List<Line> lines)
        {
            lines.Add(new Line(label, value));
        }

        private static string RoomSummary()
        {
            if (!PhotonNetwork.InRoom)
            {
                return "not in a room";
            }

            // Falls back to 0 if CurrentRoom is null even though InRoom reported true.
            int players = PhotonNetwork.CurrentRoom?.PlayerCount ?? 0;
            string role = SemiFunc.IsMasterClient() ? "host" : "client";
            return $"in a room as {role}, {players} player(s)";
        }

        /// <summary>
        /// Reports "yes" only when all of these hold: the player is the host, the room is visible,
        /// "spmod" is among the lobby-listed property names, and "spmod" is also present in the
        /// custom properties. Any other case gives "-", "n/a ..." or "no".
        /// </summary>
        private static string AdvertSummary()
        {
            if (!PhotonNetwork.InRoom)
            {
                return "-";
            }

            if (!SemiFunc.IsMasterClient())
            {
                return "n/a (not host)";
            }

            Room? room = PhotonNetwork.CurrentRoom;
            if (room is null)
            {
                return "-";
            }

            if (!room.IsVisible)
            {
                return "n/a (lobby is not public)";
            }

            // A null listing becomes an empty array, so Array.IndexOf returns -1 and the check
            // below answers "no" instead of throwing.
            string[] listed = room.PropertiesListedInLobby ?? Array.Empty<string>();
            ExitGames.Client.Photon.Hashtable? props = room.CustomProperties;
            bool mod = Array.IndexOf(listed, "spmod") >= 0;
            if (props is null || !mod || !props.ContainsKey("spmod"))
            {
                return "no";
            }

            // The colour is shown only when "spcol" is listed, present and parses as a colour. If
            // any of these fails, the advert still reads "yes" but with "no spcol".
            bool colorListed = Array.IndexOf(listed, "spcol") >= 0;
            string color = colorListed
                && props.TryGetValue("spcol", out object? raw)
                && LobbyAdvertCore.TryParseColorHex(raw, out int argb)
                    ? $"spcol={LobbyAdvertCore.ToColorHex(argb)}"
                    : "no spcol";
            return $"yes (spmod listed, {color})";
        }

        /// <summary>
        /// Returns exactly "-", "host", "player" or "moderator". Build, TokenSummary,
        /// PlayerCallsSummary and ProtectedSummary compare against these literals, so changing one
        /// of them changes those rows too.
        /// </summary>
        private static string RoleSummary()
        {
            if (!PhotonNetwork.InRoom)
            {
                return "-";
            }

            if (SemiFunc.IsMasterClient())
            {
                return "host";
            }

            // If the local player is null inside a room, the player is reported as a plain player
            // rather than checked for moderator status.
            Player? local = PhotonNetwork.LocalPlayer;
            if (local is null)
            {
                return "player";
            }

            bool mod = RoleResolver.IsModerator(local.ActorNumber, PlayerRegistry.Instance.Resolve(local.ActorNumber));
            return mod ? "moderator" : "player";
        }

        /// <summary>
        /// The host derives its answer from the capability CSV it builds for others. Anyone else
        /// reads the HostCapabilities values. Parts are always listed in the order persistent,
        /// timed, admin menu.
        /// </summary>
        private static string HostCapsSummary()
        {
            bool persistentBan;
            bool adminMenu;
            bool tempBan;
            if (PhotonNetwork.InRoom && SemiFunc.IsMasterClient())
            {
                // Tokens must match exactly after splitting on commas. For example, "pban,tban"
                // gives "persistent ban, timed bans", and a token such as "pban2" would not count.
                string[] caps = HostCapsSync.BuildCsv().Split(',');
                persistentBan = Array.IndexOf(caps, "pban") >= 0;
                adminMenu = Array.IndexOf(caps, "ram") >= 0;
                tempBan = Array.IndexOf(caps, "tban") >= 0;
            }
            else
            {
                persistentBan = HostCapabilities.PersistentBan;
                adminMenu = HostCapabilities.AdminMenu;
                tempBan = HostCapabilities.TempBan;
            }

            var parts = new List<string>(3);
            if (persistentBan)
            {
                parts.Add("persistent ban");
            }

            if (tempBan)
            {
                parts.Add("timed bans");
            }

            if (adminMenu)
            {
                parts.Add("admin menu");
            }

            return parts.Count == 0 ? "nothing advertised" : string.Join(", ", parts);
        }

        private static string TokenSummary()
        {
            // The host check runs before the InRoom check, so whatever IsMasterClient reports
            // outside a room takes precedence over "-".
            if (SemiFunc.IsMasterClient())
            {
                return "n/a (you are the host)";
            }

            if (!PhotonNetwork.InRoom)
            {
                return "-";
            }

            if (RoleSummary() == "moderator")
            {
                return "accepted (you are a moderator this session)";
            }

            // Any status not named here, including the case where the host never asked, falls to
            // the default arm.
            string status = JoinAnnouncer.ProofStatus switch
            {
                TokenProofStatus.Sent =>
                    "proof sent, not accepted (revoked, or issued by a different host)",
                TokenProofStatus.SentFallback =>
                    "newest token not accepted; proof of the earlier token held for this host sent, not accepted",
                TokenProofStatus.NoTokenForHost => "no token held for this host",
                TokenProofStatus.AwaitingHostIdentity =>
                    "host asked for proof; waiting for the host's identity to resolve",
                _ => "host has not asked for proof (host on a version before 2.11, or not running the mod)",
            };

            return status;
        }

        /// <summary>
        /// Collects one message per store whose file could not be read and joins them with "; ".
        /// Returns "ok" only when none of the five stores reports a problem.
        /// </summary>
        private static string PrivateFilesSummary()
        {
            var problems = new List<string>(3);
            if (PromotedTokenStore.FileUnreadable)
            {
                problems.Add($"issued-grants file unreadable ({PromotedTokenStore.ChangesHeldBack} change(s) held in memory)");
            }

            if (ClientTokenStore.FileUnreadable)
            {
                problems.Add($"held-tokens file unreadable ({ClientTokenStore.ChangesHeldBack} change(s) held in memory)");
            }

            if (NotesStore.FileUnreadable)
            {
                problems.Add("notes file unreadable (changes held in memory)");
            }

            if (GrantExpiry.FileUnreadable)
            {
                problems.Add("access-length file unreadable (no access ends until it reads; changes held in memory)");
            }

            if (RecentPlayers.FileUnreadable)
            {
                problems.Add("recent-players file unreadable (nothing recorded until it reads)");
            }

            return problems.Count == 0
                ? "ok"
                : string.Join("; ", problems) + " - retrying every few seconds; nothing is written over them until they read";
        }

        private static string RecentSummary()
        {
            // The kept count is shown whether or not recording is enabled. When recording is off,
            // only a prefix is added.
            string count = $"{RecentPlayers.Count} kept";
            return ModConfig.RememberRecentPlayers.Value ? count : $"recording off, {count}";
        }

        /// <summary>
        /// Scope, the host's ratification epoch, and a fingerprint of the live room name
        /// rather than the name itself.
        /// </summary>
        private static string ChannelSummary()
        {
            if (!PrivateVoiceChannel.Active)
            {
                return "off";
            }

            // A Group scope is shown as pair-held when PairActors.Item1 is a positive actor
            // number. Unknown scope values fall to the default arm.
            string scope = PrivateVoiceChannel.Scope switch
            {
                PrivateVoiceScope.HostOneOnOne => "1-on-1 (host)",
                PrivateVoiceScope.ModeratorPair => "1-on-1 (pair)",
                PrivateVoiceScope.Team => "all moderators",
                PrivateVoiceScope.Group => PrivateVoiceSync.PairActors.Item1 > 0
                    ? "group call (pair, host not on it)" : "group call",
                _ => "on (this host does not report the scope)",
            };
            // Guests are appended only when there is at least one. For example, a team channel
            // with 2 guests reads "all moderators, 2 added".
            if (PrivateVoiceSync.GuestCount > 0)
            {
                scope = $"{scope}, {PrivateVoiceSync.GuestCount} added";
            }

            return $"{scope}, epoch {PrivateVoiceChannel.Epoch}, " +
                   $"room {PrivateVoiceChannel.Fingerprint(PrivateVoiceChannel.RoomName)}";
        }

        /// <summary>
        /// Invite state is kept by the host, so clients see "n/a" rather than a possibly stale
        /// value.
        /// </summary>
        private static string InviteSummary()
        {
            if (!PhotonNetwork.InRoom)
            {
                return "-";
            }

            if (!SemiFunc.IsMasterClient())
            {
                return "n/a (host-side state)";
            }

            if (!Voice1on1Invites.Pending)
            {
                return "none";
            }

            return $"pending{(Voice1on1Invites.PendingJoin ? " (to join a call)" : "")}, " +
                   $"requester actor {Voice1on1Invites.Requester} -> target actor {Voice1on1Invites.Target}";
        }

        /// <summary>
        /// Clients show the limits the host sent, where 0 minutes can mean either no limit or an
        /// older host. The host shows its own config plus the live call and cooldown state.
        /// </summary>
        private static string LimitSummary()
        {
            if (!PhotonNetwork.InRoom)
            {
                return "-";
            }

            if (!SemiFunc.IsMasterClient())
            {
                return $"host allows {HostCapabilities.Voice1on1MaxMinutes} min per call, " +
                       $"{HostCapabilities.Voice1on1CooldownMinutes} min between calls " +
                       "(0 = no limit, or a host older than 2.15.0)";
            }

            // One timestamp is passed to both LimitRemainingSeconds and CooldownSnapshot, so the
            // remaining time and the cooldowns are measured from the same instant.
            float now = Time.realtimeSinceStartup;
            var sb = new StringBuilder(160);
            sb.Append($"{ModConfig.Voice1on1MaxMinutes.Value} min per call, " +
                      $"{ModConfig.Voice1on1CooldownMinutes.Value} min between calls");
            // Actor 0 stands for no limited call in progress. Otherwise, a positive LimitEndsAt
            // means the call has an end time.
            int limited = Voice1on1Invites.LimitedCaller;
            if (limited == 0)
            {
                sb.Append("; no moderator call running");
            }
            else if (Voice1on1Invites.LimitEndsAt > 0f)
            {
                sb.Append($"; call by actor {limited}, {Voice1on1Invites.LimitRemainingSeconds(now)} s left");
            }
            else
            {
                sb.Append($"; call by actor {limited}, no length limit");
            }

            // Each waiting entry becomes "actor N S s". For example, (5, 30) and (7, 12) give ";
            // waiting: actor 5 30 s, actor 7 12 s".
            List<(int Actor, int Seconds)> waiting = Voice1on1Invites.CooldownSnapshot(now);
            if (waiting.Count == 0)
            {
                sb.Append("; nobody waiting");
            }
            else
            {
                var parts = new List<string>(waiting.Count);
                foreach (var (actor, seconds) in waiting)
                {
                    parts.Add($"actor {actor} {seconds} s");
                }

                sb.Append("; waiting: ").Append(string.Join(", ", parts));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Whether players may call other players, and which players are call-capable.
        /// </summary>
        private static string PlayerCallsSummary()
        {
            if (!PhotonNetwork.InRoom)
            {
                return "-";
            }

            // The host shows its own setting and the full list of call-capable actors, with
            // moderators included.
            if (SemiFunc.IsMasterClient())
            {
                string may = ModConfig.Voice1on1PlayersMayCall.Value ? "on" : "off";
                int[] capable = CallCapableActors.Snapshot();
                string who = capable.Length == 0 ? "none" : "actor " + string.Join(", ", capable);
                return $"players may call: {may}; call-capable (moderators included): {who}";
            }

            // A client sees nothing further until the host has advertised player calls.
            if (!HostCapabilities.PlayerCalls)
            {
                return "not offered (a host older than this version, or its capabilities not received yet)";
            }

            string hostMay = HostCapabilities.PlayersMayCall ? "on" : "off";
            // Only moderators get a count of callable players; other players see a note instead.
            string reach = RoleSummary() == "moderator"
                ? $"{CallCapableActors.Snapshot().Length} callable player(s) reported by the host"
                : "the host tells moderators only";
            return $"offered by the host; players may call: {hostMay}; {reach}";
        }

        /// <summary>
        /// This player's own end of the live channel: whether the local voice driver is connected.
        /// </summary>
        private static string LocalChannelSummary()
        {
            if (!PrivateVoiceChannel.Active)
            {
                return "-";
            }

            if (!PrivateVoiceChannel.LocalActive)
            {
                return "you are not a member";
            }

            PrivateVoiceDriver.Health driver = PrivateVoiceDriver.State;
            // The driver's health value is printed as it stands after the connected or NOT
            // connected word, so the exact driver state stays visible even when it counts as
            // connected.
            string reach = PrivateVoicePresenceReporter.IsConnected(driver) ? "connected" : "NOT connected";
            return $"{reach} ({driver})";
        }

        /// <summary>The channel's invited members versus those the host reports on the channel.</summary>
        private static string MemberSummary()
        {
            if (!PrivateVoiceChannel.Active)
            {
                return "-";
            }

            // Counts how many of the ratified members the channel marks as offline. This is done
            // only when the host reports arrivals; otherwise only the invited count is given. For
            // example, 3 invited with 1 offline reads "3 invited, 1 NOT on the channel".
            int[] ratified = PrivateVoiceChannel.MemberActors();
            if (ratified.Length == 0)
            {
                return "none";
            }

            if (!PrivateVoiceChannel.ConnectedKnown)
            {
                return $"{ratified.Length} invited (this host does not report who arrived)";
            }

            int waiting = 0;
            foreach (int actor in ratified)
            {
                if (PrivateVoiceChannel.IsMemberOffline(actor))
                {
                    waiting++;
                }
            }

            return waiting > 0 ? $"{ratified.Length} invited, {waiting} NOT on the channel" : $"{ratified.Length} invited, all present";
        }

        /// <summary>
        /// Whether a microphone stream is being captured, and at which rate and channel count.
        /// </summary>
        private static string CaptureSummary()
        {
            // Rate and channel count are shown only while MicTee reports a live capture.
            return !MicTee.IsLive
                ? "no microphone capture seen"
                : $"{MicTee.SamplingRate} Hz, {MicTee.Channels} ch";
        }

        /// <summary>
        /// The configured count is always shown. Room detail is added only inside a room: the host
        /// sees the protected actors directly, a moderator sees the list the host reported, and any
        /// other player sees a note.
        /// </summary>
        private static string ProtectedSummary()
        {
            string own = $"{ProtectedPlayers.ConfiguredCount} Steam ID(s) in your config";
            if (!PhotonNetwork.InRoom)
            {
                return own;
            }

            int[] inRoom = ProtectedActors.Snapshot();
            string list = inRoom.Length == 0 ? "none" : "actor " + string.Join(", ", inRoom);
            if (SemiFunc.IsMasterClient())
            {
                return $"{own}; protected in this room: {list}";
            }

            return $"{own} (applies only when you host)" + (RoleSummary() == "moderator"
                ? $"; host reports: {list}"
                : "; the host tells moderators only");
        }

        private static string ModUserSummary()
        {
            // Each id is shown by name when a room player resolves to it. Its version follows, or
            // "(version unknown)" when none is recorded.
            List<string> ids = ModUsers.Instance.GetAll();
            if (ids.Count == 0)
            {
                return "none seen";
            }

            var parts = new List<string>(ids.Count);
            foreach (string id in ids)
            {
                string? version = ModUsers.Instance.VersionOf(id);
                parts.Add($"{NameFor(id)} {(version is not null ? $"v{version}" : "(version unknown)")}");
            }

            return string.Join(", ", parts);
        }

        /// <summary>
        /// Scans the current room's players and returns the sanitized nickname of the first whose
        /// resolved id equals steamId. It returns the raw id when there is no room or no player
        /// matches. Called once per mod user, it costs ids times players Resolve calls.
        /// </summary>
        private static string NameFor(string steamId)
        {
            Room? room = PhotonNetwork.CurrentRoom;
            if (room?.Players is not null)
            {
                foreach (KeyValuePair<int, Player> entry in room.Players)
                {
                    Player? player = entry.Value;
                    if (player is not null && PlayerRegistry.Instance.Resolve(player.ActorNumber) == steamId)
                    {
                        return MenuUiHelpers.SanitizePlayerName(player.NickName, steamId);
                    }
                }
            }

            return steamId;
        }
    }
}
