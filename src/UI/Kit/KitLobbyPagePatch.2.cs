/*
 * Harmony postfixes run after the lobby and escape menu pages' Start methods and pass each page's
 * transform to the matching MenuKit builder list.
 */
using HarmonyLib;

namespace SharePermissions.UI.Kit;

[HarmonyPatch(typeof(MenuPageLobby), "Start")]
internal static class KitLobbyPagePatch
{
    private static void Postfix(MenuPageLobby __instance)
    {
        MenuKit.RunLobbyBuilders(__instance.transform);
    }
}

[HarmonyPatch(typeof(MenuPageEsc), "Start")]
internal static class KitEscapePagePatch
{
    private static void Postfix(MenuPageEsc __instance)
    {
        MenuKit.RunEscapeBuilders(__instance.transform);
    }
}
