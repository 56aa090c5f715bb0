using System;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;
using SharePermissions.Net;

namespace SharePermissions.Patches
{
    // The Start button's click while a countdown runs cancels the
    // countdown, provided the clicker is a moderator with run control.
    [HarmonyPatch(typeof(MenuButton), "OnSelect")]
    internal static class StartCancelClickPatch
    {
        [HarmonyPrefix]
        [HarmonyWrapSafe]
        static bool OnSelect_Prefix(MenuButton __instance, bool __runOriginal)
        {
            // The original stays skipped when another prefix has already skipped it.
            if (!__runOriginal)
                return false;
            bool hostStartsNow = ModerationActions.HostStartsNow;
            // With no countdown running and no immediate-start choice, every button behaves as
            // normal.
            if (!StartCountdown.Active && !hostStartsNow)
                return true;
            MenuPageLobby lobby = MenuPageLobby.instance;
            // Only the lobby's Start button is intercepted.
            if (lobby == null || __instance != lobby.startButton)
                return true;
            // The host's immediate-start choice: start now instead of
            // counting down.
            if (hostStartsNow && SemiFunc.IsMultiplayer())
            {
                try
                {
                    // A false result falls through to the cancel check below. A thrown error still
                    // consumes the click.
                    if (StartCountdown.StartNowFromHost())
                        return false;
                }
                catch (Exception ex)
                {
                    Plugin.Logger.LogError($"Immediate start from Start button failed: {ex}");
                    return false;
                }
            }
            if (!StartCountdown.Active)
                return true;
            // Only a moderator with run control may cancel from here.
            if (!ModerationActions.LocalMay(ModeratorCaps.RunControl))
                return true;
            try
            {
                StartCountdown.RequestCancelFromUi();
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Countdown cancel from Start button failed: {ex}");
            }
            // The click is consumed even when the cancel request fails.
            return false;
        }
    }
}
