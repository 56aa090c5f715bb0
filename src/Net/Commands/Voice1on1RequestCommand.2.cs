using SharePermissions.Core;
using SharePermissions.Players;

namespace SharePermissions.Net.Commands
{
    /// <summary>
    /// A player's ask for a 1-on-1 call with a target player. Travels to the host,
    /// which decides what happens to it.
    /// </summary>
    internal sealed class Voice1on1RequestCommand : ICommandHandler, IPlayerCallCommand
    {
        internal const string WireName = "Voice1on1Request";
        public string Name => WireName;
        public int MinArgs => 1;
        public bool HostOnly => true;
        public ModeratorCaps RequiredCaps => ModeratorCaps.Voice1on1;

        public void Execute(CommandContext ctx)
        {
            // The requester is taken from the context; only the target comes from the arguments.
            if (!int.TryParse(ctx.ArgString(0), out var target) || target <= 0) return;
            // Optional second argument: "join" when this is the caller's ask to be put
            // into a call already in progress. Absent for an ordinary request.
            bool join = ctx.OptionalArgString(1) == "join";
            // Anything other than exactly "join" is an ordinary request.
            Voice1on1Sync.HandleRequest(ctx.SenderActorNumber, target, join);
        }
    }
}
