using System.Collections.Generic;

namespace SharePermissions.Net;

// One moderation row carried in the snapshot.
internal readonly struct HandoverModerator
{
    /// <summary>
    /// Values are stored as given; HandoverModeratorRules.Keep does the filtering.
    /// </summary>
    internal HandoverModerator(int actor, int capsMask, int remainingSeconds)
    {
        Actor = actor;
        CapsMask = capsMask;
        RemainingSeconds = remainingSeconds;
    }

    internal int Actor { get; }
    /// <summary>
    /// Crosses the wire as a plain integer; decoding does no range check on it.
    /// </summary>
    internal int CapsMask { get; }
    /// <summary>
    /// 0 means no end time and -1 means already expired (see
    /// HandoverModeratorRules.RemainingSeconds). Keep drops negative values.
    /// </summary>
    internal int RemainingSeconds { get; }
}

// The run state a new host adopts so the run continues instead of starting over.
internal sealed class HandoverSnapshot
{
    // T line: identity and elapsed-time fields.
    internal string TeamName { get; set; } = "";
    /// <summary>
    /// Encoded as "1" or "0"; any other flag fails decoding.
    /// </summary>
    internal bool TeamNameChanged { get; set; }
    internal string DateAndTime { get; set; } = "";
    /// <summary>
    /// Encoded with the round-trip "R" format so it decodes to the same float; NaN and infinity are
    /// rejected on decode.
    /// </summary>
    internal float TimePlayed { get; set; }

    // Player names by key.
    internal Dictionary<string, string> PlayerNames { get; } = new();

    // dictionary name -> key -> count.
    internal Dictionary<string, Dictionary<string, int>> Dictionaries { get; } = new();

    // Moderations carried over to the new host.
    internal List<HandoverModerator> Moderators { get; } = new();

    // R line: save identity and run counters.
    internal int SaveVersion { get; set; }
    /// <summary>
    /// Must pass IsSafeSaveFolderName on decode; empty is allowed.
    /// </summary>
    internal string SaveFileCurrent { get; set; } = "";
    /// <summary>
    /// Valid range is 0..MaxLobbyType.
    /// </summary>
    internal int LobbyType { get; set; }
    /// <summary>
    /// This and the counters through MegaModuleCooldown are clamped to 0..MaxRunCounter on decode.
    /// </summary>
    internal int LevelsCompleted { get; set; }
    internal int RunLives { get; set; }
    internal int LoadLevel { get; set; }
    internal int CosmeticBadLuck { get; set; }
    internal int MegaModuleBadLuck { get; set; }
    internal int MegaModuleCooldown { get; set; }
    internal string PreviousRunLevel { get; set; } = "";
    internal string PreviousShopLevel { get; set; } = "";

    // The lobby-setting copy; null when none was carried.
    internal LobbyCopy Lobby { get; set; }
}
