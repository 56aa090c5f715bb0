// Stands in for the game's join through Steam (an invite, or "Join game" on a friend): the player
// enters the host's Steam lobby first, then the Photon room that lobby belongs to. Steam decides by
// the lobby's type and switch (SteamMatchmaking stand-in); false when Steam refuses.
using Photon.Pun;
using Steamworks;

public partial class SteamLobbyManager
{
    public bool JoinThroughSteam(ulong lobbyId, string roomName)
    {
        var joined = SteamMatchmaking.JoinLobbyAsync(new SteamId { Value = lobbyId }).Result;
        if (joined == null) return false;
        currentLobby = joined.Value;
        return PhotonNetwork.JoinRoom(roomName);
    }
}
