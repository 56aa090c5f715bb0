using System;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.Net
{
    // Host-only: marks the current lobby for server-list browsers, or removes the mark.
    internal static class LobbyAdvertHost
    {
        // The server-list tag color from the configured knob; an unparseable value falls
        // back to the mod's default blue.
        internal static string ConfiguredColorHex()
        {
            return NameColors.TryParseHex(ModConfig.ServerListNameColor.Value, out var color)
                ? NameColors.ToHex(color)
                : LobbyAdvertCore.DefaultColorHex;
        }

        // Toggle/config change while inside a room: either start advertising (list the keys
        // and set their values) or stop (unlist the keys and clear their values).
        internal static void Apply()
        {
            try
            {
                // Only the master client may change lobby-listed properties.
                if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
                var room = PhotonNetwork.CurrentRoom;
                if (room?.CustomProperties == null) return;

                // Wait for the game's own payload before marking the room.
                if (!room.CustomProperties.ContainsKey("server_name")) return;

                // A room with no listed set yet is treated as empty.
                var current = room.PropertiesListedInLobby ?? Array.Empty<string>();
                if (ModConfig.AdvertiseInServerList.Value)
                {
                    var listed = LobbyAdvertCore.WithAdvertKeys(current);
                    // The listed set is rewritten only when a key was actually added or removed.
                    if (!ReferenceEquals(listed, current))
                        room.SetPropertiesListedInLobby(listed);

                    var colorHex = ConfiguredColorHex();
                    room.SetCustomProperties(new Hashtable
                    {
                        [LobbyAdvertCore.Key] = "2.36.1",
                        [LobbyAdvertCore.ColorKey] = colorHex,
                    });

                    Plugin.Logger.LogInfo("Advertising this lobby to server-list browsers (spmod=2.36.1"
                        + ", spcol=" + colorHex + ", applied live)");
                }
                else
                {
                    var listed = LobbyAdvertCore.WithoutAdvertKeys(current);
                    if (!ReferenceEquals(listed, current))
                        room.SetPropertiesListedInLobby(listed);

                    // Null values delete the properties, so browsers stop seeing stale version and
                    // colour values.
                    room.SetCustomProperties(new Hashtable { [LobbyAdvertCore.Key] = null, [LobbyAdvertCore.ColorKey] = null });
                    Plugin.Logger.LogInfo("Stopped advertising this lobby to server-list browsers (applied live)");
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("Server-list mark could not be applied to the current lobby: " + e.Message);
            }
        }
    }
}
