using Photon.Pun;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;

namespace SharePermissions.Net.Commands;

/// <summary>
/// Host-side removal by Steam ID. Args: [0] Steam ID, [1] kick type as in KickGhostPlayer, [2]
/// optional actor, [3] ban hours, [4] reason.
/// </summary>
internal sealed class KickPlayerCommand : ICommandHandler, ICapsByArgs
{
    internal const string WireName = "KickPlayer";
    public string Name => WireName;
    public int MinArgs => 2;
    public bool HostOnly => true;
    /// <summary>Deferred to <see cref="CapsFor"/>, which splits the command by the ban it enforces.</summary>
    public ModeratorCaps RequiredCaps => ModeratorCaps.None;

    public ModeratorCaps CapsFor(CommandContext ctx) =>
        ModeratorCapsText.ForKickType(ctx.ArgString(1));

    public void Execute(CommandContext ctx)
    {
        var steamId = ctx.ArgString(0);
        // Used only in log text: every type other than "kick" reads as Ban.
        var verb = ctx.ArgString(1) == "kick" ? "Kick" : "Ban";

        // Resolve the target by the optional actor number, or by SteamID when none is given.
        if (!TryResolveTarget(ctx, steamId, verb, out var actor)) return;

        var player = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
        var nickName = player == null ? $"actor {actor}" :
            MenuUiHelpers.SanitizePlayerName(player.NickName, "Unknown");
        // The current master client is refused even when the host itself sends the request;
        // moderators only when a non-host does.
        bool isMaster = PhotonNetwork.MasterClient != null && PhotonNetwork.MasterClient.ActorNumber == actor;
        bool isModeratorActor = AuthorizedActors.IsModeratorActor(actor);
        if (isMaster || (isModeratorActor && !ctx.SenderIsMaster))
        {
            KickRefusals.Refuse(ctx, WireName, "moderator", $"Ignoring {verb} request for protected target " +
                           $"{nickName} ({KickRefusals.SafeArg(steamId)}) from player:" + KickRefusals.Requester(ctx));
            return;
        }
        // The lobby's owner may never be targeted by a kick or ban.
        if (LobbyOwner.IsOwnerActor(actor))
        {
            KickRefusals.Refuse(ctx, WireName, "protected", $"Ignoring {verb} request for the lobby's owner " +
                           $"{nickName} ({KickRefusals.SafeArg(steamId)}) from player:" +
                           KickRefusals.Requester(ctx));
            return;
        }
        // Always answered, since this command has no flood source; Reply itself skips requests
        // from the host.
        if (KickGhostPlayerCommand.RefuseWhileLoading(ctx, actor, verb))
        {
            KickRefusals.Reply(ctx, WireName, "loading");
            return;
        }

        bool ban = ctx.ArgString(1) != "kick";
        bool persistent = ctx.ArgString(1) == "pban";
        if (!ctx.SenderIsMaster) PlayerRegistry.Instance.ResolveNow(actor);
        // Protected players can only be removed by the host itself.
        if (!ctx.SenderIsMaster)
        {
            // steamId is sender-supplied; when an actor arg was given, TryResolveTarget has
            // already matched it to that actor.
            if (ProtectedPlayers.IsProtectedActor(actor)
                || (persistent && ProtectedPlayers.IsProtectedRecordId(steamId)))
            {
                KickRefusals.Refuse(ctx, WireName, "protected", $"Ignoring {verb} request for kick/ban-protected target " +
                               $"{nickName} ({KickRefusals.SafeArg(steamId)}) from player:" + KickRefusals.Requester(ctx));
                return;
            }
        }
        // A persistent ban may carry a duration in hours in ctx.Args[3].
        int hours = 0;
        // A positive duration needs BanExpiryStore support; the refusal is logged but not
        // answered.
        if (persistent && (!BanExpiryCore.TryParseWireHours(ctx.OptionalArgString(3), out hours)
                           || (hours > 0 && !BanExpiryStore.Supported)))
        {
            KickRefusals.Log(ctx, $"Ignoring {verb} request for {nickName} ({KickRefusals.SafeArg(steamId)}) " +
                           $"from player:{KickRefusals.Requester(ctx)} - its ban duration is malformed or this " +
                           "host cannot lift timed bans");
            return;
        }
        // A persistent ban is refused when more than one live player claims the Steam ID, or when the
        // id may not be recorded.
        if (persistent)
        {
            int live = PlayerRegistry.Instance.CountLiveClaimants(steamId);
            if (live > 1)
            {
                KickRefusals.Refuse(ctx, WireName, "shared_id", $"Ignoring {verb} request for {nickName} ({KickRefusals.SafeArg(steamId)}) " +
                    $"from player:{KickRefusals.Requester(ctx)} - {live} players in the room claim that " +
                    $"Steam ID, so a persistent ban could land on the wrong one");
                return;
            }
            string reservedRefusal = ctx.SenderIsMaster ? null : GameActions.ModeratorPersistentBanRefusal(steamId);
            if (reservedRefusal != null)
            {
                KickRefusals.Refuse(ctx, WireName, "reserved_id", $"Ignoring {verb} request for {nickName} " +
                    $"({KickRefusals.SafeArg(steamId)}) from player:{KickRefusals.Requester(ctx)} - " +
                    $"a persistent ban may not record this id: {reservedRefusal}");
                return;
            }
        }
        string reason = KickRefusals.ReasonArg(ctx, 4);
        var outcome = persistent
            ? GameActions.RecordPersistentBan(steamId, nickName, ctx.SenderName, ctx.SenderSteamId, hours, reason)
            : PBanOutcome.Ignored;
        AuditEvents.KickBanRequest(ban, nickName, steamId, actor, isModeratorActor,
            ctx.SenderName, ctx.SenderSteamId, outcome, hours, reason);
        Plugin.Logger.LogInfo($"{verb} request {nickName} ({KickRefusals.SafeArg(steamId)}) from player:" +
                              KickRefusals.Requester(ctx));
        // Reported as recorded only when RecordPersistentBan returned Recorded; plain kicks pass
        // Ignored.
        GameActions.TellRemoved(actor, ban, outcome == PBanOutcome.Recorded, ctx.SenderIsMaster, reason);
        GameActions.KickByActorNumber(actor, GameActions.UsesRoomBan(ban, hours, outcome));
    }

    /// <summary>Resolves the target's actor number: from the optional actor arg when present (it must
    /// be a positive number whose identity matches the given SteamID), otherwise by SteamID. Refuses
    /// when the target is not in the room.</summary>
    private static bool TryResolveTarget(CommandContext ctx, string steamId, string verb, out int actor)
    {
        string actorArg = ctx.OptionalArgString(2);   // absent = by SteamID; non-numeric = malformed
        if (actorArg == null)
        {
            // No actor from the sender → resolve by SteamID, preferring the live avatar.
            var byAvatar = SemiFunc.PlayerGetFromSteamID(steamId);
            // Prefer the live avatar's PhotonView owner; without an avatar or owner, fall back to
            // the registry lookup.
            var pv = byAvatar == null ? null : byAvatar.GetComponent<Photon.Pun.PhotonView>();
            actor = pv != null && pv.Owner != null ? pv.Owner.ActorNumber
                                                   : PlayerRegistry.Instance.FindActorNumber(steamId);
        }
        else if (!int.TryParse(actorArg, System.Globalization.NumberStyles.None,
                     System.Globalization.CultureInfo.InvariantCulture, out actor) || actor <= 0)
        {
            // NumberStyles.None rejects signs, spaces and separators: "+12", " 12" and "1,2" land
            // here, as does "0" by failing the positive test.
            KickRefusals.Log(ctx, $"Ignoring {verb} request with a malformed target actor from player:" +
                                  KickRefusals.Requester(ctx));
            // An out parameter must be assigned before returning.
            actor = -1;
            return false;
        }

        // A given actor arg is already positive, so actor <= 0 here can only come from the Steam
        // ID lookup.
        if (actor <= 0 || PhotonNetwork.CurrentRoom?.GetPlayer(actor) == null)
        {
            KickRefusals.Refuse(ctx, WireName, "left", $"{verb} request for {KickRefusals.SafeArg(steamId)} from player:" +
                           KickRefusals.Requester(ctx) + " ignored - target not found (already left?)");
            return false;
        }

        // Verify that the given actor number carries the named SteamID.
        if (actorArg != null)
        {
            // Only a sender-given actor needs this match; the Steam ID path derived the actor from
            // the id itself. A loaded avatar's id wins over the registry's.
            PlayerAvatar avatar = PlayerRegistry.Instance.AvatarForActor(actor);
            string id = avatar != null ? SemiFunc.PlayerGetSteamID(avatar) : PlayerRegistry.Instance.Resolve(actor);
            if (!string.Equals(id, steamId, System.StringComparison.Ordinal))
            {
                KickRefusals.Refuse(ctx, WireName, "mismatch", $"Ignoring {verb} request for actor {actor} from player:{KickRefusals.Requester(ctx)} - " +
                               $"it names Steam ID {KickRefusals.SafeArg(steamId)}, the actor carries {KickRefusals.SafeArg(id)}");
                return false;
            }
        }
        return true;
    }
}
