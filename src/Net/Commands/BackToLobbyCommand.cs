/*
 * Moderator-to-host request that sends the current run back to the lobby. The host first checks
 * that a run is in progress, then applies the per-sender run-control cooldown, and only then
 * audits the request and returns to the lobby.
 */
using SharePermissions.Core;
using SharePermissions.Players;

namespace SharePermissions.Net.Commands
{
    internal sealed class BackToLobbyCommand : ICommandHandler
    {
        internal const string WireName = "BackToLobby";

        public string Name => WireName;
        public int MinArgs => 0;
        public bool HostOnly => true;

        public ModeratorCaps RequiredCaps => ModeratorCaps.RunControl;

        public void Execute(CommandContext ctx)
        {
            // This check comes before the cooldown, so a request made outside a run goes only
            // through LogIgnored and never reaches Allow.
            if (!GameActions.CanReturnToLobby)
            {
                RunControlCooldown.LogIgnored(ctx.SenderActorNumber,
                    $"BackToLobby from {ctx.SenderName} ignored - not in a run");
                return;
            }

            if (!RunControlCooldown.Allow(ctx.SenderActorNumber))
                return;

            Plugin.Logger.LogInfo("Network event: BackToLobby command received.");
            Core.AuditEvents.BackToLobbyRequest(ctx.SenderName, ctx.SenderSteamId);
            GameActions.ReturnToLobby();
        }
    }
}
