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

	// A destroy is taken from the trusted host, or from the actor that owns the object by this
	// file's rule (owner and creator alike).
	internal static bool AcceptsDestroy(int sender, int masterActor, bool trustsHost, int ownerActorNr, int creatorActorNr)
		=> sender > 0 && ((trustsHost && sender == masterActor) || ActorOf(ownerActorNr, creatorActorNr) == sender);

	// A destroy-player is taken from the trusted host, or from an actor naming only itself; a
	// negative target (every object in the room) only from the host.
	internal static bool AcceptsDestroyPlayer(int sender, int masterActor, bool trustsHost, int targetActor)
		=> sender > 0 && ((trustsHost && sender == masterActor) || targetActor == sender);
}
