/*
 * Turns lobby events into lines for the audit file. Each public method words one event, passes
 * player names through Name and Steam ids through Id, adds a bracketed metadata tail built by
 * MetaTail, and makes exactly one AuditLog.Write call with that text and a category tag. The
 * private *Pair helpers each return one "Key: value" piece or null, and MetaTail drops the nulls,
 * so a missing detail leaves no empty field. MetaTail also adds the current Photon room's player
 * count and a stage label taken from the game's SemiFunc checks. The class keeps no state between
 * calls.
 */
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using SharePermissions.UI;

namespace SharePermissions.Core
{
    /// <summary>
    /// The builders behind the audit file's events - one per kind of thing a lobby records,
    /// so each event is worded once and a stray token cannot reach the file.
    /// </summary>
    internal static class AuditEvents
    {
        /// <summary>
        /// Reason text that BanExpired puts into its "Reason:" pair, so a lapsed timed ban is
        /// worded the same way every time.
        /// </summary>
        internal const string BanExpiredReason = "expired";
        internal const string AccessExpiredReason = "access expired";
        internal const string UnusedAccessReason = "unused";

        /// <summary>
        /// Every player name in this class goes through this one helper, with "Unknown" as the
        /// fallback given to the sanitizer.
        /// </summary>
        private static string Name(string name) => MenuUiHelpers.SanitizePlayerName(name, "Unknown");

        /// <summary>A Steam id out of game data must be what the name says or nothing - a
        /// stray token in the file trains readers to ignore the whole column.</summary>
        private static string Id(string steamId)
        {
            // Null or empty becomes "", not "unknown", so a caller can tell "no id given" apart
            // from "bad id". GhostKickBan and RpcFloodAutoKick swap "" for "unknown" themselves.
            // Other callers print "()".
            if (string.IsNullOrEmpty(steamId))
            {
                return "";
            }
            // The length cap runs before the character loop, so an overlong value is turned down
            // without scanning it.
            if (steamId.Length > 40)
            {
                return "unknown";
            }
            // Only ASCII '0'-'9' pass. Signs, spaces, separators and other digit scripts all give
            // "unknown".
            foreach (char c in steamId)
            {
                if (c < '0' || c > '9')
                {
                    return "unknown";
                }
            }
            // Parsing with NumberStyles.None and printing again normalises the id: "00765" is
            // written as "765". A run of digits too large for a ulong (above 18446744073709551615)
            // fails to parse and gives "unknown".
            return ulong.TryParse(steamId, NumberStyles.None, CultureInfo.InvariantCulture, out var v)
                ? v.ToString(CultureInfo.InvariantCulture) : "unknown";
        }

        /// <summary>
        /// The ban flag picks both the verb and the tag ("ban" or "kick"). A kick with pban None
        /// leaves out the ban and duration pairs, even when banHours is set, because DurationPair
        /// needs a persistent outcome.
        /// </summary>
        internal static void PlayerKickBan(bool ban, string targetName, string steamId,
            int actor, bool targetIsModerator, PBanOutcome pban = PBanOutcome.None,
            int banHours = 0, string reasonCode = "")
        {
            AuditLog.Write("Player " + (ban ? "banned" : "kicked") + ": " + Name(targetName)
                + " (" + Id(steamId) + ") by host"
                + MetaTail(ActorPair(actor), TargetRolePair(targetIsModerator),
                    PBanPair(pban), DurationPair(pban, banHours), RemovalReasonPair(reasonCode)),
                ban ? "ban" : "kick");
        }

        /// <summary>A persistent ban from the History tab (a player absent from the
        /// lobby), recorded with where it came from.</summary>
        internal static void PersistentBanFromHistory(string targetName, string steamId,
            PBanOutcome pban, int banHours = 0, string reasonCode = "", string via = "History")
        {
            // The "Via:" pair is always present. Here it defaults to "History" and is placed
            // before the removal reason in the tail.
            AuditLog.Write("Player banned: " + Name(targetName) + " (" + Id(steamId)
                + ") by host"
                + MetaTail(PBanPair(pban), DurationPair(pban, banHours), "Via: " + via,
                    RemovalReasonPair(reasonCode)),
                "ban");
        }

        /// <summary>A persistent ban request for a player who is not in this lobby,
        /// raised from a profile.</summary>
        internal static void PersistentBanAbsent(string targetName, string steamId,
            PBanOutcome pban, int banHours, string reasonCode, string senderName,
            string senderSteamId)
        {
            // The sender's id goes straight after the name with no space, e.g. "from
            // player:Ann(7656...)". KickBanRequest and the countdown and request events use the
            // same form.
            AuditLog.Write("Ban request " + Name(targetName) + " (" + Id(steamId) + ") from player:"
                + Name(senderName) + "(" + Id(senderSteamId) + ")"
                + MetaTail(PBanPair(pban), DurationPair(pban, banHours), "Via: Profile",
                    RemovalReasonPair(reasonCode)),
                "ban");
        }

        /// <summary>
        /// The request form of PlayerKickBan: the same metadata pairs, but the sender is named and
        /// the actor number is the target's.
        /// </summary>
        internal static void KickBanRequest(bool ban, string targetName, string steamId,
            int actor, bool targetIsModerator, string senderName, string senderSteamId,
            PBanOutcome pban = PBanOutcome.None, int banHours = 0, string reasonCode = "")
        {
            AuditLog.Write((ban ? "Ban" : "Kick") + " request " + Name(targetName)
                + " (" + Id(steamId) + ") from player:" + Name(senderName)
                + "(" + Id(senderSteamId) + ")"
                + MetaTail(ActorPair(actor), TargetRolePair(targetIsModerator),
                    PBanPair(pban), DurationPair(pban, banHours), RemovalReasonPair(reasonCode)),
                ban ? "ban" : "kick");
        }

        /// <summary>
        /// With no senderName the action is credited to the host, and the sender's id is never
        /// read.
        /// </summary>
        internal static void GhostKickBan(bool ban, int actorNumber, string ghostName,
            string ghostSteamId, string senderName = null, string senderSteamId = null,
            PBanOutcome pban = PBanOutcome.None, int banHours = 0, string reasonCode = "")
        {
            // The ternary wraps the whole concatenation after it, so a named sender reads "by:
            // Name (id)".
            string by = senderName == null ? "by host" : "by: " + Name(senderName)
                + " (" + Id(senderSteamId) + ")";
            // An empty id becomes "unknown" in the text. A malformed one is already "unknown" from
            // Id.
            string sid = Id(ghostSteamId);
            // Formatting with InvariantCulture keeps the actor number free of locale formatting.
            // For example: "Ghost player kicked (ActorNumber: 12, Name: Bob, SteamID: unknown) by
            // host".
            AuditLog.Write(string.Format(CultureInfo.InvariantCulture,
                "Ghost player {0} (ActorNumber: {1}, Name: {2}, ",
                ban ? "banned" : "kicked", actorNumber, Name(ghostName)) + "SteamID: "
                + (sid.Length == 0 ? "unknown" : sid) + ") " + by
                + MetaTail(PBanPair(pban), DurationPair(pban, banHours),
                    RemovalReasonPair(reasonCode)),
                ban ? "ghostban" : "ghostkick");
        }

        /// <summary>
        /// Tagged "revoke", like moderator and token revocations.
        /// </summary>
        internal static void BanLifted(string targetName, string steamId,
            string senderName = null, string senderSteamId = null)
        {
            // The same host-or-sender wording as GhostKickBan.
            string by = senderName == null ? "by host" : "by: " + Name(senderName)
                + " (" + Id(senderSteamId) + ")";
            AuditLog.Write("Ban lifted: " + Name(targetName) + " (" + Id(steamId) + ") "
                + by + MetaTail(), "revoke");
        }

        /// <summary>A timed ban running out.</summary>
        internal static void BanExpired(string targetName, string steamId)
        {
            // Worded like a manual lift by the host. Only the "Reason: expired" pair tells the two
            // apart.
            AuditLog.Write("Ban lifted: " + Name(targetName) + " (" + Id(steamId)
                + ") by host" + MetaTail(ReasonPair(BanExpiredReason)),
                "revoke");
        }

        /// <summary>
        /// `what` is added to the line as given, after the id.
        /// </summary>
        internal static void HostTakeoverBlocked(string targetName, int actor, string steamId,
            string what)
        {
            AuditLog.Write("Host takeover blocked: " + Name(targetName) + " (" + Id(steamId)
                + ") " + what + MetaTail(ActorPair(actor)), "info");
        }

        /// <summary>A host takeover attempt answered with a ban.</summary>
        internal static void HostTakeoverBanned(string targetName, int actor, string steamId)
        {
            // Tagged "info" like the blocked case, not "ban".
            AuditLog.Write("Host takeover banned: " + Name(targetName) + " (" + Id(steamId)
                + ") by host" + MetaTail(ActorPair(actor)), "info");
        }

        /// <summary>
        /// The voice actor number goes in the sentence, not in an Actor pair, so the tail holds
        /// only room data.
        /// </summary>
        internal static void VoiceBlocked(string name, int voiceActor, string reason)
        {
            // A non-positive voiceActor is still printed, because it never passes through
            // ActorPair.
            AuditLog.Write("Voice blocked: " + Name(name) + " (voice player " + voiceActor
                + ") " + reason + MetaTail(), "info");
        }

        /// <summary>
        /// `why` finishes the sentence "the lobby is ...", so callers pass a state word or phrase.
        /// </summary>
        internal static void JoinRefused(string targetName, int actor, string steamId, string why)
        {
            AuditLog.Write("Join refused: " + Name(targetName) + " (" + Id(steamId)
                + ") - the lobby is " + why + MetaTail(ActorPair(actor)), "info");
        }

        /// <summary>
        /// A banned player's return refused - verified when their Steam login was checked,
        /// unverified when the id the joining client announced matched.
        /// </summary>
        internal static void BannedJoinRefused(string targetName, int actor, string steamId, bool verified)
        {
            // The verified flag only picks the wording "Steam login" or "announced id" in
            // brackets. The tag is "info" either way.
            AuditLog.Write("Banned player refused: " + Name(targetName) + " (" + Id(steamId)
                + ") - on the ban list (" + (verified ? "Steam login" : "announced id") + ")"
                + MetaTail(ActorPair(actor)), "info");
        }

        /// <summary>
        /// Both ids go through Id, so a claimed id that is not numeric shows as "unknown" next to
        /// the verified one.
        /// </summary>
        internal static void SteamIdMismatch(string name, int actor, string claimed, string verified)
        {
            AuditLog.Write("Steam ID mismatch: " + Name(name) + " claims " + Id(claimed)
                + ", Steam login says " + Id(verified) + MetaTail(ActorPair(actor)), "info");
        }

        /// <summary>
        /// Tagged "flood". The line always ends with "auto-kicked".
        /// </summary>
        internal static void RpcFloodAutoKick(string name, int actorNumber, string steamId,
            string reason)
        {
            // An empty id is printed as "unknown", as in GhostKickBan.
            string sid = Id(steamId);
            AuditLog.Write(string.Format(CultureInfo.InvariantCulture,
                "RPC flood: {0} (actor {1}, SteamID: {2}) {3} - auto-kicked",
                Name(name), actorNumber, sid.Length == 0 ? "unknown" : sid, reason) + MetaTail(),
                "flood");
        }

        /// <summary>The host granting moderator; <paramref name="accessHours"/> carries a
        /// temporary grant's length for the record's metadata.</summary>
        internal static void ModeratorGranted(string name, string steamId, int accessHours = 0)
        {
            // A permanent grant (accessHours 0 or less) adds no Duration pair. AccessDurationPair
            // returns null, and MetaTail drops it.
            AuditLog.Write("Moderator granted to " + Name(name) + " (" + Id(steamId)
                + ") by host" + MetaTail(AccessDurationPair(accessHours)), "grant");
        }

        /// <summary>The host revoking moderator, with an optional reason.</summary>
        internal static void ModeratorRevoked(string name, string steamId, string reason = null)
        {
            // A null or empty reason leaves out the "Reason:" pair.
            AuditLog.Write("Moderator revoked from " + Name(name) + " (" + Id(steamId) + ") by host"
                + MetaTail(ReasonPair(reason)), "revoke");
        }

        /// <summary>A moderator's granted access duration changed in place - neither a fresh
        /// grant nor a revoke.</summary>
        internal static void ModeratorAccessLengthChanged(string name, string steamId, int accessHours)
        {
            // Unlike ModeratorGranted, a permanent length is written out as "Access: permanent",
            // because a change to permanent has to show in the record. It is tagged "none", not
            // "grant" or "revoke".
            AuditLog.Write("Moderator access length changed: " + Name(name) + " (" + Id(steamId)
                + ") by host" + MetaTail(accessHours > 0
                    ? AccessDurationPair(accessHours) : "Access: permanent"), "none");
        }

        /// <summary>The duration detail carried on a grant-shaped event's record - null for
        /// a permanent grant (no duration line).</summary>
        private static string AccessDurationPair(int accessHours)
        {
            // Worked example: 48 hours gives "Duration: " plus whatever
            // BanExpiryCore.DurationText(48) returns. Zero or negative gives null.
            return accessHours > 0
                ? "Duration: " + Players.BanExpiryCore.DurationText(accessHours) : null;
        }

        /// <summary>The host editing an existing grant's permissions - not a fresh grant.
        /// <paramref name="delta"/> is a compact summary of what changed.</summary>
        internal static void ModeratorCapsChanged(string name, string steamId, string delta)
        {
            // `delta` goes into the "Caps:" pair unchanged. The tag is "grant", the same as a
            // fresh grant.
            AuditLog.Write("Moderator permissions changed: " + Name(name) + " (" + Id(steamId)
                + ") by host" + MetaTail("Caps: " + delta), "grant");
        }

        /// <summary>
        /// The token prefix is written between parentheses as passed. It goes through neither Name
        /// nor Id.
        /// </summary>
        internal static void TokenRevoked(string tokenPrefix, string reason = null)
        {
            AuditLog.Write("Moderator token revoked (" + tokenPrefix + ") by host"
                + MetaTail(ReasonPair(reason)), "revoke");
        }

        /// <summary>
        /// Granting and removing protection share the "none" tag and differ only in wording.
        /// </summary>
        internal static void KickProtectionGranted(string name, string steamId)
        {
            AuditLog.Write("Kick/ban protection granted: " + Name(name) + " (" + Id(steamId)
                + ") by host" + MetaTail(), "none");
        }

        internal static void KickProtectionRemoved(string name, string steamId)
        {
            AuditLog.Write("Kick/ban protection removed: " + Name(name) + " (" + Id(steamId)
                + ") by host" + MetaTail(), "none");
        }

        internal static void StartGameRequest(string senderName, string senderSteamId)
        {
            // Tagged "start", together with the countdown events.
            AuditLog.Write("Start game request from player:" + Name(senderName) + "("
                + Id(senderSteamId) + ")" + MetaTail(), "start");
        }

        internal static void CountdownBegun(int seconds)
        {
            // The seconds value is formatted invariantly. This line and the other two host-side
            // countdown lines carry no metadata tail.
            AuditLog.Write(string.Format(CultureInfo.InvariantCulture,
                "Run start countdown begun ({0}s)", seconds), "start");
        }

        internal static void CountdownCancelledByHost()
        {
            // No MetaTail, so no player count or stage is recorded for a cancel by the host.
            AuditLog.Write("Run start countdown cancelled by host", "start");
        }

        internal static void CountdownCancelledByModerator(string senderName, string senderSteamId)
        {
            // The sender is named as in the other request events, and a tail is added.
            AuditLog.Write("Run start countdown cancelled by player:"
                + Name(senderName) + "(" + Id(senderSteamId) + ")" + MetaTail(), "start");
        }

        internal static void CountdownCancelledPlayerJoining()
        {
            // No tail here, the same as the other host-side countdown lines.
            AuditLog.Write("Run start countdown cancelled (a player is joining)", "start");
        }

        internal static void RunStarted()
        {
            // A bare marker with no tail.
            AuditLog.Write("Run started", "none");
        }

        internal static void AdminMenuSettingsChanged(string senderName, string senderSteamId, int actor)
        {
            // The actor pair belongs to the sender, since no target is involved.
            AuditLog.Write("Admin menu settings changed from player:" + Name(senderName) + "("
                + Id(senderSteamId) + ")" + MetaTail(ActorPair(actor)), "none");
        }

        /// <summary>One action issued through Admin Menu - names the action, the sender and,
        /// when given, the affected identity.</summary>
        internal static void AdminMenuAction(string action, string senderName, string senderSteamId,
            int actor, string targetSteamId = null)
        {
            // `action` is written as given. The target only appears as a "Target:" pair, and only
            // when TargetIdPair accepts it.
            AuditLog.Write("Admin menu action: " + action + " from player:" + Name(senderName) + "("
                + Id(senderSteamId) + ")" + MetaTail(ActorPair(actor), TargetIdPair(targetSteamId)),
                "none");
        }

        /// <summary>A player revived or healed - names the target and who did it.</summary>
        internal static void PlayerRevivedOrHealed(bool revived, string targetName,
            string targetSteamId, int targetActor, string senderName, string senderSteamId,
            int senderActor)
        {
            // When the host acts, senderName is null. The sender's Actor pair is then left out,
            // and "by host" stands in the sentence.
            string by = senderName == null ? "by host" : "by: " + Name(senderName)
                + " (" + Id(senderSteamId) + ")";
            // The target actor pair is added only for positive numbers, so 0 or less drops it.
            AuditLog.Write((revived ? "Player revived" : "Player healed") + ": "
                + Name(targetName) + " (" + Id(targetSteamId) + ") " + by
                + MetaTail(senderName == null ? null : ActorPair(senderActor),
                    targetActor > 0 ? string.Format(CultureInfo.InvariantCulture,
                        "Target actor: {0}", targetActor) : null),
                "none");
        }

        /// <summary>A player punished - names the target, the duration and who issued it.</summary>
        internal static void PlayerPunished(string targetName, string targetSteamId,
            int targetActor, int seconds, string senderName, string senderSteamId, int senderActor)
        {
            // Same host-or-sender rule as PlayerRevivedOrHealed.
            string by = senderName == null ? "by host" : "by: " + Name(senderName)
                + " (" + Id(senderSteamId) + ")";
            // The knock-down length is always written, even when it is 0 or negative. For example,
            // 5 gives "Knocked down: 5 s".
            AuditLog.Write("Player punished: " + Name(targetName) + " (" + Id(targetSteamId)
                + ") " + by + MetaTail(senderName == null ? null : ActorPair(senderActor),
                targetActor > 0 ? string.Format(CultureInfo.InvariantCulture,
                    "Target actor: {0}", targetActor) : null,
                string.Format(CultureInfo.InvariantCulture, "Knocked down: {0} s", seconds)),
                "none");
        }

        /// <summary>A player banished or unbanished - names the target and who did it.</summary>
        internal static void PlayerBanished(bool banished, string targetName, string targetSteamId,
            int targetActor, string senderName, string senderSteamId, int senderActor)
        {
            // Same host-or-sender rule as PlayerRevivedOrHealed.
            string by = senderName == null ? "by host" : "by: " + Name(senderName)
                + " (" + Id(senderSteamId) + ")";
            // One method covers both directions. The flag picks "banished" or "unbanished", and
            // the tag is "none" either way.
            AuditLog.Write("Player " + (banished ? "banished" : "unbanished") + ": "
                + Name(targetName) + " (" + Id(targetSteamId) + ") " + by
                + MetaTail(senderName == null ? null : ActorPair(senderActor),
                    targetActor > 0 ? string.Format(CultureInfo.InvariantCulture,
                        "Target actor: {0}", targetActor) : null),
                "none");
        }

        /// <summary>A player's mic level set - muted, restored or a percentage.</summary>
        internal static void PlayerMicHeld(int level, string targetName, string targetSteamId,
            int targetActor, string senderName, string senderSteamId, int senderActor)
        {
            // Bands: 0 or less means muted, 100 or more means restored, and anything in between is
            // a percentage. For example, 40 gives "Player mic set to 40%", and 150 gives "Player
            // mic restored".
            string what = level <= 0 ? "Player muted"
                : level >= 100 ? "Player mic restored"
                : "Player mic set to " + level.ToString(CultureInfo.InvariantCulture) + "%";
            // Same host-or-sender rule as the other player actions.
            string by = senderName == null ? "by host" : "by: " + Name(senderName)
                + " (" + Id(senderSteamId) + ")";
            AuditLog.Write(what + ": " + Name(targetName) + " (" + Id(targetSteamId) + ") " + by
                + MetaTail(senderName == null ? null : ActorPair(senderActor),
                    targetActor > 0 ? string.Format(CultureInfo.InvariantCulture,
                        "Target actor: {0}", targetActor) : null),
                "none");
        }

        /// <summary>Spectating a player started - names the target and who asked.</summary>
        internal static void SpectateStarted(string targetName, string targetSteamId,
            int targetActor, string senderName, string senderSteamId, int senderActor)
        {
            // Same host-or-sender rule as the other player actions.
            string by = senderName == null ? "by host" : "by: " + Name(senderName)
                + " (" + Id(senderSteamId) + ")";
            AuditLog.Write("Spectate started: " + Name(targetName) + " (" + Id(targetSteamId) + ") " + by
                + MetaTail(senderName == null ? null : ActorPair(senderActor),
                    targetActor > 0 ? string.Format(CultureInfo.InvariantCulture,
                        "Target actor: {0}", targetActor) : null),
                "none");
        }

        /// <summary>A possible teamkill - names the culprit and the number of victims
        /// (at least one).</summary>
        internal static void PossibleTeamkill(string culpritName, string culpritSteamId,
            int culpritActor, int victims, int notRecorded)
        {
            // The count is clamped so the line never says 0 or a negative number. With 0 or 1 it
            // reads "1 player", and with 3 it reads "3 players".
            int v = victims < 1 ? 1 : victims;
            AuditLog.Write(string.Format(CultureInfo.InvariantCulture,
                "Possible teamkill: {0} ({1}) - may have killed {2} {3}",
                Name(culpritName), Id(culpritSteamId), v, v == 1 ? "player" : "players")
                + MetaTail(ActorPair(culpritActor), NotRecordedPair(notRecorded)),
                "none");
        }

        /// <summary>A possible loot loss - names the culprit and the dollar amount lost
        /// (never below zero).</summary>
        internal static void PossibleLootLoss(string culpritName, string culpritSteamId,
            int culpritActor, int dollars, int notRecorded)
        {
            // Negative amounts become 0. "N0" with InvariantCulture adds comma grouping and no
            // decimals, so 12345 gives "$12,345".
            string amount = (dollars < 0 ? 0 : dollars).ToString("N0",
                CultureInfo.InvariantCulture);
            AuditLog.Write("Possible loot loss: " + Name(culpritName) + " (" + Id(culpritSteamId)
                + ") - $" + amount + " of valuables lost in a minute"
                + MetaTail(ActorPair(culpritActor), NotRecordedPair(notRecorded)),
                "none");
        }

        /// <summary>The metadata tail's "Alerts not recorded: N" pair - null when the
        /// count is not positive.</summary>
        private static string NotRecordedPair(int count)
        {
            // Zero or negative counts leave the pair out.
            return count > 0 ? string.Format(CultureInfo.InvariantCulture,
                "Alerts not recorded: {0}", count) : null;
        }

        internal static void BackToLobbyRequest(string senderName, string senderSteamId)
        {
            // Tagged "lobby", which no other event here uses.
            AuditLog.Write("Return to lobby request from player:" + Name(senderName) + "("
                + Id(senderSteamId) + ")" + MetaTail(), "lobby");
        }

        internal static void PrivateVoiceOpened(bool oneOnOne)
        {
            // Only the tag depends on oneOnOne: "none" for a 1-on-1 channel, "info" otherwise. The
            // text is the same either way.
            AuditLog.Write("Private voice channel opened by host" + MetaTail(),
                oneOnOne ? "none" : "info");
        }

        internal static void PrivateVoiceClosed(bool oneOnOne, string reason = null)
        {
            // Uses the same tag rule as PrivateVoiceOpened, plus an optional "Reason:" pair.
            AuditLog.Write("Private voice channel closed by host" + MetaTail(ReasonPair(reason)),
                oneOnOne ? "none" : "info");
        }

        internal static void PrivateVoiceRotated()
        {
            AuditLog.Write("Private voice channel key rotated by host" + MetaTail(), "none");
        }

        /// <summary>A 1-on-1 channel opened - names both players.</summary>
        internal static void Voice1on1Opened(string aName, string bName)
        {
            // Neither player's id or actor is recorded, only the sanitised names.
            AuditLog.Write("Private 1-on-1 voice channel opened between "
                + Name(aName) + " and " + Name(bName) + MetaTail(), "none");
        }

        internal static void Voice1on1Closed(string aName, string bName, string reason = null)
        {
            AuditLog.Write("Private 1-on-1 voice channel closed between "
                + Name(aName) + " and " + Name(bName) + MetaTail(ReasonPair(reason)),
                "none");
        }

        /// <summary>One client asking for a 1-on-1 - the request, not the channel.</summary>
        internal static void Voice1on1Requested(string requesterName, string targetName)
        {
            // This records the request, so it can appear without a matching opened line.
            AuditLog.Write("Private 1-on-1 voice channel requested by " + Name(requesterName)
                + " with " + Name(targetName) + MetaTail(), "none");
        }

        /// <summary>The invited player accepting the 1-on-1 invitation.</summary>
        internal static void Voice1on1Joined(string inviterName, string joinerName)
        {
            AuditLog.Write("Private 1-on-1 voice channel invitation from " + Name(inviterName)
                + " accepted by " + Name(joinerName) + MetaTail(), "none");
        }

        internal static void HostHandedOver(string name, string mode)
        {
            // `mode` is printed in parentheses as given.
            AuditLog.Write("Host handed over to " + Name(name) + " (" + mode + ")" + MetaTail(), "none");
        }

        internal static void HostHandoverFailed(string name, string reason)
        {
            // `reason` is added after "failed:" as given, not as a "Reason:" pair.
            AuditLog.Write("Host hand-over to " + Name(name) + " failed: " + reason + MetaTail(), "none");
        }

        /// <summary>This client inheriting the host role from the named player.</summary>
        internal static void BecameHostFrom(string name)
        {
            // The earlier host is named only by sanitised name, without an id.
            AuditLog.Write("Became host from " + Name(name) + MetaTail(), "none");
        }

        internal static void ModeratorKeptAfterHandover(string name, string steamId)
        {
            // One line per moderator kept. The method takes no count.
            AuditLog.Write("Moderator kept after the hand-over: " + Name(name) + " ("
                + Id(steamId) + ")" + MetaTail(), "none");
        }

        internal static void StandingInFor(string name, string steamId)
        {
            // Used when this client runs the lobby with another player's lists and settings, as
            // the text says.
            AuditLog.Write("Standing in for " + Name(name) + " (" + Id(steamId)
                + "): their lists and lobby settings apply here" + MetaTail(), "none");
        }

        internal static void BackAsHostWithLobbyBans(int count)
        {
            // `count` is joined to the text with plain string concatenation, and no sanity check
            // is applied.
            AuditLog.Write("Back as host: " + count + " ban(s) made in this lobby kept until it ends"
                + MetaTail(), "none");
        }

        internal static void LobbyOwnerRecognised(string name, string steamId)
        {
            // The text itself says the owner holds every permission. No caps pair is added.
            AuditLog.Write("Lobby owner " + Name(name) + " (" + Id(steamId)
                + ") recognised: moderator with every permission" + MetaTail(), "none");
        }

        /// <summary>A banned player kept on after a hand-over - not a refused rejoin.</summary>
        internal static void BannedKeptAfterHandover(string targetName, int actor, string steamId,
            bool verified)
        {
            // Same wording of "verified" as BannedJoinRefused, but tagged "none" rather than
            // "info".
            AuditLog.Write("Banned player kept after the hand-over: " + Name(targetName) + " ("
                + Id(steamId) + ") - on the ban list ("
                + (verified ? "Steam login" : "announced id") + ")" + MetaTail(ActorPair(actor)),
                "none");
        }

        private static string ActorPair(int actor)
        {
            // Actor numbers of 0 or less are treated as "no actor" and dropped from the tail.
            return actor > 0 ? string.Format(CultureInfo.InvariantCulture, "Actor: {0}", actor) : null;
        }

        private static string ReasonPair(string reason)
        {
            // Both null and "" give null, so an empty reason never prints a bare "Reason:".
            return string.IsNullOrEmpty(reason) ? null : "Reason: " + reason;
        }

        /// <summary>The removal reason's metadata pair, translated through the shared
        /// vocabulary.</summary>
        private static string RemovalReasonPair(string reasonCode)
        {
            // The code is first translated by RemovalReasons.TailValue. An empty result drops the
            // pair through ReasonPair.
            return ReasonPair(Players.RemovalReasons.TailValue(reasonCode));
        }

        private static string TargetIdPair(string steamId)
        {
            // only an all-digits id, else null - never lets a raw string value reach the audit value
            if (string.IsNullOrEmpty(steamId))
            {
                // Null or empty gives null, so the "Target:" pair is left out.
                return null;
            }
            // The check uses char.IsDigit, and an accepted id is printed as passed: there is no
            // length cap and no re-parse as in Id.
            foreach (char c in steamId)
            {
                if (!char.IsDigit(c))
                {
                    return null;
                }
            }
            // For example, "76561" gives "Target: 76561".
            return "Target: " + steamId;
        }

        private static string TargetRolePair(bool isModerator)
        {
            // Only moderators are marked. A regular target adds nothing.
            return isModerator ? "Target role: Moderator" : null;
        }

        private static string PBanPair(PBanOutcome pban)
        {
            // Recorded and Failed each have a wording. Any other outcome, including None, gives
            // null.
            return pban == PBanOutcome.Recorded ? "Ban: Persistent"
                : pban == PBanOutcome.Failed ? "Ban: Persistent - record failed" : null;
        }

        private static string DurationPair(PBanOutcome pban, int banHours)
        {
            // A duration needs both a persistent outcome, recorded or failed, and a positive hour
            // count.
            return pban != PBanOutcome.None && banHours > 0
                ? "Duration: " + Players.BanExpiryCore.DurationText(banHours) : null;
        }

        private static string MetaTail(params string[] pairs)
        {
            // The two extra slots are for the Players and Stage pairs added below.
            var parts = new List<string>(pairs.Length + 2);
            foreach (string p in pairs)
            {
                // Null and empty pairs are skipped here. Every optional *Pair helper depends on
                // this.
                if (!string.IsNullOrEmpty(p))
                {
                    parts.Add(p);
                }
            }
            // Room and stage lookups can throw, so they are guarded. A failure only loses the
            // extra pairs, and the event is still written. Pairs added before the throw are kept.
            try
            {
                var room = PhotonNetwork.CurrentRoom;
                // Outside a room the player count is left out, but the stage is still added.
                if (room != null)
                {
                    parts.Add(string.Format(CultureInfo.InvariantCulture,
                        "Players: {0}", room.PlayerCount));
                }
                // Worked tail: actor 3, a room of 4 players, at the lobby menu gives " [Actor: 3 |
                // Players: 4 | Stage: Lobby]".
                parts.Add("Stage: " + StageName());
            }
            catch
            {
            }
            // Nothing collected gives "", so no empty brackets are written.
            return parts.Count == 0 ? "" : " [" + string.Join(" | ", parts) + "]";
        }

        private static string StageName()
        {
            // The checks run in this order and the first true one wins, so reordering them changes
            // the label for any state where more than one is true.
            if (SemiFunc.RunIsLobbyMenu())
            {
                return "Lobby";
            }
            if (SemiFunc.MenuLevel())
            {
                return "Menu";
            }
            if (SemiFunc.RunIsLobby())
            {
                // The RunIsLobby check is labelled "Truck" in the file.
                return "Truck";
            }
            // Anything not matched above is reported as being in a level.
            return "In level";
        }
    }
}
