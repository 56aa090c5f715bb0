using SharePermissions.Core;
using SharePermissions.Players;

namespace SharePermissions.Net.Commands
{
    /// <summary>
    /// The host's 1-on-1 invite to this player. The optional fourth argument is
    /// <c>"join"</c> when the invite is to join a call already in progress. An
    /// invite with no callers clears the one this player had, and a withdrawn
    /// invite is announced.
    /// </summary>
    internal sealed class Voice1on1InviteCommand : ICommandHandler
    {
        internal const string WireName = "Voice1on1Invite";
        public string Name => WireName;
        public int MinArgs => 3;
        public bool HostOnly => false;
        public ModeratorCaps RequiredCaps => ModeratorCaps.None;

        public void Execute(CommandContext ctx)
        {
            // The three numbers are parsed with the current culture; any failure drops the whole
            // invite without a log.
            if (!int.TryParse(ctx.ArgString(0), out var host) || host <= 0) return;
            if (!int.TryParse(ctx.ArgString(1), out var caller) || caller <= 0) return;
            // A count of zero is allowed and means the invite is cleared; only a negative count is
            // refused.
            if (!int.TryParse(ctx.ArgString(2), out var callerCount) || callerCount < 0) return;

            // The open-request path passes no fourth argument at all.
            bool join = ctx.OptionalArgString(3) == "join";

            // The old invite's state is read before SetInvite overwrites it, so the retraction can
            // still name the old caller.
            bool wasInviting = Voice1on1Local.HasInvite;
            int superseded = Voice1on1Local.InviteFrom;
            string supersededName = Voice1on1Local.InviteFromName;

            // No lookup is made for a cleared invite, whose caller is never shown.
            string callerName = callerCount > 0 ? UI.ModerationActions.ActorNickname(caller) : "";
            Voice1on1Local.SetInvite(host, caller, callerName, callerCount, UnityEngine.Time.realtimeSinceStartup, join);

            if (callerCount <= 0)
            {
                // Nothing is offered; only a withdrawn invite is announced.
                if (wasInviting && !Voice1on1Local.HasInvite) TellRetracted(superseded, supersededName);
                return;
            }

            Plugin.Logger.LogInfo(join ? $"Invitation from actor {caller} to join a call" : $"1-on-1 invite from actor {caller}");
        }

        /// <summary>Tells one player the invite they had is no longer offered.</summary>
        /// <remarks>Called only when the invite slot was occupied and has just been
        /// cleared.</remarks>
        /// <param name="superseded">The actor the retracted invite was from, read
        /// before the replacement was installed.</param>
        /// <param name="shownName">The nickname captured when the invite arrived,
        /// preferred over a fresh lookup.</param>
        private static void TellRetracted(int superseded, string shownName)
        {
            bool left = Voice1on1StatusCommand.HasLeftRoom(superseded);
            Plugin.Logger.LogInfo(left ? "1-on-1 invite withdrawn - the caller left" : "1-on-1 invite withdrawn");

            // A caller who has left the room is named as such; otherwise the
            // invite is reported as withdrawn.
            string name = shownName.Length > 0 ? shownName : UI.ModerationActions.ActorNickname(superseded);
            UI.NotificationCenter.EnqueueReply(left
                    ? Loc.T("{0} left the lobby", name)
                    : Loc.T("Request from {0} withdrawn", name),
                UI.ModStyle.SevInfo);
        }
    }
}
