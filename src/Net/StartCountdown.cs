using Photon.Realtime;
using UnityEngine;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;

namespace SharePermissions.Net;

// Lobby countdown before the run starts. The host owns the timer; the others only show it
// and may ask the host to cancel.
internal static class StartCountdown
{
    internal const int DefaultSeconds = 5;

    internal static bool Active { get; private set; }

    // 0 while no countdown runs.
    internal static int RemainingSeconds
    {
        get
        {
            // Rounded up: with 4.2 s left it shows 5. It stays at 0 once the end has passed, until
            // the timer is cleared.
            return Active
                ? Mathf.Max(0, Mathf.CeilToInt(endsAtRealtime - Time.realtimeSinceStartup))
                : 0;
        }
    }

    /// <summary>
    /// realtimeSinceStartup ignores time scale, so a paused or slowed game does not stretch the
    /// countdown.
    /// </summary>
    private static float endsAtRealtime;
    private static bool hostOwned;

    /// <summary>
    /// True for the host in the lobby while no countdown runs and no player is joining.
    /// </summary>
    internal static bool CanBeginHostAuthoritative =>
        SemiFunc.IsMasterClient()
        && !Active
        && SemiFunc.RunIsLobbyMenu()
        && (MenuPageLobby.instance == null || !MenuPageLobby.instance.joiningPlayer);

    /// <summary>Host: starts the countdown and broadcasts it to the others; zero or fewer
    /// seconds start the run at once.</summary>
    internal static void BeginHostAuthoritative(int seconds)
    {
        if (!CanBeginHostAuthoritative)
            return;
        
        if (seconds <= 0)
        {
            GameActions.StartGame();
            return;
        }

        // Marks the timer as this host's own. Only a host-owned timer may start the run.
        hostOwned = true;
        endsAtRealtime = Time.realtimeSinceStartup + seconds;
        Active = true;
        // Others receive only the length and start their own display on receipt. The host's timer
        // alone starts the run.
        CommandSender.Send("StartCountdown", new object[] { seconds }, ReceiverGroup.Others);
        AuditEvents.CountdownBegun(seconds);
    }

    /// <summary>Host: cancels a running countdown and starts the run immediately.
    /// False where that is not allowed.</summary>
    internal static bool StartNowFromHost()
    {
        if (!SemiFunc.IsMasterClient() || !SemiFunc.RunIsLobbyMenu())
            return false;
        
        if (MenuPageLobby.instance != null && MenuPageLobby.instance.joiningPlayer)
            return false;

        if (Active)
        {
            if (!hostOwned)
                // A display-only timer is not the host's own.
                return false;
            
            // Cleared before starting, so Tick cannot start the run a second time.
            Clear();
            BroadcastClear();
        }

        Plugin.Logger.LogInfo("Run start: the host started at once (Shift)");
        AuditEvents.RunStarted();
        GameActions.StartGame();
        return true;
    }

    /// <summary>Host: cancels the countdown and tells the others.</summary>
    internal static void CancelHostAuthoritative()
    {
        if (!SemiFunc.IsMasterClient() || !Active)
            return;

        Clear();
        BroadcastClear();
    }

    private static void BroadcastClear()
    {
        CommandSender.Send("CancelCountdown", System.Array.Empty<object>(), ReceiverGroup.Others);
    }

    /// <summary>Non-host: shows the host's countdown — visual only: the host's timer
    /// stays authoritative.</summary>
    internal static void BeginDisplayOnly(int seconds)
    {
        // The host ignores display requests. A length of zero or less shows nothing.
        if (SemiFunc.IsMasterClient() || seconds <= 0)
            return;

        hostOwned = false;
        endsAtRealtime = Time.realtimeSinceStartup + seconds;
        Active = true;
    }

    /// <summary>Non-host: stops showing the countdown.</summary>
    internal static void CancelDisplayOnly()
    {
        if (SemiFunc.IsMasterClient())
            return;

        Clear();
    }

    /// <summary>Cancel from the UI: the host cancels directly, the others ask the host.</summary>
    internal static void RequestCancelFromUi()
    {
        if (SemiFunc.IsMasterClient())
        {
            if (!Active)
                return;
            
            AuditEvents.CountdownCancelledByHost();
            CancelHostAuthoritative();
        }
        else
        {
            // A non-host only asks. The host decides whether to cancel.
            CommandSender.Send("CancelCountdownRequest", System.Array.Empty<object>(), ReceiverGroup.MasterClient);
        }
    }

    internal static void Tick()
    {
        if (!Active)
            return;

        try
        {
            // Leaving the lobby clears any timer, whether host-owned or display-only.
            if (!SemiFunc.RunIsLobbyMenu())
            {
                Clear();
                return;
            }

            // A display-only timer never starts the run. It stays at 0 until a cancel arrives or
            // the lobby is left.
            if (!SemiFunc.IsMasterClient() || !hostOwned)
                return;

            // A player joining the lobby cancels the countdown.
            if (MenuPageLobby.instance != null && MenuPageLobby.instance.joiningPlayer)
            {
                AuditEvents.CountdownCancelledPlayerJoining();
                CancelHostAuthoritative();
                return;
            }

            if (Time.realtimeSinceStartup >= endsAtRealtime)
            {
                // Cleared and announced before starting, so the start happens once.
                Clear();
                BroadcastClear();
                AuditEvents.RunStarted();
                GameActions.StartGame();
            }
        }
        catch
        {
        }
    }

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
