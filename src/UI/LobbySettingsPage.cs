using System;
using MonoMod.Utils;
using Photon.Pun;
using SharePermissions.Core;
using SharePermissions.UI.Kit;
using UnityEngine;

namespace SharePermissions.UI
{
    /// <summary>
    ///     The REPO-menu-style popup for lobby settings.
    ///     <para>Currently one control: <b>max players</b>.</para>
    ///     <para>
    ///         • A slider up to <see cref="GameManager.maxPlayersPhoton" /> (the engine's own ceiling), starting at
    ///         the current limit (<see cref="Photon.Realtime.Room.MaxPlayers" />,
    ///         falling back to <see cref="GameManager.maxPlayers" />).
    ///     </para>
    ///     <para>
    ///         • min = players already in the lobby (can't cap it below that); max =
    ///         <see cref="GameManager.maxPlayersPhoton" />.
    ///     </para>
    ///     <para>
    ///         • CONFIRM ONLY. The slider value is applied on Save through <see cref="GameManager.SetMaxPlayers" />.
    ///     </para>
    ///     <para>
    ///         • Only offered to the host.
    ///     </para>
    /// </summary>
    internal static class LobbySettingsPage
    {
        // ---------------- availability ----------------

        /// <summary>Host + actually in a room + the engine is reachable (GameManager alive on this client).</summary>
        internal static bool Offered => SemiFunc.IsMasterClient() && PhotonNetwork.CurrentRoom != null && GameManager.instance != null;

        // ---------------- open the REPO-menu popup ----------------
        /// <param name="afterClose">Called once after back/save/cancel.</param>
        internal static void Open(Action afterClose = null)
        {
            // Opening is refused while another page open is still pending, and for anyone who is
            // not the host of a live room.
            if (MenuUiHelpers.IsOpenPending || !Offered)
                return;

            Photon.Realtime.Room room = PhotonNetwork.CurrentRoom;
            GameManager gm = GameManager.instance;

            int playersInLobby = room.PlayerCount;
            // At least 1, even if the room reports no players, so the slider never offers a limit
            // of zero.
            int min = Math.Max(1, playersInLobby); // can't cap below the players already in
            // Raised to min so the range never inverts. For example, 5 players with an engine
            // ceiling of 4 gives min 5 and max 5.
            int max = Math.Max(min, gm.maxPlayersPhoton); // engine's own ceiling
            // A room limit of 0 is treated as unset, and the game's own setting is shown instead.
            int now = room.MaxPlayers > 0 ? room.MaxPlayers : gm.maxPlayers;
            int wantMax = now;
            bool done = false;

            KitPopupPage page = MenuUiHelpers.CreatePage(
                Loc.T("Lobby"),
                onClose: () =>
                {
                    // Back, Save and Cancel all share this flag, so afterClose runs once whichever
                    // of them fires first.
                    if (done) return;
                    done = true;
                    // the applying happens on SAVE (below), never as a side effect of an exit.
                    afterClose?.Invoke();
                },
                false);

            page.AddElementToScrollView(sv =>
            {
                KitSlider slider = MenuKit.CreateREPOSlider(Loc.T("Max players"), "", v => wantMax = v, sv, default, min, max, now, "", "");
                slider.labelTMP.fontSize = 14;
                ModStyle.FitRowCaption(slider.labelTMP);
                return slider.rectTransform;
            }, 0f, 2f);

            // This count was captured when the popup opened and is not refreshed while it stays
            // up.
            MenuUiHelpers.AddLabel(page, "<size=75%><color=#6f7d88>" + Loc.T("Players in the lobby now: {0}. The limit can't go below that.", playersInLobby) + "</color></size>");

            MenuUiHelpers.AddScrollViewButton(page, Loc.T("Save"), () =>
            {
                if (done) return;
                // Host status and the room can change while the popup is open, so they are checked
                // again here. An unchanged value skips the call altogether.
                if (Offered && wantMax != now)
                    ApplyMax(wantMax);
                OnBack();
            }, MenuUiHelpers.MakeSafe);
            MenuUiHelpers.AddScrollViewButton(page, Loc.T("Cancel"), () => OnBack(), null);

            MenuUiHelpers.OpenPage(page);
            return;

            // closes the popup and calls afterClose, once.
            void OnBack()
            {
                if (done) return;
                done = true;
                MenuUiHelpers.ClosePage(page, afterClose);
            }
        }


        /// <summary>
        ///     Applies the new max through <see cref="GameManager.SetMaxPlayers" />. A refusal by the game is logged.
        /// </summary>
        private static void ApplyMax(int value)
        {
            try
            {
                GameManager.instance.SetMaxPlayers(value);
                // The room is read with ?. because it may already be gone by the time this line is
                // built.
                Plugin.Logger.LogInfo($"Max players set to {value} (room limit now {PhotonNetwork.CurrentRoom?.MaxPlayers})");
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning($"Max players: the game refused {value}: {e.Message}");
            }
        }
    }
}
