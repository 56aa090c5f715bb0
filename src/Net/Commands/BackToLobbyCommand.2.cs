/*
 * Handles the host-only BackToLobby command: it returns the game to the lobby only during a run
 * and when the sender's run-control cooldown allows, and records the request first.
 */
using SharePermissions.Core;
using SharePermissions.Players;

namespace SharePermissions.Net.Commands;

internal sealed class BackToLobbyCommand : ICommandHandler
{
    internal const string WireName = "BackToLobby";

    public string Name => WireName;
    public int MinArgs => 0;
    public bool HostOnly => true;
    public ModeratorCaps RequiredCaps => ModeratorCaps.RunControl;

    public void Execute(CommandContext ctx)
    {
        // Only possible while the game can return to the lobby.
        if (!GameActions.CanReturnToLobby)
        {
            RunControlCooldown.LogIgnored(ctx.SenderActorNumber, $"BackToLobby from {ctx.SenderName} ignored - not in a run"); return;
        }
        // A request that passes the run check but fails the cooldown returns silently, with no log
        // or audit entry.
        if (!RunControlCooldown.Allow(ctx.SenderActorNumber)) return;
        Plugin.Logger.LogInfo("Network event: BackToLobby command received.");
        AuditEvents.BackToLobbyRequest(ctx.SenderName, ctx.SenderSteamId);
        GameActions.ReturnToLobby();
    }
}
