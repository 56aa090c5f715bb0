using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.Unity;
using SharePermissions.Core;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.Voice;

/// <summary>
/// The private channel's own Photon Voice client, on a "SP_PrivateVoice" object that lives for the
/// whole game. It joins the voice room the channel names (beside the game's public voice, on the same
/// voice app), sends the microphone through its own recorder fed by the mic tee, and plays members
/// through <see cref="PrivateSpeakers"/>. <see cref="PrivateVoiceDriver"/> tells it what to do each tick.
/// </summary>
internal sealed class PrivateVoiceClient : MonoBehaviour
{
    private const string ObjectName = "SP_PrivateVoice";

    /// <summary>The voice-room player property that carries a member's mute state.</summary>
    private const string MutedProperty = "spMuted";

    /// <summary>Connects, joins and leaves are asked at most this often while the channel is not live.</summary>
    private const float AttemptIntervalSeconds = 1f;

    internal static PrivateVoiceClient? Instance { get; private set; }

    /// <summary>True once Init created the client, even if something destroyed it since.</summary>
    internal static bool EverCreated { get; private set; }

    private VoiceConnection? connection;

    private float nextAttemptAt;

    // The mute state as last published, and the voice room it was published in.
    private bool publishedMuted;
    private string publishedRoom = "";

    /// <summary>The recorder that sends into the private room; null until the mic tee is live, and the
    /// client only listens until then.</summary>
    internal Recorder? PrivateRecorder { get; private set; }

    /// <summary>The voice client's connection to the voice server.</summary>
    internal LoadBalancingClient? Client => connection != null ? connection.Client : null;

    internal static void Init()
    {
        if (Instance != null) return;
        var go = new GameObject(ObjectName);
        DontDestroyOnLoad(go);
        go.AddComponent<PrivateVoiceClient>();
    }

    private void Awake()
    {
        Instance = this;
        EverCreated = true;
        connection = gameObject.AddComponent<VoiceConnection>();
        // Members' streams get the mod's own speakers, refused for anyone not in the channel.
        connection.SpeakerFactory = (playerId, voiceId, userData) => PrivateSpeakers.Create(playerId, userData);
        connection.SpeakerLinked += PrivateSpeakers.AttachAmplitude;
    }

    private void Update()
    {
        // The tee copies the microphone only while the channel is on for this client.
        PrivateVoiceGate.WantCapture = PrivateVoiceChannel.LocalActive;
    }

    private void OnDestroy()
    {
        PrivateVoiceGate.WantCapture = false;
        if (ReferenceEquals(Instance, this)) Instance = null;
    }

    /// <summary>
    /// Works toward being in <paramref name="roomName"/>: builds the recorder once the mic tee is live,
    /// connects with the game's voice settings, leaves any other room, then joins or creates this one.
    /// Safe to call every tick.
    /// </summary>
    internal void Provision(string roomName)
    {
        if (PrivateRecorder == null && MicTee.IsLive) BuildRecorder();
        KeepActorClaim();

        LoadBalancingClient? client = Client;
        if (client == null || string.IsNullOrEmpty(roomName)) return;
        if (client.InRoom && client.CurrentRoom != null && client.CurrentRoom.Name == roomName) return;

        float now = Time.realtimeSinceStartup;
        if (now < nextAttemptAt) return;
        nextAttemptAt = now + AttemptIntervalSeconds;

        if (client.InRoom)
        {
            client.OpLeaveRoom(false);
            return;
        }
        if (client.IsConnectedAndReady)
        {
            client.OpJoinOrCreateRoom(new EnterRoomParams
            {
                RoomName = roomName,
                RoomOptions = new RoomOptions { IsVisible = false, PublishUserId = true }
            });
            return;
        }
        if (!client.IsConnected) Connect(client);
    }

    /// <summary>True while the client sits in <paramref name="roomName"/>.</summary>
    internal bool ChannelLive(string roomName)
    {
        LoadBalancingClient? client = Client;
        return client != null && client.InRoom && client.CurrentRoom != null
            && !string.IsNullOrEmpty(roomName) && client.CurrentRoom.Name == roomName;
    }

    /// <summary>Publishes this member's mute state to the others in the voice room, when it changed
    /// or the room did.</summary>
    internal void PublishMuted(bool muted)
    {
        LoadBalancingClient? client = Client;
        if (client == null || !client.InRoom || client.CurrentRoom == null || client.LocalPlayer == null) return;
        string room = client.CurrentRoom.Name;
        if (muted == publishedMuted && room == publishedRoom) return;
        if (!client.LocalPlayer.SetCustomProperties(new Hashtable { { MutedProperty, muted } })) return;
        publishedMuted = muted;
        publishedRoom = room;
    }

    /// <summary>Whether the member playing as <paramref name="actor"/> published a muted microphone.
    /// False when unknown.</summary>
    internal bool RemoteMuted(int actor)
    {
        Room? room = Client?.CurrentRoom;
        string? steamId = PlayerRegistry.Instance.TryGetSteamId(actor);
        if (room == null || room.Players == null || string.IsNullOrEmpty(steamId)) return false;
        foreach (var entry in room.Players)
        {
            Player player = entry.Value;
            if (player == null || player.IsLocal || player.UserId != steamId) continue;
            return player.CustomProperties != null
                && player.CustomProperties.TryGetValue(MutedProperty, out object value)
                && value is bool muted && muted;
        }
        return false;
    }

    /// <summary>Leaves the voice server and drops every member's speaker. The recorder stays, silent,
    /// for the next channel.</summary>
    internal void TearDown()
    {
        if (PrivateRecorder != null && PrivateRecorder.TransmitEnabled) PrivateRecorder.TransmitEnabled = false;
        LoadBalancingClient? client = Client;
        if (client != null && client.IsConnected) client.Disconnect();
        PrivateSpeakers.DestroyAll();
        publishedRoom = "";
        nextAttemptAt = 0f;
    }

    private void Connect(LoadBalancingClient client)
    {
        // The game's own voice app and region, so the private room sits beside the public voice.
        AppSettings settings = PhotonNetwork.PhotonServerSettings.AppSettings.GetCopy();
        settings.AppIdRealtime = settings.AppIdVoice;
        if (!string.IsNullOrEmpty(PhotonNetwork.CloudRegion)) settings.FixedRegion = PhotonNetwork.CloudRegion;
        // Members are matched by Steam id, which the game uses as the Photon user id.
        string? userId = PhotonNetwork.LocalPlayer?.UserId;
        if (!string.IsNullOrEmpty(userId)) client.UserId = userId;
        if (!connection!.ConnectUsingSettings(settings))
            Plugin.Logger.LogWarning("Private voice: the voice client could not start connecting");
    }

    private void BuildRecorder()
    {
        var go = new GameObject("SP_PrivateRecorder");
        go.transform.SetParent(transform, false);
        Recorder recorder = go.AddComponent<Recorder>();
        recorder.SourceType = Recorder.InputSourceType.Factory;
        recorder.InputFactory = () => new TeeAudioReader();
        recorder.TransmitEnabled = false;
        PrivateVoiceDsp.Mirror(go);
        PrivateRecorder = recorder;
        KeepActorClaim();
        connection!.PrimaryRecorder = recorder;
        recorder.RecordingEnabled = true;
        Plugin.Logger.LogInfo($"Private voice: recorder built on the mic tee ({MicTee.SamplingRate} Hz, {MicTee.Channels} ch)");
    }

    // Every stream carries this client's game actor number, which PrivateSpeakers on the other end
    // checks against the channel's members.
    private void KeepActorClaim()
    {
        if (PrivateRecorder == null) return;
        int actor = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0;
        if (actor > 0 && !(PrivateRecorder.UserData is int claimed && claimed == actor))
            PrivateRecorder.UserData = actor;
    }
}
