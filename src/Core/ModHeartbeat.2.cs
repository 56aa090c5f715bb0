/*
 * Runs the mod's periodic work from one hidden component that survives scene loads: Init creates
 * it once, and Unity calls Update every frame, which runs each registered tick in a fixed order.
 * Each tick goes through TickSafe, which catches its exception and reports it through a throttle
 * keyed by the tick's display name, so one failing tick neither stops the rest nor floods the log.
 * The private voice driver is handled on its own: when it throws, the channel is torn down, closed
 * if this client is master, and cleared before the presence report runs. On quit, notes and recent
 * players are flushed with saveAnyway set.
 */
using System;
using Photon.Pun;
using ExitGames.Client.Photon;
using UnityEngine;
using SharePermissions.Net;
using SharePermissions.Net.Commands;
using SharePermissions.Patches;
using SharePermissions.Players;
using SharePermissions.UI;
using SharePermissions.Voice;

namespace SharePermissions.Core
{
    internal sealed class ModHeartbeat : MonoBehaviour
    {
        /// <summary>
        /// Set once by Init and never cleared; it keeps Init from adding a second component, which
        /// would run every tick twice per frame.
        /// </summary>
        private static ModHeartbeat instance;
        private const float TickFailureLogWindowSeconds = 30f;
        /// <summary>
        /// One throttle serves every tick and is keyed by the name given to TickSafe, so two ticks
        /// sharing a name would also share one log window.
        /// </summary>
        private static readonly LogThrottle<string> tickFailures =
            new LogThrottle<string>(TickFailureLogWindowSeconds);

        /// <summary>
        /// The delegates are built once here, so Update hands over the same Action objects every
        /// frame instead of converting each method group on every call.
        /// </summary>
        private static readonly Action TickLanguageDetect = LanguageDetect.RunOnce;
        private static readonly Action TickLobbyReturn = GameActions.TickPendingLobbyReturn;
        private static readonly Action TickJoinAnnouncer = JoinAnnouncer.Tick;
        private static readonly Action TickProtectedActors = ProtectedSync.Tick;
        private static readonly Action TickCallableActors = CallableSync.Tick;
        private static readonly Action TickPendingRotate = PrivateVoiceSync.TickPendingRotate;
        private static readonly Action TickVoice1on1 = Voice1on1Sync.Tick;
        private static readonly Action TickChannelSfx = ModSfx.NoteChannelState;
        private static readonly Action TickVoice1on1LocalView = TickVoice1on1Local;
        private static readonly Action TickHangUpKey = HangUpKey.Tick;
        /// <summary>
        /// The lambda reads PrivateVoiceDriver.State when it runs, so the report sees the state
        /// left by the driver's Tick earlier in the same frame.
        /// </summary>
        private static readonly Action TickPresenceReport = () =>
            PrivateVoicePresenceReporter.Report(PrivateVoiceDriver.State);
        private static readonly Action TickHostCaps = HostCapsSync.Tick;
        private static readonly Action TickHeadStyles = HeadStyleSync.Tick;
        private static readonly Action TickRemovedNotice = RemovedNoticeCommand.Tick;
        private static readonly Action TickOwnHead = OwnHeadReporter.Tick;
        private static readonly Action TickOwnColor = OwnColorReporter.Tick;
        private static readonly Action TickNameColors = NameColorSync.Tick;
        private static readonly Action TickOwnAvatar = OwnAvatarReporter.Tick;
        private static readonly Action TickHostOwnLook = HeadStyles.TickHostOwnLook;
        private static readonly Action TickMemberPresence = MemberPresence.Tick;
        private static readonly Action TickNotesSave = NotesStore.FlushPendingSave;
        private static readonly Action TickRecentPlayers = RecentPlayers.Tick;
        private static readonly Action TickTokenFiles = Plugin.PollTokenFiles;
        private static readonly Action TickAdminMenuRelay = RamRateLimit.Tick;
        private static readonly Action TickPresenceBroadcast = PrivateVoiceSync.TickPresenceBroadcast;
        private static readonly Action TickBanExpiry = BanExpiryStore.Tick;
        private static readonly Action TickGrantExpiry = GrantExpiry.Tick;
        private static readonly Action TickHostHijack = HostHijackGuard.Tick;
        private static readonly Action TickSteamIdCheck = SteamIdCheck.Tick;
        private static readonly Action TickVoiceGuard = VoiceGuardPatch.Tick;
        private static readonly Action TickLobbyAccess = LobbyAccess.Tick;
        private static readonly Action TickBanGate = BanGate.Tick;
        private static readonly Action TickBans = Bans.Tick;
        private static readonly Action TickModMenuKey = ModMenuKey.Tick;
        private static readonly Action TickReviveHealKey = ReviveHealKey.Tick;
        private static readonly Action TickLateJoinPlus = LateJoinPlusBridge.Tick;
        private static readonly Action TickLimitWarning = WarnLimitNear;

        private bool languageDetectDone;

        private static void WarnLimitNear()
        {
            if (!Voice1on1Local.TakeLimitWarning(
                    PrivateVoiceChannel.LocalActive, PrivateVoiceChannel.LimitEndsAt,
                    PrivateVoiceChannel.Epoch, Time.realtimeSinceStartup))
                return;
            NotificationCenter.EnqueueReply(Loc.T("1-on-1 ends in 30 s"), ModStyle.SevRevoke);
        }

        /// <summary>The local side of a 1-on-1: reports an invite that lapsed unanswered
        /// and a request the host never answered.</summary>
        private static void TickVoice1on1Local()
        {
            // Sending counts as failed when the command channel can't send or Photon's message
            // queue is paused; Voice1on1Local.Tick uses this with the clock to decide whether our
            // request lapsed, and fills in who for the message.
            bool sendFailed = !CommandSender.CanSend || !PhotonNetwork.IsMessageQueueRunning;
            bool lapsed = Voice1on1Local.Tick(Time.realtimeSinceStartup, sendFailed, out string who);
            // Checked on every call, whatever lapsed says, so a missed incoming invite is reported
            // even when none of our own requests lapsed.
            if (Voice1on1Local.TakeMissedInvite(out int fromActor, out string seenName))
            {
                Plugin.Logger.LogInfo($"1-on-1 invite from actor {fromActor} lapsed unanswered");
                // An empty stored name falls back to the actor's nickname as it is at this moment.
                string name = seenName.Length > 0 ? seenName : ModerationActions.ActorNickname(fromActor);
                NotificationCenter.EnqueueReply(Loc.T("Missed 1-on-1 call from {0}", name), ModStyle.SevInfo);
            }
            if (!lapsed) return;
            Plugin.Logger.LogInfo("1-on-1: the wait lapsed with no word from the host");
            NotificationCenter.EnqueueReply(
                Loc.T("The host did not answer your request to {0}.", who), ModStyle.SevInfo);
        }

        // A tick that throws every frame would fill the log with the same stack.
        // Each tick's failures are logged once per 30 seconds, with the suppressed
        // count. Every tick is wrapped, so one bad tick does not stop the others.
        private static void TickSafe(string name, Action tick)
        {
            // Every exception is caught, so Update carries on with the next tick.
            try { tick(); }
            catch (Exception e) { ReportTickFailure(name, e); }
        }

        private static void ReportTickFailure(string name, Exception ex)
        {
            // Returns false while this name is still inside its window; when it returns true,
            // suppressed holds the count of failures that were not logged since the last entry.
            if (!tickFailures.TryTake(name, Time.realtimeSinceStartup, out int suppressed))
                return;
            // For example, with 12 suppressed the line ends " (12 more failures in the last 30 s
            // not logged)"; with 0 nothing is added.
            string extra = suppressed > 0
                ? $" ({suppressed} more failures in the last {TickFailureLogWindowSeconds:0} s not logged)"
                : "";
            Plugin.Logger.LogError($"{name} tick failed: {ex}{extra}");
        }

        internal static void Init()
        {
            if (instance != null) return;
            // HideAndDontSave keeps the object out of the hierarchy and out of scene saves, and
            // DontDestroyOnLoad keeps its Update running across scene changes.
            var go = new GameObject("SharePermissionsHeartbeat") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            instance = go.AddComponent<ModHeartbeat>();
        }

        private void Update()
        {
            // Language detection runs once, on the first tick.
            if (!languageDetectDone)
            {
                // The flag is set before the call, so a detection that throws is not tried again
                // on every frame.
                languageDetectDone = true;
                TickSafe("language detect", TickLanguageDetect);
            }
            // Ticks run in this written order within a frame, so each tick sees whatever the ticks
            // above it changed earlier in the same frame.
            TickSafe("lobby return", TickLobbyReturn);
            TickSafe("join announcer", TickJoinAnnouncer);
            TickSafe("protected actors", TickProtectedActors);
            TickSafe("callable actors", TickCallableActors);
            TickSafe("member presence", TickMemberPresence);
            TickSafe("host takeover guard", TickHostHijack);
            TickSafe("Steam ID check", TickSteamIdCheck);
            TickSafe("voice guard", TickVoiceGuard);
            TickSafe("who can join", TickLobbyAccess);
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
            TickSafe("1-on-1 limit warning", TickLimitWarning);
            TickSafe("host caps", TickHostCaps);
            TickSafe("head styles", TickHeadStyles);
            TickSafe("own head", TickOwnHead);
            TickSafe("name colors", TickNameColors);
            TickSafe("own color", TickOwnColor);
            TickSafe("own avatar", TickOwnAvatar);
            TickSafe("host own look", TickHostOwnLook);
            TickSafe("removal notice", TickRemovedNotice);
            // The voice driver is wrapped on its own: one exception here must
            // not skip the presence report that follows it.
            try
            {
                PrivateVoiceDriver.Tick();
            }
            catch (Exception ex)
            {
                // This name differs from the teardown and close names, so each of the three
                // failures gets its own log window.
                ReportTickFailure("private voice driver (tearing down)", ex);
                // Each cleanup step has its own try, so a failed teardown still lets the close and
                // the clear run.
                try { PrivateVoiceDriver.TearDown("tick failure"); }
                catch (Exception teardown) { ReportTickFailure("private voice teardown", teardown); }
                try
                {
                    // Only the master client closes the channel through PrivateVoiceSync; other
                    // clients only clear their local channel state below.
                    if (SemiFunc.IsMasterClient() && PrivateVoiceChannel.Active)
                        PrivateVoiceSync.Close();
                }
                catch (Exception close) { ReportTickFailure("private voice close", close); }
                // Runs after the teardown and close attempts, whether they succeeded or not, so
                // the presence report below starts from a cleared channel.
                PrivateVoiceChannel.Clear();
            }
            TickSafe("presence report", TickPresenceReport);
        }

        /// <summary>Saves pending notes and recent players when the game shuts down.</summary>
        private void OnApplicationQuit()
        {
            // Each save has its own try, so a failed notes save does not keep recent players from
            // being saved.
            try { NotesStore.FlushPendingSave(saveAnyway: true); }
            catch (Exception e) { Plugin.Logger.LogError($"Notes save on quit failed: {e}"); }
            try { RecentPlayers.Flush(saveAnyway: true); }
            catch (Exception e) { Plugin.Logger.LogError($"Recent players save on quit failed: {e}"); }
        }
    }
}
