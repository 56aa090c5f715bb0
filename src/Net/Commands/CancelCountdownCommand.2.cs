/*
 * Handles the argument-less CancelCountdown message from any member by clearing only the local
 * countdown display.
 */
namespace SharePermissions.Net.Commands
{
    /// <summary>
    /// Clears the local start-countdown display.
    /// </summary>
    internal sealed class CancelCountdownCommand : ICommandHandler
    {
        internal const string WireName = "CancelCountdown";

        public string Name { get { return WireName; } }
        public int MinArgs { get { return 0; } }
        public bool HostOnly { get { return false; } }
        public SharePermissions.Players.ModeratorCaps RequiredCaps { get { return SharePermissions.Players.ModeratorCaps.None; } }

        public void Execute(CommandContext ctx)
        {
            // Only the display is cleared here; the host-authoritative cancel is the separate path
            // that CancelCountdownRequestCommand takes after its RunControl check.
            StartCountdown.CancelDisplayOnly();
        }
    }
}
