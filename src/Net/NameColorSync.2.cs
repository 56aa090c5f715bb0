using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.Net
{
    // The master client broadcasts its name-color table together with its own color marks
    // to the rest of the room, immediately on request and again whenever its own marks change.
    internal static class NameColorSync
    {
        // Whole-second re-check while connected.
        private const float MinSendIntervalSeconds = 1f;

        private static bool dirty;
        private static float nextCheckAt;
        private static string lastOwnSent = "";

        // Master immediate path. On a failed send the subsequent Tick retries while dirty.
        internal static void Broadcast()
        {
            // Only the master broadcasts; other clients do nothing.
            if (!SemiFunc.IsMasterClient()) return;

            // One snapshot serves both the broadcast body and the echo baseline.
            var ownColors = NameColors.OwnColorsToWire();
            // The baseline is updated only on a successful send, so Tick keeps comparing against
            // what receivers actually have.
            if (CommandSender.Send("NameColors", new object[] { NameColors.ToWire(), ownColors }, ReceiverGroup.Others)) lastOwnSent = ownColors;
            else dirty = true;
        }

        // Content-change hook: only the connected master republishes.
        internal static void MarkDirty()
        {
            if (!PhotonNetwork.InRoom || !SemiFunc.IsMasterClient()) return;
            dirty = true;
        }

        internal static void Tick()
        {
            // Clearing the flag outside a room or off master stops a stale broadcast after a later
            // host switch.
            if (!PhotonNetwork.InRoom || !SemiFunc.IsMasterClient())
            {
                dirty = false;
                return;
            }

            // Waiting for the local avatar holds sends until the level is loaded.
            if (PlayerAvatar.instance == null) return;
            var now = Time.realtimeSinceStartup;
            if (now < nextCheckAt) return;
            nextCheckAt = now + MinSendIntervalSeconds;

            // A change to our own marks since the last send triggers a resend even when nothing
            // marked the state dirty.
            if (!dirty && NameColors.OwnColorsToWire() == lastOwnSent) return;
            dirty = false;
            Broadcast();
        }

        // Disconnect: the next host must re-announce.
        internal static void Reset()
        {
            // Emptying lastOwnSent makes the next master's first Tick send again.
            dirty = false;
            nextCheckAt = 0f;
            lastOwnSent = "";
        }
    }
}
