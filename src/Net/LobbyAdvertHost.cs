/*
 * Writes or withdraws this mod's advertisement on the current Photon room when this client is
 * master. Apply reads the advertise setting, adjusts the lobby-listed property names through
 * LobbyAdvertCore, then sets or clears the version and colour properties; calling it again follows
 * the setting live.
 */
namespace SharePermissions.Net
{
    using System;
    using Core;
    using ExitGames.Client.Photon;
    using Photon.Pun;
    using Photon.Realtime;
    using Players;
    using UI;
    using UnityEngine;
    /// <summary>
    /// The writer side of <see cref="LobbyAdvert"/>: puts this mod's version and the configured
    /// name colour on the current room as properties listed in the lobby, or takes them off.
    /// </summary>
    internal static class LobbyAdvertHost
    {
        /// <summary>The advert's colour value: the setting's hex, or <see cref="LobbyAdvertCore.DefaultColorHex"/>
        /// when the saved one does not parse.
        /// </summary>
        internal static string ConfiguredColorHex()
            => NameColors.TryParseHex(LobbyRules.ServerListNameColor, out UnityEngine.Color rgb)
                ? NameColors.ToHex(rgb)
                : LobbyAdvertCore.DefaultColorHex;
        /// <summary>
        /// Applies the advertise setting to the current room, live: both advert keys are listed in
        /// the lobby and written, or unlisted and cleared.
        /// </summary>
        internal static void Apply()
        {
            try
            {
                // Only the master client writes room properties here.
                if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
                Room room = PhotonNetwork.CurrentRoom;
                if (room == null || room.CustomProperties == null) return;
                // Only rooms that carry the game's own server name are advertised.
                if (!room.CustomProperties.ContainsKey("server_name")) return;

                bool advertise = LobbyRules.AdvertiseInServerList;
                string[] listed = room.PropertiesListedInLobby ?? Array.Empty<string>();
                if (advertise)
                {
                    // Listed before the values are written.
                    string[] next = LobbyAdvertCore.WithAdvertKeys(listed);
                    // The listed names are rewritten only when a key was actually added, detected
                    // by the reference LobbyAdvertCore returns.
                    if (!ReferenceEquals(next, listed)) room.SetPropertiesListedInLobby(next);

                    string color = ConfiguredColorHex();
                    room.SetCustomProperties(new Hashtable
                    {
                        [LobbyAdvertCore.Key] = "2.51.1",
                        [LobbyAdvertCore.ColorKey] = color
                    });
                    Plugin.Logger.LogInfo(
                        "Advertising this lobby to server-list browsers (spmod=2.51.1, " +
                        $"spcol={color}, applied live)");
                }
                else
                {
                    string[] next = LobbyAdvertCore.WithoutAdvertKeys(listed);
                    if (!ReferenceEquals(next, listed)) room.SetPropertiesListedInLobby(next);

                    // Setting both keys to null removes them from the room's properties in Photon.
                    room.SetCustomProperties(new Hashtable
                    {
                        [LobbyAdvertCore.Key] = null,
                        [LobbyAdvertCore.ColorKey] = null
                    });
                    Plugin.Logger.LogInfo(
                        "Stopped advertising this lobby to server-list browsers (applied live)");
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown.
                Plugin.Logger.LogWarning($"Server-list mark could not be applied to the current lobby: {ex.Message}");
            }
        }
    }
}
