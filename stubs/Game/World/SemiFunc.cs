// Stands in for the game's SemiFunc: the static helpers the game (and the mod) call for the run's
// level, the network role, players, input and the menu's mouse. Each reads the game stand-in's
// own state (RunManager, GameManager, GameDirector, InputManager, Photon).
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

public static partial class SemiFunc
{
    // --- Network role --------------------------------------------------------------------

    public static bool IsMultiplayer() => GameManager.Multiplayer();

    public static bool IsMasterClient() => GameManager.Multiplayer() && PhotonNetwork.IsMasterClient;

    public static bool IsMasterClientOrSingleplayer() => !GameManager.Multiplayer() || PhotonNetwork.IsMasterClient;

    // --- Levels --------------------------------------------------------------------------

    static Level Current => RunManager.instance != null ? RunManager.instance.levelCurrent : null;

    public static bool IsMainMenu() => RunManager.instance != null && Current == RunManager.instance.levelMainMenu;

    public static bool RunIsLobbyMenu() => RunManager.instance != null && Current == RunManager.instance.levelLobbyMenu;

    public static bool RunIsLobby() => RunManager.instance != null && Current == RunManager.instance.levelLobby;

    public static bool RunIsShop() => IsLevelShop(Current);

    public static bool RunIsArena() => RunManager.instance != null && Current == RunManager.instance.levelArena;

    /// <summary>A level of the run proper (not a menu, the lobby, the shop or the arena).</summary>
    public static bool RunIsLevel() => RunManager.instance != null && Current != null && RunManager.instance.levels.Contains(Current);

    public static bool IsLevelShop(Level level) => RunManager.instance != null && level != null && RunManager.instance.levelShop.Contains(level);

    /// <summary>The main menu or the lobby menu: levels without a run.</summary>
    public static bool MenuLevel() => IsMainMenu() || RunIsLobbyMenu();

    /// <summary>The level the lobby's Start resumes at (0 run level, 1 shop, 2 lobby), kept in the save.</summary>
    public static void StatSetSaveLevel(int level)
    {
        if (RunManager.instance != null) RunManager.instance.saveLevel = level;
        if (StatsManager.instance != null) StatsManager.instance.dictionaryOfDictionaries["runStats"]["saveLevel"] = level;
    }

    /// <summary>
    /// Called when the scene is about to change: the level's director goes to its outro, and with
    /// _leaveGame the room is left.
    /// </summary>
    public static void OnSceneSwitch(bool _gameOver, bool _leaveGame)
    {
        if (GameDirector.instance != null) GameDirector.instance.OutroStart();
        if (RunManager.instance != null) RunManager.instance.gameOver = _gameOver;
        if (_leaveGame && NetworkManager.instance != null) NetworkManager.instance.LeavePhotonRoom();
    }

    // --- Players -------------------------------------------------------------------------

    public static string PlayerGetSteamID(PlayerAvatar player) => player != null ? player.steamID : null;

    public static string PlayerGetName(PlayerAvatar player) => player != null ? player.playerName : null;

    public static PlayerAvatar PlayerGetFromSteamID(string steamID)
    {
        if (GameDirector.instance == null || string.IsNullOrEmpty(steamID)) return null;
        foreach (var player in GameDirector.instance.PlayerList)
            if (player != null && player.steamID == steamID) return player;
        return null;
    }

    // --- Layers, lights, HUD -------------------------------------------------------------

    public static LayerMask LayerMaskGetPhysGrabObject() => LayerMask.GetMask("PhysGrabObject");

    public static LayerMask LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default", "PhysGrabObject", "Player");

    /// <summary>Lights are culled around this transform (the player being looked through).</summary>
    public static void LightManagerSetCullTargetTransform(Transform target) => LightCullTarget = target;

    public static Transform LightCullTarget { get; private set; }

    /// <summary>The name shown on the spectate HUD.</summary>
    public static void HUDSpectateSetName(string name) => HUDSpectateName = name ?? "";

    public static string HUDSpectateName { get; private set; } = "";

    // --- Input ---------------------------------------------------------------------------

    public static bool InputDown(InputKey key) => InputManager.instance != null && InputManager.instance.KeyDown(key);

    public static bool InputHold(InputKey key) => InputManager.instance != null && InputManager.instance.KeyHold(key);

    public static float InputScrollY() => Input.mouseScrollDelta.y;

    /// <summary>Forward/back movement, -1..1.</summary>
    public static float InputMovementY()
    {
        if (InputManager.instance == null) return 0f;
        float y = 0f;
        if (InputManager.instance.MovementHeld(MovementDirection.Up)) y += 1f;
        if (InputManager.instance.MovementHeld(MovementDirection.Down)) y -= 1f;
        return y;
    }

    public static InputManager.InputMode InputMode() =>
        InputManager.instance != null ? InputManager.instance.mode : InputManager.InputMode.MouseAndKeyboard;

    /// <summary>No text field takes the keys (the chat is closed).</summary>
    public static bool NoTextInputsActive() => ChatManager.instance == null || !ChatManager.instance.chatActive;

    // --- Menu mouse ----------------------------------------------------------------------
    // The menu canvas is laid out in screen pixels, so a UI position is a screen position.

    public static Vector2 UIMousePosToUIPos() => new Vector2(Input.mousePosition.x, Input.mousePosition.y);

    /// <summary>The bottom-left corner of the rect, in UI positions.</summary>
    public static Vector2 UIGetRectTransformPositionOnScreen(RectTransform rectTransform)
    {
        var corners = new Vector3[4];
        rectTransform.GetWorldCorners(corners);
        return new Vector2(corners[0].x, corners[0].y);
    }

    /// <summary>The mouse relative to the rect's bottom-left corner, in the rect's own units.</summary>
    public static Vector2 UIMouseGetLocalPositionWithinRectTransform(RectTransform rectTransform)
    {
        Vector2 origin = UIGetRectTransformPositionOnScreen(rectTransform);
        Vector2 mouse = UIMousePosToUIPos() - origin;
        Vector3 scale = rectTransform.lossyScale;
        return new Vector2(scale.x != 0f ? mouse.x / scale.x : mouse.x, scale.y != 0f ? mouse.y / scale.y : mouse.y);
    }

    /// <summary>
    /// True while the mouse is over the rect (grown by the paddings) of an element on the page
    /// shown on top, and inside the scroll box's view when one is given.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool UIMouseHover(MenuPage parentPage, RectTransform rectTransform, string menuID = null,
        float xPadding = 0f, float yPadding = 0f, MenuScrollBox scrollBox = null, ScrollRect scrollRect = null)
    {
        if (rectTransform == null || !rectTransform.gameObject.activeInHierarchy) return false;
        if (!Inside(rectTransform, xPadding, yPadding)) return false;
        if (scrollBox != null && !Inside((RectTransform)scrollBox.transform, 0f, 0f)) return false;
        if (scrollRect != null && !Inside((RectTransform)scrollRect.transform, 0f, 0f)) return false;
        return true;
    }

    static bool Inside(RectTransform rectTransform, float xPadding, float yPadding)
    {
        Vector2 local = UIMouseGetLocalPositionWithinRectTransform(rectTransform);
        Rect r = rectTransform.rect;
        return local.x >= -xPadding && local.x <= r.width + xPadding && local.y >= -yPadding && local.y <= r.height + yPadding;
    }
}
