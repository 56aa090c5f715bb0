/*
 * Clones a native kick button into an "x" button that runs the caller's action. The kick and
 * pop-up behaviours are stripped and the label is set to "x". Visibility is then forced on: the
 * saved background gets scale one and every CanvasGroup gets alpha one.
 */
using System;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SharePermissions.UI;

internal static class NativeKickButton
{
    internal static GameObject CreateX(GameObject nativeKickGo, Action onClick)
    {
        // The clone gets the same parent as the source, so it joins the same layout, and the
        // source button stays untouched.
        var xGo = UnityEngine.Object.Instantiate(nativeKickGo, nativeKickGo.transform.parent);
        xGo.name = "SharePermissions_XKick";
        xGo.SetActive(true);

        RectTransform backgroundRect = null;

        // backgroundRect is read before the kick component is destroyed, because that component is
        // the only handle to it here.
        var kickMb = xGo.GetComponent<MenuButtonKick>();
        if (kickMb != null)
        {
            backgroundRect = kickMb.backgroundRect;
            UnityEngine.Object.Destroy(kickMb);
        }

        /* The clone must not keep opening the native confirm pop-up. */
        var popUp = xGo.GetComponentInChildren<MenuButtonPopUp>(true);
        if (popUp != null)
        {
            UnityEngine.Object.Destroy(popUp);
        }

        var textMb = xGo.GetComponentInChildren<MenuButton>(true);
        if (textMb != null)
        {
            textMb.buttonTextString = "x";
            if (textMb.buttonText != null)
            {
                textMb.buttonText.text = "x";
                textMb.ResizeToText();
            }
        }

        var btn = xGo.GetComponentInChildren<Button>(true);
        if (btn != null)
        {
            btn.onClick.RemoveAllListeners();
            // The lambda calls the caller's action on each click, in place of whatever listeners
            // the clone carried.
            btn.onClick.AddListener(() => onClick());
        }

        if (backgroundRect != null)
        {
            backgroundRect.localScale = Vector3.one;
        }

        // Inactive children are included, so any alpha the source held is overridden and the whole
        // clone renders opaque.
        foreach (var element in xGo.GetComponentsInChildren<CanvasGroup>(true))
        {
            element.alpha = 1.0f;
        }

        return xGo;
    }
}
