using Photon.Pun;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;

namespace SharePermissions.Net.Commands
{
    /// <summary>
    /// Receive side of being kicked or banned. The removal itself reaches the player as an abrupt
    /// leave that can read as a crash, so this notice tells them what happened and why once they
    /// are back on the main menu.
    /// </summary>
    internal sealed class RemovedNoticeCommand : ICommandHandler
    {
        internal const string WireName = "RemovedNotice";
        /// <summary>
        /// These kind strings are the wire format. The sender and the switch in TextFor must use
        /// the same ones.
        /// </summary>
        internal const string KindKick = "kick";
        internal const string KindBan = "ban";
        /// <summary>Expelled from every lobby of this host, not just this one.</summary>
        internal const string KindPersistentBan = "pban";
        /// <summary>
        /// Any role string other than "host" is treated as a moderator.
        /// </summary>
        internal const string ByHost = "host";
        internal const string ByModerator = "moderator";

        /// <summary>How long the notice is kept while the player is still in a room before it is given up on.</summary>
        private const float StillInRoomDropSeconds = 30f;
        /// <summary>Last-resort ceiling on the notice's lifetime, independent of where the player happens to be.</summary>
        private const float MaxAgeSeconds = 180f;
        /// <summary>How long the player must sit on the menu before the notice is shown - see the gate below.</summary>
        private const float MenuSettleSeconds = 1.5f;

        /// <summary>
        /// Only one notice is held, and a later one replaces it. Null means nothing is waiting.
        /// </summary>
        private static string pendingText;
        /// <summary>
        /// realtimeSinceStartup keeps the age limits independent of time scale and pauses.
        /// </summary>
        private static float receivedAt;

        /// <summary>
        /// When the scene was first seen as the main menu with no room, or negative while it is not. The notice is
        /// held until this is old enough - see the gate below.
        /// </summary>
        private static float menuSeenAt = -1f;

        public string Name => WireName;

        /// <summary>The kind and the remover's role are required; the reason rides in optional arg 2.</summary>
        public int MinArgs => 2;

        /// <summary>Works from the host too - the leave is requested on the target's own client.</summary>
        public bool HostOnly => false;

        public ModeratorCaps RequiredCaps => ModeratorCaps.None;

        public void Execute(CommandContext ctx)
        {
            string kind = ctx.ArgString(0);
            bool byHost = ctx.ArgString(1) == ByHost;
            string text = TextFor(kind, byHost);
            // An unknown kind leaves any earlier pending notice untouched.
            if (text == null)
            {
                Plugin.Logger.LogInfo("Removal notice ignored - unknown kind '" + KickRefusals.SafeArg(kind) + "'");
                return;
            }
            string reason = RemovalReasons.Normalize(ctx.OptionalArgString(2));
            string reasonLine = ReasonLabels.Line(reason);
            // When ReasonLabels.Line returns null, the notice is the removal text alone, with no
            // reason line.
            pendingText = reasonLine == null ? text : text + "\n" + reasonLine;
            receivedAt = UnityEngine.Time.realtimeSinceStartup;
            // A fresh notice restarts the settle wait - the player may still be in the room draining out.
            menuSeenAt = -1f;
            Plugin.Logger.LogInfo("The host is removing this player: " + kind + " by the " + (byHost ? ByHost : "moderators") + (reason.Length > 0 ? ", reason " + reason : ""));
        }

        private static string TextFor(string kind, bool byHost)
        {
            switch (kind)
            {
                case KindKick:
                    // The sender's actor number is all that travels, and a display name would be spoofable.
                    return byHost
                        ? Loc.T("You were kicked from the lobby by the host.")
                        : Loc.T("You were kicked from the lobby by a moderator.");
                case KindBan:
                    return byHost
                        ? Loc.T("You were banned from the lobby by the host.")
                        : Loc.T("You were banned from the lobby by a moderator.");
                case KindPersistentBan:
                    return byHost
                        ? Loc.T("You were banned from this host's lobbies by the host.")
                        : Loc.T("You were banned from this host's lobbies by a moderator.");
                default:
                    return null;
            }
        }

        /// <summary>
        /// Shows the stored notice once the main menu has been up for a moment - or abandons it.
        ///
        /// A notice shown while the game is still tearing the level down would be lost with it, so it
        /// waits until the player is out of the room and the main menu has been up for
        /// MenuSettleSeconds. A notice that is still waiting in a room after StillInRoomDropSeconds,
        /// or that is older than MaxAgeSeconds, is dropped instead of showing up late.
        /// </summary>
        internal static void Tick()
        {
            if (pendingText == null)
            {
                return;
            }

            // Example: a notice received at t = 0 while the player is still in the room at t = 30
            // is dropped. If the player leaves at 10 and the menu is first seen at 12, the notice
            // shows from 13.5.
            float now = UnityEngine.Time.realtimeSinceStartup;
            float age = now - receivedAt;
            if (age > MaxAgeSeconds
                || (PhotonNetwork.InRoom && age > StillInRoomDropSeconds))
            {
                pendingText = null;
                return;
            }
            // Leaving the menu, or being back in a room, restarts the settle wait from scratch.
            if (PhotonNetwork.InRoom || !OnMainMenu())
            {
                menuSeenAt = -1f;
                return;
            }
            // Arriving on the menu is not a promise the rest of the teardown has settled, so wait a moment first.
            if (menuSeenAt < 0f)
            {
                // The first sighting only starts the clock, so the notice appears at least one
                // Tick later.
                menuSeenAt = now;
                return;
            }
            if (now - menuSeenAt < MenuSettleSeconds)
            {
                return;
            }
            string text = pendingText;
            // The notice is cleared before it is queued, so it is shown at most once.
            pendingText = null;
            NotificationCenter.EnqueueReply(text, ModStyle.SevRevoke);
        }

        private static bool OnMainMenu()
        {
            RunManager runManager = RunManager.instance;
            // The check for a non-null main menu stops two null levels from being taken as the
            // main menu.
            return runManager != null && runManager.levelMainMenu != null && runManager.levelCurrent == runManager.levelMainMenu;
        }
    }
}
