/*
 * Execute reads the target's actor number from arg 0 and the request type from arg 1, then refuses
 * in a fixed order: no such player, the master client, a member still loading, a moderator, a
 * protected player, and for "pban" a bad duration, a shared Steam ID or an id a moderator may not
 * ban. Only once every check passes is a persistent ban recorded, the target told, the kick issued
 * and the audit and log written. RefuseWhileLoading and its throttle are static and also used by
 * KickPlayerCommand; ResetLimits and ForgetActor clear that throttle.
 */
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;

namespace SharePermissions.Net.Commands
{
    // Host-only kick/ban of a room player by actor number. The master client, moderators,
    // protected players and members still loading are refused (for non-master senders),
    // and refusals are logged and answered through KickRefusals.
    internal sealed class KickGhostPlayerCommand : ICommandHandler, ICapsByArgs
    {
        internal const string WireName = "KickGhostPlayer";
        /// <summary>
        /// Arg 2 carries this marker when the RPC-flood auto-kick raised the request; Execute then
        /// sends no refusal replies and uses the marker in place of a reason preset.
        /// </summary>
        internal const string FloodSource = "flood";
        private const float LoadingRefusalLogWindowSeconds = 5f;

        /// <summary>
        /// Keyed by sender actor number, so each requester gets its own 5 s window for the
        /// loading-refusal warning, with the skipped count reported in the next line.
        /// </summary>
        private static readonly LogThrottle<int> loadingRefusalLog = new LogThrottle<int>(LoadingRefusalLogWindowSeconds);

        internal static void ResetLimits() => loadingRefusalLog.Clear();
        internal static void ForgetActor(int actor) => loadingRefusalLog.Forget(actor);

        /// <summary>
        /// Returns true when the request must be refused. The master client always passes, as does
        /// any target not in the Loading state or one MemberPresence lets a moderator remove.
        /// Callers send the "loading" reply themselves.
        /// </summary>
        internal static bool RefuseWhileLoading(CommandContext ctx, int actor, string what)
        {
            if (ctx.SenderIsMaster) return false;
            if (MemberPresence.StateOf(actor) != MemberPresenceState.Loading) return false;
            if (MemberPresence.HostAcceptsModeratorKick(actor)) return false;
            int suppressed;
            // A throttled log still returns true: the request is refused whether or not the
            // warning is written.
            if (!loadingRefusalLog.TryTake(ctx.SenderActorNumber, UnityEngine.Time.realtimeSinceStartup, out suppressed)) return true;
            string sender = MenuUiHelpers.SanitizePlayerName(ctx.SenderName,
                string.Format("actor {0}", ctx.SenderActorNumber));
            Plugin.Logger.LogWarning($"Ignoring {what} request for actor {actor} from {sender} (actor {ctx.SenderActorNumber}) - " +
                $"the member is still loading, and only the host removes a member who has not arrived" +
                (suppressed > 0 ? $" (+{suppressed} more from this actor in the last {LoadingRefusalLogWindowSeconds:0} s not logged)" : ""));
            return true;
        }

        public string Name { get { return WireName; } }
        /// <summary>
        /// Arg 0 is the target actor number and arg 1 the request type; arg 2 (flood marker), arg 3
        /// (ban hours) and arg 4 (reason) are optional.
        /// </summary>
        public int MinArgs { get { return 2; } }
        public bool HostOnly { get { return true; } }
        public SharePermissions.Players.ModeratorCaps RequiredCaps { get { return SharePermissions.Players.ModeratorCaps.None; } }

        // The required capability depends on the request type (kick or ban).
        public SharePermissions.Players.ModeratorCaps CapsFor(CommandContext ctx)
        {
            // Arg 1 is the request type, so a kick and a ban from the same sender can need
            // different capabilities.
            return SharePermissions.Players.ModeratorCapsText.ForKickType(ctx.ArgString(1));
        }

        public void Execute(CommandContext ctx)
        {
            string steamIdToKick = ctx.ArgString(0);
            int actorNumber;

            // Arg 0 holds the target's actor number as text; a non-numeric value is logged and
            // gets no reply.
            if (!int.TryParse(steamIdToKick, out actorNumber))
            {
                KickRefusals.Log(ctx,
                    $"Invalid ActorNumber received for KickGhostPlayer: {KickRefusals.SafeArg(steamIdToKick)} from {KickRefusals.Requester(ctx)}");
                return;
            }

            // Flood-originated requests get no refusal replies.
            bool answer = ctx.OptionalArgString(2) != FloodSource;
            // Every refusal below is logged through the throttled KickRefusals.Log; the reply to
            // the sender is skipped for flood requests.
            void Refuse(string reason, string line)
            {
                KickRefusals.Log(ctx, line);
                if (answer) KickRefusals.Reply(ctx, WireName, reason);
            }

            // Outside a room the null-conditional yields null, so the request is refused as "left"
            // like an actor that is gone.
            Player player = PhotonNetwork.CurrentRoom?.GetPlayer(actorNumber, false);
            if (player == null)
            {
                Refuse("left", $"Ghost player with ActorNumber {actorNumber} not found (request from {KickRefusals.Requester(ctx)})");
                return;
            }
            // The master client is never a target.
            if (player.IsMasterClient)
            {
                // The master client is refused with the "moderator" reason even when the master
                // itself sent the request.
                Refuse("moderator", $"Ignoring ghost kick request for master client (ActorNumber: {actorNumber}) from: {KickRefusals.Requester(ctx)}");
                return;
            }
            if (RefuseWhileLoading(ctx, actorNumber, "ghost kick"))
            {
                // RefuseWhileLoading has already written its own throttled warning, so only the
                // reply is sent here.
                if (answer) KickRefusals.Reply(ctx, WireName, "loading");
                return;
            }

            if (!ctx.SenderIsMaster)
            {
                // Non-master requests resolve the actor in the registry first, so the Steam ID
                // read next and the moderator and protection checks see that resolution.
                PlayerRegistry.Instance.ResolveNow(actorNumber);
            }
            // With no registry entry the Photon UserId stands in as the Steam ID.
            string steamId = PlayerRegistry.Instance.TryGetSteamId(actorNumber) ?? player.UserId;

            // Only non-master senders are stopped from removing a moderator; the host may remove
            // one.
            if (!ctx.SenderIsMaster && AuthorizedActors.IsModeratorActor(actorNumber))
            {
                Refuse("moderator", $"Ignoring ghost kick request for moderator (ActorNumber: {actorNumber}, SteamID: {KickRefusals.SafeArg(steamId)}) from: {KickRefusals.Requester(ctx)}");
                return;
            }

            if (!ctx.SenderIsMaster)
            {
                // Protection by actor applies to every request type; the record-id check joins it
                // only for "pban".
                if (ProtectedPlayers.IsProtectedActor(actorNumber)
                    // The id fallback only applies to persistent bans.
                    || (ctx.ArgString(1) == "pban" && ProtectedPlayers.IsProtectedRecordId(steamId)))
                {
                    Refuse("protected", $"Ignoring ghost kick request for kick/ban-protected player (ActorNumber: {actorNumber}, SteamID: {KickRefusals.SafeArg(steamId)}) from: {KickRefusals.Requester(ctx)}");
                    return;
                }
            }

            string requestType = ctx.ArgString(1);
            // "kick" is the only plain kick: "ban", "pban" or any other type sets reasonSuspend,
            // and only "pban" persists a record.
            bool reasonSuspend = requestType != "kick";
            bool persist = requestType == "pban";
            int ticks = 0;
            if (persist)
            {
                // Arg 3 gives the ban length; ticks greater than 0 mean a timed ban, which this
                // host refuses when BanExpiryStore is not Supported. This refusal is logged only,
                // with no reply.
                if (!BanExpiryCore.TryParseWireHours(ctx.OptionalArgString(3), out ticks)
                    || (ticks > 0 && !BanExpiryStore.Supported))
                {
                    KickRefusals.Log(ctx,
                        $"Ignoring ghost ban request for ActorNumber {actorNumber} (SteamID: {KickRefusals.SafeArg(steamId)}) from: {KickRefusals.Requester(ctx)} - its ban duration is malformed or this host cannot lift timed bans");
                    return;
                }

                // More than one live player claiming the id: refuse before anything is recorded.
                int claimants = PlayerRegistry.Instance.CountLiveClaimants(steamId);
                if (claimants > 1)
                {
                    Refuse("shared_id",
                        $"Ignoring ghost ban request for ActorNumber {actorNumber} (SteamID: {KickRefusals.SafeArg(steamId)}) from: {KickRefusals.Requester(ctx)} - {claimants} players in the room claim that Steam ID, so a persistent ban could land on the wrong one");
                    return;
                }

                // The master's own requests skip the reserved-id check; for a moderator a non-null
                // refusal text names why the id may not be recorded.
                string refusal = ctx.SenderIsMaster ? null : GameActions.ModeratorPersistentBanRefusal(steamId);
                if (refusal != null)
                {
                    Refuse("reserved_id",
                        $"Ignoring ghost ban request for ActorNumber {actorNumber} (SteamID: {KickRefusals.SafeArg(steamId)}) from: {KickRefusals.Requester(ctx)} - a persistent ban may not record this id: {refusal}");
                    return;
                }
            }
            // Client-provided strings are sanitized before anything persists or displays.
            string nickName = MenuUiHelpers.SanitizePlayerName(player.NickName, $"Unknown_{actorNumber}");
            // Flood requests take the flood marker as their preset key; others take arg 4 through
            // ReasonArg, which yields "" for anything not a preset.
            string presetKey = !answer ? FloodSource : KickRefusals.ReasonArg(ctx, 4);
            // Only "pban" records a ban; TellRemoved learns whether the record actually landed by
            // comparing the outcome with Recorded.
            PBanOutcome outcome = !persist ? PBanOutcome.NotRequested
                : GameActions.RecordPersistentBan(steamId, nickName,
                    ctx.SenderName, ctx.SenderSteamId, ticks, presetKey);
            // The target is told why it is being removed before the kick is issued.
            GameActions.TellRemoved(actorNumber, reasonSuspend,
                outcome == PBanOutcome.Recorded, ctx.SenderIsMaster, presetKey);
            // reasonSuspend is passed straight through, so every non-"kick" type takes the suspend
            // path here.
            GameActions.KickByActorNumber(actorNumber, reasonSuspend);
            AuditEvents.GhostKickBan(reasonSuspend, actorNumber, player.NickName,
                steamId, ctx.SenderName, ctx.SenderSteamId, outcome, ticks, presetKey);
            string sender = MenuUiHelpers.SanitizePlayerName(ctx.SenderName, $"actor {ctx.SenderActorNumber}");
            // Origin for the log line only: arg 2 equal to the flood marker means the auto-kick,
            // anything else a manual moderator action.
            string origin = ctx.Args.Length > 2 && ctx.ArgString(2) == FloodSource
                ? "RPC-flood auto-kick" : "manual moderator action";
            Plugin.Logger.LogInfo($"Ghost player {(reasonSuspend ? "ban" : "kick")} event raised: " +
                $"{nickName} (ActorNumber: {actorNumber}, SteamID: {KickRefusals.SafeArg(steamId)}) — requested by {sender} " +
                $"(SteamID: {ctx.SenderSteamId}, actor {ctx.SenderActorNumber}); origin: {origin}");
        }
    }
}
