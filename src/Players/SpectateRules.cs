using System.Collections.Generic;

namespace SharePermissions.Players
{
    /// <summary>
    /// The spectate decisions, pure: SpectateUi owns the Handle/IsAvailable API, MenuSpectatePatch owns the
    /// Unity wiring (camera lifecycle, the Set* rpcs, the chat lines). Everything in this file is a function
    /// of a facts record, so the session rules can be tested without a game.
    /// </summary>
    internal static class SpectateRules
    {
        /// <summary>ESC/G must survive this quiet beat before it counts as "stop spectating": game menus
        /// (pause, tool wheel, emote wheel, lens) own the key while they are open, and the key still belongs to
        /// the game for a beat AFTER any of them closes.</summary>
        internal const float EscDebounceSeconds = 0.25f;

        /// <summary>
        /// Gates run in a fixed order, and the first one that fails is the refusal reported when
        /// several apply.
        /// </summary>
        internal static SpectateRefusal Check(in SpectateStartFacts f)
        {
            if (!f.MayUse) return SpectateRefusal.NotAllowed;
            if (!f.PlaceAllows) return SpectateRefusal.WrongPlace;
            // Readiness depends on the watcher's life state: a living watcher needs
            // SelfHasDeathHead, a dead one needs SelfDeadCameraReady.
            bool selfReady = f.SelfAlive ? f.SelfHasDeathHead : f.SelfDeadCameraReady;
            if (!selfReady) return SpectateRefusal.SelfNotReady;
            if (f.TargetIsSelf || !f.TargetPresent) return SpectateRefusal.TargetUnavailable;
            if (f.TargetIsHost) return SpectateRefusal.TargetIsHost;
            // A living player already spectating has a camera up, and toggling through the hotkey must not
            // re-issue a full start on top of a running session.
            if (f.SelfAlive && f.SpectateCameraUp) return SpectateRefusal.AlreadySpectating;
            return SpectateRefusal.None;
        }

        /// <summary>Whether the target's panel section offers a Spectate button at all (a disabled button would
        /// need its reason drawn as text; absence is the cleaner offer). Uses the same facts the refusal gate
        /// uses, so offer and refusal cannot disagree.</summary>
        internal static bool Offers(in SpectateStartFacts f) => f.MayUse && f.TargetPresent && !f.TargetIsSelf && !f.TargetIsHost;

        /// <summary>The tick's verdict for one active session, in priority order: a vanished core camera;
        /// a change in the watcher's own life (revived after starting dead, died after starting alive); the
        /// target leaving; a wounded target (living watchers only); level end; being moved (tumble/vehicle
        /// while the watcher is alive); else the core's own stop handling.</summary>
        internal static SpectateEnd EndReason(in SpectateTickFacts f)
        {
            if (!f.CameraAlive) return SpectateEnd.CameraGone;
            // Ends on a life change relative to how the session started, not on life state itself:
            // a dead watcher who stays dead continues.
            if (f.StartedDead) { if (f.SelfAlive) return SpectateEnd.SelfRevived; }
            else if (!f.SelfAlive) return SpectateEnd.SelfDied;
            if (!f.TargetPresent) return SpectateEnd.TargetLeft;
            // Compares against the previous tick's health, so only a drop counts, and only for
            // watchers who started alive.
            if (!f.StartedDead && f.Health < f.LastHealth) return SpectateEnd.Hurt;
            if (!f.PlaceAllows) return SpectateEnd.LevelEnded;
            // GettingUp exempts the recovery from a tumble, so standing up does not end the
            // session.
            if (!f.StartedDead && (f.SelfTumbling || f.SelfInVehicle) && !f.GettingUp)
                return SpectateEnd.SelfMoved;
            // The lowest-priority catch-all. Any of these reports Stopped, which ReturnsBody
            // treats as a body-returning end.
            if (!f.CameraInNormalState || !f.MayUse || f.TargetIsHost || f.EscPressed)
                return SpectateEnd.Stopped;
            return SpectateEnd.None;
        }

        /// <summary>The ESC/G test: the key is edge-detected by the caller (true only on the press frame),
        /// this applies the gates. <paramref name="escOwnedNow"/> is "something in the game owns ESC right now";
        /// <paramref name="lastOwnedAt"/> is when that was last true.</summary>
        internal static bool EscCounts(bool escDown, bool escOwnedNow, float now, float lastOwnedAt)
            => escDown && !escOwnedNow && now - lastOwnedAt >= EscDebounceSeconds;

        /// <summary>
        /// Target switching (Tab/Q = spectate next/previous) rides the SAME input gate stop does, debounce
        /// included: Tab/Q must not cycle the view behind a game menu either.
        /// </summary>
        internal static bool SwitchCounts(bool down, bool ownedNow, float now, float lastOwnedAt)
            => EscCounts(down, ownedNow, now, lastOwnedAt);

        /// <summary>
        /// The next candidate for Tab (forward) / Q (backward): <paramref name="candidates"/> is the cycle group
        /// (a snapshot of actor numbers, sorted ascending), <paramref name="watched"/> the current target or 0.
        /// Forward takes the first member above the watched one, else wraps to the first other member;
        /// backward takes the last member below it, else wraps to the last other member. 0 = nothing to offer.
        /// </summary>
        internal static int Neighbour(IReadOnlyList<int> candidates, int watched, bool forward)
        {
            int n = candidates.Count;
            if (forward)
            {
                // Example with candidates [2, 5, 9]: watched 5 goes to 9, and watched 0 goes to 2.
                for (int i = 0; i < n; i++) if (candidates[i] > watched) return candidates[i];
                // Wrap: watched 9 has nothing above it, so it goes to 2. The watched actor itself
                // is never returned.
                for (int i = 0; i < n; i++) if (candidates[i] != watched) return candidates[i];
            }
            else
            {
                // Backward from 2 finds nothing below, so the wrap below gives 9.
                for (int i = n - 1; i >= 0; i--) if (candidates[i] < watched) return candidates[i];
                for (int i = n - 1; i >= 0; i--) if (candidates[i] != watched) return candidates[i];
            }
            // Reached for an empty group or a group holding only the watched actor.
            return 0;
        }

        /// <summary>
        /// The tumble override's limit: a move into tumbling is refused while the body is still the
        /// spectator's own, unless it is a rescue.
        /// </summary>
        internal static bool RefusesTumble(bool toTumbling, bool rescue, bool bodyIsSpectators)
            => toTumbling && !rescue && bodyIsSpectators;

        /// <summary>Whether ending a spectate should put a body back for a LIVING watcher: yes when we stopped
        /// or the target left or was hurt; no for every other end.</summary>
        internal static bool ReturnsBody(SpectateEnd why)
            => why == SpectateEnd.Stopped || why == SpectateEnd.TargetLeft || why == SpectateEnd.Hurt;
    }
}
