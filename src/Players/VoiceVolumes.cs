using System.Collections.Generic;

namespace SharePermissions.Players;

// Per-actor voice volume factors: 1 full, 0 muted, anything between
// a flat attenuation. Only entries off 1 are kept; absence reads as
// 1, so stale entries for departed players are harmless.
internal static class VoiceVolumes {
    internal const float Min = 0f;
    internal const float Max = 2f;

    private static readonly Dictionary<int, float> FactorByActor = new();

    internal static float FactorFor(int actorNumber) =>
        VoiceVolumes.FactorByActor.TryGetValue(actorNumber, out float f) ? f : 1f;

    // Keyed by actor number.
    internal static void Set(int actorNumber, float factor) {
        // Clamp to Min..Max, so 3 becomes 2 and -0.5 becomes 0; values above 1 boost rather than
        // attenuate.
        factor = factor < VoiceVolumes.Min
            ? VoiceVolumes.Min
            : factor > VoiceVolumes.Max ? VoiceVolumes.Max : factor;
        // Setting exactly 1 removes the entry, so the map holds only non-default factors.
        if (factor == 1f) {
            VoiceVolumes.FactorByActor.Remove(actorNumber);
        } else {
            VoiceVolumes.FactorByActor[actorNumber] = factor;
        }
    }

    internal static void Clear() {
        VoiceVolumes.FactorByActor.Clear();
    }
}
