using HarmonyLib;
using Photon.Voice.Unity;
using SharePermissions.Core;
namespace SharePermissions.Voice;

[HarmonyPatch(typeof(MicWrapper), "Read")]
internal static class MicTee
{
	internal static readonly MicRing Ring = new MicRing(RingCapacity);

	private const int RingCapacity = 48000;

	private static volatile int samplingRate;

	private static volatile int channels;

	internal static int SamplingRate => samplingRate;

	internal static int Channels => channels;

	internal static bool IsLive => SamplingRate > 0 && Channels > 0;

	internal static float Level => Ring.Level;

	[HarmonyPostfix]
	[HarmonyWrapSafe]
	private static void Read_Postfix(MicWrapper __instance, float[] buffer, bool __result)
	{
		// Copies only successful reads, and only while the gate asks for capture.
		if (__result && buffer != null && PrivateVoiceGate.WantCapture)
		{
			// Format comes from the latest read. Flush does not clear it, so IsLive stays true
			// after a flush.
			channels = __instance.Channels;
			samplingRate = __instance.SamplingRate;
			Ring.Write(buffer, buffer.Length);
		}
	}

	internal static void Flush()
	{
		Ring.Reset();
		Plugin.Logger.LogDebug("Private voice: mic tee flushed");
	}
}
