// Stands in for the game's PlayerAvatar and its parts: visuals (mesh, right arm), collision, the
// physics pusher, health, tumble (the body as a grabbable object), the death head, cosmetics, the
// vision target, the flashlight aim, the name plate (WorldSpaceUIPlayerName) and the local camera.
// Every client makes an avatar for every player in the room when a level is built (Spawn), with
// fixed view ids (actor x 1000 + part) so the RPCs meet. The owner publishes its name and Steam id
// (PlayerProfileRPC); death, revive and tumble go through the RPCs the game uses.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public partial class PlayerAvatar : MonoBehaviour, IPunObservable
{
    /// <summary>The local player's avatar.</summary>
    public static PlayerAvatar instance;

    public PhotonView photonView;
    public string playerName = "";
    /// <summary>The owner's Steam id, empty until the owner has published its profile.</summary>
    public string steamID = "";
    public bool isLocal;
    public bool deadSet;
    /// <summary>The body is out of play (dead).</summary>
    public bool isDisabled;
    public bool isTumbling;
    public int playerPing;

    public PlayerTumble tumble;
    public PlayerHealth playerHealth;
    public PlayerDeathHead playerDeathHead;
    public PhysGrabber physGrabber;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerAvatarCollision playerAvatarCollision;
    public PlayerCosmetics playerCosmetics;
    public PlayerVisionTarget PlayerVisionTarget;
    public FlashlightLightAim flashlightLightAim;
    public WorldSpaceUIPlayerName worldSpaceUIPlayerName;
    public PlayerVoiceChat voiceChat;
    public bool voiceChatFetched;
    public PlayerLocalCamera localCamera;
    /// <summary>The spectate camera prefab, made when the local player dies.</summary>
    public GameObject spectateCamera;
    /// <summary>Where a spectate camera looks at this player.</summary>
    public Transform spectatePoint;

    float enemyInvestigateDisableTimer;
    float pingTimer;

    // --- Spawning ----------------------------------------------------------------------------

    internal const int ViewsPerActor = 1000;

    /// <summary>Makes the avatar (and its tumble body, death head and voice) of a player; null: single player.</summary>
    internal static PlayerAvatar Spawn(Player owner)
    {
        int actor = owner != null ? owner.ActorNumber : 1;
        bool local = owner == null || owner.IsLocal;
        int baseId = actor * ViewsPerActor;
        Vector3 at = new Vector3(actor * 1.5f, 0f, 0f);

        var go = new GameObject("Player Avatar");
        go.transform.position = at;
        go.layer = LayerMask.NameToLayer("Player");
        var view = go.AddComponent<PhotonView>();
        view.ViewID = baseId + 1;
        var body = go.AddComponent<CapsuleCollider>();
        var avatar = go.AddComponent<PlayerAvatar>();
        avatar.photonView = view;
        avatar.isLocal = local;
        avatar.playerName = owner != null ? owner.NickName : Steamworks.SteamClient.Name;

        var visuals = new GameObject("Visuals");
        visuals.transform.SetParent(go.transform, false);
        avatar.playerAvatarVisuals = visuals.AddComponent<PlayerAvatarVisuals>();
        avatar.playerAvatarVisuals.meshParent = Child(visuals, "Mesh").gameObject;
        var arm = Child(visuals, "Right Arm").gameObject.AddComponent<PlayerAvatarRightArm>();
        arm.grabberTransform = Child(arm.gameObject, "Grabber");
        avatar.playerAvatarVisuals.playerAvatarRightArm = arm;

        avatar.spectatePoint = Child(go, "Spectate Point");
        avatar.spectatePoint.localPosition = new Vector3(0f, 1.5f, 0f);
        avatar.PlayerVisionTarget = go.AddComponent<PlayerVisionTarget>();
        avatar.PlayerVisionTarget.VisionTransform = Child(go, "Vision");
        avatar.PlayerVisionTarget.VisionTransform.localPosition = new Vector3(0f, 1.4f, 0f);
        avatar.flashlightLightAim = go.AddComponent<FlashlightLightAim>();
        avatar.playerAvatarCollision = go.AddComponent<PlayerAvatarCollision>();
        avatar.playerAvatarCollision.Collider = body;
        view.ObservedComponents.Add(avatar);
        view.ObservedComponents.Add(avatar.playerAvatarCollision);
        var pusherGo = Child(go, "Phys Pusher").gameObject;
        pusherGo.layer = go.layer;
        var pusher = pusherGo.AddComponent<PlayerPhysPusher>();
        pusher.Collider = pusherGo.AddComponent<CapsuleCollider>();
        avatar.playerHealth = go.AddComponent<PlayerHealth>();
        avatar.playerCosmetics = go.AddComponent<PlayerCosmetics>();
        avatar.physGrabber = go.AddComponent<PhysGrabber>();
        avatar.physGrabber.physGrabPoint = Child(go, "Grab Point");

        var plate = new GameObject("Player Name");
        avatar.worldSpaceUIPlayerName = plate.AddComponent<WorldSpaceUIPlayerName>();
        avatar.worldSpaceUIPlayerName.playerAvatar = avatar;

        var tumbleGo = new GameObject("Tumble");
        tumbleGo.transform.position = at;
        var tumbleView = tumbleGo.AddComponent<PhotonView>();
        tumbleView.ViewID = baseId + 2;
        var tumbleBody = PhysGrabObject.Make(tumbleGo);
        avatar.tumble = tumbleGo.AddComponent<PlayerTumble>();
        avatar.tumble.playerAvatar = avatar;
        avatar.tumble.physGrabObject = tumbleBody;
        avatar.tumble.photonView = tumbleView;

        var headGo = new GameObject("Death Head");
        headGo.SetActive(false);
        var headView = headGo.AddComponent<PhotonView>();
        headView.ViewID = baseId + 3;
        avatar.playerDeathHead = headGo.AddComponent<PlayerDeathHead>();
        avatar.playerDeathHead.playerAvatar = avatar;
        avatar.playerDeathHead.physGrabObject = PhysGrabObject.Make(headGo);

        var voiceGo = new GameObject("Voice");
        var voiceView = voiceGo.AddComponent<PhotonView>();
        voiceView.ViewID = baseId + 4;
        var voice = PlayerVoiceChat.Make(voiceGo, avatar);
        avatar.voiceChat = voice;
        avatar.voiceChatFetched = true;

        if (local)
        {
            instance = avatar;
            avatar.steamID = Steamworks.SteamClient.SteamId.ToString();
            avatar.playerName = Steamworks.SteamClient.Name;
            PlayerController.Make(avatar);
            avatar.spectateCamera = GameAssets.spectateCamera;
        }
        if (GameDirector.instance != null) GameDirector.instance.PlayerList.Add(avatar);
        return avatar;
    }

    static Transform Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go.transform;
    }

    void Start()
    {
        if (!GameManager.Multiplayer()) return;
        // The owner tells everyone who it is; the others ask the owner, in case its avatar came first.
        if (isLocal) photonView.RPC(nameof(PlayerProfileRPC), RpcTarget.All, playerName, steamID, playerHealth.health, playerHealth.maxHealth);
        else if (photonView.Owner != null) photonView.RPC(nameof(PlayerProfileAskRPC), photonView.Owner);
    }

    [PunRPC]
    void PlayerProfileRPC(string _playerName, string _steamID, int _health, int _maxHealth, PhotonMessageInfo _info)
    {
        if (_info.Sender != null && _info.Sender.ActorNumber != photonView.OwnerActorNr) return;
        playerName = _playerName;
        steamID = _steamID;
        if (isLocal) return;
        playerHealth.health = _health;
        playerHealth.maxHealth = _maxHealth;
    }

    [PunRPC]
    void PlayerProfileAskRPC(PhotonMessageInfo _info)
    {
        if (!isLocal || _info.Sender == null) return;
        photonView.RPC(nameof(PlayerProfileRPC), _info.Sender, playerName, steamID, playerHealth.health, playerHealth.maxHealth);
        // A player who came in late learns that this one is dead or tumbling.
        if (deadSet) photonView.RPC(nameof(PlayerDeadStateRPC), _info.Sender);
        else if (isTumbling) tumble.photonView.RPC("TumbleSetRPC", _info.Sender, true);
    }

    void Update()
    {
        if (enemyInvestigateDisableTimer > 0f) enemyInvestigateDisableTimer -= Time.deltaTime;
        if (isLocal && PhotonNetwork.InRoom && (pingTimer -= Time.deltaTime) <= 0f)
        {
            // The ping is measured as the round trip of a question to the host.
            pingTimer = 2f;
            photonView.RPC(nameof(PingAskRPC), RpcTarget.MasterClient, Time.realtimeSinceStartup);
        }
        // The tumble body travels with the standing avatar and carries it while tumbling.
        if (tumble != null && tumble.physGrabObject != null)
        {
            if (isTumbling) transform.position = tumble.physGrabObject.transform.position;
            else tumble.physGrabObject.transform.position = transform.position;
        }
    }

    /// <summary>The owner sends where its body is; the others put it there.</summary>
    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
    {
        if (stream.IsWriting) stream.SendNext(transform.position);
        else transform.position = (Vector3)stream.ReceiveNext();
    }

    [PunRPC]
    void PingAskRPC(float _sentAt, PhotonMessageInfo _info)
    {
        if (_info.Sender != null) photonView.RPC(nameof(PingAnswerRPC), _info.Sender, _sentAt);
    }

    [PunRPC]
    void PingAnswerRPC(float _sentAt)
    {
        if (!isLocal) return;
        playerPing = Mathf.RoundToInt((Time.realtimeSinceStartup - _sentAt) * 1000f);
        photonView.RPC(nameof(PingRPC), RpcTarget.Others, playerPing);
    }

    [PunRPC]
    void PingRPC(int _ping) { playerPing = _ping; }

    [PunRPC]
    internal void HeadSpectatedRPC(bool _spectated) { playerDeathHead.spectated = _spectated; }

    internal void Despawn()
    {
        if (GameDirector.instance != null) GameDirector.instance.PlayerList.Remove(this);
        if (tumble != null) Destroy(tumble.gameObject);
        if (playerDeathHead != null) Destroy(playerDeathHead.gameObject);
        if (voiceChat != null) Destroy(voiceChat.gameObject);
        if (worldSpaceUIPlayerName != null) Destroy(worldSpaceUIPlayerName.gameObject);
        Destroy(gameObject);
    }

    void OnDestroy()
    {
        if (GameDirector.instance != null) GameDirector.instance.PlayerList.Remove(this);
        if (instance == this) instance = null;
    }

    /// <summary>Enemies do not investigate this player for the given seconds.</summary>
    public void OverrideDisableEnemyInvestigate(float time) { enemyInvestigateDisableTimer = time; }

    /// <summary>Enemies leave this player alone now (neither the body nor the voice draws them).</summary>
    internal bool EnemyInvestigateDisabled => enemyInvestigateDisableTimer > 0f || (voiceChat != null && voiceChat.EnemyInvestigateDisabled);

    /// <summary>Sends a chat message: it shows over the player's head for everyone.</summary>
    internal void ChatMessageSend(string message)
    {
        if (GameManager.Multiplayer()) photonView.RPC(nameof(ChatMessageSendRPC), RpcTarget.All, message);
        else ChatMessageSendRPC(message);
    }

    [PunRPC]
    void ChatMessageSendRPC(string _message)
    {
        if (worldSpaceUIPlayerName != null) worldSpaceUIPlayerName.ShowChat(_message);
    }

    // --- Death and revive ---------------------------------------------------------------------

    /// <summary>The local player dies (enemyIndex: the enemy that killed it, -1 none).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeath(int enemyIndex)
    {
        if (deadSet) return;
        if (GameManager.Multiplayer()) photonView.RPC(nameof(PlayerDeathRPC), RpcTarget.All, enemyIndex);
        else PlayerDeathRPC(enemyIndex);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeathRPC(int enemyIndex, PhotonMessageInfo _info = default) { SetDead(); }

    /// <summary>Tells a player who came in late that this one is dead (no new death).</summary>
    [PunRPC]
    void PlayerDeadStateRPC() { SetDead(); }

    void SetDead()
    {
        if (deadSet) return;
        deadSet = true;
        isDisabled = true;
        playerHealth.health = 0;
        if (isTumbling) tumble.TumbleSet(false, false, true);
        if (physGrabber.grabbed) physGrabber.ReleaseObject(-1, 0.1f);
        var head = playerDeathHead.gameObject;
        head.transform.position = transform.position + Vector3.up;
        head.SetActive(true);
        playerDeathHead.triggered = true;
        playerAvatarVisuals.meshParent.SetActive(false);
        playerAvatarCollision.Collider.enabled = false;
        if (isLocal) SetSpectate();
    }

    /// <summary>The local player starts watching through the spectate camera.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSpectate()
    {
        if (SpectateCamera.instance != null || spectateCamera == null) return;
        Instantiate(spectateCamera);
    }

    /// <summary>Brings a dead player back at the death head (host; everyone follows).</summary>
    public void Revive(bool _revivedByTruck)
    {
        if (!deadSet) return;
        if (GameManager.Multiplayer()) photonView.RPC(nameof(ReviveRPC), RpcTarget.All, _revivedByTruck);
        else ReviveRPC(_revivedByTruck);
    }

    [PunRPC]
    void ReviveRPC(bool _revivedByTruck)
    {
        if (!deadSet) return;
        transform.position = playerDeathHead.transform.position;
        if (playerDeathHead.physGrabObject.playerGrabbing.Count > 0)
            foreach (var grabber in playerDeathHead.physGrabObject.playerGrabbing.ToArray()) grabber.ReleaseObject(-1, 0.1f);
        playerDeathHead.triggered = false;
        playerDeathHead.gameObject.SetActive(false);
        deadSet = false;
        isDisabled = false;
        playerHealth.health = 1;
        playerAvatarVisuals.meshParent.SetActive(true);
        playerAvatarCollision.Collider.enabled = true;
        if (isLocal && SpectateCamera.instance != null) SpectateCamera.instance.StopSpectate();
    }

    /// <summary>The camera eases to a far position (used when the body is moved out of bounds).</summary>
    void OutOfBoundsCameraTransition(Vector3 _position)
    {
        if (isLocal && localCamera != null) localCamera.Teleported();
    }
}

public partial class PlayerAvatarVisuals : MonoBehaviour
{
    /// <summary>The drawn body.</summary>
    public GameObject meshParent;
    public PlayerAvatarRightArm playerAvatarRightArm;
    /// <summary>Where the body is drawn (follows the avatar).</summary>
    public Vector3 visualPosition;

    void LateUpdate() { visualPosition = transform.position; }
}

public partial class PlayerAvatarRightArm : MonoBehaviour
{
    /// <summary>The hand's grab beam origin.</summary>
    public Transform grabberTransform;
}

/// <summary>The avatar's collider: whether it is on (a byte) and its scale, sent to the others.</summary>
public partial class PlayerAvatarCollision : MonoBehaviour, IPunObservable
{
    public CapsuleCollider Collider;
    public PlayerAvatar PlayerAvatar;
    /// <summary>The collision capsule's scale (standing: one).</summary>
    public Vector3 Scale = Vector3.one;

    void Awake() { PlayerAvatar = GetComponent<PlayerAvatar>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
    {
        if (stream.IsWriting)
        {
            stream.SendNext((byte)(Collider != null && Collider.enabled ? 1 : 0));
            stream.SendNext(Scale);
        }
        else
        {
            bool on = (byte)stream.ReceiveNext() != 0;
            Scale = (Vector3)stream.ReceiveNext();
            if (Collider != null) Collider.enabled = on;
        }
    }
}

/// <summary>Pushes loose objects away from the player's body (host side, each physics step).</summary>
public partial class PlayerPhysPusher : MonoBehaviour
{
    public Collider Collider;
    public PlayerAvatar Player;

    void Awake() { Player = GetComponentInParent<PlayerAvatar>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        if (Collider == null || !Collider.enabled || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        foreach (var hit in Physics.OverlapSphere(transform.position, 0.5f, SemiFunc.LayerMaskGetPhysGrabObject(), QueryTriggerInteraction.Ignore))
        {
            var grab = hit.GetComponentInParent<PhysGrabObject>();
            if (grab == null || grab.rb == null || grab.playerGrabbing.Count > 0 || grab == Player.tumble.physGrabObject) continue;
            Vector3 away = grab.transform.position - transform.position;
            away.y = 0f;
            if (away.sqrMagnitude > 0.0001f) grab.rb.linearVelocity += away.normalized * 0.5f;
        }
    }
}

public partial class PlayerHealth : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public int health = 100;
    public int maxHealth = 100;
    float invincibleTimer;

    void Awake() { playerAvatar = GetComponent<PlayerAvatar>(); }

    void Update() { if (invincibleTimer > 0f) invincibleTimer -= Time.deltaTime; }

    /// <summary>The player takes no damage for the given seconds.</summary>
    public void InvincibleSet(float time) { invincibleTimer = time; }

    /// <summary>The local player takes damage; at zero it dies.</summary>
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1)
    {
        if (playerAvatar.deadSet || damage <= 0 || invincibleTimer > 0f) return;
        health = Mathf.Max(0, health - damage);
        if (savingGrace && health == 0) health = 1;
        if (health == 0) playerAvatar.PlayerDeath(enemyIndex);
        else if (GameManager.Multiplayer()) playerAvatar.photonView.RPC(nameof(UpdateHealthRPC), RpcTarget.Others, health, maxHealth);
    }

    /// <summary>Someone else's client hurts this player: the owner is told (HurtOtherRPC).</summary>
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1)
    {
        if (GameManager.Multiplayer()) playerAvatar.photonView.RPC(nameof(HurtOtherRPC), playerAvatar.photonView.Owner, damage, hurtPosition, enemyIndex, false);
        else Hurt(damage, savingGrace, enemyIndex);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    void HurtOtherRPC(int damage, Vector3 hurtPosition, int enemyIndex, bool hurtByHeal, PhotonMessageInfo _info)
    {
        if (!playerAvatar.isLocal) return;
        Hurt(damage, false, enemyIndex);
    }

    /// <summary>Heals a player (from any client); the owner applies it and tells everyone.</summary>
    public void HealOther(int healAmount, bool effect)
    {
        if (GameManager.Multiplayer()) playerAvatar.photonView.RPC(nameof(HealOtherRPC), playerAvatar.photonView.Owner, healAmount, effect);
        else HealOtherRPC(healAmount, effect);
    }

    [PunRPC]
    void HealOtherRPC(int healAmount, bool effect)
    {
        if (playerAvatar.deadSet) return;
        health = Mathf.Min(maxHealth, health + healAmount);
        if (GameManager.Multiplayer()) playerAvatar.photonView.RPC(nameof(UpdateHealthRPC), RpcTarget.Others, health, maxHealth);
    }

    [PunRPC]
    void UpdateHealthRPC(int _health, int _maxHealth)
    {
        health = _health;
        maxHealth = _maxHealth;
    }
}

/// <summary>The player's body as a physics object: a tumbling player can be grabbed and thrown.</summary>
public partial class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    public PhotonView photonView;
    public bool isTumbling;
    float tumbleOverrideTimer;

    /// <summary>For the given seconds a tumbling player cannot get up by itself.</summary>
    public void TumbleOverrideTime(float time) { tumbleOverrideTimer = time; }

    void Update() { if (tumbleOverrideTimer > 0f) tumbleOverrideTimer -= Time.deltaTime; }

    /// <summary>Asks the owner to start or stop tumbling.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleRequest(bool _isTumbling, bool _playerInput)
    {
        if (playerAvatar.isLocal || !GameManager.Multiplayer()) TumbleSet(_isTumbling, _playerInput);
        else
        {
            // The host runs the bodies: the tumble it asks for holds on its side at once.
            if (PhotonNetwork.IsMasterClient && !(playerAvatar.deadSet && _isTumbling)) TumbleSetRPC(_isTumbling);
            photonView.RPC(nameof(TumbleRequestRPC), photonView.Owner, _isTumbling, _playerInput);
        }
    }

    [PunRPC]
    void TumbleRequestRPC(bool _isTumbling, bool _playerInput)
    {
        if (playerAvatar.isLocal) TumbleSet(_isTumbling, _playerInput);
    }

    /// <summary>The owner starts or stops tumbling (_rescue: the dying path ends it) and tells the others.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleSet(bool _isTumbling, bool _playerInput, bool _rescue = false)
    {
        if (playerAvatar.deadSet && _isTumbling) return;
        if (!_isTumbling && _playerInput && tumbleOverrideTimer > 0f) return;
        if (GameManager.Multiplayer()) photonView.RPC(nameof(TumbleSetRPC), RpcTarget.All, _isTumbling);
        else TumbleSetRPC(_isTumbling);
    }

    [PunRPC]
    void TumbleSetRPC(bool _isTumbling)
    {
        isTumbling = _isTumbling;
        playerAvatar.isTumbling = _isTumbling;
        if (!_isTumbling && physGrabObject.playerGrabbing.Count > 0)
            foreach (var grabber in physGrabObject.playerGrabbing.ToArray()) grabber.ReleaseObject(-1, 0.1f);
    }
}

/// <summary>What is left of a dead player: a head others can carry back to be revived.</summary>
public partial class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    /// <summary>The head is out (its player died).</summary>
    public bool triggered;
    /// <summary>Its dead player looks out through it (the spectate camera's Head state).</summary>
    public bool spectated;

    internal void SetSpectated(bool value)
    {
        if (spectated == value) return;
        if (GameManager.Multiplayer()) playerAvatar.photonView.RPC(nameof(PlayerAvatar.HeadSpectatedRPC), RpcTarget.All, value);
        else spectated = value;
    }
}

public partial class PlayerCosmetics : MonoBehaviour
{
    /// <summary>Colour index (MetaManager.colors) per body part; 5 and 6 are the head's top and bottom.</summary>
    public int[] colorsEquipped = new int[8];

    void Awake()
    {
        var avatar = GetComponent<PlayerAvatar>();
        int seed = avatar != null && avatar.photonView != null ? avatar.photonView.ViewID / PlayerAvatar.ViewsPerActor : 0;
        for (int i = 0; i < colorsEquipped.Length; i++) colorsEquipped[i] = (seed + i) % 12;
    }
}

/// <summary>The point enemies (and cameras) look at: the eyes.</summary>
public partial class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

/// <summary>Where a player's flashlight points (sent by the owner).</summary>
public partial class FlashlightLightAim : MonoBehaviour
{
    public Vector3 clientAimPoint;

    void Update() { clientAimPoint = transform.position + Vector3.up * 1.4f + transform.forward * 5f; }
}

/// <summary>The local player's first-person camera.</summary>
public partial class PlayerLocalCamera : MonoBehaviour
{
    /// <summary>The camera jumped: no smoothing from the old position this frame.</summary>
    public bool teleported;

    public void Teleported() { teleported = true; }

    void LateUpdate() { teleported = false; }
}

/// <summary>The name over a player's head (and their chat message).</summary>
public partial class WorldSpaceUIPlayerName : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public TMPro.TextMeshProUGUI text;
    public Vector3 worldPosition;
    /// <summary>How long the name stays shown (the local player looks at them or they talk).</summary>
    public float showTimer;
    public string chatMessage = "";
    float chatTimer;

    void Awake()
    {
        text = gameObject.AddComponent<TMPro.TextMeshProUGUI>();
    }

    internal void ShowChat(string message)
    {
        chatMessage = message;
        chatTimer = 5f;
        showTimer = 5f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (playerAvatar == null) { Destroy(gameObject); return; }
        worldPosition = playerAvatar.transform.position + Vector3.up * 2f;
        bool shown = showTimer > 0f;
        if (showTimer > 0f) showTimer -= Time.deltaTime;
        if (chatTimer > 0f && (chatTimer -= Time.deltaTime) <= 0f) chatMessage = "";
        // The local player sees the names of the living players near them.
        var me = PlayerAvatar.instance;
        if (!playerAvatar.isLocal && !playerAvatar.isDisabled && me != null
            && Vector3.Distance(me.transform.position, playerAvatar.transform.position) < 10f)
            showTimer = Mathf.Max(showTimer, 0.2f);
        text.text = chatMessage.Length > 0 ? playerAvatar.playerName + ": " + chatMessage : playerAvatar.playerName;
        var c = text.color;
        text.color = new Color(c.r, c.g, c.b, shown ? 1f : 0f);
    }
}
