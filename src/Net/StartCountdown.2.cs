namespace SharePermissions.Net;

using System;
using Core;
using Photon.Realtime;
using SharePermissions.Players;
using UnityEngine;

// Host-only countdown that fires the vanilla game start after a delay, without replacing
// vanilla's start logic. Other clients only display the countdown the host announces.
internal static class StartCountdown
{
    /// <summary>
    /// Seconds used when a caller gives no explicit length.
    /// </summary>
    internal const int DefaultSeconds = 5;
    private static float endsAtRealtime;
    /// <summary>
    /// True only on the master client for a countdown it started; display-only countdowns clear it.
    /// </summary>
    private static bool hostOwned;

    /// <summary>
    /// Set on both host and display clients; only the host branch ever starts the game.
    /// </summary>
    internal static bool Active { get; private set; }

    internal static int RemainingSeconds
    {
        get
        {
            if (!Active)
            {
                return 0;
            }

            // Ceil so the display never shows a second less than actually remains.
            return Mathf.Max(0, Mathf.CeilToInt(endsAtRealtime - Time.realtimeSinceStartup));
        }
    }

    /// <summary>
    /// Refused while a countdown already runs or a player is joining, or outside the lobby menu.
    /// </summary>
    internal static bool CanBeginHostAuthoritative => SemiFunc.IsMasterClient()
        && Active is false
        && SemiFunc.RunIsLobbyMenu()
        && (MenuPageLobby.instance == null || MenuPageLobby.instance.joiningPlayer is false);

    internal static void BeginHostAuthoritative(int seconds)
    {
        if (CanBeginHostAuthoritative is false)
        {
            return;
        }

        // Zero or negative means start immediately.
        if (seconds <= 0)
        {
            GameActions.StartGame();
            return;
        }

        hostOwned = true;
        // Realtime, so the deadline is unaffected by time scale.
        endsAtRealtime = Time.realtimeSinceStartup + seconds;
        Active = true;
        // Other clients receive only the length and time it from their own clock.
        CommandSender.Send("StartCountdown", new[] { (object)seconds }, ReceiverGroup.Others);
        AuditEvents.CountdownBegun(seconds);
    }

    // Host-side immediate start: a running host countdown is cancelled first; a countdown
    // the host does not own, or a pending join, blocks the start.
    internal static bool StartNowFromHost()
    {
        if (SemiFunc.IsMasterClient() is false || SemiFunc.RunIsLobbyMenu() is false)
        {
            return false;
        }

        if (MenuPageLobby.instance != null && MenuPageLobby.instance.joiningPlayer)
        {
            return false;
        }

        // Cleared and broadcast before starting, so Tick cannot fire a second start.
        if (Active)
        {
            if (hostOwned is false)
            {
                return false;
            }

            Clear();
            BroadcastClear();
        }

        Plugin.Logger.LogInfo("Run start: the host started at once (Shift)");
        AuditEvents.RunStarted();
        GameActions.StartGame();
        return true;
    }

    internal static void CancelHostAuthoritative()
    {
        if (SemiFunc.IsMasterClient() is false || Active is false)
        {
            return;
        }

        Clear();
        BroadcastClear();
    }

    private static void BroadcastClear()
    {
        CommandSender.Send("CancelCountdown", Array.Empty<object>(), ReceiverGroup.Others);
    }

    internal static void BeginDisplayOnly(int seconds)
    {
        // The host never shows a display-only countdown, so one arriving at the host cannot
        // overwrite its own.
        if (SemiFunc.IsMasterClient() || seconds <= 0)
        {
            return;
        }

        hostOwned = false;
        endsAtRealtime = Time.realtimeSinceStartup + seconds;
        Active = true;
    }

    // Non-host side: drops the displayed countdown when the host cancels it.
    internal static void CancelDisplayOnly()
    {
        // Keeps a cancel message from clearing the host's own countdown.
        if (SemiFunc.IsMasterClient())
        {
            return;
        }

        Clear();
    }

    // UI helper: the host cancels its own countdown directly; anyone else asks the host.
    internal static void RequestCancelFromUi()
    {
        if (SemiFunc.IsMasterClient())
        {
            if (Active is false)
            {
                return;
            }

            AuditEvents.CountdownCancelledByHost();
            CancelHostAuthoritative();
            return;
        }

        // Non-hosts only ask; the host decides whether to cancel.
        CommandSender.Send("CancelCountdownRequest", Array.Empty<object>(), ReceiverGroup.MasterClient);
    }

    internal static void Tick()
    {
        if (Active is false)
        {
            return;
        }

        try
        {
            // Leaving the lobby ends the countdown.
            if (SemiFunc.RunIsLobbyMenu() is false)
            {
                // Runs on every client, host or not, and nothing is broadcast.
                Clear();
                return;
            }

            if (SemiFunc.IsMasterClient() is false)
            {
                return;
            }

            // A host that inherited a display-only countdown, such as after a master switch, lets
            // it run out without firing the start.
            if (hostOwned is false)
            {
                return;
            }

            // Cancel the host countdown while a join is pending instead of racing it.
            if (MenuPageLobby.instance != null && MenuPageLobby.instance.joiningPlayer)
            {
                AuditEvents.CountdownCancelledPlayerJoining();
                CancelHostAuthoritative();
                return;
            }

            if (Time.realtimeSinceStartup >= endsAtRealtime)
            {
                // Cleared first so a throwing StartGame cannot cause a start to repeat on later
                // ticks.
                Clear();
                BroadcastClear();
                AuditEvents.RunStarted();
                GameActions.StartGame();
            }
        }
        catch
        {
            // Defensive: lobby state can be transiently unavailable mid-scene-load.
        }
    }

    /// <summary>
    /// Local reset only; other clients are not told.
    /// </summary>
    internal static void AbortLocal()
    {
        Clear();
    }

    private static void Clear()
    {
        Active = false;
        endsAtRealtime = 0f;
        hostOwned = false;
    }
}
