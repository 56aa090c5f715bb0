using UnityEngine;
namespace SharePermissions.Voice;

internal sealed class PrivateSpeakerGain : MonoBehaviour
{
	private volatile float gain = 1f;

	private readonly PeakLimiter limiter = new PeakLimiter();

	internal float Gain
	{
		get
		{
			return gain;
		}
		set
		{
			// Floor of 1: this component only boosts and never attenuates.
			gain = ((value < 1f) ? 1f : value);
		}
	}

	private void Awake()
	{
		limiter.Configure(AudioSettings.outputSampleRate);
	}

	private void OnAudioFilterRead(float[] data, int channels)
	{
		float currentGain = gain;
		// At unity gain the data passes untouched, and the limiter resets so the next boost starts
		// fresh.
		if (currentGain == 1f)
		{
			limiter.Reset();
		}
		else
		{
			limiter.Process(data, channels, currentGain);
		}
	}
}
