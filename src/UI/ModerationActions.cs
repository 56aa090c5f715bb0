/*
 * Carries out the local player's moderation choices from the lobby menu: who may be kicked or
 * banned, the pages that ask how, for how long and why, and the action that follows. On the host
 * each action works directly on the room, the ban store, the grant stores and the audit log. On
 * anyone else it becomes a named command sent to the master client, which judges it again. The
 * host side also mints, narrows, lengthens and revokes moderator grants, then broadcasts the
 * moderator list or removals and resyncs or rotates the private voice key. Page callbacks, the
 * disputed-grant set and several timers live in static fields shared by every call.
 */
using SharePermissions.Core;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;
using SharePermissions.Net;
using SharePermissions.Net.Commands;
using SharePermissions.Players;
using System.Collections.Generic;
using System.Linq;
using System;
using SharePermissions.UI.Kit;

namespace SharePermissions.UI
{
    /// <summary>
    /// Most actions branch on LocalIsHost. The host applies the change itself, while a moderator
    /// sends a command through CommandSender to ReceiverGroup.MasterClient and leaves the final
    /// check to the host.
    /// </summary>
    internal static class ModerationActions
    {
        /// <summary>
        /// The avatar instance whose Steam ID sits in cachedLocalSteamId. Both fields are set
        /// together and only on a non-empty read, so a new avatar instance causes exactly one fresh
        /// read.
        /// </summary>
        private static PlayerAvatar cachedLocalAvatar;

        /// <summary>
        /// Empty means nothing has been read yet. ClearSessionCache resets it.
        /// </summary>
        private static string cachedLocalSteamId = "";

        // Read the Steam ID from PlayerAvatar only when the local avatar instance changes.
        // An empty result is not cached, so the next call retries; once the avatar exists we
        // get the real Steam ID back. Outside a room, with nothing cached yet, fall back to
        // the Steam client's own id.
        internal static string LocalSteamId
        {
            // A read happens only when PlayerAvatar.instance is present and differs from the
            // cached instance. Each later call with the same avatar returns the cached text
            // without asking SemiFunc again.
            get
            {
                var avatar = PlayerAvatar.instance;
                if (avatar != null && avatar != cachedLocalAvatar)
                {
                    var id = SemiFunc.PlayerGetSteamID(avatar);
                    if (!string.IsNullOrEmpty(id))
                    {
                        cachedLocalSteamId = id;
                        cachedLocalAvatar = avatar;
                    }
                }
                // Inside a room an empty cache stays empty and there is no fallback to the Steam
                // client id. Until the avatar reports an id, callers in a room get "".
                return cachedLocalSteamId.Length == 0 && !PhotonNetwork.InRoom
                    ? LocalSteamClientId
                    : cachedLocalSteamId;
            }
        }

        // The live Steam client's id, read from Facepunch.Steamworks and kept only when it is
        // a well-formed, valid Steam ID.
        private static string steamClientId = "";

        // Latched once a read throws so later reads stop trying.
        private static bool steamClientIdFailed;

        /// <summary>
        /// Three outcomes. A valid id is cached and returned from then on. An invalid client or an
        /// ill-formed or invalid id returns "" without caching, so the next read tries again. Only
        /// an exception latches steamClientIdFailed, after which "" is returned for good.
        /// </summary>
        internal static string LocalSteamClientId
        {
            get
            {
                if (steamClientId.Length > 0 || steamClientIdFailed)
                {
                    return steamClientId;
                }

                try
                {
                    if (!Steamworks.SteamClient.IsValid)
                    {
                        return "";
                    }

                    var id = Steamworks.SteamClient.SteamId;
                    // Formatting with the invariant culture gives the plain decimal digits of the
                    // 64-bit value regardless of the user's locale. That text is what the
                    // well-formedness and parse checks below expect.
                    var text = id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    if (!SteamIdText.IsWellFormed(text) || !SteamUtils.TryParseValidSteamId(text, out _))
                    {
                        return "";
                    }

                    steamClientId = text;
                    return text;
                }
                catch (Exception e)
                {
                    steamClientIdFailed = true;
                    Plugin.Logger.LogWarning(
                        "Steam client id unreadable, the main menu reads no local Steam ID: "
                        + e.GetType().Name + ": " + e.Message);
                    return "";
                }
            }
        }

        /// <summary>
        /// Only the avatar-based cache is cleared. steamClientId and its failure latch survive, so
        /// leaving a session still lets the main menu use the Steam client id.
        /// </summary>
        internal static void ClearSessionCache()
        {
            cachedLocalSteamId = "";
            cachedLocalAvatar = null;
        }

        /// <summary>
        /// A null room or an unknown actor passes a null nickname on, and ShownPlayerName receives
        /// the actor number to build a fallback name from.
        /// </summary>
        internal static string ActorNickname(int actor)
        {
            return MenuUiHelpers.ShownPlayerName(PhotonNetwork.CurrentRoom?.GetPlayer(actor)?.NickName, actor);
        }

        /// <summary>
        /// The rich-text colour for a caller's name: blue for a host or moderator, green for
        /// everyone else, including an actor that no longer resolves to a player.
        /// </summary>
        internal static string CallerHex(int actor)
        {
            var role = RoleResolver.ResolveByPlayer(PhotonNetwork.CurrentRoom?.GetPlayer(actor));
            return role == ModRole.Host || role == ModRole.Moderator ? "#66b2ff" : "#9bd17a";
        }

        /// <summary>
        /// The master client counts as host for every permission check in this class.
        /// </summary>
        private static bool LocalIsHost => SemiFunc.IsMasterClient();

        /// <summary>
        /// The host is excluded here, so LocalIsHost and LocalIsModerator are never both true. With
        /// no local player the actor check runs with -1 and rests on the Steam ID alone.
        /// </summary>
        internal static bool LocalIsModerator
            => !LocalIsHost
               && RoleResolver.IsModerator(PhotonNetwork.LocalPlayer?.ActorNumber ?? -1, LocalSteamId);

        /// <summary>
        /// The broad gate for showing any moderation controls at all. Single actions are then
        /// narrowed by LocalMay.
        /// </summary>
        internal static bool LocalCanModerate => LocalIsHost || LocalIsModerator;

        /// <summary>
        /// The host holds every permission. A moderator needs the matching bit in LocalCaps, and a
        /// plain player never passes.
        /// </summary>
        internal static bool LocalMay(ModeratorCaps cap)
            => LocalIsHost || (LocalIsModerator && LocalCaps.Has(cap));

        // Only a host holds the ban list; a moderator is offered a persistent ban only while
        // the host has advertised that it supports one.
        internal static bool PersistentBanAvailable
        {
            // A player who cannot moderate is never offered the option. The host consults its own
            // ban store, a moderator the host's advertised capability.
            get
            {
                if (!LocalCanModerate) return false;
                return LocalIsHost
                    ? Bans.IsAvailable
                    : HostCapabilities.PersistentBan;
            }
        }

        // A timed ban needs the host's expiry store: a moderator is offered it while the host
        // has advertised that it honours a ban's end.
        internal static bool TempBanAvailable
        {
            // Builds on PersistentBanAvailable, so a timed ban is never offered where a permanent
            // one is not.
            get
            {
                if (!PersistentBanAvailable) return false;
                return LocalIsHost
                    ? BanExpiryStore.Supported
                    : HostCapabilities.TempBan;
            }
        }

        // The host's own pages name their reasons; a moderator's appear when the host has
        // advertised the capability.
        internal static bool ReasonsAvailable
            => LocalCanModerate && (LocalIsHost || HostCapabilities.Reasons);

        // The second set of reasons waits for the host's explicit say-so.
        private static bool MoreReasonsAvailable
            => ReasonsAvailable && (LocalIsHost || HostCapabilities.MoreReasons);

        /// <summary>
        /// The reason code actually sent. With reasons off it is "". A code from the second set is
        /// also blanked when the host has not enabled that set. Otherwise the normalized code goes
        /// out, so a removal still happens without a reason rather than being refused.
        /// </summary>
        private static string ReasonToSend(string reasonCode)
        {
            if (!ReasonsAvailable) return "";
            var code = RemovalReasons.Normalize(reasonCode);
            return RemovalReasons.NeedsSecondSet(code) && !MoreReasonsAvailable ? "" : code;
        }

        // True when the local player may remove someone by some route.
        private static bool LocalMayRemoveAnyone
            => LocalMay(ModeratorCaps.Kick)
               || LocalMay(ModeratorCaps.Ban)
               || (LocalMay(ModeratorCaps.PersistentBan) && PersistentBanAvailable);

        /// <summary>
        /// A null avatar passes a null view, and the other overload then returns false at its first
        /// check.
        /// </summary>
        internal static bool ShouldShowKickFor(PlayerAvatar target)
            => ShouldShowKickFor(target,
                target != null ? target.GetComponent<PhotonView>() : null);

        // Same rules as the avatar overload, for a card whose view is already known: the view
        // names the actor, the avatar names the Steam ID.
        internal static bool ShouldShowKickFor(PlayerAvatar target, PhotonView view)
        {
            // Neither the local player's own card nor an absent avatar gets removal buttons.
            if (target == null || target.isLocal) return false;
            if (!LocalMayRemoveAnyone) return false;
            // With no view the owner stays null. The master, owner, protected and loading checks
            // then fall through, and only the moderator check, by Steam ID with actor -1, can
            // still refuse.
            var p = view != null ? view.Owner : null;
            if (p?.IsMasterClient == true) return false;
            // The lobby's owner is never a removal target.
            if (p != null && LobbyOwner.IsOwnerActor(p.ActorNumber)) return false;
            // A moderator target is removable only by the host. A moderator's card shows no
            // buttons on another moderator.
            if (RoleResolver.Resolve(
                    p?.ActorNumber ?? -1, SemiFunc.PlayerGetSteamID(target), false) == ModRole.Moderator
                && !LocalIsHost) return false;
            // Protected actors bind only non-hosts. The host can still remove them.
            if (!LocalIsHost
                && p != null
                && ProtectedActors.Contains(p.ActorNumber)) return false;
            // A moderator gets no buttons on a player who is still loading.
            if (!LocalIsHost
                && p != null
                && MemberPresence.EpochStable
                && MemberPresence.StateOf(p.ActorNumber) == MemberPresenceState.Loading) return false;
            return true;
        }

        // Same rules as the card overload, without an avatar: acts on a connected player by
        // actor, with the Steam ID taken from the registry.
        internal static bool ShouldShowKickForActor(Player target)
        {
            // Mirrors the card overload check for check, except for the moderator and presence
            // tests below, which read the registry and MemberPresence.LocalMayKickAsModerator
            // instead of the avatar.
            if (target == null || target.IsLocal) return false;
            if (!LocalMayRemoveAnyone) return false;
            if (target.IsMasterClient) return false;
            if (LobbyOwner.IsOwnerActor(target.ActorNumber)) return false;
            // An actor the registry cannot resolve is treated as having an empty Steam ID, so the
            // moderator test rests on the actor number alone.
            var steamId = PlayerRegistry.Instance.Resolve(target.ActorNumber) ?? "";
            if (RoleResolver.IsModerator(target.ActorNumber, steamId) && !LocalIsHost) return false;
            if (!LocalIsHost && ProtectedActors.Contains(target.ActorNumber)) return false;
            if (!LocalIsHost && !MemberPresence.LocalMayKickAsModerator(target.ActorNumber)) return false;
            return true;
        }

        /// <summary>
        /// The back action of the kick and ban page. It is read when the page's back handler runs,
        /// not when the page is built, so it must be set before the page opens and is cleared
        /// whenever the page is left by back or notes.
        /// </summary>
        private static Action modalBack;
        /// <summary>
        /// The Notes button's action. ShowKickBanModal copies it when it builds the page and offers
        /// the button only when this is non-null.
        /// </summary>
        private static Action modalNotes;

        /// <summary>
        /// The callbacks are stored before the gate runs. Each of the three actions below is null
        /// when the matching permission is missing, and the page then leaves out that button. The
        /// closures capture actor and steamId as they are now, so a later click acts on the player
        /// the page was opened for.
        /// </summary>
        internal static void HandlePlayerKick(PlayerAvatar target, Action onBack = null, Action onNotes = null)
        {
            modalBack = onBack;
            modalNotes = onNotes;
            if (!ShouldShowKickFor(target)) return;
            var targetName = MenuUiHelpers.SanitizePlayerName(SemiFunc.PlayerGetName(target), null);
            var steamId = SemiFunc.PlayerGetSteamID(target);
            // -1 when the avatar has no view or owner. DispatchPlayer then does nothing on a host
            // and sends the short two-field command on a moderator.
            var actor = target.GetComponent<PhotonView>()?.Owner?.ActorNumber ?? -1;
            var targetIsModerator = RoleResolver.IsModerator(actor, steamId);
            Action<string> kick = LocalMay(ModeratorCaps.Kick)
                ? reason => DispatchPlayer(actor, steamId, false, false, 0, reason)
                : null;
            Action<string> ban = LocalMay(ModeratorCaps.Ban)
                ? reason => DispatchPlayer(actor, steamId, true, false, 0, reason)
                : null;
            Action<int, string> persistentBan = LocalMay(ModeratorCaps.PersistentBan) && PersistentBanAvailable
                ? (h, reason) => DispatchPlayer(actor, steamId, true, true, h, reason)
                : null;
            ShowKickBanModal(targetName, actor, kick, ban, persistentBan, targetIsModerator);
        }

        /// <summary>
        /// Forcing banHours to 0 for non-persistent removals means a session ban never carries a
        /// length on either path. The reason is filtered through ReasonToSend before either branch
        /// uses it.
        /// </summary>
        private static void DispatchPlayer(int actor, string steamId, bool ban,
            bool persistent = false, int banHours = 0, string reasonCode = "")
        {
            if (!persistent) banHours = 0;
            var reason = ReasonToSend(reasonCode);
            if (LocalIsHost)
            {
                // The host kicks by actor number, so without one there is nothing it can act on.
                if (actor <= 0) return;
                var player = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
                if (player == null) { RefuseGone(actor); return; }
                if (RefuseLobbyOwner(actor)) return;
                // Only persistent bans check for a shared Steam ID, because only they write a
                // Steam ID record.
                if (persistent && RefuseSharedSteamId(steamId, actor)) return;
                var safeName = MenuUiHelpers.SanitizePlayerName(player.NickName, "Unknown");
                // Read before the removal so the audit entry records whether the target was a
                // moderator at the time.
                var wasModerator = RoleResolver.IsModerator(actor, steamId);
                // Non-persistent removals skip the ban store and use PBanOutcome.None.
                // TellRemoved's third flag is true only when a record was actually saved.
                var outcome = persistent
                    ? GameActions.RecordPersistentBan(steamId, safeName, null, null, banHours, reason)
                    : PBanOutcome.None;
                GameActions.TellRemoved(actor, ban, outcome == PBanOutcome.Recorded, true, reason);
                // Whether the room-level ban is used is decided from the ban flag, the hours and
                // the store outcome together, by GameActions.UsesRoomBan.
                GameActions.KickByActorNumber(
                    actor, GameActions.UsesRoomBan(ban, banHours, outcome));
                AuditEvents.PlayerKickBan(ban, safeName, steamId, actor, wasModerator, outcome, banHours, reason);
            }
            else
            {
                // The moderator's command carries the Steam ID, the kick type and, when known, the
                // actor number in invariant digits. For actor 5, 24 hours and reason code r it
                // sends [steamId, type, "5", FormatWireHours(24), r]. For a plain kick it sends
                // only the first three fields.
                var type = ModeratorCapsText.KickTypeFor(ban, persistent);
                if (banHours > 0 && actor <= 0)
                {
                    // A duration needs the actor to carry it.
                    Plugin.Logger.LogWarning("Timed ban of " + steamId + " not sent - no target actor to name");
                    return;
                }
                object[] args;
                if (actor > 0)
                {
                    var fields = new List<object>
                    {
                        steamId, type, actor.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    };
                    // The hours field is added whenever a reason follows, even with 0 hours, so
                    // the reason always sits in the fifth position.
                    if (banHours > 0 || reason.Length > 0)
                        fields.Add(BanExpiryCore.FormatWireHours(banHours));
                    if (reason.Length > 0)
                        fields.Add(reason);
                    args = fields.ToArray();
                }
                else
                {
                    // Without an actor the host must find the target by Steam ID alone, and this
                    // short form carries no reason either.
                    args = new object[] { steamId, type };
                }
                CommandSender.Send("KickPlayer", args, ReceiverGroup.MasterClient);
            }
        }

        /// <summary>
        /// what appears only in the log line. The player always sees the same localized "already
        /// left" notice.
        /// </summary>
        internal static void RefuseGone(int actor, string what = "Kick/ban")
        {
            Plugin.Logger.LogInfo("" + what + " of actor " + actor + " skipped - they already left the room");
            NotificationCenter.EnqueueReply(Loc.T("That player has already left the room"), ModStyle.SevInfo);
        }

        // The lobby's owner is never removed from their own lobby; the backstop for a kick
        // that reaches the host branch by some route the card gates miss.
        private static bool RefuseLobbyOwner(int actor)
        {
            // Also consulted by DispatchGhost, so both host removal paths refuse the lobby owner
            // even when a gate was passed earlier.
            if (!LobbyOwner.IsOwnerActor(actor)) return false;
            Plugin.Logger.LogInfo("Kick/ban of actor " + actor
                + " refused - they are the lobby's owner, whom nobody removes while"
                + " this client stands in for them");
            return true;
        }

        // A persistent ban is a Steam ID record; when two connected players claim the same
        // Steam ID the record could land on the wrong one, so the ban is refused.
        private static bool RefuseSharedSteamId(string steamId, int actor)
        {
            // A count of one is the target themselves, and zero also passes. Two or more live
            // claimants block the ban and show a revoke-style notice.
            var claimants = PlayerRegistry.Instance.CountLiveClaimants(steamId);
            if (claimants <= 1) return false;
            Plugin.Logger.LogWarning(
                "Persistent ban of actor " + actor + " refused - " + claimants
                + " players in the room claim Steam ID " + steamId
                + ", so the record could land on the wrong one");
            NotificationCenter.EnqueueReply(
                Loc.T("Not banned: another player in the room claims the same Steam ID"),
                ModStyle.SevRevoke);
            return true;
        }

        /// <summary>
        /// The removal path for a player known only as a Photon Player, for example one without a
        /// spawned avatar. The host resolves the Steam ID from the registry and falls back to the
        /// player's Photon UserId.
        /// </summary>
        private static void DispatchGhost(Player ghost, bool ban,
            bool persistent = false, int banHours = 0, string reasonCode = "")
        {
            if (!persistent) banHours = 0;
            var reason = ReasonToSend(reasonCode);
            if (LocalIsHost)
            {
                if (PhotonNetwork.CurrentRoom?.GetPlayer(ghost.ActorNumber) == null)
                {
                    RefuseGone(ghost.ActorNumber);
                    return;
                }

                if (RefuseLobbyOwner(ghost.ActorNumber)) return;
                // Resolved at the moment of action, so the ban record uses whatever the registry
                // knows now.
                var resolvedSteamId = PlayerRegistry.Instance.TryGetSteamId(ghost.ActorNumber)
                                      ?? ghost.UserId;
                if (persistent && RefuseSharedSteamId(resolvedSteamId, ghost.ActorNumber)) return;
                // The fallback name includes the actor number, which keeps two unnamed players
                // apart in the audit log.
                var safeName = MenuUiHelpers.SanitizePlayerName(ghost.NickName,
                    "Unknown_" + ghost.ActorNumber);
                var outcome = persistent
                    ? GameActions.RecordPersistentBan(resolvedSteamId, safeName, null, null, banHours, reason)
                    : PBanOutcome.None;
                GameActions.TellRemoved(ghost.ActorNumber, ban, outcome == PBanOutcome.Recorded, true, reason);
                GameActions.KickByActorNumber(ghost.ActorNumber, GameActions.UsesRoomBan(ban, banHours, outcome));
                AuditEvents.GhostKickBan(ban, ghost.ActorNumber, ghost.NickName, resolvedSteamId,
                    null, null, outcome, banHours, reason);
            }
            else
            {
                var actorStr = ghost.ActorNumber.ToString();
                var type = ModeratorCapsText.KickTypeFor(ban, persistent);
                // A duration or reason rides behind a vacant third field.
                var args = new List<object> { actorStr, type };
                // Example: actor 7, permanent ban, reason code r gives ["7", type, "",
                // FormatWireHours(0), r]. A plain kick without a reason sends just ["7", type].
                if (banHours > 0 || reason.Length > 0)
                {
                    args.Add("");
                    args.Add(BanExpiryCore.FormatWireHours(banHours));
                }
                if (reason.Length > 0)
                    args.Add(reason);
                CommandSender.Send("KickGhostPlayer", args.ToArray(), ReceiverGroup.MasterClient);
            }
        }

        /// <summary>
        /// A direct removal without a page, a reason or a length. It needs both the card gate and
        /// the specific permission that CapForKick maps the ban and persistent flags to.
        /// </summary>
        internal static void KickPlayer(PlayerAvatar target, bool ban, bool persistent = false)
        {
            if (!ShouldShowKickFor(target)) return;
            if (!LocalMay(ModeratorCapsText.CapForKick(ban, persistent))) return;
            var steamId = SemiFunc.PlayerGetSteamID(target);
            var actor = target.GetComponent<PhotonView>()?.Owner?.ActorNumber ?? -1;
            DispatchPlayer(actor, steamId, ban, persistent);
        }

        /// <summary>
        /// The same direct removal for a player without an avatar, gated by the actor rules instead
        /// of the card rules.
        /// </summary>
        internal static void KickGhost(Player ghost, bool ban, bool persistent = false)
        {
            if (!ShouldShowKickForActor(ghost)) return;
            if (!LocalMay(ModeratorCapsText.CapForKick(ban, persistent))) return;
            DispatchGhost(ghost, ban, persistent);
        }

        /// <summary>
        /// Picks the card rules when an avatar exists and the actor rules otherwise, so a member
        /// list row and a player card agree for a spawned player.
        /// </summary>
        internal static bool ShouldShowKickForMember(Player target)
        {
            if (target == null) return false;
            var avatar = PlayerRegistry.Instance.AvatarForActor(target.ActorNumber);
            return avatar != null ? ShouldShowKickFor(avatar) : ShouldShowKickForActor(target);
        }

        /// <summary>
        /// The callbacks are cleared first, so an early refusal leaves none behind from an earlier
        /// page. The avatar branch then hands them to HandlePlayerKick, which stores them again.
        /// </summary>
        internal static void HandleMemberKick(int actor, Action onBack = null, Action onNotes = null)
        {
            modalBack = null;
            modalNotes = null;
            var target = actor > 0 ? PhotonNetwork.CurrentRoom?.GetPlayer(actor) : null;
            if (target == null) { RefuseGone(actor); return; }
            // A spawned player goes through the avatar so the member path matches the card path.
            var avatar = PlayerRegistry.Instance.AvatarForActor(actor);
            if (avatar != null)
            {
                if (!ShouldShowKickFor(avatar))
                {
                    Plugin.Logger.LogInfo("Kick or ban of actor " + actor
                        + " not offered - this player may not remove them now");
                    return;
                }
                HandlePlayerKick(avatar, onBack, onNotes);
                return;
            }
            // Set only once the avatar branch has been ruled out, for the page built at the end of
            // this method.
            modalBack = onBack;
            modalNotes = onNotes;
            if (!ShouldShowKickForActor(target))
            {
                Plugin.Logger.LogInfo("Kick or ban of actor " + actor
                    + " not offered - this player may not remove them now");
                return;
            }
            // The localized "Player_{0}" fallback names the actor when the nickname sanitizes to
            // nothing.
            var nick = MenuUiHelpers.SanitizePlayerName(target.NickName, Loc.T("Player_{0}", actor));
            var steamId = PlayerRegistry.Instance.Resolve(actor) ?? "";
            var targetIsModerator = RoleResolver.IsModerator(actor, steamId);
            // These closures capture the Player object itself, and DispatchGhost rechecks that it
            // is still in the room when the click comes.
            Action<string> kick = LocalMay(ModeratorCaps.Kick)
                ? reason => DispatchGhost(target, false, false, 0, reason) : null;
            Action<string> ban = LocalMay(ModeratorCaps.Ban)
                ? reason => DispatchGhost(target, true, false, 0, reason) : null;
            Action<int, string> persistentBan = LocalMay(ModeratorCaps.PersistentBan) && PersistentBanAvailable
                ? (h, reason) => DispatchGhost(target, true, true, h, reason)
                : null;
            ShowKickBanModal(nick, actor, kick, ban, persistentBan, targetIsModerator);
        }

        // Promotes a connected mod user to moderator. A standing-in host grants for this lobby
        // only; otherwise a fresh token is minted, inheriting the permissions of any saved
        // grant under the same Steam ID.
        internal static void PromoteModerator(int actor, string steamId, bool unprovenClaimConfirmed = false,
            int accessHours = 0)
        {
            // Only the host promotes, and only a live actor with a Steam ID.
            if (!LocalIsHost || string.IsNullOrEmpty(steamId) || actor <= 0) return;
            if (PhotonNetwork.CurrentRoom?.GetPlayer(actor) == null)
            {
                RefuseGone(actor, "Promote");
                return;
            }

            // The target must be a known mod user or already a moderator under that Steam ID.
            if (!ModUsers.Instance.Contains(steamId) && !Moderators.Instance.IsModerator(steamId))
            {
                Plugin.Logger.LogWarning("Promote refused: " + steamId + " is not running the mod");
                return;
            }

            // Another authorized actor already resolving to the same Steam ID blocks the promotion
            // as a suspected impersonation, with a notice to the host.
            var holder = AuthorizedActorResolvingTo(steamId, actor);
            if (holder > 0)
            {
                Plugin.Logger.LogWarning("Promote refused: actor " + actor + " claims Steam ID " + steamId
                    + ", which authorized moderator actor " + holder + " already holds - possible impersonation");
                NotificationCenter.EnqueueReply(
                    Loc.T("Not promoted: {0} claims the Steam ID of a moderator already in the room",
                        ActorNickname(actor)),
                    ModStyle.SevRevoke);
                return;
            }

            // Caps start at every permission. A saved grant under the same Steam ID narrows them
            // in the loop further down.
            var caps = ModeratorCaps.All;
            if (LobbyScope.IsStandIn)
            {
                var id = steamId;
                // Hours become seconds for the session table, so 24 hours is 86400 seconds. 0
                // stays 0, which the log reports as no end.
                MintSessionGrant(actor, id, caps, accessHours * 3600,
                    () => AuditEvents.ModeratorGranted(SteamName(id), id, accessHours));
                Plugin.Logger.LogInfo("Promote: standing in - actor " + actor
                    + " is a moderator of this lobby only (" + ModeratorCapsText.Describe(caps) + ", "
                    + (accessHours > 0 ? accessHours + " h" : "no end") + "); no token minted");
                return;
            }

            // An unproven claim goes ahead only with the host's explicit confirmation, passed in
            // as unprovenClaimConfirmed.
            var unproven = IsUnprovenClaim(actor, steamId);
            if (unproven && !unprovenClaimConfirmed)
            {
                Plugin.Logger.LogWarning("Promote refused: actor " + actor + " claims Steam ID " + steamId
                    + ", which has a saved grant the actor has not proved - not confirmed by the host");
                NotificationCenter.EnqueueReply(
                    Loc.T("Not promoted: {0} has not proved the saved grant for their Steam ID. Try again.",
                        ActorNickname(actor)),
                    ModStyle.SevRevoke);
                return;
            }

            var inherited = false;
            var credentialReused = false;
            // Caps are intersected over every saved grant under this Steam ID. Grants of Kick|Ban
            // and Ban|Voice1on1 leave only Ban. A proven claimant's old grants are removed and
            // revoked, and any other actor holding one under a different Steam ID is demoted. An
            // unproven claimant only inherits the caps and the old grants stay in place.
            foreach (var saved in PromotedTokenStore.Entries().Where(t => t.SteamId == steamId))
            {
                if (unproven)
                {
                    caps = inherited ? caps & saved.Caps : saved.Caps;
                    inherited = true;
                }
                else
                {
                    foreach (var other in AuthorizedActors.ActorsHolding(saved.Token))
                    {
                        var otherId = PlayerRegistry.Instance.Resolve(other);
                        // An actor holding this token but resolving to another Steam ID is using
                        // someone else's credential, so they are demoted and the voice key is
                        // rotated at the end.
                        if (!string.IsNullOrEmpty(otherId) && otherId != steamId)
                        {
                            Moderators.Instance.RemoveModerator(otherId);
                            ModeratorSync.BroadcastRemoval(otherId, other);
                            AuditEvents.ModeratorRevoked(SteamName(otherId), otherId, null);
                            credentialReused = true;
                        }
                    }

                    caps = inherited ? caps & saved.Caps : saved.Caps;
                    inherited = true;
                    PromotedTokenStore.Remove(saved.Token);
                    AuthorizedActors.RevokeToken(saved.Token);
                }
            }

            // The fresh token is saved with the holder's current name and the narrowed caps, and
            // its expiry is set from accessHours, where 0 means no end.
            var token = TokenGenerator.NewToken();
            PromotedTokenStore.Add(token, steamId, SteamName(steamId), caps);
            GrantExpiry.Set(token, accessHours);
            if (inherited)
                Plugin.Logger.LogInfo("Promote: " + steamId + " keeps the permissions of their saved grant ("
                    + ModeratorCapsText.Describe(caps) + ")");
            if (unproven)
            {
                // Marking the token as disputed lets a later demotion or revoke remove just this
                // token and leave the saved grant kept beside it.
                disputedGrants.Add(token);
                Plugin.Logger.LogWarning("Promote: actor " + actor + " claims Steam ID " + steamId
                    + " without proving its saved grant; promoted on the host's confirmation,"
                    + " saved grant kept beside the new one");
            }

            // Authorized locally first, then the token is sent to this actor only, followed by its
            // caps.
            AuthorizedActors.Authorize(actor, token);
            CommandSender.SendToActors("GrantToken", new object[] { token }, new[] { actor });
            ModeratorSync.SendCapsTo(actor, token);
            // Read before AddModerator so the audit backlog and notes go only to someone who was
            // not a moderator already.
            var wasModerator = Moderators.Instance.IsModerator(steamId);
            Moderators.Instance.AddModerator(steamId);
            ModeratorSync.BroadcastFullModeratorList();
            if (!wasModerator)
            {
                AuditSync.SendBacklogTo(actor);
                NotesSync.SendFullTo(actor);
            }

            AuditEvents.ModeratorGranted(SteamName(steamId), steamId, accessHours);
            // Credential reuse rotates the private voice key. An ordinary promotion only resyncs
            // it.
            if (credentialReused)
            {
                PrivateVoiceSync.Rotate("credential reuse");
                return;
            }

            PrivateVoiceSync.Resync();
        }

        // Keeps a moderator after a hand-over, for this lobby only.
        internal static bool GrantSessionModerator(int actor, ModeratorCaps caps, int remainingSeconds)
        {
            // Returns true when the actor stays a moderator, either on a grant they already hold
            // or on a new session grant, and false when they cannot be kept.
            if (!LocalIsHost || actor <= 0) return false;
            var steamId = PlayerRegistry.Instance.Resolve(actor);
            if (string.IsNullOrEmpty(steamId))
            {
                Plugin.Logger.LogWarning("Hand-over: actor " + actor
                    + " has no Steam ID to show as a moderator - not kept");
                return false;
            }

            if (!LobbyScope.IsStandIn
                && PromotedTokenStore.Find(AuthorizedActors.TokenFor(actor)).HasValue)
            {
                Plugin.Logger.LogInfo("Hand-over: actor " + actor
                    + " already holds a saved grant on this host - kept as is");
                return true;
            }

            var id = steamId;
            MintSessionGrant(actor, id, caps, remainingSeconds,
                () => AuditEvents.ModeratorKeptAfterHandover(SteamName(id), id));
            Plugin.Logger.LogInfo("Hand-over: actor " + actor + " kept as a moderator for this lobby ("
                + ModeratorCapsText.Describe(caps) + ", "
                + (remainingSeconds > 0 ? remainingSeconds + " s left" : "no end") + ")");
            return true;
        }

        // A standing-in host recognises the lobby's owner as a moderator with every permission.
        internal static bool GrantOwnerModerator(int actor, string verifiedSteamId)
        {
            if (!LocalIsHost || !LobbyScope.IsStandIn || actor <= 0
                || !SteamIdText.IsWellFormed(verifiedSteamId)) return false;
            var player = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
            if (player == null) return false;
            var id = verifiedSteamId;
            var name = MenuUiHelpers.SanitizePlayerName(player.NickName, "Unknown");
            MintSessionGrant(actor, id, ModeratorCaps.All, 0,
                () => AuditEvents.LobbyOwnerRecognised(name, id));
            Plugin.Logger.LogInfo("Lobby owner: actor " + actor + " is the lobby's owner " + id
                + " - a moderator of this lobby with every permission ("
                + ModeratorCapsText.Describe(ModeratorCaps.All) + ", no end); no token minted");
            return true;
        }

        /// <summary>
        /// The shared path for session grants. It creates a timed token, authorizes the actor on
        /// it, drops the actor's previous session token once no one holds it, sends caps and the
        /// moderator list, sends extra state to first-time moderators, resyncs voice, and only then
        /// writes the audit entry.
        /// </summary>
        private static void MintSessionGrant(int actor, string steamId, ModeratorCaps caps, int remainingSeconds,
            Action audit)
        {
            var previous = AuthorizedActors.TokenFor(actor);
            var token = SessionGrants.Create(caps, remainingSeconds, Time.realtimeSinceStartup);
            AuthorizedActors.Authorize(actor, token);
            // A previous saved grant is left alone. Only a session token that nobody holds any
            // longer is removed from the session table.
            if (SessionGrants.IsSession(previous) && AuthorizedActors.ActorsHolding(previous).Count == 0)
                SessionGrants.Remove(previous);
            ModeratorSync.SendCapsTo(actor, token);
            var wasModerator = Moderators.Instance.IsModerator(steamId);
            Moderators.Instance.AddModerator(steamId);
            ModeratorSync.BroadcastFullModeratorList();
            if (!wasModerator)
            {
                // A new moderator also receives the host's capability flags here, beside the audit
                // backlog and notes.
                HostCapsSync.SendTo(actor);
                AuditSync.SendBacklogTo(actor);
                NotesSync.SendFullTo(actor);
            }

            PrivateVoiceSync.Resync();
            audit();
        }

        /// <summary>
        /// The realtimeSinceStartup value before which TickSessionGrants does nothing.
        /// </summary>
        private static float nextSessionGrantTick;

        // Ends session grants whose time ran out, checked about once a second.
        internal static void TickSessionGrants()
        {
            // The one-second throttle is applied before the room and master checks, so a client
            // that is not the master also checks at most once a second.
            if (!SessionGrants.Any || Time.realtimeSinceStartup < nextSessionGrantTick) return;
            nextSessionGrantTick = Time.realtimeSinceStartup + 1f;
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            var demoted = false;
            foreach (var token in SessionGrants.Expired(Time.realtimeSinceStartup))
            {
                var steamIds = new HashSet<string>();
                var actors = new HashSet<int>();
                // Holders are gathered while the token still names them, and the token is revoked
                // after.
                CollectTokenHolders(token, steamIds, actors);
                SessionGrants.Remove(token);
                AuthorizedActors.RevokeToken(token);
                if (actors.Count > 0 || steamIds.Count > 0)
                {
                    // Rotation is suppressed for each token, and a single rotation after the loop
                    // covers every demotion in this tick.
                    DemoteAndAudit(steamIds, actors, null, "access expired", false);
                    demoted = true;
                }

                Plugin.Logger.LogInfo("Hand-over: a session moderator grant ended");
            }

            if (demoted) PrivateVoiceSync.Rotate("demotion");
        }

        /// <summary>
        /// The host cannot demote itself. The token, and the saved entry behind it for the audit
        /// name, are read before anything is removed.
        /// </summary>
        internal static void DemoteModerator(int actor, string steamId)
        {
            if (!LocalIsHost || string.IsNullOrEmpty(steamId)) return;
            if (actor == PhotonNetwork.LocalPlayer?.ActorNumber) return;
            var token = AuthorizedActors.TokenFor(actor);
            IssuedToken? former = !string.IsNullOrEmpty(token) ? PromotedTokenStore.Find(token) : null;
            var steamIds = new HashSet<string> { steamId };
            var actors = new HashSet<int>();
            if (actor > 0) actors.Add(actor);
            CollectTokenHolders(token, steamIds, actors);
            // HashSet.Remove both reports whether the token was disputed and clears the mark.
            var disputed = !string.IsNullOrEmpty(token) && disputedGrants.Remove(token);
            var session = SessionGrants.IsSession(token);
            var standIn = LobbyScope.IsStandIn;
            if (!string.IsNullOrEmpty(token))
            {
                PromotedTokenStore.Remove(token);
                SessionGrants.Remove(token);
                AuthorizedActors.RevokeToken(token);
            }

            // The actor's authorization is removed even when they held no token.
            AuthorizedActors.RemoveActor(actor);
            if (disputed)
                Plugin.Logger.LogInfo("Demote: actor " + actor + "'s grant was minted over an unproven claim to "
                    + steamId + "; revoked by token only, other grants under that Steam ID kept");
            else if (standIn)
                Plugin.Logger.LogInfo("Demote: standing in - actor " + actor
                    + "'s grant revoked by token only, this host's saved grants under " + steamId + " kept");
            else if (session)
                Plugin.Logger.LogInfo("Demote: actor " + actor
                    + "'s grant came with the hand-over; revoked by token only, this host's saved grants under "
                    + steamId + " kept");
            else
                RevokeAllCredentialsFor(steamIds, actors);

            // Always runs, so the moderator list and audit log reflect the demotion whichever
            // revoke branch was taken above.
            DemoteAndAudit(steamIds, actors, former, null, true);
        }

        /// <summary>
        /// An actor with no token cannot have caps changed. If they have also left, the host sees
        /// the "already left" notice, otherwise nothing happens.
        /// </summary>
        internal static void SetModeratorCaps(int actor, string steamId, ModeratorCaps caps)
        {
            if (!LocalIsHost || actor <= 0) return;
            var token = AuthorizedActors.TokenFor(actor);
            if (string.IsNullOrEmpty(token))
            {
                if (PhotonNetwork.CurrentRoom?.GetPlayer(actor) == null)
                    RefuseGone(actor, "Permission change");
                return;
            }

            ApplyGrantCaps(token, caps, SteamName(steamId), steamId ?? "");
        }

        /// <summary>
        /// Changes caps by token from the saved store. A grant without a Steam ID is refused and
        /// returns false.
        /// </summary>
        internal static bool SetGrantCaps(string token, ModeratorCaps caps)
        {
            if (!LocalIsHost) return false;
            var grant = PromotedTokenStore.Find(token);
            if (!grant.HasValue || grant.Value.SteamId.Length == 0) return false;
            ApplyGrantCaps(token, caps, GrantHolderName(grant.Value), grant.Value.SteamId);
            return true;
        }

        private static void ApplyGrantCaps(string token, ModeratorCaps caps, string auditName, string auditSteamId)
        {
            var before = PromotedTokenStore.CapsFor(token);
            var changed = SessionGrants.IsSession(token)
                ? SessionGrants.SetCaps(token, caps)
                : PromotedTokenStore.SetCaps(token, caps);
            if (!changed) return;
            var delta = ModeratorCapsText.Delta(before, caps);
            if (delta.Length > 0 && (SessionGrants.IsSession(token) || !LobbyScope.IsStandIn))
                AuditEvents.ModeratorCapsChanged(auditName, auditSteamId, delta);
            foreach (var actor in AuthorizedActors.ActorsHolding(token)) ModeratorSync.SendCapsTo(actor, token);
        }

        /// <summary>
        /// Adds to the sets and never clears them, so callers can accumulate holders over several
        /// tokens. An actor with no resolved Steam ID contributes only the actor number.
        /// </summary>
        private static void CollectTokenHolders(string token, HashSet<string> steamIds, HashSet<int> actors)
        {
            if (string.IsNullOrEmpty(token)) return;
            foreach (var actor in AuthorizedActors.ActorsHolding(token))
            {
                actors.Add(actor);
                var id = PlayerRegistry.Instance.Resolve(actor);
                if (!string.IsNullOrEmpty(id)) steamIds.Add(id);
            }
        }

        // True when the actor claims a Steam ID with a saved grant but has not proved it.
        internal static bool IsUnprovenClaim(int actor, string steamId)
        {
            // False whenever there is nothing to prove: not the host, standing in, an already
            // authorized actor, or no open token challenge for the actor. Only then does a saved
            // grant under the Steam ID make the claim unproven.
            if (!LocalIsHost || LobbyScope.IsStandIn || actor <= 0 || string.IsNullOrEmpty(steamId)) return false;
            if (AuthorizedActors.Contains(actor) || TokenChallenges.Current(actor) == null) return false;
            return PromotedTokenStore.Entries().Exists(t => t.SteamId == steamId);
        }

        /// <summary>
        /// The first authorized actor other than exceptActor whose registry Steam ID equals
        /// steamId, or -1. Passing -1 as exceptActor considers everyone.
        /// </summary>
        private static int AuthorizedActorResolvingTo(string steamId, int exceptActor)
        {
            var room = PhotonNetwork.CurrentRoom;
            if (room == null) return -1;
            foreach (var player in room.Players.Values)
            {
                if (player != null
                    && player.ActorNumber != exceptActor
                    && AuthorizedActors.Contains(player.ActorNumber)
                    && PlayerRegistry.Instance.Resolve(player.ActorNumber) == steamId)
                    return player.ActorNumber;
            }

            return -1;
        }

        /// <summary>
        /// stillHeld is fixed before any broadcast. A Steam ID still held by another authorized
        /// actor stays in the moderator list. For example, demoting actor 4 while actor 9 holds the
        /// same ID broadcasts a removal for 4 with a null ID. Every Steam ID in the set gets an
        /// audit entry either way.
        /// </summary>
        private static void DemoteAndAudit(HashSet<string> steamIds, HashSet<int> actors, IssuedToken? formerEntry,
            string auditReason = null, bool rotate = true)
        {
            var stillHeld = new HashSet<string>(steamIds.Where(id => AuthorizedActorResolvingTo(id, -1) > 0));
            var announced = new HashSet<string>();
            foreach (var actor in actors)
            {
                var id = PlayerRegistry.Instance.Resolve(actor);
                var keep = !string.IsNullOrEmpty(id) && AuthorizedActorResolvingTo(id, -1) > 0;
                // A null Steam ID tells receivers to drop only the actor, because someone else
                // still holds that ID.
                ModeratorSync.BroadcastRemoval(keep ? null : id, actor);
                if (!string.IsNullOrEmpty(id)) announced.Add(id);
            }

            foreach (var id in steamIds)
            {
                if (!stillHeld.Contains(id))
                {
                    Moderators.Instance.RemoveModerator(id);
                    // A Steam ID not covered by an actor broadcast is announced once with actor 0.
                    if (!announced.Contains(id)) ModeratorSync.BroadcastRemoval(id, 0);
                }

                // The saved entry's stored name is preferred for its own Steam ID, so a demoted
                // player who has left is still named.
                var name = formerEntry.HasValue && id == formerEntry.Value.SteamId && formerEntry.Value.Name.Length > 0
                    ? formerEntry.Value.Name
                    : SteamName(id);
                AuditEvents.ModeratorRevoked(name, id, auditReason);
            }

            if (rotate) PrivateVoiceSync.Rotate("demotion");
        }

        /// <summary>
        /// Two passes. First, every saved grant under the Steam IDs is removed and revoked. Then
        /// every live authorized actor resolving to one of them loses their token and
        /// authorization. Holders collected along the way can add Steam IDs that later grants in
        /// the first pass then match.
        /// </summary>
        private static void RevokeAllCredentialsFor(HashSet<string> steamIds, HashSet<int> actors)
        {
            foreach (var grant in PromotedTokenStore.Entries())
            {
                if (grant.SteamId.Length == 0 || !steamIds.Contains(grant.SteamId)) continue;
                CollectTokenHolders(grant.Token, steamIds, actors);
                PromotedTokenStore.Remove(grant.Token);
                AuthorizedActors.RevokeToken(grant.Token);
            }

            var room = PhotonNetwork.CurrentRoom;
            if (room == null) return;
            foreach (var player in room.Players.Values)
            {
                if (player == null || !AuthorizedActors.Contains(player.ActorNumber)) continue;
                var id = PlayerRegistry.Instance.Resolve(player.ActorNumber);
                if (string.IsNullOrEmpty(id) || !steamIds.Contains(id)) continue;
                var token = AuthorizedActors.TokenFor(player.ActorNumber);
                CollectTokenHolders(token, steamIds, actors);
                PromotedTokenStore.Remove(token);
                AuthorizedActors.RevokeToken(token);
                AuthorizedActors.RemoveActor(player.ActorNumber);
                actors.Add(player.ActorNumber);
            }
        }

        /// <summary>
        /// Single-token form that rotates the voice key itself.
        /// </summary>
        internal static void RevokeIssuedToken(string token, IssuedToken? formerEntry = null)
        {
            RevokeIssuedTokenCore(token, formerEntry, null, true, out _);
        }

        /// <summary>
        /// The token list is copied before the loop. Voice rotation is deferred and done once if
        /// any revoke needed it, and the return value counts the tokens actually revoked.
        /// </summary>
        internal static int RevokeIssuedTokens(IEnumerable<string> tokens, string auditReason)
        {
            if (!LocalIsHost) return 0;
            var revoked = 0;
            var rekey = false;
            foreach (var token in new List<string>(tokens))
            {
                if (RevokeIssuedTokenCore(token, null, auditReason, false, out var tokenRekey))
                {
                    revoked++;
                    rekey |= tokenRekey;
                }
            }

            if (rekey) PrivateVoiceSync.Rotate("demotion");
            return revoked;
        }

        private static bool RevokeIssuedTokenCore(string token, IssuedToken? formerEntry, string auditReason,
            bool rotate, out bool rekey)
        {
            rekey = false;
            if (!LocalIsHost) return false;
            var entry = PromotedTokenStore.Find(token) ?? formerEntry;
            if (!entry.HasValue) return false;
            // The token's expiry is set to 0 before the token is removed.
            GrantExpiry.Set(token, 0);
            if (LobbyScope.IsStandIn)
            {
                var heldIds = new HashSet<string>();
                var holders = new HashSet<int>();
                CollectTokenHolders(token, heldIds, holders);
                disputedGrants.Remove(token);
                PromotedTokenStore.Remove(token);
                AuthorizedActors.RevokeToken(token);
                if (holders.Count > 0)
                {
                    DemoteAndAudit(heldIds, holders, entry, auditReason, rotate);
                    // With no Steam ID to name, the audit falls back to the token's prefix.
                    if (heldIds.Count == 0) AuditEvents.TokenRevoked(TokenPrefix(token), auditReason);
                    rekey = true;
                }

                Plugin.Logger.LogInfo(holders.Count > 0
                    ? "Revoke: standing in - a grant of this host's own revoked by token only; "
                      + holders.Count + " holder(s) in this lobby demoted"
                    : "Revoke: standing in - a grant of this host's own removed from its store by token only;"
                      + " nobody in this lobby held it");
                return true;
            }

            rekey = true;
            var steamIds = new HashSet<string>();
            var actors = new HashSet<int>();
            if (entry.Value.SteamId.Length > 0) steamIds.Add(entry.Value.SteamId);
            CollectTokenHolders(token, steamIds, actors);
            var disputed = disputedGrants.Remove(token);
            PromotedTokenStore.Remove(token);
            AuthorizedActors.RevokeToken(token);
            if (disputed)
                Plugin.Logger.LogInfo("Revoke: the grant was minted over an unproven claim;"
                    + " revoked by token only, other grants under its Steam ID kept");
            else
                RevokeAllCredentialsFor(steamIds, actors);

            DemoteAndAudit(steamIds, actors, entry, auditReason, rotate);
            // A grant with no Steam ID and no resolved holders is recorded by token prefix
            // instead.
            if (steamIds.Count == 0) AuditEvents.TokenRevoked(TokenPrefix(token), auditReason);
            return true;
        }

        /// <summary>
        /// The first 12 characters plus an ellipsis. A token of 12 characters or fewer is kept
        /// whole and still gets the ellipsis.
        /// </summary>
        private static string TokenPrefix(string token)
            => (token.Length > 12 ? token.Substring(0, 12) : token) + "…";

        /// <summary>
        /// The live player's sanitized name when someone with that Steam ID has an avatar,
        /// otherwise the Steam ID itself, or "" for null.
        /// </summary>
        private static string SteamName(string steamId)
        {
            var avatar = string.IsNullOrEmpty(steamId) ? null : SemiFunc.PlayerGetFromSteamID(steamId);
            if (avatar != null) return MenuUiHelpers.SanitizePlayerName(SemiFunc.PlayerGetName(avatar), "Unknown");
            return steamId ?? "";
        }

        /// <summary>
        /// The live name when the holder has an avatar, else the name saved with the grant, both
        /// sanitized with "Unknown" as fallback.
        /// </summary>
        private static string GrantHolderName(IssuedToken grant)
        {
            var avatar = SemiFunc.PlayerGetFromSteamID(grant.SteamId);
            return avatar != null
                ? MenuUiHelpers.SanitizePlayerName(SemiFunc.PlayerGetName(avatar), "Unknown")
                : MenuUiHelpers.SanitizePlayerName(grant.Name, "Unknown");
        }

        /// <summary>
        /// On the host, Shift tries an immediate start and falls back to the countdown when
        /// StartNowFromHost declines. Other players ask the master client to start.
        /// </summary>
        internal static void StartGame()
        {
            if (LocalIsHost)
            {
                if (HostStartsNow && StartCountdown.StartNowFromHost()) return;
                StartCountdown.BeginHostAuthoritative(LobbyRules.StartCountdownSeconds);
                return;
            }

            CommandSender.Send("StartGame", Array.Empty<object>(), ReceiverGroup.MasterClient);
        }

        // The host holding Shift skips the countdown.
        internal static bool HostStartsNow
            => LocalIsHost && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));

        /// <summary>
        /// Only the master toggles. Closing is always allowed, but opening needs at least one
        /// authorized actor.
        /// </summary>
        internal static void TogglePrivateVoice()
        {
            if (!SemiFunc.IsMasterClient()) return;
            if (!PrivateVoiceChannel.Active && AuthorizedActors.Count == 0) return;
            if (PrivateVoiceChannel.Active)
            {
                PrivateVoiceSync.Close("host", 0);
                return;
            }

            PrivateVoiceSync.Open();
        }

        /// <summary>
        /// The action for a host's click on a player row comes from PrivateVoiceSync. A failed add
        /// reports a full call at 8 guests and asks for a retry otherwise. Any other action toggles
        /// a one-on-one call with that player.
        /// </summary>
        internal static void HostRowClicked(int actorNumber)
        {
            if (!SemiFunc.IsMasterClient() || actorNumber <= 0) return;
            switch (PrivateVoiceSync.RowActionFor(actorNumber))
            {
                case PrivateVoiceSync.HostRowAction.Add:
                    if (PrivateVoiceSync.AddGuest(actorNumber))
                    {
                        Voice1on1Sync.NoteHostSeated(actorNumber);
                        return;
                    }

                    NotificationCenter.EnqueueReply(PrivateVoiceSync.GuestCount >= 8
                        ? Loc.T("The call is full ({0})", 8)
                        : Loc.T("Please wait a moment and try again."), ModStyle.SevInfo);
                    return;
                case PrivateVoiceSync.HostRowAction.Remove:
                    PrivateVoiceSync.RemoveMember(actorNumber);
                    return;
                case PrivateVoiceSync.HostRowAction.HangUp:
                    PrivateVoiceSync.Close("host", 0);
                    return;
                default:
                    ToggleOneOnOnePrivateVoice(actorNumber);
                    return;
            }
        }

        /// <summary>
        /// Clicking the current target hangs up. Otherwise a call is opened, and the host is noted
        /// as seated only if the target actually changed to this actor.
        /// </summary>
        internal static void ToggleOneOnOnePrivateVoice(int actorNumber)
        {
            if (!SemiFunc.IsMasterClient()) return;
            if (PrivateVoiceSync.TargetActor == actorNumber)
            {
                PrivateVoiceSync.Close("host", 0);
                return;
            }

            PrivateVoiceSync.OpenOneOnOne(actorNumber);
            if (PrivateVoiceSync.TargetActor == actorNumber) Voice1on1Sync.NoteHostSeated(actorNumber);
        }

        /// <summary>
        /// Plain players get calls only while the host advertises them. Anyone who can moderate
        /// uses the moderator permission instead.
        /// </summary>
        internal static bool LocalHasPlayerCalls
            => !LocalCanModerate && HostCapabilities.PlayerCalls;

        /// <summary>
        /// Never the host. A moderator needs the Voice1on1 permission, and a plain player needs
        /// both player calls and the host's permission to place them.
        /// </summary>
        internal static bool MayStartOneOnOne
            => !LocalIsHost
               && (LocalMay(ModeratorCaps.Voice1on1)
                   || (LocalHasPlayerCalls && HostCapabilities.PlayersMayCall));

        /// <summary>
        /// The host's own setting is clamped to at least 0. Everyone else uses the value the host
        /// advertised.
        /// </summary>
        internal static int InviteLimitMinutes
            => LocalIsHost
                ? Mathf.Max(0, LobbyRules.Voice1on1MaxMinutes)
                : HostCapabilities.Voice1on1MaxMinutes;

        /// <summary>
        /// True when the pending invite asks to join an existing call rather than start a new one.
        /// The host reads its invite table, everyone else their local invite.
        /// </summary>
        internal static bool InviteIsJoin
            => LocalIsHost
                ? Voice1on1Invites.Pending && Voice1on1Invites.PendingJoin
                : Voice1on1Local.HasInvite && Voice1on1Local.InviteJoin;

        internal static bool MayInviteToCall
        {
            get
            {
                // Only a moderator with Voice1on1 whose host supports joining calls, and who is in
                // an active call of a host one-on-one, moderator pair or group scope, may invite.
                if (LocalIsHost || !LocalMay(ModeratorCaps.Voice1on1) || !HostCapabilities.JoinCalls) return false;
                if (!PrivateVoiceChannel.LocalActive) return false;
                var scope = PrivateVoiceChannel.Scope;
                return scope == PrivateVoiceScope.HostOneOnOne
                       || scope == PrivateVoiceScope.ModeratorPair
                       || scope == PrivateVoiceScope.Group;
            }
        }

        internal static void InviteToCall(int targetActor)
        {
            if (targetActor <= 0 || !MayInviteToCall) return;
            if (PrivateVoiceChannel.IsMemberActor(targetActor)) return;
            // With ten or more members already in the call, the invitation is refused locally with
            // the full-call notice.
            if (PrivateVoiceChannel.MemberActors().Length >= 10)
            {
                NotificationCenter.EnqueueReply(Loc.T("The call is full ({0})", 8), ModStyle.SevInfo);
                return;
            }

            var now = Time.realtimeSinceStartup;
            // The checks run in order: sending possible, local rate gate, then the send itself.
            // Any failure shows a retry notice, and the request is recorded only after a
            // successful send.
            if (!CommandSender.CanSend
                || !Voice1on1Local.MayRequest(now)
                || !CommandSender.Send("Voice1on1Request", new object[] { targetActor, "join" },
                    ReceiverGroup.MasterClient))
            {
                RefuseUnsent("invitation");
                return;
            }

            Voice1on1Local.NoteRequestSent(targetActor, ActorNickname(targetActor), now);
        }

        internal static bool LocalMayHangUp
        {
            get
            {
                // Team calls can never be hung up here. Host one-on-one, pair and group calls
                // always can. Any other scope can only while the master client is not a member.
                if (!PrivateVoiceChannel.LocalActive) return false;
                var scope = PrivateVoiceChannel.Scope;
                if (scope == PrivateVoiceScope.Team) return false;
                if (scope == PrivateVoiceScope.HostOneOnOne
                    || scope == PrivateVoiceScope.ModeratorPair
                    || scope == PrivateVoiceScope.Group) return true;
                var master = PhotonNetwork.MasterClient;
                return master != null && !PrivateVoiceChannel.IsMemberActor(master.ActorNumber);
            }
        }

        /// <summary>
        /// Logs whether sending was possible at all and asks the player to retry. what names the
        /// action in the log only.
        /// </summary>
        private static void RefuseUnsent(string what)
        {
            Plugin.Logger.LogInfo("1-on-1 " + what + " not sent (can send: " + CommandSender.CanSend
                + ") - asked to try again");
            NotificationCenter.EnqueueReply(Loc.T("Please wait a moment and try again."), ModStyle.SevInfo);
        }

        /// <summary>
        /// The general cooldown is checked before the per-player hold, and each refusal tells the
        /// player how long to wait, formatted as a clock. The request is sent with the target actor
        /// only, with no join flag.
        /// </summary>
        internal static void RequestOneOnOne(int targetActor)
        {
            if (targetActor <= 0 || !MayStartOneOnOne) return;
            var now = Time.realtimeSinceStartup;
            var wait = Voice1on1Local.WaitRemaining(now);
            if (wait > 0)
            {
                NotificationCenter.EnqueueReply(
                    Loc.T("You can start another 1-on-1 in {0}", Voice1on1Local.FormatClock(wait)),
                    ModStyle.SevInfo);
                return;
            }

            var hold = Voice1on1Local.PairHoldRemaining(targetActor, now);
            if (hold > 0)
            {
                NotificationCenter.EnqueueReply(
                    Loc.T("You can call {0} again in {1}", ActorNickname(targetActor), Voice1on1Local.FormatClock(hold)),
                    ModStyle.SevInfo);
                return;
            }

            if (!CommandSender.CanSend
                || !Voice1on1Local.MayRequest(now)
                || !CommandSender.Send("Voice1on1Request", new object[] { targetActor }, ReceiverGroup.MasterClient))
            {
                RefuseUnsent("request");
                return;
            }

            Voice1on1Local.NoteRequestSent(targetActor, ActorNickname(targetActor), now);
        }

        internal static void AnswerOneOnOne(bool accept)
        {
            // The host answers its own invite directly through Voice1on1Sync, with no command.
            if (LocalIsHost)
            {
                var localActor = PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
                if (localActor <= 0 || !Voice1on1Invites.Pending) return;
                Voice1on1Sync.HandleReply(localActor, Voice1on1Invites.PendingId, accept);
                return;
            }

            if (!Voice1on1Local.HasInvite) return;
            var inviteId = Voice1on1Local.InviteId;
            // Sent as "1" or "0". The invite is cleared only after a successful send, so a failed
            // send leaves it open to answer again.
            if (!CommandSender.CanSend
                || !CommandSender.Send("Voice1on1Reply", new object[] { inviteId, accept ? "1" : "0" },
                    ReceiverGroup.MasterClient))
            {
                RefuseUnsent("answer");
                return;
            }

            if (accept && Voice1on1Local.InviteJoin) Voice1on1Local.NoteJoinAccepted(Time.realtimeSinceStartup);
            Voice1on1Local.ClearInvite(inviteId);
        }

        internal static void CancelOneOnOne()
        {
            // The host cancels through Voice1on1Sync directly. Others send an empty cancel command
            // to the master.
            if (LocalIsHost)
            {
                var localActor = PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
                if (localActor > 0) Voice1on1Sync.HandleCancel(localActor, false);
                return;
            }

            if (!CommandSender.CanSend
                || !CommandSender.Send("Voice1on1Cancel", Array.Empty<object>(), ReceiverGroup.MasterClient))
                RefuseUnsent("cancel");
        }

        internal static void HangUp()
        {
            // The same scope rules as LocalMayHangUp. The host closes only when a one-on-one
            // target is set, and others send a cancel marked "hangup".
            if (!LocalMayHangUp) return;
            if (LocalIsHost)
            {
                if (PrivateVoiceSync.TargetActor > 0) PrivateVoiceSync.Close("host", 0);
                return;
            }

            if (!CommandSender.CanSend
                || !CommandSender.Send("Voice1on1Cancel", new object[] { "hangup" }, ReceiverGroup.MasterClient))
                RefuseUnsent("hang-up");
        }

        internal static void BackToLobby()
        {
            // The confirmation popup appears only while the config asks for it. Either way the
            // permission check happens in DoBackToLobby at the moment of action.
            if (!ModConfig.ConfirmBackToLobby.Value)
            {
                DoBackToLobby();
                return;
            }

            MenuUiHelpers.ShowTwoOptionPopup(Loc.T("Back to lobby"), ConfirmHeaderColor,
                Loc.T("Return everyone to the lobby?"), DoBackToLobby, null, Loc.T("Yes"), Loc.T("No"), false);
        }

        private static void DoBackToLobby()
        {
            // Checked again at the click, since the popup may have been open while permissions
            // changed.
            if (!LocalMay(ModeratorCaps.RunControl)) return;
            if (LocalIsHost)
            {
                GameActions.ReturnToLobby();
                return;
            }

            CommandSender.Send("BackToLobby", Array.Empty<object>(), ReceiverGroup.MasterClient);
        }

        // Pops a page listing the available actions for the given player.
        // Kick asks for confirmation only when the target is a moderator; Ban opens the
        // choice of how long the ban lasts.
        private static void ShowKickBanModal(string targetName, int actor, Action<string> onKick, Action<string> onBan, Action<int, string> onPersistentBan = null, bool targetIsModerator = false, string reasonCode = "")
        {
            // The back handler reads modalBack when back is pressed and clears both callbacks
            // before invoking, so a page opened by that callback starts with none left over.
            var popup = MenuUiHelpers.CreatePage(Loc.T("Player Actions"), () =>
            {
                var m = modalBack;
                modalBack = null;
                modalNotes = null;
                m?.Invoke();
            });

            // Who the page is about.
            MenuUiHelpers.AddLabel(popup, Loc.T("Player: {0}", targetName));

            // The picked reason is the same value Kick and Ban pass on.
            if (ReasonsAvailable)
                MenuUiHelpers.AddScrollViewButton(
                    popup, ReasonLabels.RowCaption(reasonCode),
                    () =>
                    {
                        // Picking a reason rebuilds this page with the same actions and the picked
                        // code. Reopening is the only way the new reason reaches Kick and Ban.
                        MenuUiHelpers.ClosePage(popup);
                        ChooseReason(reasonCode,
                            picked => ShowKickBanModal(targetName, actor, onKick, onBan,
                                onPersistentBan, targetIsModerator, picked));
                    });

            if (onKick != null)
                MenuUiHelpers.AddScrollViewButton(
                    popup, Loc.T("Kick"),
                    () =>
                    {
                        MenuUiHelpers.ClosePage(popup);
                        // Only a moderator target asks for confirmation. No returns to this page
                        // with the same reason.
                        if (targetIsModerator)
                            Confirm(Loc.T("{0} is a moderator.\nKick anyway?", targetName),
                                () => onKick(reasonCode),
                                () => ShowKickBanModal(targetName, actor, onKick, onBan,
                                    onPersistentBan, targetIsModerator, reasonCode));
                        else
                            onKick(reasonCode);
                    },
                    MenuUiHelpers.MakeDanger);

            if (onBan != null || onPersistentBan != null)
                MenuUiHelpers.AddScrollViewButton(
                    popup, Loc.T("Ban"),
                    () =>
                    {
                        MenuUiHelpers.ClosePage(popup);
                        // The ban length page returns here with the current reason when its back
                        // action runs.
                        ChooseBan(targetName, targetIsModerator,
                            onBan != null ? () => onBan(reasonCode) : null,
                            onPersistentBan != null ? h => onPersistentBan(h, reasonCode) : null,
                            () => ShowKickBanModal(targetName, actor, onKick, onBan,
                                onPersistentBan, targetIsModerator, reasonCode));
                    },
                    MenuUiHelpers.MakeDanger);

            // Notes entry, only when this target actually has some on file.
            var steamIdNotes = actor > 0 ? PlayerRegistry.Instance.Resolve(actor) ?? "" : "";
            MembersPanelController.BuildRemovedBeforeSection(popup, steamIdNotes);
            var noteCount = string.IsNullOrEmpty(steamIdNotes) ? 0 : NotesStore.CountFor(steamIdNotes);
            // Copied now because the back handler clears modalNotes. The button clears both fields
            // before opening notes so the back action does not run too.
            var openNotes = modalNotes;
            if (noteCount > 0 && openNotes != null)
                MenuUiHelpers.AddScrollViewButton(popup, Loc.T("Notes ({0})", noteCount),
                    () =>
                    {
                        MenuUiHelpers.ClosePage(popup);
                        modalBack = null;
                        modalNotes = null;
                        openNotes();
                    });

            MenuUiHelpers.OpenPage(popup);
        }

        // Lets the remover pick the reason the player is told; going back keeps the current one.
        private static void ChooseReason(string current, Action<string> onPicked)
        {
            // Going back passes the current code to onPicked, so the page is rebuilt unchanged.
            // Rows list "No reason" with an empty code, then every offered code except second-set
            // codes while those are unavailable, and any code without a label.
            var popup = MenuUiHelpers.CreatePage(Loc.T("Reason"), () => onPicked(current));
            MenuUiHelpers.AddLabel(popup,
                "<size=75%><color=#6f7d88>" + Loc.T("The player is told this reason. It is also kept in the Mod log and on the ban list.") + "</color></size>");
            Row(Loc.T("No reason"), "");
            var more = MoreReasonsAvailable;
            foreach (var code in RemovalReasons.Offered)
            {
                if (!more && RemovalReasons.NeedsSecondSet(code)) continue;
                var caption = ReasonLabels.Label(code);
                if (caption != null) Row(caption, code);
            }
            MenuUiHelpers.OpenPage(popup);

            void Row(string caption, string code)
                => MenuUiHelpers.AddScrollViewButton(popup, caption,
                    () => { MenuUiHelpers.ClosePage(popup); onPicked(code); });
        }

        // Modal yes/no confirmation. The confirm body runs when Yes is clicked and onNo
        // runs when No is clicked.
        private static readonly Color ConfirmHeaderColor = ModStyle.ConfirmDanger;

        /// <summary>
        /// Shows Yes and No with the shared danger header colour. A null onNo leaves No without a
        /// follow-up action.
        /// </summary>
        private static void Confirm(string question, Action onConfirm, Action onNo = null)
        {
            MenuUiHelpers.ShowTwoOptionPopup(Loc.T("Moderator"), ConfirmHeaderColor, question, onConfirm, onNo, Loc.T("Yes"), Loc.T("No"), restoreUiTab: true);
        }

        // Offers only the ban lengths the local player can use: timed lengths need the
        // host's expiry support.
        private static void ChooseBan(string name, bool targetIsModerator, Action onSession,
            Action<int> onPersistent, Action onBack = null)
        {
            // The back action may be null, as HandlePlayerBan passes none.
            var popup = MenuUiHelpers.CreatePage(Loc.T("Ban"), () => onBack?.Invoke());
            MenuUiHelpers.AddLabel(popup, targetIsModerator
                ? Loc.T("{0} is a moderator.\nHow long should the ban last?", name)
                : Loc.T("How long should {0} stay banned?", name));
            // A session ban has no length choice and lasts until the lobby closes.
            if (onSession != null) Option(Loc.T("Until the lobby is closed"), onSession);
            if (onPersistent != null)
            {
                // Timed lengths appear only when the host keeps ban expiry. A length with no
                // caption is skipped, and Permanently, sent as 0, is always offered with
                // persistent bans.
                if (TempBanAvailable)
                    foreach (var length in BanExpiryCore.OfferedHours)
                    {
                        if (BanLengthCaption(length) is { } caption)
                            Option(caption, () => onPersistent(length));
                    }

                Option(Loc.T("Permanently"), () => onPersistent(0));
                MenuUiHelpers.AddLabel(popup, "<size=75%><color=#6f7d88>" + Loc.T("A ban of a day or longer is kept on the host's ban list. Lift it early under Members > Bans.") + "</color></size>");
            }

            MenuUiHelpers.OpenPage(popup);

            void Option(string caption, Action act)
                => MenuUiHelpers.AddScrollViewButton(
                    popup, caption,
                    () =>
                    {
                        MenuUiHelpers.ClosePage(popup);
                        act();
                    },
                    MenuUiHelpers.MakeDanger);
        }

        // Goes straight to the ban length choice for a player's avatar.
        internal static void HandlePlayerBan(PlayerAvatar target)
        {
            // Skips the reason page, so these bans go out with no reason. No back action is passed
            // to the length page either.
            if (!ShouldShowKickFor(target) || !LocalMayBanSomehow) return;
            var name = MenuUiHelpers.SanitizePlayerName(SemiFunc.PlayerGetName(target), null);
            var steamId = SemiFunc.PlayerGetSteamID(target);
            var actor = target.GetComponent<PhotonView>()?.Owner?.ActorNumber ?? -1;
            Action ban = LocalMay(ModeratorCaps.Ban)
                ? () => DispatchPlayer(actor, steamId, true) : null;
            Action<int> persistentBan = LocalMay(ModeratorCaps.PersistentBan) && PersistentBanAvailable
                ? h => DispatchPlayer(actor, steamId, true, true, h) : null;
            ChooseBan(name, RoleResolver.IsModerator(actor, steamId), ban, persistentBan);
        }

        /// <summary>
        /// Kick-only moderators fail this check, so HandlePlayerBan does nothing for them.
        /// </summary>
        internal static bool LocalMayBanSomehow
            => LocalMay(ModeratorCaps.Ban)
               || (LocalMay(ModeratorCaps.PersistentBan) && PersistentBanAvailable);

        /// <summary>
        /// Only 24, 168 and 720 hours have captions. Any other offered length gets no row on either
        /// length page.
        /// </summary>
        private static string BanLengthCaption(int hours)
        {
            if (hours == 24) return Loc.T("For 1 day");
            if (hours == 168) return Loc.T("For 7 days");
            if (hours == 720) return Loc.T("For 30 days");
            return null;
        }

        // The length question for a ban without an avatar behind it, with an optional
        // reason row.
        private static void ChooseBanLength(string message, Action<int> onChosen,
            string reasonCode = "", Action<string> onReasonPicked = null)
        {
            // The back action of this page does nothing. The reason row leads to ChooseReason,
            // whose callback is expected to rebuild this page.
            var popup = MenuUiHelpers.CreatePage(Loc.T("Ban"), () => { });
            MenuUiHelpers.AddLabel(popup, message);
            if (onReasonPicked != null)
                MenuUiHelpers.AddScrollViewButton(
                    popup, ReasonLabels.RowCaption(reasonCode),
                    () =>
                    {
                        MenuUiHelpers.ClosePage(popup);
                        ChooseReason(reasonCode, onReasonPicked);
                    });
            AddLengthRows(popup, onChosen, danger: true, permanentLast: true);
            MenuUiHelpers.OpenPage(popup);
        }

        // Adds a row per offered length, with "Permanently" first or last.
        private static void AddLengthRows(KitPopupPage popup, Action<int> onChosen, bool danger = false,
            bool permanentLast = false)
        {
            // The ban pages put Permanently last in danger style. ChooseAccessLength puts it first
            // in the plain style, where 0 means access with no end.
            void Row(string caption, int hours)
                => MenuUiHelpers.AddScrollViewButton(popup, caption, () =>
                {
                    MenuUiHelpers.ClosePage(popup);
                    onChosen(hours);
                }, danger ? MenuUiHelpers.MakeDanger : null);
            if (!permanentLast) Row(Loc.T("Permanently"), 0);
            foreach (var hours in BanExpiryCore.OfferedHours)
            {
                if (BanLengthCaption(hours) is { } caption)
                    Row(caption, hours);
            }

            if (permanentLast) Row(Loc.T("Permanently"), 0);
        }

        // The one page every "how long?" in the hand-over flow asks with.
        internal static void ChooseAccessLength(string message, Action<int> onChosen, Action onBack = null)
        {
            // Shares the length rows with the ban pages, so access lengths are the same offered
            // hours, with 0 for no end.
            var popup = MenuUiHelpers.CreatePage(Loc.T("How long?"), () => onBack?.Invoke());
            MenuUiHelpers.AddLabel(popup, message);
            AddLengthRows(popup, onChosen);
            MenuUiHelpers.OpenPage(popup);
        }

        // Changes how long a held grant runs (0 = no end) and re-sends it to its live holders.
        internal static bool SetGrantLength(string token, int hours)
        {
            if (!LocalIsHost) return false;
            if (SessionGrants.IsSession(token))
            {
                if (!SessionGrants.SetRemaining(token, hours * 3600, Time.realtimeSinceStartup)) return false;
                var steamIds = new HashSet<string>();
                var actors = new HashSet<int>();
                CollectTokenHolders(token, steamIds, actors);
                foreach (var id in steamIds)
                    AuditEvents.ModeratorAccessLengthChanged(SteamName(id), id, hours);
                foreach (var actor in actors) ModeratorSync.SendCapsTo(actor, token);
                return true;
            }

            var grant = PromotedTokenStore.Find(token);
            if (grant == null) return false;
            GrantExpiry.Set(token, hours);
            if (grant.Value.SteamId.Length > 0 && !LobbyScope.IsStandIn)
                AuditEvents.ModeratorAccessLengthChanged(
                    grant.Value.Name.Length > 0 ? grant.Value.Name : SteamName(grant.Value.SteamId),
                    grant.Value.SteamId, hours);
            foreach (var actor in AuthorizedActors.ActorsHolding(token)) ModeratorSync.SendCapsTo(actor, token);
            return true;
        }

        internal static bool CanBanFromHistory(string steamId)
            => CanBanFromHistory(steamId, null);

        // The gate for a host banning someone who is not in the room.
        internal static bool CanBanFromHistory(string steamId, bool? knownBanned)
        {
            // Host only, in a room, with a usable ban store, and only when AbsentBanRefusal finds
            // nothing against the Steam ID.
            if (!PhotonNetwork.InRoom || !LocalIsHost) return false;
            if (!Bans.IsAvailable) return false;
            return AbsentBanRefusal(steamId, false, knownBanned) == null;
        }

        internal static string AbsentBanRefusal(string steamId, bool byModerator)
            => AbsentBanRefusal(steamId, byModerator, null);

        // Why a ban of an absent player would be refused; null = offer it.
        // knownBanned spares the store lookup when a caller already holds the answer.
        internal static string AbsentBanRefusal(string steamId, bool byModerator, bool? knownBanned)
        {
            // Checks run in order and the first match wins. For a well-formed ID of a player still
            // in the room the answer is "present". For a moderator caller, a Steam ID missing from
            // RecentPlayers gives "not_met".
            if (!SteamIdText.IsWellFormed(steamId)) return "reserved_id";
            if (GameActions.ModeratorPersistentBanRefusal(steamId) != null)
            {
                if (LobbyScope.IsStandIn) return "reserved_id";
                var grantedIds = new List<string>();
                foreach (var g in PromotedTokenStore.Entries())
                    if (g.SteamId.Length > 0) grantedIds.Add(g.SteamId);
                if (!ProtectedPlayersCore.IsProtectedRecordId(steamId, grantedIds))
                    return "reserved_id";
                return "moderator";
            }

            if (ProtectedPlayers.IsProtectedRecordId(steamId)) return "protected";
            if (PlayerRegistry.Instance.CountLiveClaimants(steamId) > 0) return "present";
            if (knownBanned ?? IsKnownBanned(steamId)) return "already_banned";
            if (byModerator && RecentPlayers.Find(steamId) == null) return "not_met";
            return null;
        }

        /// <summary>
        /// True only when the text parses as a Steam ID and the ban store reports it banned with
        /// the known flag set.
        /// </summary>
        internal static bool IsKnownBanned(string steamId)
            => SteamIdText.TryParse(steamId, out var id) && Bans.IsBanned(id, out var known) && known;

        // The saved grant for a Steam ID: the most recently seen wins, and the count of
        // grants under that Steam ID rides along.
        internal static IssuedToken? GrantForSteamId(string steamId, out int count)
        {
            count = 0;
            if (string.IsNullOrEmpty(steamId) || LobbyScope.IsStandIn) return null;
            IssuedToken? pick = null;
            var pickSeen = long.MinValue;
            foreach (var grant in PromotedTokenStore.Entries())
            {
                if (!string.Equals(grant.SteamId, steamId, StringComparison.Ordinal)) continue;
                count += 1;
                var seen = TokenLastSeen.LastSeenUnix(grant.Token) ?? long.MinValue;
                if (pick == null || seen >= pickSeen) { pick = grant; pickSeen = seen; }
            }

            return pick;
        }

        // Lifts a ban; a standing-in host audits it only when the lobby's own ban list holds it.
        internal static bool LiftBanAsHost(ulong steamId, string name)
        {
            if (!LocalIsHost) return false;
            var confirmed = !LobbyScope.IsStandIn || LobbyScope.IsBanned(steamId);
            if (!Bans.TryUnban(steamId)) return false;
            if (confirmed) AuditEvents.BanLifted(name, steamId.ToString(), null, null);
            return true;
        }

        internal static void ConfirmBanFromHistory(string name, string steamId, Action onDone,
            string reasonCode = "", string via = "History")
        {
            // A reason pick reopens through this same method, so the gate is checked again each
            // time the page is shown.
            if (!CanBanFromHistory(steamId)) return;
            ShowAbsentBanConfirm(name, steamId, reasonCode,
                h => { if (BanFromHistory(name, steamId, h, reasonCode, via)) onDone?.Invoke(); },
                picked => ConfirmBanFromHistory(name, steamId, onDone, picked, via));
        }

        private static void ShowAbsentBanConfirm(string name, string steamId, string reasonCode,
            Action<int> act, Action<string> onReasonPicked)
        {
            // With timed bans the length page appears, with a reason row only while reasons are
            // available. Without them a yes/no popup offers only a permanent ban, sent as 0 hours.
            if (TempBanAvailable)
                ChooseBanLength(Loc.T("How long should {0} stay banned?\n{1}\nThis Steam ID is what their game reported. Check it first.", name, steamId),
                    act, reasonCode, ReasonsAvailable ? onReasonPicked : null);
            else
                MenuUiHelpers.ShowTwoOptionPopup(Loc.T("Persistent ban"), ConfirmHeaderColor,
                    Loc.T("Ban {0} permanently?\n{1}\nThis Steam ID is what their game reported. Check it first.", name, steamId),
                    () => act(0), null, Loc.T("Yes"), Loc.T("No"), restoreUiTab: true);
        }

        // A moderator may ask the host to ban an absent player when the host supports it and
        // nothing local rules the Steam ID out.
        internal static bool ModeratorMayBanAbsent(string steamId)
            => PhotonNetwork.InRoom
               && !LocalIsHost && LocalIsModerator
               && HostCapabilities.AbsentBan && LocalMay(ModeratorCaps.PersistentBan)
               && AbsentBanLocalRefusal(steamId) == null;

        // Why a moderator's absent ban would be refused locally; null = offer it.
        internal static string AbsentBanLocalRefusal(string steamId)
        {
            // The local checks a moderator can make without the host's stores, in order:
            // well-formed, not the local player, not the master client, not a moderator, not in
            // the room. The first match wins.
            if (!SteamIdText.IsWellFormed(steamId)) return "reserved_id";
            if (steamId == LocalSteamId) return "reserved_id";
            var master = PhotonNetwork.MasterClient;
            if (master != null && PlayerRegistry.Instance.TryGetSteamId(master.ActorNumber) == steamId)
                return "reserved_id";
            if (Moderators.Instance.IsModerator(steamId)) return "moderator";
            if (PlayerRegistry.Instance.CountLiveClaimants(steamId) > 0) return "present";
            return null;
        }

        internal static void ConfirmBanAbsentAsModerator(string name, string steamId,
            string reasonCode = "")
        {
            // The reason pick reopens through this method and so repeats the gate.
            if (!ModeratorMayBanAbsent(steamId)) return;
            ShowAbsentBanConfirm(name, steamId, reasonCode,
                h => RequestBanAbsent(name, steamId, h, reasonCode),
                picked => ConfirmBanAbsentAsModerator(name, steamId, picked));
        }

        internal static void ExplainNoAbsentBan(string steamId, string shownName)
        {
            // A known refusal is explained with the text for that code. Otherwise the player is
            // told they can no longer ban the named player.
            var refusal = AbsentBanLocalRefusal(steamId);
            NotificationCenter.EnqueueReply(refusal != null
                ? ModRequestRefusedCommand.TextFor(refusal)
                : Loc.T("You can no longer ban {0}", shownName), ModStyle.SevInfo);
        }

        // Requests to the host to ban an absent player are at least 2 seconds apart.
        private static float lastAbsentBanSentAt = -1000f;

        private static void RequestBanAbsent(string name, string steamId, int hours,
            string reasonCode)
        {
            // Rechecked when the choice is made, because the page may have been open while the
            // player joined or the host changed.
            if (!ModeratorMayBanAbsent(steamId))
            {
                ExplainNoAbsentBan(steamId, MenuUiHelpers.SanitizePlayerName(name, steamId));
                return;
            }
            // A timed length with no host support goes back to the confirmation, which then offers
            // only a permanent ban.
            if (hours > 0 && !TempBanAvailable)
            {
                ConfirmBanAbsentAsModerator(name, steamId, reasonCode);
                return;
            }
            var master = PhotonNetwork.MasterClient;
            var now = Time.realtimeSinceStartup;
            // Example: a request sent at 10.0 s and a click at 11.5 s gives 1.5, under 2, so the
            // player is asked to wait.
            if (master == null || now - lastAbsentBanSentAt < 2f)
            {
                NotificationCenter.EnqueueReply(Loc.T("Please wait a moment and try again."), ModStyle.SevInfo);
                return;
            }
            // The reason is blanked under the same rules ReasonToSend applies to kicks.
            var code = RemovalReasons.Normalize(reasonCode);
            if (!ReasonsAvailable || (!MoreReasonsAvailable && RemovalReasons.NeedsSecondSet(code)))
                code = "";
            System.Object[] args = new object[] { steamId, MenuUiHelpers.SanitizePlayerName(name, "Unknown"),
                BanExpiryCore.FormatWireHours(hours), code };
            // Sent only to the master's actor. The timestamp advances only after a successful
            // send, so a failed send can be retried at once.
            if (!CommandSender.SendToActors("BanAbsent", args, new[] { master.ActorNumber }))
            {
                NotificationCenter.EnqueueReply(Loc.T("Please wait a moment and try again."), ModStyle.SevInfo);
                return;
            }
            lastAbsentBanSentAt = now;
            Plugin.Logger.LogInfo("Asked the host to ban absent player " + steamId
                + " (" + (hours > 0 ? hours + " h" : "permanent") + ")");
            NotificationCenter.EnqueueReply(Loc.T("Ban requested"), ModStyle.SevInfo);
        }

        // `via` says which surface asked.
        private static bool BanFromHistory(string name, string steamId, int hours,
            string reasonCode = "", string via = "History")
        {
            // Recheck immediately before acting: a player can join between the page opening
            // and the click.
            if (!CanBanFromHistory(steamId))
            {
                // via only changes the notice wording: "Profile" gets the player text, anything
                // else the Mod log text.
                Plugin.Logger.LogInfo("Ban from History of " + steamId
                    + " skipped - it can no longer be banned from there");
                NotificationCenter.EnqueueReply(via == "Profile"
                    ? Loc.T("Not banned: this player can no longer be banned")
                    : Loc.T("Not banned: this record can no longer be banned from the Mod log"),
                    ModStyle.SevInfo);
                return false;
            }
            var safeName = MenuUiHelpers.SanitizePlayerName(name, "Unknown");
            // The host records the normalized code without the availability filter that moderator
            // commands go through.
            var code = RemovalReasons.Normalize(reasonCode);
            var outcome = GameActions.RecordPersistentBan(steamId, safeName, null, null, hours, code);
            if (outcome != PBanOutcome.Recorded)
            {
                NotificationCenter.EnqueueReply(
                    Loc.T("Could not record the ban on {0}", safeName),
                    ModStyle.SevRevoke);
                return false;
            }

            AuditEvents.PersistentBanFromHistory(safeName, steamId, outcome, hours, code, via);
            // Recorded bans are announced to every moderator, and the audit entry names the
            // surface the ban came from.
            BanSync.SendListToAllModerators();
            return true;
        }

        /// <summary>
        /// Tokens minted over an unproven Steam ID claim. DemoteModerator and RevokeIssuedTokenCore
        /// remove the mark and revoke only that token, keeping the other grants under the same
        /// Steam ID.
        /// </summary>
        private static readonly HashSet<string> disputedGrants = new HashSet<string>();
    }
}
