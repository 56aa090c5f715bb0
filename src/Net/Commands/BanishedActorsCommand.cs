using SharePermissions.Players;

namespace SharePermissions.Net.Commands
{
    // Host -> everyone: the current set of banished actor numbers, with an
    // optional second field, applied as the local mirror of the host's set.
    internal sealed class BanishedActorsCommand : ICommandHandler
    {
        internal const string WireName = "BanishedActors";

        public string Name => WireName;
        public int MinArgs => 1;
        public bool HostOnly => false;

        public ModeratorCaps RequiredCaps => ModeratorCaps.None;

        public void Execute(CommandContext ctx)
        {
            // Field 0 is the set. Field 1 is optional and passed on exactly as OptionalArgString
            // returns it, including when it is absent.
            BanishedActors.SetFromWire(ctx.ArgString(0), ctx.OptionalArgString(1));
        }
    }
}
