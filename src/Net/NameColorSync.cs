using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.Net
{
    /// <summary>
    /// Sends the host's name-colour map (and the host's own colours) to the
    /// lobby when it changes, at most once per interval. Only the host sends.
    /// </summary>
    internal static class NameColorSync
    {
        private const float MinSendIntervalSeconds = 1f;
        private static bool dirty = false;
        private static float nextCheckAt = 0f;

        // The own colours as they last went out, so a change to them is sent
        // even when nothing marked the tool dirty.
        private static string lastOwnSent = "";

        /// <summary>Broadcasts both halves of the tool: every recolour, and the
        /// host's own colours. A frame that can't go out leaves the tool
        /// dirty, so a later tick's send carries it.</summary>
        internal static void Broadcast()
        {
            if (!SemiFunc.IsMasterClient()) return;
            string own = NameColors.OwnColorsToWire();
            // lastOwnSent moves only on success, so Tick sends the own colours again after a
            // failure.
            if (CommandSender.Send("NameColors", new object[] { NameColors.ToWire(), own }, ReceiverGroup.All))
                lastOwnSent = own;
            else
                dirty = true;
        }

        internal static void MarkDirty()
        {
            if (!PhotonNetwork.InRoom || !SemiFunc.IsMasterClient()) return;
            dirty = true;
        }

        /// <summary>
        /// Host-only: once the local avatar exists, sends when dirty or when
        /// the own colours changed.
        /// </summary>
        internal static void Tick()
        {
            if (!PhotonNetwork.InRoom || !SemiFunc.IsMasterClient())
            {
                // A client that is no longer host drops any pending change.
                dirty = false;
                return;
            }
            // Nothing is sent until the local avatar exists.
            if (PlayerAvatar.instance == null) return;

            float now = Time.realtimeSinceStartup;
            if (now < nextCheckAt) return;
            // The next check is set before the dirty test. So a change marked just after a send
            // waits up to 1 s.
            nextCheckAt = now + MinSendIntervalSeconds;

            if (!dirty && NameColors.OwnColorsToWire() == lastOwnSent) return;
            // Cleared before sending; Broadcast sets it again if the send fails.
            dirty = false;
            Broadcast();
        }

        internal static void Reset()
        {
            dirty = false;
            nextCheckAt = 0f;
            lastOwnSent = "";
        }
    }
}
