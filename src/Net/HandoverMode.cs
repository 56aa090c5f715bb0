namespace SharePermissions.Net;

/// <summary>When a host hand-over switches; crosses the wire as HandoverModes' names.</summary>
internal enum HandoverMode
{
    LobbyMenu,
    AtLevelEnd,
    NowBackToLobby,
    RightNow,
}
