using SharePermissions.Core;
using SharePermissions.Players;

namespace SharePermissions.Net.Commands
{
    /// <summary>
    /// A player's cancel of a 1-on-1 request, or a hang-up, handled on the host.
    /// </summary>
    /// <remarks>
    /// The optional first argument tells a hang-up from a withdrawn request.
    /// </remarks>
    internal sealed class Voice1on1CancelCommand : ICommandHandler, IPlayerCallCommand
    {
        internal const string WireName = "Voice1on1Cancel";
        internal const string HangUpArg = "hangup";
        public string Name => WireName;
        public int MinArgs => 0;
        public bool HostOnly => true;
        public ModeratorCaps RequiredCaps => ModeratorCaps.None;

        public void Execute(CommandContext ctx)
        {
            // Anything other than exactly "hangup", an absent argument included, is treated as a
            // withdrawn request.
            Voice1on1Sync.HandleCancel(ctx.SenderActorNumber, ctx.OptionalArgString(0) == HangUpArg);
        }
    }
}
