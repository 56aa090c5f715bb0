/*
 * Harmony prefix on LoadBalancingClient.OnEvent that inspects each incoming Photon event before
 * the game handles it; returning false swallows the event and returning true lets it through.
 * Ownership-update, destroy and destroy-player events get their own sender checks, property
 * changes go to HostHijackGuard, and RPC and command events are counted per sender in
 * RpcFloodMonitor against rate and size limits. In LogOnly mode nothing is dropped and only new
 * peaks are logged; otherwise over-limit packets are dropped, and past the kick or size limit
 * Escalate either kicks the sender as host or asks the host to. Per-actor throttles and request
 * timestamps are static; ResetLimits clears them all and ForgetActor clears one actor.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Net;
using SharePermissions.Players;
using SharePermissions.UI;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace SharePermissions.Patches
{
    // Watches incoming Photon events: drops RPC and command floods, and ownership or destroy
    // events from actors that may not send them.
    [HarmonyPatch(typeof(LoadBalancingClient), "OnEvent", new Type[] { typeof(EventData) })]
    internal static class RpcFloodPatch
    {
        // Matched against EventData.Code: RPC and command events are rate-limited, and the other
        // three are checked only for who may send them.
        private const byte RpcEventCode = 200;
        private const byte CommandEventCode = 184;
        private const byte OwnershipUpdateEventCode = 212;
        private const byte DestroyEventCode = 204;
        private const byte DestroyPlayerEventCode = 207;
        // Commands use this fixed drop rate instead of a configured one, and their kick limit is
        // the larger of this and AutoKickRpcPerSecond.
        private const int CommandDropPerSecond = 100;
        private const float ArrivalWaitLogWindowSeconds = 10f;
        // A non-host moderator resends a kick request for the same actor only after this many
        // seconds, via ModeratorRequestRetryDue.
        private const float FloodRequestRetrySeconds = 10f;
        private const float OwnershipDropLogWindowSeconds = 10f;
        private const float DestroyDropLogWindowSeconds = 10f;

        // Keys are boxed bytes because the Photon Hashtable payload is keyed by byte, and a boxed
        // int of the same value would not match.
        private static readonly object RpcIndexKey = (byte)5;
        private static readonly object RpcNameKey = (byte)3;
        private static readonly object DestroyTargetKey = (byte)0;

        private static readonly LogThrottle<int> arrivalWaitLog = new LogThrottle<int>(ArrivalWaitLogWindowSeconds);
        // Realtime at which a kick request for each actor was last sent to the host; the entry is
        // removed when that actor proves to be a moderator or protected.
        private static readonly Dictionary<int, float> floodRequestSentAt = new Dictionary<int, float>();
        private static readonly LogThrottle<int> ownershipDropLog = new LogThrottle<int>(OwnershipDropLogWindowSeconds);
        private static readonly LogThrottle<int> destroyDropLog = new LogThrottle<int>(DestroyDropLogWindowSeconds);

        // Clears every per-actor throttle and request timestamp at once.
        internal static void ResetLimits()
        {
            arrivalWaitLog.Clear();
            floodRequestSentAt.Clear();
            ownershipDropLog.Clear();
            destroyDropLog.Clear();
        }

        // Drops one actor's entries, so a later actor with the same number starts unthrottled.
        internal static void ForgetActor(int actor)
        {
            arrivalWaitLog.Forget(actor);
            floodRequestSentAt.Remove(actor);
            ownershipDropLog.Forget(actor);
            destroyDropLog.Forget(actor);
        }

        // HarmonyWrapSafe catches exceptions from the prefix, so an error here does not break the
        // client's event handling.
        [HarmonyPrefix, HarmonyWrapSafe]
        private static bool OnEvent_Prefix(LoadBalancingClient __instance, EventData photonEvent)
        {
            // These three checks run before the mode and lobby checks below, so they apply even
            // when flood protection is off.
            if (photonEvent.Code == OwnershipUpdateEventCode) return OnOwnershipUpdate(__instance, photonEvent.Sender);
            if (photonEvent.Code == DestroyEventCode) return OnDestroy(__instance, photonEvent);
            if (photonEvent.Code == DestroyPlayerEventCode) return OnDestroyPlayer(__instance, photonEvent);
            // Property changes always pass; the guard only observes those arriving on the main
            // networking client.
            if (photonEvent.Code == EventCode.PropertiesChanged)
            {
                if (__instance == PhotonNetwork.NetworkingClient)
                    HostHijackGuard.OnPropertiesChanged(__instance, photonEvent);
                return true;
            }

            bool isCommand = photonEvent.Code == CommandEventCode;
            if (photonEvent.Code != RpcEventCode && !isCommand) return true;

            FloodMode mode = ModConfig.Mode.Value;
            // The default FloodMode value means flood protection is off.
            if (mode == default(FloodMode)) return true;
            // RPCs and commands are counted only while SemiFunc.RunIsLobbyMenu() is true;
            // elsewhere they pass untouched.
            if (!SemiFunc.RunIsLobbyMenu()) return true;
            if (__instance != PhotonNetwork.NetworkingClient) return true;

            int sender = photonEvent.Sender;
            Photon.Realtime.Player senderPlayer = PhotonNetwork.CurrentRoom?.GetPlayer(sender, false);
            // Senders not found in the room, ourselves, the master client and moderator actors are
            // never counted or dropped.
            if (senderPlayer == null || senderPlayer.IsLocal || senderPlayer.IsMasterClient) return true;
            if (AuthorizedActors.IsModeratorActor(sender)) return true;

            if (isCommand) return OnCommandEvent(__instance, photonEvent, mode, sender, senderPlayer);

            string steamId = PlayerRegistry.Instance.Resolve(sender);
            // Size of the packet being dispatched, or 0 when there is no peer.
            int bytes = __instance.LoadBalancingPeer != null ? __instance.LoadBalancingPeer.ByteCountCurrentDispatch : 0;
            string rpcName = TryGetRpcName(photonEvent.CustomData);
            RpcFloodMonitor.RecordResult result = RpcFloodMonitor.Instance.Record(sender, rpcName, bytes);

            int dropLimit = ModConfig.RpcFloodPerSecond.Value;
            // The kick limit is never below the drop limit: with drop 50 and auto-kick 30 the kick
            // limit is 50, so a sender at 60/s is both dropped and kickable.
            int kickLimit = Math.Max(ModConfig.AutoKickRpcPerSecond.Value, dropLimit);
            bool overDrop = result.Total > dropLimit;
            bool overKick = result.Total > kickLimit;
            // One oversized packet makes the sender droppable and kickable whatever their rate.
            bool overSize = bytes > ModConfig.RpcMaxBytes.Value;

            // FloodKeepAlive is told about flood packets in every mode, LogOnly included.
            if (overDrop || overSize) FloodKeepAlive.OnFloodPacket(__instance, overSize);
            bool kickable = overKick || overSize;

            if (mode == FloodMode.LogOnly)
            {
                // Logs only when the monitor reports a new peak rate or size, so a steady flood
                // does not log every packet.
                if (result.NewPeakRate || result.NewPeakBytes)
                {
                    string verdict = kickable ? " (EXCEEDS KICK THRESHOLD - would auto-kick in Kick mode)"
                        : overDrop ? " (over drop limit - would drop, not kick)" : "";
                    Plugin.Logger.LogMessage(string.Format("[RPC-observe] {0} (actor {1}) peak {2}/s, peak {3}B; top: {4}{5}",
                        CommandReceiver.LogName(senderPlayer.NickName), sender,
                        RpcFloodMonitor.Instance.PeakRate(sender), RpcFloodMonitor.Instance.PeakBytes(sender),
                        RpcFloodMonitor.Instance.TopNames(sender, 3), verdict));
                }
                return true;
            }

            // Under both limits the RPC passes; otherwise it is swallowed, and it is escalated
            // only when it is also over the kick or size limit.
            if (!overDrop && !overSize) return true;
            if (kickable)
                Escalate(__instance, sender, senderPlayer, steamId, false, result.Total, overKick, overSize, bytes, kickLimit);
            return false;
        }

        // Drops ownership updates that AvatarOwnership rejects for this sender given the current
        // master client id.
        private static bool OnOwnershipUpdate(LoadBalancingClient client, int sender)
        {
            if (client != PhotonNetwork.NetworkingClient) return true;
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null) return true;
            if (AvatarOwnership.AcceptsOwnershipUpdate(sender, room.MasterClientId)) return true;

            // TryTake decides whether this drop gets a log line; suppressed is the number of drops
            // skipped since the last logged one.
            if (ownershipDropLog.TryTake(sender, Time.realtimeSinceStartup, out int suppressed))
            {
                Plugin.Logger.LogWarning(
                    $"Dropped a Photon ownership update (event 212) from actor {sender}: only the host sends those"
                    + SuppressedNote(suppressed, OwnershipDropLogWindowSeconds));
            }
            return false;
        }

        private static bool OnDestroy(LoadBalancingClient client, EventData ev)
        {
            if (client != PhotonNetwork.NetworkingClient) return true;
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null) return true;

            int sender = ev.Sender;
            int master = room.MasterClientId;
            bool trustsHost = HostHijackGuard.TrustsAsHost(master);
            // A trusted host's own destroy passes at once; a sender of 0 or below is never treated
            // as the host.
            if (trustsHost && sender > 0 && sender == master) return true;

            // Events without a Hashtable payload or an int view id under the target key pass
            // untouched, as do view ids with no local PhotonView.
            if (!(ev.CustomData is Hashtable data) || !(data[DestroyTargetKey] is int viewId)) return true;

            PhotonView view = PhotonNetwork.GetPhotonView(viewId);
            if (view == null) return true;
            int owner = view.OwnerActorNr;
            int creator = view.CreatorActorNr;
            // Owner and creator are read before the check so the warning can name them.
            if (AvatarOwnership.AcceptsDestroy(sender, master, trustsHost, owner, creator)) return true;

            if (destroyDropLog.TryTake(sender, Time.realtimeSinceStartup, out int suppressed))
            {
                Plugin.Logger.LogWarning(
                    $"Dropped a Photon destroy (event 204) from actor {sender} for view {viewId} '{view.gameObject.name}' (owner {owner}, creator {creator}): only the host, or the object's own owner, sends those"
                    + SuppressedNote(suppressed, DestroyDropLogWindowSeconds));
            }
            return false;
        }

        // Same flow as OnDestroy, except the target is an actor number rather than a view id.
        private static bool OnDestroyPlayer(LoadBalancingClient client, EventData ev)
        {
            if (client != PhotonNetwork.NetworkingClient) return true;
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null) return true;

            int sender = ev.Sender;
            int master = room.MasterClientId;
            bool trustsHost = HostHijackGuard.TrustsAsHost(master);
            if (trustsHost && sender > 0 && sender == master) return true;

            if (!(ev.CustomData is Hashtable data) || !(data[DestroyTargetKey] is int target)) return true;

            if (AvatarOwnership.AcceptsDestroyPlayer(sender, master, trustsHost, target)) return true;

            if (destroyDropLog.TryTake(sender, Time.realtimeSinceStartup, out int suppressed))
            {
                // A negative target is reported as covering every object in the room.
                string named = target < 0 ? "every object in the room" : "actor " + target.ToString();
                Plugin.Logger.LogWarning(
                    $"Dropped a Photon destroy-player (event 207) from actor {sender} naming {named}: only the host sends those for anyone but itself"
                    + SuppressedNote(suppressed, DestroyDropLogWindowSeconds));
            }
            return false;
        }

        // Example: suppressed 3 and window 10 give " (+3 more from this actor in the last 10 s not
        // logged)"; suppressed 0 gives an empty string.
        private static string SuppressedNote(int suppressed, float window)
        {
            return suppressed > 0
                ? string.Format(" (+{0} more from this actor in the last {1:0} s not logged)", suppressed, window)
                : "";
        }

        // Command counterpart of the RPC path, with a fixed drop rate and no size limit.
        private static bool OnCommandEvent(LoadBalancingClient client, EventData photonEvent, FloodMode mode, int sender, Photon.Realtime.Player senderPlayer)
        {
            int bytes = client.LoadBalancingPeer != null ? client.LoadBalancingPeer.ByteCountCurrentDispatch : 0;
            RpcFloodMonitor.RecordResult result = RpcFloodMonitor.Instance.RecordCommand(sender, TryGetCommandName(photonEvent.CustomData), bytes);
            int kickLimit = Math.Max(ModConfig.AutoKickRpcPerSecond.Value, CommandDropPerSecond);
            bool overDrop = result.Total > CommandDropPerSecond;
            bool overKick = result.Total > kickLimit;

            if (overDrop) FloodKeepAlive.OnFloodPacket(client, false);

            if (mode == FloodMode.LogOnly)
            {
                // Unlike RPCs, a command peak is logged only when it is also over the drop limit.
                if (result.NewPeakRate && overDrop)
                {
                    string verdict = overKick ? " (EXCEEDS KICK THRESHOLD - would auto-kick in Kick mode)"
                        : " (over drop limit - would drop, not kick)";
                    Plugin.Logger.LogMessage(string.Format("[Command-observe] {0} (actor {1}) peak {2}/s; top: {3}{4}",
                        CommandReceiver.LogName(senderPlayer.NickName), sender,
                        RpcFloodMonitor.Instance.PeakCommandRate(sender),
                        RpcFloodMonitor.Instance.TopCommandNames(sender, 3), verdict));
                }
                return true;
            }

            if (!overDrop) return true;
            if (overKick)
            {
                // The Steam id is resolved only when a kick is actually escalated.
                string steamId = PlayerRegistry.Instance.Resolve(sender);
                Escalate(client, sender, senderPlayer, steamId, true, result.Total, true, false, bytes, kickLimit);
            }
            return false;
        }

        // Shared escalation for RPC and command floods; command selects the wording and the
        // remaining values only feed the reason text.
        private static void Escalate(LoadBalancingClient client, int sender, Photon.Realtime.Player senderPlayer, string senderSteamId,
            bool command, int total, bool rateOverKick, bool sizeOver, int sizeBytes, int kickLimit)
        {
            float now = Time.realtimeSinceStartup;
            // A non-host moderator sends no request while the flooder is still Loading here, and
            // only logs a throttled warning.
            if (ModeratorRequestWaitsForArrival(sender))
            {
                if (arrivalWaitLog.TryTake(sender, now, out int suppressed))
                {
                    string name = CommandReceiver.LogName(senderPlayer.NickName);
                    Plugin.Logger.LogWarning(
                        $"RPC flood from {name} (actor {sender}) - not requesting kick: still loading here, "
                        + "and only the host removes a member who has not arrived ("
                        + DescribeFlood(command, total, rateOverKick, sizeOver, sizeBytes, kickLimit) + ")"
                        + (suppressed > 0
                            ? string.Format(" (+{0} more flood packets from this actor in the last {1:0} s not logged)", suppressed, ArrivalWaitLogWindowSeconds)
                            : ""));
                }
            }
            else if (RpcFloodMonitor.Instance.MarkHandled(sender) || ModeratorRequestRetryDue(sender, now))
            {
                // Reached when MarkHandled returns true or an earlier host request has gone
                // unanswered for FloodRequestRetrySeconds; if a kick or request was issued,
                // FloodKeepAlive is flushed at once.
                string reason = DescribeFlood(command, total, rateOverKick, sizeOver, sizeBytes, kickLimit);
                if (HandleFlood(sender, senderPlayer, senderSteamId, reason, now))
                    FloodKeepAlive.FlushNow(client);
            }
        }

        // Example: an RPC flood at 120/s with kick limit 100 and no size breach gives "120/s (kick
        // limit 100)".
        private static string DescribeFlood(bool command, int total, bool rateOverKick, bool sizeOver, int sizeBytes, int kickLimit)
        {
            if (command)
                return $"event-184 commands {total}/s (kick limit {kickLimit})";
            if (rateOverKick && sizeOver)
                return $"{total}/s and {sizeBytes}B";
            if (rateOverKick)
                return $"{total}/s (kick limit {kickLimit})";
            return $"{sizeBytes}B (limit {ModConfig.RpcMaxBytes.Value})";
        }

        // True only for a non-host with kick rights, while member presence is stable and the actor
        // is still Loading.
        private static bool ModeratorRequestWaitsForArrival(int actorNumber)
        {
            return !SemiFunc.IsMasterClient()
                && ModerationActions.LocalMay(ModeratorCaps.Kick)
                && MemberPresence.EpochStable
                && MemberPresence.StateOf(actorNumber) == MemberPresenceState.Loading;
        }

        // Needs an earlier request timestamp, so an actor never requested for returns false here.
        private static bool ModeratorRequestRetryDue(int actorNumber, float now)
        {
            return !SemiFunc.IsMasterClient()
                && ModerationActions.LocalMay(ModeratorCaps.Kick)
                && floodRequestSentAt.TryGetValue(actorNumber, out float sentAt)
                && now - sentAt >= FloodRequestRetrySeconds;
        }

        // Returns true when a kick was done or requested, and false when only the RPCs are
        // dropped.
        private static bool HandleFlood(int actorNumber, Photon.Realtime.Player senderPlayer, string attackerSteamId, string reason, float now)
        {
            string name = CommandReceiver.LogName(senderPlayer.NickName);
            if (SemiFunc.IsMasterClient())
            {
                // As host: tell the actor they were removed, kick them by actor number, then write
                // the audit entry.
                GameActions.TellRemoved(actorNumber, false, false, true, "flood");
                GameActions.KickByActorNumber(actorNumber, false);
                AuditEvents.RpcFloodAutoKick(name, actorNumber, attackerSteamId, reason);
                Plugin.Logger.LogWarning($"RPC flood from {name} (actor {actorNumber}) - auto-kicked ({reason})");
                return true;
            }

            if (ModerationActions.LocalMay(ModeratorCaps.Kick))
            {
                // Moderators and kick/ban-protected players are never reported, and their
                // timestamp is cleared so no retry follows.
                if (RoleResolver.IsModerator(actorNumber, attackerSteamId))
                {
                    floodRequestSentAt.Remove(actorNumber);
                    Plugin.Logger.LogWarning($"RPC flood from moderator {name} (actor {actorNumber}) - not requesting kick ({reason})");
                    return false;
                }
                if (ProtectedActors.Contains(actorNumber))
                {
                    floodRequestSentAt.Remove(actorNumber);
                    Plugin.Logger.LogWarning($"RPC flood from kick/ban-protected player {name} (actor {actorNumber}) - not requesting kick ({reason})");
                    return false;
                }

                // The request goes only to the master client; the old timestamp is read before
                // being overwritten so the log can say how long ago the unanswered request was
                // sent.
                CommandSender.Send("KickGhostPlayer", new object[] { actorNumber.ToString(), "kick", "flood" }, ReceiverGroup.MasterClient);
                string again = floodRequestSentAt.TryGetValue(actorNumber, out float sentAt)
                    ? string.Format(" again - no kick followed the request {0:0} s ago", now - sentAt)
                    : "";
                floodRequestSentAt[actorNumber] = now;
                Plugin.Logger.LogWarning($"RPC flood from {name} (actor {actorNumber}) - requested host to kick attacker{again} ({reason})");
                return true;
            }

            // Without host or kick rights the flooder's RPCs are only dropped.
            Plugin.Logger.LogWarning($"RPC flood from {name} (actor {actorNumber}) - dropping their RPCs ({reason})");
            return false;
        }

        // The name is the first element of an object[] payload when it is a string; otherwise it
        // is "?".
        private static string TryGetCommandName(object customData)
        {
            if (customData is object[] args && args.Length != 0 && args[0] is string name)
                return name;
            return "?";
        }

        // Prefers the byte index into the server settings' RpcList and falls back to a name string
        // under the name key; any exception yields "?".
        private static string TryGetRpcName(object customData)
        {
            try
            {
                if (!(customData is Hashtable data)) return "?";
                if (data.TryGetValue(RpcIndexKey, out object indexValue) && indexValue is byte index)
                {
                    List<string> rpcList = PhotonNetwork.PhotonServerSettings?.RpcList;
                    // An index outside the list returns "?" without trying the name key.
                    if (rpcList != null && index >= 0 && index < rpcList.Count)
                        return rpcList[index];
                    return "?";
                }
                if (data.TryGetValue(RpcNameKey, out object nameValue) && nameValue is string name)
                    return name;
                return "?";
            }
            catch
            {
                return "?";
            }
        }
    }
}
