// Stands in for the game's PlayerVoiceChat (one per player, on its own object with a PhotonView, a
// Photon Voice Recorder (with its WebRtcAudioDsp) for the local player and a Speaker's AudioSource for the others) and
// AudioLowPassLogic (the voice's volume and muffling). Each frame (Update) the local voice decides
// whether the microphone transmits (mute toggle, push-to-talk), sends its microphone level when it
// changes, and sets whom it talks to (VoiceTargetPlayersSet); every voice sets its volume, follows
// its avatar and is in the lobby mixer (heard everywhere) in menus and while its player is dead.
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using UnityEngine;
using UnityEngine.Audio;

public partial class PlayerVoiceChat : MonoBehaviour
{
    /// <summary>The local player's voice.</summary>
    public static PlayerVoiceChat instance;

    public PhotonView photonView;
    public PlayerAvatar playerAvatar;
    public AudioSource audioSource;
    public AudioLowPassLogic lowPassLogic;
    public AudioLowPassLogic lowPassLogicTTS;
    public Recorder recorder;
    /// <summary>The local microphone is on (not muted); push-to-talk gates only the transmission.</summary>
    public bool microphoneEnabled;
    /// <summary>The local microphone level setting, 0..100.</summary>
    int microphoneVolumeSetting = 100;
    int microphoneVolumeSent = -1;
    /// <summary>The speaker's microphone level as received (1 = 100%).</summary>
    public float microphoneVolumeMultiplier = 1f;
    /// <summary>Heard everywhere at full volume (menus, dead players) rather than from where the player stands.</summary>
    public bool inLobbyMixer = true;
    public AudioMixerSnapshot volumeOn = new AudioMixerSnapshot { name = "Voice On" };
    public AudioMixerSnapshot volumeOff = new AudioMixerSnapshot { name = "Voice Off" };
    /// <summary>While the timer runs, the voice comes from this position instead of the avatar.</summary>
    public Vector3 overridePosition;
    /// <summary>The player has muted their microphone (sent by the player).</summary>
    public bool toggleMute;
    /// <summary>How loud the voice plays now (mean of the samples at the play position).</summary>
    public float clipLoudness;
    static readonly float[] samples = new float[256];
    public float overridePositionTimer;

    static bool voiceTargetsInvalid = true;
    bool lobbyBefore = true;
    float enemyInvestigateDisableTimer;

    internal static PlayerVoiceChat Make(GameObject go, PlayerAvatar avatar)
    {
        var voice = go.AddComponent<PlayerVoiceChat>();
        voice.playerAvatar = avatar;
        voice.photonView = go.GetComponent<PhotonView>();
        if (DataDirector.instance != null) voice.microphoneVolumeSetting = DataDirector.instance.SettingValueFetch(DataDirector.Setting.MicVolume);
        voice.audioSource = go.AddComponent<AudioSource>();
        voice.lowPassLogic = go.AddComponent<AudioLowPassLogic>();
        var tts = new GameObject("TTS");
        tts.transform.SetParent(go.transform, false);
        tts.AddComponent<AudioSource>();
        voice.lowPassLogicTTS = tts.AddComponent<AudioLowPassLogic>();
        if (avatar.isLocal)
        {
            instance = voice;
            voiceTargetsInvalid = true;
            voice.recorder = go.AddComponent<Recorder>();
            go.AddComponent<WebRtcAudioDsp>();
        }
        // Links the local Recorder to the voice client, or gives a remote voice its Speaker.
        go.AddComponent<PhotonVoiceView>();
        return voice;
    }

    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Puts the voice in the lobby mixer (heard everywhere) or back in the level's.</summary>
    public void ToggleMixer(bool _lobby, bool _force)
    {
        if (inLobbyMixer == _lobby && !_force) return;
        inLobbyMixer = _lobby;
    }

    internal void MicrophoneVolumeSet(int volume) { microphoneVolumeSetting = Mathf.Clamp(volume, 0, 100); }

    public void OverrideDisableEnemyInvestigate(float time) { enemyInvestigateDisableTimer = time; }

    internal bool EnemyInvestigateDisabled => enemyInvestigateDisableTimer > 0f;

    /// <summary>The voice targets are worked out again on the next Update (players came or went).</summary>
    public static void VoiceTargetPlayersInvalidate() { voiceTargetsInvalid = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (enemyInvestigateDisableTimer > 0f) enemyInvestigateDisableTimer -= Time.deltaTime;
        if (playerAvatar == null) return;

        // The game moves the voice between mixers when its player dies or comes back, and in menus.
        bool lobby = SemiFunc.MenuLevel() || playerAvatar.deadSet;
        if (lobby != lobbyBefore) { lobbyBefore = lobby; ToggleMixer(lobby, false); }

        if (overridePositionTimer > 0f) { overridePositionTimer -= Time.deltaTime; transform.position = overridePosition; }
        else transform.position = playerAvatar.transform.position + Vector3.up * 1.5f;

        if (playerAvatar.isLocal)
        {
            var data = DataDirector.instance;
            bool pushToTalk = AudioManager.instance != null && AudioManager.instance.pushToTalk;
            if (data != null && data.toggleMute != toggleMute)
            {
                toggleMute = data.toggleMute;
                if (GameManager.Multiplayer()) photonView.RPC(nameof(ToggleMuteRPC), RpcTarget.Others, toggleMute);
            }
            microphoneEnabled = data != null && !data.toggleMute;
            bool transmit = microphoneEnabled && (!pushToTalk || SemiFunc.InputHold(InputKey.PushToTalk));
            if (recorder != null && recorder.TransmitEnabled != transmit) recorder.TransmitEnabled = transmit;
            if (microphoneVolumeSetting != microphoneVolumeSent && GameManager.Multiplayer())
            {
                microphoneVolumeSent = microphoneVolumeSetting;
                photonView.RPC(nameof(MicrophoneVolumeSettingRPC), RpcTarget.Others, microphoneVolumeSetting);
            }
            microphoneVolumeMultiplier = microphoneVolumeSetting / 100f;
            if (voiceTargetsInvalid && GameManager.Multiplayer())
            {
                voiceTargetsInvalid = false;
                var players = PhotonNetwork.PlayerListOthers;
                var targets = new int[players.Length];
                for (int i = 0; i < players.Length; i++) targets[i] = players[i].ActorNumber;
                VoiceTargetPlayersSet(targets);
            }
        }

        float category = DataDirector.instance != null
            ? DataDirector.instance.SettingValueFetch(DataDirector.Setting.Voice) * DataDirector.instance.SettingValueFetch(DataDirector.Setting.Master) * 0.0001f
            : 1f;
        lowPassLogic.Volume = playerAvatar.isLocal ? 0f : category * microphoneVolumeMultiplier;
        lowPassLogicTTS.Volume = playerAvatar.isLocal ? 0f : category;

        clipLoudness = 0f;
        if (audioSource.isPlaying && audioSource.clip != null)
        {
            audioSource.clip.GetData(samples, audioSource.timeSamples);
            foreach (var s in samples) clipLoudness += Mathf.Abs(s);
            clipLoudness /= samples.Length;
        }
    }

    [PunRPC]
    void ToggleMuteRPC(bool _toggleMute) { toggleMute = _toggleMute; }

    /// <summary>The local voice is sent only to these players.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void VoiceTargetPlayersSet(int[] _voiceActorNumbers)
    {
        if (recorder != null) recorder.TargetPlayers = _voiceActorNumbers;
    }

    [PunRPC]
    void MicrophoneVolumeSettingRPC(int _volume)
    {
        microphoneVolumeMultiplier = Mathf.Clamp(_volume, 0, 100) / 100f;
    }
}

/// <summary>A voice's volume and muffling (behind walls), applied to its AudioSource each frame.</summary>
public partial class AudioLowPassLogic : MonoBehaviour
{
    public float Volume = 1f;
    AudioSource source;

    void Awake() { source = GetComponent<AudioSource>(); }

    void LateUpdate()
    {
        if (source != null) source.volume = Volume;
    }
}
