// Stands in for the game's RunManager, RunManagerPUN and Level: the run's levels (main menu, lobby
// menu, the truck lobby, shops, the arena, the run's levels), the current one, and the change of
// level. The host (or single player) changes level through ChangeLevel, tells the others by
// UpdateLevelRPC and reloads the scene (RestartScene: the "Main"/"Reload" scene pair); when the
// scene is loaded the level is built (LevelBuilder) and GameDirector runs it.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>One level of the game (an asset: only its name and kind).</summary>
public partial class Level : Object
{
    public Level(string name) { this.name = name; }
}

public partial class RunManager : MonoBehaviour
{
    public static RunManager instance;

    public enum ChangeLevelType { Normal, RunLevel, LobbyMenu, MainMenu, Shop }

    public Level levelMainMenu = new Level("Level - Main Menu");
    public Level levelLobbyMenu = new Level("Level - Lobby Menu");
    public Level levelLobby = new Level("Level - Lobby");
    public Level levelArena = new Level("Level - Arena");
    public List<Level> levelShop = new List<Level> { new Level("Level - Shop") };
    /// <summary>The levels of the run proper.</summary>
    public List<Level> levels = new List<Level> { new Level("Level - Manor"), new Level("Level - Station"), new Level("Level - Lab") };

    public Level levelCurrent;
    public Level levelPrevious;
    public Level previousRunLevel;
    public Level previousShopLevel;
    public int levelsCompleted;
    public int runLives = 3;
    /// <summary>Where the lobby's Start resumes: 0 a run level, 1 the shop, 2 the truck lobby.</summary>
    public int loadLevel;
    public int saveLevel;
    // Runs of levels without a cosmetic world object / a mega module, and the levels a mega module waits.
    public int cosmeticWorldObjectBadLuckCount;
    public int megaModuleBadLuckCount;
    public int megaModuleCooldownCount;
    /// <summary>The moon's phase: it grows every five levels completed (the levels get harder).</summary>
    public int moonLevel;

    public RunManagerPUN runManagerPUN;

    /// <summary>A level change is in flight (from ChangeLevel until the new level reaches Main).</summary>
    public bool restarting;
    /// <summary>The new scene is loaded (the in-flight change can no longer be redirected).</summary>
    public bool restartingDone;
    /// <summary>The fade before the scene load is running.</summary>
    public bool waitToChangeScene;
    /// <summary>This client joined a room and loads the lobby menu for it.</summary>
    public bool lobbyJoin;
    public bool gameOver;
    public bool allPlayersDead;
    public bool allPlayersDeadCheckDisabled;

    /// <summary>True while the scene is being swapped (between the fade and the new level's start).</summary>
    public bool SceneHandoffActive => waitToChangeScene || (restarting && !restartingDone);

    const float FadeSeconds = 0.5f;
    const float AllDeadSeconds = 5f;
    float allPlayersDeadTimer;

    void Awake()
    {
        instance = this;
        levelCurrent = levelMainMenu;
        foreach (var level in levels) level.ValuablePresets.Add(GameAssets.valuables);
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    void OnDestroy() { SceneManager.sceneLoaded -= OnSceneLoaded; }

    public Level LevelByName(string name)
    {
        foreach (var level in AllLevels()) if (level.name == name) return level;
        return null;
    }

    IEnumerable<Level> AllLevels()
    {
        yield return levelMainMenu; yield return levelLobbyMenu; yield return levelLobby; yield return levelArena;
        foreach (var l in levelShop) yield return l;
        foreach (var l in levels) yield return l;
    }

    /// <summary>
    /// The host's (or single player's) change of level: picks the next level for the type, tells
    /// the other players and reloads the scene. Others' calls are ignored (they follow the host).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || restarting) return;

        levelPrevious = levelCurrent;
        if (_completedLevel && SemiFunc.RunIsLevel()) { levelsCompleted++; UpdateMoonLevel(); }
        if (_levelFailed && SemiFunc.RunIsArena()) { levelsCompleted = 0; runLives = 3; UpdateMoonLevel(); }

        switch (_changeLevelType)
        {
            case ChangeLevelType.RunLevel: levelCurrent = NextRunLevel(); break;
            case ChangeLevelType.LobbyMenu: levelCurrent = levelLobbyMenu; break;
            case ChangeLevelType.MainMenu: levelCurrent = levelMainMenu; break;
            case ChangeLevelType.Shop: levelCurrent = NextShop(); break;
            default:
                if (_levelFailed) levelCurrent = SemiFunc.RunIsArena() ? levelLobbyMenu : levelArena;
                else if (SemiFunc.RunIsLevel()) levelCurrent = NextShop();
                else if (SemiFunc.RunIsShop()) levelCurrent = levelLobby;
                else if (SemiFunc.RunIsArena()) levelCurrent = levelLobbyMenu;
                else levelCurrent = NextRunLevel();
                break;
        }
        if (SemiFunc.RunIsArena()) gameOver = true;

        // A started run takes no new players; the lobby menu lets them in again (the room opens,
        // listed for a public lobby, and the Steam lobby unlocks).
        if (levelCurrent == levelLobbyMenu && GameManager.Multiplayer() && PhotonNetwork.InRoom)
        {
            PhotonNetwork.CurrentRoom.IsOpen = true;
            PhotonNetwork.CurrentRoom.IsVisible = GameManager.instance.lobbyType == GameManager.LobbyTypes.Public;
        }
        if (SteamLobbyManager.instance != null && GameManager.Multiplayer())
        {
            if (levelCurrent == levelLobbyMenu) SteamLobbyManager.instance.UnlockLobby(GameManager.instance.lobbyType == GameManager.LobbyTypes.Public);
            else if (levelPrevious == levelLobbyMenu) SteamLobbyManager.instance.LockLobby();
        }
        if (GameManager.Multiplayer() && runManagerPUN != null && runManagerPUN.photonView != null)
            runManagerPUN.photonView.RPC("UpdateLevelRPC", RpcTarget.OthersBuffered, levelCurrent.name, levelsCompleted, gameOver);
        SemiFunc.OnSceneSwitch(gameOver, false);
        RestartScene();
    }

    void UpdateMoonLevel() { moonLevel = levelsCompleted / 5; }

    Level NextRunLevel()
    {
        var level = levels[levelsCompleted % levels.Count];
        if (level == previousRunLevel && levels.Count > 1) level = levels[(levelsCompleted + 1) % levels.Count];
        previousRunLevel = level;
        return level;
    }

    Level NextShop()
    {
        previousShopLevel = levelShop[levelsCompleted % levelShop.Count];
        return previousShopLevel;
    }

    /// <summary>The other players' side of ChangeLevel: the host named the level to load.</summary>
    internal void UpdateLevel(string levelName, int completed, bool over)
    {
        var level = LevelByName(levelName);
        if (level == null) return;
        levelPrevious = levelCurrent;
        levelCurrent = level;
        levelsCompleted = completed;
        UpdateMoonLevel();
        gameOver = over;
        if (!restarting || restartingDone) { restarting = false; RestartScene(); }
    }

    /// <summary>Reloads the scene for levelCurrent after a short fade (local; the host has told the others).</summary>
    public void RestartScene()
    {
        restarting = true;
        restartingDone = false;
        waitToChangeScene = true;
        // Network messages wait until the new level is built, so none meets a level half made.
        PhotonNetwork.IsMessageQueueRunning = false;
        StartCoroutine(LoadAfterFade());
    }

    IEnumerator LoadAfterFade()
    {
        yield return new WaitForSeconds(FadeSeconds);
        if (!waitToChangeScene) yield break;
        waitToChangeScene = false;
        SceneManager.LoadSceneAsync(SceneManager.GetActiveScene().name == "Main" ? "Reload" : "Main");
    }

    void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        restartingDone = true;
        allPlayersDead = false;
        LevelBuilder.Build(levelCurrent);
        PhotonNetwork.IsMessageQueueRunning = true;
    }

    /// <summary>Called by the level's director once the level runs.</summary>
    internal void LevelStarted()
    {
        restarting = false;
        lobbyJoin = false;
        allPlayersDeadCheckDisabled = false;
        if (SemiFunc.IsMasterClientOrSingleplayer() && !SemiFunc.MenuLevel())
        {
            if (StatsManager.instance != null) StatsManager.instance.PlayersAddAll();
            if (ValuableDirector.instance != null) ValuableDirector.instance.CosmeticWorldObjectSpawn();
            // A mega module turns up after three levels without one, then not for two levels.
            if (SemiFunc.RunIsLevel())
            {
                if (megaModuleCooldownCount > 0) megaModuleCooldownCount--;
                else if (++megaModuleBadLuckCount >= 3) { megaModuleBadLuckCount = 0; megaModuleCooldownCount = 2; }
            }
        }
    }

    void Update()
    {
        // Everyone dead in a run level: the host sends the run to the arena.
        if (restarting || allPlayersDeadCheckDisabled || !SemiFunc.RunIsLevel() || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        var director = GameDirector.instance;
        if (director == null || director.currentState != GameDirector.gameState.Main || director.PlayerList.Count == 0) return;
        foreach (var player in director.PlayerList)
            if (player != null && !player.deadSet) { allPlayersDeadTimer = 0f; allPlayersDead = false; return; }
        allPlayersDead = true;
        // The run ends a few seconds after the last player died (a revive in time saves it).
        if ((allPlayersDeadTimer += Time.deltaTime) >= AllDeadSeconds) { allPlayersDeadTimer = 0f; ChangeLevel(false, true); }
    }
}

/// <summary>RunManager's network side: the level change reaches the other players through it.</summary>
public partial class RunManagerPUN : MonoBehaviour
{
    public PhotonView photonView;

    [PunRPC]
    void UpdateLevelRPC(string _levelName, int _levelsCompleted, bool _gameOver, PhotonMessageInfo _info = default)
    {
        if (_info.Sender != null && !_info.Sender.IsMasterClient) return;
        RunManager.instance.UpdateLevel(_levelName, _levelsCompleted, _gameOver);
    }
}
