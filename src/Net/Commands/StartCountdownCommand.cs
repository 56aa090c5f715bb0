using SharePermissions.Core;

namespace SharePermissions.Net.Commands;

/// <summary>
/// Display-only: shows the host's start countdown on clients; the mod never moves anyone.
/// </summary>
internal sealed class StartCountdownCommand : ICommandHandler
{
    internal const string WireName = "StartCountdown";

    public string Name => WireName;

    public int MinArgs => 1;

    public bool HostOnly => false;

    public Players.ModeratorCaps RequiredCaps => Players.ModeratorCaps.None;

    public void Execute(CommandContext ctx)
    {
        // An argument that does not parse as an integer falls back to 5 seconds.
        var seconds = int.TryParse(ctx.ArgString(0), out var s) ? s : 5;
        StartCountdown.BeginDisplayOnly(seconds);
    }
}
