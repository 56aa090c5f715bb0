using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SharePermissions.UI.Kit;

// The shared row width and caption placement for the widgets of the Mod panel.
internal static class KitRowLayout
{
	internal const float Width = 256f;

	// The gap between a row's left edge and where its caption starts.
	internal const float CaptionLeft = 6f;

	// Centres one of the template's child strips on `centerX` with the given width, allowing for the strip's own pivot.
	internal static RectTransform Place(Transform row, string name, float centerX, float width)
	{
		var rect = row.Find(name) as RectTransform;
		// Returns null when the template lacks the child, and nothing is moved.
		if (rect == null) return null;

		// The offset converts the centre to the pivot. For example, centerX 206, width 100 and
		// pivot.x 0 give x 156; pivot.x 0.5 gives 206.
		rect.anchoredPosition = new Vector2(centerX - width * (0.5f - rect.pivot.x), rect.anchoredPosition.y);
		rect.sizeDelta = new Vector2(width, rect.sizeDelta.y);
		return rect;
	}

	// Places a caption at the row's left edge, vertically centred, in a box of the given width.
	internal static void Caption(TextMeshProUGUI label, float width)
	{
		var rect = label.rectTransform;
		rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f);
		rect.pivot = new Vector2(0f, 0.5f);
		rect.anchoredPosition = new Vector2(CaptionLeft, -1f);
		rect.sizeDelta = new Vector2(width, 36f);
		label.alignment = TextAlignmentOptions.MidlineLeft;
		label.margin = Vector4.zero;
		label.overflowMode = TextOverflowModes.Overflow;
		label.enableWordWrapping = false;
		label.enableAutoSizing = false;
	}

	// Widens the row itself to the panel width.
	internal static void Fit(RectTransform row)
	{
		// Only the width changes; the template's height is kept.
		row.sizeDelta = new Vector2(Width, row.sizeDelta.y);
	}
}
