using HarmonyLib;
using Photon.Voice.Unity;
using UnityEngine;
using SharePermissions.Voice;

namespace SharePermissions.Patches;

/// <summary>
/// Blanket speech mute. While <see cref="Suppress"/> is set, every attempt to enable
/// <see cref="Recorder.TransmitEnabled"/> is turned into a disable — except on our private
/// voice chat recorder, which stays free.
/// <para>
/// It's a prefix on the setter VALUE, so any caller that sets the property to true gets false
/// instead; the original setter then runs with that value.
/// </para>
/// <para>
/// Runs at the lowest priority, so it comes after other prefixes on the same setter.
/// </para>
/// </summary>
[HarmonyPatch(typeof(Recorder), nameof(Recorder.TransmitEnabled), MethodType.Setter)]
internal static class RecorderTransmitPatch
{
    /// <summary>
    /// While set, recorders other than the private chat recorder cannot be switched on.
    /// </summary>
    internal static bool Suppress;

    [HarmonyPrefix]
    [HarmonyWrapSafe]
    [HarmonyPriority(Priority.Last)]
    private static void TransmitEnabled_Prefix(Recorder __instance, ref bool value)
    {
        if (!Suppress) return;
        if (IsPrivateRecorder(__instance)) return; // Private chat stays open even while muted.
        // Only a true value is rewritten; a false passes through unchanged.
        value = false;
    }

    /// <summary>
    /// With no private voice client, every recorder is muted.
    /// </summary>
    private static bool IsPrivateRecorder(Recorder recorder) =>
        PrivateVoiceClient.Instance != null && PrivateVoiceClient.Instance.PrivateRecorder == recorder;

    /// <summary>
    /// Drives a recorder's transmit OFF through the patched setter only when it is actually on —
    /// never sets an already-off one.
    /// </summary>
    internal static void ForceOff(Recorder recorder)
    {
        // Goes through the patched setter, so the prefix leaves this false as it is.
        if (recorder != null && recorder.TransmitEnabled) recorder.TransmitEnabled = false;
    }
}
