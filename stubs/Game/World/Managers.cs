// Stands in for the game's persistent managers, made once at boot and kept across scene loads:
// GameManager (single/multiplayer, lobby type, max players), StatsManager (the run's save: team,
// per-player dictionaries sent on to the clients, written to a save folder), DataDirector (settings), AudioManager
// (push-to-talk, the listener), AssetManager (UI colours), MetaManager (the colour palette),
// ChatManager (the chat box), PunManager (upgrades applied per player).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using Photon.Pun;
using UnityEngine;

public partial class GameManager : MonoBehaviour
{
    public static GameManager instance;

    public enum LobbyTypes { Public, Private, FriendsOnly }

    /// <summary>0 single player, 1 multiplayer (in a Photon room).</summary>
    public int gameMode;
    public LobbyTypes lobbyType;
    /// <summary>The game's own player limit, and the most a Photon room takes.</summary>
    public int maxPlayers = 6;
    public int maxPlayersPhoton = 20;

    void Awake() { instance = this; }

    public static bool Multiplayer() => instance != null && instance.gameMode == 1;

    public void SetGameMode(int mode) { gameMode = mode; }

    /// <summary>Sets the player limit of the game and of the current room (never below the players in it).</summary>
    public void SetMaxPlayers(int max)
    {
        var room = PhotonNetwork.CurrentRoom;
        if (max < 1 || max > maxPlayersPhoton || (room != null && max < room.PlayerCount))
            throw new ArgumentOutOfRangeException(nameof(max), max, "outside the players in the room and " + maxPlayersPhoton);
        maxPlayers = max;
        if (room != null && PhotonNetwork.IsMasterClient) room.MaxPlayers = max;
    }
}

public partial class StatsManager : MonoBehaviour
{
    public static StatsManager instance;

    public string teamName = "Team";
    public bool teamNameChanged;
    public float timePlayed;
    /// <summary>The day the run was last saved (yyyy-MM-dd).</summary>
    public string dateAndTime = "";
    public int saveVersion;
    public int latestSaveVersion = 3;
    public int backupIndex;
    /// <summary>The save folder of the run (under persistentDataPath/saves); empty until the first save.</summary>
    public string saveFileCurrent = "";
    /// <summary>Steam id -> name of every player of the run.</summary>
    public Dictionary<string, string> playerNames = new Dictionary<string, string>();
    /// <summary>Category -> (key, usually a Steam id -> count): the run's stats and each player's upgrades.</summary>
    public Dictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new Dictionary<string, Dictionary<string, int>>();
    /// <summary>Categories kept for the session only, not written to the save.</summary>
    public List<string> doNotSaveTheseDictionaries = new List<string> { "playerHealth" };
    /// <summary>Categories whose entries at this value are left out of the save.</summary>
    public Dictionary<string, int> stripTheseDictionaries = new Dictionary<string, int>();
    /// <summary>Every item kind of the game, by name.</summary>
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();

    static readonly string[] PlayerCategories =
    {
        "playerHealth", "playerUpgradeHealth", "playerUpgradeStamina", "playerUpgradeExtraJump",
        "playerUpgradeLaunch", "playerUpgradeMapPlayerCount", "playerUpgradeSpeed", "playerUpgradeStrength",
        "playerUpgradeRange", "playerUpgradeThrow", "playerUpgradeTumbleClimb", "playerUpgradeTumbleWings",
        "playerUpgradeCrouchRest", "playerUpgradeDeathHeadBattery",
    };

    void Awake()
    {
        instance = this;
        foreach (var item in GameAssets.items) itemDictionary[item.name] = item;
        dictionaryOfDictionaries["runStats"] = new Dictionary<string, int>();
        foreach (var name in PlayerCategories)
        {
            dictionaryOfDictionaries[name] = new Dictionary<string, int>();
            if (name.StartsWith("playerUpgrade", StringComparison.Ordinal)) stripTheseDictionaries[name] = 0;
        }
    }

    /// <summary>What the clients were last sent of each category (host): once a second, what differs goes out.</summary>
    readonly Dictionary<string, Dictionary<string, int>> networkShadow = new Dictionary<string, Dictionary<string, int>>();
    float networkSyncTimer;

    void Update()
    {
        if (!SemiFunc.MenuLevel()) timePlayed += Time.deltaTime;
        if ((networkSyncTimer -= Time.deltaTime) > 0f || !SemiFunc.IsMasterClient() || PunManager.instance == null) return;
        networkSyncTimer = 1f;
        foreach (var category in dictionaryOfDictionaries)
        {
            if (!networkShadow.TryGetValue(category.Key, out var sent)) networkShadow[category.Key] = sent = new Dictionary<string, int>();
            foreach (var entry in category.Value)
                if (!sent.TryGetValue(entry.Key, out int was) || was != entry.Value)
                {
                    sent[entry.Key] = entry.Value;
                    PunManager.instance.photonView.RPC("UpgradeRPC", RpcTarget.Others, category.Key, entry.Key, entry.Value);
                }
        }
    }

    /// <summary>Forgets what the clients were sent, so the next sync sends every entry again.</summary>
    public void NetworkSyncShadowReset() { networkShadow.Clear(); }

    /// <summary>Every player in the game gets an entry (0) in each player category and a name.</summary>
    public void PlayersAddAll()
    {
        if (GameDirector.instance == null) return;
        foreach (var player in GameDirector.instance.PlayerList)
        {
            if (player == null || string.IsNullOrEmpty(player.steamID)) continue;
            playerNames[player.steamID] = player.playerName;
            foreach (var name in PlayerCategories)
                if (!dictionaryOfDictionaries[name].ContainsKey(player.steamID))
                    dictionaryOfDictionaries[name][player.steamID] = name == "playerHealth" ? player.playerHealth.maxHealth : 0;
        }
    }

    /// <summary>Writes the run to persistentDataPath/saves/NAME/NAME.es3 (host or single player only).</summary>
    public void SaveFileSave()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (string.IsNullOrEmpty(saveFileCurrent))
            saveFileCurrent = "SAVE_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss", CultureInfo.InvariantCulture);
        string folder = Path.Combine(Application.persistentDataPath, "saves", saveFileCurrent);
        Directory.CreateDirectory(folder);
        var text = new StringBuilder();
        dateAndTime = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        text.AppendLine("teamName=" + teamName);
        text.AppendLine("dateAndTime=" + dateAndTime);
        text.AppendLine("saveVersion=" + saveVersion);
        text.AppendLine("timePlayed=" + timePlayed.ToString(CultureInfo.InvariantCulture));
        if (RunManager.instance != null) text.AppendLine("levelsCompleted=" + RunManager.instance.levelsCompleted);
        foreach (var pair in playerNames) text.AppendLine("playerName." + pair.Key + "=" + pair.Value);
        foreach (var category in dictionaryOfDictionaries)
        {
            if (doNotSaveTheseDictionaries.Contains(category.Key)) continue;
            stripTheseDictionaries.TryGetValue(category.Key, out int strip);
            bool stripped = stripTheseDictionaries.ContainsKey(category.Key);
            foreach (var entry in category.Value)
                if (!stripped || entry.Value != strip)
                    text.AppendLine(category.Key + "." + entry.Key + "=" + entry.Value);
        }
        File.WriteAllText(Path.Combine(folder, saveFileCurrent + ".es3"), text.ToString());
    }
}

public partial class DataDirector : MonoBehaviour
{
    public static DataDirector instance;

    public enum Setting { Master, Voice, PushToTalk, MicVolume }

    /// <summary>Muted by the player's mute toggle.</summary>
    public bool toggleMute;
    public int runsPlayed;
    readonly Dictionary<Setting, int> settings = new Dictionary<Setting, int>
    {
        [Setting.Master] = 100, [Setting.Voice] = 100,
        [Setting.PushToTalk] = 0, [Setting.MicVolume] = 100,
    };

    void Awake() { instance = this; }

    public int SettingValueFetch(Setting setting) => settings.TryGetValue(setting, out int v) ? v : 0;

    public void SettingValueSet(Setting setting, int value)
    {
        settings[setting] = value;
        if (setting == Setting.PushToTalk && AudioManager.instance != null) AudioManager.instance.pushToTalk = value != 0;
        if (setting == Setting.MicVolume && PlayerVoiceChat.instance != null) PlayerVoiceChat.instance.MicrophoneVolumeSet(value);
    }

    public void RunsPlayedAdd() { runsPlayed++; }
}

public partial class AudioManager : MonoBehaviour
{
    public static AudioManager instance;

    public bool pushToTalk;
    public AudioListenerFollow AudioListener;

    void Awake()
    {
        instance = this;
        AudioListener = gameObject.AddComponent<AudioListenerFollow>();
    }
}

/// <summary>The game's audio listener: it follows a target transform (the camera in use).</summary>
public partial class AudioListenerFollow : MonoBehaviour
{
    public Transform TargetPositionTransform;

    void LateUpdate()
    {
        if (TargetPositionTransform != null) transform.position = TargetPositionTransform.position;
    }
}

public partial class AssetManager : MonoBehaviour
{
    public static AssetManager instance;

    public Color colorYellow = new Color(1f, 0.72f, 0f, 1f);

    void Awake() { instance = this; }
}

/// <summary>One colour of the game's player palette.</summary>
[Serializable]
public partial class SemiColor
{
    public Color color;
    public SemiColor(Color color) { this.color = color; }
}

public partial class MetaManager : MonoBehaviour
{
    public static MetaManager instance;

    /// <summary>The player colours, by colour index.</summary>
    public List<SemiColor> colors = new List<SemiColor>();
    /// <summary>The same colours in the order the colour picker shows them.</summary>
    public List<SemiColor> colorsUIOrder = new List<SemiColor>();

    void Awake()
    {
        instance = this;
        for (int i = 0; i < 12; i++)
            colors.Add(new SemiColor(Color.HSVToRGB(i / 12f, 0.7f, 0.9f)));
        for (int i = 0; i < colors.Count; i++) colorsUIOrder.Add(colors[(i * 5) % colors.Count]);
    }
}

public partial class ChatManager : MonoBehaviour
{
    public static ChatManager instance;

    public bool chatActive;
    public string chatMessage = "";

    void Awake() { instance = this; }

    void Update()
    {
        if (!chatActive)
        {
            if (SemiFunc.InputDown(InputKey.Chat) && !SemiFunc.MenuLevel()) { chatActive = true; chatMessage = ""; }
            return;
        }
        chatMessage += Input.inputString;
        if (SemiFunc.InputDown(InputKey.ChatSend))
        {
            MessageSend();
            chatActive = false;
        }
        else if (SemiFunc.InputDown(InputKey.Escape)) chatActive = false;
    }

    /// <summary>Sends the typed message: it shows over the local player's head for everyone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MessageSend()
    {
        if (chatMessage.Length > 0 && PlayerAvatar.instance != null) PlayerAvatar.instance.ChatMessageSend(chatMessage);
    }
}

public partial class PunManager : MonoBehaviour
{
    public static PunManager instance;

    public PhotonView photonView;

    void Awake() { instance = this; }

    // Each upgrade raises the player's level in its StatsManager category by value, tells the
    // others (master), and returns the new level.
    public int UpgradePlayerHealth(string _steamID, int value = 1) => Upgrade("playerUpgradeHealth", _steamID, value);
    public int UpgradePlayerEnergy(string _steamID, int value = 1) => Upgrade("playerUpgradeStamina", _steamID, value);
    public int UpgradePlayerExtraJump(string _steamID, int value = 1) => Upgrade("playerUpgradeExtraJump", _steamID, value);
    public int UpgradeMapPlayerCount(string _steamID, int value = 1) => Upgrade("playerUpgradeMapPlayerCount", _steamID, value);
    public int UpgradePlayerTumbleLaunch(string _steamID, int value = 1) => Upgrade("playerUpgradeLaunch", _steamID, value);
    public int UpgradePlayerTumbleClimb(string _steamID, int value = 1) => Upgrade("playerUpgradeTumbleClimb", _steamID, value);
    public int UpgradeDeathHeadBattery(string _steamID, int value = 1) => Upgrade("playerUpgradeDeathHeadBattery", _steamID, value);
    public int UpgradePlayerTumbleWings(string _steamID, int value = 1) => Upgrade("playerUpgradeTumbleWings", _steamID, value);
    public int UpgradePlayerSprintSpeed(string _steamID, int value = 1) => Upgrade("playerUpgradeSpeed", _steamID, value);
    public int UpgradePlayerCrouchRest(string _steamID, int value = 1) => Upgrade("playerUpgradeCrouchRest", _steamID, value);
    public int UpgradePlayerGrabStrength(string _steamID, int value = 1) => Upgrade("playerUpgradeStrength", _steamID, value);
    public int UpgradePlayerThrowStrength(string _steamID, int value = 1) => Upgrade("playerUpgradeThrow", _steamID, value);
    public int UpgradePlayerGrabRange(string _steamID, int value = 1) => Upgrade("playerUpgradeRange", _steamID, value);

    int Upgrade(string category, string steamID, int value)
    {
        var dict = StatsManager.instance.dictionaryOfDictionaries[category];
        dict.TryGetValue(steamID, out int level);
        level += value;
        dict[steamID] = level;
        if (SemiFunc.IsMasterClient() && photonView != null)
            photonView.RPC(nameof(UpgradeRPC), RpcTarget.Others, category, steamID, level);
        return level;
    }

    /// <summary>Sets a run stat (money, ...) for everyone (host).</summary>
    public void SetRunStatSet(string statName, int value)
    {
        StatsManager.instance.dictionaryOfDictionaries["runStats"][statName] = value;
        if (SemiFunc.IsMasterClient() && photonView != null) photonView.RPC(nameof(SetRunStatRPC), RpcTarget.Others, statName, value);
    }

    [PunRPC]
    void SetRunStatRPC(string statName, int value) { StatsManager.instance.dictionaryOfDictionaries["runStats"][statName] = value; }

    [PunRPC]
    void UpgradeRPC(string category, string steamID, int level)
    {
        if (StatsManager.instance.dictionaryOfDictionaries.TryGetValue(category, out var dict)) dict[steamID] = level;
    }
}
