/*
 * Receives the room's head-style list from any member with no capability check and hands it to
 * HeadStyles.SetFromWire in one call.
 */
using SharePermissions.Players;

namespace SharePermissions.Net.Commands
{
    // Applies the room's head-style list; the optional trailing args carry role metadata
    // and role colors.
    internal sealed class HeadStylesAckCommand : ICommandHandler
    {
        internal const string WireName = "HeadStyles";
        public string Name { get { return WireName; } }
        public int MinArgs { get { return 1; } }
        public bool HostOnly { get { return false; } }
        public SharePermissions.Players.ModeratorCaps RequiredCaps { get { return SharePermissions.Players.ModeratorCaps.None; } }

        public void Execute(CommandContext ctx)
        {
            // MinArgs guarantees only the first argument; the two trailing ones come through
            // OptionalArgString, so a message that leaves them out still reaches SetFromWire.
            HeadStyles.SetFromWire(
                ctx.ArgString(0),
                ctx.OptionalArgString(1),
                ctx.OptionalArgString(2));
        }
    }
}
