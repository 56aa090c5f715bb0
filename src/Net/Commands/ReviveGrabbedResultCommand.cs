using System.Globalization;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;

namespace SharePermissions.Net.Commands
{
    /// <summary>
    /// Sender-only outcome of a revive / heal hotkey, so the mod drops a local toast - mirroring
    /// the grab outcome - instead of broadcasting who was revived or healed.
    /// </summary>
    internal sealed class ReviveGrabbedResultCommand : ICommandHandler
    {
        internal const string WireName = "ReviveGrabbedResult";
        /// <summary>
        /// These tokens are the wire format; TokenFor and OutcomeFor must stay the inverse of each
        /// other.
        /// </summary>
        internal const string Revived = "revived";
        internal const string Healed = "healed";
        internal const string Full = "full";
        internal const string NotHolding = "not_holding";
        internal const string NotLevel = "not_level";

        public string Name => WireName;

        /// <summary>Arg 0 outcome token; arg 1 the targeted actor, echoed back so the toast can name the player.</summary>
        public int MinArgs => 2;

        public bool HostOnly => false;

        public ModeratorCaps RequiredCaps => ModeratorCaps.None;

        internal static string TokenFor(ReviveHealOutcome outcome)
        {
            switch (outcome)
            {
                case ReviveHealOutcome.Revived: return Revived;
                case ReviveHealOutcome.Healed: return Healed;
                case ReviveHealOutcome.Full: return Full;
                case ReviveHealOutcome.NotLevel: return NotLevel;
                // Any outcome not listed here is sent as NotHolding.
                default: return NotHolding;
            }
        }

        private static ReviveHealOutcome? OutcomeFor(string token)
        {
            switch (token)
            {
                case Revived: return ReviveHealOutcome.Revived;
                case Healed: return ReviveHealOutcome.Healed;
                case Full: return ReviveHealOutcome.Full;
                case NotHolding: return ReviveHealOutcome.NotHolding;
                case NotLevel: return ReviveHealOutcome.NotLevel;
                default: return null;
            }
        }

        public void Execute(CommandContext ctx)
        {
            ReviveHealOutcome? parsed = OutcomeFor(ctx.ArgString(0));
            if (parsed == null)
            {
                // An unknown token is ignored with no toast.
                return;
            }

            // A failed parse leaves target at 0. If no avatar is found, the toast uses "Unknown".
            int.TryParse(ctx.ArgString(1), NumberStyles.None, CultureInfo.InvariantCulture, out int target);
            Toast(parsed.Value, PlayerRegistry.Instance.AvatarForActor(target));
        }

        /// <summary>The notification card for an outcome - shared with the no-network path so both match.</summary>
        internal static void Toast(ReviveHealOutcome outcome, PlayerAvatar target)
        {
            string name = MenuUiHelpers.SanitizePlayerName(target != null ? SemiFunc.PlayerGetName(target) : null, "Unknown");
            switch (outcome)
            {
                case ReviveHealOutcome.Revived:
                    NotificationCenter.EnqueueReply(Loc.T("Revived {0}", name), ModStyle.SevGrant);
                    break;
                case ReviveHealOutcome.Healed:
                    NotificationCenter.EnqueueReply(Loc.T("Healed {0}", name), ModStyle.SevGrant);
                    break;
                case ReviveHealOutcome.Full:
                    NotificationCenter.EnqueueReply(Loc.T("{0} already has full health.", name), ModStyle.SevInfo);
                    break;
                case ReviveHealOutcome.NotLevel:
                    // This card names no player, so the target lookup does not matter here.
                    NotificationCenter.EnqueueReply(Loc.T("Revive & heal works in a level only."), ModStyle.SevInfo);
                    break;
                default:
                    // While spectating, or right after the member revive key, the player was not holding anyone,
                    // so telling them to hold a player would be misleading.
                    if (ModSpectate.Active || MemberReviveKey.AskedJustNow)
                    {
                        NotificationCenter.EnqueueReply(
                            Loc.T("{0} can't be revived or healed right now.", name), ModStyle.SevInfo);
                    }
                    else
                    {
                        NotificationCenter.EnqueueReply(Loc.T("Hold a player or their head to revive or heal them."), ModStyle.SevInfo);
                    }
                    break;
            }
        }
    }
}
