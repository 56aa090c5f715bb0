using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.Net
{
    /// <summary>
    /// Client-tick watcher that announces the local player's chosen avatar
    /// to the host when it changes.
    /// </summary>
    internal static class OwnAvatarReporter
    {
        private const float CheckIntervalSeconds = 0.25f;
        private static float nextCheckAt = 0f;
        // The look as last announced, in its config text.
        private static string lastSent = null;
        private static bool sentLook;  // an empty look is only news once a look has existed

        internal static void Tick()
        {
            float now = Time.realtimeSinceStartup;
            if (now < nextCheckAt) return;
            // The interval moves on even when this check ends up doing nothing.
            nextCheckAt = now + CheckIntervalSeconds;

            if (!PhotonNetwork.InRoom || SemiFunc.IsMasterClient() || !HostCapabilities.Avatar)
            {
                // Forgotten outside scope, so the look is announced again on return.
                lastSent = null;
                return;
            }

            // A round trip to canonical config text, so a mere formatting change is not resent.
            string config = AvatarSlotsCore.ToConfig(AvatarSlotsCore.ParseConfig(ModConfig.MyAvatar.Value));
            if (config == lastSent) return;
            // An empty look before any look was sent is recorded but not announced.
            if (config.Length == 0 && !sentLook) { lastSent = config; return; }
            // lastSent is left alone, so the next check tries again.
            if (!CommandSender.CanSend) return;

            // An empty look goes out too, so the host drops the old one.
            // A send that fails is retried on the next check.
            if (!CommandSender.Send("OwnAvatar", AvatarSlotsCore.ToWireArgs(config),
                                    ReceiverGroup.MasterClient)) return;
            lastSent = config;
            // sentLook survives Rearm; only Reset clears it.
            if (config.Length > 0) sentLook = true;
        }

        // Forgets what was last announced, so the next check sends the
        // current look even if it is unchanged.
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
