/*
 * Keeps its send state in static fields: a dirty flag, the next allowed check time and the own and
 * built picks strings from the last successful send. Tick, called every frame, decides when to
 * call Broadcast. MarkDirty and a change in either picks string both trigger a send. Reset, called
 * from CommandReceiver when the master changes, clears all guards.
 */
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Players;

namespace SharePermissions.Net;

// Host-to-room broadcast of the room's head style picks as one "HeadStyles" event
// (full snapshot). The host re-sends when marked dirty or when its own or built
// picks changed since the last send, at most once a second.
internal static class HeadStyleSync
{
    private const float MinSendIntervalSeconds = 1f;

    private static bool dirty;
    private static float nextCheckAt;
    private static string lastOwnSent = "";
    private static string lastBuiltSent = "";

    /// <summary>Master-only full-snapshot send (both picks lists).</summary>
    internal static void Broadcast()
    {
        if (!SemiFunc.IsMasterClient())
        {
            return;
        }
        string own = HeadStyles.OwnPicksToWire();
        string built = HeadStyles.BuiltToWire();
        // Sends three wire strings to everyone but the host. HeadStyles.ToWire() is not compared
        // in Tick, so changes to it need MarkDirty.
        if (CommandSender.Send("HeadStyles",
                               new object[] { HeadStyles.ToWire(), own, built },
                               ReceiverGroup.Others))
        {
            // The last-sent copies are updated only on success, so after a failed send Tick still
            // sees a difference and retries.
            lastOwnSent = own;
            lastBuiltSent = built;
        }
        else
        {
            // Keep the change pending so the next tick retries.
            dirty = true;
        }
    }

    /// <summary>Called when the override set changes. Ignored off-room / off-host.</summary>
    internal static void MarkDirty()
    {
        if (!PhotonNetwork.InRoom || !SemiFunc.IsMasterClient())
        {
            return;
        }
        dirty = true;
    }

    /// <summary>Per-frame: broadcast when dirty or when the picks changed since the last send, debounced.</summary>
    internal static void Tick()
    {
        // A deposed host drops pending work.
        if (!PhotonNetwork.InRoom || !SemiFunc.IsMasterClient())
        {
            // Leaves nothing pending, so a later promotion to host does not replay a stale send.
            dirty = false;
            return;
        }

        // Wait until the host's own avatar exists.
        if (PlayerAvatar.instance == null)
        {
            return;
        }

        float now = UnityEngine.Time.realtimeSinceStartup;
        if (now < nextCheckAt)
        {
            return;
        }
        // The next check is scheduled before the comparison, so the picks are compared and sent at
        // most once a second. For example, a check at 10.2 s allows the next one at 11.2 s.
        nextCheckAt = now + MinSendIntervalSeconds;

        if (!dirty
            && HeadStyles.OwnPicksToWire() == lastOwnSent
            && HeadStyles.BuiltToWire() == lastBuiltSent)
        {
            return;
        }

        // Cleared before Broadcast, which sets it again if the send fails.
        dirty = false;
        Broadcast();
    }

    /// <summary>Clears the send guards and any pending send.</summary>
    internal static void Reset()
    {
        dirty = false;
        nextCheckAt = 0f;
        lastOwnSent = "";
        lastBuiltSent = "";
    }
}
