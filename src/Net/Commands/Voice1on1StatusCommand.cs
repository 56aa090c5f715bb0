using Photon.Pun;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;

namespace SharePermissions.Net.Commands;

/// <summary>
/// What the host tells the involved clients: the state of a 1-on-1 and the other actor,
/// optionally with the wait in seconds.
/// </summary>
internal sealed class Voice1on1StatusCommand : ICommandHandler
{
    internal const string WireName = "Voice1on1Status";

    public string Name => WireName;
    public int MinArgs => 2;
    public bool HostOnly => false;
    public Players.ModeratorCaps RequiredCaps => Players.ModeratorCaps.None;

    public void Execute(CommandContext ctx)
    {
        var now = UnityEngine.Time.realtimeSinceStartup;
        // Noted before validation, so even an unknown state counts as a status having arrived.
        Voice1on1Local.NoteStatusArrived(now);
        var state = ctx.ArgString(0);
        if (!Voice1on1States.IsKnown(state))
        {
            Plugin.Logger.LogInfo($"1-on-1 status ignored - unknown state '{state}'");
            return;
        }
        // A non-positive or unparsable other actor is dropped after the arrival was noted.
        if (!int.TryParse(ctx.ArgString(1), out var other) || other <= 0) return;
        var otherName = ModerationActions.ActorNickname(other);
        var localActor = PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
        // Read before SetStatus so the texts below see the wait state as it was when the status
        // arrived.
        var wasWaiting = Voice1on1Local.Waiting;
        var waitingOnOther = wasWaiting && Voice1on1Local.WaitingOn == other;
        var waitName = Voice1on1Local.WaitingOn == other ? Voice1on1Local.WaitingOnName : "";
        // Routing is refreshed together with the state.
        Voice1on1Local.SetStatus(state, other, now, PrivateVoiceChannel.IsInCallWith(localActor, other), otherName);
        Plugin.Logger.LogInfo($"1-on-1 status: {state}");
        // For "cooldown" the third argument is the wait; a missing, unparsable or zero wait
        // becomes 1 s.
        if (state == "cooldown")
            Voice1on1Local.SetWait(WaitSeconds(ctx.OptionalArgString(2)), now);
        // "Expired" reads differently soon after the request was sent.
        var soonAfterRequest = state == "expired" && waitingOnOther
            && Voice1on1Local.SoonAfterRequest(now);
        // Keep the pair held through an unanswered request.
        if (state == "expired" && waitingOnOther && !soonAfterRequest)
            Voice1on1Local.NotePairHeld(other, now);
        // A cancel from someone still in the room holds the pair too; a departed other does not.
        if (state == "cancelled" && other != localActor && !HasLeftRoom(other))
            Voice1on1Local.NotePairHeld(other, now);
        var text = state switch
        {
            "declined" => Loc.T("{0} declined", otherName),
            "expired" => soonAfterRequest ? Loc.T("Wait a little before calling {0} again", otherName) : Loc.T("No answer from {0}", otherName),
            "busy" => Loc.T("The channel is busy"),
            "unsupported" => Loc.T("{0} is running an older version of the mod", otherName),
            "cancelled" => CancelledText(other, wasWaiting, waitName),
            "closed" => Loc.T("The host is not taking calls from players right now."),
            "cooldown" => Loc.T("You can start another 1-on-1 in {0}", Voice1on1Local.FormatClock(WaitSeconds(ctx.OptionalArgString(2)))),
            _ => null,
        };
        // States without a text here produce no notice.
        if (text != null) NotificationCenter.EnqueueReply(text, ModStyle.SevInfo);
    }

    private static string? CancelledText(int other, bool wasWaiting, string waitName)
    {
        var local = PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
        // A cancel naming the local actor is this player's own; it gets a notice only if a request
        // was waiting.
        if (other == local) return wasWaiting ? Loc.T("Request cancelled") : null;
        if (HasLeftRoom(other)) return Loc.T("{0} left the lobby", waitName.Length > 0 ? waitName : ModerationActions.ActorNickname(other));
        return Loc.T("Request cancelled");
    }

    /// <summary>
    /// True when the actor is no longer in the room or is inactive.
    /// </summary>
    internal static bool HasLeftRoom(int actor)
    {
        var player = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
        // An inactive player counts as gone, not only one missing from the room.
        return player == null || player.IsInactive;
    }

    private static int WaitSeconds(string raw)
    {
        var seconds = Voice1on1Local.ParseWaitSeconds(raw);
        // Keeps the wait at least 1 s: "0", "-4" or unparsable text all give 1.
        return seconds > 0 ? seconds : 1;
    }
}
