namespace SharePermissions.Net;

/// <summary>
/// Every peer must map a name to the same mode. ToWire and TryParse have to stay inverse for all
/// four modes.
/// </summary>
internal static class HandoverModes
{
    // The switch choices. Each crosses the network as the wire name below, so every
    // peer maps the name to the same behavior.
    internal static string ToWire(HandoverMode mode)
    {
        switch (mode)
        {
            case HandoverMode.LobbyMenu: return "menu";
            case HandoverMode.AtLevelEnd: return "end";
            case HandoverMode.NowBackToLobby: return "lobby";
            // RightNow, and any value not listed, goes out as "now".
            default: return "now";
        }
    }

    // Unknown names yield false and LobbyMenu.
    internal static bool TryParse(string wire, out HandoverMode mode)
    {
        switch (wire)
        {
            case "menu": mode = HandoverMode.LobbyMenu; return true;
            case "end": mode = HandoverMode.AtLevelEnd; return true;
            case "lobby": mode = HandoverMode.NowBackToLobby; return true;
            case "now": mode = HandoverMode.RightNow; return true;
            default:
                // Callers must check the return value; LobbyMenu is only a defined out value here.
                mode = HandoverMode.LobbyMenu;
                return false;
        }
    }

    // Readable name of a mode.
    internal static string HistoryName(HandoverMode mode)
    {
        switch (mode)
        {
            case HandoverMode.LobbyMenu: return "lobby menu";
            case HandoverMode.AtLevelEnd: return "at level end";
            case HandoverMode.NowBackToLobby: return "now, back to lobby";
            default: return "right now";
        }
    }
}
