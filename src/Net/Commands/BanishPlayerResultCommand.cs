/*
 * Client-side half of the banish exchange. TokenFor turns the host's BanishOutcome into a short
 * wire token, and BanishPlayerCommand sends that token with the target's actor number. On arrival,
 * Execute maps the token back with OutcomeFor, parses the actor number and queues a localized
 * toast that names the target as found in the current room. A token that is not recognised drops
 * the whole message, so no toast appears.
 */
using System.Globalization;
using Photon.Pun;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;

namespace SharePermissions.Net.Commands
{
    // Host → mod, the BanishPlayer answer: the resulting state as a
    // token plus the target's actor number, which the client resolves
    // to a name through the current room.
    internal sealed class BanishPlayerResultCommand : ICommandHandler
    {
        internal const string WireName = "BanishPlayerResult";

        /// <summary>
        /// These strings are the wire vocabulary. TokenFor and OutcomeFor must list the same set: a
        /// token added to only one side decodes as null and is dropped silently.
        /// </summary>
        internal const string Banished = "banished";
        internal const string Unbanished = "unbanished";
        internal const string NotLevel = "not_level";
        internal const string Dead = "dead";
        internal const string Protected = "protected";
        internal const string Gone = "gone";
        internal const string NotBanished = "not_banished";
        internal const string Failed = "failed";

        public string Name => WireName;
        public int MinArgs => 2;
        public bool HostOnly => false;

        public ModeratorCaps RequiredCaps => ModeratorCaps.None;

        /// <summary>
        /// Failed has no case of its own, so it and any other outcome not listed fall to the
        /// default "failed".
        /// </summary>
        internal static string TokenFor(BanishOutcome outcome)
        {
            switch (outcome)
            {
                case BanishOutcome.Banished: return Banished;
                case BanishOutcome.Unbanished: return Unbanished;
                case BanishOutcome.NotLevel: return NotLevel;
                case BanishOutcome.Dead: return Dead;
                case BanishOutcome.Protected: return Protected;
                case BanishOutcome.Gone: return Gone;
                case BanishOutcome.NotBanished: return NotBanished;
                default: return Failed;
            }
        }

        /// <summary>
        /// Returns null for anything outside the eight tokens, including a difference in case such
        /// as "Banished". Execute treats null as "ignore the message".
        /// </summary>
        private static BanishOutcome? OutcomeFor(string token)
        {
            switch (token)
            {
                case Banished: return BanishOutcome.Banished;
                case Unbanished: return BanishOutcome.Unbanished;
                case NotLevel: return BanishOutcome.NotLevel;
                case Dead: return BanishOutcome.Dead;
                case Protected: return BanishOutcome.Protected;
                case Gone: return BanishOutcome.Gone;
                case NotBanished: return BanishOutcome.NotBanished;
                case Failed: return BanishOutcome.Failed;
                default: return null;
            }
        }

        public void Execute(CommandContext ctx)
        {
            var outcome = OutcomeFor(ctx.ArgString(0));
            if (outcome == null) return;
            // The result of the parse is ignored on purpose. NumberStyles.None rejects a sign and
            // whitespace, so text like "-3", " 5" or "abc" leaves actor at 0, and the toast still
            // shows, with actor 0 passed to the name lookup.
            int.TryParse(ctx.ArgString(1), NumberStyles.None, CultureInfo.InvariantCulture, out var actor);
            Toast(outcome.Value, actor);
        }

        // The answer's toast, naming the target player.
        internal static void Toast(BanishOutcome outcome, int actor)
        {
            // When there is no room or no player with that number, a null nickname reaches
            // ShownPlayerName along with the actor number.
            var name = MenuUiHelpers.ShownPlayerName(PhotonNetwork.CurrentRoom?.GetPlayer(actor)?.NickName, actor);
            switch (outcome)
            {
                case BanishOutcome.Banished:
                    // Only a successful banish uses the SevFlood severity; every other answer is
                    // shown as SevInfo.
                    NotificationCenter.EnqueueReply(Loc.T("{0} is banished: falling under the level", name), ModStyle.SevFlood);
                    break;
                case BanishOutcome.Unbanished:
                    NotificationCenter.EnqueueReply(Loc.T("{0} is back where they were banished from", name), ModStyle.SevInfo);
                    break;
                case BanishOutcome.NotLevel:
                    NotificationCenter.EnqueueReply(Loc.T("Banish works only in a level"), ModStyle.SevInfo);
                    break;
                case BanishOutcome.Dead:
                    NotificationCenter.EnqueueReply(Loc.T("{0} is dead: nothing to banish", name), ModStyle.SevInfo);
                    break;
                case BanishOutcome.Protected:
                    NotificationCenter.EnqueueReply(Loc.T("You can't banish {0}", name), ModStyle.SevInfo);
                    break;
                case BanishOutcome.NotBanished:
                    NotificationCenter.EnqueueReply(Loc.T("{0} is not banished", name), ModStyle.SevInfo);
                    break;
                case BanishOutcome.Gone:
                    NotificationCenter.EnqueueReply(Loc.T("{0} is no longer in the level", name), ModStyle.SevInfo);
                    break;
                // Reached by Failed, and by any outcome that Toast is given directly that has no
                // case above.
                default:
                    NotificationCenter.EnqueueReply(Loc.T("Banish did not work on {0}", name), ModStyle.SevInfo);
                    break;
            }
        }
    }
}
