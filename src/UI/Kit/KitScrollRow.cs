using System;
using UnityEngine;

namespace SharePermissions.UI.Kit;

/// <summary>
/// The scroll list's hold on one of its rows (KitPopupPage.AddElementToScrollView): whether the row
/// takes part in the list, and the gaps above and below it. KitScrollView stacks the visible rows
/// and culls them; a change here asks the list to lay itself out again.
/// </summary>
internal sealed class KitScrollRow : MonoBehaviour
{
	private bool shown = true;
	private float top;
	private float bottom;

	/// Called after any of the settings below changes (the page's relayout).
	public Action onSettingChanged;

	public RectTransform rectTransform => (RectTransform)transform;

	/// <summary>
	/// A hidden row takes no room and stays inactive; a shown one is switched back on and left to
	/// the list's culling.
	/// </summary>
	public bool visibility
	{
		get => shown;
		set
		{
			if (shown == value)
				return;
			shown = value;
			if (gameObject.activeSelf != value)
				gameObject.SetActive(value);
			onSettingChanged?.Invoke();
		}
	}

	public float topPadding
	{
		get => top;
		set
		{
			if (Mathf.Approximately(top, value))
				return;
			top = value;
			onSettingChanged?.Invoke();
		}
	}

	public float bottomPadding
	{
		get => bottom;
		set
		{
			if (Mathf.Approximately(bottom, value))
				return;
			bottom = value;
			onSettingChanged?.Invoke();
		}
	}
}
