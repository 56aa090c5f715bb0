// Stands in for the game's PlayerController (the local player's body: walks with the movement keys,
// can be held still, kept from turning, made to crawl) and the camera rig around it: CameraPosition,
// CameraAim, CameraZoom, CameraCrouchPosition, PlayerCollisionStand, PlayerCollisionController.
// Made with the local player's avatar in every level but the main menu.
using UnityEngine;

public partial class PlayerController : MonoBehaviour
{
    public static PlayerController instance;

    public PlayerAvatar playerAvatarScript;
    public Rigidbody rb;
    public PlayerCollisionController CollisionController;
    public Vector3 Velocity;
    public Vector3 VelocityRelative;
    /// <summary>The facing to take when the turn hold ends.</summary>
    public Quaternion overrideResetTurnPosition = Quaternion.identity;
    public bool crawling;
    public float moveSpeed = 3f;

    float kinematicTimer;
    float disableTurnTimer;

    internal static void Make(PlayerAvatar avatar)
    {
        var go = new GameObject("Controller");
        go.transform.position = avatar.transform.position;
        go.AddComponent<Rigidbody>();
        go.AddComponent<PlayerCollisionController>();
        var controller = go.AddComponent<PlayerController>();
        controller.playerAvatarScript = avatar;
        var rig = new GameObject("Camera Rig");
        rig.transform.SetParent(go.transform, false);
        rig.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        rig.AddComponent<CameraPosition>();
        rig.AddComponent<CameraAim>();
        rig.AddComponent<CameraZoom>();
        rig.AddComponent<CameraCrouchPosition>();
        go.AddComponent<PlayerCollisionStand>();
        var eye = new GameObject("Main Camera") { tag = "MainCamera" };
        eye.transform.SetParent(rig.transform, false);
        eye.AddComponent<Camera>();
        avatar.localCamera = eye.AddComponent<PlayerLocalCamera>();
        if (AudioManager.instance != null) AudioManager.instance.AudioListener.TargetPositionTransform = eye.transform;
    }

    void Awake()
    {
        instance = this;
        rb = GetComponent<Rigidbody>();
        CollisionController = GetComponent<PlayerCollisionController>();
    }

    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>The body is held still (no physics) for the given seconds.</summary>
    public void Kinematic(float time)
    {
        kinematicTimer = time;
        rb.isKinematic = true;
    }

    /// <summary>The player cannot turn for the given seconds; with reset, the facing snaps to overrideResetTurnPosition.</summary>
    public void OverrideDisableTurn(float time, bool reset)
    {
        disableTurnTimer = time;
        if (reset) transform.rotation = overrideResetTurnPosition;
    }

    public void SetCrawl()
    {
        crawling = true;
        if (CameraCrouchPosition.instance != null) CameraCrouchPosition.instance.Crouch();
    }

    void Update()
    {
        if (kinematicTimer > 0f && (kinematicTimer -= Time.deltaTime) <= 0f) rb.isKinematic = false;
        if (disableTurnTimer > 0f) disableTurnTimer -= Time.deltaTime;
        var avatar = playerAvatarScript;
        if (avatar == null || avatar.isDisabled) return;

        Vector3 input = Vector3.zero;
        if (InputManager.instance != null && kinematicTimer <= 0f && (ChatManager.instance == null || !ChatManager.instance.chatActive))
        {
            if (InputManager.instance.MovementHeld(MovementDirection.Up)) input += Vector3.forward;
            if (InputManager.instance.MovementHeld(MovementDirection.Down)) input -= Vector3.forward;
            if (InputManager.instance.MovementHeld(MovementDirection.Left)) input -= Vector3.right;
            if (InputManager.instance.MovementHeld(MovementDirection.Right)) input += Vector3.right;
        }
        VelocityRelative = input * (crawling ? moveSpeed * 0.5f : moveSpeed);
        Velocity = transform.rotation * VelocityRelative;
        transform.position += Velocity * Time.deltaTime;
        if (CameraPosition.instance != null && CameraPosition.instance.overrideTimer > 0f) return;
        if (!avatar.isTumbling) avatar.transform.SetPositionAndRotation(transform.position, transform.rotation);
        else transform.position = avatar.transform.position;
    }
}

/// <summary>The controller's ground contact: falling is measured from the last ground.</summary>
public partial class PlayerCollisionController : MonoBehaviour
{
    public float fallDistance;

    public void ResetFalling() { fallDistance = 0f; }
}

/// <summary>Checks whether the player has room to stand up.</summary>
public partial class PlayerCollisionStand : MonoBehaviour
{
    public static PlayerCollisionStand instance;

    void Awake() { instance = this; }
}

/// <summary>Where the camera sits (it can be held at a given position for a while).</summary>
public partial class CameraPosition : MonoBehaviour
{
    public static CameraPosition instance;

    public float overrideTimer;
    Vector3 overridePosition;

    void Awake() { instance = this; }

    /// <summary>Holds the camera at the position for the given seconds (0: ends the hold).</summary>
    public void OverridePosition(Vector3 position, float time)
    {
        overridePosition = position;
        overrideTimer = time;
    }

    void LateUpdate()
    {
        if (overrideTimer > 0f) { overrideTimer -= Time.deltaTime; transform.position = overridePosition; }
        else transform.localPosition = new Vector3(0f, CameraCrouchPosition.instance != null && CameraCrouchPosition.instance.crouching ? 0.8f : 1.5f, 0f);
    }
}

/// <summary>The player's aim (mouse look).</summary>
public partial class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;

    public bool overridePlayerAimDisable;

    void Awake() { Instance = this; }

    /// <summary>Ends a hold on the player's aim.</summary>
    public void OverridePlayerAimDisableReset() { overridePlayerAimDisable = false; }
}

public partial class CameraZoom : MonoBehaviour
{
    public static CameraZoom Instance;

    /// <summary>The field of view when not zoomed.</summary>
    public float playerZoomDefault = 70f;

    void Awake() { Instance = this; }
}

/// <summary>Lowers the camera while crouching or crawling.</summary>
public partial class CameraCrouchPosition : MonoBehaviour
{
    public static CameraCrouchPosition instance;

    public bool crouching;

    void Awake() { instance = this; }

    internal void Crouch() { crouching = true; }
}
