using System;
using System.Collections.Generic;
using System.Globalization;

using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;

using Object = UnityEngine.Object;

namespace SharePermissions.Net.Commands;

/// <summary>
/// Host: execute one Admin Menu verb on behalf of a moderator. Wire:
/// [0]=verb [1]=argument [2]=target actor (optional).
///
/// Admission is fail-closed three ways: the local admin-menu grant is on,
/// Admin Menu is installed, and the sender's *currently effective* grant
/// includes AdminMenu. Value verbs over the rate limit are deferred; other
/// verbs over the limit are dropped.
/// </summary>
internal sealed class RamActionCommand : ICommandHandler
{
    internal const string WireName = "RamAction";

    /// <summary>Admin-menu identifiers can never legitimately be this long;
    /// a longer argument is malformed and dropped before queuing (bounds
    /// the deferred-value memory).</summary>
    private const int MaxArgLength = 128;

    public string Name => WireName;
    public int MinArgs => 2;
    public bool HostOnly => true;
    public ModeratorCaps RequiredCaps => ModeratorCaps.AdminMenu;

    public void Execute(CommandContext ctx)
    {
        int senderActor = ctx.SenderActorNumber;
        string verb = ctx.ArgString(0);
        string arg = ctx.ArgString(1);
        // Length is checked before any queuing, so one deferred slot can hold at most 128
        // characters of argument.
        if (verb.Length == 0 || verb.Length > MaxArgLength || arg.Length > MaxArgLength)
        {
            RamRateLimit.LogRefusal(senderActor,
                $"RamAction from {ctx.SenderName} dropped - malformed verb/argument length", warning: true);
            return;
        }

        int targetActor = 0;
        string? targetField = ctx.OptionalArgString(2);
        if (targetField != null)
        {
            // NumberStyles.None rejects signs, spaces and separators. For example, "+5" and " 5"
            // are dropped as malformed.
            if (!int.TryParse(targetField, NumberStyles.None, CultureInfo.InvariantCulture, out targetActor)
                || targetActor <= 0)
            {
                RamRateLimit.LogRefusal(senderActor,
                    $"RamAction from {ctx.SenderName} dropped - malformed target actor", warning: true);
                return;
            }
        }

        if (IsValueVerb(verb))
        {
            // SET semantics: only the newest value per sender+verb can be
            // pending, and different verbs have independent slots.
            if (RamRateLimit.HasPendingValue(senderActor, verb)
                || !RamRateLimit.TryTake(senderActor, RamRateLimit.Lane.Value))
            {
                RamRateLimit.DeferValue(ctx, verb, arg);
                return;
            }
        }
        else if (!RamRateLimit.TryTake(senderActor, RamRateLimit.Lane.Action))
        {
            RamRateLimit.LogRefusal(senderActor,
                $"RamAction '{RamVerbs.Describe(verb)}' from {ctx.SenderName} dropped - over the Admin Menu action rate limit",
                warning: true);
            return;
        }
        // A target actor of 0 means no target was sent.
        Run(senderActor, ctx.SenderName, ctx.SenderSteamId, verb, arg, targetActor);
    }

    /// <summary>
    /// Executes one already-rate-admitted verb under the current grant.
    /// Shared with the queue-drain tick - every gate re-checks then.
    /// </summary>
    internal static void Run(int senderActor, string senderName, string senderSteamId,
        string verb, string arg, int targetActor)
    {
        // Every gate is checked again here, because a drained item can run long after it was
        // admitted.
        if (!ModConfig.GrantAdminMenu.Value)
        {
            RamRateLimit.LogRefusal(senderActor,
                $"RamAction from {senderName} ignored - admin-menu grant is disabled", warning: false);
            return;
        }
        if (!AdminMenuBridge.IsAvailable)
        {
            RamRateLimit.LogRefusal(senderActor,
                $"RamAction from {senderName} ignored - Admin Menu not installed on this host", warning: false);
            return;
        }
        PlayerAvatar requester = PlayerRegistry.Instance.AvatarForActor(senderActor);
        if (requester == null)
        {
            RamRateLimit.LogRefusal(senderActor,
                $"RamAction from {senderName} dropped - requester has no avatar", warning: true);
            return;
        }
        // Resolve runs before every Execute, so the drain path does not depend on an earlier
        // direct call.
        AdminMenuActions.Resolve();
        if (!AdminMenuActions.Execute(verb, arg, requester, targetActor))
        {
            return;
        }
        string described = RamVerbs.Describe(verb);
        Plugin.Logger.LogInfo($"Admin menu action '{described}' from {senderName} ({senderSteamId})");
        // Only player verbs log their argument. For other verbs the argument is not recorded in
        // the audit.
        AuditEvents.AdminMenuAction(described, senderName, senderSteamId, senderActor,
            IsPlayerVerb(verb) ? arg : null);
    }

    /// <summary>Verbs whose argument names a player (audit records the
    /// argument).</summary>
    private static bool IsPlayerVerb(string verb) => verb switch
    {
        "kill" or "heal" or "tpto" or "revive" or "summon" or "crown" or "truck" => true,
        _ => false,
    };

    /// <summary>The value verbs: SET semantics, one-slot coalescing.</summary>
    private static bool IsValueVerb(string verb) => verb is "money" or "levelsdone";
}

/// <summary>
/// Per-sender inbound rate limiting. Action, value and settings lanes draw
/// from independent token buckets, so a burst in one lane never starves
/// another. Tokens refill by elapsed unscaled time.
///
/// Value verbs (money/levelsdone) and settings pushes use SET semantics:
/// over the limit, only the newest payload per sender (and verb) is kept
/// pending. Pending work drains from Tick; the sender must still hold the
/// admin-menu grant when the drain runs, else the pending work is dropped.
/// </summary>
internal static class RamRateLimit
{
    internal enum Lane { Action, Value, Settings }

    private const int LaneCount = 3;

    /// <summary>Per lane, indexed by <see cref="Lane"/>.</summary>
    private static readonly float[] BurstCapacity = { 30f, 10f, 10f };
    /// <summary>
    /// Refill is in tokens per second. For example, an empty Action bucket refills to its 30-token
    /// burst in 10 s, and Value or Settings refill to 10 in 5 s.
    /// </summary>
    private static readonly float[] RefillPerSecond = { 3f, 2f, 2f };

    /// <summary>Refusal logs are themselves bounded: one per actor per
    /// window, else a refusal flood becomes a host log-size problem.</summary>
    private const float RefusalLogWindowSeconds = 10f;

    private static readonly LogThrottle<int> refusalLog = new(RefusalLogWindowSeconds);
    private static readonly Dictionary<int, ActorState> actors = new();
    /// <summary>Reused each drain pass so the drain allocates nothing.</summary>
    private static readonly List<int> actorScratch = new();
    private static readonly List<KeyValuePair<string, string>> valueScratch = new();

    /// <summary>Set once a pending slot exists, cleared by the drain that
    /// finds nothing left: the common tick is one branch, not a table scan.</summary>
    private static bool anyPending;

    private sealed class Bucket
    {
        internal float Tokens;
        internal float LastRefill;
    }

    private sealed class ActorState
    {
        /// <summary>
        /// The array is sized by hand and must match LaneCount and the Lane enum order.
        /// </summary>
        internal readonly Bucket[] Buckets = new Bucket[3];       // lazily seeded at capacity
        internal readonly Dictionary<string, string> PendingValues = new(); // latest per verb
        internal string? PendingSettings;                          // latest wins (SET semantics)
        internal string SenderName = "";
        internal string SenderSteamId = "";
        internal bool HasPending => PendingSettings != null || PendingValues.Count > 0;
    }

    internal static void Reset()
    {
        actors.Clear();
        anyPending = false;
        refusalLog.Clear();
    }

    internal static void ForgetActor(int actor)
    {
        // Dropping the state also drops any pending work, so a departed actor's queue never
        // drains.
        actors.Remove(actor);
        refusalLog.Forget(actor);
    }

    /// <summary>
    /// Consumes one token for the actor's lane; false ⇒ over the limit.
    /// Tokens refill by elapsed unscaled time on every call.
    /// </summary>
    internal static bool TryTake(int actor, Lane lane)
    {
        Bucket bucket = BucketFor(StateFor(actor), lane);
        float now = UnityEngine.Time.unscaledTime;
        // The bucket is capped at capacity, so an idle sender never banks more than one burst.
        bucket.Tokens = UnityEngine.Mathf.Min(BurstCapacity[(int)lane],
            bucket.Tokens + ((now - bucket.LastRefill) * RefillPerSecond[(int)lane]));
        bucket.LastRefill = now;
        if (bucket.Tokens < 1f)
        {
            return false;
        }
        bucket.Tokens -= 1f;
        return true;
    }

    internal static bool HasPendingValue(int actor, string verb) =>
        actors.TryGetValue(actor, out ActorState? state) && state.PendingValues.ContainsKey(verb);

    internal static bool HasPendingSettings(int actor) =>
        actors.TryGetValue(actor, out ActorState? state) && state.PendingSettings != null;

    /// <summary>Latest-wins slot for a rate-limited value verb (money /
    /// levelsdone): at most one pending value per sender+verb.</summary>
    internal static void DeferValue(CommandContext ctx, string verb, string arg)
    {
        ActorState state = MarkPending(ctx);
        state.PendingValues[verb] = arg;
    }

    /// <summary>RamSettings is a SET of the whole config: only the newest
    /// payload per sender can be pending.</summary>
    internal static void DeferSettings(CommandContext ctx, string json)
    {
        ActorState state = MarkPending(ctx);
        state.PendingSettings = json;
    }

    /// <summary>One refusal log per actor per window; refusals inside the
    /// window are counted and summarized on the next one.</summary>
    internal static void LogRefusal(int actor, string message, bool warning = true)
    {
        // For example, ten refusals inside one 10 s window log once, then the next log in a later
        // window reports "+9".
        if (!refusalLog.TryTake(actor, UnityEngine.Time.realtimeSinceStartup, out int suppressed))
        {
            return;
        }
        string text = suppressed > 0
            ? $"{message} (+{suppressed} more Admin Menu refusal(s) for this actor in the last {RefusalLogWindowSeconds:0} s not logged)"
            : message;
        if (warning)
        {
            Plugin.Logger.LogWarning(text);
        }
        else
        {
            Plugin.Logger.LogInfo(text);
        }
    }

    /// <summary>
    /// Drains pending commands for senders that are still entitled, as far
    /// as their lane tokens allow. One branch on the common no-pending tick.
    /// </summary>
    internal static void Tick()
    {
        if (!anyPending)
        {
            return;
        }
        // A snapshot of the keys is taken because Run or Apply may change the actors table, and
        // enumerating a Dictionary while it changes throws.
        actorScratch.Clear();
        foreach (KeyValuePair<int, ActorState> entry in actors)
        {
            if (entry.Value.HasPending)
            {
                actorScratch.Add(entry.Key);
            }
        }

        try
        {
            foreach (int actor in actorScratch)
            {
                // The state is looked up again, since the actor may have been forgotten by earlier
                // work in this pass.
                if (!actors.TryGetValue(actor, out ActorState? state) || !state.HasPending)
                {
                    continue;
                }
                if (!StillEntitled(actor))
                {
                    // Lost host / membership / token admission / admin-menu
                    // grant while queued: stale actions must not land when
                    // re-granted later.
                    state.PendingSettings = null;
                    state.PendingValues.Clear();
                    continue;
                }
                // Settings drains first and on its own lane, so it never takes value tokens.
                if (state.PendingSettings != null
                    && TryTake(actor, Lane.Settings))
                {
                    string json = state.PendingSettings;
                    state.PendingSettings = null;
                    RamSettingsCommand.Apply(actor, state.SenderName, state.SenderSteamId, json);
                }
                if (state.PendingValues.Count > 0)
                {
                    valueScratch.Clear();
                    // The values are copied before removing, so removing inside the loop does not
                    // invalidate the enumeration.
                    valueScratch.AddRange(state.PendingValues);
                    foreach (KeyValuePair<string, string> value in valueScratch)
                    {
                        // The drain stops at the first refusal. Values left over wait for a later
                        // tick.
                        if (!TryTake(actor, Lane.Value))
                        {
                            break;
                        }
                        state.PendingValues.Remove(value.Key);
                        RamActionCommand.Run(actor, state.SenderName, state.SenderSteamId, value.Key, value.Value, 0);
                    }
                }
            }
        }
        finally
        {
            // The flag is recomputed in finally, so an exception mid-drain can't leave it stuck
            // false while work is still pending.
            anyPending = false;
            foreach (KeyValuePair<int, ActorState> entry in actors)
            {
                if (entry.Value.HasPending)
                {
                    anyPending = true;
                    break;
                }
            }
        }
    }

    /// <summary>The drain's per-actor entitlement gate: this client must be
    /// the host and the actor must still resolve to a moderator token
    /// holding the AdminMenu bit.</summary>
    private static bool StillEntitled(int actor) =>
        SemiFunc.IsMasterClient()
        && AuthorizedActors.IsModeratorActor(actor)
        && (PromotedTokenStore.CapsFor(AuthorizedActors.TokenFor(actor)) & ModeratorCaps.AdminMenu)
            == ModeratorCaps.AdminMenu;

    private static ActorState MarkPending(CommandContext ctx)
    {
        ActorState state = StateFor(ctx.SenderActorNumber);
        // The name and Steam id are overwritten with the latest sender details, and the drain logs
        // under those.
        anyPending = true;
        state.SenderName = ctx.SenderName;
        state.SenderSteamId = ctx.SenderSteamId;
        return state;
    }

    private static ActorState StateFor(int actor)
    {
        if (!actors.TryGetValue(actor, out ActorState? state))
        {
            state = new ActorState();
            actors[actor] = state;
        }
        return state;
    }

    private static Bucket BucketFor(ActorState state, Lane lane)
    {
        int index = (int)lane;
        Bucket? bucket = state.Buckets[index];
        if (bucket == null)
        {
            // A new bucket starts full, so a sender's first burst is admitted.
            bucket = new Bucket { Tokens = BurstCapacity[index], LastRefill = UnityEngine.Time.unscaledTime };
            state.Buckets[index] = bucket;
        }
        return bucket;
    }
}
