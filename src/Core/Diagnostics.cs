/*
 * Builds an ordered list of label and value lines that reports the local player's room, role,
 * moderator token, private voice channel, lobby rules and ban state, and can write that list to
 * the plugin log. Build calls one small summary method per topic and reads the other subsystems'
 * static state each time, so every call reflects the moment it runs. Most summaries first check
 * whether the player is in a room and whether the local client is the master client, then read
 * either host-side state or the values the host sent. Summaries return "-", "n/a (...)" or "no"
 * rather than a blank, so each line explains itself. WriteToLog joins the same lines into one log
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Net;
using SharePermissions.Patches;
using SharePermissions.Players;
using SharePermissions.UI;
using SharePermissions.Voice;
using UnityEngine;

namespace SharePermissions.Core
{
    // Everything the host decided and everything the player did, gathered
    // into one report.
    // <p>Every value names <i>why</i> it has its value. "No" is the useful
    // word; a blank is not.</p>
    internal static class Diagnostics
    {
        /// <summary>
        /// One row of the report: a label and its already formatted value, both set once in the
        /// constructor.
        /// </summary>
        internal readonly struct Line
        {
            internal string Label { get; }
            internal string Value { get; }

            internal Line(string label, string value)
            {
                Label = label;
                Value = value;
            }
        }

        /// <summary>
        /// Ordered, because a player reads it top to bottom.
        /// </summary>
        internal static List<Line> Build()
        {
            // The capacity is only a starting size; the report adds 29 lines, or 30 for a
            // moderator, and the list grows as needed.
            List<Line> lines = new List<Line>(20);

            // The version is a literal here, so the report shows whatever this line says.
            Add(lines, "Version", "2.51.1");
            Add(lines, "Room", RoomSummary());
            Add(lines, "Lobby advertised", AdvertSummary());
            Add(lines, "Your role", RoleSummary());
            Add(lines, "Host can", HostCapsSummary());
            Add(lines, "Moderator token", TokenSummary());
            Add(lines, "Private files", PrivateFilesSummary());
            Add(lines, "Recent players", RecentSummary());
            string youMay;
            // RoleSummary returns "-" outside a room, which falls to the default branch, so out of
            // a room "You may" still shows the description of LocalCaps.Current.
            switch (RoleSummary())
            {
                case "host":
                    youMay = "everything (you are the host)";
                    break;
                case "player":
                    youMay = "nothing (not a moderator)";
                    break;
                default:
                    youMay = ModeratorCapsText.Describe(LocalCaps.Current);
                    break;
            }
            Add(lines, "You may", youMay);
            // Only a moderator gets the end time; an AccessEndsUnix of 0 or less prints "never",
            // and a positive value is converted from Unix seconds and printed in UTC.
            if (RoleSummary() == "moderator")
            {
                // Read every time the report is built, so a changed end shows
                // the next time it is opened.
                Add(lines, "  access ends", LocalCaps.AccessEndsUnix > 0
                    ? DateTimeOffset.FromUnixTimeSeconds(LocalCaps.AccessEndsUnix)
                          .ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture)
                    : "never (permanent, or not said by this host)");
            }
            // The labels that start with two spaces are sub-lines of this one, so their order here
            // is the order a reader sees them.
            Add(lines, "Private channel", ChannelSummary());
            Add(lines, "  your link", LocalChannelSummary());
            Add(lines, "  members", MemberSummary());
            Add(lines, "  capture", CaptureSummary());
            Add(lines, "  DSP", PrivateVoiceDsp.LastResult);
            // Invariant culture keeps the number's format the same on every system locale, for
            // example "80%".
            Add(lines, "  volume", string.Format(CultureInfo.InvariantCulture, "{0}%",
                PrivateVoiceLocalPrefs.VolumePercent));
            Add(lines, "  1-on-1 invite", InviteSummary());
            Add(lines, "  1-on-1 limits", LimitSummary());
            Add(lines, "  player calls", PlayerCallsSummary());
            Add(lines, "Mod users", ModUserSummary());
            Add(lines, "LateJoinPlus", LateJoinPlusBridge.Status);
            // Joins up to four parts. For example, a client in a room with two pending joiners and
            // verified admission reads "<rule> (applies when you host), 2 joiner(s) awaiting
            // identity".
            Add(lines, "Who can join", LobbyAccess.DescribeInForce(LobbyRules.WhoCanJoin) +
                (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient ?
                    " (applies when you host)" : "") +
                (LobbyAccess.PendingCount > 0 ?
                    string.Format(CultureInfo.InvariantCulture,
                        ", {0} joiner(s) awaiting identity", LobbyAccess.PendingCount) : "") +
                (LobbyAccess.AdmissionUnverified
                    ? "; WARNING: this room does not publish the Steam IDs Photon's login reported, " +
                      "so the membership check reads announced ids"
                    : ""));
            // The guard's own status is read only when the setting is on; otherwise the line is
            // just "off".
            Add(lines, "Host takeover guard",
                ModConfig.BlockHostHijack.Value ? "on, " + HostHijackGuard.Status : "off");
            Add(lines, "Hand-over", HostHandover.Status);
            // An empty owner note adds no "; " separator, so the line stays clean when there is
            // nothing to add.
            string lobbyNote = LobbyOwner.Status;
            Add(lines, "Lobby",
                LobbyScope.Status + (lobbyNote.Length > 0 ? "; " + lobbyNote : ""));
            Add(lines, "Voice guard", ModConfig.VoiceGuard.Value ?
                string.Format(CultureInfo.InvariantCulture, "on, {0} voice(s) blocked this room",
                    VoiceGuardPatch.BlockedCount) : "off");
            // CurrentRoom can be null, for example out of a room, and then the room part of the
            // line is "-".
            Room? current = PhotonNetwork.CurrentRoom;
            // Three parts in a fixed order: what the current room does, what the local config does
            // for lobbies this player hosts, and the mismatch count when above zero. Example: "not
            // published by this room; your lobbies publish; 2 mismatch(es) this room".
            Add(lines, "Steam IDs",
                (current != null
                    ? (current.PublishUserId ? "published by this room" : "not published by this room")
                    : "-") +
                (ModConfig.PublishSteamIds.Value ? "; your lobbies publish" : "; your lobbies do not publish") +
                (SteamIdCheck.Mismatches > 0
                    ? string.Format(CultureInfo.InvariantCulture, "; {0} mismatch(es) this room",
                        SteamIdCheck.Mismatches)
                    : ""));
            Add(lines, "Protected players", ProtectedSummary());
            Add(lines, "Ban list",
                (OwnBanStore.Available
                    ? string.Format(CultureInfo.InvariantCulture, "{0} own record(s)", OwnBanStore.Count) +
                      (OwnBanStore.OwedCount > 0
                          ? string.Format(CultureInfo.InvariantCulture, ", {0} lift(s) owed to BanEnforcer",
                              OwnBanStore.OwedCount)
                          : "")
                    : "own list UNREADABLE (SharePermissions.Bans.dat): nothing is written to it until it reads") +
                (BanEnforcerBridge.IsAvailable
                    ? "; BanEnforcer present" +
                      (BanEnforcerBridge.UnbanAvailable ? "" : " (cannot lift: not copied into)")
                    : "; BanEnforcer absent") +
                (LobbyScope.IsStandIn ?
                    "; not in force here: this lobby runs on its owner's list (standing in)" : ""));
            // A null display path falls to the warning text, which names where the private data is
            // kept instead.
            Add(lines, "Private data", ModPaths.DataDirForDisplay ??
                "UNAVAILABLE - tokens, notes and History are in the BepInEx config folder, " +
                "which a profile export shares");
            return lines;
        }

        // ------------------------------------------------------------- summaries

        internal static void WriteToLog()
        {
            // The capacity is a starting size only; the builder grows to fit the whole report.
            StringBuilder sb = new StringBuilder(512);
            sb.AppendLine("---- SharePermissions diagnostics ----");
            foreach (Line line in Build())
            {
                sb.Append(line.Label).Append(": ").AppendLine(line.Value);
            }
            sb.Append("---- end diagnostics ----");
            // The report goes out in one LogInfo call, so it stays a single block in the log
            // instead of one entry per line.
            Plugin.Logger.LogInfo(sb.ToString());
        }

        /// <summary>
        /// Counts players in the current room; if the room object is null while InRoom is true, the
        /// count shows 0.
        /// </summary>
        private static string RoomSummary()
        {
            if (!PhotonNetwork.InRoom)
            {
                return "not in a room";
            }
            int players = PhotonNetwork.CurrentRoom?.PlayerCount ?? 0;
            string side = SemiFunc.IsMasterClient() ? "host" : "client";
            return string.Format(CultureInfo.InvariantCulture, "in a room as {0}, {1} player(s)",
                side, players);
        }

        /// <summary>
        /// Answers "yes" only for a visible room that this player hosts, where "spmod" is both set
        /// as a custom property and named in the properties listed in the lobby.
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

            // A null list becomes an empty array, so each IndexOf lookup below returns -1 and the
            // answer is "no".
            string[] listed = room.PropertiesListedInLobby ?? Array.Empty<string>();
            Hashtable? props = room.CustomProperties;
            bool advertised = Array.IndexOf(listed, "spmod") >= 0;
            bool hasMod = props is not null && props.ContainsKey("spmod");
            if (!hasMod || !advertised)
            {
                return "no";
            }

            // The colour is shown only if "spcol" is listed, present and parses; any failure
            // leaves the text "no spcol" while the answer is still "yes".
            bool colourListed = Array.IndexOf(listed, "spcol") >= 0;
            string colour = "no spcol";
            if (colourListed
                && props is not null
                && props.TryGetValue("spcol", out object? got)
                && LobbyAdvertCore.TryParseColorHex(got, out int rgb))
            {
                colour = "spcol=" + LobbyAdvertCore.ToColorHex(rgb);
            }
            return "yes (spmod listed, " + colour + ")";
        }

        /// <summary>
        /// Returns one of four words: "-", "host", "player" or "moderator". Build, TokenSummary,
        /// PlayerCallsSummary and ProtectedSummary compare against them, so renaming one changes
        /// those branches.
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
            // With no local player object the role falls back to "player" rather than attempting a
            // lookup.
            Player? me = PhotonNetwork.LocalPlayer;
            if (me is null)
            {
                return "player";
            }
            string id = PlayerRegistry.Instance.Resolve(me.ActorNumber);
            return RoleResolver.IsModerator(me.ActorNumber, id) ? "moderator" : "player";
        }

        /// <summary>
        /// The host reads the capability list it builds to send; a client reads the flags the host
        /// sent.
        /// </summary>
        private static string HostCapsSummary()
        {
            bool ban;
            bool admin;
            bool temp;
            if (PhotonNetwork.InRoom && SemiFunc.IsMasterClient())
            {
                // Entries are matched whole, after splitting on commas. The output order is fixed,
                // so a list of "tban,pban" prints "persistent ban, timed bans".
                string[] caps = HostCapsSync.BuildCsv().Split(',');
                ban = Array.IndexOf(caps, "pban") >= 0;
                admin = Array.IndexOf(caps, "ram") >= 0;
                temp = Array.IndexOf(caps, "tban") >= 0;
            }
            else
            {
                ban = HostCapabilities.PersistentBan;
                admin = HostCapabilities.AdminMenu;
                temp = HostCapabilities.TempBan;
            }

            List<string> parts = new List<string>(3);
            if (ban)
            {
                parts.Add("persistent ban");
            }
            if (temp)
            {
                parts.Add("timed bans");
            }
            if (admin)
            {
                parts.Add("admin menu");
            }
            return parts.Count == 0 ? "nothing advertised" : string.Join(", ", parts);
        }

        /// <summary>
        /// The host check comes before the room check, so a master client gets "n/a" before the
        /// in-room test is made.
        /// </summary>
        private static string TokenSummary()
        {
            if (SemiFunc.IsMasterClient())
            {
                return "n/a (you are the host)";
            }
            if (!PhotonNetwork.InRoom)
            {
                return "-";
            }

            // An accepted moderator role is reported without looking at the proof status.
            if (RoleSummary() == "moderator")
            {
                return "accepted (you are a moderator this session)";
            }

            // Any status not named below, including a host that never asked for proof, falls to
            // the default text.
            TokenProofStatus token = JoinAnnouncer.ProofStatus;
            switch (token)
            {
                case TokenProofStatus.Sent:
                    return "proof sent, not accepted (revoked, or issued by a different host)";
                case TokenProofStatus.SentFallback:
                    return "newest token not accepted; proof of the earlier token held for this " +
                           "host sent, not accepted";
                case TokenProofStatus.NoTokenForHost:
                    return "no token held for this host";
                case TokenProofStatus.AwaitingHostIdentity:
                    return "host asked for proof; waiting for the host's identity to resolve";
                default:
                    return "host has not asked for proof (host on a version before 2.11, or " +
                           "not running the mod)";
            }
        }

        /// <summary>
        /// Each unreadable store adds its own entry, and the list is joined with "; ". With none
        /// locked, the line is just "ok".
        /// </summary>
        private static string PrivateFilesSummary()
        {
            // More than one can be locked at once, so each is listed.
            List<string> locked = new List<string>(3);
            if (PromotedTokenStore.FileUnreadable)
            {
                locked.Add(string.Format(CultureInfo.InvariantCulture,
                    "issued-grants file unreadable ({0} change(s) held in memory)",
                    PromotedTokenStore.ChangesHeldBack));
            }
            if (ClientTokenStore.FileUnreadable)
            {
                locked.Add(string.Format(CultureInfo.InvariantCulture,
                    "held-tokens file unreadable ({0} change(s) held in memory)",
                    ClientTokenStore.ChangesHeldBack));
            }
            if (NotesStore.FileUnreadable)
            {
                locked.Add("notes file unreadable (changes held in memory)");
            }
            if (GrantExpiry.FileUnreadable)
            {
                locked.Add("access-length file unreadable " +
                           "(no access ends until it reads; changes held in memory)");
            }
            if (RecentPlayers.FileUnreadable)
            {
                locked.Add("recent-players file unreadable (nothing recorded until it reads)");
            }

            return locked.Count == 0
                ? "ok"
                : string.Join("; ", locked) +
                  " - retrying every few seconds; nothing is written over them until they read";
        }

        /// <summary>
        /// The count is shown even when recording is off, for example "recording off, 12 kept".
        /// </summary>
        private static string RecentSummary()
        {
            string kept = string.Format(CultureInfo.InvariantCulture, "{0} kept", RecentPlayers.Count);
            return ModConfig.RememberRecentPlayers.Value ? kept : "recording off, " + kept;
        }

        /// <summary>
        /// The scope word comes from PrivateVoiceChannel.Scope. A group call also shows whether a
        /// pair is recorded, meaning the first pair actor is above 0.
        /// </summary>
        private static string ChannelSummary()
        {
            if (!PrivateVoiceChannel.Active)
            {
                return "off";
            }
            string scope = PrivateVoiceChannel.Scope switch
            {
                PrivateVoiceScope.HostOneOnOne => "1-on-1 (host)",
                PrivateVoiceScope.ModeratorPair => "1-on-1 (pair)",
                PrivateVoiceScope.Team => "all moderators",
                PrivateVoiceScope.Group =>
                    PrivateVoiceSync.PairActors.Item1 > 0
                        ? "group call (pair, host not on it)"
                        : "group call",
                _ => "on (this host does not report the scope)",
            };
            // Added guests are appended only when there are any, for example "group call, 2
            // added".
            if (PrivateVoiceSync.GuestCount > 0)
            {
                scope += string.Format(CultureInfo.InvariantCulture, ", {0} added",
                    PrivateVoiceSync.GuestCount);
            }
            // The room is shown by the value of Fingerprint, not by RoomName itself.
            return string.Format(CultureInfo.InvariantCulture, "{0}, epoch {1}, room {2}",
                scope, PrivateVoiceChannel.Epoch,
                PrivateVoiceChannel.Fingerprint(PrivateVoiceChannel.RoomName));
        }

        /// <summary>
        /// Requester and target are printed as actor numbers.
        /// </summary>
        private static string InviteSummary()
        {
            if (!PhotonNetwork.InRoom)
            {
                return "-";
            }
            // Host-side state. Say so rather than print a false "none".
            if (!SemiFunc.IsMasterClient())
            {
                return "n/a (host-side state)";
            }
            if (!Voice1on1Invites.Pending)
            {
                return "none";
            }
            return string.Format(CultureInfo.InvariantCulture, "pending{0}, requester actor {1} -> target actor {2}",
                Voice1on1Invites.PendingJoin ? " (to join a call)" : "",
                Voice1on1Invites.Requester, Voice1on1Invites.Target);
        }

        /// <summary>
        /// Prints the rate and channel count reported by MicTee, for example "48000 Hz, 1 ch", only
        /// while it is live.
        /// </summary>
        private static string CaptureSummary()
        {
            if (!MicTee.IsLive)
            {
                return "no microphone capture seen";
            }
            return string.Format(CultureInfo.InvariantCulture, "{0} Hz, {1} ch",
                MicTee.SamplingRate, MicTee.Channels);
        }

        /// <summary>
        /// A client sees the limits its host advertised; the host sees its own rules, the call now
        /// running and who is on cooldown.
        /// </summary>
        private static string LimitSummary()
        {
            if (!PhotonNetwork.InRoom)
            {
                return "-";
            }
            if (!SemiFunc.IsMasterClient())
            {
                return string.Format(CultureInfo.InvariantCulture,
                    "host allows {0} min per call, {1} min between calls (0 = no limit, or a " +
                    "host older than 2.15.0)",
                    HostCapabilities.Voice1on1MaxMinutes,
                    HostCapabilities.Voice1on1CooldownMinutes);
            }

            // One time reading is passed to both the remaining-time and the cooldown calls, so
            // both are measured against the same instant.
            float now = Time.realtimeSinceStartup;

            System.Text.StringBuilder sb = new System.Text.StringBuilder(160);
            sb.Append(string.Format(CultureInfo.InvariantCulture, "{0} min per call, {1} min between calls",
                LobbyRules.Voice1on1MaxMinutes, LobbyRules.Voice1on1CooldownMinutes));

            // A caller of 0 means no limited call is running. A LimitEndsAt above 0 means the call
            // has an end. Example: caller 7 with a limit prints "; call by actor 7, N s left".
            int caller = Voice1on1Invites.LimitedCaller;
            if (caller == 0)
            {
                sb.Append("; no moderator call running");
            }
            else if (Voice1on1Invites.LimitEndsAt > 0f)
            {
                sb.Append(string.Format(CultureInfo.InvariantCulture,
                    "; call by actor {0}, {1} s left",
                    caller, Voice1on1Invites.LimitRemainingSeconds(now)));
            }
            else
            {
                sb.Append(string.Format(CultureInfo.InvariantCulture,
                    "; call by actor {0}, no length limit",
                    caller));
            }

            // Each entry is an actor number and the seconds left, for example "actor 3 45 s"; an
            // empty list prints "nobody waiting".
            List<(int, int)> waiting = Voice1on1Invites.CooldownSnapshot(now);
            if (waiting.Count == 0)
            {
                sb.Append("; nobody waiting");
            }
            else
            {
                List<string> parts = new List<string>(waiting.Count);
                foreach ((int actor, int seconds) in waiting)
                {
                    parts.Add(string.Format(CultureInfo.InvariantCulture,
                        "actor {0} {1} s", actor, seconds));
                }
                sb.Append("; waiting: ").Append(string.Join(", ", parts));
            }
            return sb.ToString();
        }

        // The host's switch and who can be called, which is how a player tells
        // in the report whether the button is missing because the capability
        // never arrived or because the host turned calls off.
        private static string PlayerCallsSummary()
        {
            // Outside a room there is neither host nor client state to report.
            if (!PhotonNetwork.InRoom)
            {
                return "-";
            }
            if (!SemiFunc.IsMasterClient())
            {
                // A client can count callable players only when it is a moderator, because the
                // host sends that list to moderators only.
                return HostCapabilities.PlayerCalls
                    ? "offered by the host; players may call: " +
                      (HostCapabilities.PlayersMayCall ? "on" : "off") + "; " +
                      (RoleSummary() == "moderator"
                          ? string.Format(CultureInfo.InvariantCulture,
                                "{0} callable player(s) reported by the host",
                                CallCapableActors.Snapshot().Length)
                          : "the host tells moderators only")
                    : "not offered (a host older than this version, or its capabilities not " +
                      "received yet)";
            }
            // On the host the list is its own, and it includes moderators; none prints "none".
            string may = LobbyRules.Voice1on1PlayersMayCall ? "on" : "off";
            int[] actors = CallCapableActors.Snapshot();
            string named = actors.Length == 0
                ? "none"
                : "actor " + string.Join(", ", actors);
            return "players may call: " + may + "; call-capable (moderators included): " + named;
        }

        /// <summary>
        /// Whether the local link to the private channel is connected, and
        /// the driver state behind that answer.
        /// </summary>
        private static string LocalChannelSummary()
        {
            // "-" means the channel is off; "you are not a member" means it is on without this
            // player.
            if (!PrivateVoiceChannel.Active)
            {
                return "-";
            }
            if (!PrivateVoiceChannel.LocalActive)
            {
                return "you are not a member";
            }
            // Whether the link counts as connected is decided by
            // PrivateVoicePresenceReporter.IsConnected. The raw health value is printed in
            // parentheses so a reader sees the state behind that answer.
            PrivateVoiceDriver.Health health = PrivateVoiceDriver.State;
            bool connected = PrivateVoicePresenceReporter.IsConnected(health);
            string word = connected ? "connected" : "NOT connected";
            return string.Format(CultureInfo.InvariantCulture, "{0} ({1})",
                word, health);
        }

        /// <summary>
        /// Who was invited, and how many of them are not on the channel.
        /// </summary>
        private static string MemberSummary()
        {
            // Counts invited members that PrivateVoiceChannel marks offline. Example: four
            // members, one offline, prints "4 invited, 1 NOT on the channel".
            if (!PrivateVoiceChannel.Active)
            {
                return "-";
            }
            int[] members = PrivateVoiceChannel.MemberActors();
            if (members.Length == 0)
            {
                return "none";
            }
            if (!PrivateVoiceChannel.ConnectedKnown)
            {
                // The host cannot say either way, so it must not print a
                // false negative.
                return string.Format(CultureInfo.InvariantCulture,
                    "{0} invited (this host does not report who arrived)", members.Length);
            }
            int away = 0;
            foreach (int actor in members)
            {
                if (PrivateVoiceChannel.IsMemberOffline(actor))
                {
                    away++;
                }
            }
            return away == 0
                ? string.Format(CultureInfo.InvariantCulture, "{0} invited, all present", members.Length)
                : string.Format(CultureInfo.InvariantCulture, "{0} invited, {1} NOT on the channel",
                    members.Length, away);
        }

        private static string ProtectedSummary()
        {
            // The count is the same either way; only the wording changes, naming the lobby owner's
            // list when standing in.
            string config = LobbyScope.IsStandIn
                ? string.Format(CultureInfo.InvariantCulture,
                    "{0} Steam ID(s) in the lobby owner's list (standing in)",
                    ProtectedPlayers.ConfiguredCount)
                : string.Format(CultureInfo.InvariantCulture, "{0} Steam ID(s) in your config",
                    ProtectedPlayers.ConfiguredCount);

            if (!PhotonNetwork.InRoom)
            {
                return config;
            }

            // Protected actors in this room are listed by actor number, or "none".
            int[] here = ProtectedActors.Snapshot();
            string inRoom = here.Length == 0
                ? "none"
                : "actor " + string.Join(", ", here);

            if (SemiFunc.IsMasterClient())
            {
                return config + "; protected in this room: " + inRoom;
            }
            // Applied only by the host, so say so.
            return RoleSummary() == "moderator"
                ? config + " (applies only when you host); host reports: " + inRoom
                : config + " (applies only when you host); the host tells moderators only";
        }

        private static string ModUserSummary()
        {
            // Each Steam ID is printed as a name when a player in the current room resolves to it,
            // followed by its version or "(version unknown)".
            List<string> ids = ModUsers.Instance.GetAll();
            if (ids.Count == 0)
            {
                return "none seen";
            }
            List<string> entries = new List<string>(ids.Count);
            foreach (string steamId in ids)
            {
                string? ver = ModUsers.Instance.VersionOf(steamId);
                entries.Add(NameFor(steamId) + " " + (ver != null ? "v" + ver : "(version unknown)"));
            }
            return string.Join(", ", entries);
        }

        /// <summary>
        /// Scans the current room's players and resolves each actor until one matches the Steam ID.
        /// Out of a room, or with no match, the raw Steam ID is returned.
        /// </summary>
        private static string NameFor(string steamId)
        {
            Room? room = PhotonNetwork.CurrentRoom;
            if (room?.Players != null)
            {
                foreach (KeyValuePair<int, Player> entry in room.Players)
                {
                    Player? player = entry.Value;
                    if (player != null && PlayerRegistry.Instance.Resolve(player.ActorNumber) == steamId)
                    {
                        // The first matching player's nickname is passed through the UI sanitiser
                        // together with the Steam ID.
                        return MenuUiHelpers.SanitizePlayerName(player.NickName, steamId);
                    }
                }
            }
            return steamId;
        }

        /// <summary>
        /// Appends a row in call order, which is the order the report is read in.
        /// </summary>
        private static void Add(List<Line> lines, string label, string value)
        {
            lines.Add(new Line(label, value));
        }
    }
}
