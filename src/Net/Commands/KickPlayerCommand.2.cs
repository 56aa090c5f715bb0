/*
 * Host-only kick or ban of a player named by Steam ID in arg 0, optionally pinned to an actor
 * number in arg 2. TryResolveTarget finds the actor and, when one is given, checks that it really
 * carries that Steam ID; Execute then refuses the host, moderators (for non-master senders),
 * members still loading and protected players, and for "pban" checks duration, shared ids and
 * reserved ids. After that it records any persistent ban, writes the audit and log, tells the
 * target and kicks, choosing the room ban through GameActions.UsesRoomBan. Refusals go through
 * KickRefusals, which throttles both the log line and the reply per sender.
 */
using System;
using System.Globalization;
using Photon.Pun;
using SharePermissions.Core;
using SharePermissions.Players;

namespace SharePermissions.Net.Commands
{
    internal sealed class KickPlayerCommand : ICommandHandler, ICapsByArgs
    {
        internal const string WireName = "KickPlayer";

        public string Name { get { return WireName; } }
        /// <summary>
        /// Arg 0 Steam ID, arg 1 request type; optional arg 2 actor number, arg 3 ban hours, arg 4
        /// reason.
        /// </summary>
        public int MinArgs { get { return 2; } }
        public bool HostOnly { get { return true; } }
        public SharePermissions.Players.ModeratorCaps RequiredCaps { get { return SharePermissions.Players.ModeratorCaps.None; } }

        public SharePermissions.Players.ModeratorCaps CapsFor(CommandContext ctx)
        {
            // The capability a sender needs depends on the request type in arg 1.
            return SharePermissions.Players.ModeratorCapsText.ForKickType(ctx.ArgString(1));
        }

        public void Execute(CommandContext ctx)
        {
            string steamId = ctx.ArgString(0);
            string requestType = ctx.ArgString(1);
            // Every type other than "kick", including "pban", is labelled "Ban" in log lines.
            string requestLabel = requestType == "kick" ? "Kick" : "Ban";
            int actorNumber;
            // TryResolveTarget has already logged and, where it applies, replied before returning
            // false.
            if (!TryResolveTarget(ctx, steamId, requestLabel, out actorNumber)) return; // unknown target / refused / mismatch

            // Display name is best-effort for the LOG line only (never used for authorization,
            // which is the steam id).
            Photon.Realtime.Player targetPlayer = PhotonNetwork.CurrentRoom?.GetPlayer(actorNumber, false);
            string nameForLog = targetPlayer != null
                ? MenuUiHelpers.SanitizePlayerName(targetPlayer.NickName, "Unknown")
                : $"actor {actorNumber}";

            bool targetIsHost = PhotonNetwork.MasterClient != null && PhotonNetwork.MasterClient.ActorNumber == actorNumber;
            bool targetIsModerator = AuthorizedActors.IsModeratorActor(actorNumber);
            // The host is refused for every sender; a moderator is refused only when a non-master
            // sends the request.
            if (targetIsHost || (targetIsModerator && !ctx.SenderIsMaster))
            {
                KickRefusals.Refuse(ctx, WireName, "moderator",
                    $"Ignoring {requestLabel} request for protected target {nameForLog} ({KickRefusals.SafeArg(steamId)}) from player:{KickRefusals.Requester(ctx)}");
                return;
            }

            if (KickGhostPlayerCommand.RefuseWhileLoading(ctx, actorNumber, requestLabel))
            {
                // RefuseWhileLoading writes its own warning, so only the reply is sent; unlike the
                // ghost handler, every sender gets it.
                KickRefusals.Reply(ctx, WireName, "loading");
                return;
            }

            bool reasonSuspend = requestType != "kick";
            bool persist = requestType == "pban";

            if (!ctx.SenderIsMaster)
            {
                // Resolving the actor before the protection check lets IsProtectedActor see the
                // registry's current entry for this actor.
                PlayerRegistry.Instance.ResolveNow(actorNumber);

                if (ProtectedPlayers.IsProtectedActor(actorNumber)
                    // The id fallback only applies to persistent bans.
                    || (persist && ProtectedPlayers.IsProtectedRecordId(steamId)))
                {
                    KickRefusals.Refuse(ctx, WireName, "protected",
                        $"Ignoring {requestLabel} request for kick/ban-protected target {nameForLog} ({KickRefusals.SafeArg(steamId)}) from player:{KickRefusals.Requester(ctx)}");
                    return;
                }
            }

            int ticks = 0;
            if (persist)
            {
                // Arg 3 gives the ban length; ticks greater than 0 mean a timed ban, which is
                // refused when this host's BanExpiryStore is not Supported. That refusal is logged
                // with no reply.
                if (!BanExpiryCore.TryParseWireHours(ctx.OptionalArgString(3), out ticks)
                    || (ticks > 0 && !BanExpiryStore.Supported))
                {
                    KickRefusals.Log(ctx, $"Ignoring {requestLabel} request for {nameForLog} ({KickRefusals.SafeArg(steamId)}) from player:{KickRefusals.Requester(ctx)} - its ban duration is malformed or this host cannot lift timed bans");
                    return;
                }

                // More than one live player claiming the id: refuse before anything is recorded.
                int claimants = PlayerRegistry.Instance.CountLiveClaimants(steamId);
                if (claimants > 1)
                {
                    KickRefusals.Refuse(ctx, WireName, "shared_id",
                        $"Ignoring {requestLabel} request for {nameForLog} ({KickRefusals.SafeArg(steamId)}) from player:{KickRefusals.Requester(ctx)} - {claimants} players in the room claim that Steam ID, so a persistent ban could land on the wrong one");
                    return;
                }

                // The host's own requests skip the reserved-id check.
                string refusal = ctx.SenderIsMaster ? null : GameActions.ModeratorPersistentBanRefusal(steamId);
                if (refusal != null)
                {
                    KickRefusals.Refuse(ctx, WireName, "reserved_id",
                        $"Ignoring {requestLabel} request for {nameForLog} ({KickRefusals.SafeArg(steamId)}) from player:{KickRefusals.Requester(ctx)} - a persistent ban may not record this id: {refusal}");
                    return;
                }
            }

            // A reason outside the presets becomes "", so the ban is recorded without a reason.
            string packageReason = KickRefusals.ReasonArg(ctx, 4);
            // The sanitized display name is stored with the ban; NotRequested stands for plain
            // kicks and non-persistent bans.
            PBanOutcome outcome = persist ? GameActions.RecordPersistentBan(steamId, nameForLog,
                ctx.SenderName, ctx.SenderSteamId, ticks, packageReason) : PBanOutcome.NotRequested;
            AuditEvents.KickBanRequest(reasonSuspend,
                nameForLog, steamId, actorNumber, targetIsModerator,
                ctx.SenderName, ctx.SenderSteamId, outcome, ticks, packageReason);
            Plugin.Logger.LogInfo($"{requestLabel} request {nameForLog} ({KickRefusals.SafeArg(steamId)}) from player:{KickRefusals.Requester(ctx)}");
            // The target is told it is being removed before the kick itself.
            GameActions.TellRemoved(actorNumber, reasonSuspend,
                outcome == PBanOutcome.Recorded, ctx.SenderIsMaster, packageReason);
            // UsesRoomBan weighs the suspend flag, the duration and whether a record landed to
            // decide whether the kick also bans from the room.
            GameActions.KickByActorNumber(actorNumber, GameActions.UsesRoomBan(reasonSuspend, ticks, outcome));
        }

        /// <summary>
        /// Without arg 2 the actor comes from the Steam ID: the live avatar's PhotonView owner
        /// first, else the registry. With arg 2 it must be plain digits (NumberStyles.None) and
        /// positive: "12" passes, "-3" or " 12" is logged as malformed with no reply.
        /// </summary>
        private static bool TryResolveTarget(CommandContext ctx, string steamId, string verb, out int actor)
        {
            string actorArg = ctx.OptionalArgString(2);
            if (actorArg == null)
            {
                PlayerAvatar target = SemiFunc.PlayerGetFromSteamID(steamId);
                PhotonView targetView = target == null ? null : target.GetComponent<PhotonView>();
                actor = targetView != null && targetView.Owner != null
                    ? targetView.Owner.ActorNumber
                    : PlayerRegistry.Instance.FindActorNumber(steamId);
            }
            else if (!int.TryParse(actorArg, NumberStyles.None, CultureInfo.InvariantCulture, out actor) || actor <= 0)
            {
                KickRefusals.Log(ctx, $"Ignoring {verb} request with a malformed target actor from player:{KickRefusals.Requester(ctx)}");
                actor = -1;
                return false;
            }

            // Covers both a lookup that found no actor and an actor no longer in the room; both
            // are answered as "left".
            if (actor <= 0 || PhotonNetwork.CurrentRoom?.GetPlayer(actor, false) == null)
            {
                KickRefusals.Refuse(ctx, WireName, "left",
                    $"{verb} request for {KickRefusals.SafeArg(steamId)} from player:{KickRefusals.Requester(ctx)} ignored - target not found (already left?)");
                return false;
            }
            // An actor found from the Steam ID already matches it, so only an explicit actor needs
            // the cross-check below.
            if (actorArg == null) return true;

            PlayerAvatar current = PlayerRegistry.Instance.AvatarForActor(actor);
            string actual = current != null ? SemiFunc.PlayerGetSteamID(current) : PlayerRegistry.Instance.Resolve(actor);
            // Ordinal comparison: if the request names Steam ID A for actor 7 but actor 7 carries
            // B, the request is refused as "mismatch" and no one is removed.
            if (!string.Equals(actual, steamId, StringComparison.Ordinal))
            {
                KickRefusals.Refuse(ctx, WireName, "mismatch",
                    $"Ignoring {verb} request for actor {actor} from player:{KickRefusals.Requester(ctx)} - it names Steam ID {KickRefusals.SafeArg(steamId)}, the actor carries {KickRefusals.SafeArg(actual)}");
                return false;
            }
            return true;
        }
    }
}
