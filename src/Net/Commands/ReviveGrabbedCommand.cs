using System.Collections.Generic;
using System.Globalization;
using SharePermissions.Core;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.Net.Commands
{
    /// <summary>
    /// Host side of the grab-hotkey revive / heal. A moderator holding a player (or tapping
    /// their head) asks mod-only; this applies the stock RunManager revive or heal
    /// remote calls. Those have no host guard, so - like the grab relay - this
    /// command is the only thing standing between a mod-room packet and a forged call.
    /// </summary>
    internal sealed class ReviveGrabbedCommand : ICommandHandler
    {
        internal const string WireName = "ReviveGrabbed";
        /// <summary>
        /// Refusals from one actor are logged at most once per 5 s, with a count of those
        /// suppressed.
        /// </summary>
        private const float RefusalLogWindowSeconds = 5f;

        private static readonly LogThrottle<int> refusalLog = new LogThrottle<int>(RefusalLogWindowSeconds);

        public string Name => WireName;

        public int MinArgs => 1;

        public bool HostOnly => true;

        public ModeratorCaps RequiredCaps => ModeratorCaps.ReviveHeal;

        public void Execute(CommandContext ctx)
        {
            int sender = ctx.SenderActorNumber;
            // Only a positive plain decimal actor number is accepted.
            if (!int.TryParse(ctx.ArgString(0), NumberStyles.None, CultureInfo.InvariantCulture, out int targetActor) || targetActor <= 0)
            {
                LogRefusal(sender, "ReviveGrabbed from " + ctx.SenderName + " dropped - malformed target actor");
                return;
            }

            // The holder is always the sender's own avatar, looked up by the host, never one named
            // on the wire.
            PlayerAvatar holder = PlayerRegistry.Instance.AvatarForActor(sender);
            if (holder == null)
            {
                LogRefusal(sender, "ReviveGrabbed from " + ctx.SenderName + " dropped - the sender has no avatar");
                return;
            }

            // Cooldown before the apply, deliberately: an accepted apply that then finds nothing still counts
            // against the sender.
            if (!ReviveHealCooldown.Allow(sender))
            {
                // A request inside the cooldown gets no result back, so the sender sees no toast.
                return;
            }

            ReviveHealOutcome outcome = Run(holder, targetActor, ctx.SenderName, ctx.SenderSteamId, sender);
            // Every outcome other than a revive or heal is logged, but the result is still sent
            // below.
            if (outcome != ReviveHealOutcome.Revived && outcome != ReviveHealOutcome.Healed)
            {
                LogRefusal(sender, "ReviveGrabbed from " + ctx.SenderName + " refused - " + ReviveGrabbedResultCommand.TokenFor(outcome));
            }

            // The outcome goes back to the sender only.
            CommandSender.SendToActors(
                ReviveGrabbedResultCommand.WireName,
                new object[] { ReviveGrabbedResultCommand.TokenFor(outcome), targetActor.ToString(CultureInfo.InvariantCulture) },
                new[] { sender });
        }

        /// <summary>
        /// Apply and record, on the host, without the 1s throttle - the throttle belongs to the
        /// network path only, so the host's own keyboard revive can never drop an accepted hotkey.
        /// </summary>
        internal static ReviveHealOutcome Run(PlayerAvatar holder, int targetActor, string senderName, string senderSteamId, int senderActor)
        {
            // Apply reports, through target, which avatar it resolved. Record depends on that
            // value.
            ReviveHealOutcome outcome = ReviveHeal.Apply(holder, targetActor, out PlayerAvatar target);
            Record(outcome, target, targetActor, senderName, senderSteamId, senderActor);
            return outcome;
        }

        /// <summary>
        /// The host's half of a revive / heal outcome. Shared with the follow-spectate path, which
        /// reports its own outcome through the same result command - keeping the two identical.
        /// </summary>
        internal static void Record(ReviveHealOutcome outcome, PlayerAvatar target, int targetActor, string senderName, string senderSteamId, int senderActor)
        {
            // With no resolved target, nothing is logged or audited.
            if (target == null)
            {
                return;
            }

            string targetName = SemiFunc.PlayerGetName(target) ?? "Unknown";
            string targetSteamId = SemiFunc.PlayerGetSteamID(target) ?? "";
            // A null sender name comes from the host's own path, so it is logged as "the host".
            Plugin.Logger.LogInfo((outcome == ReviveHealOutcome.Revived ? "Revived " : "Healed ")
                + targetName + " (" + targetSteamId + ") for " + (senderName ?? "the host"));

            AuditEvents.PlayerRevivedOrHealed(
                outcome == ReviveHealOutcome.Revived, targetName, targetSteamId, targetActor, senderName, senderSteamId, senderActor);
        }

        internal static void LogRefusal(int actor, string line)
        {
            if (!refusalLog.TryTake(actor, Time.realtimeSinceStartup, out int suppressed))
            {
                return;
            }

            Plugin.Logger.LogInfo(line + (suppressed > 0 ? $" (+{suppressed} more from this actor in the last {RefusalLogWindowSeconds:0} s not logged)" : ""));
        }

        /// <summary>
        /// Clears the refusal log and the shared cooldown, which ReviveMember uses as well.
        /// </summary>
        internal static void ResetLimits()
        {
            refusalLog.Clear();
            ReviveHealCooldown.Reset();
        }

        /// <summary>
        /// A forgotten actor's next request passes the cooldown immediately.
        /// </summary>
        internal static void ForgetActor(int actor)
        {
            refusalLog.Forget(actor);
            ReviveHealCooldown.Forget(actor);
        }
    }

    /// <summary>
    /// Rate cap on the revive / heal network path, per sender actor. The hotkey is mod-room-only
    /// and a moderator action, so a cooldown only ever throttles a spammer. The host never goes
    /// through this - it applies directly and stays uncapped.
    /// </summary>
    internal static class ReviveHealCooldown
    {
        /// <summary>
        /// Example: accepted at 10.0 s, refused at 10.6 s, accepted again at 11.0 s.
        /// </summary>
        internal const float CooldownSeconds = 1f;
        private const float RefusalLogWindowSeconds = 5f;

        private static readonly Dictionary<int, float> LastAcceptedAt = new Dictionary<int, float>();
        private static readonly LogThrottle<int> refusalLog = new LogThrottle<int>(RefusalLogWindowSeconds);

        internal static bool Allow(int actor)
        {
            float now = Time.realtimeSinceStartup;
            // An actor with no earlier accepted request is always let through.
            if (LastAcceptedAt.TryGetValue(actor, out float last) && now - last < CooldownSeconds)
            {
                if (refusalLog.TryTake(actor, now, out int suppressed))
                {
                    Plugin.Logger.LogInfo($"ReviveGrabbed from actor {actor} inside the {CooldownSeconds:0.#} s cooldown - dropped"
                        + (suppressed > 0 ? $" (+{suppressed} more from this actor in the last {RefusalLogWindowSeconds:0} s not logged)" : ""));
                }
                // A refused request does not move the timestamp, so spamming cannot push the next
                // accepted time further out.
                return false;
            }
            LastAcceptedAt[actor] = now;
            return true;
        }

        internal static void Reset()
        {
            LastAcceptedAt.Clear();
            refusalLog.Clear();
        }

        internal static void Forget(int actor)
        {
            LastAcceptedAt.Remove(actor);
            refusalLog.Forget(actor);
        }
    }
}
