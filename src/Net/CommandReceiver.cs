/*
 * Receives this mod's command events and room callbacks from Photon and routes each command to a
 * handler chosen by name. An event's envelope is parsed, the sender's SteamID is taken from the
 * player registry (or bound from the claimed one), and then the handler passes a chain of gates
 * before Execute. Host-only handlers run only on the master client and need a valid SteamID, plus,
 * unless the handler is marked unauthenticated, either an authorized actor holding the required
 * caps or a call-capable actor. Other handlers run only on non-master clients and only when the
 * master sent them. Room callbacks bind joiners, purge per-actor state when a player leaves and
 * drop the old master's state on a master switch, and Init must run once to register the instance
 * with Photon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using SharePermissions.Net.Commands;
using SharePermissions.Players;
using SharePermissions.Core;
using SharePermissions.UI;
using Steamworks;
using UnityEngine;

namespace SharePermissions.Net
{
    /// <summary>
    /// Sealed singleton that Photon calls for events, in-room changes and matchmaking; the private
    /// constructor leaves Init as the only way to build it.
    /// </summary>
    internal sealed class CommandReceiver : IOnEventCallback, IInRoomCallbacks, IMatchmakingCallbacks
    {
        // Identical rejections repeat at frame rate from a spammer; one line per window
        // actor keeps the warning visible without a flood.
        private const float RejectionLogWindowSeconds = 5f;

        /// <summary>
        /// Set by Init; null until then, and while it is null no callbacks from Photon reach this
        /// class.
        /// </summary>
        internal static CommandReceiver? Instance { get; private set; }

        /// <summary>
        /// Maps each handler's Name to the handler. Dictionary.Add throws on a repeated Name, and
        /// because this runs from the static Handlers initializer, such a clash would fail the
        /// whole type on first use rather than silently replace a handler.
        /// </summary>
        private static Dictionary<string, ICommandHandler> BuildHandlers()
        {
            var all = new ICommandHandler[]
            {
                new KickPlayerCommand(), new KickGhostPlayerCommand(),
                new InitModeratorAckCommand(), new RemoveModeratorAckCommand(),
                new StartGameCommand(), new BackToLobbyCommand(), new StartCountdownCommand(), new CancelCountdownCommand(), new CancelCountdownRequestCommand(),
                new ModHelloCommand(), new GrantTokenCommand(), new PresentTokenCommand(), new TokenChallengeCommand(), new ProveTokenCommand(),
                new ModUserAckCommand(), new HostCapsAckCommand(), new ModeratorCapsAckCommand(), new NameColorsAckCommand(), new HeadStylesAckCommand(), new OwnHeadCommand(), new OwnColorCommand(), new OwnAvatarCommand(),
                new AuditSyncCommand(), new RamSettingsCommand(), new RamActionCommand(),
                new NotesSyncCommand(), new NotesUploadCommand(), new NoteDeleteCommand(), new NoteTombstoneCommand(), new PrivateVoiceAckCommand(), new PrivateVoicePresenceCommand(),
                new BanListRequestCommand(), new BanListSyncCommand(), new BanLiftCommand(), new BanAbsentCommand(), new Voice1on1RequestCommand(), new Voice1on1ReplyCommand(), new Voice1on1CancelCommand(), new Voice1on1InviteCommand(), new Voice1on1StatusCommand(), new Voice1on1WaitCommand(), new ProtectedActorsCommand(), new CallableActorsCommand(), new ModRequestRefusedCommand(), new RemovedNoticeCommand(), new ReviveGrabbedCommand(), new ReviveGrabbedResultCommand(), new ReviveSpectatedCommand(), new ReviveMemberCommand(), new PunishSpectatedCommand(), new PunishSpectatedResultCommand(), new BanishPlayerCommand(), new BanishPlayerResultCommand(), new BanishedActorsCommand(), new VoiceHoldCommand(), new VoiceHoldResultCommand(), new VoiceHoldsCommand(), new SpectateStartCommand(), new SpectateStopCommand(), new SpectateChatCommand(), new DeadChatActorsCommand(), new SpectatorActorsCommand(), new HostHandoverOfferCommand(), new HostHandoverReplyCommand(), new HostHandoverStateCommand(), new HostHandoverStateAckCommand(), new HostHandoverCommitCommand(), new HostHandoverDoneCommand(), new HostHandoverCancelCommand()
            };
            var map = new Dictionary<string, ICommandHandler>();
            foreach (var h in all)
            {
                map.Add(h.Name, h);
            }

            return map;
        }

        /// <summary>
        /// Clears every actor's throttle window at once, where ForgetActor drops only one.
        /// </summary>
        internal static void ResetRejectionLog()
        {
            rejectionLog.Clear();
        }

        // Departure purge - uniform with the RAM/voice-hold forgets, so a later joiner reusing
        // the actor number starts with a clean window.
        internal static void ForgetActor(int actor)
        {
            rejectionLog.Forget(actor);
        }

        /// <summary>
        /// Asks the per-actor throttle whether a rejection line may be written now, measured in
        /// real seconds since startup; suppressed carries how many lines were held back, which
        /// LogRejected adds to the message.
        /// </summary>
        private static bool MayLogRejected(int actor, out int suppressed)
        {
            return rejectionLog.TryTake(actor, Time.realtimeSinceStartup, out suppressed);
        }

        /// <summary>
        /// With suppressed 3 the warning ends "(+3 more from this actor in the last 5 s not
        /// logged)"; the "0" format prints the 5f window as "5", and with 0 suppressed the line is
        /// logged unchanged.
        /// </summary>
        private static void LogRejected(string line, int suppressed)
        {
            global::SharePermissions.Core.Plugin.Logger.LogWarning(suppressed > 0
                ? $"{line} (+{suppressed} more from this actor in the last {RejectionLogWindowSeconds:0} s not logged)"
                : line);
        }

        /// <summary>
        /// Nicknames come from remote players, so every log line passes them through the UI
        /// sanitizer, with "&lt;unnamed&gt;" as the fallback.
        /// </summary>
        internal static string LogName(string? name) => MenuUiHelpers.SanitizePlayerName(name, "<unnamed>");

        private CommandReceiver()
        {
            // A single registration covers all three callback interfaces this class implements.
            PhotonNetwork.AddCallbackTarget(this);
        }

        internal static void Init()
        {
            // The null-coalescing assignment keeps repeated Init calls from registering a second
            // callback target.
            Instance ??= new CommandReceiver();
            // AuditSync.Init runs on every Init call, not only the first.
            AuditSync.Init();
        }

        /// <summary>
        /// Photon delivers every event to each callback target, so this filters by code before
        /// doing any work.
        /// </summary>
        public void OnEvent(EventData photonEvent)
        {
            // 184 is the same code CommandSender raises, so only this mod's envelopes get past
            // here.
            if (photonEvent.Code != 184)
            {
                // Not our event code.
                return;
            }

            // Any exception from parsing, the gates or a handler is logged here and not thrown
            // back into Photon's event dispatch.
            try
            {
                HandleCommandEvent(photonEvent);
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"Error handling command event: {e}");
                return;
            }
        }

        /// <summary>
        /// The order of checks matters: parse, identify the sender, find the handler, apply the
        /// direction rule, check the argument count, and only on the host check SteamID,
        /// authorization and caps before Execute.
        /// </summary>
        private static void HandleCommandEvent(EventData photonEvent)
        {
            // Envelope { cmd, claimedHash, claimedSteamId, ...args }.
            if (!CommandEnvelope.TryParse(photonEvent.CustomData, out CommandEnvelope env))
            {
                // Only the master logs malformed events; other clients drop them silently.
                if (SemiFunc.IsMasterClient())
                {
                    if (MayLogRejected(photonEvent.Sender, out int suppressed))
                    {
                        LogRejected($"Malformed command event from actor {photonEvent.Sender} - dropped", suppressed);
                    }
                }
                return;
            }

            // Sender is the actor number Photon stamped on the event, not anything taken from the
            // payload.
            int senderInt = photonEvent.Sender;
            // Null when the sender has already left or there is no current room, which makes
            // senderIsMC false and the name "<left room>".
            Player? sender = PhotonNetwork.CurrentRoom?.GetPlayer(senderInt);
            bool senderIsMC = sender is { IsMasterClient: true };
            string senderName = sender?.NickName ?? "<left room>";

            // The registry's existing binding wins; the envelope's claimed SteamID is bound only
            // when the actor has none yet, and the result may still be null.
            string steamId = PlayerRegistry.Instance.Resolve(senderInt)
                             ?? PlayerRegistry.Instance.BindClaimIfAbsent(senderInt, env.ClaimedSteamId);

            // An unknown command name is dropped, and only the master logs it.
            if (!Handlers.TryGetValue(env.Command, out ICommandHandler handler))
            {
                if (SemiFunc.IsMasterClient() && MayLogRejected(senderInt, out int suppressedUnknown))
                {
                    // Control characters are removed and the name cut to 32 characters before it
                    // reaches the log.
                    string sanitized = new string(env.Command.Where(c => !char.IsControl(c)).Take(32).ToArray());
                    // The count in parentheses is the wire length: the three envelope fields plus
                    // the arguments, so two arguments print "(5)".
                    LogRejected($"Network event: Unknown command({env.Args.Length + 3}): {sanitized}", suppressedUnknown);
                }

                return;
            }

            // Handlers not marked HostOnly are client-side: the master never runs them, and a
            // client runs them only when the master sent them.
            if (!handler.HostOnly)
            {
                if (SemiFunc.IsMasterClient())
                {
                    return;
                }
                if (!SemiFunc.IsMasterClient() && !senderIsMC)
                {
                    // Client-side handlers are master-origin only - an audience member must not RPC-drive lobby state.
                    return;
                }
            }

            // Too few arguments means a drop before any handler code reads them.
            if (env.Args.Length < handler.MinArgs)
            {
                // Logs only on the side that would have run the handler: a HostOnly handler on the
                // master (true == true) or a client-side handler on a client (false == false).
                if (handler.HostOnly == SemiFunc.IsMasterClient() && MayLogRejected(senderInt, out int suppressedArgs))
                {
                    LogRejected($"Command {env.Command} from {LogName(senderName)} has {env.Args.Length} args, expected >= {handler.MinArgs} - dropped", suppressedArgs);
                }

                return;
            }

            // Built before the host gates because ICapsByArgs handlers compute their caps from it;
            // a null SteamID becomes the empty string here.
            CommandContext context = new(senderInt, steamId ?? "", senderName, senderIsMC, sender, env.Args);

            // All host-side gates below apply only to HostOnly handlers; client-side handlers
            // already passed their master-origin check above.
            if (handler.HostOnly)
            {
                if (!SemiFunc.IsMasterClient())
                {
                    // A broadcast reaches everyone; only the host owns authority.
                    return;
                }

                // Checks the registry-or-claim SteamID from the start of this method, so a null or
                // unparsable value refuses even unauthenticated commands.
                if (!SharePermissions.Players.SteamUtils.TryParseValidSteamId(steamId, out _))
                {
                    if (MayLogRejected(senderInt, out int suppressedSteamId))
                    {
                        LogRejected($"Invalid SteamID received in event from: {LogName(senderName)} ({steamId ?? "null"})", suppressedSteamId);
                    }

                    return;
                }

                // Handlers marked IUnauthenticatedCommand skip the authorization and caps checks
                // but still needed the valid SteamID above.
                if (handler is not IUnauthenticatedCommand)
                {
                    bool authed = AuthorizedActors.Contains(senderInt);
                    // Call-capable actors are admitted only for IPlayerCallCommand handlers and
                    // only when not already authorized; they are not checked for caps below.
                    bool called = !authed && handler is IPlayerCallCommand && CallCapableActors.Contains(senderInt);
                    if (!authed && !called)
                    {
                        if (MayLogRejected(senderInt, out int suppressedAuth))
                        {
                            LogRejected($"Unauthorized {env.Command} from: {LogName(senderName)} ({steamId}) - dropped", suppressedAuth);
                        }

                        return;
                    }

                    // Only authorized actors are checked for caps; their token decides what they
                    // may do.
                    if (authed)
                    {
                        ModeratorCaps required = handler.RequiredCaps;
                        if (handler is ICapsByArgs byArgs)
                        {
                            // Per-argument caps are OR-ed onto the handler's fixed caps, so both
                            // sets must be held.
                            required |= byArgs.CapsFor(context);
                        }

                        if (required != ModeratorCaps.None)
                        {
                            ModeratorCaps held = PromotedTokenStore.CapsFor(AuthorizedActors.TokenFor(senderInt));
                            // Every required bit must be held: with required A|B and held A, held
                            // & required is A, not A|B, so the command is refused.
                            if ((held & required) != required)
                            {
                                if (MayLogRejected(senderInt, out int suppressedCaps))
                                {
                                    LogRejected($"Refused {env.Command} from {LogName(senderName)} ({steamId}) - needs {ModeratorCapsText.Describe(required)}, holds {ModeratorCapsText.Describe(held)}", suppressedCaps);
                                }

                                return;
                            }
                        }
                    }
                }
            }

            // Reached only once every gate that applies to this side and handler has passed.
            handler.Execute(context);
        }

        /// <summary>
        /// Runs on every client when another player enters; the whole body shares one try, so a
        /// throw stops the steps after it.
        /// </summary>
        public void OnPlayerEnteredRoom(Player newPlayer)
        {
            try
            {
                Core.Plugin.Logger.LogInfo($"Player entered room: {LogName(newPlayer.NickName)} (ActorNumber: {newPlayer.ActorNumber})");
                // Records the join time against the actor number; MemberPresence.Forget on
                // departure removes it again.
                MemberPresence.NoteJoined(newPlayer.ActorNumber, Time.realtimeSinceStartup);
                // Called for its binding side effect; the resolved SteamID is not used here.
                PlayerRegistry.Instance.Resolve(newPlayer.ActorNumber);
                NotesJoinToast.OnPlayerSeen(newPlayer);
                // Lobby access, ban checks and voice holds are enforced only by the master.
                if (SemiFunc.IsMasterClient())
                {
                    LobbyAccess.OnPlayerEntered(newPlayer);
                }
                if (SemiFunc.IsMasterClient())
                {
                    BanGate.OnPlayerEntered(newPlayer);
                }
                if (SemiFunc.IsMasterClient())
                {
                    VoiceHolds.OnPlayerEntered(newPlayer);
                }
                // Each non-master client sends ModHello to the master whenever any player enters.
                if (!SemiFunc.IsMasterClient())
                {
                    CommandSender.Send("ModHello", ModHelloCommand.HelloArgs(), ReceiverGroup.MasterClient);
                }
                // The master resyncs private voice after every entry.
                if (SemiFunc.IsMasterClient())
                {
                    PrivateVoiceSync.Resync();
                }
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"OnPlayerEnteredRoom failed: {e}");
            }
        }

        /// <summary>
        /// Guards against a null player before binding; errors are logged and not rethrown.
        /// </summary>
        public void OnPlayerPropertiesUpdate(Player targetPlayer, ExitGames.Client.Photon.Hashtable changedProps)
        {
            if (targetPlayer == null)
            {
                return;
            }
            try
            {
                // Properties can arrive before EnteredRoom on join paths; binding here too closes the gap.
                PlayerRegistry.Instance.Resolve(targetPlayer.ActorNumber);
                NotesJoinToast.OnPlayerSeen(targetPlayer);
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"OnPlayerPropertiesUpdate failed: {e}");
            }
        }

        /// <summary>
        /// Purges everything keyed by the leaver's actor number, since Photon may hand that number
        /// to a later joiner.
        /// </summary>
        public void OnPlayerLeftRoom(Player otherPlayer)
        {
            if (otherPlayer == null)
            {
                return;
            }

            try
            {
                RecentPlayers.OnLeft(otherPlayer);
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"RecentPlayers.OnLeft failed: {e}");
            }

            // The token is read first and the holder count taken after RemoveActor, so the leaver
            // no longer counts toward keeping its session grant.
            string token = AuthorizedActors.TokenFor(otherPlayer.ActorNumber);
            AuthorizedActors.RemoveActor(otherPlayer.ActorNumber);
            try
            {
                // A session grant is dropped once the last actor holding its key has left.
                if (SessionGrants.IsSession(token) && AuthorizedActors.ActorsHolding(token).Count == 0)
                {
                    SessionGrants.Remove(token);
                }
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"SessionGrants prune failed: {e}");
            }
            try
            {
                HandoverExemptActors.Forget(otherPlayer.ActorNumber);
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"HandoverExemptActors.Forget failed: {e}");
            }
            try
            {
                LobbyScope.ForgetActor(otherPlayer.ActorNumber);
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"LobbyScope.ForgetActor failed: {e}");
            }
            // Unlike the purges further down, this block of removals runs without its own try, so
            // an exception here ends the method early.
            Moderators.Instance.RemoveModeratorActor(otherPlayer.ActorNumber);
            // Drops this class's own rejection-throttle window for the leaver.
            ForgetActor(otherPlayer.ActorNumber);
            ModHelloCommand.ForgetActor(otherPlayer.ActorNumber);
            PresentTokenCommand.ForgetActor(otherPlayer.ActorNumber);
            PresentTokenCommand.ForgetStandInRefusal(otherPlayer.ActorNumber);
            TokenChallenges.Forget(otherPlayer.ActorNumber);
            NotesUploadCommand.ForgetActor(otherPlayer.ActorNumber);
            NoteDeleteCommand.ForgetActor(otherPlayer.ActorNumber);
            BanListRequestCommand.ForgetActor(otherPlayer.ActorNumber);
            BanLiftCommand.ForgetActor(otherPlayer.ActorNumber);
            BanAbsentCommand.ForgetActor(otherPlayer.ActorNumber);
            KickGhostPlayerCommand.ForgetActor(otherPlayer.ActorNumber);
            KickRefusals.ForgetActor(otherPlayer.ActorNumber);
            OwnHeadCommand.ForgetActor(otherPlayer.ActorNumber);
            OwnColorCommand.ForgetActor(otherPlayer.ActorNumber);
            OwnAvatarCommand.ForgetActor(otherPlayer.ActorNumber);
            // Per-actor UI caches are dropped along with the command throttles.
            LoadingWidgetHeadView.ForgetActor(otherPlayer.ActorNumber);
            Patches.RpcFloodPatch.ForgetActor(otherPlayer.ActorNumber);
            RamRateLimit.ForgetActor(otherPlayer.ActorNumber);
            Patches.VoiceChatPatch.ForgetActor(otherPlayer.ActorNumber);
            // Departure purge: a stale entry must not resolve as another member's mic by reused actor number.
            OwnMicLevels.Forget(otherPlayer.ActorNumber);
            PrivateVoiceSync.ForgetPresenceActor(otherPlayer.ActorNumber);
            Voice1on1Local.ForgetActor(otherPlayer.ActorNumber);
            // From here on each purge has its own try, so one failing store still lets the later
            // ones run.
            try
            {
                MemberPresence.Forget(otherPlayer.ActorNumber); // leaver only - a later joiner reusing the number isn't exempt
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"MemberPresence.Forget failed: {e}");
            }
            try
            {
                NotesJoinToast.Forget(otherPlayer.ActorNumber);
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"NotesJoinToast.Forget failed: {e}");
            }
            try
            {
                RunControlCooldown.Forget(otherPlayer.ActorNumber);
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"RunControlCooldown.Forget failed: {e}");
            }
            try
            {
                ReviveGrabbedCommand.ForgetActor(otherPlayer.ActorNumber);
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"ReviveGrabbedCommand.ForgetActor failed: {e}");
            }
            try
            {
                PunishSpectatedCommand.ForgetActor(otherPlayer.ActorNumber);
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"PunishSpectatedCommand.ForgetActor failed: {e}");
            }
            try
            {
                BanishPlayerCommand.ForgetActor(otherPlayer.ActorNumber);
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"BanishPlayerCommand.ForgetActor failed: {e}");
            }
            try
            {
                SharePermissions.Core.Banish.Forget(otherPlayer.ActorNumber);
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"Banish.Forget failed: {e}");
            }
            try
            {
                VoiceHoldCommand.ForgetActor(otherPlayer.ActorNumber);
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"VoiceHoldCommand.ForgetActor failed: {e}");
            }
            try
            {
                VoiceHolds.Forget(otherPlayer.ActorNumber);
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"VoiceHolds.Forget failed: {e}");
            }
            try
            {
                SpectateStartCommand.ForgetActor(otherPlayer.ActorNumber);
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"SpectateStartCommand.ForgetActor failed: {e}");
            }
            try
            {
                SpectateProtection.Remove(otherPlayer.ActorNumber);
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"SpectateProtection.Remove failed: {e}");
            }
            try
            {
                SpectateBodies.Remove(otherPlayer.ActorNumber);
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"SpectateBodies.Remove failed: {e}");
            }
            try
            {
                SpectateDeadChat.Remove(otherPlayer.ActorNumber);
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"SpectateDeadChat.Remove failed: {e}");
            }
            try
            {
                PlayerStatsCore.Forget(otherPlayer.ActorNumber);
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"PlayerStatsCore.Forget failed: {e}");
            }
            try
            {
                GriefAlertCore.Forget(otherPlayer.ActorNumber);
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"GriefAlertCore.Forget failed: {e}");
            }
            try
            {
                GriefAlerts.ForgetActor(otherPlayer.ActorNumber);
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"GriefAlerts.ForgetActor failed: {e}");
            }
            try
            {
                NotificationOverlay.ClearWatch(otherPlayer.ActorNumber);
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"NotificationOverlay.ClearWatch failed: {e}");
            }
            try
            {
                CallCapableActors.Remove(otherPlayer.ActorNumber);
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"CallCapableActors.Remove failed: {e}");
            }
            try
            {
                HandoverCapableActors.Forget(otherPlayer.ActorNumber);
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"HandoverCapableActors.Forget failed: {e}");
            }
            try
            {
                VoiceHoldCapableActors.Forget(otherPlayer.ActorNumber);
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"VoiceHoldCapableActors.Forget failed: {e}");
            }
            try
            {
                HostHandover.ActorLeft(otherPlayer.ActorNumber);
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"HostHandover.ActorLeft failed: {e}");
            }
            try
            {
                ProtectedActors.Remove(otherPlayer.ActorNumber);
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"ProtectedActors.Remove failed: {e}");
            }
            try
            {
                // When ForgetOwnPick reports true, the head-style sync is marked dirty so the
                // change is pushed; ForgetBuilt below does the same.
                if (HeadStyles.ForgetOwnPick(otherPlayer.ActorNumber))
                {
                    HeadStyleSync.MarkDirty();
                }
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"HeadStyles.ForgetOwnPick failed: {e}");
            }
            try
            {
                // Same pattern for name colors: a true result marks the color sync dirty.
                if (NameColors.ForgetOwnColor(otherPlayer.ActorNumber))
                {
                    NameColorSync.MarkDirty();
                }
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"NameColors.ForgetOwnColor failed: {e}");
            }
            try
            {
                if (HeadStyles.ForgetBuilt(otherPlayer.ActorNumber))
                {
                    HeadStyleSync.MarkDirty();
                }
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"HeadStyles.ForgetBuilt failed: {e}");
            }
            try
            {
                PrivateVoiceSync.NoteMemberLeft(otherPlayer.ActorNumber);
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"PrivateVoiceSync.NoteMemberLeft failed: {e}");
            }
            try
            {
                // The leaver's name is sanitized with "Unknown" as fallback before it reaches the
                // 1-on-1 notice.
                Voice1on1Sync.NoteActorLeft(otherPlayer.ActorNumber, SharePermissions.UI.MenuUiHelpers.SanitizePlayerName(otherPlayer.NickName, "Unknown"));
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"Voice1on1Sync.NoteActorLeft failed: {e}");
            }
            try
            {
                // Runs on every client when someone leaves, while entry resyncs only on the
                // master.
                PrivateVoiceSync.Resync();
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"PrivateVoiceSync.Resync failed: {e}");
            }
        }

        /// <summary>
        /// Required by IInRoomCallbacks; room property changes need no handling here.
        /// </summary>
        public void OnRoomPropertiesUpdate(ExitGames.Client.Photon.Hashtable propertiesThatChanged)
        {
        }

        /// <summary>
        /// On joining a room this client says hello to the master (and proves a held token).
        /// </summary>
        public void OnJoinedRoom()
        {
            // Arming the join announcer is the only step, and its failure is logged without
            // rethrowing.
            try
            {
                JoinAnnouncer.Arm();
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"OnJoinedRoom: JoinAnnouncer.Arm failed: {e}");
            }
        }

        /// <summary>
        /// Leaving the room ends the session, so the next lobby starts with none of this one's state.
        /// </summary>
        public void OnLeftRoom()
        {
            try
            {
                // The string passed is the reason for the reset.
                SessionState.Reset("left the room");
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"OnLeftRoom: SessionState.Reset failed: {e}");
            }
        }

        /// <summary>
        /// Photon calls this only on the client that created the room; it has no try, unlike the
        /// other callbacks.
        /// </summary>
        public void OnCreatedRoom()
        {
            LobbyAdvertHost.Apply();
        }

        /// <summary>
        /// Required by IMatchmakingCallbacks; failed creates and joins need no handling here.
        /// </summary>
        public void OnCreateRoomFailed(short returnCode, string message)
        {
        }

        public void OnJoinRoomFailed(short returnCode, string message)
        {
        }

        /// <summary>
        /// Runs on every client, including the new master. The four stages run in order, each in
        /// its own try, so a failure in one still lets the others run.
        /// </summary>
        public void OnMasterClientSwitched(Player newMasterClient)
        {
            try
            {
                DropOldMasterState();
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"OnMasterClientSwitched: resetting the old master's state failed: {e}");
            }

            try
            {
                DropOldMasterRoster();
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"OnMasterClientSwitched: dropping the old master's roster failed: {e}");
            }

            try
            {
                RearmForNewMaster();
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"OnMasterClientSwitched: re-arming for the new master failed: {e}");
            }

            try
            {
                JoinAnnouncer.Arm();
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"OnMasterClientSwitched: JoinAnnouncer.Arm failed: {e}");
            }
        }

        /// <summary>
        /// Clears state the old master owned or pushed; a throw outside the inner try blocks ends
        /// this stage and is logged by the caller.
        /// </summary>
        private static void DropOldMasterState()
        {
            // A countdown the old master was running would fire STARTGAME on this member with no host behind it; the new master arms its own.
            StartCountdown.AbortLocal();
            HostCapabilities.Clear();
            NameColors.Clear();
            HeadStyles.Clear();
            HeadStyleSync.Reset();         // a new master's push is a clean upload, not a no-op echo
            NameColorSync.Reset();
            OwnHeadReporter.Reset();
            OwnColorReporter.Reset();
            OwnAvatarReporter.Reset();
            // Read before the private-voice channel and syncs are cleared below, so the toast
            // decision reflects whether this client was in a 1-on-1 beforehand.
            bool inOneOnOne;
            try
            {
                ProtectedActors.Clear();
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"ProtectedActors.Clear failed: {e}");
            }
            ProtectedSync.Reset();         // the new master's push is a clean upload, not a no-op echo
            CallCapableActors.Clear();
            HandoverCapableActors.Clear();
            VoiceHoldCapableActors.Clear();
            CallableSync.Reset();
            SpectateDeadChat.Reset();
            SpectateBodies.Reset();
            SharePermissions.Core.Banish.Reset();
            try
            {
                VoiceHolds.OnMasterSwitched();
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"VoiceHolds.OnMasterSwitched failed: {e}");
            }
            // A 1-on-1 ends here: the host arbitrated it.
            inOneOnOne = Net.Commands.PrivateVoiceAckCommand.InOneOnOne(PhotonNetwork.LocalPlayer?.ActorNumber ?? -1);
            PrivateVoiceChannel.Clear();
            PrivateVoiceSync.Reset();
            Voice1on1Sync.Reset();
            HostCapsSync.Reset();
            // The notice is queued only if this client was in a 1-on-1 when the master switched.
            if (inOneOnOne)
            {
                try
                {
                    SharePermissions.Core.Plugin.Logger.LogInfo("1-on-1 ended - the host left");
                    SharePermissions.UI.NotificationCenter.EnqueueReply(SharePermissions.Core.Loc.T("1-on-1 ended: the host left"), SharePermissions.UI.ModStyle.SevInfo);
                }
                catch (Exception e)
                {
                    Core.Plugin.Logger.LogError($"1-on-1 host-left toast failed: {e}");
                }
            }
        }

        /// <summary>
        /// Drops the old master's moderator roster and this client's caps, then tells listeners the
        /// caps changed.
        /// </summary>
        private static void DropOldMasterRoster()
        {
            try
            {
                // The grace restamp runs before the roster is cleared, and its failure does not
                // stop the clear.
                NotificationCenter.RestampGrace();
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"NotificationCenter.RestampGrace failed: {e}");
            }

            Moderators.Instance.Clear();
            LocalCaps.Reset();
            try
            {
                // Subscriber errors are logged here so a faulty listener does not fail the
                // master-switch stage.
                LocalCaps.RaiseChanged();
            }
            catch (Exception e)
            {
                Core.Plugin.Logger.LogError($"LocalCaps.Changed subscriber failed: {e}");
            }
        }

        /// <summary>
        /// Re-arms services that track the master so they act for the new one without anyone
        /// rejoining.
        /// </summary>
        private static void RearmForNewMaster()
        {
            // The new master handles runs again without anyone rejoining; its first lobby re-arms with the counter still at zero.
            RpcFloodMonitor.Instance.RearmHandled();
            NotesSync.OnMasterSwitched();
            BanListSyncCommand.OnMasterSwitched();
        }

        /// <summary>
        /// Built once when the type initializes and only read afterwards.
        /// </summary>
        private static readonly Dictionary<string, ICommandHandler> Handlers = BuildHandlers();

        /// <summary>
        /// One throttle window per actor number, sized by RejectionLogWindowSeconds.
        /// </summary>
        private static readonly LogThrottle<int> rejectionLog = new(RejectionLogWindowSeconds);
    }
}
