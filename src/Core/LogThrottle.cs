using System.Collections.Generic;

namespace SharePermissions.Core;

// Decides whether a given log line for a given key should actually be written, and counts up
// everything that was skipped since the last one that got through.
//
// At most one line per KEY per WINDOW seconds (suppressed lines are counted and reported on the
// next one that is let through), and no more than MaxKeys distinct keys at once - past that the
// whole table is dropped, which can cost a little duplicate noise but keeps memory bounded.
//
// The throttle only ever sees the keys and the clock it is handed.
internal sealed class LogThrottle<TKey>
{
    internal const int MaxKeys = 256;

    private readonly float windowSeconds;
    private readonly Dictionary<TKey, Entry> entries = new();

    // windowSeconds: a line for key k is let through if the previous *let-through* line for k was at
    // least this long ago. 0 turns the throttle off (every line goes through).
    internal LogThrottle(float windowSeconds)
    {
        this.windowSeconds = windowSeconds;
    }

    internal int Count => entries.Count;

    // Says whether to log now, and if it is saying yes, how many identical lines were swallowed
    // since the last one said that (0 if none). Suppressed lines are counted, not queued - they are
    // gone, that is the point.
    internal bool TryTake(TKey key, float now, out int suppressed)
    {
        if (entries.TryGetValue(key, out var entry))
        {
            // With a 2 s window and the last let-through line at 10.0, a line at 11.5 is
            // suppressed and one at 12.0 goes through. A window of 0 never suppresses while the
            // clock does not run backwards.
            if (now - entry.LastAt < windowSeconds)
            {
                entry.Suppressed++;
                // A suppressed line reports 0; its count is handed to the next line that gets
                // through.
                suppressed = 0;
                return false;
            }
            suppressed = entry.Suppressed;
            entry.Suppressed = 0;
            entry.LastAt = now;
            return true;
        }

        // New key. Keep the table bounded before adding.
        if (entries.Count >= MaxKeys)
            entries.Clear();
        entries[key] = new Entry { LastAt = now };
        suppressed = 0;
        return true;
    }

    // Drop a key's history, so a later identical event is reported as what it is rather than
    // glued to an old suppressed count.
    internal void Forget(TKey key) => entries.Remove(key);

    internal void Clear() => entries.Clear();

    /// <summary>
    /// This is a class so that changes made through the TryGetValue result update the stored entry
    /// itself.
    /// </summary>
    private sealed class Entry
    {
        internal float LastAt;
        internal int Suppressed;
    }
}
