using System.Collections.Generic;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI.Kit;
using TMPro;
using UnityEngine;

namespace SharePermissions.UI;

/// <summary>
/// Heads for ESC-menu rows that are identified by a Steam id and do not move
/// while they are visible. This is <see cref="EscRowHeads"/> keyed to a slot
/// instead of a Photon actor. A player in the room shows their live head. A
/// player who is not in the room shows the look remembered for them. All
/// heads are dropped when the setting is off.
/// </summary>
internal sealed class SteamRowHeads
{
    /// <summary>Seconds between re-reads of who is in the room.</summary>
    private const float RoomRereadSeconds = 1f;

    private readonly EscRowHeads.State[] states;
    /// <summary>Steam id pinned to each slot, or null.</summary>
    private readonly string[] ids;

    /// <summary>The avatar read for each slot while its player is in the
    /// room.</summary>
    private readonly PlayerAvatar[] avatars;

    /// <summary>Per slot: the identity, toggle and colour strings the
    /// remembered look was last drawn from, so it is rebuilt only when one of
    /// them changes.</summary>
    private readonly string[] drawnKey;
    private readonly HeadLook[] drawnLook;
    private readonly Color[] drawnTop;
    private readonly Color[] drawnBottom;

    /// <summary>The players in the room by Steam id, as last read.</summary>
    private Dictionary<string, Player> room =
        new Dictionary<string, Player>(System.StringComparer.Ordinal);
    private float roomReadAt = float.NegativeInfinity;

    internal SteamRowHeads(int count, string name)
    {
        states = new EscRowHeads.State[count];
        for (int i = 0; i < count; i++)
            states[i] = new EscRowHeads.State(0.16f, 18f, 10f, name);
        ids = new string[count];
        avatars = new PlayerAvatar[count];
        drawnKey = new string[count];
        drawnLook = new HeadLook[count];
        drawnTop = new Color[count];
        drawnBottom = new Color[count];
    }

    /// <summary>
    /// True when the rows carry heads. Read freshly rather than cached, so a
    /// change to the setting applies at once.
    /// </summary>
    internal static bool On => ModConfig.ShowEscMenuHeads.Value;

    /// <summary>Pin a row to a Steam id; null or empty clears the pin. A
    /// changed id restarts the probing.</summary>
    internal void Assign(int slot, string steamId)
    {
        if (slot < 0 || slot >= ids.Length) return;
        // Clearing a pin drops the head and the avatar, so the row shows no stale player.
        if (string.IsNullOrEmpty(steamId)) { ids[slot] = null; avatars[slot] = null;
            EscRowHeads.Drop(states[slot]); }
        else { if (ids[slot] != steamId) EscRowHeads.Recheck(states[slot]);
            ids[slot] = steamId; }
    }

    /// <summary>
    /// The name shift still to be applied to a slot's label, or 0 when it is
    /// already applied to that label or the heads are off.
    /// </summary>
    internal float PendingShift(int slot, TMP_Text label)
    {
        // shifted is compared by reference. A rebuilt label object is a different label and gets
        // the shift again, and out-of-range slots get 0.
        if (!On || slot < 0 || slot >= states.Length
            || states[slot].shifted == label) return 0f;
        return states[slot].nameShift;
    }

    internal void Tick(KitButton[] rows)
    {
        // While the setting is off, every tick drops all heads. Pins are kept, so heads return
        // once it is back on.
        if (!On) { DropAll(); return; }
        // The room is re-read at most once a second. roomReadAt starts at negative infinity, so
        // the first tick always reads.
        if (Time.unscaledTime - roomReadAt >= RoomRereadSeconds)
        {
            room = KnownNames.InRoom();
            roomReadAt = Time.unscaledTime;
        }
        // Bounded by both arrays. Rows beyond the slot count, and slots beyond the rows, are
        // ignored.
        for (int i = 0; i < states.Length && i < rows.Length; i++)
        {
            string id = ids[i];
            var label = rows[i] != null ? rows[i].labelTMP : null;
            // Unpinned or label-less rows are skipped without dropping their state.
            if (id == null || label == null) continue;
            var state = states[i];
            if (EscRowHeads.Due(state))
            {
                // A player in the room gets their live head. Anyone else gets the remembered look.
                if (room.TryGetValue(id, out var p) && p != null)
                {
                    MembersPanelController.ReadHead(p.ActorNumber, out var avatar,
                        out var look, out var snapTop, out var snapBottom);
                    avatars[i] = avatar;
                    EscRowHeads.Show(state, label, look, snapTop, snapBottom);
                }
                else
                {
                    avatars[i] = null;
                    Remembered(i, id);
                    EscRowHeads.Show(state, label, drawnLook[i],
                        drawnTop[i], drawnBottom[i]);
                }
            }
            // Every frame, so the label follows the head it belongs to.
            var head = avatars[i];
            // Unity's overloaded == treats a destroyed avatar as null, so this passes a true null
            // instead of a destroyed object.
            EscRowHeads.Follow(state, label, head != null ? head : null);
        }
    }

    internal void DropAll()
    {
        for (int i = 0; i < states.Length; i++)
        {
            EscRowHeads.Drop(states[i]);
            // Pins in ids survive DropAll, so the same slots reappear when heads come back.
            avatars[i] = null;
        }
    }

    /// <summary>
    /// The look remembered for a player who is not in the room, or the stock
    /// pair for someone never seen with the mod. It is rebuilt only when
    /// something about the slot changed.
    /// </summary>
    private void Remembered(int i, string steamId)
    {
        bool lobby = ModConfig.ShowLobbyHeads.Value;
        RecentPlayer r = RecentPlayers.Find(steamId);
        // Someone never recorded yields empty strings, which lead to the stock look and neutral
        // colours.
        string look = r?.Look ?? "";
        string top = r?.TopHex ?? "", bottom = r?.BottomHex ?? "";
        // The lobby setting is part of the key, so toggling it rebuilds the look even when the
        // stored strings are unchanged.
        string key = steamId + "\n" + look + "\n" + top + "\n" + bottom + "\n" + lobby;
        if (key == drawnKey[i]) return;
        drawnKey[i] = key;
        // With lobby heads off, the stock look is used whatever was remembered.
        drawnLook[i] = lobby ? RecentText.DrawnLook(look, steamId) : HeadLook.Stock;
        // A missing or unparsable colour falls back to the neutral pair.
        drawnTop[i] = RecentText.ParseHex(top) ?? EscRowHeads.Neutral;
        drawnBottom[i] = RecentText.ParseHex(bottom) ?? EscRowHeads.NeutralJaw;
    }
}
