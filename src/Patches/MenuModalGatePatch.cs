using HarmonyLib;
using UnityEngine;

namespace SharePermissions.Patches
{
    // While a registered modal page is the current menu page, mouse hover over
    // the elements of any other page reports false.
    [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.UIMouseHover))]
    internal static class MenuModalGatePatch
    {
        private static readonly System.Collections.Generic.HashSet<MenuPage> ModalPages =
            new System.Collections.Generic.HashSet<MenuPage>();

        // Registers a modal page; pages that have been destroyed are dropped.
        internal static void RegisterModalPage(MenuPage page)
        {
            // Destroyed pages compare equal to null in Unity, so the set is cleaned at each
            // registration.
            ModalPages.RemoveWhere(p => p == null);
            if (page != null)
            {
                ModalPages.Add(page);
            }
        }

        [HarmonyPrefix]
        [HarmonyWrapSafe]
        static bool Prefix(MenuPage parentPage, ref bool __result)
        {
            MenuManager menu = MenuManager.instance;
            if (menu == null)
            {
                return true;
            }
            MenuPage current = menu.currentMenuPage;
            if (current == null || !ModalPages.Contains(current))
            {
                return true;
            }
            // The modal page's own elements keep their hover.
            if (parentPage == current)
            {
                return true;
            }
            // A page added on top of the menu keeps its hover too.
            if (parentPage != null && parentPage.addedPageOnTop)
            {
                return true;
            }
            // Skips the original and reports no hover for elements of pages under the modal.
            __result = false;
            return false;
        }
    }
}
