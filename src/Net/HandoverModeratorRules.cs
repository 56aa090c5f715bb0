using System;
using System.Collections.Generic;

namespace SharePermissions.Net;

// Moderation reconciliation for a host change, kept pure.
internal static class HandoverModeratorRules
{
    // Keeps the listed moderations that validate: a positive actor that is neither
    // this client nor the old host, non-negative remaining time, the first row per
    // actor, and an actor that is present. Every other row counts as dropped.
    internal static List<HandoverModerator> Keep(
        IEnumerable<HandoverModerator> listed,
        Func<int, bool> present,
        int self, int oldHost, out int dropped)
    {
        dropped = 0;
        var seen = new HashSet<int>();
        var kept = new List<HandoverModerator>();
        // A null list yields no rows and zero dropped.
        if (listed is null) return kept;

        foreach (var row in listed)
        {
            // Order matters. seen.Add runs only after the actor and time checks pass, so a row
            // failing those does not claim its actor. It runs before present, so an absent actor's
            // first row still claims it and later rows for it drop.
            if (row.Actor <= 0 || row.Actor == self || row.Actor == oldHost
                || row.RemainingSeconds < 0 || !seen.Add(row.Actor)
                || present is null || !present(row.Actor))
            {
                dropped++;
                continue;
            }

            kept.Add(row);
        }

        return kept;
    }

    // Remaining seconds of a moderation timer: 0 when there is no end time, -1 when
    // it has already expired. Rounds up to whole seconds (at least 1) and saturates
    // at int.MaxValue.
    internal static int RemainingSeconds(double endsAt, double now)
    {
        // A non-positive end time means no timer, and is checked before the clock.
        if (endsAt <= 0d) return 0;
        var left = endsAt - now;
        if (left <= 0d) return -1;
        if (left >= int.MaxValue) return int.MaxValue;
        // Example: 2.3 s left gives 3, and 0.2 s gives 1.
        return Math.Max(1, (int)Math.Ceiling(left));
    }
}
