using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.Net
{
    // Our own configured avatar look, reported to the host only: one "OwnAvatar" per
    // change, while the host supports it.
    internal static class OwnAvatarReporter
    {
        private const float CheckIntervalSeconds = 0.25f;

        private static float nextCheckAt;
        private static string lastSent;
        private static bool sentLook;

        // Throttled: one comparison per quarter-second.
        internal static void Tick()
        {
            float now = Time.realtimeSinceStartup;
            if (now < nextCheckAt) return;
            nextCheckAt = now + CheckIntervalSeconds;

            // Clearing lastSent while ineligible makes the look be sent again once the host
            // becomes reachable.
            if (!PhotonNetwork.InRoom || SemiFunc.IsMasterClient() || !HostCapabilities.Avatar)
            {
                lastSent = null;
                return;
            }

            // A parse and re-format round trip normalises the config, so cosmetic edits do not
            // cause resends.
            string cfg = AvatarSlotsCore.ToConfig(AvatarSlotsCore.ParseConfig(ModConfig.MyAvatar.Value));
            if (cfg == lastSent) return;
            // An empty look before any look was sent is recorded without a send; after a real look
            // it is sent to clear it.
            if (cfg.Length == 0 && !sentLook) { lastSent = cfg; return; }
            if (!CommandSender.CanSend) return;

            // On a failed send lastSent stays unchanged, so the next check retries.
            if (!CommandSender.Send("OwnAvatar", AvatarSlotsCore.ToWireArgs(cfg), ReceiverGroup.MasterClient)) return;
            lastSent = cfg;
            if (cfg.Length > 0) sentLook = true; // an empty look is only sent once a look was sent before
        }

        // Forces the next Tick to re-send the current look.
        internal static void Rearm()
        {
            lastSent = null;
        }

        internal static void Reset()
        {
            lastSent = null;
            sentLook = false;
            nextCheckAt = 0f;
        }
    }
}
