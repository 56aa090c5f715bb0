using Photon.Pun;
using SharePermissions.Core;
using SharePermissions.Net;
using SharePermissions.UI.Kit;
using UnityEngine;

namespace SharePermissions.UI;

/// The host hand-over entries: one "Make host" row per member page, and the timing choice behind it.
internal static class HandoverButton
{
	/// The page button's preconditions: in a room, this player is the host, the candidate is another
	/// actor, authorized and able to take the host.
	internal static bool Offered(int actor) =>
		PhotonNetwork.InRoom && SemiFunc.IsMasterClient() && actor > 0
			&& actor != PhotonNetwork.LocalPlayer?.ActorNumber
			&& Players.AuthorizedActors.Contains(actor)
			&& Players.HandoverCapableActors.Contains(actor);

	/// Whether a "Make host" row shows for <paramref name="player"/>: nothing may be armed or offered yet.
	internal static bool Shows(Photon.Realtime.Player player) =>
		player != null && !HostHandover.IsArmed && !HostHandover.IsOffered && Offered(player.ActorNumber);

	/// The click: re-checks the preconditions, closes the member page and opens the timing choice,
	/// whose way back reopens the page at its scroll position.
	internal static void Press(KitPopupPage sub, int actor, string name, System.Action closeSub, System.Action reopen)
	{
		// Re-checked at click time because the room, the host or the candidate may have changed
		// since the row was drawn.
		if (!Offered(actor))
		{
			NotificationCenter.EnqueueReply(Loc.T("Hand-over refused: {0} cannot take the host", name), ModStyle.SevRevoke);
			return;
		}
		var view = sub.scrollView;
		// Scroll state is read before closeSub runs. With no scroll view, the page reopens at
		// offset 0, marked as at its end.
		float offset = view != null ? view.scrollOffset : 0f;
		bool atEnd = view == null || view.atEnd;
		closeSub();
		OpenTimings(actor, name, () => MenuUiHelpers.OpenAgainAt(offset, atEnd, reopen));
	}

	/// The state of <paramref name="actor"/>'s hand-over for the row's small pill: <c>2</c> when it is
	/// armed, <c>1</c> while it awaits an answer, else <c>0</c>.
	internal static int PendingState(int actor)
	{
		// Armed takes precedence over awaiting an answer.
		if (!CancelShows(actor)) return 0;
		return HostHandover.IsArmed ? 2 : 1;
	}

	/// Whether the "Cancel hand-over" row shows for <paramref name="actor"/>. Only the host can cancel;
	/// awaiting-a-reply counts too.
	internal static bool CancelShows(int actor) =>
		PhotonNetwork.InRoom && SemiFunc.IsMasterClient() && actor > 0 && HostHandover.PendingTarget == actor;

	/// The status line for a pending hand-over. Empty when nothing is pending.
	internal static string PendingLine() =>
		HostHandover.IsArmed
			? Loc.T("Hand-over armed: {0} at the next level change", HostHandover.ArmedTargetName)
			: HostHandover.IsOffered
				? Loc.T("Hand-over offered: {0} has not answered yet", HostHandover.OfferedTargetName)
				: "";

	/// Cancels the pending hand-over and reopens the member page at its scroll position.
	internal static void Cancel(KitPopupPage sub, System.Action closeSub, System.Action reopen)
	{
		// The same call clears both an armed and an offered hand-over, since CancelShows covers
		// both.
		HostHandover.CancelArmed();
		var view = sub.scrollView;
		float offset = view != null ? view.scrollOffset : 0f;
		bool atEnd = view == null || view.atEnd;
		closeSub();
		MenuUiHelpers.OpenAgainAt(offset, atEnd, reopen);
	}

	private static void OpenTimings(int actor, string name, System.Action back)
	{
		var popup = MenuUiHelpers.CreatePage(Loc.T("Make host"), back, false);
		MenuUiHelpers.AddLabel(popup, "<size=85%>" + Loc.T("Make {0} the host?", name) + "</size>");
		MenuUiHelpers.AddScrollViewToggle(popup, Loc.T("Leave after the hand-over"),
		ModConfig.LeaveAfterHandover.Value, on => ModConfig.LeaveAfterHandover.Value = on);
		MenuUiHelpers.AddLabel(popup, "<size=62%><color=#6f7d88>" + Loc.T(
			"On: you leave once the new host has taken over. Off: you stay in the lobby as a player.")
			+ "</color></size>");
		bool any = false;
		// Order fixes the button sequence. Modes that do not fit the current state are skipped,
		// and if none fit only a notice and Cancel remain.
		foreach (HandoverMode mode in Order)
		{
			if (!HostHandover.ModeFits(mode)) continue;
			any = true;
			var chosen = mode;
			MenuUiHelpers.AddScrollViewButton(popup, Caption(mode), () =>
			{
				// The timing page closes without its back action, the hand-over starts, then back
				// reopens the member page exactly once.
				MenuUiHelpers.ClosePage(popup, null);
				HostHandover.Start(actor, chosen);
				back();
			}, Colour(mode));
			MenuUiHelpers.AddLabel(popup, "<size=62%><color=#6f7d88>" + Cost(mode) + "</color></size>");
		}
		if (!any) MenuUiHelpers.AddLabel(popup, Loc.T("Hand-over is not available here"));
		MenuUiHelpers.AddScrollViewButton(popup, Loc.T("Cancel"), () =>
			MenuUiHelpers.ClosePage(popup, back), null);
		MenuUiHelpers.OpenPage(popup);
	}

	/// The colour law: safe at level end, danger right now, caution otherwise.
	private static System.Action<KitButton> Colour(HandoverMode mode) => mode switch
	{
		HandoverMode.AtLevelEnd => MenuUiHelpers.MakeSafe,
		HandoverMode.RightNow => MenuUiHelpers.MakeDanger,
		_ => MenuUiHelpers.MakeCaution
	};

	private static readonly HandoverMode[] Order =
	{
		HandoverMode.LobbyMenu, HandoverMode.AtLevelEnd, HandoverMode.NowBackToLobby, HandoverMode.RightNow
	};

	/// <summary>
	/// Any mode not listed, RightNow included, falls to "Right now".
	/// </summary>
	internal static string Caption(HandoverMode mode) => mode switch
	{
		HandoverMode.LobbyMenu => Loc.T("Hand over"),
		HandoverMode.AtLevelEnd => Loc.T("At level end"),
		HandoverMode.NowBackToLobby => Loc.T("Now, back to lobby"),
		_ => Loc.T("Right now"),
	};

	/// The second line each timing button carries: what the timing costs.
	private static string Cost(HandoverMode mode) => mode switch
	{
		HandoverMode.LobbyMenu => Loc.T("The lobby menu reloads for everyone."),
		HandoverMode.AtLevelEnd => Loc.T("Nothing is lost. It happens when the level changes."),
		HandoverMode.NowBackToLobby => Loc.T("Everyone returns to the lobby menu now. The run is kept; this level's progress is lost."),
		_ => RightNowCost(),
	};

	private static string RightNowCost()
	{
		// The shop is checked before the lobby, and any other run state is treated as a level.
		if (SemiFunc.RunIsShop()) return Loc.T("The new host reloads the shop now.");
		if (SemiFunc.RunIsLobby()) return Loc.T("The new host reloads the truck now.");
		return Loc.T("The new host loads the next level now. This level's progress is lost.");
	}
}
