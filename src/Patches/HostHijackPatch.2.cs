using HarmonyLib;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Net;

namespace SharePermissions.Patches;

// Lets the host-takeover guard decide whether the game's NetworkManager handles a master client switch.
// If the check itself fails, the game handles the host change as usual.
[HarmonyPatch(typeof(NetworkManager), nameof(NetworkManager.OnMasterClientSwitched))]
internal static class HostHijackPatch
{
    [HarmonyPrefix]
    private static bool Prefix(Player _newMasterClient)
    {
        // The guard's return value is the prefix result: false skips NetworkManager's own handling
        // of the switch.
        try { return HostHijackGuard.OnMasterClientSwitched(_newMasterClient); }
        catch (System.Exception ex)
        {
            Plugin.Logger.LogWarning($"Host takeover check failed ({ex.GetType().Name}: {ex.Message}) - letting the game handle the host change");
            return true;
        }
    }
}
