using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;

namespace SharePermissions.Net.Commands;

/// <summary>
/// An invite to a 1-on-1 for the local player — or, with a seconds field of 0, the withdrawal of
/// an invite.
/// </summary>
internal sealed class Voice1on1InviteCommand : ICommandHandler
{
    internal const string WireName = "Voice1on1Invite";

    public string Name => WireName;
    public int MinArgs => 3;
    public bool HostOnly => false;
    public Players.ModeratorCaps RequiredCaps => Players.ModeratorCaps.None;

    public void Execute(CommandContext ctx)
    {
        // The invite id and requester must be positive; seconds may be 0, which marks a withdrawal.
        // Anything else drops the message silently.
        if (!int.TryParse(ctx.ArgString(0), out var inviteId) || inviteId <= 0) return;
        if (!int.TryParse(ctx.ArgString(1), out var requester) || requester <= 0) return;
        if (!int.TryParse(ctx.ArgString(2), out var seconds) || seconds < 0) return;
        // The invite held before this one, for the withdrawal notice.
        var hadInvite = Voice1on1Local.HasInvite;
        var withdrawnFrom = Voice1on1Local.InviteFrom;
        var withdrawnName = Voice1on1Local.InviteFromName;
        var requesterName = seconds > 0 ? ModerationActions.ActorNickname(requester) : "";
        // Only the exact fourth argument "join" marks an invitation to join a call.
        var join = ctx.OptionalArgString(3) == "join";
        Voice1on1Local.SetInvite(inviteId, requester, requesterName, seconds, UnityEngine.Time.realtimeSinceStartup, join);
        if (seconds <= 0)
        {
            // Tell the player when an invite they held was withdrawn.
            if (hadInvite && !Voice1on1Local.HasInvite) TellRetracted(withdrawnFrom, withdrawnName);
            return;
        }
        Plugin.Logger.LogInfo(join
            ? $"Invitation from actor {requester} to join a call"
            : $"1-on-1 invite from actor {requester}");
    }

    /// <summary>
    /// One notice for the withdrawal, with the cause — "left the lobby" when the caller is gone,
    /// a plain withdrawal otherwise.
    /// </summary>
    private static void TellRetracted(int from, string shownName)
    {
        // An inactive caller counts as having left, per HasLeftRoom.
        var left = Voice1on1StatusCommand.HasLeftRoom(from);
        Plugin.Logger.LogInfo(left
            ? "1-on-1 invite withdrawn - the caller left"
            : "1-on-1 invite withdrawn");
        // The name stored with the invite is preferred; an empty one falls back to the actor's
        // nickname.
        var name = shownName.Length > 0 ? shownName : ModerationActions.ActorNickname(from);
        NotificationCenter.EnqueueReply(
            left ? Loc.T("{0} left the lobby", name) : Loc.T("Request from {0} withdrawn", name),
            ModStyle.SevInfo);
    }
}
