using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using SharePermissions.Core;
using SharePermissions.Net;
using SharePermissions.UI;

namespace SharePermissions.Patches
{
    // The room browser, advertisement-aware: rooms that advertise the mod move
    // to the front of the list (order otherwise kept) and carry a badge in
    // their advertised colour.
    [HarmonyPatch(typeof(MenuPageServerList))]
    internal static class MenuPageServerListPatch
    {
        // Captures the advertised rooms of each update before the game handles it.
        [HarmonyPatch("OnRoomListUpdate")]
        [HarmonyPrefix]
        [HarmonyWrapSafe]
        static void OnRoomListUpdate_Prefix(List<Photon.Realtime.RoomInfo> _roomList)
        {
            // Captured before the game builds its lists, so Seen already holds this update.
            LobbyAdvert.Capture(_roomList);
            if (LobbyAdvert.Seen.Count > 0)
            {
                Plugin.Logger.LogInfo("Server list: " + LobbyAdvert.Seen.Count + " rooms advertise SharePermissions (" +
                    (_roomList?.Count ?? 0) + " in the update)");
            }
        }

        [HarmonyPatch("OnRoomListUpdate")]
        [HarmonyPostfix]
        [HarmonyWrapSafe]
        static void OnRoomListUpdate_Postfix(MenuPageServerList __instance)
        {
            // Runs after the game has filled roomList, so the reorder is not overwritten by that
            // update.
            if (!ModConfig.ServerListHighlight.Value || LobbyAdvert.Seen.Count == 0)
            {
                return;
            }
            // Advertised rooms first, keeping order among the rest.
            LobbyAdvertCore.StablePartition(__instance.roomList,
                room => LobbyAdvert.IsAdvertised(room.roomName));
        }

        [HarmonyPatch("SetPageLogic")]
        [HarmonyPostfix]
        [HarmonyWrapSafe]
        static void SetPageLogic_Postfix(MenuPageServerList __instance)
        {
            // roomListSearched is only reordered while a search is active.
            if (!__instance.searchActive)
            {
                return;
            }
            if (!ModConfig.ServerListHighlight.Value || LobbyAdvert.Seen.Count == 0)
            {
                return;
            }
            LobbyAdvertCore.StablePartition(__instance.roomListSearched,
                room => LobbyAdvert.IsAdvertised(room.roomName));
        }

        [HarmonyPatch("CreateServerElement")]
        [HarmonyPostfix]
        [HarmonyWrapSafe]
        static void CreateServerElement_Postfix(MenuPageServerList __instance, MenuPageServerList.ServerListRoom _room)
        {
            if (!ModConfig.ServerListHighlight.Value || _room == null || !LobbyAdvert.IsAdvertised(_room.roomName))
            {
                return;
            }
            Transform parent = __instance.serverElementParent;
            if (parent == null)
            {
                return;
            }
            // the element was just instantiated as a child of serverElementParent
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                MenuElementServer element = parent.GetChild(i).GetComponent<MenuElementServer>();
                if (element == null || element.roomName != _room.roomName)
                {
                    continue;
                }
                ServerListBadge.Attach(element, LobbyAdvert.ColorOf(_room.roomName));
                return;
            }
        }
    }
}
