// Stand-in for Photon Realtime's request parameter types and enums: RoomOptions, EnterRoomParams,
// OpJoinRandomRoomParams, RaiseEventOptions, ReceiverGroup, EventCaching, TypedLobby, LobbyType,
// AuthenticationValues, AppSettings, ClientState, DisconnectCause.
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }

    public enum EventCaching : byte
    {
        DoNotCache = 0,
        AddToRoomCache = 4,
        AddToRoomCacheGlobal = 5,
        RemoveFromRoomCache = 6,
        RemoveFromRoomCacheForActorsLeft = 7,
    }

    public enum LobbyType : byte { Default = 0, SqlLobby = 2, AsyncRandomLobby = 3 }

    public class TypedLobby
    {
        public static readonly TypedLobby Default = new TypedLobby();
        public string Name;
        public LobbyType Type;
        public TypedLobby() { }
        public TypedLobby(string name, LobbyType type) { Name = name; Type = type; }
    }

    public class RoomOptions
    {
        public bool IsVisible = true;
        public bool IsOpen = true;
        public int MaxPlayers;
        public bool CleanupCacheOnLeave = true;
        public Hashtable CustomRoomProperties;
        public string[] CustomRoomPropertiesForLobby = new string[0];
        public bool PublishUserId;
        public int PlayerTtl;
        public int EmptyRoomTtl;
        public bool BroadcastPropsChangeToAll = true;
    }

    public class EnterRoomParams
    {
        public string RoomName;
        public RoomOptions RoomOptions;
        public TypedLobby Lobby;
        public Hashtable PlayerProperties;
        public string[] ExpectedUsers;
    }

    public class OpJoinRandomRoomParams
    {
        public Hashtable ExpectedCustomRoomProperties;
        public int ExpectedMaxPlayers;
        public TypedLobby TypedLobby;
        public string[] ExpectedUsers;
    }

    public class RaiseEventOptions
    {
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();
        public EventCaching CachingOption;
        public byte InterestGroup;
        public int[] TargetActors;
        public ReceiverGroup Receivers;
    }

    public class AuthenticationValues
    {
        public AuthenticationValues() { }
        public AuthenticationValues(string userId) { UserId = userId; }
        public string UserId { get; set; }
    }

    public class AppSettings
    {
        public string AppIdRealtime;
        public string AppIdVoice;
        public string AppVersion;
        public string FixedRegion;
        public bool UseNameServer = true;

        public AppSettings GetCopy() => (AppSettings)MemberwiseClone();
    }

    public enum ClientState
    {
        PeerCreated,
        ConnectingToMasterServer,
        ConnectedToMasterServer,
        JoiningLobby,
        JoinedLobby,
        Joining,
        Joined,
        Leaving,
        Disconnecting,
        Disconnected,
    }

    public enum DisconnectCause
    {
        None,
        ExceptionOnConnect,
        DisconnectByServerLogic,
        DisconnectByClientLogic,
    }
}
