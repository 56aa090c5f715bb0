using Photon.Pun;
using UnityEngine;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;

namespace SharePermissions.Net.Commands;

/// <summary>
/// Host-side removal by actor number. Args: [0] actor, [1] "kick", "pban" or any other value for a
/// world ban, [2] optional "flood", [3] ban hours, [4] reason.
/// </summary>
internal sealed class KickGhostPlayerCommand : ICommandHandler, ICapsByArgs
{
    internal const string WireName = "KickGhostPlayer";

    /// <summary>The optional third arg that marks an automatic RPC-flood kick: such a request is not
    /// answered with <c>ModRequestRefused</c> and is recorded without a reason.</summary>
    internal const string FloodSource = "flood";

    /// <summary>
    /// Declared above the constant it uses; that works because a const is substituted at compile
    /// time, not initialized in order.
    /// </summary>
    private static readonly LogThrottle<int> loadingRefusalLog = new(LoadingRefusalLogWindowSeconds);

    private const float LoadingRefusalLogWindowSeconds = 5f;

    /// <summary>Clear the per-actor refusal log (<see cref="RefuseWhileLoading"/>).</summary>
    internal static void ResetLimits() => loadingRefusalLog.Clear();

    /// <summary>Drop the refusal-log row of a departed actor number.</summary>
    internal static void ForgetActor(int actor) => loadingRefusalLog.Forget(actor);

    /// <summary>Refuse a moderator removal of someone still loading, unless
    /// <see cref="MemberPresence.HostAcceptsModeratorKick"/> allows it. The host's own requests are never
    /// refused here. Returns whether the removal stopped.</summary>
    internal static bool RefuseWhileLoading(CommandContext ctx, int actor, string what)
    {
        if (ctx.SenderIsMaster) return false;
        if (MemberPresence.StateOf(actor) != MemberPresenceState.Loading) return false;
        if (MemberPresence.HostAcceptsModeratorKick(actor)) return false;
        // Only the warning is throttled per sender; the removal is refused on every call
        // regardless.
        if (loadingRefusalLog.TryTake(ctx.SenderActorNumber, Time.realtimeSinceStartup,
                out int suppressed))
        {
            var who = MenuUiHelpers.SanitizePlayerName(ctx.SenderName,
                $"actor {ctx.SenderActorNumber}");
            Plugin.Logger.LogWarning($"Ignoring {what} request for actor {actor} from {who} " +
                $"(actor {ctx.SenderActorNumber}) - the member is still loading, and only the host " +
                "removes a member who has not arrived" +
                (suppressed > 0
                    ? $" (+{suppressed} more from this actor in the last {LoadingRefusalLogWindowSeconds:0} s not logged)"
                    : ""));
        }
        return true;
    }

    public string Name => WireName;
    public int MinArgs => 2;
    public bool HostOnly => true;
    /// <summary>The gate is deferred to <see cref="CapsFor"/>, because this command can be a plain kick,
    /// a world ban, or a persistent ban.</summary>
    public ModeratorCaps RequiredCaps => ModeratorCaps.None;

    public ModeratorCaps CapsFor(CommandContext ctx) => ModeratorCapsText.ForKickType(ctx.ArgString(1));

    public void Execute(CommandContext ctx)
    {
        var arg = ctx.ArgString(0);
        if (!int.TryParse(arg, out int actor))
        {
            KickRefusals.Log(ctx, $"Invalid ActorNumber received for {WireName}: {KickRefusals.SafeArg(arg)} " +
                                  $"from {KickRefusals.Requester(ctx)}");
            return;
        }

        // Any third arg other than "flood", including none, makes the request answerable below.
        var optionalArg = ctx.OptionalArgString(2);

        // A refused request is logged and, unless it came from the flood defence, answered to the sender.
        bool answerable = optionalArg != FloodSource;
        void Refuse(string reason, string line)
        {
            KickRefusals.Log(ctx, line);
            if (answerable) KickRefusals.Reply(ctx, WireName, reason);
        }

        var player = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
        if (player == null)
        {
            Refuse("left", $"Ghost player with ActorNumber {actor} not found (request from " +
                           KickRefusals.Requester(ctx) + ")");
            return;
        }
        if (player.IsMasterClient)
        {
            Refuse("moderator", $"Ignoring ghost kick request for master client (ActorNumber: {actor}) " +
                                $"from: {KickRefusals.Requester(ctx)}");
            return;
        }


        // The lobby's owner may never be ghost- or world-kicked.
        if (LobbyOwner.IsOwnerActor(actor))
        {
            Refuse("protected", $"Ignoring ghost kick request for the lobby's owner (ActorNumber: " +
                                $"{actor}) from: {KickRefusals.Requester(ctx)}");
            return;
        }
        // RefuseWhileLoading only logs, so the "loading" answer is sent here, and only when
        // answerable.
        if (RefuseWhileLoading(ctx, actor, "ghost kick"))
        {
            if (answerable) KickRefusals.Reply(ctx, WireName, "loading");
            return;
        }
        // Non-host requests resolve the actor first, so the id used by the checks below comes from
        // the registry; Photon's UserId is only the fallback.
        if (!ctx.SenderIsMaster) PlayerRegistry.Instance.ResolveNow(actor);
        var steamId = PlayerRegistry.Instance.TryGetSteamId(actor) ?? player.UserId;
        // The host may remove a moderator; anyone else is refused.
        if (AuthorizedActors.IsModeratorActor(actor) && !ctx.SenderIsMaster)
        {
            Refuse("moderator", $"Ignoring ghost kick request for moderator (ActorNumber: {actor}, " +
                                $"SteamID: {KickRefusals.SafeArg(steamId)}) from: {KickRefusals.Requester(ctx)}");
            return;
        }
        // Protected players can only be removed by the host itself.
        if (!ctx.SenderIsMaster)
        {
            // The record-id protection applies only to persistent bans; a kick or world ban checks
            // the actor alone.
            if (ProtectedPlayers.IsProtectedActor(actor)
                || (ctx.ArgString(1) == "pban" && ProtectedPlayers.IsProtectedRecordId(steamId)))
            {
                Refuse("protected", $"Ignoring ghost kick request for kick/ban-protected player " +
                                    $"(ActorNumber: {actor}, SteamID: {KickRefusals.SafeArg(steamId)}) " +
                                    $"from: {KickRefusals.Requester(ctx)}");
                return;
            }
        }
        var kickArg = ctx.ArgString(1);
        // Any type other than "kick" is a ban, so "pban" is both a ban and persistent.
        bool ban = kickArg != "kick";
        bool persistent = kickArg == "pban";
        // A persistent ban may carry a duration in hours; validate it before recording.
        int hours = 0;
        // A positive duration needs BanExpiryStore support. This refusal is only logged: no reply
        // word in KickRefusals covers it.
        if (persistent && (!BanExpiryCore.TryParseWireHours(ctx.OptionalArgString(3), out hours)
                           || (hours > 0 && !BanExpiryStore.Supported)))
        {
            KickRefusals.Log(ctx, $"Ignoring ghost ban request for ActorNumber {actor} " +
                                  $"(SteamID: {KickRefusals.SafeArg(steamId)}) from: {KickRefusals.Requester(ctx)} " +
                                  "- its ban duration is malformed or this host cannot lift timed bans");
            return;
        }
        // A persistent ban is refused when more than one live player claims the Steam ID, or when the
        // id may not be recorded.
        if (persistent)
        {
            var live = PlayerRegistry.Instance.CountLiveClaimants(steamId);
            if (live > 1)
            {
                Refuse("shared_id", $"Ignoring ghost ban request for ActorNumber {actor} " +
                    $"(SteamID: {KickRefusals.SafeArg(steamId)}) from: {KickRefusals.Requester(ctx)} - " +
                    $"{live} players in the room claim that Steam ID, so a persistent ban could land on the wrong one");
                return;
            }
            // The host skips this check; for others a non-null result is the refusal text.
            var reservedRefusal = ctx.SenderIsMaster ? null : GameActions.ModeratorPersistentBanRefusal(steamId);
            if (reservedRefusal != null)
            {
                Refuse("reserved_id", $"Ignoring ghost ban request for ActorNumber {actor} " +
                    $"(SteamID: {KickRefusals.SafeArg(steamId)}) from: {KickRefusals.Requester(ctx)} - " +
                    $"a persistent ban may not record this id: {reservedRefusal}");
                return;
            }
        }
        // The sanitized name goes to the ban record and logs; the audit call below gets the raw
        // NickName.
        var name = MenuUiHelpers.SanitizePlayerName(player.NickName, $"Unknown_{actor}");
        // A flood request records the flood marker instead of a reason.
        var reason = answerable ? KickRefusals.ReasonArg(ctx, 4) : FloodSource;
        // ReasonArg never returns "flood", so only a flood request records that marker as its
        // reason.
        var persistentOutcome = persistent
            ? GameActions.RecordPersistentBan(steamId, name, ctx.SenderName, ctx.SenderSteamId, hours, reason)
            : PBanOutcome.Ignored;
        // The target is told, with whether the persistent ban was recorded, before the kick is
        // issued.
        GameActions.TellRemoved(actor, ban,
            persistentOutcome == PBanOutcome.Recorded, ctx.SenderIsMaster, reason);
        GameActions.KickByActorNumber(actor, GameActions.UsesRoomBan(ban, hours, persistentOutcome));
        // Local audit ledger.
        AuditEvents.GhostKickBan(ban, actor, player.NickName, steamId,
            ctx.SenderName, ctx.SenderSteamId, persistentOutcome, hours, reason);
        var senderName = MenuUiHelpers.SanitizePlayerName(ctx.SenderName, $"actor {ctx.SenderActorNumber}");
        // Same test as answerable, read from Args directly.
        var origin = ctx.Args.Length > 2 && ctx.ArgString(2) == FloodSource
            ? "RPC-flood auto-kick"
            : "manual moderator action";
        Plugin.Logger.LogInfo($"Ghost player {(ban ? "ban" : "kick")} event raised: {name} " +
                              $"(ActorNumber: {actor}, SteamID: {KickRefusals.SafeArg(steamId)}) — requested by {senderName} " +
                              $"(SteamID: {ctx.SenderSteamId}, actor {ctx.SenderActorNumber}); origin: {origin}");
    }
}
