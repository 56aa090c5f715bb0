using SharePermissions.Players;

namespace SharePermissions.Net.Commands
{
    // Registers a moderator by Steam ID. The optional second argument is the actor number;
    // unparseable or non-positive values become 0.
    internal sealed class InitModeratorAckCommand : ICommandHandler
    {
        internal const string WireName = "InitModeratorAck";

        public string Name { get { return WireName; } }
        public int MinArgs { get { return 1; } }
        public bool HostOnly { get { return false; } }
        public SharePermissions.Players.ModeratorCaps RequiredCaps { get { return SharePermissions.Players.ModeratorCaps.None; } }

        public void Execute(CommandContext ctx)
        {
            // Only arg 0 is required; a missing actor arg is passed as 0.
            Moderators.Instance.AddModerator(ctx.ArgString(0), ParseActor(ctx.OptionalArgString(1)));
        }

        internal static int ParseActor(string arg)
        {
            int actor;
            // Example: "12" gives 12; "-3", "0", "abc" or null give 0.
            return int.TryParse(arg, out actor) && actor > 0 ? actor : 0;
        }
    }
}
