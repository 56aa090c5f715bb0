using Photon.Voice;
namespace SharePermissions.Voice { internal sealed class TeeAudioReader:IAudioReader<float> { public int SamplingRate{get{return MicTee.SamplingRate;}} public int Channels{get{return MicTee.Channels;}} public string Error{get{return MicTee.IsLive?null:"mic tee not live";}} public bool Read(float[] buffer){return MicTee.Ring.Read(buffer);} public void Dispose(){} } }
