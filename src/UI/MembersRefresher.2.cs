using Photon.Pun;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.UI;

/// <summary>
/// Component on the Members page. While the page is open, any list change fires
/// the refresh. Change events cover most updates on their own; the tick fires
/// every frame, for content that moves with time rather than with permissions.
/// </summary>
internal sealed class MembersRefresher : MonoBehaviour
{
	/// <summary>
	/// Run on every list change or population change; a caller that leaves it unset gets no
	/// refresh.
	/// </summary>
	internal System.Action? OnRefresh;
	internal System.Action? OnTick;

	/// <summary>
	/// Starting at -1, which no player count or revision can match, forces a first refresh on the
	/// first frame after enabling.
	/// </summary>
	private int lastCount = -1;
	private int lastPresenceRevision = -1;

	/// <summary>
	/// Subscriptions pair with OnDisable, so a closed page stops refreshing and a reopened one
	/// never holds two handlers.
	/// </summary>
	private void OnEnable()
	{
		Moderators.Instance.Changed += Trigger;
		ModUsers.Instance.Changed += Trigger;
		ProtectedActors.Changed += Trigger;
	}

	private void OnDisable()
	{
		Moderators.Instance.Changed -= Trigger;
		ModUsers.Instance.Changed -= Trigger;
		ProtectedActors.Changed -= Trigger;
	}

	private void Update()
	{
		// Mod presence moves with the lobby and joins don't change permissions,
		// so refresh on population changes and presence announcements too.
		int count = PhotonNetwork.CurrentRoom?.PlayerCount ?? 0;
		int revision = MemberPresence.Revision;
		if (count != lastCount || revision != lastPresenceRevision)
		{
			lastCount = count;
			lastPresenceRevision = revision;
			Trigger();
		}

		OnTick?.Invoke();
	}

	private void Trigger() => OnRefresh?.Invoke();
}
