using System.Collections.Generic;

namespace SharePermissions.Players;

// The map actor → hold level for this lobby, together with the actor
// that requested each hold, as received over the wire. Every change
// bumps the revision.
internal static class VoiceHoldList {
    private static Dictionary<int, int> levels = new();
    private static Dictionary<int, int> requesters = new();

    internal static int Revision { get; private set; }

    /// <summary>
    /// Both maps are replaced, not edited, so an Actors sequence taken earlier still reads the old
    /// map. Revision rises even if the lists are unchanged.
    /// </summary>
    internal static void SetFromWire(string? list, string? requesters) {
        VoiceHoldList.levels = VoiceHoldCore.ParseList(list);
        VoiceHoldList.requesters = VoiceHoldCore.ParseRequesters(requesters);
        Revision++;
    }

    /// <summary>
    /// -1 marks an actor without a hold.
    /// </summary>
    internal static int LevelFor(int actor) =>
        VoiceHoldList.levels.TryGetValue(actor, out int level) ? level : -1;

    internal static int RequesterOf(int actor) =>
        VoiceHoldList.requesters.TryGetValue(actor, out int by) ? by : -1;

    internal static IEnumerable<int> Actors => VoiceHoldList.levels.Keys;

    internal static void Clear() {
        VoiceHoldList.levels = new();
        VoiceHoldList.requesters = new();
        Revision++;
    }
}
