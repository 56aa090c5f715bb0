/*
 * Forwards the static ban-list change event and the refused ban-lift event to per-instance
 * callbacks, subscribed only while the component is enabled, and runs a one-shot timeout.
 * ArmTimeout sets a deadline and clears the fired flag; Update then invokes OnTimeout once that
 * deadline passes.
 */
using System;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.UI;

internal sealed class BanListRefresher : MonoBehaviour
{
	internal Action OnChanged;
	internal Action OnTimeout;

	private float? timeoutDeadline;
	private bool timeoutFired;

	private void OnEnable()
	{
		BanListStore.Changed += HandleChanged;
		Net.Commands.ModRequestRefusedCommand.BanLiftRefused += HandleLiftRefused;
	}

	private void OnDisable()
	{
		BanListStore.Changed -= HandleChanged;
		Net.Commands.ModRequestRefusedCommand.BanLiftRefused -= HandleLiftRefused;
	}

	private void HandleChanged() => OnChanged?.Invoke();

	private void HandleLiftRefused(string text) => OnLiftRefused?.Invoke(text);

	internal Action<string> OnLiftRefused;

	internal void ArmTimeout(float deadlineRealtime)
	{
		// The deadline is in Time.realtimeSinceStartup seconds, so it ignores the game's time
		// scale.
		timeoutDeadline = deadlineRealtime;
		timeoutFired = false;
	}

	internal void DisarmTimeout()
	{
		timeoutDeadline = null;
	}

	// Polled every frame; fires the timeout once when the armed deadline passes.
	private void Update()
	{
		if (timeoutFired || !timeoutDeadline.HasValue)
			return;

		if (Time.realtimeSinceStartup < timeoutDeadline.Value)
			return;

		timeoutFired = true;
		OnTimeout?.Invoke();
	}
}
