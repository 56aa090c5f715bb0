/*
 * Receives the CallableActors message from any room member, with no capability needed, and passes
 * its first argument to CallCapableActors.SetFromWire.
 */
using SharePermissions.Players;

namespace SharePermissions.Net.Commands
{
    internal sealed class CallableActorsCommand : ICommandHandler
    {
        internal const string WireName = "CallableActors";

        public string Name { get { return WireName; } }
        public int MinArgs { get { return 1; } }
        public bool HostOnly { get { return false; } }
        public SharePermissions.Players.ModeratorCaps RequiredCaps { get { return SharePermissions.Players.ModeratorCaps.None; } }

        public void Execute(CommandContext ctx)
        {
            // Parsing and storing are left entirely to SetFromWire; MinArgs of 1 guarantees that
            // argument exists.
            CallCapableActors.SetFromWire(ctx.ArgString(0));
        }
    }
}
