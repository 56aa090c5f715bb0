using System;
using HarmonyLib;
using Photon.Pun;
using SharePermissions.Core;
using SharePermissions.Net;

namespace SharePermissions.Patches
{
    // ===== Movable-host level hand-over =====
    //
    // RunManager.ChangeLevel is the ONE method behind every level
    // transition. While the hand-over holds level changes, the master
    // client's prefix lets HostHandover intercept the change; when it does,
    // the original change is skipped.
    [HarmonyPatch(typeof(RunManager), "ChangeLevel")]
    internal static class HandoverChangeLevelPatch
    {
        [HarmonyPrefix]
        [HarmonyWrapSafe]
        static bool ChangeLevel_Prefix(bool _completedLevel, bool _levelFailed,
                                       RunManager.ChangeLevelType _changeLevelType,
                                       bool __runOriginal)
        {
            try
            {
                // Keeps a change that another prefix has already cancelled cancelled.
                if (!__runOriginal)
                {
                    return false;
                }
                if (!SharePermissions.Net.HostHandover.HoldsLevelChanges)
                {
                    return true;
                }
                if (!PhotonNetwork.IsMasterClient)
                {
                    return true;
                }
                RunManager runManager = RunManager.instance;
                if (runManager == null || runManager.restarting) // restart replay keeps the host
                {
                    return true;
                }
                // True from TryInterceptChangeLevel means the hand-over has taken the change, so
                // the stock change is skipped.
                return !SharePermissions.Net.HostHandover.TryInterceptChangeLevel(
                    _completedLevel, _levelFailed, (int)_changeLevelType);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError(string.Format(
                    "Hand-over level change prefix failed: {0}", e));
                return true; // fail open: never strand a game on the spot
            }
        }
    }
}
