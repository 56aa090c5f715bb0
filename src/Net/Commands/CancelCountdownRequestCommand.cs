using Photon.Pun;
using SharePermissions.Players;

namespace SharePermissions.Net.Commands
{
    // Moderator → host: abandon the countdown the host is running.
    // HostOnly like the other run controls - the abort path lives in
    // one place and clients cannot reach it directly.
    internal sealed class CancelCountdownRequestCommand : ICommandHandler
    {
        internal const string WireName = "CancelCountdownRequest";

        public string Name => WireName;
        public int MinArgs => 0;
        public bool HostOnly => true;

        public ModeratorCaps RequiredCaps => ModeratorCaps.RunControl;

        public void Execute(CommandContext ctx)
        {
            // With no countdown active, nothing is audited and the requester gets no reply.
            if (!StartCountdown.Active) return;
            // The audit comes before the cancel, so it is written even if the cancel path does
            // more than end the countdown.
            Core.AuditEvents.CountdownCancelledByModerator(
                ctx.SenderName, ctx.SenderSteamId);
            StartCountdown.CancelHostAuthoritative();
        }
    }
}
