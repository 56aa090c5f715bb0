namespace SharePermissions.Players
{
    // Decides who may request, join and open a voice call. Two players never get a call
    // with each other without a moderator in it.
    internal static class PlayerCallPolicy
    {
        // May this role take part in a call at all.
        internal static bool MayVoice(CallRole r)
            => r == CallRole.Moderator || r == CallRole.Player;

        // The team side of a call: the host and the moderator.
        internal static bool IsTeam(CallRole role)
            => role == CallRole.Moderator || role == CallRole.Host;

        // Both ends must be player sides, and one of them a moderator.
        internal static bool PairHolds(CallRole a, CallRole b) => PairHolds(a, b, false);

        // As above, or when a moderator has joined this call.
        internal static bool PairHolds(CallRole a, CallRole b, bool moderatorJoined)
        {
            if (!MayVoice(a) || !MayVoice(b)) return false;
            // When a moderator has joined, two players may talk; otherwise one end must be a
            // moderator.
            return (a == CallRole.Moderator || b == CallRole.Moderator) || moderatorJoined;
        }

        // Only the moderator may invite someone to a call.
        internal static bool MayInviteToCall(CallRole requester)
            => requester == CallRole.Moderator;

        // A call request:
        //   - Proceed : offer and wait
        //   - Closed  : a player asked while players may not call
        //   - NotReady: the request named a player who is not present
        //   - Drop    : not ours to answer
        internal static RequestVerdict CheckRequest(CallRole requester, CallRole target,
                                                    bool targetPresent, bool playersMayCall)
        {
            // Only moderators and players may make a request; hosts and other roles get Drop.
            if (requester != CallRole.Moderator && requester != CallRole.Player) return RequestVerdict.Drop;
            if (target == CallRole.None) return RequestVerdict.Drop;
            // No player-to-player call.
            if (requester == CallRole.Player && target == CallRole.Player) return RequestVerdict.Drop;
            if (requester == CallRole.Player && !playersMayCall) return RequestVerdict.Closed;
            // Presence is only required for player targets; a host or moderator target is not
            // checked here.
            if (target == CallRole.Player && !targetPresent) return RequestVerdict.NotReady;
            return RequestVerdict.Proceed;
        }

        // Re-checked at accept time:
        //  - moderator: they still hold the voice permission, and there is a target;
        //  - player: players may call and the target is the host or a moderator.
        internal static bool MayOpenAtAccept(CallRole requester, bool requesterHoldsVoiceCap,
                                             CallRole target, bool playersMayCall)
        {
            // A moderator can open a call to any role except None, players included.
            if (requester == CallRole.Moderator) return requesterHoldsVoiceCap && target != CallRole.None;
            // A player's call can only reach the team side, never another player.
            return requester == CallRole.Player && playersMayCall && IsTeam(target);
        }

        // A call joins others by invitation unless the host started it.
        internal static bool JoinsByInvitation(CallRole starter) => starter != CallRole.Host;

        // A call is the limited variant unless the host started it.
        internal static bool IsLimited(CallRole starter) => starter != CallRole.Host;
    }
}
