// Stands in for the game's InputManager, InputKey and MovementDirection: the game's actions bound
// to keys (as input-system binding paths such as "<Keyboard>/t"), read from the UnityEngine
// stand-in's Input, and held off for a while by DisableControlsExcept; the mute toggle key flips
// DataDirector.toggleMute.
using System.Collections.Generic;
using UnityEngine;

public enum InputKey
{
    Escape, Chat, ChatSend, PushToTalk, Left, Right, LookUp, LookDown, Zoom, LeftMouse, RightMouse,
    ControllerConfirm, ControllerFaceEast,
    SpectatePrevious, SpectateNext, SpectateItem, SpectateGrab, SpectateDuck, SpectatePlayer, ToggleMute,
    // Other names callers use for the same actions.
    Esc = Escape, Push2Talk = PushToTalk,
}

public enum MovementDirection { Up, Down, Left, Right }

public partial class InputManager : MonoBehaviour
{
    public static InputManager instance;

    public enum InputMode { MouseAndKeyboard, Controller }

    /// <summary>How the player drives the game: the mouse and keys unless a controller took over.</summary>
    public InputMode mode = InputMode.MouseAndKeyboard;

    // A key with no binding (a controller button here) is absent.
    readonly Dictionary<InputKey, KeyCode> keys = new Dictionary<InputKey, KeyCode>
    {
        [InputKey.Escape] = KeyCode.Escape, [InputKey.Chat] = KeyCode.T, [InputKey.ChatSend] = KeyCode.Return,
        [InputKey.PushToTalk] = KeyCode.V, [InputKey.Left] = KeyCode.LeftArrow, [InputKey.Right] = KeyCode.RightArrow,
        [InputKey.LookUp] = KeyCode.UpArrow, [InputKey.LookDown] = KeyCode.DownArrow, [InputKey.Zoom] = KeyCode.Mouse2,
        [InputKey.LeftMouse] = KeyCode.Mouse0, [InputKey.RightMouse] = KeyCode.Mouse1,
        [InputKey.SpectatePrevious] = KeyCode.Mouse1, [InputKey.SpectateNext] = KeyCode.Mouse0, [InputKey.SpectateItem] = KeyCode.I,
        [InputKey.SpectateGrab] = KeyCode.G, [InputKey.SpectateDuck] = KeyCode.LeftControl, [InputKey.SpectatePlayer] = KeyCode.P,
        [InputKey.ToggleMute] = KeyCode.M,
    };

    readonly KeyCode[] movement = { KeyCode.W, KeyCode.S, KeyCode.A, KeyCode.D };

    float disableTimer;
    List<InputKey> disableExcept = new List<InputKey>();

    void Awake() { instance = this; }

    void Update()
    {
        if (disableTimer > 0f) disableTimer -= Time.deltaTime;
        // The game's mute toggle.
        if (KeyDown(InputKey.ToggleMute) && DataDirector.instance != null) DataDirector.instance.toggleMute = !DataDirector.instance.toggleMute;
    }

    /// <summary>For the given seconds every key but these reads as not pressed (0: the hold ends).</summary>
    public void DisableControlsExcept(float time, List<InputKey> exceptKeys)
    {
        disableTimer = time;
        disableExcept = new List<InputKey>(exceptKeys);
    }

    bool Disabled(InputKey key) => disableTimer > 0f && !disableExcept.Contains(key);

    internal bool KeyDown(InputKey key) => !Disabled(key) && keys.TryGetValue(key, out var k) && Input.GetKeyDown(k);

    internal bool KeyHold(InputKey key) => !Disabled(key) && keys.TryGetValue(key, out var k) && Input.GetKey(k);

    internal bool MovementHeld(MovementDirection direction) => disableTimer <= 0f && Input.GetKey(movement[(int)direction]);

    /// <summary>The key's binding path ("<Keyboard>/t", "<Mouse>/leftButton"), or "" when unbound.</summary>
    public string GetKeyString(InputKey key) => keys.TryGetValue(key, out var k) ? Path(k) : "";

    /// <summary>The binding's index for a movement direction (-1: unbound).</summary>
    public int GetMovementBindingIndex(MovementDirection direction) => (int)direction < movement.Length ? (int)direction : -1;

    public string GetMovementKeyString(MovementDirection direction) => Path(movement[(int)direction]);

    static string Path(KeyCode key)
    {
        switch (key)
        {
            case KeyCode.Mouse0: return "<Mouse>/leftButton";
            case KeyCode.Mouse1: return "<Mouse>/rightButton";
            case KeyCode.Mouse2: return "<Mouse>/middleButton";
            case KeyCode.Return: return "<Keyboard>/enter";
            case KeyCode.LeftControl: return "<Keyboard>/leftCtrl";
            case KeyCode.LeftArrow: return "<Keyboard>/leftArrow";
            case KeyCode.RightArrow: return "<Keyboard>/rightArrow";
            case KeyCode.UpArrow: return "<Keyboard>/upArrow";
            case KeyCode.DownArrow: return "<Keyboard>/downArrow";
            default: return "<Keyboard>/" + key.ToString().ToLowerInvariant();
        }
    }
}
