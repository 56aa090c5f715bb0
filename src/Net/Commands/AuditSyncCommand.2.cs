/*
 * Admits AuditSync entries from any sender into the audit log, and shows a notification when a
 * second argument is present. Each entry must pass a per-session count ceiling and then a
 * real-time token bucket. All of that limiter state is static and shared by every sender, and
 * ResetLimits restores a full bucket and a zero count.
 */
using SharePermissions.Core;
using SharePermissions.Players;

namespace SharePermissions.Net.Commands;

internal sealed class AuditSyncCommand : ICommandHandler
{
    internal const string WireName = "AuditSync";

    // Token bucket - a sender firing continuously is throttled to 25/s sustained,
    // 150 burst, before anything reaches the audit log or the notifications.
    // Refilled in real time, so a paused game does not starve it.
    private const float BurstCapacity = 150f, RefillPerSecond = 25f;
    // Per-session ceiling on synced entries.
    private const int MaxSyncedPerSession = 10000;
    /// <summary>
    /// tokens starts full; a lastRefillTime of 0 means no refill has been timed yet.
    /// </summary>
    private static float tokens = BurstCapacity, lastRefillTime;
    private static int syncedThisSession;
    private static bool ceilingLogged;

    internal static void ResetLimits()
    {
        tokens = BurstCapacity; lastRefillTime = 0f;
        syncedThisSession = 0; ceilingLogged = false;
    }

    public string Name => WireName;
    public int MinArgs => 1;
    public bool HostOnly => false;
    public ModeratorCaps RequiredCaps => ModeratorCaps.None;

    public void Execute(CommandContext ctx)
    {
        // A refused entry is dropped before anything is read, so neither the log nor the
        // notification sees it.
        if (!AllowEntry()) return;
        string wire = ctx.ArgString(0);
        Core.AuditLog.AddSynced(wire);
        if (ctx.Args.Length > 1)
            UI.NotificationCenter.OnAuditEntry(wire, ctx.ArgString(1));
    }

    // Memory and disk are capped - this is what stops a moderator from burying real
    // entries under noise.
    private static bool AllowEntry()
    {
        // The ceiling is checked before the bucket, so entries past it consume no tokens, and
        // ceilingLogged keeps the warning to one line until ResetLimits.
        if (syncedThisSession >= MaxSyncedPerSession)
        {
            if (!ceilingLogged)
            {
                ceilingLogged = true;
                Plugin.Logger.LogWarning(
                    $"AuditSync: per-session cap of {MaxSyncedPerSession} synced entries reached - dropping further entries this session");
            }
            return false;
        }
        float now = UnityEngine.Time.unscaledTime;
        // The first timed call starts the clock, so it gets no refill credit.
        if (lastRefillTime <= 0f) lastRefillTime = now;
        // Example: with 100 tokens and 2 s since the last call, 100 + 2 × 25 = 150, which is the
        // cap; 20 s idle also yields 150.
        tokens = UnityEngine.Mathf.Min(BurstCapacity, tokens + (now - lastRefillTime) * RefillPerSecond);
        lastRefillTime = now;
        if (tokens < 1f) return false;
        tokens -= 1f;
        syncedThisSession++;
        return true;
    }
}
