using SharePermissions.Core;
using UnityEngine;

namespace SharePermissions.UI;

/// <summary>
/// The Hang-up keybind, polled with GetKeyDown. Suppressed while a settings
/// rebind row is listening (one press must not both rebind and fire) or an
/// invite filter field has focus.
/// </summary>
internal static class HangUpKey
{
    internal static void Tick()
    {
        // An unbound key (KeyCode.None) never hangs anything up.
        var key = ModConfig.Voice1on1HangUpKey.Value;
        if (key == KeyCode.None)
        {
            return;
        }

        // Only a fresh press counts; holding the key does not repeat the hang-up.
        if (!Input.GetKeyDown(key))
        {
            return;
        }

        if (SettingsPanelController.AnyKeyRowListening || InvitePrompt.IsTyping())
        {
            return;
        }

        // Permission is checked last, after the press and the suppression checks.
        if (!ModerationActions.LocalMayHangUp)
        {
            return;
        }

        ModerationActions.HangUp();
    }
}
