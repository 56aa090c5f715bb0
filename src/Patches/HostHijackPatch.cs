using System;
using HarmonyLib;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Net;

namespace SharePermissions.Patches
{
    // Lets HostHijackGuard decide whether the game's own master client switch
    // handler runs.
    [HarmonyPatch(typeof(NetworkManager), "OnMasterClientSwitched")]
    internal static class HostHijackPatch
    {
        // PREFIX - must run before the stock handler.
        [HarmonyPrefix]
        static bool Prefix(Player _newMasterClient)
        {
            try
            {
                // False skips the stock master client switch handler.
                return HostHijackGuard.OnMasterClientSwitched(_newMasterClient);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("Host takeover check failed (" + e.GetType().Name + ": " + e.Message +
                    ") - letting the game handle the host change");
                // On failure the stock handler runs.
                return true;
            }
        }
    }
}
