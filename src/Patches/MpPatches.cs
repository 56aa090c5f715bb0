/*
 * Screens incoming Photon traffic and remote voice streams, and reroutes the lobby Start button
 * through a countdown or a moderator request. Harmony prefixes on the client's event dispatch
 * filter ownership updates, pass room property updates to the hijack guard, and count RPC and
 * event-184 traffic per sender. The counters can drop packets and, past the kick limit or size
 * limit, kick the sender as host or ask the host to kick as a moderator. The voice patches keep
 * per-actor maps of voice components, blocked voice players and character-to-voice links, and
 * clear them when the voice room changes. Tick must be called regularly for streams that wait on a
 * taken character to be retried.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using UnityEngine;
using SharePermissions.Core;
using SharePermissions.Net;
using SharePermissions.Players;
using SharePermissions.UI;

namespace SharePermissions.Patches
{
    /// <summary>
    /// Counts Photon RPC events (200) and event-184 commands per sender while in the lobby menu.
    /// LogOnly logs new peaks only; the other modes drop packets over the drop limit or the size
    /// limit and escalate senders over the kick limit. Also drops ownership updates (212) that
    /// the host did not send and passes room property updates (253) to the hijack guard.
    /// </summary>
    [HarmonyPatch(typeof(LoadBalancingClient), nameof(LoadBalancingClient.OnEvent), typeof(EventData))]
    internal static class RpcFloodPatch
    {
        /// <summary>
        /// Held as boxed bytes because a boxed int with the same value would not equal a byte key
        /// in the Hashtable lookup.
        /// </summary>
        private static readonly object RpcIndexKey = (byte)5; // byte index into the PUN RpcList
        private static readonly object RpcNameKey = (byte)3; // RPC method name
        private const byte RpcEventCode = 200;
        private const byte CommandEventCode = 184;
        private const byte OwnershipEventCode = 212;
        private const byte PropertiesEventCode = 253;
        /// <summary>
        /// Fixed drop limit for event-184 commands. It is not read from config and has no size
        /// check, unlike the RPC path.
        /// </summary>
        private const int CommandDropPerSecond = 100;

        private const float ArrivalWaitLogWindowSeconds = 10f;
        private const float FloodRequestRetrySeconds = 10f;
        private const float OwnershipDropLogWindowSeconds = 10f;

        /// <summary>
        /// Limits how often the log shows that a flood is ignored while the sender is still
        /// loading, per actor and per window.
        /// </summary>
        private static readonly LogThrottle<int> arrivalWaitLog = new LogThrottle<int>(ArrivalWaitLogWindowSeconds);
        /// <summary>
        /// Realtime at which a kick request was last sent to the host, per actor. A stored entry
        /// allows a retry after FloodRequestRetrySeconds, and an actor with no entry is never
        /// retried.
        /// </summary>
        private static readonly Dictionary<int, float> floodRequestSentAt = new Dictionary<int, float>();
        private static readonly LogThrottle<int> ownershipDropLog = new LogThrottle<int>(OwnershipDropLogWindowSeconds);

        /// <summary>
        /// Clears the log throttles and kick-request times for every actor at once. ForgetActor
        /// does the same for a single actor.
        /// </summary>
        internal static void ResetLimits()
        {
            arrivalWaitLog.Clear();
            floodRequestSentAt.Clear();
            ownershipDropLog.Clear();
        }

        internal static void ForgetActor(int actor)
        {
            arrivalWaitLog.Forget(actor);
            floodRequestSentAt.Remove(actor);
            ownershipDropLog.Forget(actor);
        }

        [HarmonyPrefix]
        [HarmonyWrapSafe]
        static bool OnEvent_Prefix(LoadBalancingClient __instance, EventData photonEvent)
        {
            // Ownership and property events are handled before the mode, lobby and sender checks.
            // They are therefore filtered even with Mode set to Off and outside the lobby menu.
            if (photonEvent.Code == OwnershipEventCode)
                return OnOwnershipUpdate(__instance, photonEvent.Sender);

            if (photonEvent.Code == PropertiesEventCode)
            {
                if (ReferenceEquals(__instance, PhotonNetwork.NetworkingClient))
                    HostHijackGuard.OnPropertiesChanged(__instance, photonEvent);
                // Property updates always continue to the game. The guard only observes them, and
                // only on the main networking client.
                return true;
            }

            bool command = photonEvent.Code == CommandEventCode;
            if (photonEvent.Code != RpcEventCode && !command) return true;

            FloodMode mode = ModConfig.Mode.Value;
            if (mode == FloodMode.Off) return true;
            // Counting happens only in the lobby menu and only on PhotonNetwork's own client. Any
            // other client instance passes unfiltered.
            if (!SemiFunc.RunIsLobbyMenu()) return true;
            if (!ReferenceEquals(__instance, PhotonNetwork.NetworkingClient)) return true;

            int senderActor = photonEvent.Sender;
            Player senderPly = PhotonNetwork.CurrentRoom?.GetPlayer(senderActor, false);
            // Senders missing from the room, the local player, the host and moderators are never
            // counted, so their packets always pass.
            if (senderPly == null || senderPly.IsLocal || senderPly.IsMasterClient) return true;
            if (AuthorizedActors.IsModeratorActor(senderActor)) return true;

            if (command)
                return OnCommandEvent(__instance, photonEvent, mode, senderActor, senderPly);

            string senderSteamId = PlayerRegistry.Instance.Resolve(senderActor);
            // With no peer the size is 0, so the size limit cannot trip and only the rate decides.
            int wireBytes = __instance.LoadBalancingPeer?.ByteCountCurrentDispatch ?? 0;

            string rpcName = TryGetRpcName(photonEvent.CustomData);
            RpcFloodMonitor.RecordResult record = RpcFloodMonitor.Instance.Record(senderActor, rpcName, wireBytes);

            int floodLimit = ModConfig.RpcFloodPerSecond.Value;
            // The kick limit is never below the drop limit. Example: drop limit 50 and auto-kick
            // 30 give a kick limit of 50, so every rate that escalates also drops.
            int kickLimit = Math.Max(ModConfig.AutoKickRpcPerSecond.Value, floodLimit);
            bool overDropLimit = record.Total > floodLimit;
            bool overKickLimit = record.Total > kickLimit;
            bool overSize = wireBytes > ModConfig.RpcMaxBytes.Value;

            // The keep-alive is told about every packet over a limit, in every mode, including
            // LogOnly.
            if (overDropLimit || overSize)
                FloodKeepAlive.OnFloodPacket(__instance, overSize);

            // An oversized packet escalates even when the rate is low. The rate alone escalates
            // only above the kick limit.
            bool escalate = overKickLimit || overSize;

            // LogOnly never drops or escalates. It logs only when the monitor reports a new rate
            // or byte peak for this sender, so a steady flood is logged once.
            if (mode == FloodMode.LogOnly)
            {
                if (record.NewPeakRate || record.NewPeakBytes)
                {
                    string verdict = escalate ? " (EXCEEDS KICK THRESHOLD - would auto-kick in Kick mode)" :
                        overDropLimit ? " (over drop limit - would drop, not kick)" : "";
                    Plugin.Logger.LogMessage(
                        $"[RPC-observe] {CommandReceiver.LogName(senderPly.NickName)} (actor {senderActor}) " +
                        $"peak {RpcFloodMonitor.Instance.PeakRate(senderActor)}/s, " +
                        $"peak {RpcFloodMonitor.Instance.PeakBytes(senderActor)}B; top: {RpcFloodMonitor.Instance.TopNames(senderActor, 3)}" +
                        verdict);
                }
                return true;
            }

            // Packets under both limits pass. Every packet over a limit is dropped from here on,
            // and Escalate runs only for the worse cases.
            if (!overDropLimit && !overSize) return true;

            if (escalate)
                Escalate(__instance, senderActor, senderPly, senderSteamId, command: false, total: record.Total,
                    rateOverKick: overKickLimit, sizeOver: overSize, sizeBytes: wireBytes, kickLimit: kickLimit);
            return false;
        }

        private static bool OnOwnershipUpdate(LoadBalancingClient client, int sender)
        {
            if (!ReferenceEquals(client, PhotonNetwork.NetworkingClient)) return true;
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null) return true;

            // Updates accepted by AvatarOwnership continue to the game. Any other 212 event is
            // dropped, and its log line is throttled per sender.
            if (AvatarOwnership.AcceptsOwnershipUpdate(sender, room.MasterClientId)) return true;

            if (ownershipDropLog.TryTake(sender, Time.realtimeSinceStartup, out int suppressed))
                Plugin.Logger.LogWarning(
                    $"Dropped a Photon ownership update (event 212) from actor {sender}: only the host sends those" +
                    (suppressed > 0 ? $" (+{suppressed} more from this actor in the last {OwnershipDropLogWindowSeconds:0} s not logged)" : ""));
            return false;
        }

        /// <summary>
        /// event 184 counted per sender like RPCs; dropped once the limit trips.
        /// </summary>
        private static bool OnCommandEvent(
            LoadBalancingClient client, EventData photonEvent, FloodMode mode, int sender, Player senderPlayer)
        {
            int wireBytes = client.LoadBalancingPeer?.ByteCountCurrentDispatch ?? 0;
            RpcFloodMonitor.RecordResult record = RpcFloodMonitor.Instance.RecordCommand(
                sender, TryGetCommandName(photonEvent.CustomData), wireBytes);

            // With the default drop limit of 100, an auto-kick setting of 30 gives a kick limit of
            // 100, so the first dropped command also escalates. A setting of 150 leaves 101 to 150
            // per second dropped but not escalated.
            int kickLimit = Math.Max(ModConfig.AutoKickRpcPerSecond.Value, CommandDropPerSecond);
            bool overDropLimit = record.Total > CommandDropPerSecond;
            bool overKickLimit = record.Total > kickLimit;

            if (overDropLimit) FloodKeepAlive.OnFloodPacket(client, false);

            if (mode == FloodMode.LogOnly)
            {
                // Unlike RPCs, a new command peak is logged only when it is also over the drop
                // limit, so quiet senders produce no log lines.
                if (record.NewPeakRate && overDropLimit)
                {
                    string verdict = overKickLimit
                        ? " (EXCEEDS KICK THRESHOLD - would auto-kick in Kick mode)"
                        : " (over drop limit - would drop, not kick)";
                    Plugin.Logger.LogMessage(
                        $"[Command-observe] {CommandReceiver.LogName(senderPlayer.NickName)} (actor {sender}) " +
                        $"peak {RpcFloodMonitor.Instance.PeakCommandRate(sender)}/s; top: {RpcFloodMonitor.Instance.TopCommandNames(sender, 3)}" +
                        verdict);
                }
                return true;
            }

            if (!overDropLimit) return true;

            if (overKickLimit)
            {
                // The sender's id is resolved only here, so commands that are merely dropped skip
                // the registry lookup.
                string senderSteamId = PlayerRegistry.Instance.Resolve(sender);
                Escalate(client, sender, senderPlayer, senderSteamId, command: true, total: record.Total,
                    rateOverKick: true, sizeOver: false, sizeBytes: wireBytes, kickLimit: kickLimit);
            }
            return false;
        }

        /// <summary>
        /// Takes one of three paths. If the sender is still loading for a moderator, only a
        /// throttled log line is written. If MarkHandled reports true or a retry is due,
        /// HandleFlood runs. Otherwise the packet is dropped with no further action.
        /// </summary>
        private static void Escalate(
            LoadBalancingClient client, int sender, Player senderPlayer, string senderSteamId,
            bool command, int total, bool rateOverKick, bool sizeOver, int sizeBytes, int kickLimit)
        {
            float now = Time.realtimeSinceStartup;

            // A non-host moderator does not ask for a kick while the sender is loading.
            // MarkHandled is not called on this path, so the sender can still be handled once it
            // has arrived.
            if (ModeratorRequestWaitsForArrival(sender))
            {
                if (arrivalWaitLog.TryTake(sender, now, out int suppressed))
                {
                    string name = CommandReceiver.LogName(senderPlayer.NickName);
                    Plugin.Logger.LogWarning(
                        $"RPC flood from {name} (actor {sender}) - not requesting kick: still loading here, " +
                        $"and only the host removes a member who has not arrived " +
                        $"({DescribeFlood(command, total, rateOverKick, sizeOver, sizeBytes, kickLimit)})" +
                        (suppressed > 0 ? $" (+{suppressed} more flood packets from this actor in the last {ArrivalWaitLogWindowSeconds:0} s not logged)" : ""));
                }
            }
            else if (RpcFloodMonitor.Instance.MarkHandled(sender) || ModeratorRequestRetryDue(sender, now))
            {
                string reason = DescribeFlood(command, total, rateOverKick, sizeOver, sizeBytes, kickLimit);
                bool sent = HandleFlood(sender, senderPlayer, senderSteamId, reason, now);

                // The outgoing queue is flushed right away so the kick or request leaves even
                // while incoming traffic is heavy.
                if (sent) FloodKeepAlive.FlushNow(client);
            }
        }

        /// <summary>
        /// Builds the reason text. Commands always report the rate. For RPCs, a size-only case
        /// reports bytes against the configured maximum, for example "70000B (limit 65536)".
        /// </summary>
        private static string DescribeFlood(bool command, int total, bool rateOverKick, bool sizeOver, int sizeBytes, int kickLimit)
        {
            if (command) return $"event-184 commands {total}/s (kick limit {kickLimit})";
            if (rateOverKick && sizeOver) return $"{total}/s and {sizeBytes}B";
            if (rateOverKick) return $"{total}/s (kick limit {kickLimit})";
            return $"{sizeBytes}B (limit {ModConfig.RpcMaxBytes.Value})";
        }

        private static bool ModeratorRequestWaitsForArrival(int actorNumber)
        {
            // Applies only to a non-host who holds the Kick capability, while member presence is
            // stable and the sender is marked Loading. Every other case falls through to a normal
            // request.
            return !SemiFunc.IsMasterClient() &&
                   ModerationActions.LocalMay(ModeratorCaps.Kick) &&
                   MemberPresence.EpochStable &&
                   MemberPresence.StateOf(actorNumber) == MemberPresenceState.Loading;
        }

        private static bool ModeratorRequestRetryDue(int actorNumber, float now)
        {
            // A retry needs an earlier request for this actor. Example: a request at 100.0 s and
            // now at 110.2 s gives 10.2 ≥ 10, so a new request is sent.
            return !SemiFunc.IsMasterClient() &&
                   ModerationActions.LocalMay(ModeratorCaps.Kick) &&
                   floodRequestSentAt.TryGetValue(actorNumber, out float last) &&
                   now - last >= FloodRequestRetrySeconds;
        }

        /// <summary>Host: remove the attacker. Remote moderator: request or drop noisily.</summary>
        private static bool HandleFlood(int actorNumber, Player senderPlayer, string attackerSteamId,
            string reason, float now)
        {
            string name = CommandReceiver.LogName(senderPlayer.NickName);

            if (SemiFunc.IsMasterClient())
            {
                // The host first tells the room about the removal and then kicks, so the notice
                // goes out before the player is removed.
                GameActions.TellRemoved(actorNumber, false, false, true, "flood");
                GameActions.KickByActorNumber(actorNumber, false);
                AuditEvents.RpcFloodAutoKick(name, actorNumber, attackerSteamId, reason);
                Plugin.Logger.LogWarning(
                    $"RPC flood from {name} (actor {actorNumber}) - auto-kicked ({reason})");
                return true;
            }

            if (ModerationActions.LocalMay(ModeratorCaps.Kick))
            {
                // Moderators and protected players are not reported. Their request time is removed
                // so no retry follows, but their packets are still dropped by the caller.
                if (RoleResolver.IsModerator(actorNumber, attackerSteamId))
                {
                    floodRequestSentAt.Remove(actorNumber);
                    Plugin.Logger.LogWarning(
                        $"RPC flood from moderator {name} (actor {actorNumber}) - not requesting kick ({reason})");
                    return false;
                }

                if (ProtectedActors.Contains(actorNumber))
                {
                    floodRequestSentAt.Remove(actorNumber);
                    Plugin.Logger.LogWarning(
                        $"RPC flood from kick/ban-protected player {name} (actor {actorNumber}) - not requesting kick ({reason})");
                    return false;
                }

                // Sends a kick request to the host only, with the actor number as text. The return
                // value of true lets Escalate flush it at once.
                CommandSender.Send("KickGhostPlayer",
                    new object[] { $"{actorNumber}", "kick", "flood" }, ReceiverGroup.MasterClient);

                // If a request was already sent, the log says how long ago it was, since no kick
                // followed. The time is then reset so the next retry waits another full window.
                string note = floodRequestSentAt.TryGetValue(actorNumber, out float prior)
                    ? $" again - no kick followed the request {(now - prior):0} s ago"
                    : "";
                floodRequestSentAt[actorNumber] = now;
                Plugin.Logger.LogWarning(
                    $"RPC flood from {name} (actor {actorNumber}) - requested host to kick attacker{note} ({reason})");
                return true;
            }

            // Without the Kick capability, nothing is sent. The caller has already dropped the
            // packet, so this path only logs.
            Plugin.Logger.LogWarning(
                $"RPC flood from {name} (actor {actorNumber}) - dropping their RPCs ({reason})");
            return false;
        }

        private static string TryGetCommandName(object customData)
        {
            // The command name is taken from the first element of the argument array. Any other
            // shape gives "?".
            if (customData is object[] args && args.Length != 0 && args[0] is string name)
                return name;
            return "?";
        }

        private static string TryGetRpcName(object customData)
        {
            try
            {
                // Any parse failure, including a non-Hashtable payload, is counted under "?"
                // instead of throwing inside event dispatch.
                if (!(customData is Hashtable table)) return "?";

                // The byte index is tried before the method name. An index out of range, or a
                // missing RPC list, gives "?" without falling back to the name.
                if (table.TryGetValue(RpcIndexKey, out object indexValue) && indexValue is byte index)
                {
                    List<string> rpcList = PhotonNetwork.PhotonServerSettings?.RpcList;
                    if (rpcList != null && index >= 0 && index < rpcList.Count)
                        return rpcList[index];
                    return "?";
                }

                if (table.TryGetValue(RpcNameKey, out object nameValue) && nameValue is string name)
                    return name;
                return "?";
            }
            catch
            {
                return "?";
            }
        }
    }

    /// <summary>
    /// Returning false skips the game's ButtonStart.
    /// </summary>
    [HarmonyPatch(typeof(MenuPageLobby), "ButtonStart")]
    internal static class StartButtonPatch
    {
        [HarmonyPrefix]
        [HarmonyWrapSafe]
        static bool ButtonStart_Prefix()
        {
            if (!SemiFunc.IsMultiplayer()) return true;
            // A click while a player is joining passes to the game unchanged, and so does any
            // click outside multiplayer.
            if (MenuPageLobby.instance != null && MenuPageLobby.instance.joiningPlayer) return true;

            // While a countdown runs, the button only cancels it, and only for players with
            // RunControl. The game's start never runs here.
            if (StartCountdown.Active)
            {
                try
                {
                    if (ModerationActions.LocalMay(ModeratorCaps.RunControl))
                        StartCountdown.RequestCancelFromUi();
                }
                catch (Exception e)
                {
                    Plugin.Logger.LogError($"Countdown cancel from Start button failed: {e}");
                }
                return false;
            }

            // A non-host never starts the run locally. With RunControl the start is sent as a
            // moderator request, and without it the click does nothing.
            if (!SemiFunc.IsMasterClient())
            {
                try
                {
                    if (ModerationActions.LocalMay(ModeratorCaps.RunControl))
                        ModerationActions.StartGame();
                }
                catch (Exception e)
                {
                    Plugin.Logger.LogError($"Moderator start request failed: {e}");
                }
                return false;
            }

            // With a countdown of zero or less, the host starts at once through the game's own
            // method, after noting that the run is starting.
            if (ModConfig.StartCountdownSeconds.Value <= 0)
            {
                LobbyAccess.NoteRunStarting();
                return true;
            }

            if (ModerationActions.HostStartsNow)
            {
                try
                {
                    // Returns false, which skips the original, when StartNowFromHost reports it
                    // handled the start. If it did not, the game's start runs. A failure skips the
                    // start.
                    return !StartCountdown.StartNowFromHost();
                }
                catch (Exception e)
                {
                    Plugin.Logger.LogError($"Immediate start failed: {e}");
                    return false;
                }
            }

            StartCountdown.BeginHostAuthoritative(ModConfig.StartCountdownSeconds.Value);
            return false;
        }
    }

    [HarmonyPatch(typeof(MenuButton), "OnSelect")]
    internal static class StartCancelClickPatch
    {
        [HarmonyPrefix]
        [HarmonyWrapSafe]
        static bool OnSelect_Prefix(MenuButton __instance, bool __runOriginal)
        {
            // If an earlier prefix already cancelled the original, this prefix keeps it cancelled
            // and does nothing else.
            if (!__runOriginal) return false;

            bool startsNow = ModerationActions.HostStartsNow;
            if (!StartCountdown.Active && !startsNow) return true;

            MenuPageLobby lobby = MenuPageLobby.instance;
            // Only the lobby's Start button is intercepted, and only while a countdown is active
            // or the host is set to start now.
            if (lobby == null || __instance != lobby.startButton) return true;

            if (startsNow && SemiFunc.IsMultiplayer())
            {
                try
                {
                    // If the immediate start is not handled, the code falls through to the
                    // countdown check and may pass the click on.
                    if (StartCountdown.StartNowFromHost()) return false;
                }
                catch (Exception e)
                {
                    Plugin.Logger.LogError($"Immediate start from Start button failed: {e}");
                    return false;
                }
            }

            if (!StartCountdown.Active) return true;
            // Without RunControl the click continues to the game during a countdown.
            if (!ModerationActions.LocalMay(ModeratorCaps.RunControl)) return true;

            try
            {
                StartCountdown.RequestCancelFromUi();
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Countdown cancel from Start button failed: {e}");
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerVoiceChat), "Update")]
    internal static class VoiceChatPatch
    {
        /// <summary>
        /// Latest voice component seen for each owner actor. It is refreshed on every Update and
        /// read by AmplitudeFor.
        /// </summary>
        internal static readonly Dictionary<int, PlayerVoiceChat> ByActor = new Dictionary<int, PlayerVoiceChat>();
        /// <summary>
        /// One shared buffer for AmplitudeFor, so each call overwrites the samples of the previous
        /// call.
        /// </summary>
        private static readonly float[] SampleBuf = new float[1024];

        [HarmonyPostfix]
        [HarmonyWrapSafe]
        static void Update_Postfix(PlayerVoiceChat __instance)
        {
            PhotonView view = __instance.GetComponent<PhotonView>();
            if (view == null || view.Owner == null) return;

            int actor = view.Owner.ActorNumber;
            ByActor[actor] = __instance;

            float factor = VoiceVolumes.FactorFor(actor);
            // A private voice channel mutes every speaker who is not a member, whatever their own
            // volume factor is.
            if (PrivateVoiceChannel.LocalActive && !PrivateVoiceChannel.IsMemberActor(actor))
                factor = 0f;
            // A factor of exactly 1 leaves the volumes alone. Any other value, including 0, scales
            // them.
            if (factor != 1f)
                ApplyVolumeFactor(__instance, factor);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ApplyVolumeFactor(PlayerVoiceChat pvc, float factor)
        {
            // Volume is multiplied by the factor at this point in the frame. For example, 0.8 with
            // a factor of 0.5 becomes 0.4.
            if (pvc.lowPassLogic != null)
                pvc.lowPassLogic.Volume *= factor;
            if (pvc.lowPassLogicTTS != null && pvc.playerAvatar != null)
                pvc.lowPassLogicTTS.Volume *= factor;
        }

        internal static float AmplitudeFor(int actorNumber)
        {
            // Actors with no recorded voice component, or one that has been destroyed, read as
            // silent.
            if (!ByActor.TryGetValue(actorNumber, out PlayerVoiceChat voiceChat) || voiceChat == null)
                return 0f;

            try
            {
                AudioSource source = voiceChat.audioSource;
                if (source == null || source.clip == null || !source.isPlaying) return 0f;
                // Only clips loaded with DecompressOnLoad are sampled. Any other load type returns
                // 0.
                if (source.clip.loadType != AudioClipLoadType.DecompressOnLoad) return 0f;

                // Reads 1024 samples from the current play position and returns their mean
                // absolute value. Samples alternating +0.5 and -0.5 give 0.5.
                source.clip.GetData(SampleBuf, source.timeSamples);
                float sum = 0f;
                for (int i = 0; i < SampleBuf.Length; i++)
                    sum += Mathf.Abs(SampleBuf[i]);
                return sum / SampleBuf.Length;
            }
            catch
            {
                return 0f;
            }
        }

        internal static void ClearActorMap()
        {
            ByActor.Clear();
        }

        internal static void ForgetActor(int actor)
        {
            ByActor.Remove(actor);
        }
    }

    [HarmonyPatch(typeof(PunVoiceClient), "InstantiateSpeakerForRemoteVoice")]
    internal static class VoiceGuardPatch
    {
        private const float TickSeconds = 1f;

        /// <summary>
        /// Voice player ids whose streams this machine refuses. An id stays blocked until Reset
        /// runs or the voice room changes.
        /// </summary>
        private static readonly HashSet<int> blockedVoice = new HashSet<int>();
        /// <summary>
        /// The voice player id that currently speaks through each character view id.
        /// </summary>
        private static readonly Dictionary<int, int> linkedVoice = new Dictionary<int, int>();
        /// <summary>
        /// Each view and voice-player pair whose takeover warning has been logged, folded into one
        /// long key so the warning appears once per pair.
        /// </summary>
        private static readonly HashSet<long> takeoverLogged = new HashSet<long>();
        /// <summary>
        /// Views whose stream was refused because another voice player held the character. Tick
        /// retries them.
        /// </summary>
        private static readonly HashSet<int> waiting = new HashSet<int>();
        private static float nextTick;
        private static string voiceRoomName;

        internal static int BlockedCount => blockedVoice.Count;

        internal static void Reset()
        {
            blockedVoice.Clear();
            linkedVoice.Clear();
            takeoverLogged.Clear();
            waiting.Clear();
            voiceRoomName = null;
        }

        private static void FollowVoiceRoom(PunVoiceClient client)
        {
            string roomName = client.Client?.CurrentRoom?.Name;
            // Ordinal comparison means a rename resets the state, while a null name on both sides
            // counts as the same room.
            if (string.Equals(roomName, voiceRoomName, StringComparison.Ordinal)) return;

            if (voiceRoomName != null && (blockedVoice.Count > 0 || linkedVoice.Count > 0))
                Plugin.Logger.LogInfo("Voice guard: the voice room changed; its blocks and character links are forgotten with it.");

            // Reset also clears voiceRoomName, so the new name is stored afterwards.
            Reset();
            voiceRoomName = roomName;
        }

        [HarmonyPrefix]
        static bool Prefix(PunVoiceClient __instance, int playerId, object userData, ref Speaker __result)
        {
            try
            {
                if (!ModConfig.VoiceGuard.Value) return true;

                FollowVoiceRoom(__instance);
                if (blockedVoice.Contains(playerId))
                {
                    // A blocked sender gets no speaker, and the game's instantiation is skipped.
                    __result = null;
                    return false;
                }

                // Only null or an int character id is accepted. Any other user data blocks the
                // voice player for the rest of the room.
                if (userData == null || userData is int) return true;

                Block(__instance, playerId,
                    $"sent junk voice data ({userData.GetType().Name}, {userData.ToString()?.Length ?? 0} characters) instead of a character id");
                __result = null;
                return false;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning($"Voice guard check failed ({e.GetType().Name}: {e.Message}) - letting the game link the voice");
                return true;
            }
        }

        /// <summary>
        /// Decides whether a remote voice may link to the character view named in its user data.
        /// Non-int data links without checks here.
        /// </summary>
        internal static bool AllowLink(PunVoiceClient client, int playerId, object userData)
        {
            if (!ModConfig.VoiceGuard.Value) return true;

            FollowVoiceRoom(client);
            if (blockedVoice.Contains(playerId)) return false;
            if (!(userData is int viewId)) return true;

            Room voiceRoom = client.Client?.CurrentRoom;
            Player voicePlayer = voiceRoom?.GetPlayer(playerId, false);
            PhotonView view = PhotonView.Find(viewId);
            // An owner of -1 means the view was not found. Owner and name then fall back, and the
            // matching id check cannot pass.
            int ownerActor = view != null ? AvatarOwnership.ActorOf(view.OwnerActorNr, view.CreatorActorNr) : -1;
            Player owner = ownerActor > 0 ? PhotonNetwork.CurrentRoom?.GetPlayer(ownerActor, false) : null;
            string ownerName = MenuUiHelpers.SanitizePlayerName(owner?.NickName, "another player");

            ulong voiceSteamId = 0ul;
            ulong ownerSteamId = 0ul;
            bool voiceKnown = voicePlayer != null && SteamIdText.TryParse(voicePlayer.UserId, out voiceSteamId) && voiceSteamId != 0ul;
            bool ownerKnown = owner != null && SteamIdText.TryParse(owner.UserId, out ownerSteamId) && ownerSteamId != 0ul;

            // When both user ids parse to non-zero values they decide the case. A mismatch blocks
            // the voice player, and a match records the link.
            if (voiceKnown && ownerKnown)
            {
                if (voiceSteamId != ownerSteamId)
                {
                    Block(client, playerId, "tried to speak through " + ownerName + "'s character");
                    return false;
                }
                linkedVoice[viewId] = playerId;
                waiting.Remove(viewId);
                return true;
            }

            // Without comparable ids, a character already linked to a different voice player still
            // in the room keeps that link. The new stream is refused and queued in waiting.
            if (linkedVoice.TryGetValue(viewId, out int linkedActor) && linkedActor != playerId &&
                voiceRoom?.GetPlayer(linkedActor, false) != null)
            {
                if (takeoverLogged.Add(viewId * 1000003L + playerId))
                    Plugin.Logger.LogWarning(
                        $"Voice guard: voice player {playerId} claims {ownerName}'s character while voice player {linkedActor} already speaks through it - " +
                        $"this stream is not played. If {ownerName} just reconnected their voice, it links again once the old voice player times out.");
                waiting.Add(viewId);
                return false;
            }

            // Otherwise the newest voice player takes the character, replacing any link to a
            // player who has left.
            linkedVoice[viewId] = playerId;
            waiting.Remove(viewId);
            return true;
        }

        internal static void Tick()
        {
            // Runs at most once per TickSeconds of unscaled time, and only while something is
            // waiting.
            if (waiting.Count == 0) return;

            float now = Time.unscaledTime;
            if (now < nextTick) return;
            nextTick = now + TickSeconds;

            PunVoiceClient client = PunVoiceClient.Instance;
            Room room = client != null ? client.Client?.CurrentRoom : null;
            // Without a voice client or room, the waits cannot be resolved, so they are dropped.
            if (client == null || room == null)
            {
                waiting.Clear();
                return;
            }

            // The set is iterated over a copy because entries are removed inside the loop.
            foreach (int viewId in new List<int>(waiting))
            {
                int voiceActor = linkedVoice.TryGetValue(viewId, out int linked) ? linked : 0;
                // A view stays queued while its linked voice player is still in the voice room. A
                // missing link counts as 0 and is retried.
                if (voiceActor > 0 && room.GetPlayer(voiceActor, false) != null) continue;

                waiting.Remove(viewId);
                PhotonView view = PhotonView.Find(viewId);
                PhotonVoiceView voiceView = view != null ? view.GetComponent<PhotonVoiceView>() : null;
                Speaker speaker = voiceView != null ? voiceView.SpeakerInUse : null;
                // The waiting speaker is re-added only if the view still has one in use. It is
                // removed from waiting either way.
                if (speaker != null && client.AddSpeaker(speaker, viewId))
                    Plugin.Logger.LogInfo(
                        $"Voice guard: voice player {voiceActor} has left, so the voice that was waiting for their character is now played.");
            }
        }

        private static void Block(PunVoiceClient client, int voiceActor, string reason)
        {
            // A second block of the same voice player does nothing, so each one is reported once.
            if (!blockedVoice.Add(voiceActor)) return;

            Player player = client.Client?.CurrentRoom?.GetPlayer(voiceActor, false);
            string name = MenuUiHelpers.SanitizePlayerName(player?.NickName, "");
            string shown = name.Length == 0 ? $"voice player {voiceActor}" : name;
            Plugin.Logger.LogWarning(
                "Voice blocked: " + shown + (name.Length == 0 ? "" : $" (voice player {voiceActor})") +
                " " + reason + ". Their voice is not played on this machine.");

            // The host records the block in the audit. Other players get an on-screen notice
            // instead.
            if (PhotonNetwork.IsMasterClient)
            {
                AuditEvents.VoiceBlocked(name, voiceActor, reason);
                return;
            }

            NotificationCenter.EnqueueDirect(Loc.T("Voice blocked: {0}", shown), ModStyle.SevRevoke);
        }
    }

    [HarmonyPatch(typeof(VoiceConnection), "LinkSpeaker")]
    internal static class VoiceLinkGuardPatch
    {
        [HarmonyPrefix]
        static bool Prefix(VoiceConnection __instance, RemoteVoiceLink remoteVoice)
        {
            try
            {
                // Only PunVoiceClient connections are checked. Other connections and null links go
                // straight to the game's LinkSpeaker.
                PunVoiceClient client = __instance as PunVoiceClient;
                if (client == null || remoteVoice == null) return true;
                // A false result skips LinkSpeaker, so the stream is not played.
                return VoiceGuardPatch.AllowLink(client, remoteVoice.PlayerId, remoteVoice.VoiceInfo.UserData);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning($"Voice guard link check failed ({e.GetType().Name}: {e.Message}) - letting the game link the voice");
                return true;
            }
        }
    }
}
