using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;
using UnityEngine;

namespace SharePermissions.Net
{
    /// <summary>
    /// Client-tick watcher that announces the local moderator's own name-tag
    /// colour to the host when MyModeratorColor changes. Acts only while in a
    /// room, we are not the host, the local client is a moderator and the
    /// host takes own colours; lastSent is forgotten otherwise.
    /// </summary>
    internal static class OwnColorReporter
    {
        private const float CheckIntervalSeconds = 0.25f;
        private static float nextCheckAt = 0f;
        // #rrggbb as last announced.
        private static string lastSent = null;

        internal static void Tick()
        {
            float now = Time.realtimeSinceStartup;
            if (now < nextCheckAt) return;
            nextCheckAt = now + CheckIntervalSeconds;

            if (!PhotonNetwork.InRoom || SemiFunc.IsMasterClient()
                || !ModerationActions.LocalIsModerator || !HostCapabilities.OwnColor)
            {
                // Forgotten outside scope, so the colour is announced again on return.
                lastSent = null;
                return;
            }

            // A null from NormalizeHex is sent as empty, meaning no colour.
            string hex = NameColorsCore.NormalizeHex(ModConfig.MyModeratorColor.Value) ?? "";
            if (hex == lastSent) return;
            // Empty is a real value ("no colour"), announced so the host
            // drops the stale colour. A failed send is retried on the next check.
            if (!CommandSender.CanSend) return;
            // lastSent moves only after a successful send.
            if (!CommandSender.Send("OwnColor", new object[] { hex }, ReceiverGroup.MasterClient)) return;
            lastSent = hex;
        }

        // Forgets what was last announced, so the next check sends whatever
        // MyModeratorColor holds now -- even a value equal to what this
        // client announced before.
        internal static void Rearm()
        {
            lastSent = null;
        }

        internal static void Reset()
        {
            // Also clears the interval, so the next Tick checks at once.
            lastSent = null;
            nextCheckAt = 0f;
        }
    }
}
