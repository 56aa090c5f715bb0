using System;
using SharePermissions.Core;
using UnityEngine;

namespace SharePermissions.UI
{
    // Re-renders an open rows page when its source changes: roster count
    // and presence changes here, the moderator, mod user and protected
    // lists via their Changed events.
    internal sealed class MembersRefresher : MonoBehaviour
    {
        internal Action OnRefresh;
        internal Action OnTick;
        /// <summary>
        /// Starts at -1 so the first Update always fires, since a room's player count is never
        /// below 0.
        /// </summary>
        private int lastCount = -1;
        private int lastPresenceRevision = -1;

        private void OnEnable()
        {
            SharePermissions.Players.Moderators.Instance.Changed += Trigger;
            SharePermissions.Players.ModUsers.Instance.Changed += Trigger;
            SharePermissions.Players.ProtectedActors.Changed += Trigger;
        }

        private void OnDisable()
        {
            // Unsubscribes from the same events OnEnable joined, so a disabled refresher gets no
            // Changed callbacks.
            SharePermissions.Players.Moderators.Instance.Changed -= Trigger;
            SharePermissions.Players.ModUsers.Instance.Changed -= Trigger;
            SharePermissions.Players.ProtectedActors.Changed -= Trigger;
        }

        // roster size and presence revision are sampled per frame, the rest
        // re-renders when asked
        private void Update()
        {
            int count = Photon.Pun.PhotonNetwork.CurrentRoom?.PlayerCount ?? 0;
            int revision = Players.MemberPresence.Revision;
            if (count != lastCount || revision != lastPresenceRevision)
            {
                lastCount = count;
                lastPresenceRevision = revision;
                Trigger();
            }
            // Runs every frame, whether or not anything changed.
            OnTick?.Invoke();
        }

        private void Trigger() => OnRefresh?.Invoke();
    }
}
