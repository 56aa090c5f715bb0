using System;
using System.Globalization;

namespace SharePermissions.Players
{
    /// <summary>
    /// What this client may use its admin menu for, in the room it currently sits
    /// in. A host is complete (<see cref="ModeratorCaps.LegacyAll"/>); a moderator
    /// carries the set their host sent. Consumers ask <see cref="Has"/> rather
    /// than reading <see cref="Current"/>'s raw bits.
    /// </summary>
    internal static class LocalCaps
    {
        /// <summary>Raised only through <see cref="RaiseChanged"/>; <see cref="Set"/>
        /// and <see cref="Reset"/> change the value without announcing it.</summary>
        internal static event Action Changed;

        /// <summary>
        /// Set and SetAccessEnd stay silent, so a caller can apply both and announce once.
        /// </summary>
        internal static void RaiseChanged() => Changed?.Invoke();

        /// <summary>
        /// Until a host answers, or after Reset, Has returns true for every bit in LegacyAll.
        /// </summary>
        internal static ModeratorCaps Current { get; private set; } = ModeratorCaps.LegacyAll;

        /// <summary>True once a host sent a cap line this visit.</summary>
        internal static bool Told { get; private set; }

        /// <summary>When this moderator's own access lapses, as the issuing host's
        /// Unix seconds, or 0 for none.</summary>
        internal static long AccessEndsUnix { get; private set; }

        /// <summary>Whether the pre-expiry notice has already been given this visit.</summary>
        internal static bool EndWarned { get; set; }

        /// <summary>Takes the host's hex cap line and records that the host answered.</summary>
        internal static void Set(string hex)
        {
            // A blank or unreadable line still parses to LegacyAll, yet Told becomes true.
            Current = ModeratorCapsText.Parse(hex);
            Told = true;
        }

        /// <summary>Back to the default: the legacy full set, no answer, no access end.</summary>
        internal static void Reset()
        {
            Current = ModeratorCaps.LegacyAll;
            Told = false;
            AccessEndsUnix = 0L;
            EndWarned = false;
        }

        /// <summary>
        /// For example, "1700000000" is kept, while "+60", " 60", "0" and a value past
        /// long.MaxValue all read as 0.
        /// </summary>
        internal static void SetAccessEnd(string unixText)
        {
            // A Unix second is an unsigned decimal. `long.Parse` also accepts a
            // sign and leading whitespace; anything malformed or not positive
            // reads as no end.
            AccessEndsUnix = long.TryParse(unixText, NumberStyles.None,
                CultureInfo.InvariantCulture, out long t) && t > 0 ? t : 0L;
        }

        /// <summary>True when every bit of <paramref name="cap"/> is in <see cref="Current"/>.</summary>
        internal static bool Has(ModeratorCaps cap) => (Current & cap) == cap;
    }
}
