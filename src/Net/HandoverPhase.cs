namespace SharePermissions.Net;

/// <summary>The outgoing side of a hand-over (HandoverOffers.Phase); Idle is the default.</summary>
internal enum HandoverPhase
{
    Idle,
    Offered,
    Armed,
    ArmedLevelEnd,
    Sending,
    Switching,
    Committed,
    Aborted,
    Failed,
}
