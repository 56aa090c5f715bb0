// Stand-in for Photon Realtime's protocol constants (EventCode, ParameterCode, GamePropertyKey,
// ActorProperties, OperationCode, ErrorCode) — the same numbers the relay in stubs/Host speaks.
namespace Photon.Realtime
{
    public static class EventCode
    {
        public const byte GameList = 230;
        public const byte GameListUpdate = 229;
        public const byte PropertiesChanged = 253;
        public const byte Leave = 254;
        public const byte Join = 255;
    }

    public static class ParameterCode
    {
        public const byte RoomName = 255;
        public const byte ActorNr = 254;
        public const byte TargetActorNr = 253;
        public const byte ActorList = 252;
        public const byte Properties = 251;
        public const byte Broadcast = 250;
        public const byte PlayerProperties = 249;
        public const byte GameProperties = 248;
        public const byte Cache = 247;
        public const byte ReceiverGroup = 246;
        public const byte CustomEventContent = 245;
        public const byte Data = 245;
        public const byte Code = 244;
        public const byte Group = 240;
        public const byte PublishUserId = 239;
        public const byte ExpectedValues = 231;
        public const byte GameList = 222;
        public const byte JoinMode = 215;
        public const byte MasterClientId = 203;
    }

    public static class GamePropertyKey
    {
        public const byte MaxPlayers = 255;
        public const byte IsVisible = 254;
        public const byte IsOpen = 253;
        public const byte PlayerCount = 252;
        public const byte Removed = 251;
        public const byte PropsListedInLobby = 250;
        public const byte MasterClientId = 248;
    }

    public static class ActorProperties
    {
        public const byte PlayerName = 255;
        public const byte IsInactive = 254;
        public const byte UserId = 253;
    }

    public static class OperationCode
    {
        public const byte JoinRandomGame = 225;
        public const byte JoinGame = 226;
        public const byte CreateGame = 227;
        public const byte JoinLobby = 229;
        public const byte SetProperties = 252;
        public const byte RaiseEvent = 253;
        public const byte Leave = 254;
    }

    /// <summary>
    /// Only Ok is defined here. Photon's ErrorCode also names the failure codes a failed join
    /// returns, such as GameFull and GameDoesNotExist.
    /// </summary>
    public static class ErrorCode
    {
        public const int Ok = 0;
    }
}
