using BepInEx.Logging;
using HarmonyLib;
using MonoMod.Utils;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;
using UnityEngine;
using UnityEngine.UI;

namespace SharePermissions.Patches
{
    // The in-world name plate over each player's head: dead characters get
    // their death-head name (see DeadHeadNames.Apply), and names are tinted
    // with the cached status colour.
    [HarmonyPatch(typeof(WorldSpaceUIPlayerName))]
    internal static class WorldSpaceUIPlayerNamePatch
    {
        [HarmonyPatch("Update")]
        [HarmonyPostfix]
        [HarmonyWrapSafe]
        static void Update_Postfix(WorldSpaceUIPlayerName __instance)
        {
            if (__instance.text == null || __instance.playerAvatar == null)
                return;   // the spectate banner inherits Update but has no full-plate fields
            DeadHeadNames.Apply(__instance);
            if (!ModConfig.ShowModeratorNameColor.Value)
                return;
            // Tint the name with the cached status colour, keeping the
            // plate's current alpha.
            var marker = __instance.GetComponent<TintMarker>()
                         ?? __instance.gameObject.AddComponent<TintMarker>();
            // With no cached colour, the game's own colour stays.
            if (!(marker.colorCache.Get(__instance.playerAvatar) is Color c))
                return;
            Color cur = __instance.text.color;
            // For example, a cached red on a plate at alpha 0.4 becomes (1, 0, 0, 0.4), keeping
            // any fade the plate applies.
            __instance.text.color = new Color(c.r, c.g, c.b, cur.a);
        }

        private sealed class TintMarker : MonoBehaviour
        {
            internal NameColorCache colorCache;
        }
    }
}
