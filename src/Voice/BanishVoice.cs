using System.Runtime.CompilerServices;
using Photon.Pun;
using SharePermissions.Core;
using SharePermissions.Players;
using UnityEngine;
namespace SharePermissions.Voice;

internal static class BanishVoice
{
	private const float HoldSeconds = 0.3f;

	private static int lastBanisher;

	internal static void Tick()
	{
		// Fast exit when nobody is banished and there is no remembered banisher left to clear.
		if (BanishedActors.Count == 0 && lastBanisher == 0)
		{
			return;
		}
		if (!PhotonNetwork.InRoom)
		{
			// Cleared outside a room so that the next banish counts as a change.
			lastBanisher = 0;
			return;
		}
		int localActor = PhotonNetwork.LocalPlayer?.ActorNumber ?? 0;
		if (localActor <= 0)
		{
			return;
		}
		if (BanishedActors.Count > 0)
		{
			Vector3 position = Ears();
			foreach (int actor in BanishedActors.Actors)
			{
				if (BanishedActors.BanisherOf(actor) != localActor)
				{
					continue;
				}
				PlayerAvatar playerAvatar = PlayerRegistry.Instance.AvatarForActor(actor);
				if (playerAvatar != null && !playerAvatar.isDisabled && playerAvatar.voiceChatFetched)
				{
					PlayerVoiceChat voiceChat = playerAvatar.voiceChat;
					if (voiceChat != null)
					{
						voiceChat.overridePosition = position;
						// Refreshed on every Tick, and only for actors this client banished.
						voiceChat.overridePositionTimer = HoldSeconds;
					}
				}
			}
		}
		// Invalidate only when the local player's banisher changes. Being unbanished changes it
		// back to 0.
		int banisher = (BanishedActors.Contains(localActor) ? BanishedActors.BanisherOf(localActor) : 0);
		if (banisher != lastBanisher)
		{
			lastBanisher = banisher;
			SpectateVoice.Invalidate();
		}
	}

	internal static int ExtraTarget()
	{
		int localActor = PhotonNetwork.LocalPlayer?.ActorNumber ?? 0;
		if (localActor <= 0 || !BanishedActors.Contains(localActor))
		{
			return 0;
		}
		int banisher = BanishedActors.BanisherOf(localActor);
		// A self-banish or a missing banisher adds no extra voice target.
		if (banisher <= 0 || banisher == localActor)
		{
			return 0;
		}
		return SpectateVoice.VoiceActorOf(banisher);
	}

	private static Vector3 Ears()
	{
		Camera main = Camera.main;
		if (main != null)
		{
			return main.transform.position;
		}
		PlayerAvatar playerAvatar = PlayerAvatar.instance;
		if (playerAvatar != null && playerAvatar.PlayerVisionTarget != null && playerAvatar.PlayerVisionTarget.VisionTransform != null)
		{
			return playerAvatar.PlayerVisionTarget.VisionTransform.position;
		}
		return (playerAvatar != null) ? playerAvatar.transform.position : Vector3.zero;
	}

	internal static void Reset()
	{
		lastBanisher = 0;
	}
}
