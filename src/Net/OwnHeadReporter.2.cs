/*
 * Polls the configured moderator head pick every quarter-second and sends it to the master client
 * as "OwnHead" only when it differs from the last value sent. When any gate fails, lastSent is
 * cleared so the pick is re-sent once sending is allowed again; Rearm does the same on demand.
 */
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;
using UnityEngine;

namespace SharePermissions.Net
{
    // Our own moderator head pick, reported to the host only: one "OwnHead" per change,
    // while we moderate and the host supports it.
    internal static class OwnHeadReporter
    {
        private const float CheckIntervalSeconds = 0.25f;

        private static float nextCheckAt;
        private static string lastSent;

        // Throttled: one comparison per quarter-second.
        internal static void Tick()
        {
            float now = Time.realtimeSinceStartup;
            if (now < nextCheckAt) return;
            nextCheckAt = now + CheckIntervalSeconds;

            if (!PhotonNetwork.InRoom || SemiFunc.IsMasterClient() || !ModerationActions.LocalIsModerator || !HostCapabilities.OwnHead)
            {
                lastSent = null;
                return;
            }

            // An unparseable pick and a null hex both become "", so a cleared pick is still
            // reported.
            string cfg = HeadStylesCore.TryParseOwnPick(ModConfig.MyModeratorHead.Value, out var hex)
                ? (hex ?? "")
                : "";
            if (cfg == lastSent) return;
            if (!CommandSender.CanSend) return;

            if (!CommandSender.Send("OwnHead", new object[] { cfg }, ReceiverGroup.MasterClient)) return;
            // Recorded only after a successful send, so a failed or skipped send retries on the
            // next check.
            lastSent = cfg;
        }

        internal static void Rearm()
        {
            lastSent = null;
        }

        internal static void Reset()
        {
            lastSent = null;
            nextCheckAt = 0f;
        }
    }
}
