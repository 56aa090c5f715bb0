using TMPro;
using UnityEngine;

namespace SharePermissions.UI;

/// <summary>
/// The <c>SP</c> marker pinned to the front of a server-list row: a small rounded box in the moderator colour.
/// </summary>
/// <remarks>
/// A child of <see cref="MenuElementServer.animationTransform"/>, so the badge moves and scales with the row. The
/// row's name is shifted right to make room for it.
/// </remarks>
internal static class ServerListBadge
{
    /// <summary>The badge object's name: present means attached.</summary>
    internal const string ObjectName = "SharePermissionsBadge";

    /// <summary>The two letters inside.</summary>
    private const string Caption = "SP";

    /// <summary>Half the width of the row's bar.</summary>
    private const float BarHalfWidth = 125f;

    /// <summary>Distance between the bar's left edge and the box.</summary>
    private const float LeftPad = 4f;

    /// <summary>Width of the box.</summary>
    private const float Width = 15f;

    /// <summary>Height of the box.</summary>
    private const float Height = 12f;

    private const float Gap = 4f;

    private const float NameMargin = 10f;

    /// <summary>How far the name's left edge moves right.</summary>
    private const float NameShift = 13f;

    /// <summary>Font size of the caption.</summary>
    private const float CaptionSize = 10f;

    /// <summary>Corner radius of the box.</summary>
    private const float CornerRadius = 3f;

    /// <summary>
    /// Attaches the badge to a row, once: builds the box and its caption, shifts the name right and recolours it.
    /// </summary>
    /// <param name="nameColor">The colour for the row's name, or the moderator colour when null.</param>
    internal static void Attach(MenuElementServer row, Color? nameColor)
    {
        if (row == null || row.animationTransform == null || row.textName == null || row.textPlayers == null)
            return;
        // The name lookup makes Attach run once per row. Without it, every call would add another
        // box and shift the name a further 13 units.
        if (row.animationTransform.Find(ObjectName) != null)
            return;

        GameObject gameObject = new(ObjectName, typeof(RectTransform), typeof(RoundedBoxGraphic));
        RectTransform badge = (RectTransform)gameObject.transform;
        badge.SetParent(row.animationTransform, false);
        badge.anchorMin = new Vector2(0.5f, 0.5f);
        badge.anchorMax = new Vector2(0.5f, 0.5f);
        // The box is pivoted at its left-centre and anchored at the row's centre. So -125 + 4 =
        // -121 puts its left edge 4 units inside the bar, and it spans -121 to -106.
        badge.pivot = new Vector2(0f, 0.5f);
        badge.localScale = Vector3.one;
        badge.sizeDelta = new Vector2(Width, Height);
        badge.anchoredPosition = new Vector2(-BarHalfWidth + LeftPad, 0f);
        RoundedBoxGraphic graphic = gameObject.GetComponent<RoundedBoxGraphic>();
        // With raycasting off, clicks fall through to the row underneath.
        graphic.raycastTarget = false;
        graphic.Radius = CornerRadius;
        graphic.color = ModStyle.RoleModerator;

        // The caption is cloned from the players text so it keeps that text's font and material.
        // It is then stretched to fill the box with no margin.
        TextMeshProUGUI caption = Object.Instantiate(row.textPlayers, badge);
        caption.gameObject.name = "SharePermissionsBadgeText";
        RectTransform captionRect = caption.rectTransform;
        captionRect.anchorMin = Vector2.zero;
        captionRect.anchorMax = Vector2.one;
        captionRect.pivot = new Vector2(0.5f, 0.5f);
        captionRect.offsetMin = Vector2.zero;
        captionRect.offsetMax = Vector2.zero;
        captionRect.localScale = Vector3.one;
        caption.margin = Vector4.zero;
        caption.alignment = TextAlignmentOptions.Center;
        caption.enableAutoSizing = false;
        caption.fontSize = CaptionSize;
        // Overflow keeps "SP" from being cut off if it runs wider than the box.
        caption.overflowMode = TextOverflowModes.Overflow;
        caption.raycastTarget = false;
        caption.color = ModStyle.BadgeInk;
        caption.text = Caption;

        RectTransform nameRect = row.textName.rectTransform;
        // Only the name's left edge moves, so the name narrows by 13 instead of sliding past the
        // row's right side.
        nameRect.offsetMin = new Vector2(nameRect.offsetMin.x + NameShift, nameRect.offsetMin.y);
        row.textName.color = nameColor ?? ModStyle.RoleModerator;
    }
}
