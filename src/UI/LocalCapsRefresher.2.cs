using System;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.UI;

// Repaints a panel whenever the local player's own caps change.
internal sealed class LocalCapsRefresher : MonoBehaviour
{
	internal Action OnChanged;

	private void OnEnable()
	{
		// Subscribed only while enabled, so a disabled panel gets no repaint calls.
		LocalCaps.Changed += HandleChanged;
	}

	private void OnDisable()
	{
		LocalCaps.Changed -= HandleChanged;
	}

	private void HandleChanged() => OnChanged?.Invoke();
}
