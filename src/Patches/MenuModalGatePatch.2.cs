using System.Collections.Generic;
using HarmonyLib;
using SharePermissions.Core;

namespace SharePermissions.Patches;

// The mod's modal popups register their pages here. While such a page is the current menu page,
// SemiFunc.UIMouseHover reports no hover for elements beneath it, so clicks behind the popup cannot
// redirect the menu navigation. Hovers inside the popup itself, or on a page added on top of it, run
// the stock method. No-ops outside a popup.
[HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.UIMouseHover))]
internal static class MenuModalGatePatch
{
    private static readonly HashSet<MenuPage> ModalPages = new();

    // Popup hosts register their page here; destroyed pages are dropped on each registration.
    internal static void RegisterModalPage(MenuPage page)
    {
        // Unity's == treats destroyed pages as null, so stale entries are pruned here rather than
        // left to grow the set.
        ModalPages.RemoveWhere(p => p == null);
        if (page != null) ModalPages.Add(page);
    }

    [HarmonyPrefix]
    [HarmonyWrapSafe]
    private static bool Prefix(MenuPage parentPage, ref bool __result)
    {
        MenuManager inst = MenuManager.instance;
        if (inst == null) return true;
        MenuPage current = inst.currentMenuPage;
        // No popup on top: the stock hover test runs.
        if (current == null || !ModalPages.Contains(current)) return true;
        if (parentPage == current) return true;                      // hover inside the popup itself
        // A page stacked above the popup keeps normal hover, so child dialogs still work.
        if (parentPage != null && parentPage.addedPageOnTop) return true;   // child page above us
        __result = false;                                            // hover beneath the popup is ignored
        return false;
    }
}
