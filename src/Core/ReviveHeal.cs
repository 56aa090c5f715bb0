using Photon.Pun;
using SharePermissions.Players;

namespace SharePermissions.Core;

/// <summary>
/// The revive-and-heal core shared by the grab key, the spectate key and the members-row key: who an
/// avatar belongs to, which player a grabber holds (their body or their death head), what a revive or
/// heal would do, and - on the host - doing it with the game's own revive and heal.
/// </summary>
internal static class ReviveHeal
{
    /// <summary>The actor an avatar belongs to; 0 or below when it has no networked player (no avatar,
    /// no view, or a view handed on to someone else).</summary>
    internal static int ActorOf(PlayerAvatar avatar)
    {
        if (avatar == null) return 0;
        PhotonView view = avatar.photonView;
        return view != null ? AvatarOwnership.ActorOf(view.OwnerActorNr, view.CreatorActorNr) : 0;
    }

    /// <summary>The other player whose body or death head this grabber holds, or null.
    /// <paramref name="grabbed"/> tells whether the grabber holds anything at all.</summary>
    internal static PlayerAvatar HeldPlayer(PhysGrabber grabber, out bool grabbed)
    {
        grabbed = grabber != null && grabber.grabbed;
        if (!grabbed) return null;
        GameDirector director = GameDirector.instance;
        if (director == null || director.PlayerList == null) return null;
        foreach (PlayerAvatar avatar in director.PlayerList)
        {
            // The grabber's own body never counts.
            if (avatar == null || ReferenceEquals(avatar.physGrabber, grabber)) continue;
            PhysGrabObject body = avatar.tumble != null ? avatar.tumble.physGrabObject : null;
            PhysGrabObject head = avatar.playerDeathHead != null ? avatar.playerDeathHead.physGrabObject : null;
            if (Holds(grabber, body) || Holds(grabber, head)) return avatar;
        }
        return null;
    }

    /// <summary>What the key would do for the held player: NotLevel outside a level, NotHolding with
    /// nobody held, Full at full health, Healed for a hurt player, None for a dead one it can revive.</summary>
    internal static ReviveHealOutcome Assess(PlayerAvatar target, bool grabbed)
    {
        if (!SemiFunc.RunIsLevel()) return ReviveHealOutcome.NotLevel;
        if (!grabbed || target == null) return ReviveHealOutcome.NotHolding;
        return Condition(target);
    }

    /// <summary>As <see cref="Assess"/>, for the player the spectate camera is on.</summary>
    internal static ReviveHealOutcome AssessSpectated(PlayerAvatar target)
    {
        if (!SemiFunc.RunIsLevel()) return ReviveHealOutcome.NotLevel;
        if (target == null) return ReviveHealOutcome.NotHolding;
        return Condition(target);
    }

    /// <summary>Host: revives or heals the player <paramref name="holder"/> holds, provided it is
    /// <paramref name="targetActor"/>. <paramref name="target"/> is set only for a revive or a heal.</summary>
    internal static ReviveHealOutcome Apply(PlayerAvatar holder, int targetActor, out PlayerAvatar target)
    {
        target = null;
        if (!SemiFunc.RunIsLevel()) return ReviveHealOutcome.NotLevel;
        if (!MayAct(holder)) return ReviveHealOutcome.NotAMod;
        PlayerAvatar held = HeldPlayer(holder != null ? holder.physGrabber : null, out _);
        if (held == null || ActorOf(held) != targetActor) return ReviveHealOutcome.NotHolding;
        return Act(held, out target);
    }

    /// <summary>Host: revives or heals <paramref name="targetActor"/>, whom <paramref name="self"/> is
    /// spectating. <paramref name="target"/> is set only for a revive or a heal.</summary>
    internal static ReviveHealOutcome ApplySpectated(PlayerAvatar self, int targetActor, out PlayerAvatar target)
    {
        target = null;
        if (!SemiFunc.RunIsLevel()) return ReviveHealOutcome.NotLevel;
        if (!MayAct(self)) return ReviveHealOutcome.NotAMod;
        PlayerAvatar avatar = PlayerRegistry.Instance.AvatarForActor(targetActor);
        if (avatar == null || ReferenceEquals(avatar, self) || ActorOf(avatar) != targetActor)
            return ReviveHealOutcome.NotHolding;
        return Act(avatar, out target);
    }

    private static bool Holds(PhysGrabber grabber, PhysGrabObject grab)
        => grab != null && grab.playerGrabbing != null && grab.playerGrabbing.Contains(grabber);

    // The host and moderators act; anyone else is refused.
    private static bool MayAct(PlayerAvatar actorAvatar)
    {
        int actor = ActorOf(actorAvatar);
        if (actor <= 0) return false;
        int master = PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.ActorNumber : -1;
        return actor == master || AuthorizedActors.IsModeratorActor(actor);
    }

    private static bool IsDead(PlayerAvatar avatar) => avatar.deadSet || avatar.isDisabled;

    // A dead player can be stood up once the death head is triggered and has its body.
    private static bool Revivable(PlayerAvatar avatar)
    {
        PlayerDeathHead head = avatar.playerDeathHead;
        return avatar.isDisabled && head != null && head.triggered && head.physGrabObject != null;
    }

    private static ReviveHealOutcome Condition(PlayerAvatar target)
    {
        if (IsDead(target))
            return Revivable(target) ? ReviveHealOutcome.None : ReviveHealOutcome.NotHolding;
        PlayerHealth health = target.playerHealth;
        if (health == null) return ReviveHealOutcome.NotHolding;
        return health.health >= health.maxHealth ? ReviveHealOutcome.Full : ReviveHealOutcome.Healed;
    }

    private static ReviveHealOutcome Act(PlayerAvatar avatar, out PlayerAvatar target)
    {
        target = null;
        PlayerHealth health = avatar.playerHealth;
        if (IsDead(avatar))
        {
            if (!Revivable(avatar)) return ReviveHealOutcome.NotHolding;
            avatar.Revive(false);
            if (health != null) health.HealOther(health.maxHealth, true);
            target = avatar;
            return ReviveHealOutcome.Revived;
        }
        if (health == null) return ReviveHealOutcome.NotHolding;
        if (health.health >= health.maxHealth) return ReviveHealOutcome.Full;
        health.HealOther(health.maxHealth, true);
        target = avatar;
        return ReviveHealOutcome.Healed;
    }
}
