using SharePermissions.Core;
using UnityEngine;

namespace SharePermissions.UI;

/// <summary>Opens or closes the Mod Panel via a hotkey: on the main menu, in the in-game ESC menu,
/// or spectating.</summary>
internal static class ModMenuKey
{
    internal static void Tick()
    {
        KeyCode k = ModConfig.ModMenuKey.Value;
        // KeyCode.None disables the hotkey.
        if (k == KeyCode.None || !Input.GetKeyDown(k)) return;
        // Don't steal keystrokes while rebinding a keybind or typing in a text prompt.
        if (SettingsPanelController.AnyKeyRowListening || InvitePrompt.IsTyping()) return;
        var menu = MenuManager.instance;
        // Checked before the null menu test, so the key still closes an open panel; it closes only
        // when the panel is topmost.
        if (ModPanel.IsOpen) { ModPanel.CloseIfTopmost(); return; }
        if (menu == null) return;
        if (ModPanel.OnMainMenu)
        {
            // On the main menu, nothing opens unless the main page is fully active.
            if (MainPageActive(menu)) ModPanel.Open();
            return;
        }
        else if (menu.currentMenuPage == null)
        {
            // No menu page is open: only open in multiplayer, where the ESC menu may open.
            if (!SemiFunc.IsMultiplayer() || !EscMenuAllowed()) return;
        }
        ModPanel.Open();
    }

    // True when the main menu page is the current page and fully active.
    static bool MainPageActive(MenuManager menu)
    {
        var mp = MenuPageMain.instance;
        if (mp == null) return false;
        MenuPage mpage = mp.menuPage;
        return mpage != null && menu.currentMenuPage == mpage
            && mpage.currentPageState == MenuPage.PageState.Active;
    }

    static bool EscMenuAllowed()
    {
        var gd = GameDirector.instance;
        // Blocked on menu levels, without a director, or while the ESC-menu disable timer runs,
        // except when spectating.
        return !(SemiFunc.MenuLevel() || gd == null || (gd.disableEscMenuTimer > 0f && !ModSpectate.Active));
    }
}
