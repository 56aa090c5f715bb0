using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.UI
{
    // Calls OnChanged whenever the local player's capabilities change, while
    // enabled.
    internal sealed class LocalCapsRefresher : MonoBehaviour
    {
        internal System.Action OnChanged;

        /// <summary>
        /// Subscribed only while enabled, so a disabled or destroyed refresher never stays on the
        /// static event.
        /// </summary>
        private void OnEnable() => LocalCaps.Changed += HandleChanged;
        private void OnDisable() => LocalCaps.Changed -= HandleChanged;
        private void HandleChanged() => OnChanged?.Invoke();
    }
}
