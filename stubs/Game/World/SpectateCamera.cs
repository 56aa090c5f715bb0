// Stands in for the game's SpectateCamera (the dead player's camera: it follows a living player,
// switched with the spectate keys; in the Head state it looks from the player's own death head),
// SemiUI and SpectateHeadUI (the head energy hint of a dead player looking out through their head).
// The camera is made from a prefab when the local player dies (PlayerAvatar.SetSpectate) and ends
// on revive (StopSpectate).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class SpectateCamera : MonoBehaviour
{
    public static SpectateCamera instance;

    public enum State { Head, Normal }

    public State currentState = State.Normal;
    /// <summary>The state was just entered (its first frame has not run).</summary>
    public bool stateImpulse = true;
    public float stateTimer;

    public Camera MainCamera;
    public Camera TopCamera;
    public Transform normalTransformPivot;
    public Transform normalTransformDistance;
    public float normalAimHorizontal;
    public float normalAimVertical;
    public float normalMaxDistance = 3f;
    public Vector3 normalPreviousPosition;
    public float previousFarClipPlane;

    /// <summary>The player watched, and one forced by the game (a cut-scene) that wins over it.</summary>
    public PlayerAvatar player;
    public PlayerAvatar playerOverride;
    public int currentPlayerListIndex;

    /// <summary>The death head's energy to move about (Head state).</summary>
    public float headEnergy = 1f;
    public bool headEnergyEnough = true;
    public float headEnergyPauseTimer;

    /// <summary>The room's sound follows the watched player.</summary>
    public float roomVolume = 1f;

    bool teleportImpulse;

    /// <summary>The camera prefab: a camera on a pivot and an arm, looking at the watched player.</summary>
    internal static void Build(GameObject go)
    {
        var cam = go.AddComponent<SpectateCamera>();
        var pivot = new GameObject("Pivot").transform;
        pivot.SetParent(go.transform, false);
        var distance = new GameObject("Distance").transform;
        distance.SetParent(pivot, false);
        distance.localPosition = new Vector3(0f, 0f, -2f);
        var main = new GameObject("Main Camera") { tag = "MainCamera" };
        main.transform.SetParent(distance, false);
        var top = new GameObject("Top Camera");
        top.transform.SetParent(main.transform, false);
        cam.normalTransformPivot = pivot;
        cam.normalTransformDistance = distance;
        cam.MainCamera = main.AddComponent<Camera>();
        cam.TopCamera = top.AddComponent<Camera>();
    }

    void Awake()
    {
        instance = this;
        previousFarClipPlane = MainCamera != null ? MainCamera.farClipPlane : 0f;
    }

    void Start()
    {
        if (AudioManager.instance != null && MainCamera != null) AudioManager.instance.AudioListener.TargetPositionTransform = MainCamera.transform;
        PlayerSwitch(true);
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public bool CheckState(State state) => currentState == state;

    void Update()
    {
        stateTimer -= Time.deltaTime;
        if (currentState == State.Normal) StateNormal();
        else StateHead();
        RoomVolumeLogic();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void StateNormal()
    {
        stateImpulse = false;
        if (PlayerAvatar.instance != null && PlayerAvatar.instance.playerDeathHead != null) PlayerAvatar.instance.playerDeathHead.SetSpectated(false);
        if (SemiFunc.InputDown(InputKey.SpectateNext)) PlayerSwitch(true);
        else if (SemiFunc.InputDown(InputKey.SpectatePrevious)) PlayerSwitch(false);
        else if (SemiFunc.InputDown(InputKey.SpectatePlayer) && PlayerAvatar.instance != null && PlayerAvatar.instance.deadSet)
        {
            currentState = State.Head;
            stateImpulse = true;
            return;
        }
        if (player == null || player.isDisabled) PlayerSwitch(true);
        UpdatePlayer();
    }

    void StateHead()
    {
        stateImpulse = false;
        if (PlayerAvatar.instance != null && PlayerAvatar.instance.playerDeathHead != null) PlayerAvatar.instance.playerDeathHead.SetSpectated(true);
        // Moving the head costs energy; it comes back after a pause.
        bool moving = InputManager.instance != null && (InputManager.instance.MovementHeld(MovementDirection.Up) || InputManager.instance.MovementHeld(MovementDirection.Down)
            || InputManager.instance.MovementHeld(MovementDirection.Left) || InputManager.instance.MovementHeld(MovementDirection.Right));
        if (moving && headEnergyEnough) { headEnergy = Mathf.Max(0f, headEnergy - Time.deltaTime * 0.5f); headEnergyPauseTimer = 1f; }
        else if (headEnergyPauseTimer > 0f) headEnergyPauseTimer -= Time.deltaTime;
        else headEnergy = Mathf.Min(1f, headEnergy + Time.deltaTime * 0.1f);
        headEnergyEnough = headEnergy > 0.25f;
        if (PlayerAvatar.instance != null && PlayerAvatar.instance.playerDeathHead != null)
            normalTransformPivot.position = PlayerAvatar.instance.playerDeathHead.transform.position;
        if (SemiFunc.InputDown(InputKey.SpectateNext)) { currentState = State.Normal; stateImpulse = true; }
    }

    /// <summary>Follows the watched player (the pivot sits at their spectate point).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlayer()
    {
        var target = playerOverride != null ? playerOverride : player;
        if (target == null || target.spectatePoint == null) return;
        Vector3 point = target.spectatePoint.position;
        normalTransformPivot.position = teleportImpulse ? point : Vector3.Lerp(normalPreviousPosition, point, 0.5f);
        normalPreviousPosition = normalTransformPivot.position;
        normalTransformPivot.rotation = Quaternion.Euler(normalAimVertical, normalAimHorizontal, 0f);
        normalTransformDistance.localPosition = new Vector3(0f, 0f, -Mathf.Min(normalMaxDistance, 2f));
        teleportImpulse = false;
        if (target.worldSpaceUIPlayerName != null) SemiFunc.HUDSpectateSetName(target.playerName);
    }

    /// <summary>Watches the next (or previous) living player in GameDirector's list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void PlayerSwitch(bool _next = true)
    {
        var list = GameDirector.instance != null ? GameDirector.instance.PlayerList : null;
        if (list == null || list.Count == 0) return;
        for (int step = 1; step <= list.Count; step++)
        {
            int index = ((currentPlayerListIndex + (_next ? step : -step)) % list.Count + list.Count) % list.Count;
            var candidate = list[index];
            if (candidate == null || candidate.isDisabled) continue;
            currentPlayerListIndex = index;
            player = candidate;
            normalAimHorizontal = candidate.transform.eulerAngles.y;
            CameraTeleportImpulse();
            SemiFunc.HUDSpectateSetName(candidate.playerName);
            SemiFunc.LightManagerSetCullTargetTransform(candidate.transform);
            return;
        }
    }

    /// <summary>The room's volume follows the player watched: full near them, lower far away.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void RoomVolumeLogic()
    {
        var target = playerOverride != null ? playerOverride : player;
        roomVolume = target != null ? 1f : 0.5f;
    }

    /// <summary>The next follow jumps straight to the player (no easing).</summary>
    public void CameraTeleportImpulse() { teleportImpulse = true; }

    public void StopSpectate()
    {
        if (AudioManager.instance != null && PlayerAvatar.instance != null && PlayerAvatar.instance.localCamera != null)
            AudioManager.instance.AudioListener.TargetPositionTransform = PlayerAvatar.instance.localCamera.transform;
        SemiFunc.HUDSpectateSetName("");
        Destroy(gameObject);
        if (instance == this) instance = null;
    }
}

/// <summary>A HUD element: shown unless hidden this frame (Hide is called every frame to keep it away).</summary>
public partial class SemiUI : MonoBehaviour
{
    public bool hidden;
    float hideTimer;

    public void Hide() { hideTimer = 0.1f; hidden = true; }

    protected virtual void Update()
    {
        if (hideTimer > 0f) hideTimer -= Time.deltaTime;
        else hidden = false;
    }
}

/// <summary>The dead player's head energy, shown while they look out through their head.</summary>
public partial class SpectateHeadUI : SemiUI
{
    public static SpectateHeadUI instance;

    /// <summary>What the hint shows ("" when there is nothing to show).</summary>
    public string text = "";

    void Awake() { instance = this; }

    protected override void Update()
    {
        base.Update();
        var cam = SpectateCamera.instance;
        text = hidden || cam == null || !cam.CheckState(SpectateCamera.State.Head) ? ""
            : "head energy " + Mathf.RoundToInt(cam.headEnergy * 100f) + "%" + (cam.headEnergyEnough ? "" : " (resting)");
    }
}
