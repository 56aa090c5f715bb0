using System;
using System.Globalization;

namespace SharePermissions.Players
{
    // The caps this client was most recently granted, as a moderator. Default is
    // everything: an answer that carries no cap profile grants the full set.
    //
    // Told records whether a grant actually answered us. Has() alone cannot
    // split "LegacyAll because the answer was empty" from "LegacyAll because
    // the grant carried it".
    internal static class LocalCaps
    {
        internal static event Action Changed;
        internal static void RaiseChanged() => Changed?.Invoke();

        internal static bool Told { get; private set; }

        // When the local moderator's service lapses, absolute Unix time; 0 when
        // the grant is permanent.
        internal static long AccessEndsUnix { get; private set; }

        // One-shot: the in-panel notice ("your access ends in ~5 min") has
        // shown for this period.
        internal static bool EndWarned { get; set; }

        internal static void Set(string hex)
        {
            // Parse falls back to LegacyAll on empty or unreadable hex, so a malformed grant still
            // reads as the full set.
            Current = ModeratorCapsText.Parse(hex);
            // Set after Current, so Told never reports an answer whose caps have not been stored
            // yet.
            Told = true;
        }

        internal static void SetAccessEnd(string unixText)
        {
            long parsed;
            // NumberStyles.None rejects signs, spaces and separators; anything unreadable or not
            // positive reads as permanent (0).
            AccessEndsUnix = long.TryParse(unixText, NumberStyles.None,
                CultureInfo.InvariantCulture, out parsed) && parsed > 0
                ? parsed
                : 0;
        }

        internal static void Reset()
        {
            // Returns to the default of everything, matching a client that has not been told any
            // grant.
            Current = ModeratorCaps.LegacyAll;
            Told = false;
            AccessEndsUnix = 0;
            EndWarned = false;
        }

        internal static bool Has(ModeratorCaps cap)
        {
            // All bits of cap must be present, so a combined mask asks for every one of its
            // members.
            return (Current & cap) == cap;
        }

        internal static ModeratorCaps Current { get; private set; } = ModeratorCaps.LegacyAll;
    }
}
