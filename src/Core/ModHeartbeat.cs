/*
 * Creates one hidden heartbeat object and runs the mod's per-frame chores from its Update. Init
 * creates the object once. On every frame after that, Update calls a fixed, ordered list of static
 * tick delegates. Each delegate goes through TickSafe, so a throw is logged and the later ticks
 * still run. Those log lines are limited per tick name by the shared tickFailures throttle. The
 * private voice driver is ticked on its own with a teardown path, and the presence report follows
 * it. When the application quits, pending notes and recent-player writes are flushed.
 */
using SharePermissions.Net;
using SharePermissions.Net.Commands;
using SharePermissions.Patches;
using SharePermissions.Players;
using SharePermissions.UI;
using SharePermissions.Voice;
using UnityEngine;

namespace SharePermissions.Core;

/// <summary>Drives per-frame mod chores off MonoBehaviour.Update.</summary>
internal sealed class ModHeartbeat : MonoBehaviour
{
    /// <summary>
    /// The one hosting component, also used to stop Init from building a second heartbeat object
    /// and so running every tick twice per frame.
    /// </summary>
    private static ModHeartbeat instance;

    /// <summary>How long to wait between a repeated failure's log lines once one has printed.</summary>
    private const float TickFailureLogWindowSeconds = 30f;

    /// <summary>The tick names seen to throw, so one that throws every frame cannot flood the log; the
    /// period restarts per name, keyed against Time.realtimeSinceStartup.</summary>
    private static readonly LogThrottle<string> tickFailures = new(TickFailureLogWindowSeconds);

    /// <summary>
    /// Needs to be called once before any tick runs. While the component exists, later calls return
    /// at once.
    /// </summary>
    internal static void Init()
    {
        // A destroyed component compares equal to null under Unity's overloaded equality, so a
        // heartbeat destroyed from outside would be recreated here.
        if (instance != null)
            return;
        // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes.
        GameObject go = new("SharePermissionsHeartbeat") { hideFlags = HideFlags.HideAndDontSave };
        // The object survives scene loads, so the ticks keep running across level changes.
        DontDestroyOnLoad(go);
        instance = go.AddComponent<ModHeartbeat>();
    }

    /// <summary>
    /// The only per-instance state; only Update sets it, and it is never cleared afterwards.
    /// </summary>
    private bool languageDetectDone;

    /// <summary>
    /// Each tick is turned into a delegate once, when the type loads. Update then passes these
    /// stored delegates instead of converting a method group at every call.
    /// </summary>
    static readonly System.Action TickLanguageDetect = LanguageDetect.RunOnce;
    static readonly System.Action TickLobbyReturn = GameActions.TickPendingLobbyReturn;
    static readonly System.Action TickJoinAnnouncer = JoinAnnouncer.Tick;
    static readonly System.Action TickProtectedActors = ProtectedSync.Tick;
    static readonly System.Action TickCallableActors = CallableSync.Tick;
    static readonly System.Action TickPendingRotate = PrivateVoiceSync.TickPendingRotate;
    static readonly System.Action TickVoice1on1 = Voice1on1Sync.Tick;
    static readonly System.Action TickChannelSfx = ModSfx.NoteChannelState;
    static readonly System.Action TickVoice1on1LocalView = TickVoice1on1Local;
    static readonly System.Action TickHangUpKey = HangUpKey.Tick;
    /// <summary>
    /// The lambda reads PrivateVoiceDriver.State each time it runs, not once when the field is
    /// created.
    /// </summary>
    static readonly System.Action TickPresenceReport = () => PrivateVoicePresenceReporter.Report(PrivateVoiceDriver.State);
    static readonly System.Action TickHostCaps = HostCapsSync.Tick;
    static readonly System.Action TickHeadStyles = HeadStyleSync.Tick;
    static readonly System.Action TickRemovedNotice = RemovedNoticeCommand.Tick;
    static readonly System.Action TickOwnHead = OwnHeadReporter.Tick;
    static readonly System.Action TickOwnColor = OwnColorReporter.Tick;
    static readonly System.Action TickNameColors = NameColorSync.Tick;
    static readonly System.Action TickOwnAvatar = OwnAvatarReporter.Tick;
    static readonly System.Action TickHostOwnLook = HeadStyles.TickHostOwnLook;
    static readonly System.Action TickMemberPresence = MemberPresence.Tick;
    static readonly System.Action TickNotesSave = NotesStore.FlushPendingSave;
    static readonly System.Action TickRecentPlayers = RecentPlayers.Tick;
    static readonly System.Action TickTokenFiles = Plugin.PollTokenFiles;
    static readonly System.Action TickAdminMenuRelay = RamRateLimit.Tick;
    static readonly System.Action TickPresenceBroadcast = PrivateVoiceSync.TickPresenceBroadcast;
    static readonly System.Action TickBanExpiry = BanExpiryStore.Tick;
    static readonly System.Action TickGrantExpiry = GrantExpiry.Tick;
    static readonly System.Action TickSessionGrants = ModerationActions.TickSessionGrants;
    static readonly System.Action TickHostHandover = HostHandover.Tick;
    static readonly System.Action TickHostHijack = HostHijackGuard.Tick;
    static readonly System.Action TickSteamIdCheck = SteamIdCheck.Tick;
    static readonly System.Action TickVoiceGuard = VoiceGuardPatch.Tick;
    static readonly System.Action TickLobbyAccess = LobbyAccess.Tick;
    static readonly System.Action TickBanGate = BanGate.Tick;
    static readonly System.Action TickBans = Bans.Tick;
    static readonly System.Action TickModMenuKey = ModMenuKey.Tick;
    static readonly System.Action TickWinterLook = WinterDecor.Tick;
    static readonly System.Action TickReviveHealKey = ReviveHealKey.Tick;
    static readonly System.Action TickGriefAlerts = GriefAlerts.Tick;
    static readonly System.Action TickGriefWatchKey = GriefWatchKey.Tick;
    static readonly System.Action TickSpectate = ModSpectate.Tick;
    static readonly System.Action TickSpectateProtection = SpectateProtection.Tick;
    static readonly System.Action TickSpectateHistory = SpectateStartCommand.TickHistory;
    static readonly System.Action TickSpectateDeadChat = SpectateDeadChat.Tick;
    static readonly System.Action TickSpectateBodies = SpectateBodies.Tick;
    static readonly System.Action TickBanish = Banish.Tick;
    static readonly System.Action TickMenuTeleport = MenuTeleport.Tick;
    static readonly System.Action TickBanishVoice = BanishVoice.Tick;
    static readonly System.Action TickVoiceHolds = VoiceHolds.Tick;
    static readonly System.Action TickStatsLevel = PlayerStatsPatch.TickLevel;
    static readonly System.Action TickLateJoinPlus = LateJoinPlusBridge.Tick;
    static readonly System.Action TickLimitWarning = WarnLimitNear;
    /// <summary>
    /// Does nothing unless TakeLimitWarning returns true for the channel's active flag, limit end,
    /// epoch and the current real time.
    /// </summary>
    static void WarnLimitNear()
    {
        if (!Voice1on1Local.TakeLimitWarning(
                PrivateVoiceChannel.LocalActive, PrivateVoiceChannel.LimitEndsAt,
                PrivateVoiceChannel.Epoch, Time.realtimeSinceStartup))
            return;
        // Only the wording depends on scope: a group channel gets the call message, and any other
        // scope gets the 1-on-1 message.
        bool group = PrivateVoiceChannel.Scope == PrivateVoiceScope.Group;
        NotificationCenter.EnqueueReply(
            group ? Loc.T("Call ends in 30 s") : Loc.T("1-on-1 ends in 30 s"),
            UI.ModStyle.SevRevoke);
    }

    /// <summary>
    /// Gets the local 1-on-1 state from Voice1on1Local and turns what it reports into log lines and
    /// notices.
    /// </summary>
    static void TickVoice1on1Local()
    {
        // Pending requests are abandoned while commands cannot be sent or Photon's message queue
        // is paused.
        bool abandon = !CommandSender.CanSend || !Photon.Pun.PhotonNetwork.IsMessageQueueRunning;
        bool showNoAnswer = Voice1on1Local.Tick(Time.realtimeSinceStartup, abandon, out string peerName);
        // The missed-invite check runs every frame, whether or not a no-answer notice is due.
        if (Voice1on1Local.TakeMissedInvite(out int caller, out string callerName))
        {
            Plugin.Logger.LogInfo($"1-on-1 invite from actor {caller} lapsed unanswered");
            // An empty caller name falls back to the actor's nickname lookup.
            string from = callerName.Length > 0 ? callerName : ModerationActions.ActorNickname(caller);
            NotificationCenter.EnqueueReply(
                Loc.T("Missed 1-on-1 call from {0}", from), UI.ModStyle.SevInfo);
        }
        // The no-answer notice is posted only on a frame where Voice1on1Local.Tick returned true.
        if (!showNoAnswer)
            return;
        Plugin.Logger.LogInfo("1-on-1: the wait lapsed with no word from the host");
        NotificationCenter.EnqueueReply(
            Loc.T("The host did not answer your request to {0}.", peerName), UI.ModStyle.SevInfo);
    }

    /// <summary>Runs one tick, keeping it running when it throws (Update errors are logged but repeat
    /// every frame). Each site is wrapped rather than the final Update body, so a throw names its tick.</summary>
    private static void TickSafe(string name, System.Action tick)
    {
        try
        {
            tick();
        }
        catch (System.Exception ex)
        {
            // The exception is not rethrown, so Update goes on with the next tick in the same
            // frame.
            ReportTickFailure(name, ex);
        }
    }

    /// <summary>Logs a tick failure, at most one line for a given tick per period. When lines were
    /// suppressed before this one, the count and period are appended.</summary>
    private static void ReportTickFailure(string name, System.Exception ex)
    {
        // Throttle only the log: the failing tick still runs every frame.
        if (!tickFailures.TryTake(name, Time.realtimeSinceStartup, out int suppressed))
            return;
        // For example, with suppressed = 4 the line ends " (4 more failures in the last 30 s not
        // logged)". The :0 format prints the 30f window without decimals.
        string suffix = suppressed > 0
            ? $" ({suppressed} more failures in the last {TickFailureLogWindowSeconds:0} s not logged)"
            : "";
        Plugin.Logger.LogError($"{name} tick failed: {ex}{suffix}");
    }

    /// <summary>
    /// Ticks run one after another in the order below. A tick therefore sees whatever state earlier
    /// ticks left in the same frame.
    /// </summary>
    private void Update()
    {
        // Detect the language once, on the first frame: by then the game's own menu has loaded, so
        // the game language is known.
        if (!languageDetectDone)
        {
            // The flag is set before the call, so a detect that throws is logged once and not
            // tried again every frame.
            languageDetectDone = true;
            TickSafe("language detect", TickLanguageDetect);
        }

        // Every tick in this list shares the same wrapper, so a fault in one only costs that
        // tick's own work for this frame.
        TickSafe("lobby return", TickLobbyReturn);
        TickSafe("join announcer", TickJoinAnnouncer);
        TickSafe("protected actors", TickProtectedActors);
        TickSafe("callable actors", TickCallableActors);
        TickSafe("member presence", TickMemberPresence);
        TickSafe("host takeover guard", TickHostHijack);
        TickSafe("Steam ID check", TickSteamIdCheck);
        TickSafe("voice guard", TickVoiceGuard);
        TickSafe("who can join", TickLobbyAccess);
        TickSafe("session grants", TickSessionGrants);
        TickSafe("host hand-over", TickHostHandover);
        TickSafe("ban list gate", TickBanGate);
        TickSafe("LateJoinPlus trim", TickLateJoinPlus);
        TickSafe("notes save", TickNotesSave);
        TickSafe("recent players", TickRecentPlayers);
        TickSafe("token files", TickTokenFiles);
        TickSafe("admin menu relay", TickAdminMenuRelay);
        TickSafe("presence broadcast", TickPresenceBroadcast);
        TickSafe("ban expiry", TickBanExpiry);
        TickSafe("ban lists", TickBans);
        TickSafe("grant expiry", TickGrantExpiry);
        TickSafe("private channel re-key", TickPendingRotate);
        TickSafe("1-on-1 invites", TickVoice1on1);
        TickSafe("channel sounds", TickChannelSfx);
        TickSafe("1-on-1 local view", TickVoice1on1LocalView);
        TickSafe("hang-up key", TickHangUpKey);
        TickSafe("mod menu key", TickModMenuKey);
        TickSafe("revive & heal key", TickReviveHealKey);
        TickSafe("winter look", TickWinterLook);
        TickSafe("grief alerts", TickGriefAlerts);
        TickSafe("grief watch key", TickGriefWatchKey);
        TickSafe("spectate", TickSpectate);
        TickSafe("spectate protection", TickSpectateProtection);
        TickSafe("spectate history", TickSpectateHistory);
        TickSafe("spectate dead chat", TickSpectateDeadChat);
        TickSafe("spectate bodies", TickSpectateBodies);
        TickSafe("banish", TickBanish);
        TickSafe("admin menu teleport", TickMenuTeleport);
        TickSafe("banish voice", TickBanishVoice);
        TickSafe("voice holds", TickVoiceHolds);
        TickSafe("stats level", TickStatsLevel);
        TickSafe("1-on-1 limit warning", TickLimitWarning);
        TickSafe("host caps", TickHostCaps);
        TickSafe("head styles", TickHeadStyles);
        TickSafe("own head", TickOwnHead);
        TickSafe("name colors", TickNameColors);
        TickSafe("own color", TickOwnColor);
        TickSafe("own avatar", TickOwnAvatar);
        TickSafe("host own look", TickHostOwnLook);
        TickSafe("removal notice", TickRemovedNotice);

        // A driver tick that throws tears the private voice down, so a half-finished state does not
        // linger; each step of that teardown is contained on its own.
        try
        {
            // This call is not wrapped in TickSafe, because a failure here has to trigger the
            // teardown below rather than only a log line.
            PrivateVoiceDriver.Tick();
        }
        catch (System.Exception ex)
        {
            // The name marks in the log that a teardown followed this failure.
            ReportTickFailure("private voice driver (tearing down)", ex);
            // Teardown is attempted first. If it throws, that is logged under its own name and the
            // close step still runs.
            try { PrivateVoiceDriver.TearDown("tick failure"); }
            catch (System.Exception teardownEx) { ReportTickFailure("private voice teardown", teardownEx); }
            // Close the group voice a wedged-open driver left running, or every remaining member is
            // stranded behind the stale room.
            try
            {
                // The group voice is closed only from the master client, and only while the
                // channel still reports itself active.
                if (SemiFunc.IsMasterClient() && PrivateVoiceChannel.Active)
                    PrivateVoiceSync.Close();
            }
            catch (System.Exception closeEx) { ReportTickFailure("private voice close", closeEx); }
            // The local channel state is cleared after the teardown and close steps, whatever
            // their outcome, so the next frame starts from an empty channel.
            PrivateVoiceChannel.Clear();
        }

        // After the driver, so the report describes the channel as this frame left it.
        TickSafe("presence report", TickPresenceReport);
    }

    /// <summary>
    /// Each flush has its own try, so a failed notes write does not stop the recent-players write.
    /// immediate: true asks both for the write now instead of a deferred one.
    /// </summary>
    private void OnApplicationQuit()
    {
        // Put any pending notes write on disk before the process ends.
        try { NotesStore.FlushPendingSave(immediate: true); }
        catch (System.Exception ex) { Plugin.Logger.LogError($"Notes save on quit failed: {ex}"); }

        // The per-frame flush may still owe its coalesced write; push it now.
        try { RecentPlayers.Flush(immediate: true); }
        catch (System.Exception ex) { Plugin.Logger.LogError($"Recent players save on quit failed: {ex}"); }
    }
}
