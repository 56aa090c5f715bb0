using SharePermissions.Core;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.Net.Commands
{
    /// <summary>
    /// Passes a mod-token identity challenge, with the sender's actor number, to
    /// <see cref="JoinAnnouncer"/>.
    /// </summary>
    internal sealed class TokenChallengeCommand : ICommandHandler
    {
        internal const string WireName = "TokenChallenge";

        public string Name => WireName;
        public int MinArgs => 1;
        public bool HostOnly => false;
        public ModeratorCaps RequiredCaps => ModeratorCaps.None;

        public void Execute(CommandContext ctx)
        {
            // The challenge string is passed unparsed; the sender's actor number comes from the
            // context, not from the arguments.
            JoinAnnouncer.OnChallenge(ctx.ArgString(0), ctx.SenderActorNumber);
        }
    }
}
