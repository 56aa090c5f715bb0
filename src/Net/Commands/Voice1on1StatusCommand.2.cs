using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.Net.Commands
{
    /// <summary>
    /// A player's 1-on-1 request status, relayed by the host. Stored locally and
    /// announced with a toast where the state has something to say.
    /// </summary>
    /// <remarks>
    /// The third argument is optional and carries the wait for a cooldown status.
    /// </remarks>
    internal sealed class Voice1on1StatusCommand : ICommandHandler
    {
        internal const string WireName = "Voice1on1Status";
        public string Name => WireName;
        public int MinArgs => 2;
        public bool HostOnly => false;
        public ModeratorCaps RequiredCaps => ModeratorCaps.None;

        public void Execute(CommandContext ctx)
        {
            // Noted before anything below that might return early.
            float arrivedAt = Time.realtimeSinceStartup;
            // The arrival time is recorded even for a status that is then ignored as unknown or
            // malformed.
            Voice1on1Local.NoteStatusArrived(arrivedAt);

            // Validated, because the state string comes from the wire and is printed
            // into the log.
            string state = ctx.ArgString(0);
            if (!Voice1on1States.IsKnown(state))
            {
                Plugin.Logger.LogInfo($"1-on-1 status ignored - unknown state '{state}'");
                return;
            }
            if (!int.TryParse(ctx.ArgString(1), out var other) || other <= 0)
                return;

            string relatedName = UI.ModerationActions.ActorNickname(other);
            // -1 stands for no local player and matches no actor, since actors are refused here
            // unless above zero.
            int me = PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
            bool wasWaiting = Voice1on1Local.Waiting;
            // The waited-on name is read before SetStatus changes the waiting state, for use in
            // the cancelled message.
            string waitName = Voice1on1Local.WaitingOn == other ? Voice1on1Local.WaitingOnName : "";

            Voice1on1Local.SetStatus(state, other, arrivedAt,
                PrivateVoiceChannel.IsInCallWith(me, other), relatedName);
            Plugin.Logger.LogInfo($"1-on-1 status: {state}");

            // The wait is stored only for the cooldown state.
            if (state == "cooldown") Voice1on1Local.SetWait(WaitSeconds(ctx.OptionalArgString(2)), arrivedAt);

            string message;
            switch (state)
            {
                case "declined":    message = Loc.T("{0} declined", relatedName); break;
                case "expired":     message = Loc.T("No answer from {0}", relatedName); break;
                case "busy":        message = Loc.T("The channel is busy"); break;
                case "unsupported": message = Loc.T("{0} is running an older version of the mod", relatedName); break;
                case "cancelled":   message = CancelledText(other, wasWaiting, waitName); break;
                case "closed":      message = Loc.T("The host is not taking calls from players right now."); break;
                case "cooldown":    message = Loc.T("You can start another 1-on-1 in {0}", Voice1on1Local.FormatClock(WaitSeconds(ctx.OptionalArgString(2)))); break;
                // Other known states update the stored status but show no toast.
                default:            message = null; break;
            }
            if (message != null)
                UI.NotificationCenter.EnqueueReply(message, UI.ModStyle.SevInfo);
        }

        /// <summary>Which cancellation is being announced, if any.</summary>
        /// <remarks>
        /// A cancellation naming this player is announced only if they were waiting.
        /// One naming a player who has left the room says so.
        /// </remarks>
        private static string CancelledText(int other, bool wasWaiting, string waitName)
        {
            int me = PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
            // A cancel naming this player shows a toast only if they were waiting, otherwise
            // nothing.
            if (other == me)
                return wasWaiting
                    ? Loc.T("Request cancelled")
                    : null;

            if (HasLeftRoom(other))
                return Loc.T("{0} left the lobby", waitName.Length > 0 ? waitName : UI.ModerationActions.ActorNickname(other));

            return Loc.T("Request cancelled");
        }

        /// <summary>Whether the room itself reports the player gone.</summary>
        /// <remarks>
        /// A player the room does not list, or lists as inactive, is treated as gone.
        /// </remarks>
        internal static bool HasLeftRoom(int actor)
        {
            // GetPlayer is asked not to search inactive players, so a missing room or an unlisted
            // actor both count as gone.
            Photon.Realtime.Player member = PhotonNetwork.CurrentRoom?.GetPlayer(actor, false);
            return member == null || member.IsInactive;
        }

        /// <summary>Reads a relayed wait, never less than one second.</summary>
        private static int WaitSeconds(string arg)
        {
            int seconds = Voice1on1Local.ParseWaitSeconds(arg);
            // Zero, negative or unparsable waits become one second, so the toast never reads a
            // zero wait.
            return seconds > 0 ? seconds : 1;
        }
    }
}
