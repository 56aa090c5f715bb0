using System.Collections.Generic;
using SharePermissions.Core;

namespace SharePermissions.Net.Commands;

/// <summary>
/// Per-sender cooldown for run-control commands, so a granted moderator cannot restart the
/// countdown over and over. 1 s per actor.
/// </summary>
internal static class RunControlCooldown
{
    /// <summary>
    /// Unscaled real time, so pausing or slowing game time does not shorten or stretch the
    /// cooldown.
    /// </summary>
    internal const float CooldownSeconds = 1f;
    private const float RefusalLogWindowSeconds = 5f;

    private static readonly Dictionary<int, float> LastAcceptedAt = new();

    /// <summary>
    /// Throttles the cooldown-refusal log lines per actor.
    /// </summary>
    private static readonly LogThrottle<int> refusalLog = new(RefusalLogWindowSeconds);

    /// <summary>
    /// Lines about run-control commands the handler ignored for any other reason (not in the lobby
    /// menu, a player joining, or a countdown already running). Own window, throttled per actor.
    /// </summary>
    private static readonly LogThrottle<int> ignoredLog = new(RefusalLogWindowSeconds);

    /// <summary>
    /// True if a countdown may start now; rate-limits per actor.
    /// </summary>
    internal static bool Allow(int actor)
    {
        var now = UnityEngine.Time.realtimeSinceStartup;
        // Only accepted calls stamp the time, so refused attempts never extend the wait: accepted
        // at 10.0 s, refused at 10.5 s, accepted again at 11.0 s.
        if (LastAcceptedAt.TryGetValue(actor, out var last) && now - last < CooldownSeconds)
        {
            // At most one cooldown line per actor per 5 s; the next line that gets through reports
            // how many were swallowed.
            if (refusalLog.TryTake(actor, now, out var suppressed))
                Plugin.Logger.LogInfo(
                    $"Run-control command from actor {actor} inside the {CooldownSeconds:0.#} s cooldown - dropped"
                    + (suppressed > 0 ? $" (+{suppressed} more from this actor in the last {RefusalLogWindowSeconds:0} s not logged)" : ""));
            return false;
        }

        LastAcceptedAt[actor] = now;
        return true;
    }

    /// <summary>
    /// Draws down the ignored-command throttle and logs the given line unless throttled
    /// (suppressed count appended).
    /// </summary>
    internal static void LogIgnored(int actor, string line)
    {
        // A separate throttle from the cooldown one, so ignored-state lines and cooldown lines
        // never suppress each other.
        if (!ignoredLog.TryTake(actor, UnityEngine.Time.realtimeSinceStartup, out var suppressed))
            return;

        Plugin.Logger.LogInfo(line + (suppressed > 0
            ? $" (+{suppressed} more ignored from this actor in the last {RefusalLogWindowSeconds:0} s not logged)" : ""));
    }

    /// <summary>
    /// Clears every actor's state, cooldown stamps and both log throttles together.
    /// </summary>
    internal static void Reset()
    {
        LastAcceptedAt.Clear();
        refusalLog.Clear();
        ignoredLog.Clear();
    }

    /// <summary>
    /// Drops one sender's counters when it leaves.
    /// </summary>
    internal static void Forget(int actor)
    {
        LastAcceptedAt.Remove(actor);
        refusalLog.Forget(actor);
        ignoredLog.Forget(actor);
    }
}
