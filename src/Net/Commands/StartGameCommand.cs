using SharePermissions.Core;

namespace SharePermissions.Net.Commands;

/// <summary>
/// Host-side: a granted moderator asks the host to start the game. The host runs its own
/// countdown when the lobby allows it, rate limited per sender, and audits the request.
/// </summary>
internal sealed class StartGameCommand : ICommandHandler
{
    internal const string WireName = "StartGame";

    public string Name => WireName;

    public int MinArgs => 0;

    public bool HostOnly => true;

    public Players.ModeratorCaps RequiredCaps => Players.ModeratorCaps.RunControl;

    public void Execute(CommandContext ctx)
    {
        // The countdown only begins when the host could begin one itself.
        if (!StartCountdown.CanBeginHostAuthoritative)
        {
            RunControlCooldown.LogIgnored(ctx.SenderActorNumber,
                $"StartGame from {ctx.SenderName} ignored - not in the lobby menu, a player is joining, or a countdown is already running");
            return;
        }

        // Keeps a moderator from relaunching the countdown over and over.
        if (!RunControlCooldown.Allow(ctx.SenderActorNumber)) return;

        Plugin.Logger.LogInfo("Network event: StartGame command received.");
        // Audited before the countdown begins, and only for requests that pass both checks.
        AuditEvents.StartGameRequest(ctx.SenderName, ctx.SenderSteamId);
        StartCountdown.BeginHostAuthoritative(LobbyRules.StartCountdownSeconds);
    }
}
