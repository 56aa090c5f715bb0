using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Net;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.Core;

/// <summary>
/// Sends one real player below the level and keeps them there until <see cref="Stop"/>.
///
/// The player is put into the game's tumble. Its cutoff timer is re-armed before it runs out, a
/// tumble that has ended is asked for again, and the body is teleported back to the top of the
/// loop whenever it falls below the bottom. While the body is below the level, its impact detector
/// is kept from destroying it.
///
/// Host only. The set of banished actors is sent to every client.
/// </summary>
internal static class Banish
{
    /// <summary>The loop's top and bottom height, in the game's world space.</summary>
    internal const float LoopTop = -40f;
    internal const float LoopBottom = -88f;

    /// <summary>Override for the tumble's cutoff timer.</summary>
    private const float HoldSeconds = 3f;
    /// <summary>How often that timer is re-armed.</summary>
    private const float HoldEverySeconds = 1f;
    /// <summary>How often an ended tumble is asked for again.</summary>
    private const float RequestEverySeconds = 0.25f;
    /// <summary>How long after an unbanish the tumble is ended and the entry dropped.</summary>
    private const float ReleaseAfterSeconds = 0.6f;
    /// <summary>How long a banished player who killed themselves is waited on before the banish is let go.</summary>
    private const float ReviveGiveUpSeconds = 5f;

    /// <summary>The banished set's revision last sent to the clients.</summary>
    private static int sentRevision;

    /// <summary>
    /// Keyed by actor number. An entry whose ReleaseAt is set stays here until Drive ends its
    /// tumble.
    /// </summary>
    private static readonly Dictionary<int, Entry> entries = new Dictionary<int, Entry>();

    /// <summary>Scratch copy of the keys, so an entry can be dropped while the loop runs.</summary>
    private static readonly List<int> scratch = new List<int>();

    /// <summary>Whether the actor is banished and not being released.</summary>
    internal static bool IsBanished(int actor) => entries.TryGetValue(actor, out var e) && e.ReleaseAt < 0f;

    /// <summary>
    /// Whether <paramref name="requester"/> may send <paramref name="actor"/> below the level.
    /// Never themselves, the host or the lobby owner; a request not made by the host only reaches
    /// a player who is neither a moderator nor protected.
    /// </summary>
    internal static bool Allowed(int actor, int requester, bool byHost, bool targetIsModerator,
        bool targetIsProtected)
    {
        // Non-positive actor numbers are never targets, and no one may banish themselves.
        if (actor <= 0 || actor == requester)
        {
            return false;
        }

        var host = PhotonNetwork.MasterClient;
        if (host != null && host.ActorNumber == actor)
        {
            return false;
        }

        // The lobby owner is out of reach even for the host.
        if (LobbyOwner.IsOwnerActor(actor))
        {
            return false;
        }

        // The host may reach moderators and protected players; anyone else may not.
        return byHost || (!targetIsModerator && !targetIsProtected);
    }

    internal static BanishOutcome Assess(PlayerAvatar avatar)
    {
        if (!SemiFunc.RunIsLevel())
        {
            return BanishOutcome.NotLevel;
        }

        if (avatar == null)
        {
            return BanishOutcome.Gone;
        }

        // A dead or disabled player cannot be banished.
        if (avatar.deadSet || avatar.isDisabled)
        {
            return BanishOutcome.Dead;
        }

        // A living avatar without a tumble cannot be dropped.
        return avatar.tumble == null ? BanishOutcome.Failed : BanishOutcome.Banished;
    }

    /// <summary>Drop them out of the level and hold them there. Host only.</summary>
    internal static BanishOutcome Start(int actor, int banisher, out PlayerAvatar target)
    {
        target = null;
        if (!SemiFunc.IsMasterClient())
        {
            return BanishOutcome.Failed;
        }

        var avatar = PlayerRegistry.Instance.AvatarForActor(actor);
        var verdict = Assess(avatar);
        if (verdict != BanishOutcome.Banished)
        {
            return verdict;
        }

        // The registry's avatar must still map back to the same actor; otherwise the player counts
        // as gone.
        if (avatar == null || ReviveHeal.ActorOf(avatar) != actor)
        {
            return BanishOutcome.Gone;
        }

        // Already banished: only the set is written again.
        if (entries.TryGetValue(actor, out var held) && held.ReleaseAt < 0f)
        {
            // A repeat call may name another banisher; the held entry keeps its origin.
            BanishedActors.Set(actor, true, banisher);
            target = avatar;
            return BanishOutcome.Banished;
        }

        var transform = avatar.transform;
        // Only the yaw is kept, so the body is placed upright whatever its tilt was.
        var entry = new Entry { Avatar = avatar, Origin = transform.position, Facing = Quaternion.Euler(0f, transform.eulerAngles.y, 0f) };
        // An entry still being released is replaced here. A re-banish during the 0.6 s release
        // therefore takes its origin from where the body is now.
        entries[actor] = entry;

        try
        {
            // Drive runs at once so the tumble is asked for this frame. A throw leaves the entry
            // in place for Tick to retry.
            Drive(actor, entry, Time.unscaledTime);
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogWarning("Banish: the first drop failed (" + e.GetType().Name + ": " + e.Message + "); the next frame tries again");
        }

        // The game refused the tumble: nothing is held.
        if (avatar.tumble != null && !avatar.tumble.isTumbling)
        {
            // Unguard hands back the detector flag if Drive already set it, and the entry is
            // removed so Tick stops driving it.
            Unguard(entry);
            entries.Remove(actor);
            Plugin.Logger.LogWarning("Banish: actor " + actor + " did not go down; the game refused the tumble");
            return BanishOutcome.Failed;
        }

        BanishedActors.Set(actor, true, banisher);
        target = avatar;
        Plugin.Logger.LogInfo("Banish: actor " + actor + " is falling under the level");
        return BanishOutcome.Banished;
    }

    /// <summary>
    /// Bring them back: put the body where it was banished from and end the tumble after a short
    /// delay. Host only. <paramref name="target"/> is null when the avatar is already gone.
    /// </summary>
    internal static BanishOutcome Stop(int actor, out PlayerAvatar target)
    {
        target = null;
        // An entry already being released counts as not banished, so a second Stop changes
        // nothing.
        if (!SemiFunc.IsMasterClient() || !entries.TryGetValue(actor, out var entry) || entry.ReleaseAt >= 0f)
        {
            return BanishOutcome.NotBanished;
        }

        // Unity's == reports a destroyed avatar as null. The ternary turns that into a real null
        // reference, so callers never get back a destroyed object.
        target = entry.Avatar != null ? entry.Avatar : null;
        if (target == null)
        {
            // The avatar is gone: dropping the entry and the set is the whole of it.
            Drop(actor);
            return BanishOutcome.Gone;
        }

        try
        {
            var tumble = target.tumble;
            if (tumble != null && tumble.isTumbling)
            {
                Place(tumble, entry.Origin + Vector3.up * 0.5f, entry.Facing);
            }
            else
            {
                target.transform.position = entry.Origin;
            }
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogWarning("Unbanish: putting the player back failed (" + e.GetType().Name + ": " + e.Message + ")");
        }

        // From here IsBanished is false, but the entry stays until Drive ends the tumble. For
        // example, a Stop at t=100.0 ends it at the first Tick at or after t=100.6.
        entry.ReleaseAt = Time.unscaledTime + ReleaseAfterSeconds;
        // The set is cleared now rather than at release, so clients learn of it on the next
        // Broadcast.
        BanishedActors.Set(actor, false, 0);
        Plugin.Logger.LogInfo("Banish: actor " + actor + " is back where they were banished from");
        return BanishOutcome.Unbanished;
    }

    /// <summary>Keep the tumble going and the body falling. Host only, and only while running.</summary>
    internal static void Tick()
    {
        // This runs before the empty check, so a set changed by Drop, Forget or Reset is still
        // sent when nothing is held.
        Broadcast();

        if (entries.Count == 0)
        {
            return;
        }

        if (!PhotonNetwork.InRoom || !SemiFunc.IsMasterClient())
        {
            // Out of the room or no longer host: all entries and the banished set are cleared, and
            // detectors are handed back.
            Reset();

            return;
        }

        var now = Time.unscaledTime;
        // Drop and the release path of Drive remove keys while the loop runs, so the loop walks a
        // copy. A dictionary throws if it is changed during its own enumeration.
        scratch.Clear();
        scratch.AddRange(entries.Keys);
        foreach (var actor in scratch)
        {
            var entry = entries[actor];
            var avatar = PlayerRegistry.Instance.AvatarForActor(actor);

            // A different avatar object is a new avatar: the banish does not carry over to it.
            if (avatar == null || avatar != entry.Avatar || !SemiFunc.RunIsLevel() ||
                (avatar.deadSet && (entry.DiedAt < 0f || entry.ReleaseAt >= 0f)))
            {
                // The banish is dropped when the avatar is gone or replaced, or the level is over.
                // A death that NoteDeath did not record, or one during a release, also drops it.
                Drop(actor);
                continue;
            }

            // Killed themselves while banished: stood up again.
            if (avatar.deadSet)
            {
                // This is reached only for a death that NoteDeath recorded while the banish was
                // held.
                ReviveSelfKilled(actor, entry, now);
                continue;
            }

            // A body that cannot be driven is let go.
            try
            {
                Drive(actor, entry, now);
            }
            catch (System.Exception e)
            {
                Plugin.Logger.LogWarning("Banish: actor " + actor + " could not be kept falling ("
                    + e.GetType().Name + ": " + e.Message + "); let go");
                Drop(actor);
            }
        }
    }

    /// <summary>
    /// Records the self-inflicted death of a banished player for <see cref="ReviveSelfKilled"/>
    /// to undo - except once all extraction points are completed. Host only.
    /// </summary>
    internal static void NoteDeath(PlayerAvatar avatar, bool byOwner)
    {
        // This must run before the death is set. An avatar already marked dead is ignored, as is
        // any death not caused by its owner.
        if (!byOwner || entries.Count == 0 || avatar.deadSet || !SemiFunc.IsMasterClient())
        {
            return;
        }

        var actor = ReviveHeal.ActorOf(avatar);
        if (!entries.TryGetValue(actor, out var entry) || entry.Avatar != avatar || entry.ReleaseAt >= 0f)
        {
            return;
        }

        var director = RoundDirector.instance;
        if (director != null && director.allExtractionPointsCompleted)
        {
            // Once all extraction points are completed the death stands. DiedAt stays negative,
            // and Tick then drops the banish.
            return;
        }

        entry.DiedAt = Time.unscaledTime;
        Plugin.Logger.LogInfo("Banish: actor " + actor + " killed themselves while banished; the host stands them up again");
    }

    /// <summary>Undo one self-made death: revive and heal, then start the drop again. Host only.</summary>
    private static void ReviveSelfKilled(int actor, Entry e, float now)
    {
        var avatar = e.Avatar;
        // The revive is given up five seconds after the recorded death. For example, a player dead
        // at t=50 is dropped at the first Tick after t=55.
        if (now - e.DiedAt > ReviveGiveUpSeconds)
        {
            Plugin.Logger.LogWarning("Banish: actor " + actor + " could not be stood up again; the banish ends");
            Drop(actor);
            return;
        }

        // Wait until the death head is triggered and has its body.
        var head = avatar.playerDeathHead;
        // Until then each Tick returns here, and only the give-up timer runs.
        if (!avatar.isDisabled || head == null || !head.triggered || head.physGrabObject == null)
        {
            return;
        }

        avatar.Revive(false);
        var health = avatar.playerHealth;
        if (health != null)
        {
            health.HealOther(health.maxHealth, true);
        }

        // These are reset so the next Drive re-arms the hold and asks for the tumble again. Once
        // the body is tumbling, it is teleported to the loop top at once.
        e.DiedAt = -1f;
        e.Placed = false;
        e.NextRequest = 0f;
        e.NextHold = 0f;
        Plugin.Logger.LogInfo("Banish: actor " + actor + " is up again and still banished");
    }

    private static void Drive(int actor, Entry e, float now)
    {
        var tumble = e.Avatar.tumble;
        if (tumble == null)
        {
            return;
        }

        if (e.ReleaseAt >= 0f)
        {
            if (now < e.ReleaseAt)
            {
                return;
            }

            // Released: the tumble is ended and the entry dropped.
            TumbleCalls.Request(tumble, false);
            Unguard(e);
            entries.Remove(actor);

            return;
        }

        if (now >= e.NextHold)
        {
            // A 3 s cutoff re-armed every second still has about 2 s left each time. For example,
            // it is armed at t=10 and again at t=11.
            tumble.TumbleOverrideTime(HoldSeconds);
            e.NextHold = now + HoldEverySeconds;
        }

        if (!tumble.isTumbling)
        {
            // Requests are spaced 0.25 s apart, and nothing is placed until the tumble has begun.
            if (now >= e.NextRequest)
            {
                TumbleCalls.Request(tumble, true);
                e.NextRequest = now + RequestEverySeconds;
            }

            return;
        }

        var body = tumble.physGrabObject;
        if (body == null)
        {
            return;
        }

        // Guarding starts only once the body is tumbling and exists.
        Guard(e, body);

        // Not placed yet, or below the bottom: back to the top.
        if (!e.Placed || body.transform.position.y < LoopBottom)
        {
            // The loop top sits above the origin's x and z. Each fall from -40 to below -88 covers
            // 48 units before the body is put back.
            Place(tumble, new Vector3(e.Origin.x, LoopTop, e.Origin.z), e.Facing);
            e.Placed = true;
        }
    }

    /// <summary>
    /// Keeps the body's impact detector from destroying it while it is below the level. The
    /// detector's own flag is remembered per entry so <see cref="Unguard"/> hands it back exactly
    /// as it was.
    /// </summary>
    private static void Guard(Entry e, PhysGrabObject body)
    {
        if (e.Guarded != null)
        {
            // Only the first detector is recorded, so WasDestroyDisable holds the detector's own
            // value and not the true set below.
            return;
        }

        var detector = body.impactDetector;
        if (detector == null)
        {
            return;
        }

        e.Guarded = detector;
        e.WasDestroyDisable = detector.destroyDisable;
        detector.destroyDisable = true;
    }

    private static void Unguard(Entry e)
    {
        var detector = e.Guarded;
        // The field is cleared first, so a second Unguard finds nothing and cannot overwrite the
        // flag again.
        e.Guarded = null;
        if (detector != null)
        {
            detector.destroyDisable = e.WasDestroyDisable;
        }
    }

    private static void Place(PlayerTumble tumble, Vector3 at, Quaternion facing)
    {
        var body = tumble.physGrabObject;
        body.Teleport(at, facing);

        // Arrive without the velocity gathered on the way down.
        if (body.rb != null)
        {
            body.rb.linearVelocity = Vector3.zero;
            body.rb.angularVelocity = Vector3.zero;
        }
    }

    /// <summary>
    /// Sends the banished set to the other clients whenever its revision has changed. Only the
    /// host sends; anywhere else the revision is just recorded.
    /// </summary>
    private static void Broadcast()
    {
        var revision = BanishedActors.Revision;
        if (revision == sentRevision)
        {
            return;
        }

        if (!PhotonNetwork.InRoom || !SemiFunc.IsMasterClient())
        {
            // A non-host only marks the revision as sent; nothing is kept back for later.
            sentRevision = revision;
            return;
        }

        if (!CommandSender.CanSend)
        {
            // The revision is left unsent, so the next Tick tries again.
            return;
        }

        if (CommandSender.Send("BanishedActors", WireArgs(), ReceiverGroup.Others))
        {
            // Only a send that went through marks the revision.
            sentRevision = revision;
        }
    }

    /// <summary>The set, sent to one actor.</summary>
    internal static void SendTo(int actor)
    {
        // An empty set is not sent to a single actor.
        if (actor <= 0 || !SemiFunc.IsMasterClient() || BanishedActors.Count == 0)
        {
            return;
        }

        CommandSender.SendToActors("BanishedActors", WireArgs(), new[] { actor });
    }

    private static object[] WireArgs() =>
        new object[] { BanishedActors.ToWire(), BanishedActors.BanishersToWire() };

    /// <summary>Drops the entry and takes the actor out of the banished set.</summary>
    private static void Drop(int actor)
    {
        if (entries.TryGetValue(actor, out var e))
        {
            Unguard(e);
        }

        entries.Remove(actor);
        // The line is logged only when Set returns true.
        if (BanishedActors.Set(actor, false, 0))
        {
            Plugin.Logger.LogInfo("Banish: actor " + actor + " is no longer banished (left, died or the level ended)");
        }
    }

    /// <summary>Drops the entry and removes the actor from the banished set.</summary>
    internal static void Forget(int actor)
    {
        if (entries.TryGetValue(actor, out var e))
        {
            Unguard(e);
        }

        entries.Remove(actor);
        // Unlike Drop, this removes the actor through Remove and logs nothing.
        BanishedActors.Remove(actor);
    }

    /// <summary>Nothing carries over: all entries and the banished set are cleared.</summary>
    internal static void Reset()
    {
        // Detectors are handed back before the entries that remember them are cleared.
        foreach (var e in entries.Values)
        {
            Unguard(e);
        }

        entries.Clear();
        BanishedActors.Clear();
    }

    private sealed class Entry
    {
        internal PlayerAvatar Avatar;
        internal Vector3 Origin;
        internal Quaternion Facing;
        internal bool Placed;
        internal float NextHold;
        internal float NextRequest;
        /// <summary>
        /// A negative ReleaseAt means held. NextHold and NextRequest start at 0, so both are due on
        /// the first Drive.
        /// </summary>
        internal float ReleaseAt = -1f;

        /// <summary>
        /// The body's own detector, held with its destroy short-circuit on for as long as the
        /// body is below the level.
        /// </summary>
        internal PhysGrabObjectImpactDetector Guarded;
        internal bool WasDestroyDisable;

        /// <summary>When this player was seen dead while banished, or negative - see <see cref="ReviveSelfKilled"/>.</summary>
        internal float DiedAt = -1f;
    }

}
