/*
 * Sets up a caption label as a fixed 200 by 30 box, anchored and pivoted at its bottom-left
 * corner, with its text drawn at size 30, bottom-left aligned, with no wrapping or auto-sizing.
 */
using UnityEngine;
using TMPro;

namespace SharePermissions.UI.Kit;

internal sealed class KitLabel : KitElement
{
	public TextMeshProUGUI labelTMP;

	internal void Init(string text)
	{
		rectTransform = (RectTransform)transform;
		labelTMP = GetComponentInChildren<TextMeshProUGUI>(true);

		var size = new Vector2(200, 30);
		rectTransform.pivot = Vector2.zero;
		labelTMP.rectTransform.pivot = Vector2.zero;
		rectTransform.sizeDelta = size;
		// Anchored at the row's origin with the same size, the text box covers the row exactly.
		labelTMP.rectTransform.anchorMin = labelTMP.rectTransform.anchorMax = Vector2.zero;
		labelTMP.rectTransform.sizeDelta = size;
		labelTMP.rectTransform.localPosition = Vector3.zero;
		labelTMP.fontSize = 30;
		labelTMP.enableAutoSizing = false;
		labelTMP.enableWordWrapping = false;
		labelTMP.alignment = TextAlignmentOptions.BottomLeft;
		labelTMP.margin = Vector4.zero;
		labelTMP.text = text;
	}
}
