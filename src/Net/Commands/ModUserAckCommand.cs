/*
 * Records that a Steam ID runs the mod, as replayed by ModHelloCommand to every other player, one
 * message per known user.
 */
using SharePermissions.Players;

namespace SharePermissions.Net.Commands
{
    internal sealed class ModUserAckCommand : ICommandHandler
    {
        internal const string WireName = "ModUserAck";
        public string Name => WireName;
        public int MinArgs => 1;
        public bool HostOnly => false;
        public ModeratorCaps RequiredCaps => ModeratorCaps.None;

        public void Execute(CommandContext ctx)
        {
            // Argument 0 is the Steam ID; the version in argument 1 may be absent.
            ModUsers.Instance.Add(ctx.ArgString(0), ctx.OptionalArgString(1));
        }
    }
}
