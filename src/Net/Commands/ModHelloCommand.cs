using System.Collections.Generic;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.Net.Commands
{
    /// <summary>
    /// Announces a late-joining client that is running the mod. Runs BEFORE any
    /// authorization check (<see cref="IUnauthenticatedCommand"/>): a zero-rights client has no
    /// token yet, so this is where it is challenged for one. Rate-limited per sender.
    /// </summary>
    internal sealed class ModHelloCommand : ICommandHandler, IUnauthenticatedCommand
    {
        internal const string WireName = "ModHello";

        /// <summary>
        /// Most ModHello per sender per second. This is rate limiting, not authentication.
        /// </summary>
        private const float CooldownSeconds = 1f;
        private static readonly Dictionary<int, float> LastHelloAt = new Dictionary<int, float>();

        public string Name => WireName;

        /// <summary>
        /// Both fields are optional: the mod version, then the client's capabilities.
        /// </summary>
        public int MinArgs => 0;

        public bool HostOnly => true;

        public ModeratorCaps RequiredCaps => ModeratorCaps.None;

        /// <summary>Clears the limiter. Test-only reset seam.</summary>
        internal static void ResetRateLimit()
        {
            LastHelloAt.Clear();
        }

        /// <summary>Drops one actor's limiter entry. Called from OnPlayerLeftRoom.</summary>
        internal static void ForgetActor(int actor)
        {
            LastHelloAt.Remove(actor);
        }

        /// <summary>
        /// Exactly what this client puts on the wire: its version, then its capabilities.
        /// </summary>
        internal static object[] HelloArgs()
        {
            return new object[] { "2.51.1", PlayerCallTokens.FormatClientCaps() };
        }

        public void Execute(CommandContext ctx)
        {
            // The cooldown check comes before the timestamp write, so a refused hello does not
            // push the window forward; a sender repeating every 0.5 s is answered about once a
            // second.
            if (LastHelloAt.TryGetValue(ctx.SenderActorNumber, out float last)
                && Time.realtimeSinceStartup - last < CooldownSeconds)
            {
                return;
            }
            // Stamped before any work, so a hello that throws part way still counts against the
            // cooldown.
            LastHelloAt[ctx.SenderActorNumber] = Time.realtimeSinceStartup;
            Plugin.Logger.LogInfo($"Network event: {ModHelloCommand.WireName} from steamId: {ctx.SenderSteamId}");

            // The challenge the client answers to earn its token.
            CommandSender.SendToActors(
                "TokenChallenge",
                new object[] { TokenChallenges.IssueOrCurrent(ctx.SenderActorNumber) },
                new[] { ctx.SenderActorNumber });
            // The version field is optional; a client that sends none is still recorded as a mod
            // user.
            ModUsers.Instance.Add(ctx.SenderSteamId, ctx.OptionalArgString(0));
            // A client that says hello runs this build, which can take the host.
            HandoverCapableActors.Announce(ctx.SenderActorNumber, true);

            // Captured before Announce so the change in call capability can be detected and logged
            // only on a transition.
            bool wasCallCapable = CallCapableActors.Contains(ctx.SenderActorNumber);
            ClientCaps caps = PlayerCallTokens.ParseClientCaps(ctx.OptionalArgString(1));
            CallCapableActors.Announce(
                ctx.SenderActorNumber,
                caps.HasFlag(ClientCaps.Callable),
                caps.HasFlag(ClientCaps.Joinable));
            bool isCallCapable = CallCapableActors.Contains(ctx.SenderActorNumber);
            if (isCallCapable != wasCallCapable)
            {
                Plugin.Logger.LogInfo(
                    $"ModHello: actor {ctx.SenderActorNumber} {(isCallCapable ? "is now" : "is no longer")} call-capable");
            }

            // In a stood-in lobby, the owner's hello makes them a moderator.
            LobbyOwner.OnHello(ctx.SenderActorNumber);
            // Moderators first: the newcomer needs the full list before anything else.
            ModeratorSync.BroadcastFullModeratorList();
            // Late joiners: replay acks so they learn who runs the mod.
            foreach (string steamId in ModUsers.Instance.GetAll())
            {
                // Each known mod user is replayed to all others, so every hello costs one message
                // per recorded user.
                CommandSender.Send(ModUserAckCommand.WireName,
                    new object[] { steamId, ModUsers.Instance.VersionOf(steamId) },
                    ReceiverGroup.Others);
            }
            HostCapsSync.Broadcast();
            NameColorSync.Broadcast();
            HeadStyleSync.Broadcast();
            // A private-channel member who is no longer call-capable: resync the channel.
            // Guarded: a throw here would take the rest of this hello down with it.
            if (wasCallCapable && !isCallCapable
                && PrivateVoiceChannel.IsMemberActor(ctx.SenderActorNumber))
            {
                try
                {
                    PrivateVoiceSync.Resync();
                }
                catch (System.Exception e)
                {
                    Plugin.Logger.LogError($"PrivateVoiceSync.Resync failed: {e}");
                }
            }
            // Channel state goes only to authorized moderators or existing channel members, never
            // to a plain newcomer.
            if (AuthorizedActors.Contains(ctx.SenderActorNumber)
                || PrivateVoiceChannel.IsMemberActor(ctx.SenderActorNumber))
            {
                PrivateVoiceSync.SendTo(ctx.SenderActorNumber);
            }
            // Protected and callable state go to the sender on every hello that passes the
            // cooldown.
            ProtectedSync.SendTo(ctx.SenderActorNumber);
            CallableSync.SendTo(ctx.SenderActorNumber);
        }
    }
}
