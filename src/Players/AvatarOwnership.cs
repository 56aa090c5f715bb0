namespace SharePermissions.Players;

// Which actor an avatar belongs to, judged from its owner and creator.
internal static class AvatarOwnership
{
	/// <summary>
	/// Photon reserves event codes from 200 up for its own use; this is the code it uses for
	/// ownership updates.
	/// </summary>
	internal const byte OwnershipUpdateEventCode = 212;

	// The owning actor, or -1 when the avatar has no owner or was handed on.
	internal static int ActorOf(int ownerActorNr, int creatorActorNr)
	{
		// An avatar whose owner differs from its creator was handed on and is treated as belonging
		// to nobody.
		if (ownerActorNr <= 0 || ownerActorNr != creatorActorNr)
		{
			return -1;
		}

		return ownerActorNr;
	}

	/// <summary>
	/// True only when an owner is set but ActorOf refuses it, which excludes avatars with no owner
	/// at all.
	/// </summary>
	internal static bool IsReowned(bool hasOwner, int ownerActorNr, int creatorActorNr)
		=> hasOwner && ActorOf(ownerActorNr, creatorActorNr) < 0;

	// Ownership updates are taken only from the master client.
	internal static bool AcceptsOwnershipUpdate(int sender, int masterActor)
		=> masterActor > 0 && sender == masterActor;
}
