using SharePermissions.Players;

namespace SharePermissions.Net.Commands
{
    /// <summary>
    /// The host's name colors arriving on a client (see <see cref="NameColorSync"/>).
    /// Unrestricted: color is cosmetic.
    /// </summary>
    internal sealed class NameColorsAckCommand : ICommandHandler
    {
        internal const string WireName = "NameColors";

        public string Name => WireName;
        public int MinArgs => 1;
        public bool HostOnly => false;
        public ModeratorCaps RequiredCaps => ModeratorCaps.None;

        public void Execute(CommandContext ctx)
        {
            // The second field is optional and passed through as it arrives.
            NameColors.SetFromWire(ctx.ArgString(0), ctx.OptionalArgString(1));
        }
    }
}
