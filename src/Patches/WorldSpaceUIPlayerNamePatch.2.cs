using HarmonyLib;
using SharePermissions.Core;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.Patches;

/// <summary>
/// Tints the floating player name above each avatar with the player's name color, keeping
/// the text's own alpha. Optional - the <c>ShowModeratorNameColor</c> setting. Wrapped in a
/// HarmonyWrapSafe so an error here can never throw into the game's own frame.
/// </summary>
[HarmonyPatch(typeof(WorldSpaceUIPlayerName))]
internal static class WorldSpaceUIPlayerNamePatch
{
    /// <summary>Per-name component that holds the color cache used for the tint.</summary>
    private sealed class TintMarker : MonoBehaviour
    {
        internal NameColorCache colorCache;
    }

    [HarmonyPatch("Update")]
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    private static void Update_Postfix(WorldSpaceUIPlayerName __instance)
    {
        if (!ModConfig.ShowModeratorNameColor.Value) return;
        if (__instance.text == null || __instance.playerAvatar == null) return;

        // The marker is added once per name object and reused on every later frame.
        var marker = __instance.GetComponent<TintMarker>()
            ?? __instance.gameObject.AddComponent<TintMarker>();
        // Only the cache's answer decides the tint: when it gives no color, the text keeps
        // whatever color it had.
        if (marker.colorCache.Get(__instance.playerAvatar) is not { } color) return;

        var existing = __instance.text.color;
        // Only the RGB channels are replaced, so any fade the game applies through alpha is kept.
        __instance.text.color = new Color(color.r, color.g, color.b, existing.a);
    }
}
