namespace SharePermissions.Net;

using System.Globalization;

/// <summary>
/// Host-side state for one ownership-handover offer. Takes the clock as a
/// parameter instead of reading it, so timeouts can be driven with synthetic
/// clocks. Not thread-safe — callers stay on Unity's main thread.
/// </summary>
internal sealed class HandoverOffers
{
    /// <summary>Seconds each prompt step waits before declining.</summary>
    internal const float StepTimeoutSeconds = 30f;

    internal string OfferId { get; private set; } = "";
    internal int Target { get; private set; }
    internal HandoverMode Mode { get; private set; }
    internal HandoverPhase Phase { get; private set; }

    private float _stepStart;
    private int _serial;

    /// <summary>
    /// Idle and Aborted are not in flight; an accepted level-end offer waits as Armed, so it
    /// blocks a new TryStart and is cleared by Cancel or TargetGone.
    /// </summary>
    private bool InFlight =>
        Phase == HandoverPhase.Offered || Phase == HandoverPhase.Armed ||
        Phase == HandoverPhase.Sending || Phase == HandoverPhase.Switching;

    /// <summary>
    /// Gate an offer: not while another is in flight, and not while loading
    /// unless the offer is for the level end.
    /// </summary>
    internal bool TryStart(int target, HandoverMode mode, bool loading, float now,
        out string offerId, out string refusal)
    {
        offerId = "";
        refusal = "";
        if (InFlight) { refusal = "busy"; return false; }
        if (loading && mode != HandoverMode.AtLevelEnd) { refusal = "loading"; return false; }

        // The serial keeps every offer id distinct even for the same target, so a late reply to an
        // earlier offer fails the id check; serial 3 and target 7 give "h3a7".
        _serial++;
        Target = target;
        Mode = mode;
        OfferId = "h" + _serial.ToString(CultureInfo.InvariantCulture) + "a" +
                  target.ToString(CultureInfo.InvariantCulture);
        Phase = HandoverPhase.Offered;
        _stepStart = now;
        offerId = OfferId;
        return true;
    }

    /// <summary>Invitee's reply to the current offer. Stale ids and other senders are ignored.</summary>
    internal void OnReply(int sender, string offerId, bool accept, float now)
    {
        if (Phase != HandoverPhase.Offered || sender != Target || offerId != OfferId) return;
        if (!accept) { Phase = HandoverPhase.Idle; return; }
        // Armed waits for the level change; any other mode sends the run state at once.
        Phase = Mode == HandoverMode.AtLevelEnd ? HandoverPhase.Armed : HandoverPhase.Sending;
        _stepStart = now;
    }

    /// <summary>The target actor left mid-handoff.</summary>
    internal void TargetGone(int actor)
    {
        if (!InFlight || actor != Target) return;
        // Once transfer has begun the phase becomes Aborted rather than Idle; neither counts as in
        // flight, so a new offer may start.
        Phase = Phase == HandoverPhase.Sending || Phase == HandoverPhase.Switching
            ? HandoverPhase.Aborted
            : HandoverPhase.Idle;
    }

    /// <summary>The explicit halt action.</summary>
    internal void Cancel()
    {
        if (InFlight) Phase = HandoverPhase.Idle;
    }

    /// <summary>Move to the next prompt step, restarting its 30s window.</summary>
    internal void Advance(HandoverPhase next, float now)
    {
        Phase = next;
        _stepStart = now;
    }

    /// <summary>
    /// Some prompt step ran out — decline. Only the offered, sending and
    /// switching steps time out.
    /// </summary>
    internal bool TimedOut(float now)
    {
        if (Phase != HandoverPhase.Offered && Phase != HandoverPhase.Sending &&
            Phase != HandoverPhase.Switching) return false;
        // Strictly greater: a step started at 10 has not timed out at 40 but has at 40.01. Armed
        // never times out here.
        return now - _stepStart > StepTimeoutSeconds;
    }
}
