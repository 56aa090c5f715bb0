using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;

namespace SharePermissions.Net.Commands;

/// <summary>
/// How this host logs a refused removal request and answers the requesting client with
/// <c>ModRequestRefused</c>. Both the log and the answers are rate-limited per requester.
/// </summary>
internal static class KickRefusals
{
    private const float RefusalLogWindowSeconds = 5f;
    /// <summary>Answers are rationed per requester, so a peer cannot make the host send refusals as
    /// fast as it sends requests.</summary>
    private const float ReplyWindowSeconds = 1f;
    private static readonly LogThrottle<int> refusalLog = new(RefusalLogWindowSeconds);
    /// <summary>
    /// Separate limiters: a sender can get one refusal answer per second while its log lines are
    /// rationed over five.
    /// </summary>
    private static readonly LogThrottle<int> replies = new(ReplyWindowSeconds);
    /// <summary>Peer-supplied ids and names are clamped to this length in log lines.</summary>
    private const int MaxLoggedArgLength = 40;

    /// <summary>Clear both per-actor limiters.</summary>
    internal static void ResetLimits() { refusalLog.Clear(); replies.Clear(); }

    /// <summary>Remove one actor number's rows from both limiters.</summary>
    internal static void ForgetActor(int actor) { refusalLog.Forget(actor); replies.Forget(actor); }

    /// <summary>A peer-supplied argument as it may appear in this file's log lines: rich text stripped
    /// and clamped to <see cref="MaxLoggedArgLength"/>; "none" when empty.</summary>
    internal static string SafeArg(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return "none";
        // Clamp before stripping tags to bound the work on long input; e.g. 100 plain characters
        // keep 80, then show 40 plus "...".
        string truncated = MenuUiHelpers.TruncateSafe(raw, 80);
        string visible = MenuUiHelpers.StripRichText(truncated).Trim();
        // Input that is only tags or whitespace logs as "none" too.
        if (visible.Length == 0) return "none";
        return visible.Length <= MaxLoggedArgLength
            ? visible
            : MenuUiHelpers.TruncateSafe(visible, MaxLoggedArgLength) + "...";
    }

    /// <summary>A requester as the logs name one: sanitized display name, then actor number and ID.</summary>
    internal static string Requester(CommandContext ctx) =>
        $"{MenuUiHelpers.SanitizePlayerName(ctx.SenderName, "Unknown")} (actor {ctx.SenderActorNumber}, {SafeArg(ctx.SenderSteamId)})";

    /// <summary>Log a refusal, rate-limited per requester with a count of the dropped lines folded
    /// into the next line.</summary>
    internal static void Log(CommandContext ctx, string line)
    {
        // When TryTake refuses, the line is dropped; the throttle counts it and the next line that
        // passes reports the count.
        if (!refusalLog.TryTake(ctx.SenderActorNumber, UnityEngine.Time.realtimeSinceStartup, out int suppressed))
            return;
        Plugin.Logger.LogWarning(suppressed > 0
            ? $"{line} (+{suppressed} more refusals for this actor in the last {RefusalLogWindowSeconds:0} s not logged)"
            : line);
    }

    /// <summary>Answer a refused removal. <paramref name="reason"/> is a fixed vocabulary, never an ID:
    /// <c>moderator</c>, <c>protected</c>, <c>left</c>, <c>loading</c>, <c>mismatch</c>,
    /// <c>reserved_id</c> and <c>shared_id</c>. The host itself is never answered.</summary>
    internal static void Reply(CommandContext ctx, string command, string reason)
    {
        // An actor number of 0 or below has no one to address.
        if (ctx.SenderIsMaster || ctx.SenderActorNumber <= 0) return;
        // Answers over the limit are dropped without any count.
        if (!replies.TryTake(ctx.SenderActorNumber, UnityEngine.Time.realtimeSinceStartup, out _))
            return;
        CommandSender.SendToActors("ModRequestRefused", new object[] { command, reason }, ctx.SenderActorNumber);
    }

    /// <summary>Log a refusal and answer the sender.</summary>
    internal static void Refuse(CommandContext ctx, string command, string reason, string line)
    {
        Log(ctx, line);
        Reply(ctx, command, reason);
    }

    /// <summary>The optional removal reason at <paramref name="index"/>, normalized. Empty when absent.
    /// A present value that is not one of the presets is logged and recorded as empty.</summary>
    internal static string ReasonArg(CommandContext ctx, int index)
    {
        string arg = ctx.OptionalArgString(index);
        if (string.IsNullOrEmpty(arg)) return "";
        string normalized = RemovalReasons.Normalize(arg);
        // "flood" is refused as a peer-supplied reason, so only the flood-defence path can record
        // that marker.
        if (normalized.Length == 0 || normalized == KickGhostPlayerCommand.FloodSource)
        {
            Log(ctx, $"Removal reason '{SafeArg(arg)}' from player:{Requester(ctx)} is not one of the presets - recorded without a reason");
            return "";
        }
        return normalized;
    }
}
