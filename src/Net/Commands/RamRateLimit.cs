using System.Collections.Generic;
using SharePermissions.Core;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.Net.Commands
{
    /// <summary>
    /// Per-sender token buckets for the three Admin Menu channels, split into three lanes because
    /// they are sent at different rates: an action is a deliberate click, a settings push fires on
    /// every menu edit - and starving an action behind someone drag-sliding Jump Force would be the
    /// wrong tradeoff - and a value command fires on every storage change.
    ///
    /// Host-only, like every other rate limiter here: each client limits itself, so the host
    /// accounting clients - not clients accounting themselves - is what makes the limit hold.
    /// </summary>
    internal static class RamRateLimit
    {
        /// <summary>
        /// The enum order indexes BurstCapacity and RefillPerSecond. Adding or reordering a lane
        /// means changing both arrays and LaneCount together.
        /// </summary>
        internal enum Lane { Action, Value, Settings }

        private const int LaneCount = 3;

        /// <summary>Burst / refill per second, per lane.</summary>
        private static readonly float[] BurstCapacity = { 30f, 10f, 10f };
        /// <summary>
        /// Action fills at 3 per second up to 30, so an empty bucket is full again after 10 s, and
        /// a 10-spawn waits about 3.3 s from empty. Value and Settings go from empty to full in 5
        /// s.
        /// </summary>
        private static readonly float[] RefillPerSecond = { 3f, 2f, 2f };

        private const float RefusalLogWindowSeconds = 10f;

        private sealed class Bucket
        {
            internal float Tokens;
            internal float LastRefill;
        }

        private sealed class ActorState
        {
            internal readonly Bucket[] Buckets = new Bucket[LaneCount];

            /// <summary>Latest settings JSON that arrived over the limit. Null when nothing is waiting.</summary>
            internal string PendingSettings;

            /// <summary>Latest argument per value verb that arrived over the limit, in arrival order.</summary>
            internal readonly Dictionary<string, string> PendingValues = new Dictionary<string, string>();

            /// <summary>Who to audit once a deferred command finally runs - not who sent the packet.</summary>
            internal string SenderName = "";
            /// <summary>
            /// Both fields are overwritten by every deferral, so all of one actor's waiting
            /// commands are audited under the latest name and id.
            /// </summary>
            internal string SenderSteamId = "";

            internal bool HasPending => PendingSettings != null || PendingValues.Count > 0;
        }

        private static readonly LogThrottle<int> refusalLog = new LogThrottle<int>(RefusalLogWindowSeconds);
        private static readonly Dictionary<int, ActorState> actors = new Dictionary<int, ActorState>();
        /// <summary>
        /// The scratch lists are reused on every Tick to avoid allocating per frame. Tick is their
        /// only user.
        /// </summary>
        private static readonly List<int> actorScratch = new List<int>();
        private static readonly List<KeyValuePair<string, string>> valueScratch = new List<KeyValuePair<string, string>>();

        /// <summary>True while anyone has something deferred - lets Tick skip the walk when nobody does.</summary>
        private static bool anyPending;

        /// <summary>
        /// Reset drops every bucket and every waiting command, so no deferred command survives it.
        /// </summary>
        internal static void Reset()
        {
            actors.Clear();
            anyPending = false;
            refusalLog.Clear();
        }

        /// <summary>
        /// A number that is forgotten and reused starts again with full buckets and nothing
        /// pending.
        /// </summary>
        internal static void ForgetActor(int actor)
        {
            actors.Remove(actor);
            refusalLog.Forget(actor);
        }

        /// <summary>
        /// Refills then tries the lane against the actor's bucket. False when the bucket cannot cover
        /// <c>cost</c> - the caller decides whether that means dropping the command or deferring it.
        /// </summary>
        internal static bool TryTake(int actor, Lane lane, int cost = 1)
        {
            Bucket b = BucketFor(StateFor(actor), lane);
            float now = Time.unscaledTime;
            int i = (int)lane;
            // Refill example: an Action bucket at 4 tokens, 2 s later, holds min(30, 4 + 2 × 3) =
            // 10. unscaledTime keeps pauses and time scale from stretching the rate.
            b.Tokens = Mathf.Min(BurstCapacity[i], b.Tokens + (now - b.LastRefill) * RefillPerSecond[i]);
            b.LastRefill = now;

            // A cost above the bucket can never be paid in one go; cap it at what a refilled bucket can cover
            // rather than refusing a legitimate full burst forever.
            float cap = Mathf.Min(cost, BurstCapacity[i]);
            if (b.Tokens < cap)
            {
                return false;
            }
            // Fractional tokens are kept, so a partial refill counts toward the next request.
            b.Tokens -= cap;
            return true;
        }

        internal static bool HasPendingValue(int actor, string verb)
        {
            // Unlike TryTake, this lookup never creates state for an unknown actor.
            return actors.TryGetValue(actor, out ActorState s) && s.PendingValues.ContainsKey(verb);
        }

        internal static bool HasPendingSettings(int actor)
        {
            return actors.TryGetValue(actor, out ActorState s) && s.PendingSettings != null;
        }

        /// <summary>Remember a value command that arrived over the limit; the latest argument for a verb wins.</summary>
        internal static void DeferValue(CommandContext ctx, string verb, string arg)
        {
            ActorState s = MarkPending(ctx);
            // Writing the verb's key again replaces the older argument, so at most one value per
            // verb waits.
            s.PendingValues[verb] = arg;
        }

        /// <summary>Remember a settings push that arrived over the limit; only the latest matters.</summary>
        internal static void DeferSettings(CommandContext ctx, string json)
        {
            ActorState s = MarkPending(ctx);
            s.PendingSettings = json;
        }

        /// <summary>
        /// Refusal log that cannot be flooded: the first refusal per actor per window is logged with
        /// the count of the ones suppressed after it.
        /// </summary>
        internal static void LogRefusal(int actor, string message, bool warning = true)
        {
            // The refusal log uses realtimeSinceStartup, while the buckets use unscaledTime.
            if (!refusalLog.TryTake(actor, Time.realtimeSinceStartup, out int suppressed))
            {
                return;
            }

            string line = suppressed > 0
                ? $"{message} (+{suppressed} more Admin Menu refusal(s) for this actor in the last {RefusalLogWindowSeconds:0} s not logged)"
                : message;
            if (warning)
            {
                Plugin.Logger.LogWarning(line);
            }
            else
            {
                Plugin.Logger.LogInfo(line);
            }
        }

        /// <summary>
        /// Runs the newest deferred settings push and every deferred value command that a refill has now paid for,
        /// for every channel that has anything waiting. Dropping someone's mod or money setting because they
        /// clicked a little fast is the wrong trade, so it is deferred rather than dropped.
        /// </summary>
        internal static void Tick()
        {
            if (!anyPending)
            {
                return;
            }

            // Collect first: running a command can grow the dictionary (a non-host Settings push allocates a new state)
            // and iterating while it changes throws.
            actorScratch.Clear();
            foreach (KeyValuePair<int, ActorState> pair in actors)
            {
                if (pair.Value.HasPending)
                {
                    actorScratch.Add(pair.Key);
                }
            }

            try
            {
                foreach (int actor in actorScratch)
                {
                    // Running an earlier actor's command may have removed or emptied this state
                    // since it was collected.
                    if (!actors.TryGetValue(actor, out ActorState s) || !s.HasPending)
                    {
                        continue;
                    }

                    // Drop, don't just skip: a skipped entry would keep the pending flag set and the walk
                    // would run again every frame.
                    if (!StillEntitled(actor))
                    {
                        // Waiting commands are discarded, not kept for later, once the host role,
                        // moderator role or Admin Menu cap is gone.
                        s.PendingSettings = null;
                        s.PendingValues.Clear();
                        continue;
                    }

                    // At most one settings push per actor per Tick, and it runs before that
                    // actor's value commands.
                    if (s.PendingSettings != null && TryTake(actor, Lane.Settings))
                    {
                        string json = s.PendingSettings;
                        s.PendingSettings = null;
                        RamSettingsCommand.Apply(actor, s.SenderName, s.SenderSteamId, json);
                    }

                    if (s.PendingValues.Count > 0)
                    {
                        // Snapshot then remove, so a value command that ends up deferred again lands in the
                        // dictionary rather than colliding with this loop.
                        valueScratch.Clear();
                        valueScratch.AddRange(s.PendingValues);
                        foreach (KeyValuePair<string, string> pair in valueScratch)
                        {
                            // Each value costs one token. The first one the bucket cannot pay
                            // stops the loop, and the rest wait for a later Tick.
                            if (!TryTake(actor, Lane.Value))
                            {
                                break;
                            }
                            // The entry is removed before Run, so a Run that throws does not leave
                            // the same value to be retried every frame.
                            s.PendingValues.Remove(pair.Key);
                            RamActionCommand.Run(actor, s.SenderName, s.SenderSteamId, pair.Key, pair.Value, 0, 1);
                        }
                    }
                }
            }
            finally
            {
                // Recompute from the dictionary even if a command threw, so the flag never claims work that
                // is no longer waiting and the walk does not run every frame forever.
                anyPending = false;
                // One actor with anything waiting is enough to keep the flag set.
                foreach (KeyValuePair<int, ActorState> pair in actors)
                {
                    if (pair.Value.HasPending)
                    {
                        anyPending = true;
                        break;
                    }
                }
            }
        }

        /// <summary>False once this client is no longer the host or the actor lost its moderator role or Admin Menu cap.</summary>
        private static bool StillEntitled(int actor)
        {
            // The lobby grant and the Admin Menu install are not checked here; Run and Apply check
            // them when the command executes.
            return SemiFunc.IsMasterClient()
                && AuthorizedActors.IsModeratorActor(actor)
                && (PromotedTokenStore.CapsFor(AuthorizedActors.TokenFor(actor)) & ModeratorCaps.AdminMenu) == ModeratorCaps.AdminMenu;
        }

        private static ActorState MarkPending(CommandContext ctx)
        {
            ActorState s = StateFor(ctx.SenderActorNumber);
            // The flag is set before the caller stores the command, so the next Tick always walks
            // it.
            anyPending = true;
            s.SenderName = ctx.SenderName;
            s.SenderSteamId = ctx.SenderSteamId;
            return s;
        }

        private static ActorState StateFor(int actor)
        {
            if (!actors.TryGetValue(actor, out ActorState state))
            {
                state = new ActorState();
                actors[actor] = state;
            }
            return state;
        }

        private static Bucket BucketFor(ActorState s, Lane lane)
        {
            int i = (int)lane;
            Bucket b = s.Buckets[i];
            if (b == null)
            {
                // A new bucket starts full, so an actor's first burst is always accepted.
                b = new Bucket { Tokens = BurstCapacity[i], LastRefill = Time.unscaledTime };
                s.Buckets[i] = b;
            }
            return b;
        }
    }
}
