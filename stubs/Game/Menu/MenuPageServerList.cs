// Stand-in for the game's MenuPageServerList (Assembly-CSharp): the public rooms of the Photon
// lobby, a row (MenuElementServer) per room, a search over the names, Create New (a pop-up asks
// the server's name, then the room is made through Photon) and a click on a row to join that room.
// The page joins the Photon lobby when it opens (again when it is in it: a join brings the whole
// list); Photon calls OnRoomListUpdate with every change, and the rows are made on the next frame
// from the lists as they stand then.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;

public partial class MenuPageServerList : MonoBehaviourPunCallbacks
{
    public class ServerListRoom
    {
        public string roomName = "";
        public int playerCount;
        public int maxPlayers;
    }

    const int MaxPlayers = 6;
    static readonly Color PopUpColor = new Color(1f, 0.55f, 0f, 1f);

    public MenuPage menuPage;
    public List<ServerListRoom> roomList = new List<ServerListRoom>();
    public List<ServerListRoom> roomListSearched = new List<ServerListRoom>();
    public bool searchActive;
    public string searchString = "";
    public Transform serverElementParent;
    public GameObject serverElementTemplate;

    bool rowsDirty;

    void Awake()
    {
        menuPage = GetComponent<MenuPage>();
        MenuPrefabs.On(this, "Menu Button - Create New", ButtonCreateNew);
        MenuPrefabs.On(this, "Menu Button - Search", ButtonSearch);
        MenuPrefabs.On(this, "Menu Button - Back", menuPage.PageBack);
    }

    void Start()
    {
        if (!PhotonNetwork.IsConnected) PhotonNetwork.ConnectUsingSettings();
        else if (PhotonNetwork.IsConnectedAndReady && !PhotonNetwork.InRoom) PhotonNetwork.JoinLobby();
    }

    // The rows are made again from the lists after a change.
    void Update()
    {
        if (rowsDirty)
        {
            rowsDirty = false;
            for (int i = serverElementParent.childCount - 1; i >= 0; i--)
                DestroyImmediate(serverElementParent.GetChild(i).gameObject);
            foreach (var room in searchActive ? roomListSearched : roomList)
                CreateServerElement(room);
        }
        MenuPrefabs.EscapeBack(menuPage);
    }

    public override void OnConnectedToMaster()
    {
        if (!PhotonNetwork.InLobby && !PhotonNetwork.InRoom) PhotonNetwork.JoinLobby();
    }

    // A change of the lobby's rooms: new and changed rooms are taken in, removed ones dropped.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnRoomListUpdate(List<RoomInfo> _roomList) => TakeRooms(_roomList);

    void TakeRooms(List<RoomInfo> _roomList)
    {
        foreach (var info in _roomList)
        {
            roomList.RemoveAll(r => r.roomName == info.Name);
            if (info.RemovedFromList || !info.IsOpen || !info.IsVisible) continue;
            roomList.Add(new ServerListRoom { roomName = info.Name, playerCount = info.PlayerCount, maxPlayers = info.MaxPlayers });
        }
        SetPageLogic();
    }

    // The rooms to show: every room, or those whose name holds the search; the rows follow.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void SetPageLogic() => FilterRooms();

    void FilterRooms()
    {
        roomListSearched = roomList.Where(r => r.roomName.IndexOf(searchString, System.StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        rowsDirty = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void CreateServerElement(ServerListRoom _room) => AddRow(_room);

    void AddRow(ServerListRoom _room)
    {
        var row = Instantiate(serverElementTemplate, serverElementParent);
        row.name = "Server Element - " + _room.roomName;
        row.transform.localPosition = new Vector3(0f, -34f * (serverElementParent.childCount - 1), 0f);
        var element = row.GetComponent<MenuElementServer>();
        element.roomName = _room.roomName;
        element.textName.text = _room.roomName;
        element.textPlayers.text = _room.playerCount + "/" + _room.maxPlayers;
        string name = _room.roomName;
        row.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(() => PhotonNetwork.JoinRoom(name));
        row.SetActive(true);
    }

    // Asks the new server's name, then makes the room.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void ButtonCreateNew() => AskServerName();

    void AskServerName() => MenuManager.instance.PagePopUpTextInput("Server name", PopUpColor, "", CreateRoom);

    void ButtonSearch()
    {
        MenuManager.instance.PagePopUpTextInput("Search", PopUpColor, searchString, text =>
        {
            searchString = (text ?? "").Trim();
            searchActive = searchString.Length > 0;
            SetPageLogic();
        });
    }

    void CreateRoom(string serverName)
    {
        serverName = (serverName ?? "").Trim();
        if (serverName.Length == 0) return;
        // The server's name also travels as a room property listed in the lobby ("server_name").
        PhotonNetwork.CreateRoom(serverName,
            new RoomOptions { MaxPlayers = MaxPlayers, IsOpen = true, IsVisible = true,
                CustomRoomProperties = new ExitGames.Client.Photon.Hashtable { ["server_name"] = serverName },
                CustomRoomPropertiesForLobby = new[] { "server_name" } }, TypedLobby.Default);
    }
}
