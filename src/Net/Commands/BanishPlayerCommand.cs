using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using SharePermissions.Core;
using SharePermissions.Players;

namespace SharePermissions.Net.Commands
{
    // Moderator → host: banish or unbanish the chosen player. The host
    // decides and answers the asker with a BanishPlayerResult token.
    internal sealed class BanishPlayerCommand : ICommandHandler
    {
        internal const string WireName = "BanishPlayer";

        // Per actor: one ask a second keeps a misbehaving client from
        // turning into a request storm toward the host.
        private const float RequestWindowSeconds = 1f;
        private const float RefusalLogWindowSeconds = 10f;
        private static readonly Dictionary<int, float> lastRequestAt = new Dictionary<int, float>();

        // Refusal lines are throttled per asker per window, with the
        // spared count on the next line that is logged.
        private static readonly LogThrottle<int> refusalLog =
            new LogThrottle<int>(RefusalLogWindowSeconds);

        public string Name => WireName;
        public int MinArgs => 2;
        public bool HostOnly => true;

        public ModeratorCaps RequiredCaps => ModeratorCaps.Banish;

        public void Execute(CommandContext ctx)
        {
            var actor = ctx.SenderActorNumber;
            // Malformed input is refused here - an out-of-range value would
            // otherwise arrive as an actor number that no player holds.
            if (!int.TryParse(ctx.ArgString(0), NumberStyles.None,
                    CultureInfo.InvariantCulture, out var target) || target <= 0)
            {
                LogRefusal(actor, $"BanishPlayer from {ctx.SenderName} dropped - malformed target actor");
                return;
            }
            // Exactly the two values the client sends.
            var switchValue = ctx.ArgString(1);
            if (switchValue != "1" && switchValue != "0")
            {
                LogRefusal(actor, $"BanishPlayer from {ctx.SenderName} dropped - malformed switch");
                return;
            }
            // The window is stamped only for well-formed requests. Example: accepted at 5.0 s, the
            // next request is dropped until 6.0 s.
            var now = UnityEngine.Time.realtimeSinceStartup;
            if (lastRequestAt.TryGetValue(actor, out var last) && now - last < RequestWindowSeconds)
            {
                LogRefusal(actor,
                    $"BanishPlayer from {ctx.SenderName} dropped - inside the {RequestWindowSeconds:0} s request window");
                return;
            }
            lastRequestAt[actor] = now;

            // Requester 0 and byHost stay reserved for the host's own menu.
            var outcome = Run(target, switchValue == "1",
                requester: actor, byHost: false, ctx.SenderName, ctx.SenderSteamId);
            // A result is sent back for every outcome, refusals included, so the asker always gets
            // a toast.
            if (outcome != BanishOutcome.Banished && outcome != BanishOutcome.Unbanished)
                LogRefusal(actor, $"BanishPlayer from {ctx.SenderName} refused - {BanishPlayerResultCommand.TokenFor(outcome)}");
            // The reply goes only to the asker. The target is written in invariant digits to match
            // the client's NumberStyles.None parse.
            CommandSender.SendToActors(BanishPlayerResultCommand.WireName,
                new object[] { BanishPlayerResultCommand.TokenFor(outcome), target.ToString(CultureInfo.InvariantCulture) },
                new[] { actor });
        }

        // The one path both the remote request and the host's own menu
        // (requester 0, byHost) walk, so the refusal is decided here and
        // nowhere a caller could skip it.
        internal static BanishOutcome Run(int targetActor, bool banish, int requester,
            bool byHost, string senderName, string senderSteamId)
        {
            PlayerAvatar body;
            BanishOutcome outcome;
            // Unbanishing skips the protection check entirely. Only a banish is weighed by
            // Banish.Allowed.
            if (!banish)
                outcome = Banish.Stop(targetActor, out body);
            else
            {
                var protectedTarget = ProtectedPlayers.IsProtectedActor(targetActor);
                var moderator = AuthorizedActors.IsModeratorActor(targetActor);
                if (!Banish.Allowed(targetActor, requester, byHost, moderator, protectedTarget))
                {
                    // Every refusal from Banish.Allowed reaches the asker as Protected, whatever
                    // its cause.
                    outcome = BanishOutcome.Protected;
                    body = null;
                }
                else
                {
                    outcome = Banish.Start(targetActor, requester, out body);
                }
            }
            // Only a change that actually happened is logged and audited.
            if (outcome == BanishOutcome.Banished || outcome == BanishOutcome.Unbanished)
            {
                // A successful change with a null body is neither logged nor audited.
                if (body != null)
                {
                    var name = SemiFunc.PlayerGetName(body) ?? "Unknown";
                    var steamId = SemiFunc.PlayerGetSteamID(body) ?? "";
                    Plugin.Logger.LogInfo(
                        $"{(banish ? "Banished" : "Unbanished")} {name} ({steamId}), for {(byHost ? "the host" : senderName)}");
                    // For the host's own action, the requester fields are audited as null, null
                    // and 0.
                    Core.AuditEvents.PlayerBanished(banish, name, steamId, targetActor,
                        byHost ? null : senderName ?? "Unknown", byHost ? null : senderSteamId,
                        byHost ? 0 : requester);
                }
            }
            return outcome;
        }

        // Throttled per actor per window with the spared count beside it,
        // so a scripted asker retrying every second cannot flood the log.
        private static void LogRefusal(int actor, string line)
        {
            // False means this actor's line is suppressed inside the current window. The
            // suppressed lines are counted into the next logged line.
            if (!refusalLog.TryTake(actor, UnityEngine.Time.realtimeSinceStartup, out var spared)) return;
            Plugin.Logger.LogInfo(spared > 0
                ? line + $" (+{spared} more from this actor in the last {RefusalLogWindowSeconds:0} s not logged)"
                : line);
        }

        // Test seam: the throttles would otherwise leak between tests.
        internal static void ResetLimits()
        {
            refusalLog.Clear();
            lastRequestAt.Clear();
        }

        internal static void ForgetActor(int actor)
        {
            refusalLog.Forget(actor);
            lastRequestAt.Remove(actor);
        }
    }
}
