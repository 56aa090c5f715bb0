using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;

namespace SharePermissions.UI.Kit;

/// <summary>
/// A captioned row with two option buttons. The first button means on and the second means off.
/// </summary>
internal sealed class KitToggle : KitElement
{
	/// The current state: on (<see langword="true"/>) or off (<see langword="false"/>)
	public bool state { get; private set; }

	public TextMeshProUGUI labelTMP;
	public TextMeshProUGUI leftButtonTMP;
	public TextMeshProUGUI rightButtonTMP;

	/// Invoked with the new state when it changes through a button press, or through <see cref="SetState"/> with invokeCallback set
	public Action<bool> onToggle;

	private const float OptionWidth = 50f;

	// The two bars that slide behind whichever of the two option buttons is current.
	private RectTransform optionBox;
	private RectTransform optionBoxBehind;
	private Vector3 onPosition;
	private Vector3 offPosition;
	private Vector3 onScale;
	private Vector3 offScale;

	internal void Init(string text, string leftText, string rightText, bool initial, Action<bool> toggled)
	{
		rectTransform = (RectTransform)transform;
		// The caption is looked up under "Element Name" first, with the first text in the row as the fallback.
		labelTMP = transform.Find("Element Name")?.GetComponentInChildren<TextMeshProUGUI>(true) ?? GetComponentInChildren<TextMeshProUGUI>(true);

		// The caption takes the row less the last 100, which holds the two option buttons.
		float boxWidth = KitRowLayout.Width;
		// With a 256 row the lane spans 156 to 256, and the caption box is 156 - 6 - 4 = 146 wide.
		float toggleLane = boxWidth - 100f;
		KitRowLayout.Fit(rectTransform);
		KitRowLayout.Caption(labelTMP, toggleLane - KitRowLayout.CaptionLeft - 4f);
		KitRowLayout.Place(transform, "RawImage", toggleLane + OptionWidth, 100f);
		// Centres 181 and 231 split the lane into two 50-wide halves, each strip 48 wide.
		KitRowLayout.Place(transform, "RawImage (1) Left", toggleLane + 25f, 48f);
		KitRowLayout.Place(transform, "RawImage (1) Right", boxWidth - 25f, 48f);

		optionBox = transform.Find("Option Box") as RectTransform;
		optionBoxBehind = transform.Find("Option Box Behind") as RectTransform;

		var buttons = GetComponentsInChildren<Button>(true);

		// Only the first two buttons in hierarchy order are used: index 0 is on and index 1 is
		// off.
		if (buttons.Length < 2)
			throw new InvalidOperationException("The toggle template has no option buttons - the game's menus changed");

		// The two option buttons sit side by side in the toggle lane.
		for (int i = 0; i < 2; i++)
		{
			var rect = (RectTransform)buttons[i].transform;
			// Buttons start at x 156 and 206, each 50 wide.
			rect.anchoredPosition = new Vector2(toggleLane + i * OptionWidth, rect.anchoredPosition.y);
			rect.sizeDelta = new Vector2(OptionWidth, rect.sizeDelta.y);
			FitCaption(buttons[i].GetComponent<MenuButton>(), buttons[i].GetComponentInChildren<TextMeshProUGUI>(true), OptionWidth);
		}

		leftButtonTMP = buttons[0].GetComponentInChildren<TextMeshProUGUI>(true);
		rightButtonTMP = buttons[1].GetComponentInChildren<TextMeshProUGUI>(true);

		MenuKit.Rewire(buttons[0], () => SetState(true, true));
		MenuKit.Rewire(buttons[1], () => SetState(false, true));

		// Measured after the buttons were laid out, so the bars rest over their final rects.
		var onBox = BoxOver((RectTransform)buttons[0].transform);
		onPosition = onBox.position;
		onScale = onBox.scale;

		var offBox = BoxOver((RectTransform)buttons[1].transform);
		offPosition = offBox.position;
		offScale = offBox.scale;

		labelTMP.text = text;
		leftButtonTMP.text = leftText;
		rightButtonTMP.text = rightText;

		onToggle = toggled;

		// No callback fires for the initial state.
		SetState(initial, false);

		// Settle each bar on its target in the same frame the state shows, instead of sliding in from wherever the template prefab had it.
		if (optionBox != null)
		{
			optionBox.localPosition = TargetPosition;
			optionBox.localScale = TargetScale;
		}

		if (optionBoxBehind != null)
		{
			optionBoxBehind.localPosition = TargetPosition;
			optionBoxBehind.localScale = BehindScale;
		}
	}

	public void SetState(bool newState, bool invokeCallback)
	{
		// The callback fires only on a real change, so pressing the option already shown does
		// nothing.
		bool changed = state != newState;
		state = newState;

		if (invokeCallback && changed)
			onToggle?.Invoke(newState);
	}

	// Fits an option button's caption into the button's width, centred and shrinking to fit, and points the button's
	// text positions at the caption's new place.
	private static void FitCaption(MenuButton menuButton, TextMeshProUGUI caption, float width)
	{
		if (caption == null)
			return;

		var rect = caption.rectTransform;
		rect.anchoredPosition = new Vector2(0, rect.anchoredPosition.y);
		rect.sizeDelta = new Vector2(width, rect.sizeDelta.y);

		caption.alignment = TextAlignmentOptions.Center;

		caption.margin = Vector4.zero;

		caption.enableWordWrapping = false;
		caption.fontSizeMax = caption.fontSize;
		// The minimum is at most 10 and never above the template size, which keeps min <= max when
		// the font is already small.
		caption.fontSizeMin = Mathf.Min(10f, caption.fontSize);
		caption.enableAutoSizing = true;

		if (menuButton != null)
		{
			menuButton.buttonTextSelectedOriginalPos = rect.localPosition;
			// Hover raises the caption by one unit from its new resting place.
			menuButton.buttonTextHoverPos = rect.localPosition + Vector3.up;
		}
	}

	private Vector3 TargetPosition => state ? onPosition : offPosition;
	private Vector3 TargetScale => state ? onScale : offScale;

	/// <summary>
	/// Because scale is size / 10, the behind bar is 4 units wider and 2 units taller than the
	/// front one.
	/// </summary>
	private Vector3 BehindScale => TargetScale + new Vector3(0.4f, 0.2f, 0f);

	// Centred over the given rect, scaled to its size less 2 on x and plus 1 on y.
	private static (Vector3 position, Vector3 scale) BoxOver(RectTransform button)
	{
		Vector2 size = button.rect.size;
		// Moves from the pivot to the rect's centre. For example, a 50 x 30 button with pivot (0,
		// 0.5) gives an offset of (25, 0).
		Vector3 position = button.localPosition + (Vector3)Vector2.Scale(size, Vector2.one * 0.5f - button.pivot);
		// Scale is size / 10, so a 50 x 30 button gives (4.8, 3.1, 1).
		return (position, new Vector3((size.x - 2f) / 10f, (size.y + 1f) / 10f, 1f));
	}

	private void Update()
	{
		// At 60 fps t is about 0.33 per frame. Below 20 fps t passes 1, Lerp clamps it, and the
		// bars snap.
		float t = 20f * Time.deltaTime;

		if (optionBox != null)
		{
			optionBox.localPosition = Vector3.Lerp(optionBox.localPosition, TargetPosition, t);
			optionBox.localScale = Vector3.Lerp(optionBox.localScale, TargetScale, t);
		}

		if (optionBoxBehind != null)
		{
			optionBoxBehind.localPosition = Vector3.Lerp(optionBoxBehind.localPosition, TargetPosition, t);
			optionBoxBehind.localScale = Vector3.Lerp(optionBoxBehind.localScale, BehindScale, t);
		}
	}

	private void OnTransformParentChanged()
	{
		MenuKit.Rehome(this);
	}
}
