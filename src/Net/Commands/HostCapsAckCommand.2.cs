/*
 * Stores the host's capability string from a HostCapsAck message and, when it reports avatar
 * support, rearms the own-avatar reporter so that report goes out again.
 */
using SharePermissions.Core;
using SharePermissions.Players;

namespace SharePermissions.Net.Commands
{
    internal sealed class HostCapsAckCommand : ICommandHandler
    {
        internal const string WireName = "HostCapsAck";

        public string Name { get { return WireName; } }
        public int MinArgs { get { return 1; } }
        public bool HostOnly { get { return false; } }
        public SharePermissions.Players.ModeratorCaps RequiredCaps { get { return SharePermissions.Players.ModeratorCaps.None; } }

        public void Execute(CommandContext ctx)
        {
            // Set runs first so that the Avatar check below reads the capabilities just received
            // rather than the previous ones.
            HostCapabilities.Set(ctx.ArgString(0));
            // A host that supports avatars gets the own avatar report again.
            if (HostCapabilities.Avatar) OwnAvatarReporter.Rearm();
        }
    }
}
