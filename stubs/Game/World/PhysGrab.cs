// Stands in for the game's grabbing and hurting: PhysGrabObject (a grabbable physics object: who
// holds it, who held it last), its impact detector (breaking loses a valuable's value, at zero it
// is destroyed), its grab area, StaticGrabObject (a fixed grabbable thing such as the truck's
// screen), PhysGrabber (a player's grab beam), HurtCollider (hurts the players it touches),
// ValuableObject, the items and enemies. Grabs and breaks reach every client by RPC.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class PhysGrabObject : MonoBehaviour
{
    public PhotonView photonView;
    public Rigidbody rb;
    public PhysGrabObjectImpactDetector impactDetector;
    /// <summary>The grabbers holding it now.</summary>
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    /// <summary>The player who held it last (kept after the release).</summary>
    public PlayerAvatar lastPlayerGrabbing;
    /// <summary>Broken beyond use, being destroyed.</summary>
    public bool dead;

    public Vector3 centerPoint => transform.position;

    /// <summary>Makes a GameObject (with its PhotonView) grabbable: collider, body, impact detector.</summary>
    internal static PhysGrabObject Make(GameObject go)
    {
        go.layer = LayerMask.NameToLayer("PhysGrabObject");
        go.AddComponent<BoxCollider>();
        go.AddComponent<Rigidbody>();
        var grab = go.AddComponent<PhysGrabObject>();
        go.AddComponent<PhysGrabObjectImpactDetector>();
        grab.Awake();
        return grab;
    }

    void Awake()
    {
        photonView = GetComponent<PhotonView>();
        rb = GetComponent<Rigidbody>();
        impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
    }

    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.SetPositionAndRotation(position, rotation);
    }

    [PunRPC]
    internal void GrabStartedRPC(int _grabberViewID)
    {
        var grabber = PhysGrabber.ByView(_grabberViewID);
        if (grabber == null) return;
        if (!playerGrabbing.Contains(grabber)) playerGrabbing.Add(grabber);
        lastPlayerGrabbing = grabber.playerAvatar;
        grabber.grabbed = true;
        grabber.grabbedPhysGrabObject = this;
    }

    [PunRPC]
    internal void GrabEndedRPC(int _grabberViewID)
    {
        var grabber = PhysGrabber.ByView(_grabberViewID);
        if (grabber == null) return;
        playerGrabbing.Remove(grabber);
        if (grabber.grabbedPhysGrabObject == this) { grabber.grabbed = false; grabber.grabbedPhysGrabObject = null; }
    }

    void Update()
    {
        // Held objects follow the first grabber's beam.
        if (playerGrabbing.Count > 0 && playerGrabbing[0] != null && playerGrabbing[0].physGrabPoint != null)
            transform.position = playerGrabbing[0].physGrabPoint.position;
    }
}

public partial class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public ValuableObject valuableObject;
    /// <summary>The object is not destroyed by breaking (a player's body, a guarded object).</summary>
    public bool destroyDisable;

    void Awake() { physGrabObject = GetComponent<PhysGrabObject>(); }

    void Start()
    {
        if (valuableObject == null) valuableObject = GetComponent<ValuableObject>();
        if (GetComponent<PlayerTumble>() != null || GetComponent<PlayerDeathHead>() != null) destroyDisable = true;
    }

    /// <summary>A hard hit (host): a valuable loses value; everyone is told.</summary>
    public void Break(float valueLost, Vector3 contactPoint, int breakLevel)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || physGrabObject.dead) return;
        if (GameManager.Multiplayer()) physGrabObject.photonView.RPC(nameof(BreakRPC), RpcTarget.All, valueLost, contactPoint, breakLevel, true);
        else BreakRPC(valueLost, contactPoint, breakLevel, true);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    void BreakRPC(float valueLost, Vector3 _contactPoint, int breakLevel, bool _loseValue)
    {
        if (valuableObject == null || !_loseValue) return;
        valuableObject.dollarValueCurrent = Mathf.Max(0f, valuableObject.dollarValueCurrent - valueLost);
        if (valuableObject.dollarValueCurrent <= 0f && !destroyDisable && SemiFunc.IsMasterClientOrSingleplayer())
            DestroyObject(true);
    }

    /// <summary>Destroys the object on every client (host).</summary>
    public void DestroyObject(bool effects)
    {
        if (GameManager.Multiplayer()) physGrabObject.photonView.RPC(nameof(DestroyObjectRPC), RpcTarget.All, effects);
        else DestroyObjectRPC(effects, default);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    void DestroyObjectRPC(bool effects, PhotonMessageInfo _info)
    {
        if (_info.Sender != null && !_info.Sender.IsMasterClient) return;
        physGrabObject.dead = true;
        foreach (var grabber in physGrabObject.playerGrabbing)
            if (grabber != null && grabber.grabbedPhysGrabObject == physGrabObject) { grabber.grabbed = false; grabber.grabbedPhysGrabObject = null; }
        physGrabObject.playerGrabbing.Clear();
        Destroy(gameObject);
    }
}

/// <summary>A part of a grabbable thing that is grabbed as a whole; it keeps the holders' list tidy.</summary>
public partial class PhysGrabObjectGrabArea : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public StaticGrabObject staticGrabObject;

    void Awake()
    {
        physGrabObject = GetComponentInParent<PhysGrabObject>();
        staticGrabObject = GetComponentInParent<StaticGrabObject>();
    }

    /// <summary>Drops holders that stopped holding (their grabber lets go of something else).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        var grabbers = physGrabObject != null ? physGrabObject.playerGrabbing : staticGrabObject != null ? staticGrabObject.playerGrabbing : null;
        if (grabbers == null) return;
        for (int i = grabbers.Count - 1; i >= 0; i--)
        {
            var g = grabbers[i];
            if (g != null && !g.grabbed) grabbers.RemoveAt(i);
        }
    }
}

/// <summary>A fixed thing players can grab (it does not move).</summary>
public partial class StaticGrabObject : MonoBehaviour
{
    public PhotonView photonView;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();

    void Awake()
    {
        photonView = GetComponent<PhotonView>();
        new GameObject("Grab Area").transform.SetParent(transform, false);
        transform.Find("Grab Area").gameObject.AddComponent<PhysGrabObjectGrabArea>();
    }

    [PunRPC]
    internal void GrabStartedRPC(int _grabberViewID)
    {
        var grabber = PhysGrabber.ByView(_grabberViewID);
        if (grabber == null) return;
        if (!playerGrabbing.Contains(grabber)) playerGrabbing.Add(grabber);
        grabber.grabbed = true;
        grabber.grabbedStaticGrabObject = this;
    }

    [PunRPC]
    internal void GrabEndedRPC(int _grabberViewID)
    {
        var grabber = PhysGrabber.ByView(_grabberViewID);
        if (grabber == null) return;
        playerGrabbing.Remove(grabber);
        if (grabber.grabbedStaticGrabObject == this) { grabber.grabbed = false; grabber.grabbedStaticGrabObject = null; }
    }
}

/// <summary>A player's grab beam: grabs one object at a time; the owner starts and ends grabs.</summary>
public partial class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhotonView photonView;
    /// <summary>Where the beam holds what it grabs.</summary>
    public Transform physGrabPoint;
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    public StaticGrabObject grabbedStaticGrabObject;

    int grabDisabledViewID = -1;
    float grabDisabledTimer;

    void Awake()
    {
        playerAvatar = GetComponent<PlayerAvatar>();
        photonView = GetComponent<PhotonView>();
    }

    internal static PhysGrabber ByView(int viewID)
    {
        var view = PhotonView.Find(viewID);
        return view != null ? view.GetComponent<PhysGrabber>() : null;
    }

    void Update()
    {
        if (grabDisabledTimer > 0f && (grabDisabledTimer -= Time.deltaTime) <= 0f) grabDisabledViewID = -1;
        if (physGrabPoint != null) physGrabPoint.position = transform.position + transform.forward * 1.5f + Vector3.up;
    }

    /// <summary>The local player grabs an object (a thing, a tumbling player's body, a death head, the truck screen).</summary>
    internal bool Grab(PhotonView target)
    {
        if (!playerAvatar.isLocal || playerAvatar.isDisabled || target == null) return false;
        if (grabDisabledTimer > 0f && (grabDisabledViewID == -1 || grabDisabledViewID == target.ViewID)) return false;
        if (grabbed) ReleaseObject(-1, 0.1f);
        if (target.GetComponent<PhysGrabObject>() == null && target.GetComponent<StaticGrabObject>() == null) return false;
        if (GameManager.Multiplayer()) target.RPC("GrabStartedRPC", RpcTarget.All, photonView.ViewID);
        else if (target.GetComponent<PhysGrabObject>() != null) target.GetComponent<PhysGrabObject>().GrabStartedRPC(photonView.ViewID);
        else target.GetComponent<StaticGrabObject>().GrabStartedRPC(photonView.ViewID);
        return true;
    }

    /// <summary>Lets go (viewID: only that object, -1 any) and cannot grab again for the given seconds.</summary>
    public void ReleaseObject(int viewID, float disableTimer)
    {
        var view = grabbedPhysGrabObject != null ? grabbedPhysGrabObject.photonView
            : grabbedStaticGrabObject != null ? grabbedStaticGrabObject.photonView : null;
        if (view == null || (viewID != -1 && view.ViewID != viewID)) return;
        grabDisabledTimer = disableTimer;
        if (!playerAvatar.isLocal && GameManager.Multiplayer()) return;
        if (GameManager.Multiplayer()) view.RPC("GrabEndedRPC", RpcTarget.All, photonView.ViewID);
        else if (grabbedPhysGrabObject != null) grabbedPhysGrabObject.GrabEndedRPC(photonView.ViewID);
        else grabbedStaticGrabObject.GrabEndedRPC(photonView.ViewID);
    }

    /// <summary>Makes this player (on its own client) let go of the object and not grab it for the given seconds.</summary>
    public void OverrideGrabRelease(int viewID, float disableTimer)
    {
        if (playerAvatar.isLocal || !GameManager.Multiplayer()) OverrideGrabReleaseRPC(viewID, disableTimer);
        else photonView.RPC(nameof(OverrideGrabReleaseRPC), photonView.Owner, viewID, disableTimer);
    }

    [PunRPC]
    void OverrideGrabReleaseRPC(int _viewID, float _disableTimer)
    {
        ReleaseObject(_viewID, _disableTimer);
        grabDisabledViewID = _viewID;
        grabDisabledTimer = _disableTimer;
    }
}

/// <summary>Hurts the players it touches (an enemy's attack, a swung item).</summary>
public partial class HurtCollider : MonoBehaviour
{
    public Collider Collider;
    public int playerDamage = 25;
    /// <summary>Only detects, never hurts.</summary>
    public bool detectionOnly;
    /// <summary>The enemy this attack belongs to (null: not an enemy's).</summary>
    public Enemy enemyHost;
    public List<PlayerAvatar> ignorePlayers = new List<PlayerAvatar>();
    /// <summary>The grabbable object carrying this collider.</summary>
    public PhysGrabObject parentPhysGrabObject;
    /// <summary>Takes part in physics (hurts what it touches).</summary>
    public bool physLogic = true;
    /// <summary>The player the hurt is blamed on.</summary>
    public PlayerAvatar playerCausingHurt;
    public PlayerAvatar playerCausingHurtOverride;
    readonly Dictionary<PlayerAvatar, float> hitAt = new Dictionary<PlayerAvatar, float>();

    void Awake()
    {
        Collider = GetComponent<Collider>();
        parentPhysGrabObject = GetComponentInParent<PhysGrabObject>();
    }

    void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || detectionOnly || Collider == null || !Collider.enabled) return;
        playerCausingHurt = playerCausingHurtOverride != null ? playerCausingHurtOverride
            : parentPhysGrabObject != null ? parentPhysGrabObject.lastPlayerGrabbing : null;
        if (GameDirector.instance == null) return;
        Bounds reach = Collider.bounds;
        foreach (var player in GameDirector.instance.PlayerList.ToArray())
            if (player != null && !player.deadSet && player.playerAvatarCollision.Collider.bounds.Intersects(reach)
                && player != playerCausingHurt && !ignorePlayers.Contains(player))
                PlayerHurt(player);
    }

    /// <summary>The host's hurt of a touched player (sent to that player's client).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void PlayerHurt(PlayerAvatar _player)
    {
        if (detectionOnly || ignorePlayers.Contains(_player)) return;
        // A touching player is hurt once a second.
        if (hitAt.TryGetValue(_player, out float last) && Time.time - last < 1f) return;
        hitAt[_player] = Time.time;
        var hammer = GetComponentInParent<ItemMeleeInflatableHammer>();
        if (hammer != null) hammer.OnHit();
        int enemyIndex = enemyHost != null && EnemyDirector.instance != null ? EnemyDirector.instance.enemiesSpawned.IndexOf(enemyHost) : -1;
        _player.playerHealth.HurtOther(playerDamage, transform.position, false, enemyIndex);
    }
}

public partial class ValuableObject : MonoBehaviour
{
    public float dollarValueOriginal;
    public float dollarValueCurrent;
}

public partial class ItemBattery : MonoBehaviour
{
    /// <summary>Charge in bars (0..6).</summary>
    public int batteryBars = 6;

    /// <summary>Sets the charge in percent.</summary>
    public void SetBatteryLife(int _batteryLife) { batteryBars = Mathf.Clamp(Mathf.RoundToInt(_batteryLife * 6 / 100f), 0, 6); }
}

public partial class ItemMeleeInflatableHammer : MonoBehaviour
{
    public PhotonView photonView;

    int hits;

    void Awake() { photonView = GetComponent<PhotonView>(); }

    /// <summary>The hammer hits something (host): every fifth hit it pops.</summary>
    public void OnHit()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || ++hits % 5 != 0) return;
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(ExplosionRPC), RpcTarget.All);
        else ExplosionRPC();
    }

    /// <summary>The hammer pops: it shoves the players near it into a tumble.</summary>
    [PunRPC]
    public void ExplosionRPC(PhotonMessageInfo _info = default)
    {
        if (GameDirector.instance == null) return;
        foreach (var player in GameDirector.instance.PlayerList)
            if (player != null && player.isLocal && Vector3.Distance(player.transform.position, transform.position) < 2f)
                player.tumble.TumbleRequest(true, false);
    }
}

/// <summary>A vehicle players sit in (none in these levels: nobody is ever seated).</summary>
public partial class ItemVehicle : MonoBehaviour
{
    static readonly List<ItemVehicle> vehicles = new List<ItemVehicle>();

    public PlayerAvatar seatedDriver;
    public PhysGrabObject physGrabObject;

    void OnEnable() { vehicles.Add(this); }
    void OnDisable() { vehicles.Remove(this); }

    public static ItemVehicle GetVehicleForPlayer(PlayerAvatar player)
    {
        foreach (var v in vehicles) if (v.seatedDriver == player) return v;
        return null;
    }

    public static PlayerAvatar GetSeatedDriverForPhysObject(PhysGrabObject grab)
    {
        foreach (var v in vehicles) if (v.physGrabObject == grab) return v.seatedDriver;
        return null;
    }
}

public enum EnemyState { Roaming, ChasePlayer }

public partial class Enemy : MonoBehaviour
{
    public EnemyState CurrentState = EnemyState.Roaming;
    float chaseDisableTimer;

    /// <summary>Makes a GameObject (with its PhotonView) an enemy with its attack.</summary>
    internal static void Build(GameObject go)
    {
        var enemy = go.AddComponent<Enemy>();
        var attack = new GameObject("Hurt Collider");
        attack.transform.SetParent(go.transform, false);
        attack.AddComponent<SphereCollider>().isTrigger = true;
        attack.AddComponent<HurtCollider>().enemyHost = enemy;
    }

    void Start() { if (EnemyDirector.instance != null) EnemyDirector.instance.enemiesSpawned.Add(this); }

    /// <summary>The enemy stops chasing for the given seconds.</summary>
    public void DisableChase(float time)
    {
        chaseDisableTimer = time;
        if (CurrentState == EnemyState.ChasePlayer) CurrentState = EnemyState.Roaming;
    }

    void Update()
    {
        if (chaseDisableTimer > 0f) { chaseDisableTimer -= Time.deltaTime; return; }
        if (!SemiFunc.IsMasterClientOrSingleplayer() || GameDirector.instance == null) return;
        // Chases a player within 6 m, unless the enemies are kept off them or they are in
        // EnemyDirector.debugNoVision.
        CurrentState = EnemyState.Roaming;
        foreach (var player in GameDirector.instance.PlayerList)
            if (player != null && !player.isDisabled && !player.EnemyInvestigateDisabled && Vector3.Distance(player.transform.position, transform.position) < 6f
                && (EnemyDirector.instance == null || !EnemyDirector.instance.debugNoVision.Contains(player.steamID)))
                CurrentState = EnemyState.ChasePlayer;
    }
}
