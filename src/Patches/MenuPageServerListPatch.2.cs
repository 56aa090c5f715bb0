using HarmonyLib;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Net;
using SharePermissions.UI;

namespace SharePermissions.Patches;

// Highlights servers that advertise SharePermissions in the server list. The advertisement is read from
// each room update; advertised rooms are grouped by a stable partition of the list, and their entries get
// a badge in the advertiser's colour.
[HarmonyPatch(typeof(MenuPageServerList))]
internal static class MenuPageServerListPatch
{
    [HarmonyPatch(nameof(MenuPageServerList.OnRoomListUpdate))]
    [HarmonyPrefix]
    [HarmonyWrapSafe]
    private static void OnRoomListUpdate_Prefix(System.Collections.Generic.List<RoomInfo> _roomList)
    {
        // Runs before the game rebuilds its list so the advertisement set is current when the
        // postfix and element creation read it.
        LobbyAdvert.Capture(_roomList);
        if (LobbyAdvert.Seen.Count > 0)
            Plugin.Logger.LogInfo($"Server list: {LobbyAdvert.Seen.Count} of {_roomList?.Count ?? 0} rooms in the update advertise SharePermissions");
    }

    [HarmonyPatch(nameof(MenuPageServerList.OnRoomListUpdate))]
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    private static void OnRoomListUpdate_Postfix(MenuPageServerList __instance)
    {
        if (!ModConfig.ServerListHighlight.Value || LobbyAdvert.Seen.Count == 0) return;
        // Stable partition: advertised rooms move up, and each group keeps the game's own order.
        LobbyAdvertCore.StablePartition(__instance.roomList, room => LobbyAdvert.IsAdvertised(room.roomName));
    }

    [HarmonyPatch(nameof(MenuPageServerList.SetPageLogic))]
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    private static void SetPageLogic_Postfix(MenuPageServerList __instance)
    {
        // While a search is active the visible list is roomListSearched, which is reordered
        // separately from roomList.
        if (!__instance.searchActive) return;
        if (!ModConfig.ServerListHighlight.Value || LobbyAdvert.Seen.Count == 0) return;
        LobbyAdvertCore.StablePartition(__instance.roomListSearched, room => LobbyAdvert.IsAdvertised(room.roomName));
    }

    // After an entry is created, finds its element among the parent's children and attaches the badge.
    [HarmonyPatch(nameof(MenuPageServerList.CreateServerElement))]
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    private static void CreateServerElement_Postfix(MenuPageServerList __instance, MenuPageServerList.ServerListRoom _room)
    {
        if (!ModConfig.ServerListHighlight.Value || _room == null || !LobbyAdvert.IsAdvertised(_room.roomName)) return;
        var parent = __instance.serverElementParent;
        if (parent == null) return;
        // Walks from the last child because a freshly created element sits at the end. Only the
        // first match gets a badge.
        for (int i = parent.childCount - 1; i >= 0; i--)
        {
            var element = parent.GetChild(i).GetComponent<MenuElementServer>();
            if (element == null || element.roomName != _room.roomName) continue;
            ServerListBadge.Attach(element, LobbyAdvert.ColorOf(_room.roomName));
            break;
        }
    }
}
