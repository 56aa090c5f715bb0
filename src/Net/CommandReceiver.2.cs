/*
 * Receives every event raised with code 184, the code CommandSender uses, and parses it into a
 * command envelope. It looks up the named handler in a static table and runs it only after a chain
 * of gates: direction, minimum argument count, and, on the host, a valid bound SteamID, actor
 * authorization and moderator capabilities. The same instance is a Photon callback target and also
 * reacts to room membership. Joins trigger the host-side gates and a greeting to the host, leaves
 * purge the actor from many per-actor caches, and a master switch tears down everything the old
 * host supplied. Rejection warnings are throttled per sender actor and written only on the side a
 * command targets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using UnityEngine;
using SharePermissions.Core;
using SharePermissions.Net.Commands;
using SharePermissions.Patches;
using SharePermissions.Players;
using SharePermissions.UI;

namespace SharePermissions.Net;

/// <summary>
/// Built once through Init. Its constructor registers it with PhotonNetwork, so OnEvent and the
/// room callbacks below fire on this instance.
/// </summary>
internal sealed class CommandReceiver : IOnEventCallback, IInRoomCallbacks
{
    /// <summary>
    /// Runs once, from the static initializer of Handlers. Dictionary.Add throws on a duplicate
    /// key, so two handlers sharing a Name would make the type initializer fail and leave the whole
    /// class unusable; every handler's Name must be unique.
    /// </summary>
    private static Dictionary<string, ICommandHandler> BuildHandlers()
    {
        ICommandHandler[] all = new ICommandHandler[]
        {
            new KickPlayerCommand(),
            new KickGhostPlayerCommand(),
            new InitModeratorAckCommand(),
            new RemoveModeratorAckCommand(),
            new StartGameCommand(),
            new BackToLobbyCommand(),
            new StartCountdownCommand(),
            new CancelCountdownCommand(),
            new CancelCountdownRequestCommand(),
            new ModHelloCommand(),
            new GrantTokenCommand(),
            new PresentTokenCommand(),
            new TokenChallengeCommand(),
            new ProveTokenCommand(),
            new ModUserAckCommand(),
            new HostCapsAckCommand(),
            new ModeratorCapsAckCommand(),
            new NameColorsAckCommand(),
            new HeadStylesAckCommand(),
            new OwnHeadCommand(),
            new OwnColorCommand(),
            new OwnAvatarCommand(),
            new AuditSyncCommand(),
            new RamSettingsCommand(),
            new RamActionCommand(),
            new NotesSyncCommand(),
            new NotesUploadCommand(),
            new NoteDeleteCommand(),
            new NoteTombstoneCommand(),
            new PrivateVoiceAckCommand(),
            new PrivateVoicePresenceCommand(),
            new BanListRequestCommand(),
            new BanListSyncCommand(),
            new BanLiftCommand(),
            new Voice1on1RequestCommand(),
            new Voice1on1ReplyCommand(),
            new Voice1on1CancelCommand(),
            new Voice1on1InviteCommand(),
            new Voice1on1StatusCommand(),
            new Voice1on1WaitCommand(),
            new ProtectedActorsCommand(),
            new CallableActorsCommand(),
            new ModRequestRefusedCommand(),
            new RemovedNoticeCommand(),
            new ReviveGrabbedCommand(),
            new ReviveGrabbedResultCommand(),
        };

        Dictionary<string, ICommandHandler> map = new Dictionary<string, ICommandHandler>();
        foreach (ICommandHandler c in all)
        {
            map.Add(c.Name, c);
        }
        return map;
    }

    /// <summary>
    /// Command name to handler; the lookup is case-sensitive and exact, so the sender must use the
    /// same string as the handler's Name.
    /// </summary>
    private static readonly Dictionary<string, ICommandHandler> Handlers = BuildHandlers();
    private const float RejectionLogWindowSeconds = 5f;
    /// <summary>
    /// Keyed by sender actor number. MayLogRejected asks it whether a warning may be written now
    /// and how many were held back, and LogRejected appends that count.
    /// </summary>
    private static readonly LogThrottle<int> rejectionLog = new LogThrottle<int>(RejectionLogWindowSeconds);

    internal static void ResetRejectionLog()
    {
        // Drops the throttle state of every actor at once.
        CommandReceiver.rejectionLog.Clear();
    }

    internal static void ForgetActor(int actor)
    {
        // Called from OnPlayerLeftRoom so a departed actor's throttle entry does not stay behind.
        CommandReceiver.rejectionLog.Forget(actor);
    }

    private static bool MayLogRejected(int actor, out int suppressed)
    {
        // Uses realtimeSinceStartup, which Unity does not scale with timeScale, so pausing or
        // slowing the game does not stretch the window.
        return CommandReceiver.rejectionLog.TryTake(actor, Time.realtimeSinceStartup, out suppressed);
    }

    private static void LogRejected(string line, int suppressed)
    {
        // With suppressed = 3 the line ends in "(+3 more from this actor in the last 5 s not
        // logged)"; with 0 the line is logged unchanged.
        Plugin.Logger.LogWarning(suppressed > 0
            ? $"{line} (+{suppressed} more from this actor in the last {RejectionLogWindowSeconds:0} s not logged)"
            : line);
    }

    internal static string LogName(string? name)
    {
        // Player names come from the network, so they are passed through the shared sanitizer
        // before any log line; "<unnamed>" is its fallback.
        return MenuUiHelpers.SanitizePlayerName(name, "<unnamed>");
    }

    internal static CommandReceiver? Instance { get; private set; }

    private CommandReceiver()
    {
        PhotonNetwork.AddCallbackTarget(this);
    }

    internal static void Init()
    {
        // Only the first call creates and registers the receiver, but AuditSync.Init runs on every
        // call.
        if (Instance == null)
        {
            Instance = new CommandReceiver();
        }

        AuditSync.Init();
    }

    public void OnEvent(EventData photonEvent)
    {
        // Every other event code belongs to someone else and is ignored without logging.
        if (photonEvent.Code != 184)
        {
            return;
        }

        try
        {
            // Any exception from parsing, gating or a handler is caught and logged here, so one
            // bad event never escapes the Photon callback.
            HandleCommandEvent(photonEvent);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"Error handling command event: {ex}");
        }
    }

    private static void HandleCommandEvent(EventData photonEvent)
    {
        // Only the host logs malformed payloads, so clients stay quiet when another peer sends
        // garbage.
        if (!CommandEnvelope.TryParse(photonEvent.CustomData, out CommandEnvelope? env))
        {
            if (SemiFunc.IsMasterClient() && MayLogRejected(photonEvent.Sender, out int throttledMalformed))
            {
                LogRejected($"Malformed command event from actor {photonEvent.Sender} - dropped", throttledMalformed);
            }
            return;
        }

        int sender = photonEvent.Sender;
        // CurrentRoom is null outside a room, and an actor that already left may not be found.
        // Either way senderPlayer is null, fromMasterClient is false and the nickname becomes
        // "<left room>".
        Photon.Realtime.Player? senderPlayer = PhotonNetwork.CurrentRoom?.GetPlayer(sender);
        bool fromMasterClient = senderPlayer != null && senderPlayer.IsMasterClient;
        string nickname = senderPlayer?.NickName ?? "<left room>";
        // claimed is the registry's binding for this actor. Once bound, the ClaimedSteamId of
        // later envelopes is not consulted anywhere in this method.
        string? claimed = PlayerRegistry.Instance.Resolve(sender);
        if (claimed == null)
        {
            // First command from this actor - bind the wire-claimed steam id.
            claimed = PlayerRegistry.Instance.BindClaimIfAbsent(sender, env.ClaimedSteamId);
        }

        if (!Handlers.TryGetValue(env.Command, out ICommandHandler? handler))
        {
            if (SemiFunc.IsMasterClient() && MayLogRejected(sender, out int throttledUnknown))
            {
                // Control characters are stripped and the name is cut to 32 characters before
                // logging. Args.Length + 3 counts the three header slots
                // CommandSender.BuildPayload puts before the args, so two args log as "Unknown
                // command(5)".
                string safe = new string(env.Command.Where(c => !char.IsControl(c)).Take(32).ToArray());
                LogRejected($"Network event: Unknown command({env.Args.Length + 3}): {safe}", throttledUnknown);
            }
            return;
        }

        // A HostOnly handler is host-bound, sent by a client to the host; any other handler is a
        // host-to-client command.
        bool hostBound = handler.HostOnly;
        // Host-bound commands pass this check on every peer; a non-host drops them only after the
        // argument check, at the HostOnly branch below.
        if (!hostBound && (SemiFunc.IsMasterClient() || !fromMasterClient))
        {
            return; // a host-to-client command counts only when the host sent it, and never on the host
        }

        if (env.Args.Length < handler.MinArgs)
        {
            // Drop non-fatally; only the side the command is meant for logs it.
            if ((hostBound == SemiFunc.IsMasterClient()) && MayLogRejected(sender, out int throttledTruncated))
            {
                LogRejected($"Command {env.Command} from {LogName(nickname)} has {env.Args.Length} args, expected >= {handler.MinArgs} - dropped", throttledTruncated);
            }
            return;
        }

        // Built before the host checks because ICapsByArgs.CapsFor reads it. A missing claim is
        // passed as "", so handlers always get a non-null string.
        CommandContext ctx = new CommandContext(sender, claimed ?? "", nickname, fromMasterClient, senderPlayer, env.Args);

        if (handler.HostOnly)
        {
            if (!SemiFunc.IsMasterClient())
            {
                return; // only the host handles host-only commands
            }

            if (!SharePermissions.Players.SteamUtils.TryParseValidSteamId(claimed, out SteamId _))
            {
                if (MayLogRejected(sender, out int throttledSteamId))
                {
                    LogRejected($"Invalid SteamID received in event from: {LogName(nickname)} ({claimed ?? "null"})", throttledSteamId);
                }
                return;
            }

            // Handlers marked IUnauthenticatedCommand skip both the authorization and the
            // capability checks and run for any sender with a valid SteamID.
            if (!(handler is IUnauthenticatedCommand))
            {
                bool authorized = AuthorizedActors.Contains(sender);
                // The call-capable fallback applies only to IPlayerCallCommand handlers and only
                // when the actor is not authorized. Such callers then skip the capability check,
                // which runs only in the authorized branch.
                bool presentedTokenCaller = !authorized && handler is IPlayerCallCommand && CallCapableActors.Contains(sender);

                if (!authorized && !presentedTokenCaller)
                {
                    if (MayLogRejected(sender, out int throttledAuth))
                    {
                        LogRejected($"Unauthorized {env.Command} from: {LogName(nickname)} ({claimed}) - dropped", throttledAuth);
                    }
                    return;
                }

                if (authorized)
                {
                    // The handler's fixed caps are OR-ed with caps that depend on this call's
                    // arguments, so one command can demand more for some argument values.
                    ModeratorCaps required = handler.RequiredCaps;
                    if (handler is ICapsByArgs byArgs)
                    {
                        required |= byArgs.CapsFor(ctx);
                    }

                    if (required != ModeratorCaps.None)
                    {
                        ModeratorCaps held = PromotedTokenStore.CapsFor(AuthorizedActors.TokenFor(sender));
                        // Every required bit must be held. For example, required A|B with held A
                        // gives held & required = A, which is not equal to required, so the
                        // command is refused.
                        if ((held & required) != required)
                        {
                            if (MayLogRejected(sender, out int throttledCaps))
                            {
                                LogRejected($"Refused {env.Command} from {LogName(nickname)} ({claimed}) - needs {ModeratorCapsText.Describe(required)}, holds {ModeratorCapsText.Describe(held)}", throttledCaps);
                            }
                            return;
                        }
                    }
                }
            }
        }

        // Reached only after every gate above has passed; an exception thrown by Execute is logged
        // by OnEvent.
        handler.Execute(ctx);
    }

    /// <summary>
    /// Photon calls this for remote players entering. The whole body shares one try, so an
    /// exception in an early step skips every later one.
    /// </summary>
    public void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
    {
        try
        {
            Plugin.Logger.LogInfo($"Player entered room: {LogName(newPlayer.NickName)} (ActorNumber: {newPlayer.ActorNumber})");

            MemberPresence.NoteJoined(newPlayer.ActorNumber, UnityEngine.Time.realtimeSinceStartup);
            // The return value is discarded here, as in OnPlayerPropertiesUpdate.
            PlayerRegistry.Instance.Resolve(newPlayer.ActorNumber);
            NotesJoinToast.OnPlayerSeen(newPlayer);

            // LobbyAccess runs before BanGate, and both run only on the host.
            if (SemiFunc.IsMasterClient())
            {
                LobbyAccess.OnPlayerEntered(newPlayer);
            }

            if (SemiFunc.IsMasterClient())
            {
                BanGate.OnPlayerEntered(newPlayer);
            }

            // A non-host greets the host.
            if (!SemiFunc.IsMasterClient())
            {
                // Each non-host re-greets the host every time another player enters, not only when
                // it joins itself.
                CommandSender.Send("ModHello", ModHelloCommand.HelloArgs(), ReceiverGroup.MasterClient);
            }

            if (SemiFunc.IsMasterClient())
            {
                PrivateVoiceSync.Resync();
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"OnPlayerEnteredRoom failed: {ex}");
        }
    }

    public void OnPlayerPropertiesUpdate(Photon.Realtime.Player targetPlayer, Hashtable changedProps)
    {
        // A null player is ignored before any registry call.
        if (targetPlayer == null)
        {
            return;
        }

        try
        {
            // Lets property updates that arrive after the join refresh the registry and the notes
            // toast.
            PlayerRegistry.Instance.Resolve(targetPlayer.ActorNumber);
            NotesJoinToast.OnPlayerSeen(targetPlayer);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"OnPlayerPropertiesUpdate failed: {ex}");
        }
    }

    /// <summary>
    /// Runs on every peer, not only the host, and purges the leaver from every per-actor cache.
    /// </summary>
    public void OnPlayerLeftRoom(Photon.Realtime.Player otherPlayer)
    {
        if (otherPlayer == null)
        {
            return;
        }

        // The calls up to PrivateVoiceSync.ForgetPresenceActor have no guard of their own, so an
        // exception in any of them ends the method and skips every later step. From
        // MemberPresence.Forget on, each step has its own try.
        AuthorizedActors.RemoveActor(otherPlayer.ActorNumber);
        Moderators.Instance.RemoveModeratorActor(otherPlayer.ActorNumber);
        ForgetActor(otherPlayer.ActorNumber);
        ModHelloCommand.ForgetActor(otherPlayer.ActorNumber);
        PresentTokenCommand.ForgetActor(otherPlayer.ActorNumber);
        TokenChallenges.Forget(otherPlayer.ActorNumber);
        NotesUploadCommand.ForgetActor(otherPlayer.ActorNumber);
        NoteDeleteCommand.ForgetActor(otherPlayer.ActorNumber);
        BanListRequestCommand.ForgetActor(otherPlayer.ActorNumber);
        BanLiftCommand.ForgetActor(otherPlayer.ActorNumber);
        KickGhostPlayerCommand.ForgetActor(otherPlayer.ActorNumber);
        KickRefusals.ForgetActor(otherPlayer.ActorNumber);
        OwnHeadCommand.ForgetActor(otherPlayer.ActorNumber);
        OwnColorCommand.ForgetActor(otherPlayer.ActorNumber);
        OwnAvatarCommand.ForgetActor(otherPlayer.ActorNumber);
        LoadingWidgetHeadView.ForgetActor(otherPlayer.ActorNumber);
        RpcFloodPatch.ForgetActor(otherPlayer.ActorNumber);
        RamRateLimit.ForgetActor(otherPlayer.ActorNumber);
        VoiceChatPatch.ForgetActor(otherPlayer.ActorNumber);
        PrivateVoiceSync.ForgetPresenceActor(otherPlayer.ActorNumber);
        try { MemberPresence.Forget(otherPlayer.ActorNumber); } catch (Exception ex) { Plugin.Logger.LogError($"MemberPresence.Forget failed: {ex}"); }
        try { NotesJoinToast.Forget(otherPlayer.ActorNumber); } catch (Exception ex) { Plugin.Logger.LogError($"NotesJoinToast.Forget failed: {ex}"); }
        try { RunControlCooldown.Forget(otherPlayer.ActorNumber); } catch (Exception ex) { Plugin.Logger.LogError($"RunControlCooldown.Forget failed: {ex}"); }
        try { ReviveGrabbedCommand.ForgetActor(otherPlayer.ActorNumber); } catch (Exception ex) { Plugin.Logger.LogError($"ReviveGrabbedCommand.ForgetActor failed: {ex}"); }

        // Drop the leaver from the peer-probe caches too.
        try { CallCapableActors.Remove(otherPlayer.ActorNumber); } catch (Exception ex) { Plugin.Logger.LogError($"CallCapableActors.Remove failed: {ex}"); }
        try { ProtectedActors.Remove(otherPlayer.ActorNumber); } catch (Exception ex) { Plugin.Logger.LogError($"ProtectedActors.Remove failed: {ex}"); }

        // Drop a leaver's stored picks too.
        try
        {
            // HeadStyleSync is marked dirty only when this returns true. MarkDirty itself does
            // nothing off the host.
            if (HeadStyles.ForgetOwnPick(otherPlayer.ActorNumber))
            {
                HeadStyleSync.MarkDirty();
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"HeadStyles.ForgetOwnPick failed: {ex}");
        }

        try
        {
            if (NameColors.ForgetOwnColor(otherPlayer.ActorNumber))
            {
                NameColorSync.MarkDirty();
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"NameColors.ForgetOwnColor failed: {ex}");
        }

        try
        {
            if (HeadStyles.ForgetBuilt(otherPlayer.ActorNumber))
            {
                HeadStyleSync.MarkDirty();
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"HeadStyles.ForgetBuilt failed: {ex}");
        }

        // Prune the leaver from the private voice members before re-syncing below.
        try { PrivateVoiceSync.NoteMemberLeft(otherPlayer.ActorNumber); } catch (Exception ex) { Plugin.Logger.LogError($"PrivateVoiceSync.NoteMemberLeft failed: {ex}"); }

        // The nickname is sanitized with "Unknown" as the fallback before Voice1on1Sync uses it.
        try { Voice1on1Sync.NoteActorLeft(otherPlayer.ActorNumber, MenuUiHelpers.SanitizePlayerName(otherPlayer.NickName, "Unknown")); } catch (Exception ex) { Plugin.Logger.LogError($"Voice1on1Sync.NoteActorLeft failed: {ex}"); }

        // Unlike the host-only resync in OnPlayerEnteredRoom, this one runs on every peer.
        try { PrivateVoiceSync.Resync(); } catch (Exception ex) { Plugin.Logger.LogError($"PrivateVoiceSync.Resync failed: {ex}"); }
    }

    public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
    {
    }

    public void OnMasterClientSwitched(Photon.Realtime.Player newMasterClient)
    {
        // One guarded step per concern, so a failing step does not skip the others.
        try
        {
            // Order: drop what the old host supplied, clear its roster, re-arm host-dependent
            // services, then re-arm the join announcer.
            DropOldMasterState();
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"OnMasterClientSwitched: resetting the old master's state failed: {ex}");
        }

        try
        {
            DropOldMasterRoster();
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"OnMasterClientSwitched: dropping the old master's roster failed: {ex}");
        }

        try
        {
            RearmForNewMaster();
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"OnMasterClientSwitched: re-arming for the new master failed: {ex}");
        }

        try
        {
            JoinAnnouncer.Arm();
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"OnMasterClientSwitched: JoinAnnouncer.Arm failed: {ex}");
        }
    }

    /// <summary>
    /// Aborts any local countdown, then clears the caches and sync guards filled from the old
    /// host's broadcasts. Only ProtectedActors.Clear has its own guard; any other throw ends this
    /// method early, and OnMasterClientSwitched logs it and goes on to the roster step.
    /// </summary>
    private static void DropOldMasterState()
    {
        StartCountdown.AbortLocal();

        HostCapabilities.Clear();
        NameColors.Clear();
        HeadStyles.Clear();
        HeadStyleSync.Reset();
        NameColorSync.Reset();
        OwnHeadReporter.Reset();
        OwnColorReporter.Reset();
        OwnAvatarReporter.Reset();
        try { ProtectedActors.Clear(); } catch (Exception ex) { Plugin.Logger.LogError($"ProtectedActors.Clear failed: {ex}"); }
        ProtectedSync.Reset();
        CallCapableActors.Clear();
        CallableSync.Reset();

        // A 1-on-1 ends with the host that ran it; its state resets below.
        bool inOneOnOne = PrivateVoiceAckCommand.InOneOnOne(PhotonNetwork.LocalPlayer?.ActorNumber ?? -1);
        PrivateVoiceChannel.Clear();
        PrivateVoiceSync.Reset();
        Voice1on1Sync.Reset();
        HostCapsSync.Reset();

        if (inOneOnOne)
        {
            try
            {
                Plugin.Logger.LogInfo("1-on-1 ended - the host left");
                NotificationCenter.EnqueueReply(Loc.T("1-on-1 ended: the host left"), ModStyle.SevInfo);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"1-on-1 host-left toast failed: {ex}");
            }
        }
    }

    private static void DropOldMasterRoster()
    {
        try
        {
            // RestampGrace failures are logged and do not stop the moderator and caps reset.
            NotificationCenter.RestampGrace();
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"NotificationCenter.RestampGrace failed: {ex}");
        }

        Moderators.Instance.Clear();
        // The reset comes first so Changed subscribers already see the cleared caps. A throwing
        // subscriber is logged and does not reach OnMasterClientSwitched.
        LocalCaps.Reset();
        try
        {
            LocalCaps.RaiseChanged();
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"LocalCaps.Changed subscriber failed: {ex}");
        }
    }

    private static void RearmForNewMaster()
    {
        // These three steps share the caller's single try, so a throw in one skips the ones after
        // it.
        RpcFloodMonitor.Instance.RearmHandled();
        NotesSync.OnMasterSwitched();
        BanListSyncCommand.OnMasterSwitched();
    }
}
