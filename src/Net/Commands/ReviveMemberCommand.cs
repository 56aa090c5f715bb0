using System.Globalization;
using SharePermissions.Core;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.Net.Commands
{
    /// <summary>
    /// Host side of the member revive key - revive or heal the spectated teammate without
    /// leaving follow. The request names the teammate's actor; the host gates it on
    /// ReviveHeal and the same cooldown as the grab hotkey.
    /// </summary>
    internal sealed class ReviveMemberCommand : ICommandHandler
    {
        internal const string WireName = "ReviveMember";

        public string Name => WireName;

        public int MinArgs => 1;

        public bool HostOnly => true;

        public ModeratorCaps RequiredCaps => ModeratorCaps.ReviveHeal;

        public void Execute(CommandContext ctx)
        {
            int sender = ctx.SenderActorNumber;
            if (!int.TryParse(ctx.ArgString(0), NumberStyles.None, CultureInfo.InvariantCulture, out int targetActor) || targetActor <= 0)
            {
                ReviveGrabbedCommand.LogRefusal(sender, "ReviveMember from " + ctx.SenderName + " dropped - malformed target actor");
                return;
            }

            PlayerAvatar holder = PlayerRegistry.Instance.AvatarForActor(sender);
            if (holder == null)
            {
                ReviveGrabbedCommand.LogRefusal(sender, "ReviveMember from " + ctx.SenderName + " dropped - the sender has no avatar");
                return;
            }

            // Same cooldown as the grab path, same ordering: before the apply.
            if (!ReviveHealCooldown.Allow(sender))
            {
                // Same as the grab path: a request inside the cooldown is answered with nothing at
                // all.
                return;
            }

            // The outcome the host actually applied goes back to the sender.
            PlayerAvatar target = null;
            // Targeting oneself never reaches ApplySpectated; it is answered as NotHolding with no
            // target.
            ReviveHealOutcome outcome = targetActor == sender
                ? ReviveHealOutcome.NotHolding
                : ReviveHeal.ApplySpectated(holder, targetActor, out target);
            // Record writes nothing when target is null, as for a self-target.
            ReviveGrabbedCommand.Record(outcome, target, targetActor, ctx.SenderName, ctx.SenderSteamId, sender);
            if (outcome != ReviveHealOutcome.Revived && outcome != ReviveHealOutcome.Healed)
            {
                ReviveGrabbedCommand.LogRefusal(sender, "ReviveMember from " + ctx.SenderName + " refused - " + ReviveGrabbedResultCommand.TokenFor(outcome));
            }

            // The result goes only to the sender, and it echoes the target so the toast can name
            // them.
            CommandSender.SendToActors(
                ReviveGrabbedResultCommand.WireName,
                new object[] { ReviveGrabbedResultCommand.TokenFor(outcome), targetActor.ToString(CultureInfo.InvariantCulture) },
                new[] { sender });
        }
    }
}
