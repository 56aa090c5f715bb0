namespace SharePermissions.Net;

using SharePermissions.Players;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

/// <summary>
/// The host rides its own head picks and built heads on the session-wide
/// styles broadcast, resending at most once per interval when they change.
/// </summary>
internal static class HeadStyleSync
{
    private const float MinSendIntervalSeconds = 1f;

    private static bool dirty;
    private static float nextCheckAt;
    private static string lastOwnSent = "";
    private static string lastBuiltSent = "";

    /// <summary>Host only.</summary>
    internal static void Broadcast()
    {
        if (!SemiFunc.IsMasterClient()) return;
        var own = HeadStyles.OwnPicksToWire();
        var built = HeadStyles.BuiltToWire();
        if (CommandSender.Send("HeadStyles",
            new object[] { HeadStyles.ToWire(), own, built }, ReceiverGroup.Others))
        {
            // Last-sent values move only on success, so after a failed send Tick still sees a
            // difference.
            lastOwnSent = own;
            lastBuiltSent = built;
        }
        else
            dirty = true; // send failed: retry on a later tick
    }

    /// <summary>Any local pick change; only the host's copy rides out.</summary>
    internal static void MarkDirty()
    {
        if (!PhotonNetwork.InRoom || !SemiFunc.IsMasterClient()) return;
        dirty = true;
    }

    /// <summary>
    /// Host-side only: rebroadcasts when marked dirty or when the host's own
    /// picks or built heads differ from what was last sent, rate-limited.
    /// </summary>
    internal static void Tick()
    {
        // Changes marked while this client is not host are dropped here.
        if (!PhotonNetwork.InRoom || !SemiFunc.IsMasterClient()) { dirty = false; return; }
        // No local character yet: nothing to apply.
        if (PlayerAvatar.instance == null) return;
        float now = Time.realtimeSinceStartup;
        if (now < nextCheckAt) return;
        // The window advances before the comparison, so the wire strings are rebuilt at most once
        // per second even when nothing changed.
        nextCheckAt = now + MinSendIntervalSeconds;
        if (!dirty && HeadStyles.OwnPicksToWire() == lastOwnSent
            && HeadStyles.BuiltToWire() == lastBuiltSent) return;
        // Cleared before sending because Broadcast sets it again when the send fails.
        dirty = false;
        Broadcast();
    }

    internal static void Reset()
    {
        dirty = false;
        nextCheckAt = 0f;
        lastOwnSent = "";
        lastBuiltSent = "";
    }
}
