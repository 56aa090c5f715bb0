using SharePermissions.Players;

namespace SharePermissions.Net.Commands
{
    // Host -> everyone: the call-capable actor set, applied as the local
    // mirror of the host's set.
    internal sealed class CallableActorsCommand : ICommandHandler
    {
        internal const string WireName = "CallableActors";

        public string Name => WireName;
        public int MinArgs => 1;
        public bool HostOnly => false;

        public ModeratorCaps RequiredCaps => ModeratorCaps.None;

        public void Execute(CommandContext ctx)
        {
            // Only field 0 is read, and any further fields are ignored.
            CallCapableActors.SetFromWire(ctx.ArgString(0));
        }
    }
}
