using SharePermissions.Core;
using SharePermissions.Players;

namespace SharePermissions.Net.Commands
{
    /// <summary>
    /// A moderator with RunControl asks the host to cancel the running start countdown.
    /// </summary>
    internal sealed class CancelCountdownRequestCommand : ICommandHandler
    {
        internal const string WireName = "CancelCountdownRequest";

        public string Name { get { return WireName; } }
        public int MinArgs { get { return 0; } }
        public bool HostOnly { get { return true; } }
        public SharePermissions.Players.ModeratorCaps RequiredCaps { get { return SharePermissions.Players.ModeratorCaps.RunControl; } }

        /// <summary>
        /// Host-only and gated on RunControl, so only the host acts on it and senders without that
        /// capability never get this far.
        /// </summary>
        public void Execute(CommandContext ctx)
        {
            // With no countdown active, nothing is audited, so repeated requests leave no trail.
            if (!StartCountdown.Active) return; // No-op if no countdown
            AuditEvents.CountdownCancelledByModerator(ctx.SenderName, ctx.SenderSteamId);
            // The audit entry is written before the cancel, so it still records the sender if the
            // cancel throws.
            StartCountdown.CancelHostAuthoritative();
        }
    }
}
