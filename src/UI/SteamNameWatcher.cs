/*
 * Handle may run from Steam's callback, so it only sets a volatile flag. Update clears the flag
 * and calls OnNames at most once per frame, however many answers came in.
 */
using System;
using SharePermissions.Core;
using Steamworks;
using UnityEngine;

namespace SharePermissions.UI;

/// <summary>
///   Raises OnNames on the main thread when Steam answers a name that KnownNames asked for.
/// </summary>
internal sealed class SteamNameWatcher : MonoBehaviour
{
    internal Action OnNames;
    /// <summary>
    /// volatile because Handle writes it and Update reads it, and the two are not assumed to share
    /// a thread.
    /// </summary>
    private volatile bool arrived;

    private void OnEnable()
    {
        try
        {
            SteamFriends.OnPersonaStateChange += Handle;
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning("Steam persona watch unavailable: " + ex.Message);
        }
    }

    private void OnDisable()
    {
        try
        {
            SteamFriends.OnPersonaStateChange -= Handle;
        }
        catch
        {
        }
    }

    private void Handle(Friend friend)
    {
        // Only ids KnownNames is waiting on count, so other persona changes are ignored.
        if (KnownNames.Answers(friend.Id.Value))
        {
            arrived = true;
        }
    }

    private void Update()
    {
        if (!arrived)
        {
            return;
        }

        // Cleared before the call, so an answer arriving during OnNames sets the flag again for
        // the next frame.
        arrived = false;
        OnNames?.Invoke();
    }
}
