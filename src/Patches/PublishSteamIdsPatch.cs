using HarmonyLib;
using Photon.Realtime;
using SharePermissions.Core;

namespace SharePermissions.Patches;

/// <summary>
/// Make the lobby itself publish each player's user ID to the other players.
///
/// It patches the room-creating calls of <see cref="LoadBalancingClient"/> and turns on
/// <see cref="RoomOptions.PublishUserId"/> in the options of the room to be created, when the
/// <c>PublishSteamIds</c> setting is on. No other room option is touched.
/// </summary>
[HarmonyPatch(typeof(LoadBalancingClient))]
internal static class PublishSteamIdsPatch
{
    /// <summary>
    /// Only this entry point logs; the other two switch the flag on silently.
    /// </summary>
    [HarmonyPatch("OpCreateRoom", new[] { typeof(EnterRoomParams) })]
    [HarmonyPrefix, HarmonyWrapSafe]
    private static void OpCreateRoom_Prefix(EnterRoomParams? enterRoomParams)
    {
        if (Publish(enterRoomParams)) Plugin.Logger.LogInfo("This lobby publishes every player's Steam ID as Photon's Steam login reported it (PublishSteamIds)");
    }

    [HarmonyPatch("OpJoinOrCreateRoom", new[] { typeof(EnterRoomParams) })]
    [HarmonyPrefix, HarmonyWrapSafe]
    private static void OpJoinOrCreateRoom_Prefix(EnterRoomParams? enterRoomParams) => Publish(enterRoomParams);

    /// <summary>
    /// Harmony binds createRoomParams by name to the second argument, which holds the options of
    /// the room created when no random room is joined.
    /// </summary>
    [HarmonyPatch("OpJoinRandomOrCreateRoom", new[] { typeof(OpJoinRandomRoomParams), typeof(EnterRoomParams) })]
    [HarmonyPrefix, HarmonyWrapSafe]
    private static void OpJoinRandomOrCreateRoom_Prefix(EnterRoomParams? createRoomParams) => Publish(createRoomParams);

    /// <summary>Turns the flag on and reports whether it had to be switched on here.</summary>
    private static bool Publish(EnterRoomParams? p)
    {
        if (!ModConfig.PublishSteamIds.Value) return false;
        RoomOptions? options = p?.RoomOptions;
        // When the options are missing the room keeps its default, and when the flag is already on
        // the method returns false, so the log appears only when this patch changed it.
        if (options == null || options.PublishUserId) return false;
        options.PublishUserId = true;
        return true;
    }
}
