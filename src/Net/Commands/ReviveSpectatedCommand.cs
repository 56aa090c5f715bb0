using System.Globalization;
using Photon.Pun;
using SharePermissions.Core;

namespace SharePermissions.Net.Commands;

/// <summary>
/// Host-side: revives or heals the player the sender is currently spectating, through the shared
/// revive/heal core (<see cref="Core.ReviveHeal"/>), and reports the outcome back to the sender.
/// </summary>
internal sealed class ReviveSpectatedCommand : ICommandHandler
{
    /// <summary>
    /// Host-side handler; every request that passes parsing, the avatar check and the cooldown gets
    /// exactly one result reply addressed to the sender.
    /// </summary>
    internal const string WireName = "ReviveSpectated";

    public string Name => WireName;
    public int MinArgs => 1;
    public bool HostOnly => true;
    public Players.ModeratorCaps RequiredCaps => Players.ModeratorCaps.ReviveHeal;

    public void Execute(CommandContext ctx)
    {
        var actor = ctx.SenderActorNumber;
        // NumberStyles.None rejects signs and whitespace, so "+3" or " 3" is dropped along with
        // zero and negatives.
        if (!int.TryParse(ctx.ArgString(0), NumberStyles.None, CultureInfo.InvariantCulture, out var target) || target <= 0)
        {
            ReviveGrabbedCommand.LogRefusal(actor, $"ReviveSpectated from {ctx.SenderName} dropped - malformed target actor");
            return;
        }

        // The sender needs an avatar of their own.
        var self = Players.PlayerRegistry.Instance.AvatarForActor(actor);
        if (self == null)
        {
            ReviveGrabbedCommand.LogRefusal(actor, $"ReviveSpectated from {ctx.SenderName} dropped - the sender has no avatar");
            return;
        }

        // The cooldown is consulted only after the target parses and the sender has an avatar, so
        // those early drops never reach it.
        if (!ReviveHealCooldown.Allow(actor)) return;

        // Only ever act on the player this moderator is actually spectating.
        ReviveHealOutcome outcome;
        PlayerAvatar? targetAvatar = null;
        // A sender watching nobody, or someone else, gets NotHolding without touching the
        // revive/heal core.
        if (SpectateProtection.WatchedBy(actor) != target)
            outcome = ReviveHealOutcome.NotHolding;
        else
            outcome = Core.ReviveHeal.ApplySpectated(self, target, out targetAvatar);

        // Recorded for every outcome, refusals included, before the reply goes out.
        ReviveGrabbedCommand.Record(outcome, targetAvatar, target, ctx.SenderName, ctx.SenderSteamId, actor);

        // Revived and Healed are the two outcomes not logged as refusals.
        if (outcome != ReviveHealOutcome.Revived && outcome != ReviveHealOutcome.Healed)
            ReviveGrabbedCommand.LogRefusal(actor, $"ReviveSpectated from {ctx.SenderName} refused - {ReviveGrabbedResultCommand.TokenFor(outcome)}");

        CommandSender.SendToActors(ReviveGrabbedResultCommand.WireName,
            [ReviveGrabbedResultCommand.TokenFor(outcome), target.ToString(CultureInfo.InvariantCulture)], [actor]);
    }
}
