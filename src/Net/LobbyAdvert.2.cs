using System.Collections.Generic;
using Photon.Realtime;
using UnityEngine;

namespace SharePermissions.Net;

/// Reads other hosts' lobby adverts off the room list into two maps: room name -> mod
/// version, and room name -> the host's own label colour. The per-room parsing is
/// LobbyAdvertCore (a parse failure skips the room).
internal static class LobbyAdvert
{
    /// Room name -> mod version of lobbies hosted by another SharePermissions host.
    internal static readonly Dictionary<string, string> Seen = new();

    /// Room name -> the host's chosen label colour, kept only for valid values.
    private static readonly Dictionary<string, Color> NameColorByRoom = new();

    internal static void Capture(List<RoomInfo> rooms)
    {
        // Rebuilt from scratch on each list update, so rooms missing from the latest list lose
        // their entries.
        Seen.Clear();
        NameColorByRoom.Clear();
        if (rooms == null)
            return;
        foreach (RoomInfo room in rooms)
        {
            // Full, closed or removed rooms are dropped even when advertised, so only joinable
            // lobbies count as seen.
            if (room == null || room.RemovedFromList || !room.IsOpen || room.PlayerCount >= room.MaxPlayers
                || string.IsNullOrEmpty(room.Name) || room.CustomProperties == null
                || !room.CustomProperties.TryGetValue("spmod", out object token)
                || !LobbyAdvertCore.TryParseVersion(token, out string version))
                continue;
            Seen[room.Name] = version;
            // A colour is kept only for rooms with a valid version, and is brightened for the dark
            // list row before storing.
            if (room.CustomProperties.TryGetValue("spcol", out object colorToken)
                && LobbyAdvertCore.TryParseColorHex(colorToken, out int hex))
                NameColorByRoom[room.Name] = FromRgb(LobbyAdvertCore.LiftForDarkRow(hex));
        }
    }

    internal static bool IsAdvertised(string roomName)
        => roomName != null && Seen.ContainsKey(roomName);

    /// The host's chosen label colour for a room this session saw, or null.
    internal static Color? ColorOf(string roomName)
        => roomName != null && NameColorByRoom.TryGetValue(roomName, out Color color) ? color : null;

    /// <summary>
    /// Unpacks 0xRRGGBB into 0..1 channels; 0xFF8000 gives (1, 0.502, 0).
    /// </summary>
    private static Color FromRgb(int rgb) => new Color(
        ((rgb >> 16) & 0xFF) / 255f,
        ((rgb >> 8) & 0xFF) / 255f,
        (rgb & 0xFF) / 255f);
}
