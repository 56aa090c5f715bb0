using SharePermissions.Players;

namespace SharePermissions.Net.Commands
{
    // Host -> everyone: the dead-chat actor set, applied as the local
    // mirror of the host's set, exactly like the banished set beside it.
    internal sealed class DeadChatActorsCommand : ICommandHandler
    {
        internal const string WireName = "DeadChatActors";

        public string Name => WireName;
        public int MinArgs => 1;
        public bool HostOnly => false;

        public ModeratorCaps RequiredCaps => ModeratorCaps.None;

        public void Execute(CommandContext ctx)
        {
            // Only field 0 is read. Unlike the banished set, no second field is passed on.
            DeadChatActors.SetFromWire(ctx.ArgString(0));
        }
    }
}
