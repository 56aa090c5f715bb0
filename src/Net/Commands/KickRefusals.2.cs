using UnityEngine;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;

namespace SharePermissions.Net.Commands
{
    // Shared handling of refused requests. Two outputs, both rate-limited per sender actor
    // (log = 1 line per 5 s, replies = 1 per 1 s):
    // - Log: the operator-visible rejection line.
    // - Reply: a ModRequestRefused(command, reason) message to the sender's actor only.
    internal static class KickRefusals
    {
        private const float RefusalLogWindowSeconds = 5f;
        private const float ReplyWindowSeconds = 1f;
        /// <summary>
        /// Separate throttles let a sender get a reply each second even while its log lines are
        /// limited to one per 5 s.
        /// </summary>
        private static readonly LogThrottle<int> refusalLog = new LogThrottle<int>(RefusalLogWindowSeconds);
        private static readonly LogThrottle<int> replies = new LogThrottle<int>(ReplyWindowSeconds);

        // Argument cap for the log preview.
        private const int MaxLoggedArgLength = 40;

        internal static void ResetLimits()
        {
            refusalLog.Clear();
            replies.Clear();
        }

        /// <summary>
        /// Drops the throttle state for one actor, so a later holder of that actor number starts
        /// fresh.
        /// </summary>
        internal static void ForgetActor(int actor)
        {
            refusalLog.Forget(actor);
            replies.Forget(actor);
        }

        // Bounded, rich-text-stripped preview of a wire argument for logging.
        internal static string SafeArg(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "none";
            // The raw text is truncated before stripping, which bounds the stripping work for long
            // wire args.
            string bounded = MenuUiHelpers.TruncateSafe(raw, 80);
            string cleaned = MenuUiHelpers.StripRichText(bounded).Trim();
            if (cleaned.Length == 0) return "none";
            // Example: a 55-character cleaned value is logged as its first 40 characters plus
            // "...".
            return cleaned.Length <= MaxLoggedArgLength
                ? cleaned
                : MenuUiHelpers.TruncateSafe(cleaned, MaxLoggedArgLength) + "...";
        }

        internal static string Requester(CommandContext ctx)
        {
            string name = MenuUiHelpers.SanitizePlayerName(ctx.SenderName, "Unknown");
            return $"{name} (actor {ctx.SenderActorNumber}, {SafeArg(ctx.SenderSteamId)})";
        }

        internal static void Log(CommandContext ctx, string line)
        {
            int suppressed;
            if (!refusalLog.TryTake(ctx.SenderActorNumber, Time.realtimeSinceStartup, out suppressed)) return;
            Plugin.Logger.LogWarning(suppressed > 0
                ? $"{line} (+{suppressed} more refusals for this actor in the last {RefusalLogWindowSeconds:0} s not logged)"
                : line);
        }

        internal static void Reply(CommandContext ctx, string command, string reason)
        {
            // Senders that are the master client or have no positive actor number are never
            // replied to.
            if (ctx.SenderIsMaster || ctx.SenderActorNumber <= 0) return; // never reply to ourselves
            int suppressed;
            if (!replies.TryTake(ctx.SenderActorNumber, Time.realtimeSinceStartup, out suppressed)) return;
            CommandSender.SendToActors("ModRequestRefused", new object[] { command, reason },
                new int[] { ctx.SenderActorNumber });
        }

        // One-call form: log AND reply (both rate-limited; see the class comment).
        internal static void Refuse(CommandContext ctx, string command, string reason, string line)
        {
            Log(ctx, line);
            Reply(ctx, command, reason);
        }

        // The removal-reason argument: a normalized preset key, or "" when absent or not a
        // preset key.
        internal static string ReasonArg(CommandContext ctx, int index)
        {
            string raw = ctx.OptionalArgString(index);
            if (string.IsNullOrEmpty(raw)) return "";
            string key = RemovalReasons.Normalize(raw);
            // "flood" is rejected, so a client cannot disguise its request as an auto-kick reason.
            if (key.Length == 0 || key == KickGhostPlayerCommand.FloodSource)
            {
                KickRefusals.Log(ctx, $"Removal reason '{SafeArg(raw)}' from player:{Requester(ctx)} is not one of " +
                    "the presets - recorded without a reason");
                return "";
            }
            return key;
        }
    }
}
