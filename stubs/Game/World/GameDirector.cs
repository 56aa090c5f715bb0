// Stands in for the game's GameDirector (the level's state: Load, Start, Main, Outro; the players
// in it), the level's directors (RoundDirector, EnemyDirector, ValuableDirector) and the scene
// content of each level, which LevelBuilder makes when a scene is loaded.
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public partial class GameDirector : MonoBehaviour
{
    public static GameDirector instance;

    public enum gameState { Load, Start, Main, Outro }

    public gameState currentState = gameState.Load;
    /// <summary>Every player's avatar in the level (added on spawn, removed on destroy).</summary>
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    /// <summary>The level is ending (a level change has begun).</summary>
    public bool outroStart;
    /// <summary>While above zero the ESC menu does not open.</summary>
    public float disableEscMenuTimer;

    float stateTimer;
    const float LoadWaitSeconds = 3f;

    void Awake() { instance = this; }

    public void SetDisableEscMenu(float time) { disableEscMenuTimer = time; }

    public void OutroStart()
    {
        outroStart = true;
        currentState = gameState.Outro;
    }

    void Update()
    {
        if (disableEscMenuTimer > 0f) disableEscMenuTimer -= Time.deltaTime;
        stateTimer += Time.deltaTime;
        switch (currentState)
        {
            case gameState.Load:
                // Waits for every player in the room to have an avatar here (or gives up waiting).
                int expected = PhotonNetwork.InRoom && !SemiFunc.IsMainMenu() ? PhotonNetwork.PlayerList.Length : PlayerList.Count;
                if (PlayerList.Count >= expected || stateTimer >= LoadWaitSeconds) { currentState = gameState.Start; stateTimer = 0f; }
                break;
            case gameState.Start:
                currentState = gameState.Main;
                stateTimer = 0f;
                if (RunManager.instance != null) RunManager.instance.LevelStarted();
                break;
        }
    }

    void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>The run level's round: its extraction points.</summary>
public partial class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;

    public int extractionPoints = 3;
    /// <summary>Extraction points opened so far (one is open at a time).</summary>
    public int extractionPointsActivated;
    public int extractionPointsCompleted;
    public bool extractionPointActive;
    public bool allExtractionPointsCompleted;

    void Awake() { instance = this; }

    /// <summary>The next extraction point opens (host).</summary>
    public void ExtractionPointActivate()
    {
        if (extractionPointActive || extractionPointsActivated >= extractionPoints) return;
        extractionPointsActivated++;
        extractionPointActive = true;
    }

    /// <summary>An extraction point is done (host); when all are, the level is complete.</summary>
    public void ExtractionCompleted()
    {
        if (!extractionPointActive) ExtractionPointActivate();
        extractionPointActive = false;
        extractionPointsCompleted++;
        allExtractionPointsCompleted = extractionPointsCompleted >= extractionPoints;
    }
}

/// <summary>The level's enemies, and the players they must not see.</summary>
public partial class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;

    /// <summary>The enemy kinds a level draws from, by difficulty.</summary>
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>(), enemiesDifficulty2 = new List<EnemySetup>(), enemiesDifficulty3 = new List<EnemySetup>();
    public List<Enemy> enemiesSpawned = new List<Enemy>();
    /// <summary>Steam ids of players the enemies ignore.</summary>
    public List<string> debugNoVision = new List<string>();

    void Awake()
    {
        instance = this;
        enemiesDifficulty1.AddRange(GameAssets.enemies);
    }
}

/// <summary>The level's valuables: the cosmetic boxes it may hold (one prefab per rarity).</summary>
public partial class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;

    public enum Rarity { Common, Uncommon, Rare, UltraRare }

    [System.Serializable]
    public partial class CosmeticWorldObjectSetup
    {
        public PrefabRef prefab;
        public Rarity rarity;
    }

    public List<CosmeticWorldObjectSetup> cosmeticWorldObjectSetups = new List<CosmeticWorldObjectSetup>();

    void Awake()
    {
        instance = this;
        cosmeticWorldObjectSetups.AddRange(GameAssets.cosmetics);
    }

    /// <summary>Host, at the level's start: after two levels without one, a common box turns up.</summary>
    internal void CosmeticWorldObjectSpawn()
    {
        var run = RunManager.instance;
        if (run.cosmeticWorldObjectBadLuckCount < 2 || !PhotonNetwork.InRoom) { run.cosmeticWorldObjectBadLuckCount++; return; }
        run.cosmeticWorldObjectBadLuckCount = 0;
        PhotonNetwork.InstantiateRoomObject(cosmeticWorldObjectSetups[0].prefab.ResourcePath, new Vector3(3f, 0f, 8f), Quaternion.identity);
    }
}

/// <summary>
/// Builds a level's scene content on every client in the same order, so the scene objects' view ids
/// (1, 2, 3, ...) agree between clients; then an avatar for every player.
/// </summary>
public static partial class LevelBuilder
{
    static int sceneViewId;

    internal static void Build(Level level)
    {
        var run = RunManager.instance;
        sceneViewId = 0;
        new GameObject("Game Director").AddComponent<GameDirector>();
        var network = new GameObject("Network Manager");
        NewView(network);
        network.AddComponent<NetworkManager>();
        new GameObject("Spectate Head UI").AddComponent<SpectateHeadUI>();
        if (level != run.levelMainMenu && level != run.levelLobbyMenu)
            new GameObject("Truck Safety Spawn Point").AddComponent<TruckSafetySpawnPoint>().transform.position = new Vector3(0f, 0f, -3f);

        if (level == run.levelLobby || run.levelShop.Contains(level))
        {
            var screen = new GameObject("Truck Screen");
            NewView(screen);
            screen.AddComponent<StaticGrabObject>();
            var text = screen.AddComponent<TruckScreenText>();
            text.screenType = run.levelShop.Contains(level) ? TruckScreenText.ScreenType.TruckShopScreen : TruckScreenText.ScreenType.TruckLobbyScreen;
        }
        if (run.levels.Contains(level))
        {
            new GameObject("Round Director").AddComponent<RoundDirector>();
            new GameObject("Enemy Director").AddComponent<EnemyDirector>();
            new GameObject("Valuable Director").AddComponent<ValuableDirector>();
            float x = 0f;
            foreach (var preset in level.ValuablePresets)
                foreach (var size in new[] { preset.tiny, preset.small, preset.medium, preset.big })
                    foreach (var prefab in size) { GameAssets.Place(prefab, new Vector3(x, 0f, 5f), ++sceneViewId); x += 2f; }
            GameAssets.Place(GameAssets.items.Find(i => i.name == "Item Melee Inflatable Hammer").prefab, new Vector3(-2f, 0f, 2f), ++sceneViewId);
            foreach (var setup in EnemyDirector.instance.enemiesDifficulty1)
                foreach (var prefab in setup.spawnObjects) GameAssets.Place(prefab, new Vector3(0f, 0f, 12f), ++sceneViewId);
        }
        if (level != run.levelMainMenu)
        {
            if (PhotonNetwork.InRoom)
                foreach (var player in PhotonNetwork.PlayerList) PlayerAvatar.Spawn(player);
            else
                PlayerAvatar.Spawn(null);
        }
    }

    /// <summary>A PhotonView with the next scene view id.</summary>
    internal static PhotonView NewView(GameObject go)
    {
        var view = go.AddComponent<PhotonView>();
        view.ViewID = ++sceneViewId;
        return view;
    }
}
