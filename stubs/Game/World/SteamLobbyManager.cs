// Stands in for the game's SteamLobbyManager (the mod reaches it by reflection: instance,
// currentLobby, UnlockLobby(bool), LockLobby()). The host's game makes a Steam lobby for its Photon
// room and names it in the room's properties; a joining player joins that Steam lobby; leaving the
// room leaves it. A started run locks the lobby (not joinable), the lobby menu unlocks it.
using System.Threading.Tasks;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using Steamworks.Data;

public partial class SteamLobbyManager : MonoBehaviourPunCallbacks
{
    public static SteamLobbyManager instance;

    const string LobbyProperty = "steamLobby";

    public Lobby currentLobby;
    Task<Lobby?> creating;
    Task<Lobby?> joining;

    void Awake() { instance = this; }

    public override void OnJoinedRoom()
    {
        if (!SteamClient.IsValid) return;
        if (PhotonNetwork.IsMasterClient) creating = SteamMatchmaking.CreateLobbyAsync(GameManager.instance.maxPlayers);
        else if (PhotonNetwork.CurrentRoom.CustomProperties[LobbyProperty] is string id && ulong.TryParse(id, out ulong lobbyId))
            joining = SteamMatchmaking.JoinLobbyAsync(new SteamId { Value = lobbyId });
    }

    public override void OnLeftRoom()
    {
        if (currentLobby.Id.Value != 0) currentLobby.Leave();
        currentLobby = default;
    }

    void Update()
    {
        if (creating != null && creating.IsCompleted)
        {
            var made = creating.Result;
            creating = null;
            if (made == null || !PhotonNetwork.InRoom) return;
            currentLobby = made.Value;
            currentLobby.SetData("name", PhotonNetwork.CurrentRoom.Name);
            if (GameManager.instance.lobbyType == GameManager.LobbyTypes.Private) currentLobby.SetPrivate();
            else if (GameManager.instance.lobbyType == GameManager.LobbyTypes.FriendsOnly) currentLobby.SetFriendsOnly();
            else currentLobby.SetPublic();
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [LobbyProperty] = currentLobby.Id.Value.ToString() });
        }
        if (joining != null && joining.IsCompleted)
        {
            var joined = joining.Result;
            joining = null;
            if (joined != null) currentLobby = joined.Value;
        }
    }

    /// <summary>Lets players join again (open: the lobby is listed as public again).</summary>
    public void UnlockLobby(bool open)
    {
        if (currentLobby.Id.Value == 0) return;
        currentLobby.SetJoinable(true);
        if (open) currentLobby.SetPublic();
    }

    /// <summary>No one can join the Steam lobby (the run has started).</summary>
    public void LockLobby()
    {
        if (currentLobby.Id.Value == 0) return;
        currentLobby.SetJoinable(false);
    }
}
