/*
 * Stores the host's wait before this player may start another 1-on-1 in Voice1on1Local, stamped
 * with the arrival time on the unscaled real-time clock, and logs the seconds stored.
 */
using SharePermissions.Core;
using SharePermissions.Players;

namespace SharePermissions.Net.Commands
{
    /// <summary>
    /// The host's wait before this player's next 1-on-1, stored locally.
    /// </summary>
    internal sealed class Voice1on1WaitCommand : ICommandHandler
    {
        internal const string WireName = "Voice1on1Wait";
        public string Name => WireName;
        public int MinArgs => 1;
        public bool HostOnly => false;
        public ModeratorCaps RequiredCaps => ModeratorCaps.None;

        public void Execute(CommandContext ctx)
        {
            // Unlike the cooldown path in Voice1on1StatusCommand, no one-second floor is applied
            // here; whatever ParseWaitSeconds returns is stored.
            int seconds = Voice1on1Local.ParseWaitSeconds(ctx.ArgString(0));
            Voice1on1Local.SetWait(seconds, UnityEngine.Time.realtimeSinceStartup);
            Plugin.Logger.LogInfo($"1-on-1: the host set a {seconds} s wait before the next call this player starts");
        }
    }
}
