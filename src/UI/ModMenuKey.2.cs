/*
 * Toggles the mod panel with the configured key: a press closes the panel when it is the topmost
 * page, otherwise opens it over any open menu, or during play only in multiplayer while the escape
 * menu is allowed.
 */
using SharePermissions.Core;
using SharePermissions.Players;

namespace SharePermissions.UI
{
    internal static class ModMenuKey
    {
        internal static void Tick()
        {
            var key = ModConfig.ModMenuKey.Value;
            if (key == UnityEngine.KeyCode.None || !UnityEngine.Input.GetKeyDown(key)) return;
            // Skipped while a key-binding row or invite prompt is capturing keys, so typing the
            // bound key there does not toggle the panel.
            if (SettingsPanelController.AnyKeyRowListening || InvitePrompt.IsTyping()) return;
            var manager = MenuManager.instance;
            if (ModPanel.IsOpen)
            {
                ModPanel.CloseIfTopmost();
                return;
            }
            if (manager == null) return;
            if (manager.currentMenuPage == null)
            {
                if (!SemiFunc.IsMultiplayer() || !EscMenuAllowed()) return;
            }
            ModPanel.Open();
        }

        private static bool EscMenuAllowed()
        {
            var director = GameDirector.instance;
            return !SemiFunc.MenuLevel() && director != null && director.disableEscMenuTimer <= 0f;
        }
    }
}
