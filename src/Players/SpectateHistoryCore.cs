using System.Collections.Generic;

namespace SharePermissions.Players
{
    /// <summary>
    /// The "Spectated" chat-line throttle. Moderators hop between spectate targets constantly and every hop
    /// used to write its own line. The throttle rules:
    /// (a) hopping to another player while already spectating only notes the newest target, and
    /// (b) that note is written once it has been the newest for a short dwell.
    /// Starting to spectate writes its line at once, unless the spectator's last line is younger than
    /// FloorSeconds; such a start is noted like a hop. A target already current for a hopper is never noted
    /// (so A -> B -> A writes nothing), and neither is the start line's target until the hopper actually lands
    /// on someone new.
    ///
    /// Pure and free of Unity: the caller passes the clock, so the host UI module owns when reports and
    /// dwell-resolutions happen. All of this state lives in the MENU HOST's privacy: entries are discarded
    /// the moment the subject actor leaves the Photon room, and everything is cleared on a room join and on
    /// the session teardown sweep.
    /// </summary>
    internal static class SpectateHistoryCore
    {
        /// <summary>A noted target must still be the newest after this long to be written. A flick from one
        /// player to the next takes milliseconds, so this separates a settled view from a passing hop.</summary>
        internal const float DwellSeconds = 3f;

        /// <summary>A start more than this long after the last spectated line is written straight away; a
        /// sooner one is noted like a hop, so switch-happy moderators are damped.</summary>
        internal const float FloorSeconds = 5f;

        private sealed class Entry
        {
            internal bool HasLine;       // the subject has spectated at least once this session
            internal float LastLineAt;   // the last actually spectated line
            internal int LastTarget;     // the target in that last line
            internal int PendingTarget;  // the newest noted target not yet resolved (0 = none)
            internal float PendingAt;     // when it was noted
        }

        private static readonly Dictionary<int, Entry> Entries = new Dictionary<int, Entry>();

        /// <summary>True while the host tick has work: lets it unsubscribe again once history empties.</summary>
        internal static bool Any => Entries.Count > 0;

        /// <summary>
        /// Record that a spectate happened (<paramref name="startsSpectate"/> = the subject wasn't spectating
        /// already). Returns true ONLY for a start that breaks past the floor and should be written right now.
        /// </summary>
        internal static bool Report(int spectator, int target, bool startsSpectate, float now)
        {
            // Actor numbers are positive, and 0 doubles as the "nothing pending" marker in
            // PendingTarget, so a 0 target could not be stored anyway.
            if (spectator <= 0 || target <= 0) return false;
            if (!Entries.TryGetValue(spectator, out Entry e)) Entries[spectator] = e = new Entry();
            if (startsSpectate)
            {
                // Fresh session: forget any hop that never landed and any target remembered from a previous
                // session, so landing on someone with a line still standing dedups like any other hop.
                e.PendingTarget = 0;
                // Clearing LastTarget means a start that falls inside the floor can still note the
                // same player it watched last session.
                e.LastTarget = 0;
            }

            // Example: last line at t=4 and a restart at t=7 is inside the floor (4 + 5 = 9), so
            // it is only noted and is written at t=10 if it is still the newest.
            if (startsSpectate && (!e.HasLine || now >= e.LastLineAt + FloorSeconds))
            {
                e.HasLine = true;
                e.LastLineAt = now;
                e.LastTarget = target;
                // PendingTarget is cleared so TryTakeDue does not write this target a second time.
                e.PendingTarget = 0;  // the line itself IS this latest note
                return true;
            }

            // Rule (a): never note a target that already has a standing line, so returning to them
            // (A -> B -> A) does not write twice.
            if (e.PendingTarget == target) return false;  // already noted; its dwell runs on from before
            // Returning to the target of the last line drops any pending hop, so A -> B -> A
            // inside the dwell writes nothing.
            if (e.LastTarget == target) { e.PendingTarget = 0; return false; }  // settled back: dwell cancelled
            e.PendingTarget = target;
            // Only a new target restarts the dwell; re-reporting the same pending target keeps its
            // original PendingAt.
            e.PendingAt = now;
            return false;
        }

        /// <summary>
        /// One spectator whose final note has been standing for the dwell (ties: the lowest actor number, for
        /// determinism). Returns false when nothing is due. The subject's line history (feeding the floor) is
        /// updated here, mirroring what Report does for a start written at once.
        /// </summary>
        internal static bool TryTakeDue(float now, out int spectator, out int target)
        {
            spectator = 0; target = 0;
            foreach (KeyValuePair<int, Entry> kv in Entries)
            {
                Entry e = kv.Value;
                // Example: noted at t=1, so it is due from t=4 (1 + 3) as long as no newer target
                // replaced it.
                if (e.PendingTarget == 0 || now < e.PendingAt + DwellSeconds) continue;
                // Dictionary order is not defined, so the lowest actor is picked explicitly. Other
                // due entries stay pending and come out on later calls, one per call.
                if (spectator == 0 || kv.Key < spectator) { spectator = kv.Key; target = e.PendingTarget; }
            }
            if (spectator == 0) return false;
            // Only the chosen entry is updated. Its line time now feeds the floor exactly as a
            // start written at once would.
            Entry chosen = Entries[spectator];
            chosen.HasLine = true;
            chosen.LastLineAt = now;
            chosen.LastTarget = target;
            chosen.PendingTarget = 0;
            return true;
        }

        /// <summary>The subject stopped spectating: whatever is pending goes with the session.</summary>
        internal static void Stop(int spectator)
        {
            // Keep the entry (the floor is measured from the LAST LINE, which must survive a stop and the gap
            // between watching sessions), but a stop is not a spectate.
            if (Entries.TryGetValue(spectator, out Entry e)) { e.PendingTarget = 0; e.LastTarget = 0; if (!e.HasLine) Entries.Remove(spectator); }
        }

        /// <summary>A player left the Photon room: they and any pending notes AT them are gone.</summary>
        internal static void Forget(int actor)
        {
            // The subject is removed first, and the loop then clears notes other spectators hold
            // at them. Only entry fields change, so the foreach over the dictionary stays valid.
            Entries.Remove(actor);
            foreach (KeyValuePair<int, Entry> kv in Entries)
            {
                Entry e = kv.Value;
                if (e.PendingTarget == actor) e.PendingTarget = 0;
                // The subject's own line history (the floor) survives the target's departure; only the
                // remembered target goes.
                if (e.LastTarget == actor) e.LastTarget = 0;
            }
        }

        /// <summary>Room join / teardown: nothing from the last session survives.</summary>
        internal static void Reset() => Entries.Clear();
    }
}
