/*
 * Adds a WebRtcAudioDsp to the private recorder's object and copies the game recorder's processing
 * settings onto it, so the private stream is processed like the public one. The AGC compression
 * gain comes from the mod config, clamped to 0..MaxMicGainDb, and later config changes are pushed
 * to the component last created. LastResult holds a readable status of the last attempt.
 */
using HarmonyLib;
using Photon.Voice.Unity;
using SharePermissions.Core;
using UnityEngine;

namespace SharePermissions.Voice;

internal static class PrivateVoiceDsp
{
    internal static string LastResult { get; private set; } = "not attempted";

    /// <summary>
    /// The most recently mirrored component. A later Mirror call replaces it, and only this one
    /// receives gain changes.
    /// </summary>
    private static WebRtcAudioDsp? live;

    /// <summary>
    /// Ensures the config change handler is attached only once, however often Mirror runs.
    /// </summary>
    private static bool subscribed;

    internal static void Mirror(GameObject recorderObject)
    {
        PlayerVoiceChat? chat = PlayerVoiceChat.instance;
        WebRtcAudioDsp? game = chat != null ? chat.GetComponent<WebRtcAudioDsp>() : null;
        if (game == null)
        {
            LastResult = "not mirrored (the game's recorder carries no WebRtcAudioDsp)";
            Plugin.Logger.LogWarning("Private voice: the game's recorder carries no WebRtcAudioDsp - the private stream keeps the raw microphone level and will stay quieter than the public channel");
            return;
        }

        // Mirroring is skipped unless capture is single-channel, because WebRtcAudioDsp is
        // mono-only.
        if (MicTee.Channels != 1)
        {
            LastResult = $"skipped (capture is {MicTee.Channels} ch, WebRtcAudioDsp is mono-only)";
            Plugin.Logger.LogWarning($"Private voice: capture is {MicTee.Channels} ch and WebRtcAudioDsp is mono-only - the DSP mirror is skipped and the private stream keeps the raw microphone level");
            return;
        }

        WebRtcAudioDsp mine = recorderObject.AddComponent<WebRtcAudioDsp>();

        mine.AEC = game.AEC;
        mine.AecHighPass = game.AecHighPass;
        mine.ReverseStreamDelayMs = game.ReverseStreamDelayMs;
        mine.HighPass = game.HighPass;
        mine.NoiseSuppression = game.NoiseSuppression;
        mine.AGC = game.AGC;
        mine.AgcTargetLevel = game.AgcTargetLevel;
        mine.Bypass = game.Bypass;

        // The gain is taken from the config, not copied from the game's component.
        mine.AgcCompressionGain = MicGainDb;
        live = mine;
        if (!subscribed)
        {
            subscribed = true;
            ModConfig.PrivateChannelMicGain.SettingChanged += (_, _) => ApplyMicGainToLive();
        }

        // VAD is always off on the private stream, whatever the game uses.
        mine.VAD = false;

        LastResult = Describe(mine);
        Plugin.Logger.LogInfo($"Private voice: DSP mirrored from the game's recorder (AGC {OnOff(mine.AGC)} target {mine.AgcTargetLevel} dBFS / max lift {mine.AgcCompressionGain} dB (game: {game.AgcCompressionGain}), noise suppression {OnOff(mine.NoiseSuppression)}, high pass {OnOff(mine.HighPass)}, AEC {OnOff(mine.AEC)}, VAD off by design, bypass {OnOff(mine.Bypass)})");
    }

    /// <summary>
    /// Clamps the configured gain, so -3 gives 0 and 55 gives 40.
    /// </summary>
    private static int MicGainDb
    {
        get
        {
            int v = ModConfig.PrivateChannelMicGain.Value;
            if (v < 0) return 0;
            if (v > MaxMicGainDb) return MaxMicGainDb;
            return v;
        }
    }

    private static void ApplyMicGainToLive()
    {
        // Does nothing before the first successful Mirror, or once Unity has destroyed the
        // component.
        if (live == null)
            return;
        live.AgcCompressionGain = MicGainDb;
        LastResult = Describe(live);
        Plugin.Logger.LogInfo($"Private voice: mic lift now up to {live.AgcCompressionGain} dB");
    }

    private static string Describe(WebRtcAudioDsp dsp) =>
        $"mirrored (AGC {OnOff(dsp.AGC)}, mic lift up to {dsp.AgcCompressionGain} dB, noise suppression {OnOff(dsp.NoiseSuppression)}, AEC {OnOff(dsp.AEC)})";

    private static string OnOff(bool value) => value ? "on" : "off";

    internal const int DefaultMicGainDb = 20;
    internal const int MaxMicGainDb = 40;
}
