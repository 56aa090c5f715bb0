using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace SharePermissions.Core;

// Teleports a player from the admin menu, on the host only. The player is first put into a
// tumble, then their physics object is moved and stilled; the tumble is released on a timer a
// short while after the move rather than polled.
internal static class MenuTeleport
{
    private const float ReleaseSeconds = 0.6f;

    private static readonly Dictionary<PlayerTumble, float> releaseAt = new();
    private static readonly List<PlayerTumble> scratch = new();

    private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    // Resolved on first use.
    private static System.Reflection.MethodInfo cameraTransition;
    private static bool cameraTransitionResolved;

    // A move this short skips the camera transition.
    private const float TransitionMinDistance = 5f;

    // Apply the menu teleport's position/rotation to the player and begin freeing them. Returns
    // false (nothing applied) unless this runs on the host outside the menu level.
    internal static bool Move(PlayerAvatar avatar, Vector3 position, Quaternion rotation)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || SemiFunc.MenuLevel()) return false;
        var t = avatar.tumble;
        if (t == null || t.physGrabObject == null) return false;
        // The tumble must be granted first; if it is refused, the player is not moved at all.
        if (!TumbleCalls.Request(t, true)) return false;

        // This measures distance from the avatar's current position, so it has to run before the
        // move.
        CameraTransition(avatar, position);

        var obj = t.physGrabObject;
        // Zero the velocity after the move.
        obj.Teleport(position, rotation);
        if (obj.rb != null)
        {
            obj.rb.linearVelocity = Vector3.zero;
            obj.rb.angularVelocity = Vector3.zero;
        }

        // Unscaled time keeps the release on schedule when the time scale changes. A move at 10.0
        // releases at 10.6, and a second move replaces the earlier deadline.
        releaseAt[t] = Time.unscaledTime + ReleaseSeconds;
        return true;
    }

    // Ends the tumble a moment after the move. Next to nothing when nothing was teleported.
    internal static void Tick()
    {
        if (releaseAt.Count == 0) return;
        var now = Time.unscaledTime;
        // Due entries are gathered first because removing from a dictionary while enumerating it
        // throws.
        scratch.Clear();
        foreach (var kv in releaseAt)
            if (kv.Key == null || now >= kv.Value) scratch.Add(kv.Key);
        foreach (var t in scratch)
        {
            releaseAt.Remove(t);
            // The entry is removed even when this is no longer the host, and no release is sent
            // then.
            if (t == null || !SemiFunc.IsMasterClientOrSingleplayer()) continue;
            try
            {
                // Skip the release request once the tumble state is already gone.
                if (t.isTumbling) TumbleCalls.Request(t, false);
            }
            catch (System.Exception ex)
            {
                Plugin.Logger.LogWarning($"Admin Menu teleport: letting the player up failed ({ex.Message})");
            }
        }
    }

    // Drops every queued release, so no dead object references are held on.
    internal static void Reset()
    {
        releaseAt.Clear();
    }

    // PlayerAvatar's camera transition is looked up by reflection. A move too small to plausibly
    // be a teleport skips it outright.
    private static void CameraTransition(PlayerAvatar avatar, Vector3 position)
    {
        if (!cameraTransitionResolved)
        {
            // The flag is set before the lookup, so a missing method is searched for only once and
            // stays null.
            cameraTransitionResolved = true;
            cameraTransition = typeof(PlayerAvatar).GetMethod("OutOfBoundsCameraTransition", AnyInstance,
                null, new[] { typeof(Vector3) }, null);
        }
        if (cameraTransition == null) return;
        // Squared lengths are compared to avoid a square root: 5 units becomes 25.
        if ((avatar.transform.position - position).sqrMagnitude <= TransitionMinDistance * TransitionMinDistance)
            return;
        try
        {
            cameraTransition.Invoke(avatar, new object[] { position });
        }
        catch (System.Exception ex)
        {
            // The teleport still lands, just without the camera transition - never worth failing
            // the move over
            Plugin.Logger.LogDebug($"Admin Menu teleport: camera transition skipped ({ex.Message})");
        }
    }
}
