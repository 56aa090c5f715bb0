/*
 * Tick runs on every client. The master broadcasts the list whenever its revision changed, and
 * other clients only adopt the revision. Each listed remote actor's avatar is then hidden and
 * remembered, with the watched target kept drawn. Avatars whose actor left the list are shown
 * again and forgotten. SendTo gives one actor the full list, and leaving the room clears
 * everything through ResetRoom.
 */
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.Net;

// A permitted spectator's body is hidden from the other players. Each client mirrors
// the master's list and hides the bodies itself.
internal static class SpectateBodies
{
    /// <summary>
    /// Actor to the avatar last hidden for it, kept so that exact avatar can be restored later.
    /// </summary>
    private static readonly Dictionary<int, PlayerAvatar> hidden = new();
    /// <summary>
    /// Reused buffer, so the list and the dictionary are never changed while being iterated.
    /// </summary>
    private static readonly List<int> scratch = new();

    /// <summary>
    /// On the master, the last revision sent. On other clients, the last revision seen.
    /// </summary>
    private static int sentRevision;

    internal static void SendTo(int actor)
    {
        if (actor <= 0 || !SemiFunc.IsMasterClient())
            return;

        if (SpectatorActors.Count == 0)
            return;

        CommandSender.SendToActors(
            "SpectatorActors",
            new object[] { SpectatorActors.ToWire() },
            new int[] { actor });
    }

    internal static void Tick()
    {
        // Fast exit when nothing is listed, nothing is hidden and no revision is pending.
        if (SpectatorActors.Count == 0 && hidden.Count == 0 && sentRevision == SpectatorActors.Revision)
            return;

        if (!PhotonNetwork.InRoom)
        {
            ResetRoom();
            return;
        }

        if (SemiFunc.IsMasterClient())
        {
            Broadcast();
        }
        else
        {
            // A non-master only adopts the revision. After becoming master it broadcasts only
            // changes made from then on.
            sentRevision = SpectatorActors.Revision;
        }

        // The local player's own body is never hidden on its own client. The value is -1 when
        // there is no local player.
        int localActor = PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
        scratch.Clear();
        SpectatorActors.CopyTo(scratch);

        foreach (int actor in scratch)
        {
            if (actor == localActor)
                continue;

            PlayerAvatar? avatar = PlayerRegistry.Instance.AvatarForActor(actor);
            // A missing avatar is skipped but stays listed, so it is retried on the next tick.
            if (avatar == null || avatar.isLocal)
                continue;

            if (hidden.TryGetValue(actor, out PlayerAvatar? previous) && !ReferenceEquals(previous, avatar))
                // A new run builds new avatars: the bookkeeping must follow every level.
                Show(previous!);

            hidden[actor] = avatar;
            // Hide is called every tick, and its second argument keeps the actor being watched
            // drawn.
            Hide(avatar, actor == ModSpectate.TargetActor);
        }

        if (hidden.Count == 0)
            return;

        // Departed actors are collected first because removing from the dictionary during its own
        // enumeration would throw.
        scratch.Clear();
        foreach (KeyValuePair<int, PlayerAvatar> tracked in hidden)
        {
            if (!SpectatorActors.Contains(tracked.Key))
                scratch.Add(tracked.Key);
        }

        foreach (int actor in scratch)
        {
            Show(hidden[actor]);
            hidden.Remove(actor);
        }
    }

    internal static void Reset()
    {
        SpectatorActors.Clear();
        // The revision is adopted right after clearing, so the cleared list is not broadcast.
        sentRevision = SpectatorActors.Revision;
    }

    // Leaving the room drops everyone from the list, and forgets the avatars of the
    // room being left before the next one looks them up.
    internal static void ResetRoom()
    {
        Reset();
        hidden.Clear();
    }

    internal static void Remove(int actor)
    {
        SpectatorActors.Remove(actor);
        hidden.Remove(actor);
    }

    private static void Broadcast()
    {
        int revision = SpectatorActors.Revision;
        if (revision == sentRevision || !CommandSender.CanSend)
            // While the socket is not back the change goes out on return instead.
            return;

        // The revision counts as sent only when Send reports success, so a failed send is retried
        // next tick.
        if (CommandSender.Send("SpectatorActors", new object[] { SpectatorActors.ToWire() }, ReceiverGroup.Others))
            sentRevision = revision;
    }

    private static void Hide(PlayerAvatar avatar, bool drawn)
    {
        PlayerAvatarVisuals? visuals = avatar.playerAvatarVisuals;
        if (visuals != null)
        {
            if (visuals.meshParent != null && visuals.meshParent.activeSelf != drawn)
                // The watched target stays drawn.
                visuals.meshParent.SetActive(drawn);

            // The grabber carries the held item: it would stay drawn after the mesh.
            GameObject? grabber = GrabberOf(visuals);
            if (grabber != null && grabber.activeSelf != drawn)
                grabber.SetActive(drawn);
        }

        WorldSpaceUIPlayerName? name = avatar.worldSpaceUIPlayerName;
        // The name label's timer is zeroed only for hidden bodies, so the drawn target keeps its
        // label.
        if (name != null && !drawn)
            name.showTimer = 0f;

        CapsuleCollider? capsule = CapsuleOf(avatar);
        // The collider is disabled for every listed body, including the one left drawn.
        if (capsule != null && capsule.enabled)
            capsule.enabled = false;
    }

    private static void Show(PlayerAvatar avatar)
    {
        // Unity's null check also catches avatars already destroyed with a previous level.
        if (avatar == null)
            return;

        PlayerAvatarVisuals? visuals = avatar.playerAvatarVisuals;
        if (visuals != null)
        {
            if (visuals.meshParent != null && !visuals.meshParent.activeSelf)
                visuals.meshParent.SetActive(true);

            GameObject? grabber = GrabberOf(visuals);
            if (grabber != null && !grabber.activeSelf)
                grabber.SetActive(true);
        }

        if (avatar.isTumbling || avatar.isDisabled || avatar.deadSet)
            // The engine owns the collider in these states.
            return;

        CapsuleCollider? capsule = CapsuleOf(avatar);
        if (capsule != null && !capsule.enabled)
            capsule.enabled = true;
    }

    private static GameObject? GrabberOf(PlayerAvatarVisuals visuals)
    {
        PlayerAvatarRightArm? arm = visuals.playerAvatarRightArm;
        // Null when the right arm or its grabber is missing.
        return arm != null && arm.grabberTransform != null ? arm.grabberTransform.gameObject : null;
    }

    private static CapsuleCollider? CapsuleOf(PlayerAvatar avatar)
    {
        return avatar.playerAvatarCollision != null ? avatar.playerAvatarCollision.Collider : null;
    }
}
