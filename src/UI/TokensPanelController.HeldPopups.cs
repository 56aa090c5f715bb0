/*
 * Ban-list callbacks, lift tracking, presence lookups and the caption text builders for the Access
 * tab. A client's lift request is pending for PendingLiftWindowSeconds: a received whole list
 * without the ban marks it done, and a refusal from the host replaces the status, but only while
 * the window is open. RebuildPresence maps the room's actors to SteamIDs and names, which the
 * captions and ordering in Refresh read. The caption builders return rich text for the fixed-width
 * rows, trimmed through CaptionWidth.
 */
namespace SharePermissions.UI
{
    using System;
    using Photon.Pun;
    using Photon.Realtime;
    using SharePermissions.Core;
    using SharePermissions.Net;
    using SharePermissions.Players;
    using SharePermissions.UI.Kit;
    using TMPro;
    using UnityEngine;

    internal sealed partial class TokensPanelController
    {
        // The host's list arrived; a pending lift counts as done once the
        // ban is gone from a whole list
        private void OnBanListChanged()
        {
            // The answer arrived, so the pending timeout and the waiting flag end here.
            banListRefresher?.DisarmTimeout();
            awaitingBanSync = false;
            // A truncated or unavailable list cannot prove the ban is gone, so only a whole,
            // available list confirms the lift.
            if (PendingLiftOpen() && !pendingLiftListed
                && BanListStore.Available && !BanListStore.Truncated
                && !BanListStore.Records.Exists(r => r.SteamId == pendingLiftSteamId))
            {
                // The fresh list no longer holds the ban, and it is whole, so
                // the host did it; the refusal path covers every other case
                SetBanStatus(Loc.T("Lifted {0}'s ban", pendingLiftName));
                // The pending lift stays open for refusals until its window closes, but the
                // success text is not repeated.
                pendingLiftListed = true;
            }
            Refresh();
        }

        private void OnLiftRefused(string text)
        {
            // A refusal after the window or for no pending lift is ignored, so a late answer
            // cannot overwrite newer status.
            if (!PendingLiftOpen()) { return; }
            ClearPendingLift();
            SetBanStatus(text);
            Refresh();
        }

        // True while the answer to the last lift request could still arrive
        private bool PendingLiftOpen()
        {
            // SteamID 0 means no lift is pending.
            if (pendingLiftSteamId == 0UL) { return false; }
            // Example: a lift sent at 100.0 s is open until 106.0 s; a check at 106.5 s clears it
            // and returns false.
            if (Time.realtimeSinceStartup - pendingLiftSentAt < PendingLiftWindowSeconds) { return true; }
            ClearPendingLift();
            return false;
        }

        private void ClearPendingLift()
        {
            pendingLiftSteamId = 0UL;
            pendingLiftName = "";
            pendingLiftListed = false;
        }

        private void RebuildPresence()
        {
            // Both maps are rebuilt from scratch, so players who left drop out.
            presentSteamIds.Clear();
            presentNames.Clear();
            Player[] players = PhotonNetwork.PlayerList;
            if (players == null) { return; }
            foreach (Player player in players)
            {
                if (player == null) { continue; }
                // Actors whose SteamID is not resolved yet are skipped and count as absent.
                string steamId = PlayerRegistry.Instance.Resolve(player.ActorNumber);
                if (string.IsNullOrEmpty(steamId)) { continue; }
                presentSteamIds.Add(steamId);
                // Keeps the first nickname seen for a SteamID.
                if (!presentNames.ContainsKey(steamId))
                {
                    presentNames[steamId] = MenuUiHelpers.SanitizePlayerName(player.NickName, "");
                }
            }
        }

        // Null until the host's id resolves, so nobody is marked as the host
        // just because the tab rebuilt before the Steam string arrived
        private static string CurrentHostSteamId()
        {
            Player host = PhotonNetwork.MasterClient;
            if (host == null) { return null; }
            return PlayerRegistry.Instance.Resolve(host.ActorNumber);
        }

        private static string Prefix(string token)
        {
            // Tokens longer than 12 characters are cut to their first 12; shorter ones show whole;
            // either way an ellipsis is appended.
            return (token.Length > TokenPrefix ? token.Substring(0, TokenPrefix) : token) + "…";
        }

        private static string Trim(string x) => CaptionWidth.FitRowName(x);

        private string IssuedCaption(IssuedToken t)
        {
            bool unlabeled = t.Name.Length == 0;
            string shownName = MenuUiHelpers.SanitizePlayerName(t.Name, Loc.T("(unnamed)"));
            shownName = Trim(shownName);
            // Unnamed grants get the dimmer #8aa0b0 dot and no presence tag.
            string accent = unlabeled ? "#8aa0b0" : "#66b2ff";
            string presence = unlabeled ? ""
                : presentSteamIds.Contains(t.SteamId) ? $"<color=#9bd17a>{Loc.T("in lobby")}</color>  "
                : $"<color=#6f7d88>{Loc.T("offline")}</color>  ";
            return $"<color={accent}>●</color> {shownName}  <size=75%>{presence}<color=#6f7d88>{Prefix(t.Token)}</color></size>";
        }

        private static string PermissionLine(ModeratorCaps caps)
        {
            string inner = CapsLine.Build(caps,
                word => CapsLine.PermissionWord(word, Loc.Current), "#cdd2d8", "#6f7d88");
            return "<size=75%>" + inner + "</size>";
        }

        // The grant's last-seen line stacked over its permission line
        private static string SeenAndPermissionLine(IssuedToken grant)
        {
            int? days = TokenLastSeen.DaysSinceSeen(grant.Token);
            // A grant unseen for UnusedDays or more gets the #ffa726 accent; 45 days does, 12 days
            // or unknown stays grey.
            string accent = days != null && days.Value >= UnusedDays ? "#ffa726" : "#6f7d88";
            long expiry = GrantExpiry.ExpiresUnix(grant.Token);
            // A non-positive expiry means permanent, so no end date is shown.
            string until = expiry > 0L ? $"  <color=#6f7d88>{Loc.T("until {0}", LocalDateTime(expiry))}</color>" : "";
            return $"<size=75%><color={accent}>{LastSeenText(grant.Token)}</color>{until}</size>  " + PermissionLine(grant.Caps);
        }

        private static string LocalDateTime(long unix)
        {
            // Unix seconds converted to the machine's local time, formatted with invariant
            // culture.
            return DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime
                .ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        }

        // A moderator nobody has seen for 30 days or more. An unknown last-seen
        // also qualifies: the access predates last-seen recording and has not
        // been seen since.
        private static bool IsReviewCandidate(IssuedToken grant)
        {
            int? days = TokenLastSeen.DaysSinceSeen(grant.Token);
            // Example: null or 30 qualifies, 29 does not.
            return days == null || days.Value >= UnusedDays;
        }

        // For the grant detail page
        internal static string AccessLengthText(string token)
        {
            long expiry = GrantExpiry.ExpiresUnix(token);
            // An expiry of 0 or less reads as permanent.
            return expiry > 0L ? Loc.T("Access until {0}", LocalDateTime(expiry)) : Loc.T("Access: permanent");
        }

        private static string LastSeenText(string token)
        {
            int? days = TokenLastSeen.DaysSinceSeen(token);
            // 0 gives today, 1 yesterday, and any other count such as 5 the "days ago" text.
            return days switch
            {
                null => Loc.T("Last seen: unknown"),
                0 => Loc.T("Last seen today"),
                1 => Loc.T("Last seen yesterday"),
                _ => Loc.T("Last seen {0} days ago", days.Value)
            };
        }

        private static string HeldCaption(HeldToken entry, string hostSteamId)
        {
            string label = HostDisplayName(entry);
            string shown = Trim(label);
            // A row is this lobby's only when the host's SteamID has resolved and matches the
            // entry.
            bool here = hostSteamId != null && entry.HostSteamId == hostSteamId;
            string detail = here ? $"<color=#9bd17a>{Loc.T("this lobby")}</color>  " : "";
            // The end time comes from the caps the current host sent, so it is shown only on this
            // lobby's row.
            if (here && LocalCaps.AccessEndsUnix > 0L)
            {
                detail += $"<color=#ffa726>{Loc.T("until {0}", LocalDateTime(LocalCaps.AccessEndsUnix))}</color>  ";
            }
            string lobbyCaption = "";
            string lobby = MenuUiHelpers.SanitizePlayerName(entry.Lobby, "");
            // The lobby name is added only when it differs from the host label ignoring case, so
            // it is not shown twice.
            if (lobby.Length > 0 && !string.Equals(lobby, label, StringComparison.OrdinalIgnoreCase))
            {
                lobby = CaptionWidth.FitLobby(lobby);
                lobbyCaption = $"<color=#6f7d88>{lobby}</color>  ";
            }
            return $"<color=#ffd24a>●</color> {shown}  <size=75%>{detail}{lobbyCaption}<color=#6f7d88>{Prefix(entry.Token)}</color></size>";
        }

        // The host's live Steam name while they are here, the saved one after
        // they leave
        private static string HostDisplayName(HeldToken entry)
        {
            PlayerAvatar online = SemiFunc.PlayerGetFromSteamID(entry.HostSteamId);
            if (online != null)
            {
                // The live name falls back to the SteamID if sanitizing leaves nothing.
                return MenuUiHelpers.SanitizePlayerName(SemiFunc.PlayerGetName(online), entry.HostSteamId);
            }
            if (entry.HostName.Length > 0)
            {
                string saved = MenuUiHelpers.SanitizePlayerName(entry.HostName, "");
                if (saved.Length > 0) { return saved; }
            }
            // Last fallback when no live or saved name is usable.
            return entry.HostSteamId;
        }

        // The saved protected name first, then the lobby name, then a known
        // offline name; the SteamID shows until a lookup answers
        private string ProtectedName(string steamId)
        {
            string named = ProtectedNames.NameFor(steamId);
            if (!string.IsNullOrEmpty(named))
            {
                return MenuUiHelpers.SanitizePlayerName(named, steamId);
            }
            if (presentNames.TryGetValue(steamId, out string name) && name.Length > 0)
            {
                return name;
            }
            // The SteamID itself is returned when no name is known, which Refresh treats as the
            // signal to request one.
            return KnownNames.Offline(steamId) ?? steamId;
        }

        private string ProtectedCaption(string steamId)
        {
            string full = ProtectedName(steamId);
            // A bare SteamID is not passed through Trim, so the full id stays readable.
            string shown = full == steamId ? full : Trim(full);
            string presence = presentSteamIds.Contains(steamId) ? $"<color=#9bd17a>{Loc.T("in lobby")}</color>" : $"<color=#6f7d88>{Loc.T("offline")}</color>";
            return $"<color=#66bb6a>●</color> {shown}  <size=75%>{presence}</size>";
        }

        private static string BanCaption(BanRecord r)
        {
            string name = Trim(MenuUiHelpers.SanitizedBanName(r));

            // Reasons written by this mod say who cast the ban; other reasons
            // are free text and show raw
            string reasonText;
            // A mod-written reason gives "by Host", "by" plus the moderator's name, or nothing if
            // the name is empty.
            if (BanRecordText.TryReadModReason(r.Reason, out bool toHost, out string modName))
            {
                string actor = Trim(MenuUiHelpers.SanitizePlayerName(modName, ""));
                reasonText = toHost ? Loc.T("by Host")
                    : actor.Length > 0 ? Loc.T("by {0}", actor)
                    : "";
            }
            else
            {
                reasonText = Trim(MenuUiHelpers.SanitizePlayerName(r.Reason, ""));
            }
            // A known reason code is appended after the text, or stands alone when there is no
            // text.
            if (ReasonLabels.Label(r.ReasonCode) is string tag)
            {
                reasonText = reasonText.Length > 0 ? $"{reasonText} · {tag}" : tag;
            }
            string reason = reasonText.Length > 0 ? reasonText + "  " : "";

            // The creation date shows by default; an expiry replaces it with an "until" time.
            string ending = r.CreatedUtc != default ? r.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd")
                : "";
            if (r.ExpiresUtc != default)
            {
                ending = Loc.T("until {0}", r.ExpiresUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture));
            }
            return $"<color=#ef5350>●</color> {name}  <size=75%><color=#6f7d88>{reason}{ending}</color></size>";
        }
    }
}
