using SharePermissions.Core;
using SharePermissions.Players;

namespace SharePermissions.Net.Commands
{
    /// <summary>
    /// Host side of the 1-on-1 invite answer, and nothing else.
    /// </summary>
    /// <remarks>
    /// The invite is the host's state, so the answer carries only the host actor
    /// and a yes/no, and the host decides what follows from it.
    /// </remarks>
    internal sealed class Voice1on1ReplyCommand : ICommandHandler, IPlayerCallCommand
    {
        internal const string WireName = "Voice1on1Reply";
        public string Name => WireName;
        public int MinArgs => 2;
        // The answer travels from the sender to the host, which validates it.
        public bool HostOnly => true;
        public ModeratorCaps RequiredCaps => ModeratorCaps.None;

        public void Execute(CommandContext ctx)
        {
            // The answer counts as yes only for exactly "1"; any other value is a no.
            if (!int.TryParse(ctx.ArgString(0), out var host) || host <= 0) return;

            // The replier is the actor from the context, never an argument, so no one can answer
            // for someone else.
            Voice1on1Sync.HandleReply(ctx.SenderActorNumber, host, ctx.ArgString(1) == "1");
        }
    }
}
