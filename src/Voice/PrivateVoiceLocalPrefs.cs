/*
 * Reads and writes the player's private channel volume and mic lift, stored in ModConfig entries.
 * The setters clamp values (volume 0..300 percent, lift 0..MaxMicGainDb) and write only when the
 * stored value would change. Factor turns the stored percent into a multiplier, so 150 becomes
 * 1.5.
 */
using BepInEx.Configuration;
using SharePermissions.Core;

namespace SharePermissions.Voice;

internal static class PrivateVoiceLocalPrefs
{
    internal const int MaxVolumePercent = 300;

    /// <summary>
    /// Returns the stored value without clamping, and Factor uses it as is.
    /// </summary>
    internal static int VolumePercent => ModConfig.PrivateChannelVolume.Value;

    internal static void SetVolumePercent(int value)
    {
        int clamped = value < 0 ? 0 : (value > MaxVolumePercent ? MaxVolumePercent : value);
        if (ModConfig.PrivateChannelVolume.Value != clamped)
            ModConfig.PrivateChannelVolume.Value = clamped;
    }

    internal static int MicLiftDb
    {
        get
        {
            int v = ModConfig.PrivateChannelMicGain.Value;
            if (v < 0) return 0;
            if (v > PrivateVoiceDsp.MaxMicGainDb) return PrivateVoiceDsp.MaxMicGainDb;
            return v;
        }
    }

    internal static void SetMicLiftDb(int value)
    {
        int clamped = value < 0 ? 0
            : (value > PrivateVoiceDsp.MaxMicGainDb ? PrivateVoiceDsp.MaxMicGainDb : value);
        if (ModConfig.PrivateChannelMicGain.Value != clamped)
            ModConfig.PrivateChannelMicGain.Value = clamped;
    }

    internal static float Factor => VolumePercent * 0.01f;
}
