using System;
using HarmonyLib;
using Photon.Pun;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;
using UnityEngine;

namespace SharePermissions.Patches;

/// <summary>
/// Records the grief signals of <see cref="PlayerStatsCore"/>: player-caused HURTS, DEATHS and valuable
/// LOSSES. Only runs while in a room, outside the arena, for a client that may moderate. The tally is reset
/// whenever the run moves to another level.
/// </summary>
internal static class PlayerStatsPatch
{
    /// <summary>Slack added on every side of a hurt collider's bounds when testing whether it reached an object.</summary>
    private const float ReachSlack = 0.25f;

    /// <summary>Radius searched around a hit point for the held object that dealt the hit.</summary>
    private const float HitReach = 1.25f;

    /// <summary>
    /// Kept apart from talliedLevel because null is a valid level value, so "nothing seen yet"
    /// cannot be told from "seen a null level" without this flag.
    /// </summary>
    private static Level? talliedLevel;
    private static bool talliedLevelSeen;

    /// <summary>
    /// Cached for one frame, so several breaks in the same frame share a single FindObjectsByType
    /// scan.
    /// </summary>
    private static HurtCollider[] hurtColliders = Array.Empty<HurtCollider>();
    private static int hurtCollidersFrame = -1;

    private static bool Watching =>
        PhotonNetwork.InRoom && ModerationActions.LocalCanModerate && RunManager.instance != null && !SemiFunc.RunIsArena();

    /// <summary>Resets the stats once the run's current level differs from the one being tallied.</summary>
    internal static void TickLevel()
    {
        RunManager run = RunManager.instance;
        if (run == null || !PhotonNetwork.InRoom) return;
        Level level = run.levelCurrent;
        // The first sighting only adopts the level and does not reset, so stats gathered before it
        // are kept.
        if (!talliedLevelSeen)
        {
            talliedLevel = level;
            talliedLevelSeen = true;
            return;
        }
        // Identity comparison, so a null level seen twice counts as the same level and causes no
        // reset.
        if (ReferenceEquals(level, talliedLevel)) return;
        talliedLevel = level;
        PlayerStatsCore.Reset();
    }

    /// <summary>
    /// After this the next TickLevel adopts whatever level is current without clearing the stats.
    /// </summary>
    internal static void ResetLevel()
    {
        talliedLevel = null;
        talliedLevelSeen = false;
    }

    /// <summary>
    /// Finds the player driving or last holding the object nearest to <paramref name="point"/>, ignoring the
    /// victim's own body and the victim as holder.
    /// </summary>
    private static PlayerAvatar? HandBehind(Vector3 point, PlayerAvatar victim)
    {
        PhysGrabObject? victimBody = victim.tumble != null ? victim.tumble.physGrabObject : null;
        PlayerAvatar? best = null;
        float bestDistance = float.MaxValue;
        foreach (Collider collider in Physics.OverlapSphere(point, HitReach, SemiFunc.LayerMaskGetPhysGrabObject(), QueryTriggerInteraction.Ignore))
        {
            if (collider == null) continue;
            PhysGrabObject grab = collider.GetComponentInParent<PhysGrabObject>();
            // The victim's own tumble body is skipped so a carried victim is not blamed on whoever
            // holds them.
            if (grab == null || ReferenceEquals(grab, victimBody)) continue;
            // A seated driver takes precedence over the last grabber.
            PlayerAvatar holder = ItemVehicle.GetSeatedDriverForPhysObject(grab);
            if (holder == null) holder = grab.lastPlayerGrabbing;
            if (holder == null || ReferenceEquals(holder, victim)) continue;
            // Squared distance to the collider's bounds, 0 when the point is inside; on a tie the
            // collider found first wins.
            float distance = collider.bounds.SqrDistance(point);
            if (distance >= bestDistance) continue;
            bestDistance = distance;
            best = holder;
        }
        return best;
    }

    /// <summary>Books a positive value loss against the culprit and feeds the grief alert.</summary>
    private static void Lose(PhysGrabObjectImpactDetector detector, float lost)
    {
        // Written as a negation so NaN is rejected along with zero and negative losses.
        if (!(lost > 0f)) return;
        PhysGrabObject grab = detector.physGrabObject;
        if (grab == null) return;
        Reached(grab, out PlayerAvatar? causer, out bool enemyReached);
        // 0 stands for "no holder" or "no hurter" when passed to Culprit.
        int holder = grab.lastPlayerGrabbing != null ? ReviveHeal.ActorOf(grab.lastPlayerGrabbing) : 0;
        int hurter = causer != null ? ReviveHeal.ActorOf(causer) : 0;
        int culprit = PlayerStatsCore.Culprit(holder, hurter, enemyReached);
        PlayerStatsCore.RecordValueLost(culprit, lost);
        // The loss is still booked when no culprit is found, but only a positive actor feeds the
        // alert.
        if (culprit > 0)
            GriefAlertCore.RecordValueLost(culprit, lost, Time.unscaledTime, ModConfig.GriefAlertValue.Value);
    }

    /// <summary>
    /// Checks which active physical hurt colliders touch the object: any enemy one sets
    /// <paramref name="enemyReached"/>, the first player-caused one names the <paramref name="causer"/>.
    /// A player's collider on an object nobody holds or drives, with no override, is left out.
    /// </summary>
    private static void Reached(PhysGrabObject grab, out PlayerAvatar? causer, out bool enemyReached)
    {
        causer = null;
        enemyReached = false;
        if (hurtCollidersFrame != Time.frameCount)
        {
            hurtCollidersFrame = Time.frameCount;
            hurtColliders = UnityEngine.Object.FindObjectsByType<HurtCollider>(FindObjectsSortMode.None);
        }
        if (hurtColliders.Length == 0) return;

        Bounds grabBounds = default;
        bool boundsKnown = false;
        foreach (HurtCollider hurt in hurtColliders)
        {
            if (hurt == null || !hurt.isActiveAndEnabled || !hurt.physLogic) continue;
            bool fromEnemy = hurt.enemyHost != null;
            PlayerAvatar player = hurt.playerCausingHurt;
            if (!fromEnemy && player == null) continue;
            PhysGrabObject parent = hurt.parentPhysGrabObject;
            // A hurt collider carried by the object itself does not count as reaching it.
            if (ReferenceEquals(parent, grab)) continue;
            // A player's collider on an object nobody holds or drives and with no override is
            // treated as idle and ignored.
            bool live = fromEnemy || parent == null || hurt.playerCausingHurtOverride != null
                || parent.lastPlayerGrabbing != null || ItemVehicle.GetSeatedDriverForPhysObject(parent) != null;
            if (!live) continue;
            Collider collider = hurt.Collider;
            if (collider == null || !collider.enabled) continue;
            // Bounds are built lazily, only once some collider survives the filters above.
            if (!boundsKnown)
            {
                grabBounds = BoundsOf(grab);
                boundsKnown = true;
            }
            Bounds reach = collider.bounds;
            // Expand grows the total size, so doubling the slack adds 0.25 on each side: a 1 m box
            // becomes 1.5 m.
            reach.Expand(ReachSlack * 2f);
            if (!reach.Intersects(grabBounds)) continue;
            // The loop does not stop at the first player causer, because a later enemy collider
            // must still set enemyReached.
            if (fromEnemy) enemyReached = true;
            else if (causer == null) causer = player;
        }
    }

    /// <summary>Combined bounds of the object's enabled solid colliders, or a point at its center when it has none.</summary>
    private static Bounds BoundsOf(PhysGrabObject grab)
    {
        // Replaced by the first collider's bounds rather than grown from it, so the center point
        // is not forced into the box.
        Bounds bounds = new Bounds(grab.centerPoint, Vector3.zero);
        bool first = true;
        foreach (Collider collider in grab.GetComponentsInChildren<Collider>())
        {
            if (collider == null || !collider.enabled || collider.isTrigger) continue;
            if (first)
            {
                bounds = collider.bounds;
                first = false;
            }
            else
            {
                bounds.Encapsulate(collider.bounds);
            }
        }
        return bounds;
    }

    /// <summary>Records a player hurting another player through a player-caused hurt collider.</summary>
    [HarmonyPatch(typeof(HurtCollider), "PlayerHurt")]
    internal static class PlayerHurtPatch
    {
        [HarmonyPrefix]
        [HarmonyWrapSafe]
        private static void Prefix(HurtCollider __instance, PlayerAvatar _player)
        {
            PlayerAvatar attacker = __instance.playerCausingHurt;
            // Self-hurt is never counted.
            if (attacker == null || _player == null || ReferenceEquals(attacker, _player)) return;
            if (__instance.detectionOnly || __instance.enemyHost != null || !Watching) return;
            if (__instance.ignorePlayers != null && __instance.ignorePlayers.Contains(_player)) return;
            PlayerStatsCore.RecordHit(ReviveHeal.ActorOf(_player), ReviveHeal.ActorOf(attacker), Time.unscaledTime);
        }
    }

    /// <summary>
    /// Records a non-enemy hurt sent by the master close to the victim, crediting the player behind the
    /// object found at the hit point.
    /// </summary>
    [HarmonyPatch(typeof(PlayerHealth), "HurtOtherRPC")]
    internal static class HurtOtherPatch
    {
        [HarmonyPrefix]
        [HarmonyWrapSafe]
        private static void Prefix(PlayerHealth __instance, int damage, Vector3 hurtPosition, int enemyIndex, bool hurtByHeal, PhotonMessageInfo _info, bool __runOriginal)
        {
            // When another prefix has skipped the RPC, the hit never lands and is not counted.
            if (!__runOriginal || !Watching) return;
            // enemyIndex >= 0 marks an enemy hit, and a zero position is treated as "no position
            // given".
            if (damage <= 0 || enemyIndex >= 0 || hurtByHeal || hurtPosition == Vector3.zero) return;
            if (_info.Sender != PhotonNetwork.MasterClient) return;
            PlayerAvatar victim = __instance.playerAvatar;
            if (victim == null) return;
            // Hits reported 2 units or more from the victim are ignored, so HandBehind searches
            // only near the body.
            if (Vector3.Distance(victim.transform.position, hurtPosition) >= 2f) return;
            PlayerAvatar? attacker = HandBehind(hurtPosition, victim);
            if (attacker == null) return;
            PlayerStatsCore.RecordHit(ReviveHeal.ActorOf(victim), ReviveHeal.ActorOf(attacker), Time.unscaledTime);
        }
    }

    /// <summary>Records a player's death, with the player last holding the victim's body as a possible culprit.</summary>
    [HarmonyPatch(typeof(PlayerAvatar), "PlayerDeathRPC")]
    internal static class PlayerDeathPatch
    {
        private static bool holderFaultLogged;

        /// <summary>
        /// Not wrap-safe because it catches its own exceptions, so __state is always assigned and
        /// the death is still recorded with holder 0.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(PlayerAvatar __instance, out State __state)
        {
            // WasDead lets the postfix record only the alive-to-dead transition, so a repeated RPC
            // does not count twice.
            State state = new State { WasDead = __instance.deadSet };
            try
            {
                if (Watching)
                {
                    PlayerTumble tumble = __instance.tumble;
                    PhysGrabObject? body = tumble != null ? tumble.physGrabObject : null;
                    PlayerAvatar? holder = body != null ? body.lastPlayerGrabbing : null;
                    if (holder != null)
                    {
                        int actor = ReviveHeal.ActorOf(holder);
                        // Non-positive actor numbers are stored as 0, meaning no holder.
                        state.Holder = actor > 0 ? actor : 0;
                    }
                }
            }
            catch (Exception ex)
            {
                state.Holder = 0;
                if (!holderFaultLogged)
                {
                    holderFaultLogged = true;
                    Plugin.Logger.LogWarning($"[SharePermissions] Death holder check failed (logged once): {ex}");
                }
            }
            __state = state;
        }

        [HarmonyPostfix]
        [HarmonyWrapSafe]
        private static void Postfix(PlayerAvatar __instance, int enemyIndex, State __state)
        {
            if (__state.WasDead || !__instance.deadSet || !Watching) return;
            int victim = ReviveHeal.ActorOf(__instance);
            float now = Time.unscaledTime;
            // An enemyIndex of 0 or above marks an enemy kill.
            int killer = PlayerStatsCore.RecordDeath(victim, enemyIndex >= 0, now, __state.Holder);
            if (killer > 0) GriefAlertCore.RecordKill(killer, victim, now);
        }

        internal struct State
        {
            internal bool WasDead;
            internal int Holder;
        }
    }

    /// <summary>Records the dollar value a break takes off a valuable.</summary>
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "BreakRPC")]
    internal static class BreakPatch
    {
        /// <summary>Snapshots the dollar value (-1 when the object is no valuable).</summary>
        [HarmonyPrefix]
        private static void Prefix(PhysGrabObjectImpactDetector __instance, out float __state)
        {
            ValuableObject valuable = __instance.valuableObject;
            // -1 and a zero value both fail the postfix's "> 0" check, so neither is booked.
            __state = valuable != null ? valuable.dollarValueCurrent : -1f;
        }

        [HarmonyPostfix]
        [HarmonyWrapSafe]
        private static void Postfix(PhysGrabObjectImpactDetector __instance, float __state)
        {
            if (__state <= 0f || !Watching) return;
            ValuableObject valuable = __instance.valuableObject;
            if (valuable == null) return;
            float after = valuable.dollarValueCurrent;
            if (after >= __state) return;
            // A value driven below zero is clamped, so the loss never exceeds the value before the
            // break: 100 down to -20 books 100.
            Lose(__instance, __state - Mathf.Max(after, 0f));
        }
    }

    /// <summary>Records the whole remaining value of a valuable destroyed on the master's word.</summary>
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "DestroyObjectRPC")]
    internal static class DestroyPatch
    {
        [HarmonyPrefix]
        [HarmonyWrapSafe]
        private static void Prefix(PhysGrabObjectImpactDetector __instance, PhotonMessageInfo _info, bool __runOriginal)
        {
            if (!__runOriginal || !Watching) return;
            if (_info.Sender != PhotonNetwork.MasterClient) return;
            ValuableObject valuable = __instance.valuableObject;
            PhysGrabObject grab = __instance.physGrabObject;
            if (valuable == null || grab == null) return;
            if (grab.dead && !PhotonNetwork.IsMasterClient) return;
            // The whole current value is booked as lost.
            Lose(__instance, valuable.dollarValueCurrent);
        }
    }
}
