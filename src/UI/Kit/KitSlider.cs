using UnityEngine;
using UnityEngine.UI;
using TMPro;
using SharePermissions.Core;
using System;

namespace SharePermissions.UI.Kit;

internal sealed class KitSlider : KitElement
{
	/// What the slider displays before the number. Not shown while <see cref="minCaption"/> is displayed
	public string prefix = "";

	/// What the slider displays after the number. Not shown while <see cref="minCaption"/> is displayed
	public string postfix = "";

	/// The caption the label is pinned to while the value is <see cref="min"/>; <see langword="null"/> keeps showing the number.
	public string minCaption
	{
		get => minText;
		// Resetting shown to NaN forces Redraw to repaint, because Mathf.Approximately with NaN is
		// false.
		set { minText = value; shown = float.NaN; Redraw(); }
	}

	/// The smallest value the slider can be set to. Get only, use <see cref="KitSlider.Init(string, int, int, int, string, string, Action{int})"/> to set it.
	///	This is set so <see cref="value"/> can not be smaller than this value
	public float min { get; private set; }

	/// The largest value the slider can be set to. Get only, use <see cref="KitSlider.Init(string, int, int, int, string, string, Action{int})"/> to set it.
	/// This is set so <see cref="value"/> can not be bigger than this value
	public float max { get; private set; } = 1;

	/// The amount the value moves by, at least 1; <see cref="Increment"/> and <see cref="Decrement"/> move to the next multiple of it
	public int step
	{
		get => stepSize;
		// Values below 1 become 1, so the divisions by stepSize never divide by zero.
		set => stepSize = Mathf.Max(1, value);
	}

	/// The value of the slider that the player sees. Rounded to whole increments of <see cref="step"/>
	public float value
	{
		get => current;
		set => SetValue(value, false);
	}

	public TextMeshProUGUI labelTMP;

	/// Fires whenever the value actually changes through the buttons, a drag, or <see cref="SetValue"/> with invokeCallback set
	public Action<int> onValueChanged;

	public Button decrementButton;
	public Button incrementButton;

	private RectTransform barSize;
	private Transform bar;
	private RectTransform maskedText;
	private TextMeshProUGUI valueText;
	private TextMeshProUGUI maskedValueText;

	private float current;
	/// <summary>
	/// NaN, so the first Redraw always writes text.
	/// </summary>
	private float shown = float.NaN;
	private int stepSize = 1;

	private bool dragging;

	private MenuPage page;
	private string minText;

	internal void Init(string text, int minimum, int maximum, int initial, string pre, string post, Action<int> changed)
	{
		rectTransform = (RectTransform)transform;

		// The caption is looked up under "Element Name" first, with the first text in the row as the fallback.
		labelTMP = transform.Find("Element Name")?.GetComponentInChildren<TextMeshProUGUI>(true) ?? GetComponentInChildren<TextMeshProUGUI>(true);
		barSize = (RectTransform)(transform.Find("BarSize")
			?? throw new InvalidOperationException("The slider template has no BarSize - the game's menus changed"));
		bar = transform.Find("Bar");
		maskedText = transform.Find("MaskedText") as RectTransform;
		valueText = transform.Find("Bar Text")?.GetComponent<TextMeshProUGUI>();
		maskedValueText = maskedText != null ? maskedText.GetComponentInChildren<TextMeshProUGUI>(true) : null;

		// The template's extra bar is flattened so only the fill shows.
		var extra = bar != null ? bar.Find("Extra Bar") : null;
		if (extra != null)
		{
			var extraScale = extra.localScale;
			extraScale.x = 0f;
			extra.localScale = extraScale;
		}

		decrementButton = transform.Find("Menu Button - <")?.GetComponent<Button>();
		incrementButton = transform.Find("Menu Button - >")?.GetComponent<Button>();

		if (decrementButton != null)
			MenuKit.Rewire(decrementButton, Decrement);

		if (incrementButton != null)
			MenuKit.Rewire(incrementButton, Increment);

		// Compact places the arrows, so it must run after the buttons are looked up.
		Compact();

		labelTMP.text = text;

		min = minimum;
		// max is never below min. When they are equal the slider holds one value and the fill
		// stays empty.
		max = Mathf.Max(maximum, minimum);
		prefix = pre ?? "";
		postfix = post ?? "";
		onValueChanged = changed;

		// The initial value is taken as given, without clamping or step snapping, and no callback
		// fires.
		current = initial;
		Redraw();

		page = GetComponentInParent<MenuPage>();
	}

	/// Re-measures the template down to the row width: the caption takes the row less the last 120, and the track with
	/// its arrows takes the rest.
	private void Compact()
	{
		// control is 136, and the track runs from 152 to 240 (88 wide). The arrows are 14 wide,
		// centred at 143 and 249.
		const float control = KitRowLayout.Width - 120f;
		const float barLeft = control + 14f + 2f;
		const float barWidth = 88f;

		rectTransform.pivot = Vector2.zero;
		rectTransform.sizeDelta = new Vector2(KitRowLayout.Width, 25f);
		KitRowLayout.Caption(labelTMP, control - KitRowLayout.CaptionLeft - 4f);

		var sliderBg = transform.Find("SliderBG");
		if (sliderBg != null)
			foreach (var name in new[] { "RawImage (1)", "RawImage (4)", "RawImage (5)" })
				sliderBg.Find(name)?.gameObject.SetActive(false);

		foreach (var strip in new[] { transform.Find("Bar") as RectTransform, barSize, maskedText })
		{
			if (strip == null) continue;
			strip.anchorMin = strip.anchorMax = new Vector2(0f, 0.5f);
			strip.pivot = new Vector2(0f, 0.5f);
			strip.anchoredPosition = new Vector2(barLeft, -1f);
			strip.sizeDelta = new Vector2(barWidth, 13f);
		}

		if (valueText != null)
		{
			var rect = valueText.rectTransform;
			rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f);
			rect.pivot = new Vector2(0.5f, 0.5f);
			rect.anchoredPosition = new Vector2(barLeft + barWidth / 2f, -1f);
			rect.sizeDelta = new Vector2(barWidth, 13f);
		}

		if (maskedValueText != null)
			maskedValueText.rectTransform.sizeDelta = new Vector2(barWidth, maskedValueText.rectTransform.sizeDelta.y);

		foreach (var text in new[] { valueText, maskedValueText })
		{
			if (text == null) continue;
			text.enableAutoSizing = false;
			text.fontSize = 13f;
		}

		PlaceArrow(decrementButton, control + 7f, 14f);
		PlaceArrow(incrementButton, KitRowLayout.Width - 7f, 14f);
	}

	/// Centres an arrow button on the given point with the given width.
	private static void PlaceArrow(Button button, float centerX, float size)
	{
		if (button == null)
			return;

		var rect = (RectTransform)button.transform;
		rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f);
		rect.anchoredPosition = new Vector2(centerX - size * (0.5f - rect.pivot.x), -1f);
		rect.sizeDelta = new Vector2(size, 18f);
	}

	public void SetValue(float newValue, bool invokeCallback)
	{
		// Snaps from min, then clamps. For example, min 0 and step 5 turn 12 into 10 and 13 into
		// 15. With max 12, an input of 14 snaps to 15 and clamps to 12.
		float next = Mathf.Clamp(min + Mathf.Round((newValue - min) / stepSize) * stepSize, min, max);
		// Float noise within tolerance counts as no change and fires no callback.
		bool changed = !Mathf.Approximately(next, current);
		current = next;
		Redraw();

		if (invokeCallback && changed)
			onValueChanged?.Invoke((int)current);
	}

	public void Increment()
	{
		if (current >= max)
			return;

		// Moves to the next multiple above. With min 0 and step 5, 7 goes to 10 and 10 goes to 15.
		SetValue(min + (Mathf.Floor((current - min) / stepSize) + 1f) * stepSize, true);
	}

	public void Decrement()
	{
		if (current <= min)
			return;

		// With min 0 and step 5, both 7 and 10 go to 5.
		SetValue(min + (Mathf.Ceil((current - min) / stepSize) - 1f) * stepSize, true);
	}

	private float Normalized => max > min ? Mathf.Clamp01((current - min) / (max - min)) : 0f;

	private void Redraw()
	{
		// Nothing to repaint when the value shown is already the current one.
		if (Mathf.Approximately(shown, current))
			return;

		shown = current;

		// minCaption replaces the prefix, number and postfix, but only at min.
		string caption = minText != null && Mathf.Approximately(current, min)
			? minText
			: prefix + ((int)current) + postfix;

		if (valueText != null)
			valueText.text = caption;

		if (maskedValueText != null)
			maskedValueText.text = caption;
	}

	private void Update()
	{
		// Looked up again each frame until found, because Init may run before the row is parented
		// under a page.
		if (page == null)
			page = GetComponentInParent<MenuPage>();

		// A press over the track starts a drag, which lasts until the button comes up.
		if (Input.GetMouseButtonDown(0) && page != null
			&& SemiFunc.UIMouseHover(page, barSize, null, 5f, 5f, GetComponentInParent<MenuScrollBox>()))
		{
			dragging = true;
		}

		// Releasing the button anywhere ends the drag, even off the track.
		if (!Input.GetMouseButton(0))
			dragging = false;

		if (dragging && barSize.sizeDelta.x > 0f)
		{
			// The cursor's local x against the track's width picks the value.
			float within = SemiFunc.UIMouseGetLocalPositionWithinRectTransform(barSize).x;
			// For example, a cursor at x 44 on an 88-wide track picks halfway between min and max.
			// SetValue then snaps it to step and fires only on a change.
			SetValue(Mathf.Lerp(min, max, Mathf.Clamp01(within / barSize.sizeDelta.x)), true);
		}

		float next = Normalized;

		// The fill eases towards the value, and the masked text follows the fill's width.
		if (bar != null)
		{
			var target = bar.localScale;
			target.x = next;
			// Eases at 20 * deltaTime per frame, as the toggle bars do.
			bar.localScale = Vector3.Lerp(bar.localScale, target, 20f * Time.deltaTime);
		}

		if (maskedText != null)
		{
			var mask = maskedText.sizeDelta;
			// Follows the eased fill rather than the target, so the masked text is revealed
			// together with the bar.
			mask.x = barSize.sizeDelta.x * (bar != null ? bar.localScale.x : next);
			maskedText.sizeDelta = mask;
		}
	}

	private void OnTransformParentChanged()
	{
		page = GetComponentInParent<MenuPage>();
		MenuKit.Rehome(this);
	}
}
