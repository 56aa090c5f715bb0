/*
 * Runs the builders registered for the lobby page after MenuPageLobby.Start, passing the page's
 * transform.
 */
using HarmonyLib;
using UnityEngine;

namespace SharePermissions.UI.Kit;

[HarmonyPatch(typeof(MenuPageLobby), "Start")]
internal static class KitLobbyPagePatch
{
    private static void Postfix(MenuPageLobby __instance)
    {
        MenuKit.RunLobbyBuilders(__instance.transform);
    }
}
