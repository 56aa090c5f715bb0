using TMPro;
using SharePermissions.Core;
using SharePermissions.Players;
using UnityEngine;
using UnityEngine.UI;

namespace SharePermissions.UI;

/// <summary>The profile X. A clone of the game's own Kick button, so its outline,
/// squash and sounds are theirs. The popup it also carries is stripped off, so a click goes
/// straight to the given callback.</summary>
internal static class NativeKickButton
{
    internal static GameObject CreateX(GameObject nativeKickGo, System.Action onClick)
    {
        // Cloned under the same parent, so the copy sits in the original's layout and canvas.
        var go = Object.Instantiate(nativeKickGo, nativeKickGo.transform.parent);
        go.name = "SharePermissions_XKick";
        go.SetActive(true);

        RectTransform bgRect = null;
        var kick = go.GetComponent<MenuButtonKick>();
        if (kick != null)
        {
            // Read before the kick component is destroyed, so its scale can still be reset below.
            bgRect = kick.backgroundRect;
            Object.Destroy(kick);
        }

        var popup = go.GetComponentInChildren<MenuButtonPopUp>(true);
        if (popup != null) Object.Destroy(popup);

        var menuButton = go.GetComponentInChildren<MenuButton>(true);
        if (menuButton != null)
        {
            // Both the stored string and the live text get "x"; ResizeToText then fits the button
            // to one character.
            menuButton.buttonTextString = "x";
            if (menuButton.buttonText != null)
            {
                menuButton.buttonText.text = "x";
                menuButton.ResizeToText();
            }
        }

        var button = go.GetComponentInChildren<Button>(true);
        if (button != null)
        {
            // Only the given callback should fire on a click.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() => onClick());
        }

        // The clone copies whatever scale the original's background had at that moment, possibly
        // mid-squash.
        if (bgRect != null) bgRect.localScale = Vector3.one;

        // A faded-in button that never reaches 1 would read as disabled.
        foreach (var group in go.GetComponentsInChildren<CanvasGroup>(true))
            group.alpha = 1f;

        return go;
    }
}
