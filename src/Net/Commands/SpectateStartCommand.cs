using System;
using System.Globalization;
using Photon.Pun;
using SharePermissions.Core;
using SharePermissions.Players;

namespace SharePermissions.Net.Commands;

/// <summary>
/// A granted moderator has started spectating another player: the host records the watch and
/// logs and audits its start.
/// </summary>
internal sealed class SpectateStartCommand : ICommandHandler
{
    internal const string WireName = "SpectateStart";

    private const float RefusalLogWindowSeconds = 5f;

    // One clock for history reports and their ticks.
    private static float HistoryNow => UnityEngine.Time.realtimeSinceStartup;

    public string Name => WireName;

    public int MinArgs => 1;

    public bool HostOnly => true;

    public Players.ModeratorCaps RequiredCaps => Players.ModeratorCaps.Spectate;

    public void Execute(CommandContext ctx)
    {
        var actor = ctx.SenderActorNumber;
        if (!int.TryParse(ctx.ArgString(0), NumberStyles.None, CultureInfo.InvariantCulture, out var target) || target <= 0)
        {
            LogRefusal(actor, $"SpectateStart from {ctx.SenderName} dropped - malformed target actor");
            return;
        }
        // A sender cannot watch itself, and a target no longer in the room is refused.
        if (target == actor || Photon.Pun.PhotonNetwork.CurrentRoom?.GetPlayer(target) == null)
        {
            LogRefusal(actor, $"SpectateStart from {ctx.SenderName} dropped - actor {target} is not another member of the room");
            return;
        }
        // The host himself is never spectated.
        if (target == (Photon.Pun.PhotonNetwork.MasterClient?.ActorNumber ?? -1))
        {
            LogRefusal(actor, $"SpectateStart from {ctx.SenderName} dropped - the host is not spectated");
            return;
        }

        // Must be read before Add, which makes the sender count as watching.
        var first = !SpectateProtection.Contains(actor);
        SpectateProtection.Add(actor, target);
        // The audit record is written only when the history core reports the watch as due now;
        // deferred ones are written later by TickHistory.
        if (SpectateHistoryCore.Report(actor, target, startsSpectate: first, HistoryNow))
            Record(target, PlayerRegistry.Instance.AvatarForActor(target), ctx.SenderName, ctx.SenderSteamId, actor);
    }

    /// <summary>
    /// This client's own spectating started a watch, recorded through the same path as a
    /// moderator's request.
    /// </summary>
    internal static void ReportOwn(int targetActor, PlayerAvatar? watched)
    {
        // Outside a room the actor is 0 and nothing is recorded.
        var actor = Photon.Pun.PhotonNetwork.LocalPlayer?.ActorNumber ?? 0;
        if (actor <= 0 || targetActor <= 0) return;
        var first = !SpectateProtection.Contains(actor);
        SpectateProtection.Add(actor, targetActor);
        if (SpectateHistoryCore.Report(actor, targetActor, startsSpectate: first, HistoryNow))
            Record(targetActor, watched, null, null, 0);
    }

    /// <summary>
    /// Pumps the deferred history lines: a watch that is due is recorded if both players are still
    /// in the room and the watcher still holds it, otherwise it is stopped.
    /// </summary>
    internal static void TickHistory()
    {
        if (!SpectateHistoryCore.Any) return;
        // Pending history is discarded whenever this client is not the host in a room, so it never
        // carries over to another room.
        if (!PhotonNetwork.InRoom || !SemiFunc.IsMasterClient())
        {
            SpectateHistoryCore.Reset();
            return;
        }
        var room = PhotonNetwork.CurrentRoom;
        var self = PhotonNetwork.LocalPlayer?.ActorNumber ?? 0;
        var now = HistoryNow;
        // Drains every watch due at this tick, not just one.
        while (SpectateHistoryCore.TryTakeDue(now, out var actor, out var target))
        {
            var player = room?.GetPlayer(actor);
            // A watch whose watcher or target left, or whose watcher no longer holds it, is
            // stopped rather than recorded.
            if (player == null || room?.GetPlayer(target) == null || !SpectateProtection.Contains(actor))
            {
                SpectateHistoryCore.Stop(actor);
                continue;
            }
            var avatar = PlayerRegistry.Instance.AvatarForActor(target);
            if (actor == self)
                // Our own watch is recorded as the host's.
                Record(target, avatar, null, null, 0);
            else
                Record(target, avatar, player.NickName, PlayerRegistry.Instance.Resolve(actor) ?? "", actor);
        }
    }

    /// <summary>
    /// One log line and one audit record per watch start.
    /// </summary>
    internal static void Record(int targetActor, PlayerAvatar? target, string? senderName, string? senderSteamId, int senderActor)
    {
        var targetName = target != null ? SemiFunc.PlayerGetName(target) : null;
        if (string.IsNullOrEmpty(targetName))
            // Fall back to the actor's Photon nick.
            targetName = Photon.Pun.PhotonNetwork.CurrentRoom?.GetPlayer(targetActor)?.NickName;
        var targetSteamId = PlayerRegistry.Instance.Resolve(targetActor) ?? "";

        Plugin.Logger.LogInfo($"Spectate of actor {targetActor} started by {(senderName ?? "the host")}");
        AuditEvents.SpectateStarted(targetName ?? "Unknown", targetSteamId, targetActor, senderName, senderSteamId, senderActor);
    }

    /// <summary>
    /// Throttle keyed on the sender's apparent <c>ActorNumber</c>.
    /// </summary>
    private static readonly LogThrottle<int> refusalLog = new(RefusalLogWindowSeconds);

    /// <summary>
    /// Shared "+N more suppressed in the last Ns" logger for the refusal paths, throttled per
    /// apparent actor.
    /// </summary>
    private static void LogRefusal(int actor, string line)
    {
        // One line per actor per 5 s at most; later lines report how many were suppressed.
        if (!refusalLog.TryTake(actor, UnityEngine.Time.realtimeSinceStartup, out var suppressed))
            return;
        Plugin.Logger.LogInfo(line + (suppressed > 0
            ? $" (+{suppressed} more from this actor in the last {RefusalLogWindowSeconds:0} s not logged)" : ""));
    }

    /// <summary>
    /// Clears the refusal throttle and all pending history, for every actor.
    /// </summary>
    internal static void ResetLimits()
    {
        refusalLog.Clear();
        SpectateHistoryCore.Reset();
    }

    /// <summary>
    /// Per-actor counterpart of ResetLimits.
    /// </summary>
    internal static void ForgetActor(int actor)
    {
        refusalLog.Forget(actor);
        SpectateHistoryCore.Forget(actor);
    }
}
