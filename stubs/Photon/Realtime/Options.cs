// Stand-in for Photon Realtime's request parameter types and enums: RoomOptions, EnterRoomParams,
// OpJoinRandomRoomParams, RaiseEventOptions, ReceiverGroup, EventCaching, TypedLobby,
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
    }

    // Only the default lobby is played.
    public class TypedLobby
    {
        public static readonly TypedLobby Default = new TypedLobby();
    }

    public class RoomOptions
    {
        public bool IsVisible = true;
        public bool IsOpen = true;
        public int MaxPlayers;
        public Hashtable CustomRoomProperties;
        public string[] CustomRoomPropertiesForLobby = new string[0];
        public bool PublishUserId;
    }

    public class EnterRoomParams
    {
        public string RoomName;
        public RoomOptions RoomOptions;
        public Hashtable PlayerProperties;
    }

    // Any open, visible room with space fits: no filter is played.
    public class OpJoinRandomRoomParams { }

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
        public string FixedRegion;

        public AppSettings GetCopy() => (AppSettings)MemberwiseClone();
    }

    /// <summary>
    /// Photon's ClientState also has name-server, authentication and game-server states. This
    /// client never uses them and goes from ConnectingToMasterServer straight to
    /// ConnectedToMasterServer.
    /// </summary>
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
