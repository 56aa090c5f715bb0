// Stand-in for UnityEngine.AudioClip, AudioSource, AudioSettings, AudioClipLoadType and
// UnityEngine.Audio.AudioMixerGroup and AudioMixerSnapshot. A clip really holds its samples; a source plays on the virtual
// clock (Time.realtimeSinceStartup): isPlaying lasts the clip's length, timeSamples advances.
using System;

namespace UnityEngine
{
    public enum AudioClipLoadType { DecompressOnLoad, CompressedInMemory, Streaming }

    public sealed class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        internal int frequency;
        internal float length => frequency > 0 ? (float)samples / frequency : 0f;
        /// <summary>
        /// Always DecompressOnLoad here; Unity reports the load type the clip was imported with.
        /// </summary>
        public AudioClipLoadType loadType => AudioClipLoadType.DecompressOnLoad;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        // offsetSamples counts sample frames (one per channel group), as Unity does.
        public bool SetData(float[] source, int offsetSamples)
        {
            if (source == null || channels == 0) return false;
            int at = offsetSamples * channels;
            for (int i = 0; i < source.Length; i++) data[(at + i) % data.Length] = source[i];
            return true;
        }
        public bool GetData(float[] target, int offsetSamples)
        {
            if (target == null || channels == 0 || data.Length == 0) return false;
            int at = offsetSamples * channels;
            for (int i = 0; i < target.Length; i++) target[i] = data[(at + i) % data.Length];
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        [NonSerialized] float startedAt = -1;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerPause { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        float Elapsed => (Time.realtimeSinceStartup - startedAt) * Math.Abs(pitch);

        public bool isPlaying =>
            startedAt >= 0 && clip != null && isActiveAndEnabled && (loop || Elapsed < clip.length);

        public int timeSamples
        {
            get
            {
                if (!isPlaying || clip.samples == 0) return 0;
                return (int)(Elapsed * clip.frequency) % clip.samples;
            }
        }

        public void Play() { if (clip != null && isActiveAndEnabled) startedAt = Time.realtimeSinceStartup; }
        public void Stop() => startedAt = -1;
        /// <summary>
        /// Unity's PlayOneShot leaves clip unchanged; here c becomes clip only if none is set, and
        /// timing restarts, so isPlaying follows clip's length.
        /// </summary>
        public void PlayOneShot(AudioClip c) { if (c != null && isActiveAndEnabled) { clip ??= c; startedAt = Time.realtimeSinceStartup; } }

        void OnEnable() { if (playOnAwake && clip != null) Play(); }
        void OnDisable() => Stop();
    }

    public static class AudioSettings
    {
        /// <summary>
        /// Fixed at 48000 here; Unity reports the output device's actual rate.
        /// </summary>
        public static int outputSampleRate => 48000;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }

    /// <summary>A mixer snapshot: TransitionTo makes it the mixer's active one.</summary>
    public class AudioMixerSnapshot : Object
    {
        internal static AudioMixerSnapshot active;
        /// <summary>
        /// timeToReach is ignored and the switch is instant; Unity blends over that time.
        /// </summary>
        public void TransitionTo(float timeToReach) => active = this;
    }
}
