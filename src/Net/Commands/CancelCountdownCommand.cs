using SharePermissions.Players;

namespace SharePermissions.Net.Commands
{
    // Host → everyone: abandon the countdown display. No per-client
    // setting turns the clear off.
    internal sealed class CancelCountdownCommand : ICommandHandler
    {
        internal const string WireName = "CancelCountdown";

        public string Name => WireName;
        public int MinArgs => 0;
        public bool HostOnly => false;

        public ModeratorCaps RequiredCaps => ModeratorCaps.None;

        public void Execute(CommandContext ctx)
        {
            // Only the display is cleared here. The host's countdown itself is stopped through
            // CancelCountdownRequestCommand.
            StartCountdown.CancelDisplayOnly();
        }
    }
}
