using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Players;

namespace SharePermissions.UI;

/// <summary>
/// A hotkey that spectates the player named in the newest watch alert on screen, or clears that
/// alert when already spectating them.
/// </summary>
internal static class GriefWatchKey
{
    internal static void Tick()
    {
        KeyCode key = ModConfig.GriefWatchKey.Value;
        // KeyCode.None turns the hotkey off.
        if (key == KeyCode.None) return;
        if (!Input.GetKeyDown(key)) return;

        MenuManager? menu = MenuManager.instance;
        ChatManager? chat = ChatManager.instance;
        // The press is not taken while a key row is binding, text is typed, a menu page is open or
        // chat is active.
        if (SettingsPanelController.AnyKeyRowListening || InvitePrompt.IsTyping()
            || (menu != null && menu.currentMenuPage != null) || (chat != null && chat.chatActive)) return;

        // The newest watch alert still on screen.
        int actor = NotificationOverlay.NewestWatchActor;
        // 0 means no watch alert is on screen, because Photon actor numbers start at 1.
        if (actor == 0) return;

        // Already watching that player: the press dismisses the alert instead.
        if (ModSpectate.Active && ModSpectate.TargetActor == actor)
        {
            NotificationOverlay.ClearWatch(actor);
            return;
        }

        Player? player = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
        // The player has left, so the alert stays and nothing is spectated.
        if (player == null) return;
        MembersPanelController.StartSpectate(player, null);

        // Clear the alert only once the spectate has actually started; a refused press leaves it
        // on screen.
        if (ModSpectate.Active && ModSpectate.TargetActor == actor)
            NotificationOverlay.ClearWatch(actor);
    }
}
