using System;
namespace SharePermissions.Voice;

internal sealed class PeakLimiter
{
	internal const float Ceiling = 0.891f;

	internal const float ReleaseSeconds = 0.25f;

	private float reduction = 1f;

	/// <summary>
	/// One-pole release with a 0.25 s time constant; at 48 kHz that is about 1/12000 ≈ 0.0000833
	/// per frame.
	/// </summary>
	private float releaseCoefficient = 1f - (float)Math.Exp(-1.0 / (ReleaseSeconds * 48000.0));

	internal void Configure(int sampleRate)
	{
		if (sampleRate > 0)
		{
			releaseCoefficient = 1f - (float)Math.Exp(-1.0 / (ReleaseSeconds * (double)sampleRate));
		}
	}

	internal void Reset()
	{
		reduction = 1f;
	}

	internal void Process(float[] data, int channels, float gain)
	{
		if (data == null)
		{
			return;
		}
		if (channels < 1)
		{
			channels = 1;
		}
		float currentReduction = reduction;
		float release = releaseCoefficient;
		// A trailing partial frame is left untouched.
		for (int i = 0; i + channels <= data.Length; i += channels)
		{
			float peak = 0f;
			for (int j = 0; j < channels; j++)
			{
				float sample = data[i + j] * gain;
				if (sample < 0f)
				{
					sample = 0f - sample;
				}
				if (sample > peak)
				{
					peak = sample;
				}
			}
			// Instant attack: a peak of 1.782 gives target 0.891 / 1.782 = 0.5.
			float target = ((peak > Ceiling) ? (Ceiling / peak) : 1f);
			if (target < currentReduction)
			{
				currentReduction = target;
			}
			else
			{
				// Recovery eases toward 1 but is capped at the current target.
				currentReduction += (1f - currentReduction) * release;
				if (currentReduction > target)
				{
					currentReduction = target;
				}
			}
			float scale = gain * currentReduction;
			for (int k = 0; k < channels; k++)
			{
				data[i + k] *= scale;
			}
		}
		reduction = currentReduction;
	}
}
