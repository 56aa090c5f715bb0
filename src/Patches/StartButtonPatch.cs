/*
 * Intercepts the lobby Start button so that starting a run goes through moderation rules.
 * Returning false skips the game's own start. The checks run in order: single-player and auto-join
 * pass through unchanged. A running countdown can be cancelled. A non-host with run control has
 * the start handed to the host. Otherwise the host starts directly when no countdown is set,
 * starts immediately when asked to, or begins a countdown.
 */
using HarmonyLib;
using System;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.Net;
using SharePermissions.UI;

namespace SharePermissions.Patches
{
    [HarmonyPatch(typeof(MenuPageLobby), "ButtonStart")]
    internal static class StartButtonPatch
    {
        [HarmonyPrefix]
        [HarmonyWrapSafe]
        static bool ButtonStart_Prefix()
        {
            if (!SemiFunc.IsMultiplayer())
                return true;
            if (MenuPageLobby.instance != null && MenuPageLobby.instance.joiningPlayer)
                return true;   // vanilla auto-join path

            // A countdown is running: a moderator with run control clicking
            // Start cancels it.
            if (StartCountdown.Active)
            {
                // A failed cancel is only logged. The click is still swallowed below.
                try
                {
                    if (ModerationActions.LocalMay(ModeratorCaps.RunControl))
                        StartCountdown.RequestCancelFromUi();
                }
                catch (Exception ex)
                {
                    Plugin.Logger.LogError($"Countdown cancel from Start button failed: {ex}");
                }
                return false;   // original would start again
            }

            if (!SemiFunc.IsMasterClient())
            {
                // Non-host starter: delegate the start to the host.
                try
                {
                    // Without run control the click does nothing, since the game's start is always
                    // skipped on a non-host.
                    if (ModerationActions.LocalMay(ModeratorCaps.RunControl))
                        ModerationActions.StartGame();
                }
                catch (Exception ex)
                {
                    Plugin.Logger.LogError($"Moderator start request failed: {ex}");
                }
                return false;
            }
            // A countdown of zero or fewer seconds means the game's own start runs at once, after
            // the run is recorded as starting.
            if (LobbyRules.StartCountdownSeconds <= 0)
            {
                LobbyAccess.NoteRunStarting();
                return true;   // nothing to delay
            }
            bool startImmediate;
            if (ModerationActions.HostStartsNow)
            {
                try
                {
                    // The game's own start runs only when StartNowFromHost returns false. A true
                    // return skips it.
                    startImmediate = !StartCountdown.StartNowFromHost();
                }
                catch (Exception ex)
                {
                    Plugin.Logger.LogError($"Immediate start failed: {ex}");
                    // If the immediate start throws, the game's start is skipped.
                    startImmediate = false;
                }
            }
            else
            {
                // The countdown takes over the start, so the original is skipped here.
                StartCountdown.BeginHostAuthoritative(LobbyRules.StartCountdownSeconds);
                return false;
            }
            return startImmediate;
        }
    }
}
