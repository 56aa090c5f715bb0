using System.Collections.Generic;
using System.Globalization;
using SharePermissions.Core;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.Net.Commands
{
    /// <summary>
    /// A host-only restore against the object the sender is holding, not against a
    /// player picker. The target is named by actor number, and the host resolves
    /// both the sender's avatar and the target before touching anyone.
    /// </summary>
    /// <remarks>
    /// <para>The outcome goes back to the sender through
    /// <c>ReviveGrabbedResult</c>, so a rejected restore is visible to the person who
    /// asked for it rather than only in the host's log.</para>
    ///
    /// <para>The target is resolved on every request and nothing is cached, and the
    /// per-actor cooldown stops a request stream from driving healthbar sync and audit
    /// work every frame.</para>
    /// </remarks>
    internal sealed class ReviveGrabbedCommand : ICommandHandler
    {
        internal const string WireName = "ReviveGrabbed";
        private const float RefusalLogWindowSeconds = 5f;

        private static readonly LogThrottle<int> refusalLog = new LogThrottle<int>(RefusalLogWindowSeconds);

        public string Name => WireName;
        public int MinArgs => 1;
        public bool HostOnly => true;
        public ModeratorCaps RequiredCaps => ModeratorCaps.ReviveHeal;

        public void Execute(CommandContext ctx)
        {
            int senderActor = ctx.SenderActorNumber;
            // NumberStyles.None rejects a sign, whitespace and separators, so "-3", " 3" and
            // "1,000" all fail here; actor 0 is then refused separately as not a player.
            if (!int.TryParse(ctx.ArgString(0), NumberStyles.None, CultureInfo.InvariantCulture, out var targetActor) || targetActor <= 0)
            {
                LogRefusal(senderActor, $"ReviveGrabbed from {ctx.SenderName} dropped - malformed target actor");
                return;
            }

            // The sender's own avatar, resolved on the host. The restore is applied
            // against what it holds.
            var holder = PlayerRegistry.Instance.AvatarForActor(senderActor);
            // Checked before the cooldown so a sender with no avatar never stamps or spends their
            // one-second budget.
            if (holder == null)
            {
                LogRefusal(senderActor, $"ReviveGrabbed from {ctx.SenderName} dropped - the sender has no avatar");
                return;
            }

            // The cooldown is spent only after both pre-checks pass, so a malformed request cannot
            // block the next valid one.
            if (!ReviveHealCooldown.Allow(senderActor))
                return;

            // The sender's actor number is used as the holder identity; nothing in the request
            // names who is holding.
            var outcome = Run(holder, targetActor, ctx.SenderName, ctx.SenderSteamId, senderActor);

            // A rejected apply is logged; every outcome is reported back to the
            // sender. The pre-checks above (a malformed request, a holder with no
            // avatar) stay log-only.
            if (outcome != ReviveHealOutcome.Healed && outcome != ReviveHealOutcome.Revived)
            {
                // Healed and Revived are the only successes; Full, NotLevel and NotHolding are all
                // logged here as refusals.
                LogRefusal(senderActor, $"ReviveGrabbed from {ctx.SenderName} refused - {ReviveGrabbedResultCommand.TokenFor(outcome)}");
            }

            // The reply goes only to the sender's actor, and carries the target actor in invariant
            // digits so the receiver's parse with NumberStyles.None accepts it.
            CommandSender.SendToActors(ReviveGrabbedResultCommand.WireName,
                new object[] { ReviveGrabbedResultCommand.TokenFor(outcome), targetActor.ToString(CultureInfo.InvariantCulture) },
                new[] { senderActor });
        }

        /// <summary>
        /// Resolves the target's avatar and restores them. The avatar is resolved
        /// here, from this call's own arguments, and no reference is kept afterwards.
        /// </summary>
        internal static ReviveHealOutcome Run(PlayerAvatar holder, int targetActor, string senderName, string senderSteamId, int senderActor)
        {
            // Apply reports the target through an out parameter; a null target means nothing was
            // restored, so no log or audit line is written.
            var outcome = ReviveHeal.Apply(holder, targetActor, out var target);
            if (target == null)
                return outcome;

            var targetName = SemiFunc.PlayerGetName(target) ?? "Unknown";
            // An empty Steam id rather than null keeps the log line and the audit call free of
            // nulls.
            var targetSteamId = SemiFunc.PlayerGetSteamID(target) ?? "";
            Plugin.Logger.LogInfo(
                $"{(outcome == ReviveHealOutcome.Revived ? "Revived" : "Healed")} {targetName} ({targetSteamId}) for {senderName ?? "the host"}");

            // Both verbs land in the audit as distinct actions, with the Steam id as
            // the actor's stable identity.
            AuditEvents.PlayerRevivedOrHealed(outcome == ReviveHealOutcome.Revived,
                targetName, targetSteamId, targetActor,
                senderName, senderSteamId, senderActor);
            return outcome;
        }

        private static void LogRefusal(int actor, string line)
        {
            // At most one line per actor per five-second window; the rest are counted and reported
            // as a suffix on the next line that gets through.
            if (!refusalLog.TryTake(actor, Time.realtimeSinceStartup, out var suppressed))
                return;
            Plugin.Logger.LogInfo(line + (suppressed > 0
                ? $" (+{suppressed} more from this actor in the last {RefusalLogWindowSeconds:0} s not logged)"
                : ""));
        }

        /// <summary>Drops the per-actor refusal-log counters and cooldown stamps.</summary>
        internal static void ResetLimits()
        {
            refusalLog.Clear();
            ReviveHealCooldown.Reset();
        }

        /// <summary>
        /// For an actor that has left, so their entries do not linger in either table.
        /// </summary>
        internal static void ForgetActor(int actor)
        {
            refusalLog.Forget(actor);
            ReviveHealCooldown.Forget(actor);
        }
    }

    /// <summary>
    /// The host's answer to a remote revive/heal request, back to the sender. Toasts
    /// the outcome of the request, including the reason a request was refused.
    /// </summary>
    internal sealed class ReviveGrabbedResultCommand : ICommandHandler
    {
        internal const string WireName = "ReviveGrabbedResult";
        internal const string Revived = "revived";
        internal const string Healed = "healed";
        internal const string Full = "full";
        internal const string NotHolding = "not_holding";
        internal const string NotLevel = "not_level";

        public string Name => WireName;
        public int MinArgs => 2;
        public bool HostOnly => false;
        public ModeratorCaps RequiredCaps => ModeratorCaps.None;

        /// <summary>
        /// Every outcome not listed, NotHolding included, maps to the not_holding token, so the
        /// sender always receives a known token.
        /// </summary>
        internal static string TokenFor(ReviveHealOutcome outcome)
        {
            return outcome switch
            {
                ReviveHealOutcome.Revived => Revived,
                ReviveHealOutcome.Healed => Healed,
                ReviveHealOutcome.Full => Full,
                ReviveHealOutcome.NotLevel => NotLevel,
                _ => NotHolding,
            };
        }

        /// <summary>
        /// Returns null for any unknown token, and Execute then shows nothing rather than guessing
        /// an outcome.
        /// </summary>
        private static ReviveHealOutcome? OutcomeFor(string token)
        {
            return token switch
            {
                Revived => ReviveHealOutcome.Revived,
                Healed => ReviveHealOutcome.Healed,
                Full => ReviveHealOutcome.Full,
                NotHolding => ReviveHealOutcome.NotHolding,
                NotLevel => ReviveHealOutcome.NotLevel,
                _ => null,
            };
        }

        public void Execute(CommandContext ctx)
        {
            var outcome = OutcomeFor(ctx.ArgString(0));
            if (outcome == null)
                return;

            // The parse result is ignored: a bad actor leaves 0, the avatar lookup then gives no
            // avatar, and the toast names "Unknown".
            int.TryParse(ctx.ArgString(1), NumberStyles.None, CultureInfo.InvariantCulture, out var targetActor);
            Toast(outcome.Value, PlayerRegistry.Instance.AvatarForActor(targetActor));
        }

        internal static void Toast(ReviveHealOutcome outcome, PlayerAvatar target)
        {
            // The name is sanitized because it comes from another player and is shown in the UI.
            var name = UI.MenuUiHelpers.SanitizePlayerName(target != null ? SemiFunc.PlayerGetName(target) : null, "Unknown");
            switch (outcome)
            {
                case ReviveHealOutcome.Revived:
                    UI.NotificationCenter.EnqueueReply(Loc.T("Revived {0}", name), UI.ModStyle.SevGrant);
                    break;
                case ReviveHealOutcome.Healed:
                    UI.NotificationCenter.EnqueueReply(Loc.T("Healed {0}", name), UI.ModStyle.SevGrant);
                    break;
                case ReviveHealOutcome.Full:
                    UI.NotificationCenter.EnqueueReply(Loc.T("{0} already has full health.", name), UI.ModStyle.SevInfo);
                    break;
                case ReviveHealOutcome.NotLevel:
                    UI.NotificationCenter.EnqueueReply(Loc.T("Revive & heal works in a level only."), UI.ModStyle.SevInfo);
                    break;
                // Any outcome not listed above is shown as the hold-a-player hint.
                default:
                    UI.NotificationCenter.EnqueueReply(Loc.T("Hold a player or their head to revive or heal them."), UI.ModStyle.SevInfo);
                    break;
            }
        }
    }

    /// <summary>
    /// Bounds the host's heal-and-revive action per requester: one that is accepted
    /// restores a whole player, so a held input left firing would otherwise drive
    /// the healthbar sync and the audit every frame it repeats.
    /// </summary>
    /// <remarks>
    /// Counted per actor, so one requester cannot throttle another.
    /// </remarks>
    internal static class ReviveHealCooldown
    {
        internal const float CooldownSeconds = 1f;
        private const float RefusalLogWindowSeconds = 5f;

        private static readonly Dictionary<int, float> LastAcceptedAt = new Dictionary<int, float>();
        private static readonly LogThrottle<int> refusalLog = new LogThrottle<int>(RefusalLogWindowSeconds);

        internal static bool Allow(int actor)
        {
            var now = Time.realtimeSinceStartup;
            // A first request from an actor has no stamp and is always allowed.
            if (LastAcceptedAt.TryGetValue(actor, out var last) && now - last < CooldownSeconds)
            {
                if (refusalLog.TryTake(actor, now, out var suppressed))
                {
                    Plugin.Logger.LogInfo($"ReviveGrabbed from actor {actor} inside the {CooldownSeconds:0.#} s cooldown - dropped" +
                                          (suppressed > 0 ? $" (+{suppressed} more from this actor in the last {RefusalLogWindowSeconds:0} s not logged)" : ""));
                }
                // A refused request does not update the stamp, so a steady stream is let through
                // again one second after the last accepted one, not after the last attempt.
                return false;
            }

            // Only accepted requests are stamped; e.g. accepted at 10.0 s, refused at 10.6 s,
            // accepted again at 11.0 s.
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

    /// <summary>
    /// Bounds the whole host run-control group per requester, one budget rather than
    /// one per command.
    /// </summary>
    /// <remarks>
    /// Run control has no repeat worth allowing back to back: each request changes
    /// a shared run's state for everyone in it, so a requester who is that fast is
    /// either stuck on a held input or looping a toggle. Counted per actor, so one
    /// requester cannot spend another's budget.
    /// </remarks>
    internal static class RunControlCooldown
    {
        internal const float CooldownSeconds = 1f;
        private const float RefusalLogWindowSeconds = 5f;

        private static readonly Dictionary<int, float> LastAcceptedAt = new Dictionary<int, float>();
        private static readonly LogThrottle<int> refusalLog = new LogThrottle<int>(RefusalLogWindowSeconds);

        /// <summary>Logs a host run-control request the host is not in a state to
        /// carry out, bounded per actor: a held or repeated trigger can retry well
        /// inside the cooldown.</summary>
        internal static void LogIgnored(int actor, string line)
        {
            // Uses its own throttle, separate from the cooldown's, so ignored-state lines and
            // cooldown lines do not share one window.
            if (!ignoredLog.TryTake(actor, Time.realtimeSinceStartup, out var suppressed))
                return;
            Plugin.Logger.LogInfo(line + (suppressed > 0
                ? $" (+{suppressed} more ignored from this actor in the last {RefusalLogWindowSeconds:0} s not logged)"
                : ""));
        }

        /// <summary>
        /// Declared after its use in LogIgnored, which is fine for static fields; it is set before
        /// any member of the class first runs.
        /// </summary>
        private static readonly LogThrottle<int> ignoredLog = new LogThrottle<int>(RefusalLogWindowSeconds);

        internal static bool Allow(int actor)
        {
            var now = Time.realtimeSinceStartup;
            if (LastAcceptedAt.TryGetValue(actor, out var last) && now - last < CooldownSeconds)
            {
                if (refusalLog.TryTake(actor, now, out var suppressed))
                {
                    Plugin.Logger.LogInfo($"Run-control command from actor {actor} inside the {CooldownSeconds:0.#} s cooldown - dropped" +
                                          (suppressed > 0 ? $" (+{suppressed} more from this actor in the last {RefusalLogWindowSeconds:0} s not logged)" : ""));
                }
                return false;
            }

            LastAcceptedAt[actor] = now;
            // The stamp is taken on acceptance, before the command does its work.
            return true;
        }

        internal static void Reset()
        {
            LastAcceptedAt.Clear();
            refusalLog.Clear();
            ignoredLog.Clear();
        }

        internal static void Forget(int actor)
        {
            LastAcceptedAt.Remove(actor);
            refusalLog.Forget(actor);
            ignoredLog.Forget(actor);
        }
    }
}
