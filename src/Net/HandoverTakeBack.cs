namespace SharePermissions.Net;

// Host take-back: for a short window after a handover the previous master may be
// allowed to take mastership back. State only (no IO, no Photon calls).
internal sealed class HandoverTakeBack
{
    internal const float WindowSeconds = 60f;

    // The master we handed away from (actor number), or 0 when closed.
    int from;
    /// <summary>
    /// The time the window opened; its length is measured from here.
    /// </summary>
    float at;

    // Opens the window for the previous master at the given time.
    internal void Open(int oldHost, float now)
    {
        // A non-positive actor leaves the window closed.
        from = oldHost > 0 ? oldHost : 0;
        at = now;
    }

    // True while the window is open, the sender is the recorded previous master,
    // and the named master is the sender.
    internal bool Allows(int sender, int namedMaster, float now)
        => from > 0 && sender == from && namedMaster == sender
            && now - at < WindowSeconds;

    /// <summary>
    /// Clearing from alone closes the window; at is left as is.
    /// </summary>
    internal void Close() => from = 0;
}
