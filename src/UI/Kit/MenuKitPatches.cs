/*
 * Harmony postfixes on the escape and main menu pages' Start run the builders registered for each
 * page. A prefix on SemiFunc.UIMouseHover handles scroll boxes that belong to kit popup pages.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SharePermissions.UI.Kit;

[HarmonyPatch(typeof(MenuPageEsc), "Start")]
internal static class KitEscapePagePatch
{
    private static void Postfix(MenuPageEsc __instance)
    {
        MenuKit.RunEscapeBuilders(__instance.transform);
    }
}

[HarmonyPatch(typeof(MenuPageMain), "Start")]
internal static class KitMainMenuPagePatch
{
    private static void Postfix(MenuPageMain __instance)
    {
        MenuKit.RunMainMenuBuilders(__instance.transform);
    }
}

// The scroll box bounds the whole canvas, a popup anchored outside it would never get the mouse wheel
[HarmonyPatch(typeof(SemiFunc), "UIMouseHover")]
internal static class KitScrollHoverPatch
{
    private static bool Prefix(ref MenuScrollBox scrollBox, ref bool __result)
    {
        KitPopupPage popup = MenuKit.PageOf(scrollBox);
        if (popup == null)
        {
            return true;
        }

        // The scroll box is a ref, so the original runs without it and does not clip to a box as
        // large as the canvas.
        scrollBox = null;
        if (MouseOverMask(popup.maskRectTransform))
        {
            return true;
        }

        // Outside the mask, the original is skipped and the result is false.
        __result = false;
        return false;
    }

    private static bool MouseOverMask(RectTransform mask)
    {
        if (mask == null)
        {
            // A popup without a mask leaves the decision to the original.
            return true;
        }

        Vector2 mouse = SemiFunc.UIMousePosToUIPos();
        // A non-zero hold position replaces the live mouse position.
        if (MenuManager.instance != null && MenuManager.instance.mouseHoldPosition != Vector2.zero)
        {
            mouse = MenuManager.instance.mouseHoldPosition;
        }

        Vector2 bottomLeft = SemiFunc.UIGetRectTransformPositionOnScreen(mask);
        // The mask's screen rect is built from its bottom-left corner and its scaled size.
        float right = bottomLeft.x + mask.rect.width * mask.lossyScale.x;
        float top = bottomLeft.y + mask.rect.height * mask.lossyScale.y;
        return mouse.x >= bottomLeft.x && mouse.x <= right && mouse.y >= bottomLeft.y && mouse.y <= top;
    }
}
