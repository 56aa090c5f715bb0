using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Net;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.UI;

internal static class ModerationActions
{
    // cached so a moderator's own menu still knows who they are once a new level reloads PlayerAvatar.instance as null
    private static string cachedLocalSteamId = "";
    private static PlayerAvatar? cachedLocalAvatar;

    // Grants minted over an unproven claim; these are revoked by token only.
    private static readonly HashSet<string> disputedGrants = new HashSet<string>();

    internal static string LocalSteamId
    {
        get
        {
            var local = PlayerAvatar.instance;
            // The Steam ID is looked up again only when the avatar instance changes. An empty
            // lookup keeps the old cached value, so a half-loaded avatar does not blank the
            // identity.
            if (local != null && !ReferenceEquals(local, cachedLocalAvatar))
            {
                var id = SemiFunc.PlayerGetSteamID(local);
                if (!string.IsNullOrEmpty(id))
                {
                    cachedLocalSteamId = id;
                    cachedLocalAvatar = local;
                }
            }
            return cachedLocalSteamId;
        }
    }

    /// <summary>@brief Forgets the cached local identity when the session ends.</summary>
    internal static void ClearSessionCache()
    {
        cachedLocalSteamId = "";
        cachedLocalAvatar = null;
    }

    internal static string ActorNickname(int actor)
    {
        var player = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
        return player == null
            ? Loc.T("Player_{0}", actor)
            : MenuUiHelpers.SanitizePlayerName(player.NickName, Loc.T("Player_{0}", actor));
    }

    internal static string CallerHex(int actor)
    {
        var role = RoleResolver.ResolveByPlayer(PhotonNetwork.CurrentRoom?.GetPlayer(actor));
        return role == ModRole.Host || role == ModRole.Moderator ? "#66b2ff" : "#9bd17a";
    }


    private static bool LocalIsHost => SemiFunc.IsMasterClient();

    /// <summary>
    /// The host is never counted as a moderator, so host checks and moderator checks stay mutually
    /// exclusive.
    /// </summary>
    internal static bool LocalIsModerator =>
        !LocalIsHost && RoleResolver.IsModerator(PhotonNetwork.LocalPlayer?.ActorNumber ?? -1, LocalSteamId);

    internal static bool LocalCanModerate => LocalIsHost || LocalIsModerator;

    internal static bool LocalMay(ModeratorCaps cap) =>
        LocalIsHost || (LocalIsModerator && LocalCaps.Has(cap));

    // The host enacts these, so a moderator goes by what the host announced.
    internal static bool PersistentBanAvailable =>
        !LocalCanModerate ? false : LocalIsHost ? Bans.IsAvailable : HostCapabilities.PersistentBan;
    internal static bool TempBanAvailable =>
        PersistentBanAvailable && (LocalIsHost ? BanExpiryStore.Supported : HostCapabilities.TempBan);

    /// <summary>@brief Kick and ban may carry a stated reason; shown only when both sides speak the reason messages.</summary>
    internal static bool ReasonsAvailable =>
        LocalCanModerate && (LocalIsHost || HostCapabilities.Reasons);

    /// <summary>@brief Whether removing other players at all is available here.</summary>
    private static bool LocalMayRemoveAnyone =>
        LocalMay(ModeratorCaps.Kick) || LocalMay(ModeratorCaps.Ban) ||
        (LocalMay(ModeratorCaps.PersistentBan) && PersistentBanAvailable);

    /// <summary>@brief Whether the local player may kick this player (not self, not the host, not a fellow moderator unless host). PlayerAvatar twin of ShouldShowKickForActor.</summary>
    internal static bool ShouldShowKickFor(PlayerAvatar target)
    {
        return ShouldShowKickFor(target, target == null ? null : target.GetComponent<PhotonView>());
    }

    // Resolves the view once so callers holding one avoid a second lookup.
    internal static bool ShouldShowKickFor(PlayerAvatar target, PhotonView? view)
    {
        if (target == null || target.isLocal) return false;
        if (!LocalMayRemoveAnyone) return false;                   // removal is itself a capability
        var owner = view != null ? view.Owner : null;
        // The null-conditional compare treats a missing owner as "not the host" rather than
        // failing.
        if (owner?.IsMasterClient == true) return false;           // host can never be kicked
        // A missing owner resolves with actor -1, so the role then rests on the Steam ID alone.
        var target_role = RoleResolver.Resolve(owner?.ActorNumber ?? -1, SemiFunc.PlayerGetSteamID(target));
        if (target_role == ModRole.Moderator && !LocalIsHost) return false;  // moderators can't touch each other
        if (!LocalIsHost && owner != null && ProtectedActors.Contains(owner.ActorNumber)) return false;  // moderator can't revoke the host's call
        // A moderator can't evict a player who is still loading into the session.
        // The host stays unrestricted.
        if (!LocalIsHost && owner != null && MemberPresence.EpochStable &&
            MemberPresence.StateOf(owner.ActorNumber) == MemberPresenceState.Loading) return false;
        return true;
    }

    /// <summary>@brief Whether the local player may remove this room member who has no avatar in the scene. Twin of @ref ShouldShowKickFor.</summary>
    internal static bool ShouldShowKickForActor(Player? target)
    {
        if (target == null || target.IsLocal) return false;         // never yourself
        if (!LocalMayRemoveAnyone) return false;                    // removal is itself a capability
        if (target.IsMasterClient) return false;                    // never the host
        var steamId = PlayerRegistry.Instance.Resolve(target.ActorNumber) ?? "";
        if (RoleResolver.IsModerator(target.ActorNumber, steamId) && !LocalIsHost) return false;  // moderators can't touch each other
        if (!LocalIsHost && ProtectedActors.Contains(target.ActorNumber)) return false;           // moderator can't revoke the host's call
        // Off-scene members go through the presence gate's own check instead of reading the state
        // directly as the in-scene route does.
        if (!LocalIsHost && !MemberPresence.LocalMayKickAsModerator(target.ActorNumber)) return false;  // lifecycle gate
        return true;
    }

    internal static void HandlePlayerKick(PlayerAvatar target)
    {
        // The gate is re-run here, because the menu may have been built before roles or presence
        // changed.
        if (!ShouldShowKickFor(target)) return;
        var name = MenuUiHelpers.SanitizePlayerName(SemiFunc.PlayerGetName(target), null);
        var steamId = SemiFunc.PlayerGetSteamID(target);
        var actor = target.GetComponent<PhotonView>()?.Owner?.ActorNumber ?? -1;
        var targetIsModerator = RoleResolver.IsModerator(actor, steamId);
        // Actions the local moderator's caps don't allow are not offered at all.
        Action<string>? kick = LocalMay(ModeratorCaps.Kick)
            ? picked => DispatchPlayer(actor, steamId, ban: false, reasonCode: picked) : null;
        Action<string>? ban = LocalMay(ModeratorCaps.Ban)
            ? picked => DispatchPlayer(actor, steamId, ban: true, reasonCode: picked) : null;
        Action<int, string>? pban = LocalMay(ModeratorCaps.PersistentBan) && PersistentBanAvailable
            ? (hours, picked) => DispatchPlayer(actor, steamId, ban: true, persistent: true, banHours: hours, reasonCode: picked) : null;
        // A moderator target needs a second confirmation for kick and ban; the persistent ban
        // already asks in its own dialog, so it is passed straight through.
        if (targetIsModerator)
        {
            ShowKickBanModal(name, actor, kick == null ? null
                    : picked => Confirm(Loc.T("{0} is a moderator.\nKick anyway?", name), () => kick(picked)),
                ban == null ? null
                    : picked => Confirm(Loc.T("{0} is a moderator.\nBan anyway?", name), () => ban(picked)),
                pban, true);
            return;
        }
        ShowKickBanModal(name, actor, kick, ban, pban);
    }

    private static void DispatchPlayer(int actor, string steamId, bool ban,
                                       bool persistent = false, int banHours = 0, string reasonCode = "")
    {
        // Hours only mean something for a persistent ban, so any stray value is cleared for kicks
        // and session bans.
        if (!persistent) banHours = 0;
        // A reason is dropped when the host cannot read reason messages, so an older host is not
        // sent an extra field.
        var reason = ReasonsAvailable ? RemovalReasons.Normalize(reasonCode) : "";
        if (LocalIsHost)
        {
            // A non-positive actor cannot be kicked by the host, so nothing happens.
            if (actor <= 0) return;
            // Re-resolve the live player now, so a kick of a player who already left
            // doesn't act on the stale menu snapshot.
            var player = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
            if (player == null) { RefuseGone(actor); return; }
            // Refused when two live members claim this Steam ID, because the record could
            // otherwise land on the wrong player.
            if (persistent && RefuseSharedSteamId(steamId, actor)) return;
            var name = MenuUiHelpers.SanitizePlayerName(player.NickName, "Unknown");
            var targetIsModerator = RoleResolver.IsModerator(actor, steamId);
            var persistentOutcome = persistent
                ? GameActions.RecordPersistentBan(steamId, name, accessHours: banHours, reasonCode: reason)
                : PBanOutcome.NotRequested;
            // The player is told before the kick, while they are still in the room to receive the
            // message.
            GameActions.TellRemoved(actor, ban, banRecorded: persistentOutcome == PBanOutcome.Recorded, hostSide: true, reasonCode: reason);
            // The kick runs even when the persistent record fails; the failure is carried into the
            // audit through the outcome.
            GameActions.KickByActorNumber(actor, ban);
            AuditEvents.PlayerKickBan(ban, name, steamId, actor, targetIsModerator, persistentOutcome, banHours, reason);
            return;
        }
        // Moderator: send the legacy type token, plus the steam-id field and any timed-ban hours.
        var legacy = ModeratorCapsText.KickTypeFor(ban, persistent);
        // Without an actor number the hours would have no slot to go in, so the timed ban is
        // dropped and logged rather than sent as something else.
        if (banHours > 0 && actor <= 0)      // a timed ban needs a player to attach it to
        {
            Plugin.Logger.LogWarning($"Timed ban of {steamId} not sent - no target actor to name");
            return;
        }
        object[] kargs = actor > 0
            ? rest(new List<object> { steamId, legacy, actor.ToString(System.Globalization.CultureInfo.InvariantCulture) })
            : [steamId, legacy];
        CommandSender.Send("KickPlayer", kargs, ReceiverGroup.MasterClient);
        // Each optional field is sent only at its slot: the hours go out when the hours
        // or a reason are present, the reason only when there is one.
        object[] rest(List<object> list)
        {
            // The hours slot is filled whenever a reason follows it, even at 0 hours, so the
            // reason always lands in the same position after it.
            if (banHours > 0 || reason.Length > 0) list.Add(BanExpiryCore.FormatWireHours(banHours));
            if (reason.Length > 0) list.Add(reason);
            return [.. list];
        }
    }

    // A Kick or Ban sent after the player has already left the room names an actor
    // that is no longer there. Refuse readably instead of removing nobody.
    private static void RefuseGone(int actor, string what = "Kick/ban")
    {
        Plugin.Logger.LogInfo($"{what} of actor {actor} skipped - they already left the room");
        NotificationCenter.EnqueueReply(Loc.T("That player has already left the room"), ModStyle.SevInfo);
    }

    // Two live members claiming one Steam ID; the record could land on either, so the
    // host refuses the persistent ban.
    private static bool RefuseSharedSteamId(string steamId, int actor)
    {
        var n = PlayerRegistry.Instance.CountLiveClaimants(steamId);
        if (n <= 1) return false;
        Plugin.Logger.LogWarning(
            $"Persistent ban of actor {actor} refused - {n} players in the room claim Steam ID {steamId}, so the record could land on the wrong one");
        NotificationCenter.EnqueueReply(Loc.T("Not banned: another player in the room claims the same Steam ID"), ModStyle.SevRevoke);
        return true;
    }

    private static void DispatchGhost(Player ghost, bool ban,
                                      bool persistent = false, int banHours = 0, string reasonCode = "")
    {
        if (!persistent) banHours = 0;
        var reason = ReasonsAvailable ? RemovalReasons.Normalize(reasonCode) : "";
        if (LocalIsHost)
        {
            // Re-resolve the live player now: the entry may have gone away while this menu
            // was open, and a Kick/Ban must not act on that stale snapshot.
            if (PhotonNetwork.CurrentRoom?.GetPlayer(ghost.ActorNumber) == null) { RefuseGone(ghost.ActorNumber); return; }
            // Prefer the registered Steam ID: fall back to ghost.UserId only as a last resort.
            var key = PlayerRegistry.Instance.TryGetSteamId(ghost.ActorNumber) ?? ghost.UserId;
            if (persistent && RefuseSharedSteamId(key, ghost.ActorNumber)) return;
            var name = MenuUiHelpers.SanitizePlayerName(ghost.NickName, $"Unknown_{ghost.ActorNumber}");
            var persistentOutcome = persistent
                ? GameActions.RecordPersistentBan(key, name, accessHours: banHours, reasonCode: reason)
                : PBanOutcome.NotRequested;
            GameActions.TellRemoved(ghost.ActorNumber, ban,
                                    banRecorded: persistentOutcome == PBanOutcome.Recorded,
                                    hostSide: true, reasonCode: reason);
            GameActions.KickByActorNumber(ghost.ActorNumber, ban);
            AuditEvents.GhostKickBan(ban, ghost.ActorNumber, ghost.NickName, key,
                                     persistentRecordKey: null, reportedSteam: null, outcome: persistentOutcome,
                                     banHours: banHours, reasonCode: reason);
            return;
        }
        // Moderator: send the actor number plus the legacy type, an empty slot for the
        // (unreported) steam id, the hours, and the reason.
        var target = $"{ghost.ActorNumber}";
        var legacy = ModeratorCapsText.KickTypeFor(ban, persistent);
        var kargs = new List<object> { target, legacy };
        // An empty string holds the Steam ID slot so the hours and reason keep the same positions
        // as in the KickPlayer message.
        if (banHours > 0 || reason.Length > 0) { kargs.Add(""); kargs.Add(BanExpiryCore.FormatWireHours(banHours)); }
        if (reason.Length > 0) kargs.Add(reason);
        CommandSender.Send("KickGhostPlayer", [.. kargs], ReceiverGroup.MasterClient);
    }

    /// @brief Kick/ban an in-scene player without a reason, gated by the per-cap toggle.
    internal static void KickPlayer(PlayerAvatar target, bool ban, bool persistent = false)
    {
        if (!ShouldShowKickFor(target)) return;
        // Showing a kick does not imply this particular action, so the cap for the exact kind is
        // checked again.
        if (!LocalMay(ModeratorCapsText.CapForKick(ban, persistent))) return;
        var steamId = SemiFunc.PlayerGetSteamID(target);
        var actor = target.GetComponent<PhotonView>()?.Owner?.ActorNumber ?? -1;
        DispatchPlayer(actor, steamId, ban, persistent);
    }

    /// @brief Kick/ban an out-of-scene player without a reason, gated by the per-cap toggle.
    internal static void KickGhost(Player ghost, bool ban, bool persistent = false)
    {
        if (!ShouldShowKickForActor(ghost)) return;
        if (!LocalMay(ModeratorCapsText.CapForKick(ban, persistent))) return;
        DispatchGhost(ghost, ban, persistent);
    }

    /// @brief Resolves a @ref Player to its @ref PlayerAvatar when alive and applies the matching gate.
    internal static bool ShouldShowKickForMember(Player? target)
    {
        if (target == null) return false;
        var avatar = PlayerRegistry.Instance.AvatarForActor(target.ActorNumber);
        // A member with a live avatar takes the in-scene gate, so both gates agree with the route
        // HandleMemberKick will use.
        return avatar != null ? ShouldShowKickFor(avatar) : ShouldShowKickForActor(target);
    }

    /// <summary>@brief Kick/ban target actor. Prefers the PlayerAvatar route (ShouldShowKickFor) when scene-loaded; otherwise removes the room member directly and shows the same chooser.</summary>
    internal static void HandleMemberKick(int actor)
    {
        // Non-positive actors are not looked up and are reported as gone.
        var player = actor > 0 ? PhotonNetwork.CurrentRoom?.GetPlayer(actor) : null;
        if (player == null) { RefuseGone(actor); return; }
        var avatar = PlayerRegistry.Instance.AvatarForActor(actor);
        if (avatar != null)   // Scene-loaded; reuse the in-scene route.
        {
            if (!ShouldShowKickFor(avatar))
            {
                Plugin.Logger.LogInfo($"Kick or ban of actor {actor} not offered - this player may not remove them now");
                return;
            }
            HandlePlayerKick(avatar);
            return;
        }
        if (!ShouldShowKickForActor(player))
        {
            Plugin.Logger.LogInfo($"Kick or ban of actor {actor} not offered - this player may not remove them now");
            return;
        }
        var name = MenuUiHelpers.SanitizePlayerName(player.NickName, Loc.T("Player_{0}", actor));
        var steamId = PlayerRegistry.Instance.Resolve(actor) ?? "";
        var targetIsModerator = RoleResolver.IsModerator(actor, steamId);
        Action<string>? kick = LocalMay(ModeratorCaps.Kick) ? picked => DispatchGhost(player, ban: false, reasonCode: picked) : null;
        Action<string>? ban = LocalMay(ModeratorCaps.Ban) ? picked => DispatchGhost(player, ban: true, reasonCode: picked) : null;
        Action<int, string>? pban = LocalMay(ModeratorCaps.PersistentBan) && PersistentBanAvailable
            ? (hours, picked) => DispatchGhost(player, ban: true, persistent: true, banHours: hours, reasonCode: picked) : null;
        if (targetIsModerator)
        {
            ShowKickBanModal(name, actor, kick == null ? null
                    : picked => Confirm(Loc.T("{0} is a moderator.\nKick anyway?", name), () => kick(picked)),
                ban == null ? null
                    : picked => Confirm(Loc.T("{0} is a moderator.\nBan anyway?", name), () => ban(picked)),
                pban, true);
            return;
        }
        ShowKickBanModal(name, actor, kick, ban, pban);
    }

    internal static void PromoteModerator(int actor, string steamId,
                                          bool unprovenClaimConfirmed = false, int accessHours = 0)
    {
        // Only the host promotes, and only a live actor with a non-empty Steam ID.
        if (!LocalIsHost || string.IsNullOrEmpty(steamId) || actor <= 0) return;
        if (PhotonNetwork.CurrentRoom?.GetPlayer(actor) == null) { RefuseGone(actor, "Promote"); return; }
        // Someone already on the Moderator list may be re-promoted even when absent from the
        // mod-user list.
        if (!ModUsers.Instance.Contains(steamId) && !Moderators.Instance.IsModerator(steamId))
        {
            Plugin.Logger.LogWarning($"Promote refused: {steamId} is not running the mod");
            return;
        }
        // One Steam ID = one Moderator. A second actor resolving the same Steam ID as an
        // authorized moderator is a possible impersonation and is refused.
        var held = AuthorizedActorResolvingTo(steamId, exceptActor: actor);
        if (held > 0)
        {
            Plugin.Logger.LogWarning(
                $"Promote refused: actor {actor} claims Steam ID {steamId}, which authorized moderator actor {held} already holds - possible impersonation");
            NotificationCenter.EnqueueReply(Loc.T("Not promoted: {0} claims the Steam ID of a moderator already in the room", ActorNickname(actor)), ModStyle.SevRevoke);
            return;
        }
        // An identity whose saved grant has not been proven needs the host's explicit
        // confirmation before it is promoted.
        var unproven = IsUnprovenClaim(actor, steamId);
        if (unproven && !unprovenClaimConfirmed)
        {
            Plugin.Logger.LogWarning(
                $"Promote refused: actor {actor} claims Steam ID {steamId}, which has a saved grant the actor has not proved - not confirmed by the host");
            NotificationCenter.EnqueueReply(Loc.T("Not promoted: {0} has not proved the saved grant for their Steam ID. Try again.", ActorNickname(actor)), ModStyle.SevRevoke);
            return;
        }
        // Starting from All, the first old grant replaces the permissions outright rather than
        // being ANDed with All.
        var caps = ModeratorCaps.All;          // a grant carries one permission set: older grants under this Steam ID are replaced
        var grantHeldElsewhere = false;        // another actor still held the old grant: it is revoked behind them
        var keptExtra = false;                 // an earlier grant under this Steam ID existed: its permissions carry over
        // Every earlier grant under this Steam ID is folded into the new one. The first old grant
        // sets the permissions and each later one narrows them with a bitwise AND, so the new
        // grant never carries a permission that any of the old grants lacked.
        foreach (var old in PromotedTokenStore.Entries().Where(t => t.SteamId == steamId))
        {
            // For an unproven claim the old grants are left in place, and the claimant gets only
            // the permissions those grants share.
            if (unproven)
            {
                // The saved grants under this Steam ID are kept beside the new one, so
                // their permissions carry over without revoking them.
                caps = keptExtra ? (caps & old.Caps) : old.Caps;
                keptExtra = true;
                continue;
            }
            // Replace the old credential outright: demote the Moderator-list holder of
            // every other actor still holding the token, then revoke the token.
            foreach (var held2 in AuthorizedActors.ActorsHolding(old.Token))
            {
                var res = PlayerRegistry.Instance.Resolve(held2);
                // The promoted Steam ID itself is skipped, since it is about to be re-granted and
                // must not be removed from the Moderator list.
                if (string.IsNullOrEmpty(res) || res == steamId) continue;
                Moderators.Instance.RemoveModerator(res);
                ModeratorSync.BroadcastRemoval(res, held2);
                AuditEvents.ModeratorRevoked(SteamName(res), res);
                grantHeldElsewhere = true;
            }
            caps = keptExtra ? (caps & old.Caps) : old.Caps;   // the new grant carries the old grant's permissions
            keptExtra = true;
            PromotedTokenStore.Remove(old.Token);
            AuthorizedActors.RevokeToken(old.Token);
        }
        // A fresh token is minted on every promote, so the token the claimant may have presented
        // is never reused.
        var token = TokenGenerator.NewToken();
        PromotedTokenStore.Add(token, steamId, SteamName(steamId), caps);
        // With accessHours 0 the grant has no expiry.
        GrantExpiry.Set(token, accessHours);
        if (keptExtra)
            Plugin.Logger.LogInfo($"Promote: {steamId} keeps the permissions of their saved grant ({ModeratorCapsText.Describe(caps)})");
        if (unproven)
        {
            // The new grant and any saved grant coexist on the same Steam ID. The new
            // grant is flagged disputed, so revoking it later touches only its token.
            disputedGrants.Add(token);
            Plugin.Logger.LogWarning(
                $"Promote: actor {actor} claims Steam ID {steamId} without proving its saved grant; promoted on the host's confirmation, saved grant kept beside the new one");
        }
        AuthorizedActors.Authorize(actor, token);
        CommandSender.SendToActors("GrantToken", [token], actor);
        ModeratorSync.SendCapsTo(actor, token);
        // This is read before AddModerator so that the backlog and notes are sent only on a first
        // promotion, not on a re-grant.
        var alreadyModerator = Moderators.Instance.IsModerator(steamId);
        Moderators.Instance.AddModerator(steamId);
        // The full list is broadcast, not a delta, so peers that missed an earlier update are
        // brought back in line.
        ModeratorSync.BroadcastFullModeratorList();   // also re-syncs everyone already promoted
        // Catch-up for a new moderator: the audit backlog and notes that existed before
        // they were promoted.
        if (!alreadyModerator)
        {
            AuditSync.SendBacklogTo(actor);
            NotesSync.SendFullTo(actor);
        }
        AuditEvents.ModeratorGranted(SteamName(steamId), steamId, accessHours);
        // A reused credential rotates the call so that no slot tied to the old credential stays
        // open.
        if (grantHeldElsewhere) PrivateVoiceSync.Rotate($"credential reuse");   // the old credential may still hold a call slot
        else PrivateVoiceSync.Resync();   // the new moderator can't hear the host's current call
    }

    internal static void DemoteModerator(int actor, string steamId)
    {
        if (!LocalIsHost || string.IsNullOrEmpty(steamId)) return;
        // The host's own actor is never demoted.
        if (actor == PhotonNetwork.LocalPlayer?.ActorNumber) return; // never demote yourself
        var token = AuthorizedActors.TokenFor(actor);
        // The entry is read before the token is removed from the store, so the audit can still
        // label the grant by the name recorded in it.
        var formerEntry = string.IsNullOrEmpty(token) ? null : PromotedTokenStore.Find(token);
        var demotedSteamIds = new HashSet<string> { steamId };
        var demotedActors = new HashSet<int>();
        if (actor > 0) demotedActors.Add(actor);
        // Demote every actor currently holding this credential and any Moderator-registry
        // entry it backed.
        CollectTokenHolders(token, demotedSteamIds, demotedActors);
        // A grant minted over an unproven claim has never proved its Steam ID, so its
        // revocation is by token only, never the credentials belonging to whoever else
        // owns that Steam ID.
        var prestolenGrant = !string.IsNullOrEmpty(token) && disputedGrants.Remove(token);
        if (!string.IsNullOrEmpty(token)) { PromotedTokenStore.Remove(token); AuthorizedActors.RevokeToken(token); }
        // The actor is removed even when it held no token, so a stale authorization cannot survive
        // the demote.
        AuthorizedActors.RemoveActor(actor);
        if (prestolenGrant)
            Plugin.Logger.LogInfo($"Demote: actor {actor}'s grant was minted over an unproven claim to {steamId}; revoked by token only, other grants under that Steam ID kept");
        else
            RevokeAllCredentialsFor(demotedSteamIds, demotedActors);
        DemoteAndAudit(demotedSteamIds, demotedActors, formerEntry);
    }

    /// @brief Sets the live caps on the grant a moderator holds and pushes them to every holder.
    ///        No-op for non-hosts and for actors holding no grant.
    internal static void SetModeratorCaps(int actor, string steamId, ModeratorCaps caps)
    {
        if (!LocalIsHost || actor <= 0) return;
        var token = AuthorizedActors.TokenFor(actor);
        // An actor with no token is left alone; the only feedback is a note when they have left
        // the room.
        if (string.IsNullOrEmpty(token))
        {
            // An actor with no grant is left as is, while one that merely left the room
            // is reported as gone.
            if (PhotonNetwork.CurrentRoom?.GetPlayer(actor) == null) RefuseGone(actor, "Permission change");
            return;
        }
        // A null Steam ID is audited as an empty string.
        ApplyGrantCaps(token, caps, SteamName(steamId), steamId ?? "");
    }

    /// @brief Like @ref SetModeratorCaps, keyed by grant token so every holder is retuned at once.
    internal static bool SetGrantCaps(string token, ModeratorCaps caps)
    {
        if (!LocalIsHost) return false;
        var entry = PromotedTokenStore.Find(token);
        // Grants with no Steam ID are not retuned through this path.
        if (entry == null || entry.Value.SteamId.Length == 0) return false;
        ApplyGrantCaps(token, caps, GrantHolderName(entry.Value), entry.Value.SteamId);
        return true;
    }

    private static void ApplyGrantCaps(string token, ModeratorCaps caps, string auditName, string auditSteamId)
    {
        var old = PromotedTokenStore.CapsFor(token);
        // A token that is no longer in the store stops here, with no audit and no push.
        if (!PromotedTokenStore.SetCaps(token, caps)) return;
        var delta = ModeratorCapsText.Delta(old, caps);
        // An unchanged permission set writes no audit line.
        if (delta.Length > 0) AuditEvents.ModeratorCapsChanged(auditName, auditSteamId, delta);
        foreach (var a in AuthorizedActors.ActorsHolding(token)) ModeratorSync.SendCapsTo(a, token);
    }

    /// @brief Adds every Steam ID and actor currently holding @p token to the given sets. Must run before the credential is revoked; revocation empties AuthorizedActors for the grant.
    private static void CollectTokenHolders(string? token, HashSet<string> steamIds, HashSet<int> actors)
    {
        if (string.IsNullOrEmpty(token)) return;
        foreach (var a in AuthorizedActors.ActorsHolding(token))
        {
            actors.Add(a);
            var res = PlayerRegistry.Instance.Resolve(a);
            if (!string.IsNullOrEmpty(res)) steamIds.Add(res!);
        }
    }

    /// @brief True when @p actor holds no live grant and has an open token challenge, yet asserts @p steamId while a saved grant for that Steam ID exists.
    internal static bool IsUnprovenClaim(int actor, string steamId)
    {
        if (!LocalIsHost || actor <= 0 || string.IsNullOrEmpty(steamId)) return false;
        // An actor that already holds a grant is judged by its token, never as an unproven claim.
        if (AuthorizedActors.Contains(actor)) return false;                // a live grant exists: its token IS the gate
        // With no open challenge the claim goes through the ordinary promote checks.
        if (TokenChallenges.Current(actor) == null) return false;          // no challenge: Promote trusts this claim already
        return PromotedTokenStore.Entries().Exists(t => t.SteamId == steamId);
    }

    /// @brief Another authorized moderator's actor already holding @p steamId, or -1 when @p exceptActor is the only one.
    private static int AuthorizedActorResolvingTo(string steamId, int exceptActor)
    {
        var room = PhotonNetwork.CurrentRoom;
        if (room == null) return -1;
        foreach (var p in room.Players.Values)
            if (p != null && p.ActorNumber != exceptActor
                && AuthorizedActors.Contains(p.ActorNumber)
                && PlayerRegistry.Instance.Resolve(p.ActorNumber) == steamId)
                return p.ActorNumber;
        return -1;
    }

    /// <summary>The shared tail of demoting one or many moderators: remove them from
    /// the Moderator list, tell peers, and audit each occurrence. A Steam ID is removed
    /// from the list only when no authorized actor still resolves to it; each revoked
    /// occurrence still emits its own audit line.</summary>
    private static void DemoteAndAudit(HashSet<string> steamIds, HashSet<int> actors, IssuedToken? label, string? auditReason = null, bool rotate = true)
    {
        // Snapshot each Steam ID's grant state before any removal: one whose credential
        // survives elsewhere keeps its Moderator entry.
        var steamIdStillHeld = new HashSet<string>(steamIds.Where(id => AuthorizedActorResolvingTo(id, -1) > 0));
        // Tell peers about each demoted actor; Steam IDs already announced this way are not sent again below.
        var actorReleased = new HashSet<string>();
        foreach (var actor in actors)
        {
            var res = PlayerRegistry.Instance.Resolve(actor);
            // A null Steam ID in the broadcast tells peers to drop only this actor and keep the
            // ID's Moderator entry, because another authorized actor still resolves to it.
            var still = !string.IsNullOrEmpty(res) && AuthorizedActorResolvingTo(res!, -1) > 0;
            ModeratorSync.BroadcastRemoval(still ? null : res, actor);
            // A Steam ID announced here is not announced a second time in the loop below.
            if (!string.IsNullOrEmpty(res!)) actorReleased.Add(res!);
        }
        foreach (var steamId in steamIds)
        {
            if (!steamIdStillHeld.Contains(steamId))
            {
                Moderators.Instance.RemoveModerator(steamId);
                // A Steam ID with no demoted actor behind it is announced on its own.
                if (!actorReleased.Contains(steamId)) ModeratorSync.BroadcastRemoval(steamId, 0);
            }
            // The grant's own name when it has one, otherwise the holder's current name.
            var auditLabel = label.HasValue && steamId == label.Value.SteamId && label.Value.Name.Length > 0 ? label.Value.Name : SteamName(steamId);
            AuditEvents.ModeratorRevoked(auditLabel, steamId, auditReason);
        }
        // A revocation is a global credential change, so the private voice call rotates.
        if (rotate) PrivateVoiceSync.Rotate("demotion");
    }

    /// <summary>Revokes every credential for @p steamIds and collects the held actors into
    /// @p actors. Complete credential-set revocation.</summary>
    private static void RevokeAllCredentialsFor(HashSet<string> steamIds, HashSet<int> actors)
    {
        // Each matching grant's holders are collected before its token is revoked, because
        // revocation forgets them.
        foreach (var g in PromotedTokenStore.Entries())
        {
            // Grants with an empty Steam ID never match, so an empty ID cannot sweep up unrelated
            // grants.
            if (g.SteamId.Length == 0 || !steamIds.Contains(g.SteamId)) continue;
            CollectTokenHolders(g.Token, steamIds, actors);
            PromotedTokenStore.Remove(g.Token);
            AuthorizedActors.RevokeToken(g.Token);
        }
        // An authorized actor resolving to one of these Steam IDs under another token: revoke by actor too.
        var room = PhotonNetwork.CurrentRoom;
        if (room == null) return;
        foreach (var p in room.Players.Values)
        {
            if (p == null || !AuthorizedActors.Contains(p.ActorNumber)) continue;
            var res = PlayerRegistry.Instance.Resolve(p.ActorNumber);
            if (string.IsNullOrEmpty(res) || !steamIds.Contains(res!)) continue;
            var token = AuthorizedActors.TokenFor(p.ActorNumber);
            CollectTokenHolders(token, steamIds, actors);
            PromotedTokenStore.Remove(token);
            AuthorizedActors.RevokeToken(token);
            AuthorizedActors.RemoveActor(p.ActorNumber);
            actors.Add(p.ActorNumber);
        }
    }

    /// <summary>@brief Revokes one grant by its token: every actor holding it and every moderator-list entry behind them. The token's steam ID is demoted only when no grant of that ID survives.</summary>
    internal static void RevokeIssuedToken(string token, IssuedToken? formerEntry = null) =>
        RevokeIssuedTokenCore(token, formerEntry, null, true);

    /// <summary>@brief Revokes many grants with a single voice rotation at the end.</summary>
    /// @param auditReason the moderator's typed reason for an ordinary revocation;
    ///        null for expiry and session-end revocations, never defaulted to a generic
    ///        word, since a revocation with no moderator behind it must stay recognizable as one.
    internal static int RevokeIssuedTokens(IEnumerable<string> tokens, string? auditReason)
    {
        if (!LocalIsHost) return 0;
        var n = 0;
        // The tokens are copied first, because each revocation changes the store that the caller's
        // enumeration may come from.
        foreach (var t in new List<string>(tokens))
            if (RevokeIssuedTokenCore(t, null, auditReason, rotate: false)) n++;
        // Deferring the rotation means revoking five grants rotates the voice call once, not five
        // times.
        if (n > 0) PrivateVoiceSync.Rotate("demotion");   // one voice rotation per group, not per grant
        return n;
    }

    /// @brief rotate = false defers the voice rotation to a caller that revokes many.
    private static bool RevokeIssuedTokenCore(string token, IssuedToken? formerEntry,
                                              string? auditReason, bool rotate)
    {
        if (!LocalIsHost) return false;
        // The formerEntry fallback lets a grant that has already been dropped from the store still
        // be revoked and audited.
        var f = PromotedTokenStore.Find(token) ?? formerEntry;
        if (f == null) return false;
        // Cancel the expiry first, so a countdown can never find the grant still timed.
        GrantExpiry.Set(token, 0);
        var steamIds = new HashSet<string>();
        var actors = new HashSet<int>();
        if (f.Value.SteamId.Length > 0) steamIds.Add(f.Value.SteamId);
        CollectTokenHolders(token, steamIds, actors);   // before revocation empties AuthorizedActors
        // A disputed grant's steam ID may be shared with another live grant, so its
        // revocation is by the token only, never by the steam ID.
        var prestolenGrant = disputedGrants.Remove(token);
        PromotedTokenStore.Remove(token);
        AuthorizedActors.RevokeToken(token);
        if (prestolenGrant)
            Plugin.Logger.LogInfo($"Revoke: the grant was minted over an unproven claim; revoked by token only, other grants under its Steam ID kept");
        else
            RevokeAllCredentialsFor(steamIds, actors);
        DemoteAndAudit(steamIds, actors, f, auditReason, rotate);
        // Grants with no known Steam ID still get an audit line, labelled by token prefix.
        if (steamIds.Count == 0) AuditEvents.TokenRevoked(TokenPrefix(token), auditReason);
        return true;
    }

    /// <summary>@brief First twelve characters of a token, for an audit line of a grant with no Steam ID.</summary>
    private static string TokenPrefix(string token) =>
        (token.Length > 12 ? token[..12] : token) + "…";

    private static string SteamName(string steamId)
    {
        // A grant whose holder is not in this session has no live avatar, so the
        // Steam ID is all there is to label it by.
        var a = string.IsNullOrEmpty(steamId) ? null : SemiFunc.PlayerGetFromSteamID(steamId);
        // With no avatar the raw Steam ID is the label; a null ID gives an empty string.
        return a != null ? MenuUiHelpers.SanitizePlayerName(SemiFunc.PlayerGetName(a), "Unknown") : (steamId ?? "");
    }

    /// <summary>@brief Name for a grant's holder, from the grant's own sanitized record when the holder is not in this session.</summary>
    private static string GrantHolderName(IssuedToken grant)
    {
        var a = SemiFunc.PlayerGetFromSteamID(grant.SteamId);
        return a != null ? MenuUiHelpers.SanitizePlayerName(SemiFunc.PlayerGetName(a), "Unknown")
                         : MenuUiHelpers.SanitizePlayerName(grant.Name, "Unknown");
    }

    internal static void StartGame()
    {
        if (LocalIsHost)
        {
            // Holding Shift starts at once; if the immediate start is refused it falls back to the
            // countdown.
            if (HostStartsNow && StartCountdown.StartNowFromHost()) return;
            StartCountdown.BeginHostAuthoritative(ModConfig.StartCountdownSeconds.Value);
            return;
        }
        CommandSender.Send("StartGame", [], ReceiverGroup.MasterClient);
    }

    /// @brief Held modifier key (Shift) that makes the host's start bypass the countdown.
    internal static bool HostStartsNow => LocalIsHost
        && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));

    internal static void TogglePrivateVoice()
    {
        if (!SemiFunc.IsMasterClient()) return;
        // The button is disabled when there is nothing to call, but it is drawn live:
        // a click must not open a call with no moderator to invite.
        if (!PrivateVoiceChannel.Active && AuthorizedActors.Count == 0) return;
        if (PrivateVoiceChannel.Active) PrivateVoiceSync.Close("host");
        else PrivateVoiceSync.Open();
    }

    // In the host's list, a "+" row grows the call and an "x" row shrinks it; any other
    // row keeps its existing 1-on-1 meaning of toggling that person's line.
    internal static void HostRowClicked(int actorNumber)
    {
        if (!SemiFunc.IsMasterClient() || actorNumber <= 0) return;
        switch (PrivateVoiceSync.RowActionFor(actorNumber))
        {
            case PrivateVoiceSync.HostRowAction.Add:
                // The game's mute filter is widened only after the guest is actually seated.
                if (PrivateVoiceSync.AddGuest(actorNumber))
                    Voice1on1Sync.NoteHostSeated(actorNumber);   // widens the game's mute filter
                else NotificationCenter.EnqueueReply(
                    PrivateVoiceSync.GuestCount >= 8
                        ? Loc.T("The call is full ({0})", 8)
                        : Loc.T("Please wait a moment and try again."), ModStyle.SevInfo);
                break;
            case PrivateVoiceSync.HostRowAction.Remove:
                PrivateVoiceSync.RemoveMember(actorNumber);
                break;
            case PrivateVoiceSync.HostRowAction.HangUp:
                // Ends whatever call is running.
                PrivateVoiceSync.Close("host");
                break;
            default:
                ToggleOneOnOnePrivateVoice(actorNumber);
                break;
        }
    }

    internal static void ToggleOneOnOnePrivateVoice(int actorNumber)
    {
        if (!SemiFunc.IsMasterClient()) return;
        if (PrivateVoiceSync.TargetActor == actorNumber)
            PrivateVoiceSync.Close("host");
        else
        {
            PrivateVoiceSync.OpenOneOnOne(actorNumber);
            // Once the target is seated, the game's mute filter is widened as well.
            if (PrivateVoiceSync.TargetActor == actorNumber)
                Voice1on1Sync.NoteHostSeated(actorNumber);
        }
    }

    internal static bool LocalHasPlayerCalls =>
        !LocalCanModerate && HostCapabilities.PlayerCalls;

    /// @brief Whether the local player may open a 1-on-1 at all (moderator cap, or player calls granted by the host).
    internal static bool MayStartOneOnOne =>
        !LocalIsHost && (LocalMay(ModeratorCaps.Voice1on1)
            || (LocalHasPlayerCalls && HostCapabilities.PlayersMayCall));

    /// @brief The effective invitation time limit in minutes; 0 means no limit. Host reads its own config, a client reads what the host announced.
    internal static int InviteLimitMinutes => LocalIsHost
        ? Mathf.Max(0, ModConfig.Voice1on1MaxMinutes.Value)
        : HostCapabilities.Voice1on1MaxMinutes;

    /// @brief The open invitation offers joining a call rather than starting one between two.
    internal static bool InviteIsJoin => LocalIsHost
        ? Voice1on1Invites.Pending && Voice1on1Invites.PendingJoin
        : Voice1on1Local.HasInvite && Voice1on1Local.InviteJoin;

    /// @brief Whether a moderator may invite someone into the call they are already on.
    internal static bool MayInviteToCall
    {
        get
        {
            if (LocalIsHost) return false;
            if (!LocalMay(ModeratorCaps.Voice1on1)) return false;
            if (!HostCapabilities.JoinCalls) return false;                  // host runs an older mod
            if (!PrivateVoiceChannel.LocalActive) return false;             // must be on a call already
            var s = PrivateVoiceChannel.Scope;
            return s == PrivateVoiceScope.HostOneOnOne
                || s == PrivateVoiceScope.ModeratorPair
                || s == PrivateVoiceScope.Group;
        }
    }

    internal static void InviteToCall(int targetActor)
    {
        if (targetActor <= 0 || !MayInviteToCall) return;
        // Inviting someone already on the call does nothing, with no message.
        if (PrivateVoiceChannel.IsMemberActor(targetActor)) return;     // already on the call: inert
        // A call with ten members is full: inviting past it would only offer the
        // target a prompt that is refused when accepted.
        if (PrivateVoiceChannel.MemberActors().Length >= 10)
        {
            NotificationCenter.EnqueueReply(Loc.T("The call is full ({0})", 8), ModStyle.SevInfo);
            return;
        }
        var now = Time.realtimeSinceStartup;
        // Each check short-circuits, so a rate-limited request never reaches Send, and a failed
        // send is reported instead of being counted as sent.
        if (!CommandSender.CanSend || !Voice1on1Local.MayRequest(now) ||
            !CommandSender.Send("Voice1on1Request", [targetActor, "join"], ReceiverGroup.MasterClient))
        { RefuseUnsent("invitation"); return; }
        // The request is noted only after a successful send, so the rate limit starts from a
        // message that actually went out.
        Voice1on1Local.NoteRequestSent(targetActor, ActorNickname(targetActor), now);
    }

    internal static bool LocalMayHangUp
    {
        get
        {
            if (!PrivateVoiceChannel.LocalActive) return false;
            // A Team call hangs up with the round it belongs to: no control.
            var s = PrivateVoiceChannel.Scope;
            // A Team call has no hang-up control; it ends with its round.
            if (s == PrivateVoiceScope.Team) return false;
            if (s == PrivateVoiceScope.HostOneOnOne || s == PrivateVoiceScope.ModeratorPair
                || s == PrivateVoiceScope.Group) return true;
            var master = PhotonNetwork.MasterClient;
            if (master == null) return false;
            // Any other call may be left only when the host is not part of it.
            return !PrivateVoiceChannel.IsMemberActor(master.ActorNumber);
        }
    }

    /// @brief Logs and reports a command that never reached the wire, asking the player to try again.
    private static void RefuseUnsent(string what)
    {
        Plugin.Logger.LogInfo($"1-on-1 {what} not sent (can send: {CommandSender.CanSend}) - asked to try again");
        NotificationCenter.EnqueueReply(Loc.T("Please wait a moment and try again."), ModStyle.SevInfo);
    }

    internal static void RequestOneOnOne(int targetActor)
    {
        if (targetActor <= 0 || !MayStartOneOnOne) return;
        var now = Time.realtimeSinceStartup;
        var wait = Voice1on1Local.WaitRemaining(now);
        // The remaining wait is shown as a clock, so the player knows when to try again.
        if (wait > 0)   // the refusal says how long is still left
        {
            NotificationCenter.EnqueueReply(
                Loc.T("You can start another 1-on-1 in {0}", Voice1on1Local.FormatClock(wait)), ModStyle.SevInfo);
            return;
        }
        if (!CommandSender.CanSend || !Voice1on1Local.MayRequest(now) ||
            !CommandSender.Send("Voice1on1Request", [targetActor], ReceiverGroup.MasterClient))
        { RefuseUnsent("request"); return; }
        Voice1on1Local.NoteRequestSent(targetActor, ActorNickname(targetActor), now);
    }

    internal static void AnswerOneOnOne(bool accept)
    {
        if (LocalIsHost)
        {
            var actor = PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
            if (actor <= 0 || !Voice1on1Invites.Pending) return;
            Voice1on1Sync.HandleReply(actor, Voice1on1Invites.PendingId, accept);
            return;
        }
        if (!Voice1on1Local.HasInvite) return;
        var id = Voice1on1Local.InviteId;
        if (!CommandSender.CanSend || !CommandSender.Send("Voice1on1Reply", [id, accept ? "1" : "0"], ReceiverGroup.MasterClient))
        { RefuseUnsent("answer"); return; }
        // A joining invitee's time starts on their own answer, which the host cannot measure.
        if (accept && Voice1on1Local.InviteJoin) Voice1on1Local.NoteJoinAccepted(Time.realtimeSinceStartup);
        // The invite is cleared only once the reply has gone out, so a failed send leaves the
        // prompt in place to answer again.
        Voice1on1Local.ClearInvite(id);
    }

    internal static void CancelOneOnOne()
    {
        if (LocalIsHost)
        {
            var actor = PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
            if (actor > 0) Voice1on1Sync.HandleCancel(actor);
            return;
        }
        if (!CommandSender.CanSend || !CommandSender.Send("Voice1on1Cancel", [], ReceiverGroup.MasterClient))
            RefuseUnsent("cancel");
    }

    internal static void HangUp()
    {
        if (!LocalMayHangUp) return;
        if (LocalIsHost)
        {
            // The host closes the call only when a target is seated.
            if (PrivateVoiceSync.TargetActor > 0) PrivateVoiceSync.Close("host");
            return;
        }
        if (!CommandSender.CanSend || !CommandSender.Send("Voice1on1Cancel", ["hangup"], ReceiverGroup.MasterClient))
            RefuseUnsent("hang-up");
    }

    internal static void BackToLobby()
    {
        if (!ModConfig.ConfirmBackToLobby.Value) { DoBackToLobby(); return; }
        MenuUiHelpers.ShowTwoOptionPopup(
            header: Loc.T("Back to lobby"),
            headerColor: ConfirmHeaderColor,
            body: Loc.T("Return everyone to the lobby?"),
            leftAction: DoBackToLobby, rightAction: null,
            leftLabel: Loc.T("Yes"), rightLabel: Loc.T("No"));
    }

    private static void DoBackToLobby()
    {   // Gated by the run-control cap; a moderator's request travels to the host.
        // The cap is checked again at execution, so a popup opened before the cap was revoked does
        // nothing.
        if (!LocalMay(ModeratorCaps.RunControl)) return;
        if (LocalIsHost) { GameActions.ReturnToLobby(); return; }
        CommandSender.Send("BackToLobby", [], ReceiverGroup.MasterClient);
    }

    /// @brief Kick/Ban/Ban (persistent) chooser. Action entries are nullable so a cap without the matching action leaves the button hidden.
    private static void ShowKickBanModal(string targetName,
                                         int actor,
                                         System.Action<string>? onKick,
                                         System.Action<string>? onBan,
                                         System.Action<int, string>? onPersistentBan = null,
                                         bool targetIsModerator = false,
                                         string reasonCode = "")
    {
        var popup = MenuUiHelpers.CreatePage(Loc.T("Player Actions"), () => { });

        MenuUiHelpers.AddLabel(popup, Loc.T("Player: {0}", targetName));

        // Offered only when both sides speak the reason messages.
        if (ReasonsAvailable)
        {
            MenuUiHelpers.AddScrollViewButton(popup, ReasonLabels.RowCaption(reasonCode),
                () =>
                {
                    MenuUiHelpers.ClosePage(popup);
                    // The chooser is rebuilt with the picked reason, so every action button below
                    // carries the new reason code.
                    ChooseReason(reasonCode, picked => ShowKickBanModal(
                        targetName, actor, onKick, onBan, onPersistentBan, targetIsModerator, picked));
                });
        }

        if (onKick != null)
            MenuUiHelpers.AddScrollViewButton(popup, Loc.T("Kick"), () => { MenuUiHelpers.ClosePage(popup); onKick(reasonCode); });
        if (onBan != null)
            MenuUiHelpers.AddScrollViewButton(popup, Loc.T("Ban"),  () => { MenuUiHelpers.ClosePage(popup); onBan(reasonCode); });
        if (onPersistentBan != null)
            MenuUiHelpers.AddScrollViewButton(popup, Loc.T("Ban (persistent)"), () => { MenuUiHelpers.ClosePage(popup); ConfirmPersistentBan(targetName, targetIsModerator, h => onPersistentBan(h, reasonCode)); });

        // With both bans on offer, explain the difference so a player no longer has to
        // guess why a ban did not stick.
        if (onBan != null && onPersistentBan != null)
            MenuUiHelpers.AddLabel(popup, "<size=75%><color=#6f7d88>" +
                Loc.T("Ban lasts until this session ends. Ban (persistent) also keeps them out after a restart.")
                + "</color></size>");

        // Earlier removals of this player, looked up by their Steam ID.
        var actorSteamId = actor > 0 ? PlayerRegistry.Instance.Resolve(actor) ?? "" : "";
        MembersPanelController.BuildRemovedBeforeSection(popup, actorSteamId);

        // The count of notes kept on this player, shown only when there are any.
        var summary = string.IsNullOrEmpty(actorSteamId) ? 0 : NotesStore.CountFor(actorSteamId);
        if (summary > 0)
            MenuUiHelpers.AddLabel(popup, "<size=75%><color=#6f7d88>" +
                Loc.T("Notes ({0})", summary) + "</color></size>");

        MenuUiHelpers.OpenPage(popup);
    }

    private static readonly UnityEngine.Color ConfirmHeaderColor = ModStyle.ConfirmDanger;

    /// @brief Lets the remover say why; backing out keeps the current reason.
    private static void ChooseReason(string current, System.Action<string> onPicked)
    {
        // Backing out of the reason page passes back the current reason, so the chooser reopens
        // unchanged.
        var popup = MenuUiHelpers.CreatePage(Loc.T("Reason"), () => onPicked(current));
        void row(string caption, string code) => MenuUiHelpers.AddScrollViewButton(popup, caption, () =>
        {
            MenuUiHelpers.ClosePage(popup);
            onPicked(code);
        });
        // "No reason" maps to an empty code, which reason normalisation and the wire format treat
        // as absent.
        row(Loc.T("No reason"), "");
        // Offered order.
        foreach (var code in RemovalReasons.Offered)
        {
            var caption = ReasonLabels.Label(code);
            // Codes with no label are skipped, so an unknown reason is never offered.
            if (caption != null) row(caption, code);
        }
        MenuUiHelpers.OpenPage(popup);
    }

    /// @brief Two-button confirm popup; "Yes"/"No" labels resolve per the player's locale.
    private static void Confirm(string question, System.Action onConfirm)
    {
        MenuUiHelpers.ShowTwoOptionPopup(
            header:      Loc.T("Moderator"),
            headerColor: ConfirmHeaderColor,
            body:        question,
            leftAction:  onConfirm, rightAction: null,
            leftLabel:   Loc.T("Yes"), rightLabel: Loc.T("No"));
    }

    /// @brief Confirms a persistent ban, with a named consequence and a moderator-specific line.
    private static void ConfirmPersistentBan(string name, bool targetIsModerator, System.Action<int> onConfirm)
    {
        if (TempBanAvailable)   // timed bans offer a length picker
        {
            ChooseBanLength(targetIsModerator
                    ? Loc.T("{0} is a moderator.\nHow long should the ban last?", name)
                    : Loc.T("How long should {0} stay banned?\nLift it early on the Access tab.", name),
                onConfirm);
            return;
        }
        var question = targetIsModerator
            ? Loc.T("{0} is a moderator.\nBan them permanently anyway?", name)
            : Loc.T("Ban {0} permanently?\nIt stays on the host's ban list until lifted on the Access tab.", name);
        MenuUiHelpers.ShowTwoOptionPopup(
            header: Loc.T("Persistent ban"),
            headerColor: ConfirmHeaderColor,
            body: question,
            leftAction: () => onConfirm(0), rightAction: null,
            leftLabel: Loc.T("Yes"), rightLabel: Loc.T("No"));
    }

    /// <summary>@brief Picker for how long a persistent ban lasts. Permanent comes first; the durations match the access presets.</summary>
    private static void ChooseBanLength(string message, System.Action<int> onChosen,
                                        string reasonCode = "", System.Action<string>? onReasonPicked = null)
    {
        var popup = MenuUiHelpers.CreatePage(Loc.T("Persistent ban"), () => { });
        MenuUiHelpers.AddLabel(popup, message);
        // onReasonPicked is given only where a reason can be chosen.
        if (onReasonPicked != null)
            MenuUiHelpers.AddScrollViewButton(popup, ReasonLabels.RowCaption(reasonCode),
                () =>
                {
                    MenuUiHelpers.ClosePage(popup);
                    ChooseReason(reasonCode, onReasonPicked);
                });
        AddLengthRows(popup, onChosen);
        MenuUiHelpers.OpenPage(popup);
    }

    private static void AddLengthRows(Kit.KitPopupPage popup, System.Action<int> onChosen)
    {
        void row(string caption, int hours) =>
            MenuUiHelpers.AddScrollViewButton(popup, caption, () => { MenuUiHelpers.ClosePage(popup); onChosen(hours); });
        // 0 hours means permanent; this row always comes first.
        row(Loc.T("Permanently"), 0);
        foreach (var h in BanExpiryCore.OfferedHours)
        {
            // Only 24, 168 and 720 hours have captions; any other offered length is left out of
            // the list.
            var caption = h switch { 24 => Loc.T("For 1 day"), 168 => Loc.T("For 7 days"), 720 => Loc.T("For 30 days"), _ => null };
            if (caption != null) row(caption, h);
        }
    }

    /// <summary>@brief How long an issued grant may last: the host's one duration control. Same shape as @ref ChooseBanLength, without the reason row.</summary>
    internal static void ChooseAccessLength(string message, System.Action<int> onChosen)
    {
        var popup = MenuUiHelpers.CreatePage(Loc.T("How long?"), () => { });
        MenuUiHelpers.AddLabel(popup, message);
        AddLengthRows(popup, onChosen);
        MenuUiHelpers.OpenPage(popup);
    }

    /// <summary>@brief Host-side: schedules (or cancels, at 0) a grant's expiry and pushes the figure to its holders.</summary>
    internal static bool SetGrantLength(string token, int hours)
    {
        if (!LocalIsHost) return false;
        var f = PromotedTokenStore.Find(token);
        if (f == null) return false;
        // 0 hours cancels the expiry.
        GrantExpiry.Set(token, hours);
        // A grant with no Steam ID has no person to audit against.
        if (f.Value.SteamId.Length > 0)
            AuditEvents.ModeratorAccessLengthChanged(f.Value.Name.Length > 0 ? f.Value.Name : SteamName(f.Value.SteamId), f.Value.SteamId, hours);
        // Holders get the new length through the same caps message used for permission changes.
        foreach (var a in AuthorizedActors.ActorsHolding(token)) ModeratorSync.SendCapsTo(a, token);
        return true;
    }

    /// @brief Whether the host may put a selected history record on the ban list: host only, in a room, bans available, a well-formed Steam ID that is not a moderator, not protected, not in the room and not already banned.
    internal static bool CanBanFromHistory(string steamId)
    {
        if (!PhotonNetwork.InRoom || !LocalIsHost) return false;
        if (!Bans.IsAvailable) return false;
        if (!SteamIdText.IsWellFormed(steamId)) return false;
        // Moderators are never banned from here.
        if (GameActions.ModeratorPersistentBanRefusal(steamId) != null) return false;
        if (ProtectedPlayers.IsProtectedRecordId(steamId)) return false;
        // A player still in the room is removed from the member list instead.
        if (PlayerRegistry.Instance.CountLiveClaimants(steamId) > 0) return false;
        ulong sid;
        // The ID was already checked as well-formed, so the parse result is not tested.
        SteamIdText.TryParse(steamId, out sid);
        // Not when already banned.
        return !(Bans.IsBanned(sid, out var banned) && banned);
    }

    /// @brief Host-only: confirms first, then records the same on the ban list as the host's own Ban (persistent) and tells every moderator about it. The Steam ID is shown in the question so it can be checked.
    internal static void ConfirmBanFromHistory(string name, string steamId, System.Action onDone,
                                               string reasonCode = "")
    {
        if (!CanBanFromHistory(steamId)) return;
        if (TempBanAvailable)   // 0 stays permanent, and the Access tab can still lift any ban early
        {
            ChooseBanLength(Loc.T("How long should {0} stay banned?\n{1}\nThis Steam ID is what their game reported. Check it first.", name, steamId),
                hours => { if (BanFromHistory(name, steamId, hours, reasonCode)) onDone?.Invoke(); },
                reasonCode, picked => ConfirmBanFromHistory(name, steamId, onDone, picked));
            return;
        }
        MenuUiHelpers.ShowTwoOptionPopup(
            header: Loc.T("Persistent ban"),
            headerColor: ConfirmHeaderColor,
            body: Loc.T("Ban {0} permanently?\n{1}\nThis Steam ID is what their game reported. Check it first.", name, steamId),
            leftAction: () => { if (BanFromHistory(name, steamId, 0, reasonCode)) onDone?.Invoke(); },
            rightAction: null,
            leftLabel: Loc.T("Yes"), rightLabel: Loc.T("No"));
    }

    private static bool BanFromHistory(string name, string steamId, int hours, string reasonCode = "")
    {
        // Re-checked after the confirm: things may have changed since the button drew.
        if (!CanBanFromHistory(steamId))
        {
            Plugin.Logger.LogInfo($"Ban from History of {steamId} skipped - it can no longer be banned from there");
            NotificationCenter.EnqueueReply(Loc.T("Not banned: this record can no longer be banned from History"), ModStyle.SevInfo);
            return false;
        }
        var label = MenuUiHelpers.SanitizePlayerName(name, "Unknown");
        var reason = RemovalReasons.Normalize(reasonCode);
        // No actor to name, so the recorded entry is the whole effect of this ban.
        var outcome = GameActions.RecordPersistentBan(steamId, label, accessHours: hours, reasonCode: reason);
        if (outcome != PBanOutcome.Recorded)
        {
            NotificationCenter.EnqueueReply(Loc.T("Could not record the ban on {0}", label), ModStyle.SevRevoke);
            return false;
        }
        AuditEvents.PersistentBanFromHistory(label, steamId, outcome, hours, reason);
        // Moderators receive the full list only after a successful record.
        BanSync.SendListToAllModerators();
        return true;
    }
}
