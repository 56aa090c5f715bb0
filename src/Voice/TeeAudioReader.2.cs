/*
 * A Photon Voice audio reader that pulls float samples from MicTee's ring buffer and reports
 * MicTee's sampling rate and channel count. Error is non-null while the tee is not live.
 */
using Photon.Voice;

namespace SharePermissions.Voice;

internal sealed class TeeAudioReader : IAudioReader<float>
{
    public int SamplingRate => MicTee.SamplingRate;

    public int Channels => MicTee.Channels;

    public string? Error => MicTee.IsLive ? null : "mic tee not live";

    public bool Read(float[] buffer)
    {
        return MicTee.Ring.Read(buffer);
    }

    public void Dispose()
    {
    }
}
