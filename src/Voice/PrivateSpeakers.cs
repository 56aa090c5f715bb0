using System.Collections.Generic;
using Photon.Voice;
using Photon.Voice.Unity;
using SharePermissions.Core;
using SharePermissions.Players;
using UnityEngine;
using UnityEngine.Audio;
namespace SharePermissions.Voice;

internal static class PrivateSpeakers
{
	private const int AmplitudeStaleMs = 300;

	private sealed class Entry
	{
		internal GameObject Go;

		internal Speaker Speaker;

		internal AudioSource Source;

		internal PrivateSpeakerGain Gain;

		internal int Actor;

		internal volatile float Amplitude;

		internal volatile int LastFrameTick;
	}

	private static readonly Dictionary<int, Entry> ByPlayerId = new Dictionary<int, Entry>();

	private static readonly HashSet<Speaker> AmplitudeAttached = new HashSet<Speaker>();

	private static float volume = 1f;

	internal static Speaker Create(int playerId, object userData)
	{
		// userData must carry a positive int actor number. Anything else is refused.
		int actor = ((userData is int claimed) ? claimed : 0);
		if (actor <= 0)
		{
			Plugin.Logger.LogWarning($"Private voice: stream {playerId} carried no usable actor claim - refusing");
			return null;
		}
		if (!PrivateVoiceChannel.IsMemberActor(actor))
		{
			Plugin.Logger.LogWarning($"Private voice: stream from non-member actor {actor} - refusing to play");
			return null;
		}
		// Only one stream may hold each actor; a second stream claiming it gets no speaker.
		foreach (KeyValuePair<int, Entry> item in ByPlayerId)
		{
			if (item.Key != playerId && item.Value.Actor == actor)
			{
				Plugin.Logger.LogWarning($"Private voice: actor {actor} already claimed by another stream - refusing");
				return null;
			}
		}
		// A repeat Create for the same playerId returns the existing speaker.
		if (ByPlayerId.TryGetValue(playerId, out var value))
		{
			return value.Speaker;
		}
		GameObject gameObject = new GameObject($"SP_PrivSpeaker_a{actor}");
		// Survives scene loads. It is removed only by the remove callback or by DestroyAll.
		Object.DontDestroyOnLoad(gameObject);
		AudioSource audioSource = gameObject.AddComponent<AudioSource>();
		// Plays as 2D audio with no doppler, at Unity's highest priority (0).
		audioSource.spatialBlend = 0f;
		audioSource.mute = false;
		audioSource.dopplerLevel = 0f;
		audioSource.priority = 0;
		audioSource.outputAudioMixerGroup = null;
		audioSource.bypassEffects = false;
		// Skips listener effects and reverb zones so the channel is heard dry.
		audioSource.bypassListenerEffects = true;
		audioSource.bypassReverbZones = true;
		PrivateSpeakerGain gain = gameObject.AddComponent<PrivateSpeakerGain>();
		Speaker speaker = gameObject.AddComponent<Speaker>();
		Entry entry = new Entry
		{
			Go = gameObject,
			Speaker = speaker,
			Source = audioSource,
			Gain = gain,
			Actor = actor
		};
		ByPlayerId[playerId] = entry;
		// A new speaker starts at the current volume.
		Apply(entry, volume);
		speaker.OnRemoteVoiceRemoveAction = delegate(Speaker s)
		{
			// Entry and amplitude flag are dropped before the object is destroyed.
			ByPlayerId.Remove(playerId);
			AmplitudeAttached.Remove(speaker);
			if (s != null && s.gameObject != null)
			{
				Object.Destroy(s.gameObject);
			}
		};
		Plugin.Logger.LogInfo($"Private voice: speaker for actor {actor}");
		return speaker;
	}

	internal static void AttachAmplitude(Speaker speaker)
	{
		if (speaker == null)
		{
			return;
		}
		RemoteVoiceLink remoteVoice = speaker.RemoteVoice;
		if (remoteVoice == null)
		{
			return;
		}
		Entry entry = null;
		foreach (KeyValuePair<int, Entry> item in ByPlayerId)
		{
			if ((object)item.Value.Speaker == (object)speaker)
			{
				entry = item.Value;
				break;
			}
		}
		// Add returns false for a speaker already hooked, so the handler subscribes once.
		if (entry != null && AmplitudeAttached.Add(speaker))
		{
			remoteVoice.FloatFrameDecoded += delegate(FrameOut<float> frame)
			{
				float[] buf = frame.Buf;
				if (buf != null && buf.Length != 0)
				{
					float sum = 0f;
					for (int i = 0; i < buf.Length; i++)
					{
						sum += ((buf[i] < 0f) ? (0f - buf[i]) : buf[i]);
					}
					// Mean absolute sample of the latest decoded frame.
					entry.Amplitude = sum / (float)buf.Length;
					entry.LastFrameTick = global::System.Environment.TickCount;
				}
			};
		}
	}

	internal static void DestroyAll()
	{
		foreach (KeyValuePair<int, Entry> item in ByPlayerId)
		{
			Entry value = item.Value;
			if (value.Speaker != null)
			{
				// Callback cleared first so it cannot change ByPlayerId while this loop enumerates
				// it.
				value.Speaker.OnRemoteVoiceRemoveAction = null;
			}
			if (value.Go != null)
			{
				Object.Destroy(value.Go);
			}
		}
		ByPlayerId.Clear();
		AmplitudeAttached.Clear();
	}

	internal static float AmplitudeFor(int actorNumber)
	{
		foreach (KeyValuePair<int, Entry> item in ByPlayerId)
		{
			if (item.Value.Actor != actorNumber)
			{
				continue;
			}
			Entry value = item.Value;
			// Frames older than 300 ms read as silence. The int subtraction stays correct across a
			// TickCount wrap.
			if (global::System.Environment.TickCount - value.LastFrameTick > AmplitudeStaleMs)
			{
				return 0f;
			}
			return value.Amplitude;
		}
		return 0f;
	}

	internal static void SetVolume(float value)
	{
		if (value < 0f)
		{
			value = 0f;
		}
		// Volume is clamped to 0..3.
		float max = 3f;
		if (value > max)
		{
			value = max;
		}
		if (value != volume)
		{
			volume = value;
			foreach (KeyValuePair<int, Entry> item in ByPlayerId)
			{
				Apply(item.Value, value);
			}
		}
	}

	/// <summary>
	/// Split at 1: 2.5 gives source volume 1 and gain 2.5, while 0.4 gives volume 0.4 and gain 1.
	/// </summary>
	private static void Apply(Entry entry, float value)
	{
		if (entry.Source != null)
		{
			entry.Source.volume = ((value > 1f) ? 1f : value);
		}
		if (entry.Gain != null)
		{
			entry.Gain.Gain = ((value > 1f) ? value : 1f);
		}
	}
}
