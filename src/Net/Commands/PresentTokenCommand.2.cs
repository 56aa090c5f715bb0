using System.Collections.Generic;
using SharePermissions.Core;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.Net.Commands
{
    /// <summary>
    /// The forward path: a returning client presents a token this host issued earlier.
    /// Host-side, and the host looks the token up in <see cref="PromotedTokenStore"/>
    /// before believing it.
    ///
    /// An IUnauthenticatedCommand, like ModHello: the sender has no rights until this
    /// presentation is accepted. Rate-limited per sender.
    /// </summary>
    internal sealed class PresentTokenCommand : ICommandHandler, IUnauthenticatedCommand
    {
        internal const string WireName = "PresentToken";

        private const float CooldownSeconds = 1f;
        private static readonly Dictionary<int, float> LastPresentedAt = new Dictionary<int, float>();

        public string Name => WireName;

        public int MinArgs => 1;

        public bool HostOnly => true;

        public ModeratorCaps RequiredCaps => ModeratorCaps.None;

        /// <summary>Clears the limiter. Test-only reset seam.</summary>
        internal static void ResetRateLimit()
        {
            LastPresentedAt.Clear();
        }

        /// <summary>Drops one actor's limiter entry. Called from OnPlayerLeftRoom.</summary>
        internal static void ForgetActor(int actor)
        {
            LastPresentedAt.Remove(actor);
        }

        /// <summary>
        /// Takes the per-actor cooldown: false while it is still running.
        /// </summary>
        internal static bool TryTakeCooldown(int actor)
        {
            float now = Time.realtimeSinceStartup;
            if (LastPresentedAt.TryGetValue(actor, out float last)
                && now - last < CooldownSeconds)
            {
                return false;
            }
            LastPresentedAt[actor] = now;
            return true;
        }

        public void Execute(CommandContext ctx)
        {
            // The cooldown is spent before the store lookup, so guessing tokens is limited to
            // about one try a second per actor.
            if (!TryTakeCooldown(ctx.SenderActorNumber))
            {
                return;
            }

            string token = ctx.ArgString(0);

            // Unknown tokens are dropped silently, giving the sender no reply.
            if (!PromotedTokenStore.Contains(token))
            {
                return;
            }

            Admit(ctx, token, "token presented in clear by an older client");
        }

        /// <summary>
        /// Everything AFTER the credential is judged: the expiry refusal, the
        /// authorization and the moderator fan-out.
        /// </summary>
        internal static void Admit(CommandContext ctx, string token, string how)
        {
            // THE EXPIRY CHECK: an expired grant is not admitted.
            if (GrantExpiry.IsExpired(token))
            {
                Plugin.Logger.LogInfo(
                    $"Moderator credential from actor {ctx.SenderActorNumber} not admitted - its time-limited access has run out");
                GrantExpiry.SweepSoon();
                return;
            }

            // Computed before Authorize, which would otherwise make every presentation look
            // repeated.
            bool firstPresentation = !AuthorizedActors.Contains(ctx.SenderActorNumber);
            AuthorizedActors.Authorize(ctx.SenderActorNumber, token);
            // Relabelling records the presenter's current Steam ID and name against the token;
            // later ownership checks read this stored id.
            PromotedTokenStore.Relabel(token, ctx.SenderSteamId, ctx.SenderName);
            Moderators.Instance.AddModerator(ctx.SenderSteamId);
            ModeratorSync.BroadcastFullModeratorList();

            // The late-joiner backlog (audit, notes) goes to a FRESH admission only.
            if (firstPresentation)
            {
                AuditSync.SendBacklogTo(ctx.SenderActorNumber);
                NotesSync.SendFullTo(ctx.SenderActorNumber);
            }

            if (firstPresentation)
            {
                PrivateVoiceSync.Resync();
            }
            // Channel state and caps are restated on every presentation, fresh or not.
            PrivateVoiceSync.SendTo(ctx.SenderActorNumber);
            // Re-state THIS presenter their own allowances, on every presentation.
            ModeratorSync.SendCapsTo(ctx.SenderActorNumber, token);
            Plugin.Logger.LogInfo(
                $"Moderator token accepted from {ctx.SenderName} (actor {ctx.SenderActorNumber}, {how}) - authorized this session");
        }
    }
}
