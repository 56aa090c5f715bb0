/*
 * Narrows the game's UI hover test for scroll boxes that belong to a kit popup page: the pointer
 * must also lie inside the page's mask rectangle. Otherwise hover is reported as false and the
 * original check is skipped.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SharePermissions.UI.Kit;

[HarmonyPatch(typeof(SemiFunc), "UIMouseHover")]
internal static class KitScrollHoverPatch
{
    private static bool Prefix(ref MenuScrollBox scrollBox, ref bool __result)
    {
        KitPopupPage? page = MenuKit.PageOf(scrollBox);
        if (page == null)
        {
            return true;
        }

        // The original check then runs without the scroll box, so the mask test below takes the
        // place of the scroll-box test.
        scrollBox = null;
        if (MouseOverMask(page.maskRectTransform))
        {
            return true;
        }
        __result = false;
        return false;
    }

    private static bool MouseOverMask(RectTransform? mask)
    {
        if (mask == null)
        {
            return true;
        }

        Vector2 mouse = SemiFunc.UIMousePosToUIPos();
        // While a mouse hold position is recorded, it replaces the live pointer position.
        if (MenuManager.instance != null && MenuManager.instance.mouseHoldPosition != Vector2.zero)
        {
            mouse = MenuManager.instance.mouseHoldPosition;
        }

        Vector2 origin = SemiFunc.UIGetRectTransformPositionOnScreen(mask);
        // Each edge is the screen origin plus the rect size scaled by lossyScale; e.g. origin x
        // 100, width 200 and scale 0.5 give a right edge of 200.
        float right = origin.x + mask.rect.width * mask.lossyScale.x;
        float top = origin.y + mask.rect.height * mask.lossyScale.y;
        return mouse.x >= origin.x && mouse.x <= right && mouse.y >= origin.y && mouse.y <= top;
    }
}
