using TMPro;
using UnityEngine;

namespace SharePermissions.UI;

/// <summary>
///   Underlines a lobby line while the pointer is on it.
///
/// GOTCHAS:
/// - The highlight is decided by the text COLOUR, not the font style: the line counts as
///   hovered while its label shows the button's hover or click colour.
/// </summary>
internal sealed class LobbyLineHover : MonoBehaviour
{
    private UI.Kit.KitButton button;

    private void Awake()
    {
        button = GetComponent<UI.Kit.KitButton>();
    }

    /// <summary>
    /// LateUpdate reads the label colour after this frame's Update calls have run.
    /// </summary>
    private void LateUpdate()
    {
        if (button == null || button.menuButton == null || button.labelTMP == null)
        {
            return;
        }

        Color c = button.labelTMP.color;
        // Colours must match exactly. Any other colour, including one partway between, counts as
        // not hovered.
        bool hovered = c == button.menuButton.colorHover || c == button.menuButton.colorClick;
        var want = hovered ? FontStyles.Underline : FontStyles.Normal;
        // The style is written only when it changes, so the text is not marked dirty every frame.
        if (button.labelTMP.fontStyle != want)
        {
            button.labelTMP.fontStyle = want;
        }
    }
}
