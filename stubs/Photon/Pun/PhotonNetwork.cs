// Stand-in for Photon PUN's PhotonNetwork: the game's one network client (NetworkingClient, a
// LoadBalancingClient on the host's relay — see Realtime/LoadBalancingClient.cs for the host's door,
// StandInRelay.Attach), the room shortcuts, RaiseEvent, room and lobby calls, networked objects
// (view ids, InstantiateRoomObject, the destroy and ownership events), RPCs and scene sync
// (AutomaticallySyncScene: the master's LoadLevel sets the room's "curScn", the others follow). A PhotonHandler object, made on
// first use, services the client from Unity's frame loop.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Photon.Pun
{
    /// <summary>
    /// This is a plain object built in code, whereas PUN's ServerSettings is a ScriptableObject
    /// asset loaded from Resources.
    /// </summary>
    public class ServerSettings
    {
        public AppSettings AppSettings = new AppSettings();
        public List<string> RpcList = new List<string>();
    }

    public static partial class PhotonNetwork
    {
        public const int MAX_VIEW_IDS = 1000;
        internal const string CurrentSceneProperty = "curScn";

        public static readonly LoadBalancingClient NetworkingClient = new LoadBalancingClient();
        public static ServerSettings PhotonServerSettings { get; } = new ServerSettings();
        public static IPunPrefabPool PrefabPool { get; set; } = new DefaultPool();
        /// <summary>
        /// This is a fixed internal constant here, whereas PUN's SerializationRate is a public
        /// property the game can set (default 10).
        /// </summary>
        internal const int SerializationRate = 10;
        public static bool AutomaticallySyncScene { get; set; }
        public static bool IsMessageQueueRunning { get; set; } = true;

        static PhotonNetwork()
        {
            NetworkingClient.EventReceived += OnEvent;
            NetworkingClient.AddCallbackTarget(new RoomWatcher());
            PhotonHandler.Ensure();
        }

        public static bool IsConnected => NetworkingClient.IsConnected;
        public static bool IsConnectedAndReady => NetworkingClient.IsConnectedAndReady;
        public static bool InLobby => NetworkingClient.InLobby;
        public static bool InRoom => NetworkingClient.InRoom;
        public static Room CurrentRoom => NetworkingClient.CurrentRoom;
        public static Player LocalPlayer => NetworkingClient.LocalPlayer;
        public static string CloudRegion => NetworkingClient.CloudRegion;
        public static bool IsMasterClient => InRoom && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;
        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);
        public static Player[] PlayerList => CurrentRoom?.Sorted ?? new Player[0];
        public static Player[] PlayerListOthers => CurrentRoom?.Sorted.Where(p => !p.IsLocal).ToArray() ?? new Player[0];

        public static string NickName
        {
            get => NetworkingClient.NickName;
            set => NetworkingClient.NickName = value;
        }

        public static AuthenticationValues AuthValues
        {
            get => NetworkingClient.AuthValues;
            set => NetworkingClient.AuthValues = value;
        }

        public static bool ConnectUsingSettings() => NetworkingClient.ConnectUsingSettings(PhotonServerSettings.AppSettings);
        public static void Disconnect() => NetworkingClient.Disconnect();
        public static bool JoinLobby() => NetworkingClient.OpJoinLobby(TypedLobby.Default);
        // Only the default lobby is played, so typedLobby changes nothing.
        public static bool CreateRoom(string roomName, RoomOptions roomOptions = null, TypedLobby typedLobby = null) =>
            NetworkingClient.OpCreateRoom(new EnterRoomParams { RoomName = roomName, RoomOptions = roomOptions });

        public static bool JoinRoom(string roomName) => NetworkingClient.OpJoinRoom(new EnterRoomParams { RoomName = roomName });

        public static bool LeaveRoom(bool becomeInactive = true) => NetworkingClient.OpLeaveRoom(becomeInactive);

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom)
            {
                Debug.LogWarning($"RaiseEvent({eventCode}) failed: not in a room");
                return false;
            }
            return NetworkingClient.OpRaiseEvent(eventCode, eventContent, raiseEventOptions, sendOptions);
        }

        internal static bool RaiseEventInternal(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions) =>
            NetworkingClient.OpRaiseEvent(eventCode, eventContent, raiseEventOptions, sendOptions);

        public static void AddCallbackTarget(object target) => NetworkingClient.AddCallbackTarget(target);
        public static void RemoveCallbackTarget(object target) => NetworkingClient.RemoveCallbackTarget(target);

        // ---- scene sync ----

        public static void LoadLevel(string levelName)
        {
            if (AutomaticallySyncScene && IsMasterClient)
                CurrentRoom.SetCustomProperties(new Hashtable { [CurrentSceneProperty] = levelName });
            IsMessageQueueRunning = false;
            var load = SceneManager.LoadSceneAsync(levelName);
            if (load.isDone) IsMessageQueueRunning = true;
            else load.completed += _ => IsMessageQueueRunning = true;
        }

        static void FollowScene(object scene)
        {
            if (!AutomaticallySyncScene || IsMasterClient || !(scene is string name) || name.Length == 0) return;
            if (SceneManager.GetActiveScene().name == name) return;
            LoadLevel(name);
        }

        // The room's side of PUN: scene sync and the cleanup on leaving.
        sealed class RoomWatcher : IMatchmakingCallbacks, IInRoomCallbacks
        {
            public void OnJoinedRoom() => FollowScene(CurrentRoom?.CustomProperties[CurrentSceneProperty]);
            public void OnLeftRoom() => LeftRoomCleanup();
            public void OnCreatedRoom() { }
            public void OnCreateRoomFailed(short returnCode, string message) { }
            public void OnJoinRoomFailed(short returnCode, string message) { }
            public void OnJoinRandomFailed(short returnCode, string message) { }
            public void OnRoomPropertiesUpdate(Hashtable changed)
            {
                if (changed.ContainsKey(CurrentSceneProperty)) FollowScene(changed[CurrentSceneProperty]);
            }
            public void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
            public void OnMasterClientSwitched(Player newMasterClient) { }
            public void OnPlayerEnteredRoom(Player newPlayer) { }
            public void OnPlayerLeftRoom(Player otherPlayer) { }
        }
    }
}
