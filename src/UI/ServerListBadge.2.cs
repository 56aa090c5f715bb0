using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SharePermissions.UI;

// Marks a server-list row whose server also runs SharePermissions: a rounded box holding the caption
// "SP", placed at the row's left edge. The server name is moved right to make room and recoloured.
// Attaching twice to the same row does nothing.
internal static class ServerListBadge
{
    internal const string ObjectName = "SharePermissionsBadge";
    private const string Caption = "SP";
    private const float BarHalfWidth = 125f;
    private const float LeftPad = 4f;
    private const float Width = 15f;
    private const float Height = 12f;
    private const float Gap = 4f;
    private const float NameMargin = 10f;
    private const float NameShift = 13f;
    private const float CaptionSize = 10f;
    private const float CornerRadius = 3f;

    internal static void Attach(MenuElementServer row, Color? nameColor)
    {
        if (row == null || row.animationTransform == null || row.textName == null || row.textPlayers == null)
            return;
        // The name-shift below is applied on every attach, so this early return is what keeps a
        // second call from pushing the name right again.
        if (row.animationTransform.Find(ObjectName) != null)
            return;

        var go = new GameObject(ObjectName, typeof(RectTransform), typeof(RoundedBoxGraphic));
        var rect = (RectTransform)go.transform;
        rect.SetParent(row.animationTransform, worldPositionStays: false);
        // Anchored at the row's centre, pivot on its left edge, shifted out to the left side of the row.
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0f, 0.5f);
        rect.localScale = Vector3.one;
        rect.sizeDelta = new Vector2(Width, Height);
        // With a half-width of 125 and padding of 4, the left edge sits 121 units left of centre,
        // so the 15-wide badge spans -121 to -106.
        rect.anchoredPosition = new Vector2(-BarHalfWidth + LeftPad, 0f);

        var box = go.GetComponent<RoundedBoxGraphic>();
        // Raycasts are turned off so clicks pass through the badge to the row underneath.
        box.raycastTarget = false;
        box.Radius = CornerRadius;
        box.color = ModStyle.RoleModerator;

        // Cloning the players label gives the caption the row's own font and material; the
        // settings that follow override its layout and size.
        var caption = Object.Instantiate(row.textPlayers, rect);
        caption.gameObject.name = "SharePermissionsBadgeText";
        var label = caption.rectTransform;
        label.anchorMin = Vector2.zero;
        label.anchorMax = Vector2.one;
        label.pivot = new Vector2(0.5f, 0.5f);
        label.offsetMin = Vector2.zero;
        label.offsetMax = Vector2.zero;
        label.localScale = Vector3.one;
        caption.margin = Vector4.zero;
        caption.alignment = TextAlignmentOptions.Center;
        caption.enableAutoSizing = false;
        caption.fontSize = CaptionSize;
        caption.overflowMode = TextOverflowModes.Overflow;
        caption.raycastTarget = false;
        caption.color = ModStyle.BadgeInk;
        caption.text = Caption;

        // Push the server name right so it clears the badge.
        var name = row.textName.rectTransform;
        // Only the left offset moves, so the name keeps its right edge and loses 13 units of
        // width.
        name.offsetMin = new Vector2(name.offsetMin.x + NameShift, name.offsetMin.y);

        // With no colour given, the name takes the badge colour.
        row.textName.color = nameColor ?? ModStyle.RoleModerator;
    }
}
