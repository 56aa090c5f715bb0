/*
 * Takes the host's wait from the first argument and stores it with the current real-time clock, so
 * the local player's next 1-on-1 is held back.
 */
using SharePermissions.Core;

namespace SharePermissions.Net.Commands;

/// <summary>
/// The host's wait, in seconds, before this player may start another 1-on-1.
/// </summary>
internal sealed class Voice1on1WaitCommand : ICommandHandler
{
    internal const string WireName = "Voice1on1Wait";

    public string Name => WireName;
    public int MinArgs => 1;
    public bool HostOnly => false;
    public Players.ModeratorCaps RequiredCaps => Players.ModeratorCaps.None;

    public void Execute(CommandContext ctx)
    {
        var seconds = Players.Voice1on1Local.ParseWaitSeconds(ctx.ArgString(0));
        // Unlike the cooldown status, this parsed value is stored without being raised to at least
        // 1 second.
        Players.Voice1on1Local.SetWait(seconds, UnityEngine.Time.realtimeSinceStartup);
        Plugin.Logger.LogInfo(
            $"1-on-1: the host set a {seconds} s wait before the next call this player starts");
    }
}
