// Stand-in for Photon Voice 2 (Photon.Voice, Photon.Voice.Unity, Photon.Voice.PUN): a voice client
// of its own (VoiceConnection.Client, a second LoadBalancingClient on the host's relay, in a voice
// room of its own), recorders that read their source (the microphone through MicWrapper, or a
// factory's IAudioReader) in 20 ms frames and send them while TransmitEnabled, to TargetPlayers or to
// everyone in the voice room, and remote voices that a speaker factory gives a Speaker, linked
// through LinkSpeaker; the speaker plays the decoded frames on its AudioSource.
// Voice room events: 201 voice info { 0 voice id, 1 sampling rate, 2 channels, 3 user data },
// 202 frame { 0 voice id, 1 samples }, 203 voice removed { 0 voice id }.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Photon.Voice
{
    public interface IAudioDesc : IDisposable
    {
        int SamplingRate { get; }
        int Channels { get; }
        string Error { get; }
    }

    public interface IDataReader<T> : IDisposable
    {
        bool Read(T[] buffer);
    }

    public interface IAudioReader<T> : IDataReader<T>, IAudioDesc { }

    public class FrameOut<T>
    {
        public FrameOut(T[] buf) { Buf = buf; }

        public T[] Buf { get; private set; }
    }

    public struct VoiceInfo
    {
        public int SamplingRate;
        public int Channels;
        public object UserData;
    }
}

namespace Photon.Voice.Unity
{
    public class RemoteVoiceLink
    {
        internal RemoteVoiceLink(VoiceInfo info, int playerId)
        {
            VoiceInfo = info;
            PlayerId = playerId;
        }

        public VoiceInfo VoiceInfo { get; }
        public int PlayerId { get; }
        public event Action<FrameOut<float>> FloatFrameDecoded;
        internal event Action RemoteVoiceRemoved;

        internal void Decoded(FrameOut<float> frame) => FloatFrameDecoded?.Invoke(frame);
        internal void Removed() => RemoteVoiceRemoved?.Invoke();
    }

    // The microphone. Nothing records here, so it yields silence, paced by the clock: a read succeeds
    // once enough time has passed to fill the buffer.
    public class MicWrapper : IAudioReader<float>
    {
        readonly double startedAt;
        long produced;

        /// <summary>
        /// The device argument is ignored here; Photon Voice's MicWrapper records from the named
        /// Unity microphone device, or the default one for null.
        /// </summary>
        public MicWrapper(string device, int suggestedFrequency)
        {
            SamplingRate = suggestedFrequency > 0 ? suggestedFrequency : 48000;
            Channels = 1;
            startedAt = Time.realtimeSinceStartup;
        }

        public int SamplingRate { get; }
        public int Channels { get; }
        public string Error { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Read(float[] buffer)
        {
            if (buffer == null || Error != null) return false;
            long due = (long)((Time.realtimeSinceStartup - startedAt) * SamplingRate * Channels);
            if (due - produced < buffer.Length) return false;
            Array.Clear(buffer, 0, buffer.Length);
            produced += buffer.Length;
            return true;
        }

        public void Dispose() => Error = "disposed";
    }

    // Processing of the recorder's frames on the same object: with AGC on (and not bypassed) a frame
    // is lifted toward the target level by at most AgcCompressionGain dB.
    public class WebRtcAudioDsp : MonoBehaviour
    {
        /// <summary>
        /// AEC, AecHighPass, ReverseStreamDelayMs, HighPass, NoiseSuppression and VAD are only
        /// stored in this stub and never change a frame, unlike Photon Voice, where WebRTC audio
        /// processing applies them.
        /// </summary>
        public bool AEC { get; set; }
        public bool AecHighPass { get; set; }
        public int ReverseStreamDelayMs { get; set; } = 120;
        public bool HighPass { get; set; }
        public bool NoiseSuppression { get; set; }
        public bool AGC { get; set; } = true;
        public int AgcTargetLevel { get; set; } = 3;
        public int AgcCompressionGain { get; set; } = 9;
        public bool VAD { get; set; }
        public bool Bypass { get; set; }

        internal void Process(float[] frame)
        {
            if (Bypass || !AGC || !isActiveAndEnabled) return;
            float peak = 0f;
            foreach (float s in frame) peak = Math.Max(peak, Math.Abs(s));
            if (peak <= 0f) return;
            float target = (float)Math.Pow(10, -AgcTargetLevel / 20.0);
            float gain = Math.Min(target / peak, (float)Math.Pow(10, AgcCompressionGain / 20.0));
            if (gain <= 1f) return;
            for (int i = 0; i < frame.Length; i++) frame[i] *= gain;
        }
    }

    public class Recorder : MonoBehaviour
    {
        /// <summary>
        /// This stub offers no AudioClip source, which Photon Voice's Recorder also has.
        /// </summary>
        public enum InputSourceType { Microphone, Factory }

        const int FrameMs = 20, MicRate = 48000;
        internal VoiceConnection connection;
        IAudioReader<float> source;
        byte voiceId;
        bool transmitEnabled;

        public bool RecordingEnabled { get; set; } = true;
        public byte InterestGroup { get; set; }
        public int[] TargetPlayers { get; set; }
        public object UserData { get; set; }
        public InputSourceType SourceType { get; set; }
        public Func<IAudioDesc> InputFactory { get; set; }

        public bool TransmitEnabled
        {
            get => transmitEnabled;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => transmitEnabled = value;
        }

        internal byte VoiceId => voiceId;
        internal int SourceRate => source?.SamplingRate ?? MicRate;
        internal int SourceChannels => source?.Channels ?? 1;

        void Update()
        {
            if (!RecordingEnabled || connection == null || connection.Client == null || !connection.Client.InRoom)
            {
                StopVoice();
                return;
            }
            if (voiceId == 0 && !StartVoice()) return;
            int size = Math.Max(1, source.SamplingRate * source.Channels * FrameMs / 1000);
            var dsp = GetComponent<WebRtcAudioDsp>();
            for (int n = 0; n < 10; n++)
            {
                var frame = new float[size];
                if (!source.Read(frame)) break;
                if (dsp != null) dsp.Process(frame);
                if (transmitEnabled) connection.SendFrame(this, frame);
            }
        }

        bool StartVoice()
        {
            source = SourceType == InputSourceType.Factory
                ? InputFactory?.Invoke() as IAudioReader<float>
                : new MicWrapper(null, MicRate);
            if (source == null || source.Error != null || source.SamplingRate <= 0 || source.Channels <= 0) { source = null; return false; }
            voiceId = connection.NextVoiceId();
            connection.SendVoiceInfo(this, null);
            return true;
        }

        void StopVoice()
        {
            if (voiceId == 0) return;
            connection?.SendVoiceRemoved(this);
            voiceId = 0;
            source?.Dispose();
            source = null;
        }

        void OnDisable() => StopVoice();
    }

    // Plays a remote voice's frames on its AudioSource (a looping clip written at the play head).
    public class Speaker : MonoBehaviour
    {
        AudioSource audioSource;
        int writeAt;

        public RemoteVoiceLink RemoteVoice { get; private set; }
        public Action<Speaker> OnRemoteVoiceRemoveAction { get; set; }
        public bool IsLinked => RemoteVoice != null;

        internal void OnRemoteVoiceInfo(RemoteVoiceLink link)
        {
            if (RemoteVoice != null) Unlink();
            RemoteVoice = link;
            audioSource = GetComponent<AudioSource>() ?? gameObject.AddComponent<AudioSource>();
            int rate = Math.Max(1, link.VoiceInfo.SamplingRate), channels = Math.Max(1, link.VoiceInfo.Channels);
            audioSource.clip = AudioClip.Create("voice " + link.PlayerId, rate, channels, rate, true);
            audioSource.loop = true;
            writeAt = 0;
            link.FloatFrameDecoded += OnFrame;
            link.RemoteVoiceRemoved += OnRemoved;
        }

        void OnFrame(FrameOut<float> frame)
        {
            if (audioSource == null || audioSource.clip == null || frame.Buf == null) return;
            var clip = audioSource.clip;
            if (!audioSource.isPlaying)
            {
                audioSource.Play();
                writeAt = audioSource.timeSamples;
            }
            clip.SetData(frame.Buf, writeAt);
            writeAt = (writeAt + frame.Buf.Length / clip.channels) % Math.Max(1, clip.samples);
        }

        void OnRemoved()
        {
            Unlink();
            OnRemoteVoiceRemoveAction?.Invoke(this);
        }

        void Unlink()
        {
            if (RemoteVoice == null) return;
            RemoteVoice.FloatFrameDecoded -= OnFrame;
            RemoteVoice.RemoteVoiceRemoved -= OnRemoved;
            RemoteVoice = null;
            if (audioSource != null) audioSource.Stop();
        }

        void OnDestroy() => Unlink();
    }

    // A voice client: its own LoadBalancingClient, serviced each frame, and the remote voices of its
    // room. A recorder sends through the connection it is the PrimaryRecorder of.
    public class VoiceConnection : MonoBehaviour, IInRoomCallbacks, IMatchmakingCallbacks, IOnEventCallback
    {
        internal const byte VoiceInfoEvent = 201, VoiceFrameEvent = 202, VoiceRemovedEvent = 203;

        readonly Dictionary<(int player, int voice), RemoteVoiceLink> remoteVoices = new Dictionary<(int, int), RemoteVoiceLink>();
        readonly List<Recorder> recorders = new List<Recorder>();
        Recorder primaryRecorder;
        byte lastVoiceId;

        public LoadBalancingClient Client { get; } = new LoadBalancingClient();
        public Func<int, byte, object, Speaker> SpeakerFactory { get; set; }
        public event Action<Speaker> SpeakerLinked;

        public Recorder PrimaryRecorder
        {
            get => primaryRecorder;
            set
            {
                primaryRecorder = value;
                AddRecorder(value);
            }
        }

        protected virtual void Awake() => Client.AddCallbackTarget(this);

        public bool ConnectUsingSettings(AppSettings overwriteSettings) => Client.ConnectUsingSettings(overwriteSettings);

        internal void AddRecorder(Recorder recorder)
        {
            if (recorder == null) return;
            recorder.connection = this;
            if (!recorders.Contains(recorder)) recorders.Add(recorder);
        }

        protected virtual void Update() => Client.Service();

        protected virtual void OnDestroy()
        {
            Client.RemoveCallbackTarget(this);
            Client.Disconnect();
            Client.Service();
        }

        internal byte NextVoiceId() => lastVoiceId = (byte)(lastVoiceId == 255 ? 1 : lastVoiceId + 1);

        Hashtable Info(Recorder r) => new Hashtable
        {
            [(byte)0] = r.VoiceId,
            [(byte)1] = r.SourceRate,
            [(byte)2] = r.SourceChannels,
            [(byte)3] = r.UserData,
        };

        internal void SendVoiceInfo(Recorder r, int[] to) =>
            Client.OpRaiseEvent(VoiceInfoEvent, Info(r), new RaiseEventOptions { TargetActors = to }, SendOptions.SendReliable);

        /// <summary>
        /// Frames go out here as raw float arrays with no encoding, unlike Photon Voice, which
        /// sends them compressed, by default with Opus.
        /// </summary>
        internal void SendFrame(Recorder r, float[] frame) =>
            Client.OpRaiseEvent(VoiceFrameEvent, new Hashtable { [(byte)0] = r.VoiceId, [(byte)1] = frame },
                new RaiseEventOptions { TargetActors = r.TargetPlayers, InterestGroup = r.InterestGroup }, SendOptions.SendUnreliable);

        internal void SendVoiceRemoved(Recorder r) =>
            Client.OpRaiseEvent(VoiceRemovedEvent, new Hashtable { [(byte)0] = r.VoiceId }, new RaiseEventOptions(), SendOptions.SendReliable);

        // The speaker for a new remote voice: the SpeakerFactory's, if one is set.
        protected virtual Speaker CreateSpeaker(int playerId, byte voiceId, object userData) => SpeakerFactory?.Invoke(playerId, voiceId, userData);

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void LinkSpeaker(Speaker speaker, RemoteVoiceLink remoteVoice)
        {
            if (speaker == null || remoteVoice == null) return;
            speaker.OnRemoteVoiceInfo(remoteVoice);
            SpeakerLinked?.Invoke(speaker);
        }

        // Links a speaker to a remote voice already heard whose user data matches.
        public bool AddSpeaker(Speaker speaker, object userData)
        {
            var link = remoteVoices.Values.FirstOrDefault(l => Equals(l.VoiceInfo.UserData, userData));
            if (speaker == null || link == null) return false;
            LinkSpeaker(speaker, link);
            return speaker.RemoteVoice == link;
        }

        public void OnEvent(EventData ev)
        {
            if (!(ev.CustomData is Hashtable data) || !(data[(byte)0] is byte voiceId)) return;
            int player = ev.Sender;
            switch (ev.Code)
            {
                case VoiceInfoEvent:
                    if (remoteVoices.ContainsKey((player, voiceId))) break;
                    var info = new VoiceInfo
                    {
                        SamplingRate = data[(byte)1] is int rate ? rate : 48000,
                        Channels = data[(byte)2] is int ch ? ch : 1,
                        UserData = data[(byte)3],
                    };
                    var link = new RemoteVoiceLink(info, player);
                    remoteVoices[(player, voiceId)] = link;
                    var speaker = CreateSpeaker(player, voiceId, info.UserData);
                    if (speaker != null) LinkSpeaker(speaker, link);
                    break;
                case VoiceFrameEvent:
                    if (remoteVoices.TryGetValue((player, voiceId), out RemoteVoiceLink heard) && data[(byte)1] is float[] samples)
                        heard.Decoded(new FrameOut<float>(samples));
                    break;
                case VoiceRemovedEvent:
                    RemoveVoice(player, voiceId);
                    break;
            }
        }

        void RemoveVoice(int player, int voiceId)
        {
            if (!remoteVoices.TryGetValue((player, voiceId), out RemoteVoiceLink link)) return;
            remoteVoices.Remove((player, voiceId));
            link.Removed();
        }

        void DropAll()
        {
            foreach (var key in remoteVoices.Keys.ToArray()) RemoveVoice(key.player, key.voice);
        }

        // A newcomer hears of the voices already live.
        public void OnPlayerEnteredRoom(Player newPlayer)
        {
            foreach (var r in recorders.ToArray())
                if (r != null && r.VoiceId != 0) SendVoiceInfo(r, new[] { newPlayer.ActorNumber });
        }

        public void OnPlayerLeftRoom(Player otherPlayer)
        {
            foreach (var key in remoteVoices.Keys.Where(k => k.player == otherPlayer.ActorNumber).ToArray()) RemoveVoice(key.player, key.voice);
        }

        public void OnLeftRoom() => DropAll();
        public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
        public void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
        public void OnMasterClientSwitched(Player newMasterClient) { }
        public void OnCreatedRoom() { }
        public void OnCreateRoomFailed(short returnCode, string message) { }
        public void OnJoinedRoom() { }
        public void OnJoinRoomFailed(short returnCode, string message) { }
    }
}

namespace Photon.Voice.PUN
{
    using Photon.Pun;
    using Photon.Voice.Unity;

    // The voice client that follows PUN: while the game is in a room it connects and joins the voice
    // room "<room>_voice_", its player there carrying the game's actor number ("punActorNumber"); a
    // remote voice whose user data is a view id plays on that view's PhotonVoiceView speaker.
    public class PunVoiceClient : VoiceConnection
    {
        const string VoiceRoomSuffix = "_voice_";
        static PunVoiceClient instance;
        string joining;

        public static PunVoiceClient ExistingInstance => instance != null ? instance : null;

        public static PunVoiceClient Instance
        {
            get
            {
                if (instance == null) instance = FindAnyObjectByType<PunVoiceClient>() ?? new GameObject("PunVoiceClient").AddComponent<PunVoiceClient>();
                return instance;
            }
        }

        protected override void Awake()
        {
            if (instance == null) instance = this;
            base.Awake();
        }

        protected override void Update()
        {
            Follow();
            base.Update();
        }

        void Follow()
        {
            string wanted = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.Name + VoiceRoomSuffix : null;
            string current = Client.InRoom ? Client.CurrentRoom.Name : null;
            if (wanted == current) { joining = null; return; }
            if (current != null) { Client.OpLeaveRoom(false); return; }
            if (wanted == null || joining == wanted) return;
            if (!Client.IsConnected)
            {
                if (Client.State != ClientState.ConnectingToMasterServer)
                {
                    Client.AuthValues = PhotonNetwork.AuthValues;
                    Client.NickName = PhotonNetwork.NickName;
                    ConnectUsingSettings(PhotonNetwork.PhotonServerSettings.AppSettings);
                }
                return;
            }
            var mine = new Hashtable { ["punActorNumber"] = PhotonNetwork.LocalPlayer.ActorNumber };
            if (Client.IsConnectedAndReady && Client.OpJoinOrCreateRoom(new EnterRoomParams { RoomName = wanted, RoomOptions = new RoomOptions { IsVisible = false }, PlayerProperties = mine }))
                joining = wanted;
        }

        protected override Speaker CreateSpeaker(int playerId, byte voiceId, object userData) =>
            InstantiateSpeakerForRemoteVoice(playerId, voiceId, userData);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private Speaker InstantiateSpeakerForRemoteVoice(int playerId, byte voiceId, object userData)
        {
            if (!(userData is int viewId))
            {
                Debug.LogWarning($"PunVoiceClient: voice {playerId}/{voiceId} carries no view id; not played.");
                return null;
            }
            var view = PhotonView.Find(viewId);
            var voiceView = view != null ? view.GetComponent<PhotonVoiceView>() : null;
            if (voiceView == null) return null;
            return voiceView.SpeakerInUse;
        }

        protected override void OnDestroy()
        {
            if (instance == this) instance = null;
            base.OnDestroy();
        }
    }

    // Sits beside a PhotonView: the owner's recorder transmits with the view id as its user data,
    // the others' Speaker plays that voice.
    public class PhotonVoiceView : MonoBehaviourPun
    {
        public Speaker SpeakerInUse { get; private set; }

        void Start() => Init();

        public void Init()
        {
            var view = photonView;
            if (view == null) return;
            if (view.IsMine)
            {
                var recorder = GetComponent<Recorder>();
                if (recorder == null) return;
                recorder.UserData = view.ViewID;
                PunVoiceClient.Instance.AddRecorder(recorder);
            }
            else
            {
                SpeakerInUse = GetComponent<Speaker>() ?? gameObject.AddComponent<Speaker>();
                if (!SpeakerInUse.IsLinked) PunVoiceClient.Instance.AddSpeaker(SpeakerInUse, view.ViewID);
            }
        }
    }
}
