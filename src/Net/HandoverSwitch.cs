namespace SharePermissions.Net;

// Confirmation of a deliberately initiated host switch. Pure decision logic; a timed
// poll elsewhere drives it.
internal static class HandoverSwitch
{
    // Operation return code treated as a refusal of our own master switch.
    internal const int CasFailedCode = -2;

    internal static bool IsOurCasFailure(int returnCode) => returnCode == CasFailedCode;

    // Time that must pass after a refusal before it is concluded.
    internal const float RefusalSettleSeconds = 1f;

    // Requires no knowledge of Photon, the clock, or mod state, so the decision table
    // is unit-testable.
    //   Confirmed: master is the intended new host.
    //   Refused: a refusal was seen, this client is still master, and the settle
    //            time has elapsed.
    //   Wait: none of the above yet.
    //   TimedOut: nothing refused us and the master is still not the target.
    internal static SwitchVerdict Decide(
        int master, int self, int target, float refusedAt, float now, bool timedOut)
    {
        // A target of 0 or less never confirms. This check comes first, so a switch that lands
        // wins over any refusal.
        if (target > 0 && master == target) return SwitchVerdict.Confirmed;
        // A negative refusedAt means no refusal has been seen.
        if (refusedAt >= 0f && master == self && now - refusedAt >= RefusalSettleSeconds)
            return SwitchVerdict.Refused;
        // timedOut is consulted only after both checks above fail.
        return timedOut ? SwitchVerdict.TimedOut : SwitchVerdict.Wait;
    }
}
