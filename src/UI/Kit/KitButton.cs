using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SharePermissions.UI.Kit;

/// <summary>
/// A plain button cloned from the game's menu button. The clone keeps the game's MenuButton, which
/// does the hover, the colours and the click sound; this component points its caption and its
/// click at the kit's own text and action.
/// </summary>
internal sealed class KitButton : KitElement
{
	public TextMeshProUGUI labelTMP;

	// The game's behaviour on the clone; null when the template carried none.
	public MenuButton menuButton;

	private Vector2? pinnedSize;

	/// The button keeps this size instead of the one it picks itself from its caption.
	public Vector2? overrideButtonSize
	{
		get => pinnedSize;
		set
		{
			pinnedSize = value;
			if (value is Vector2 size)
			{
				// The game's button would otherwise fit its box back to the caption.
				if (menuButton != null)
					menuButton.resizeButton = false;
				rectTransform.sizeDelta = size;
			}
		}
	}

	internal void Init(string text, Action onClick)
	{
		rectTransform = (RectTransform)transform;
		menuButton = GetComponent<MenuButton>();

		// The game's own caption reference is used when it points into this clone; otherwise the
		// first text under the button, found even when inactive.
		labelTMP = menuButton != null && menuButton.buttonText != null && menuButton.buttonText.transform.IsChildOf(transform)
			? menuButton.buttonText
			: GetComponentInChildren<TextMeshProUGUI>(true);

		labelTMP.text = text;
		if (menuButton != null)
		{
			menuButton.buttonText = labelTMP;
			menuButton.buttonTextString = text;
		}

		var button = GetComponent<Button>();
		if (button == null)
			throw new InvalidOperationException("The button template has no Button - the game's menus changed");
		MenuKit.Rewire(button, onClick ?? (() => { }));
	}

	/// <summary>
	/// The width and height the caption takes with its current text, font and size.
	/// </summary>
	public Vector2 GetLabelSize()
	{
		return labelTMP.GetPreferredValues(labelTMP.text);
	}

	private void LateUpdate()
	{
		// The pinned size wins over whatever the game's button picked this frame.
		if (pinnedSize is Vector2 size && rectTransform.sizeDelta != size)
			rectTransform.sizeDelta = size;
	}

	private void OnTransformParentChanged()
	{
		MenuKit.Rehome(this);
	}
}
