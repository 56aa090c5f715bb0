// Stands in for the game's NetworkManager: one per level (a scene object with a PhotonView), it
// follows the Photon room: joining a room loads the lobby menu, leaving it the main menu; a player
// who enters gets an avatar, one who leaves loses it; the host leaving (master switch) ends the
// game for everyone; the kick (123) and ban (124) events naming this player make it leave the room
// (a ban also enters the host's room ban list: NetworkManager.Bans.cs).
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public partial class NetworkManager : MonoBehaviourPunCallbacks, IOnEventCallback
{
    public static NetworkManager instance;

    const byte KickEvent = 123;
    const byte BanEvent = 124;

    void Awake() { instance = this; }

    void OnDestroy() { if (instance == this) instance = null; }

    public override void OnJoinedRoom()
    {
        GameManager.instance.SetGameMode(1);
        var run = RunManager.instance;
        run.lobbyJoin = true;
        run.levelCurrent = run.levelLobbyMenu;
        run.restarting = false;
        run.RestartScene();
    }

    public override void OnLeftRoom()
    {
        bannedUserIds.Clear();
        GameManager.instance.SetGameMode(0);
        var run = RunManager.instance;
        run.levelCurrent = run.levelMainMenu;
        run.levelsCompleted = 0;
        run.restarting = false;
        run.RestartScene();
    }

    public override void OnPlayerEnteredRoom(Player newPlayer)
    {
        PlayerVoiceChat.VoiceTargetPlayersInvalidate();
        if (GameDirector.instance != null && !SemiFunc.IsMainMenu()) PlayerAvatar.Spawn(newPlayer);
        RefuseBanned(newPlayer);
    }

    public override void OnPlayerLeftRoom(Player otherPlayer)
    {
        PlayerVoiceChat.VoiceTargetPlayersInvalidate();
        if (GameDirector.instance == null) return;
        foreach (var avatar in GameDirector.instance.PlayerList.ToArray())
            if (avatar != null && avatar.photonView.OwnerActorNr == otherPlayer.ActorNumber) avatar.Despawn();
    }

    /// <summary>The game has no host migration: when the host leaves, everyone leaves.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnMasterClientSwitched(Player _newMasterClient)
    {
        LeavePhotonRoom();
    }

    public void OnEvent(EventData photonEvent)
    {
        if (photonEvent.Code != KickEvent && photonEvent.Code != BanEvent) return;
        var master = PhotonNetwork.MasterClient;
        if (master == null || photonEvent.Sender != master.ActorNumber) return;
        if (!(photonEvent.CustomData is object[] data) || data.Length == 0 || !(data[0] is int actor)) return;
        if (photonEvent.Code == BanEvent) RememberBan(actor);
        if (actor != PhotonNetwork.LocalPlayer.ActorNumber) return;
        LeavePhotonRoom();
    }

    public void LeavePhotonRoom()
    {
        if (PhotonNetwork.InRoom) PhotonNetwork.LeaveRoom();
    }

    /// <summary>Leaves at once, whatever the level is doing.</summary>
    public void TriggerLeavePhotonRoomForced()
    {
        if (RunManager.instance != null) RunManager.instance.restarting = false;
        LeavePhotonRoom();
    }

    /// <summary>Destroys the level's networked objects (the avatars and the grabbable objects).</summary>
    public void DestroyAll()
    {
        foreach (var view in FindObjectsOfType<PhotonView>())
            if (view != null && view != photonView && view.GetComponent<RunManagerPUN>() == null && view.GetComponent<PunManager>() == null)
                Destroy(view.gameObject);
    }
}
