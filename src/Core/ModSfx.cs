using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using SharePermissions.Net;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.Core;

/// <summary>
/// Mod UI sounds, played through the game's own menu sounds.
/// </summary>
/// <remarks>
/// Channel joins and leaves use MenuEffectClick with a pitch of their own, played locally only;
/// the action sound's pitch and volume are restored afterwards. Notify uses the game's pop-up
/// sound, MenuEffectPopUpOpen. All of it is off when the mod's sounds are turned off.
/// </remarks>
internal static class ModSfx
{
    // A floor between plays on one channel, and a hold after a reset before any sound plays.
    private const float MinIntervalSeconds = 0.4f;
    /// <summary>
    /// After Reset, no sound plays for 3 seconds.
    /// </summary>
    private const float ArmDelaySeconds = 3f;

    /// <summary>
    /// Pitch above 1 for a join and below 1 for a leave tells the two apart by ear.
    /// </summary>
    private const float JoinPitch = 1.2f;
    private const float LeavePitch = 0.8f;
    private const float ClickVolume = 1f;

    /// <summary>
    /// Negative infinity means no hold applies until Reset first runs.
    /// </summary>
    private static float armedAt = float.NegativeInfinity;
    private static float nextClickAt;
    private static float nextPingAt;
    private static MethodInfo effectClick;
    /// <summary>
    /// Marks the lookup as done even when it found nothing, so the search and its warning happen
    /// once.
    /// </summary>
    private static bool effectClickResolved;

    /// <summary>Someone joined the private channel.</summary>
    internal static void ChannelJoin()
    {
        Click(JoinPitch);
    }

    /// <summary>Someone left the private channel, or it ended.</summary>
    internal static void ChannelLeave()
    {
        Click(LeavePitch);
    }

    /// <summary>A local alert through the game's pop-up sound.</summary>
    internal static void Notify()
    {
        MenuManager menu = MenuManager.instance;
        if (menu == null)
            return;
        // Notify has its own floor (nextPingAt), separate from the clicks, so a pop-up does not
        // hold back a join or leave sound.
        if (!Allowed(ref nextPingAt))
            return;
        menu.MenuEffectPopUpOpen();
    }

    /// <summary>Diffs the connected members of the private channel once per heartbeat tick and plays
    /// the join sound when someone arrived or the leave sound when someone left.</summary>
    internal static void NoteChannelState()
    {
        // The leave sound plays only when the channel ended with members connected. It does not
        // play when connection state is merely unknown.
        if (!PrivateVoiceChannel.Active || !PrivateVoiceChannel.ConnectedKnown)
        {
            bool endedWhileConnected = !PrivateVoiceChannel.Active && lastConnected.Count > 0;
            lastConnected.Clear();
            expectedBack.Clear();
            // -1 makes the next active tick count as an epoch change, which sets a silent
            // baseline.
            lastEpoch = -1;
            if (endedWhileConnected)
                ChannelLeave();
            return;
        }

        // A new epoch only records the new set as the baseline and plays nothing. Members who were
        // connected before it and are not back yet are remembered in expectedBack, so their return
        // plays no join sound.
        int epoch = PrivateVoiceChannel.Epoch;
        bool epochChanged = epoch != lastEpoch;
        lastEpoch = epoch;
        bool anyJoined = false;
        bool anyLeft = false;
        currentScratch.Clear();
        foreach (int actor in PrivateVoiceChannel.MemberActors())
        {
            // In channel but not connected: not a sound yet.
            if (PrivateVoiceChannel.IsMemberOffline(actor))
                continue;
            currentScratch.Add(actor);
            // Remove runs only for an actor who was not already connected. A true result means the
            // actor was expected back, so no join sound plays.
            if (!lastConnected.Contains(actor) && !expectedBack.Remove(actor))
                anyJoined = true;
        }
        foreach (int actor in lastConnected)
        {
            if (!currentScratch.Contains(actor))
                anyLeft = true;
        }

        // The previously connected members are carried over, then pruned to those still in the
        // channel but not connected now.
        if (epochChanged)
        {
            foreach (int actor in lastConnected)
                expectedBack.Add(actor);
            // Only actors still members of the channel but not connected now are expected back.
            expectedBack.RemoveWhere(
                actor => currentScratch.Contains(actor) || !PrivateVoiceChannel.IsMemberActor(actor));
        }

        // The scratch set is reused every tick to avoid a new set per frame.
        lastConnected.Clear();
        foreach (int actor in currentScratch)
            lastConnected.Add(actor);

        // An epoch change only sets the baseline, whatever joined or left.
        if (epochChanged)
            return;

        // Mixed join-and-leave in one tick: the join sound plays.
        if (anyJoined)
            ChannelJoin();
        else if (anyLeft)
            ChannelLeave();
    }

    /// <summary>Fresh state: nothing remembered, and all sounds held back for a short while.</summary>
    internal static void Reset()
    {
        lastConnected.Clear();
        expectedBack.Clear();
        lastEpoch = -1;
        // Both floors start at the arm time, so neither sound can play before the hold ends.
        armedAt = Time.realtimeSinceStartup + ArmDelaySeconds;
        nextClickAt = armedAt;
        nextPingAt = armedAt;
    }

    /// <summary>A one-shot through the game's menu click, with the action sound's pitch and volume
    /// restored after playing so the game's own clicks stay as they were.</summary>
    private static void Click(float pitch)
    {
        MenuManager menu = MenuManager.instance;
        if (menu == null)
            return;
        Sound action = menu.soundAction;
        if (action == null)
            return;
        if (!Allowed(ref nextClickAt))
            return;
        action.StoreDefault();
        float restorePitch = action.Pitch;
        float restoreVolume = action.Volume;
        // The finally block restores the action sound's pitch and volume even when the invoke
        // throws.
        try
        {
            InvokeEffectClick(menu, pitch);
        }
        finally
        {
            action.Pitch = restorePitch;
            action.Volume = restoreVolume;
        }
    }

    /// <summary>
    /// Calls MenuEffectClick, found once by name among the public overloads with at least five
    /// parameters. Parameters past the fifth get false when boolean, else their default value.
    /// </summary>
    private static void InvokeEffectClick(MenuManager menu, float pitch)
    {
        // The first public overload named MenuEffectClick with five or more parameters is used, in
        // the order GetMethods returns them.
        if (!effectClickResolved)
        {
            effectClickResolved = true;
            foreach (MethodInfo candidate in typeof(MenuManager).GetMethods(BindingFlags.Instance | BindingFlags.Public))
            {
                if (candidate.Name == "MenuEffectClick" && candidate.GetParameters().Length >= 5)
                {
                    effectClick = candidate;
                    break;
                }
            }
            if (effectClick == null)
                Plugin.Logger.LogWarning("MenuManager.MenuEffectClick not found - the channel join/leave clicks are off");
        }

        if (effectClick == null)
            return;
        ParameterInfo[] parameters = effectClick.GetParameters();
        object[] values = new object[parameters.Length];
        // The first five arguments are passed by position: click type, null, the given pitch, full
        // volume and true.
        values[0] = MenuManager.MenuClickEffectType.Action;
        values[1] = null;
        values[2] = pitch;
        values[3] = ClickVolume;
        values[4] = true;
        for (int i = 5; i < parameters.Length; i++)
        {
            // Extra bool parameters get false. Others get their declared default, or null when
            // there is none.
            values[i] = parameters[i].ParameterType == typeof(bool)
                ? (object)false
                : parameters[i].HasDefaultValue ? parameters[i].DefaultValue : null;
        }
        effectClick.Invoke(menu, values);
    }

    /// <summary>The enable toggle, the post-reset hold and the per-channel floor.</summary>
    private static bool Allowed(ref float nextAllowedAt)
    {
        if (!ModConfig.ModSounds.Value)
            return false;
        float now = Time.realtimeSinceStartup;
        if (now < armedAt || now < nextAllowedAt)
            return false;
        // The floor is stamped only when a sound is let through. For example, a play at 10.0 s
        // blocks that channel until 10.4 s.
        nextAllowedAt = now + MinIntervalSeconds;
        return true;
    }

    // Session-scoped diff state for the channel join/leave sounds; never saved.
    private static readonly HashSet<int> lastConnected = new();
    private static readonly HashSet<int> currentScratch = new();

    /// <summary>Members who were connected before an epoch change and have not come back yet; their
    /// return plays no join sound.</summary>
    private static readonly HashSet<int> expectedBack = new();

    /// <summary>The last seen epoch; -1 until the first tick sees an active channel.</summary>
    private static int lastEpoch = -1;
}
