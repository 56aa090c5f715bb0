// Stands in for the game's TruckScreenText: the truck's screen in the lobby and the shop. Players
// grab it (a StaticGrabObject) to chat with it; on the host, a player holding it starts the chat
// (StartChat) and keeps holding (HoldChat); held long enough, the truck leaves: the shop goes on to
// the next level, the lobby to the run's level.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class TruckScreenText : MonoBehaviour
{
    public enum ScreenType { TruckLobbyScreen, TruckShopScreen }

    public ScreenType screenType;
    public string screenText = "";

    StaticGrabObject staticGrabObject;
    PhotonView photonView;
    /// <summary>How long the screen has been held in this chat.</summary>
    float chatMessageTimer;
    bool chatActive;

    const float LeaveAfterSeconds = 3f;

    void Awake()
    {
        staticGrabObject = GetComponent<StaticGrabObject>();
        photonView = GetComponent<PhotonView>();
    }

    void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || RunManager.instance == null || RunManager.instance.restarting) return;
        if (staticGrabObject.playerGrabbing.Count == 0)
        {
            chatActive = false;
            chatMessageTimer = 0f;
            return;
        }
        if (!chatActive) StartChat();
        else HoldChat();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void StartChat()
    {
        chatActive = true;
        chatMessageTimer = 0f;
        SetText(screenType == ScreenType.TruckShopScreen ? "Hold to leave the shop" : "Hold to start the level");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void HoldChat()
    {
        chatMessageTimer += Time.deltaTime;
        if (chatMessageTimer < LeaveAfterSeconds) return;
        chatActive = false;
        chatMessageTimer = 0f;
        SetText("Leaving");
        RunManager.instance.ChangeLevel(true, false);
    }

    void SetText(string text)
    {
        if (GameManager.Multiplayer()) photonView.RPC(nameof(TextSetRPC), RpcTarget.All, text);
        else TextSetRPC(text);
    }

    [PunRPC]
    void TextSetRPC(string _text) { screenText = _text; }
}
