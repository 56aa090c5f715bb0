using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;
using UnityEngine;

namespace SharePermissions.Net
{
    // Our own moderator colour, reported to the host only: one "OwnColor" per colour
    // change, while we moderate and the host supports it.
    internal static class OwnColorReporter
    {
        private const float CheckIntervalSeconds = 0.25f;

        // "" = default colour.
        private static float nextCheckAt;
        private static string lastSent;

        // Throttled to the 0.25 s check interval.
        internal static void Tick()
        {
            float now = Time.realtimeSinceStartup;
            if (now < nextCheckAt) return;
            nextCheckAt = now + CheckIntervalSeconds;

            // Reset when ineligible, so regaining moderator status or host support sends the
            // colour again.
            if (!PhotonNetwork.InRoom || SemiFunc.IsMasterClient() || !ModerationActions.LocalIsModerator || !HostCapabilities.OwnColor)
            {
                lastSent = null;
                return;
            }

            // An invalid or absent colour is sent as "", the default colour.
            string cfg = NameColorsCore.NormalizeHex(ModConfig.MyModeratorColor.Value) ?? "";
            if (cfg == lastSent) return;
            if (!CommandSender.CanSend) return;

            // lastSent changes only after a successful send, so a failure is retried next
            // interval.
            if (!CommandSender.Send("OwnColor", new object[] { cfg }, ReceiverGroup.MasterClient)) return;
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
