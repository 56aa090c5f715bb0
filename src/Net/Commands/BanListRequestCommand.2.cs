/*
 * Serves a moderator's request for the ban list on the host by sending a snapshot to that sender
 * alone, at most once per sender within the cooldown.
 */
using System.Collections.Generic;
using SharePermissions.Players;

namespace SharePermissions.Net.Commands;

internal sealed class BanListRequestCommand : ICommandHandler
{
    internal const string WireName = "BanListRequest";

    // A caller is answered at most once per 2 s. The request only sends a snapshot,
    // it never lifts anything.
    internal const float CooldownSeconds = 2f;

    /// <summary>
    /// Maps sender actor number to the realtimeSinceStartup of its last served request.
    /// </summary>
    private static readonly Dictionary<int, float> LastServedAt = new();

    public string Name => WireName;
    public int MinArgs => 0;
    public bool HostOnly => true;
    public ModeratorCaps RequiredCaps => ModeratorCaps.None; // view-only
    internal static void ResetRateLimit() => LastServedAt.Clear();

    // Forgets one actor, so a recycled actor number starts with a clean cooldown.
    internal static void ForgetActor(int actor) => LastServedAt.Remove(actor);

    public void Execute(CommandContext ctx)
    {
        float now = UnityEngine.Time.realtimeSinceStartup;
        if (LastServedAt.TryGetValue(ctx.SenderActorNumber, out var last)
            && now - last < CooldownSeconds) return;
        // The stamp is written before sending, so a burst of requests gets one snapshot per 2 s.
        LastServedAt[ctx.SenderActorNumber] = now;

        BanSync.SendListTo(ctx.SenderActorNumber);
    }
}
