/*
 * Runs on the host before each grab area update. It takes the grabber list of the attached physics
 * grab object, or of the static one when there is none. It removes every entry whose grabber or
 * grab point is null. When anything is removed, it logs at most once per ten seconds.
 */
using HarmonyLib;
using UnityEngine;
using SharePermissions.Core;

namespace SharePermissions.Patches
{
    // Host side: a grab area drops the grabbers of players who are gone, so
    // their stale entries no longer count as holding it.
    [HarmonyPatch(typeof(PhysGrabObjectGrabArea), "Update")]
    internal static class GrabAreaLeaverPatch
    {
        private const float LogEverySeconds = 10f;
        private static float nextLogAt;

        [HarmonyPrefix]
        [HarmonyWrapSafe]
        static void Prefix(PhysGrabObjectGrabArea __instance, bool __runOriginal)
        {
            // Does nothing if an earlier prefix cancelled the original, and does nothing on
            // clients.
            if (!__runOriginal || !SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            System.Collections.Generic.List<PhysGrabber> grabbers = null;
            if (__instance.physGrabObject != null)
            {
                grabbers = __instance.physGrabObject.playerGrabbing;
            }
            else if (__instance.staticGrabObject != null)
            {
                grabbers = __instance.staticGrabObject.playerGrabbing;
            }

            if (grabbers == null || grabbers.Count == 0)
            {
                return;
            }

            int removed = 0;
            // Walks backwards so RemoveAt never shifts an entry not yet visited.
            for (int i = grabbers.Count - 1; i >= 0; i--)
            {
                PhysGrabber grabber = grabbers[i];
                // A destroyed Unity object compares equal to null, so this catches destroyed
                // grabbers as well as missing ones.
                if (grabber == null || grabber.physGrabPoint == null)
                {
                    grabbers.RemoveAt(i);
                    removed++;
                }
            }

            if (removed == 0 || Time.unscaledTime < nextLogAt)
            {
                return;
            }

            // nextLogAt starts at zero, so the first removal logs at once.
            nextLogAt = Time.unscaledTime + LogEverySeconds;
            Plugin.Logger.LogInfo(string.Format(
                "Grab area on '{0}': dropped {1} grab(s) of a player who is gone",
                __instance.name, removed));
        }
    }
}
