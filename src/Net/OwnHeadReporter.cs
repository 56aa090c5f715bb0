using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;
using UnityEngine;

namespace SharePermissions.Net
{
    /// <summary>
    /// Client-tick watcher that announces the local moderator's head style to
    /// the host when MyModeratorHead changes. Same shape as OwnColorReporter:
    /// acts only while in a room, we are not the host, the local client is a
    /// moderator and the host takes own heads.
    /// </summary>
    internal static class OwnHeadReporter
    {
        private const float CheckIntervalSeconds = 0.25f;
        private static float nextCheckAt = 0f;
        private static string lastSent = null;          // "" = use the default head

        internal static void Tick()
        {
            float now = Time.realtimeSinceStartup;
            if (now < nextCheckAt) return;
            nextCheckAt = now + CheckIntervalSeconds;

            if (!PhotonNetwork.InRoom || SemiFunc.IsMasterClient()
                || !ModerationActions.LocalIsModerator || !HostCapabilities.OwnHead)
            {
                // Forgotten outside scope, so the head is announced again on return.
                lastSent = null;
                return;
            }

            string pick;
            // A pick that doesn't parse, or a null pick, counts as the default head ("").
            string style = HeadStylesCore.TryParseOwnPick(ModConfig.MyModeratorHead.Value, out pick)
                ? (pick ?? "") : "";
            if (style == lastSent) return;
            // Empty is a real value ("default head"), announced so the host
            // drops a stale head. A failed send is retried on the next check.
            if (!CommandSender.CanSend) return;
            // lastSent moves only after a successful send.
            if (!CommandSender.Send("OwnHead", new object[] { style }, ReceiverGroup.MasterClient)) return;
            lastSent = style;
        }

        // See OwnColorReporter.Rearm: re-announce even an equal value.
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
