/*
 * Returns the process to a no-lobby state with one Reset call that clears static stores across
 * networking, players, voice, moderation and UI. The reason is used only in the first log line.
 * Five steps sit in try/catch, so a failure there is logged and the reset goes on; an exception
 * from any other call ends Reset early and skips every call after it.
 */
using System;
using SharePermissions.Net;
using SharePermissions.Net.Commands;
using SharePermissions.Patches;
using SharePermissions.Players;
using SharePermissions.Voice;
using SharePermissions.UI;

namespace SharePermissions.Core;

// Drops all per-lobby state except persistent local settings and set-once resource caches.
internal static class SessionState
{
    /// <summary>
    /// Notes and recent players are handled before any registry or moderator store is cleared.
    /// </summary>
    internal static void Reset(string reason)
    {
        Plugin.Logger.LogInfo($"Resetting session state ({reason})");

        // Flush the note cache before any lobby state is wiped.
        try { NotesStore.FlushPendingSave(true); }
        catch (Exception ex) { Plugin.Logger.LogError($"Notes save failed during session reset: {ex}"); }

        // Its failure is logged as a save error and does not stop the reset.
        try { RecentPlayers.ResetRoom(); }
        catch (Exception ex) { Plugin.Logger.LogError($"Recent players save failed during session reset: {ex}"); }

        // From here on, calls are not guarded, so their order decides which stores stay uncleared
        // if one of them throws.
        Moderators.Instance.Clear();
        AuthorizedActors.Clear();
        SessionGrants.Clear();
        HandoverExemptActors.Clear();
        HostHandover.Reset();
        BanListStore.Clear();
        LocalCaps.Reset();
        ModUsers.Instance.Clear();
        HostCapabilities.Reset();

        // Guarded like the note flush; a failure leaves lobby scope as it was and the reset
        // continues.
        try { LobbyScope.Clear(); }
        catch (Exception ex) { Plugin.Logger.LogError($"Lobby scope clear failed during session reset: {ex}"); }

        LobbyOwner.Reset();
        NameColors.Clear();
        HeadStyles.Clear();
        SharePermissions.Net.HeadStyleSync.Reset();
        OwnHeadReporter.Reset();
        NameColorSync.Reset();
        OwnColorReporter.Reset();
        OwnAvatarReporter.Reset();
        SharePermissions.UI.LoadingWidgetHeadView.Reset();
        // Guarded, so a failure here still lets ProtectedSync and the capability lists below be
        // reset.
        try { ProtectedActors.Clear(); }
        catch (Exception ex) { Plugin.Logger.LogError($"ProtectedActors.Clear failed during session reset: {ex}"); }
        SharePermissions.Net.ProtectedSync.Reset();
        SharePermissions.Players.CallCapableActors.Clear();
        SharePermissions.Players.VoiceHoldCapableActors.Clear();
        SharePermissions.Players.HandoverCapableActors.Clear();
        SharePermissions.Net.CallableSync.Reset();
        AdminMenuRepairs.ResetSession();
        PlayerRegistry.Instance.Clear();
        MemberPresence.Clear();
        RpcFloodMonitor.Instance.Clear();
        ModHelloCommand.ResetRateLimit();
        PresentTokenCommand.ResetRateLimit();
        PresentTokenCommand.ResetStandInRefusalLog();
        ClientTokenStore.ResetRoom();
        TokenChallenges.Clear();
        CommandReceiver.ResetRejectionLog();
        VoiceChatPatch.ClearActorMap();
        VoiceHoldList.Clear();
        OwnMicLevels.Clear();
        // Aborts a start countdown on this machine only.
        StartCountdown.AbortLocal();
        FloodKeepAlive.Reset();
        AuditLog.Clear();
        AuditSyncCommand.ResetLimits();
        NotesSync.ResetSession();
        NotesSyncCommand.ResetLimits();
        NotesUploadCommand.ResetLimits();
        NoteDeleteCommand.ResetLimits();
        NoteTombstoneCommand.ResetLimits();
        BanListRequestCommand.ResetRateLimit();
        BansPanelController.ResetSendCooldown();
        BanListSyncCommand.ResetLimits();
        KickGhostPlayerCommand.ResetLimits();
        KickRefusals.ResetLimits();
        OwnHeadCommand.ResetLimits();
        OwnColorCommand.ResetLimits();
        OwnAvatarCommand.ResetLimits();
        RpcFloodPatch.ResetLimits();
        HostHijackGuard.Reset();
        VoiceGuardPatch.Reset();
        SteamIdCheck.Reset();
        LobbyAccess.Reset();
        BanGate.Reset();
        BanLiftCommand.ResetRateLimit();
        BanAbsentCommand.ResetRateLimit();
        RunControlCooldown.Reset();
        ShopTruckScreenPatch.Reset();
        ReviveGrabbedCommand.ResetLimits();
        PunishSpectatedCommand.ResetLimits();
        BanishPlayerCommand.ResetLimits();
        VoiceHoldCommand.ResetLimits();
        VoiceHolds.Reset();
        VoiceHoldToasts.Reset();
        VoiceHoldRow.Reset();
        MenuTeleport.Reset();
        Banish.Reset();
        BanishVoice.Reset();
        PunishKey.Reset();
        SpectateStartCommand.ResetLimits();
        SpectateVoice.Reset();
        ModSpectate.Reset();
        SpectateProtection.Reset();
        SpectateBodies.ResetRoom();
        SpectateDeadChat.ResetRoom();
        PlayerStatsCore.Reset();
        PlayerStatsPatch.ResetLevel();
        GriefAlertCore.Reset();
        GriefAlerts.Reset();
        RamRateLimit.Reset();
        PrivateVoiceSync.ResetPresenceLimit();
        VoiceVolumes.Clear();
        PrivateVoiceChannel.Clear();

        // The driver is torn down before PrivateVoiceSync and the other voice sync state are
        // reset, and the reason string is passed on for its own use.
        try { PrivateVoiceDriver.TearDown("session reset"); }
        catch (Exception ex) { Plugin.Logger.LogError($"Private voice teardown failed during session reset: {ex}"); }

        PrivateVoiceSync.Reset();
        Voice1on1Sync.Reset();
        HostCapsSync.Reset();
        ModSfx.Reset();
        PrivateVoicePresenceReporter.Reset();
        ModerationActions.ClearSessionCache();
        ModPanel.ResetLastTabs();
        // A plain field write, so a lobby return pending from the previous lobby does not carry
        // into the next one.
        GameActions.PendingLobbyReturn = false;
        JoinAnnouncer.Clear();
        NotificationCenter.ResetSession();
        NotesJoinToast.Reset();
    }
}
