using SharePermissions.Core;
using SharePermissions.Players;

namespace SharePermissions.Net.Commands
{
    /// <summary>
    /// Shows the host's start countdown on this client, display only.
    /// </summary>
    internal sealed class StartCountdownCommand : ICommandHandler
    {
        internal const string WireName = "StartCountdown";
        public string Name => WireName;

        // Not HostOnly: every client shows the countdown the host announced.
        public bool HostOnly => false;

        public int MinArgs => 1;
        public ModeratorCaps RequiredCaps => ModeratorCaps.None;

        public void Execute(CommandContext ctx)
        {
            // The number is parsed with the current culture, and any unparsable value falls back
            // to a five-second display.
            int seconds = int.TryParse(ctx.ArgString(0), out var parsed) ? parsed : 5;
            StartCountdown.BeginDisplayOnly(seconds);
        }
    }

    /// <summary>
    /// The forwarded start action: when a non-host moderator presses start, their
    /// client sends this to the host, who re-checks their run-control grant
    /// (<c>RequiredCaps</c>) and, if allowed, runs <see cref="StartCountdown.BeginHostAuthoritative"/>.
    /// </summary>
    internal sealed class StartGameCommand : ICommandHandler
    {
        internal const string WireName = "StartGame";
        public string Name => WireName;
        public int MinArgs => 0;
        /// <summary>
        /// Host authoritative: a moderator's request lands here, the host checks the
        /// sender's grant, and only then runs the countdown.
        /// </summary>
        public bool HostOnly => true;
        public ModeratorCaps RequiredCaps => ModeratorCaps.RunControl;

        public void Execute(CommandContext ctx)
        {
            // One rate limit shared across run control, not one per command, so a
            // requester cannot alternate commands to slip past it.
            if (!StartCountdown.CanBeginHostAuthoritative)
            {
                // A request that arrives while the host is not in the menu, a player
                // is joining, or a countdown is already running gets nothing.
                // Checking this before spending the per-actor rate limit keeps a
                // state mismatch from eating the requester's budget.
                RunControlCooldown.LogIgnored(ctx.SenderActorNumber, $"StartGame from {ctx.SenderName} ignored - not in the lobby menu, a player is joining, or a countdown is already running");
                // Returns before the cooldown check, so a request refused for state reasons does
                // not stamp the requester.
                return;
            }
            if (!RunControlCooldown.Allow(ctx.SenderActorNumber))
                return;
            Plugin.Logger.LogInfo("Network event: StartGame command received.");
            // Audited only after both the state check and the cooldown pass, so dropped requests
            // leave no audit entry.
            AuditEvents.StartGameRequest(ctx.SenderName, ctx.SenderSteamId);

            // The length comes from the host's config; the requester sends no arguments and cannot
            // choose it.
            int seconds = ModConfig.StartCountdownSeconds.Value;

            StartCountdown.BeginHostAuthoritative(seconds);
        }
    }
}
