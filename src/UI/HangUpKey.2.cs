using SharePermissions.Core;
using UnityEngine;

namespace SharePermissions.UI
{
    /// <summary>
    /// Hang-up hotkey, polled once per frame. The press goes through
    /// <see cref="ModerationActions.HangUp"/> and only when the local player may hang up.
    /// </summary>
    internal static class HangUpKey
    {
        internal static void Tick()
        {
            var key = ModConfig.Voice1on1HangUpKey.Value;
            // None means the hotkey is unbound.
            if (key == KeyCode.None) return;
            // GetKeyDown fires only on the frame the key goes down, so holding it hangs up once.
            if (!Input.GetKeyDown(key)) return;
            // A rebinding row is listening, or a panel text input owns the keyboard.
            if (SettingsPanelController.AnyKeyRowListening || InvitePrompt.IsTyping()) return;
            // Checked last so the permission is read only on an actual press.
            if (!ModerationActions.LocalMayHangUp) return;
            ModerationActions.HangUp();
        }
    }
}
