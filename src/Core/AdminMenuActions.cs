/*
 * Runs Admin Menu actions on the host by calling the Admin Menu's and REPOLib's static helpers
 * through reflection. Resolve must run first: it looks each helper up once, keeps the MethodInfo
 * and FieldInfo handles in static fields, and sets four availability flags that the actions check
 * before doing anything. Execute maps a verb string to a handler. Player verbs find a target
 * avatar from a Steam ID and an optional actor number, spawn verbs look a key up in the Admin
 * Menu's dictionaries and place the result where the requester, or the player it spectates, is
 * looking, and map verbs change levels, extraction or run stats. Each reflective call goes through
 * Invoke, which turns an exception into a logged false.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using Photon.Pun;

using UnityEngine;
using Object = UnityEngine.Object;
using SharePermissions.Net;
using SharePermissions.Players;

namespace SharePermissions.Core;

/// <summary>
/// The server half of forwarded Admin Menu actions. The local REPO Admin Menu's
/// and REPOLib's methods are found by name at runtime and called through
/// reflection; a missing method or field only turns off the actions that need it.
/// </summary>
internal static class AdminMenuActions
{
    /// <summary>
    /// Static lookups include both public and non-public members, so a helper is found by name
    /// whatever its access.
    /// </summary>
    private const BindingFlags AnyStatic = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
    /// <summary>
    /// Distance in front of the aim origin where a spawn lands when nothing blocks the way.
    /// </summary>
    private const float AimReach = 2f;
    /// <summary>
    /// Gap kept between a spawn point and a wall hit. The wall ray is cast AimReach + WallMargin
    /// long, so a wall just beyond reach still pulls the point back.
    /// </summary>
    private const float WallMargin = 0.5f;
    /// <summary>
    /// Lower limit for the pulled-back reach, so a wall right at the face still puts the spawn 0.4
    /// units out.
    /// </summary>
    private const float MinReach = 0.4f;
    /// <summary>
    /// Length of the downward ray that EnemyPointFor casts from the aim point to find the floor.
    /// </summary>
    private const float FloorReach = 6f;
    /// <summary>
    /// A remote player's flashlight aim point is used only when it lies within this angle of the
    /// horizontal facing.
    /// </summary>
    private const float AimTrustDegrees = 70f;
    /// <summary>
    /// The aim point must also be closer than this distance; a farther point falls back to the
    /// facing.
    /// </summary>
    private const float AimTrustDistance = 60f;

    /// <summary>
    /// Set at the start of Resolve, so the lookups run once per session even when they throw.
    /// </summary>
    private static bool resolved;
    /// <summary>
    /// One getter per valuable size bucket, filled in the order of the bucket names in Resolve;
    /// SpawnAvailable requires all seven.
    /// </summary>
    private static readonly MethodInfo[] ValuableGetters = new MethodInfo[7];
    /// <summary>
    /// Player helpers that take a PlayerAvatar; teleportPair is the two-avatar teleport overload
    /// used by tpto and summon.
    /// </summary>
    private static MethodInfo killPlayer, revivePlayer, healPlayer, giveCrown, returnToTruck, teleportPair;
    /// <summary>
    /// Parameterless getters that return the Admin Menu's name-keyed dictionaries, read by Lookup.
    /// </summary>
    private static MethodInfo getItems, getEnemies, getModEnemies, getMaps, getArenas, getShops;
    /// <summary>
    /// Parameterless Init methods that rebuild those dictionaries; RunInit calls them after a
    /// lookup miss or before a page opens.
    /// </summary>
    private static MethodInfo itemsInit, valuablesInit, enemiesInit, mapsInit;

    /// <summary>
    /// Internal handles; each stays null when Resolve did not find its helper.
    /// </summary>
    internal static MethodInfo SpawnItemMethod { get; private set; }
    internal static MethodInfo SpawnValuableMethod { get; private set; }
    internal static MethodInfo SpawnEnemyMethod { get; private set; }
    internal static MethodInfo SpawnCosmeticMethod { get; private set; }
    internal static MethodInfo KickPlayerMethod { get; private set; }
    internal static MethodInfo BanPlayerMethod { get; private set; }
    internal static MethodInfo SetMapEnabledMethod { get; private set; }
    internal static MethodInfo ChangeLevelMethod { get; private set; }
    internal static MethodInfo DiscoverNextMethod { get; private set; }
    internal static MethodInfo CompleteExtractionMethod { get; private set; }
    internal static MethodInfo AddIntSliderMethod { get; private set; }
    internal static MethodInfo TeleportToMethod { get; private set; }
    internal static MethodInfo SummonMethod { get; private set; }
    internal static MethodInfo TeleportPointMethod { get; private set; }
    /// <summary>
    /// Read-only views onto the private player handles, null under the same conditions.
    /// </summary>
    internal static MethodInfo KillPlayerMethod => killPlayer;
    internal static MethodInfo HealPlayerMethod => healPlayer;
    internal static MethodInfo RevivePlayerMethod => revivePlayer;
    internal static MethodInfo GiveCrownMethod => giveCrown;
    internal static MethodInfo ReturnToTruckMethod => returnToTruck;
    internal static MethodInfo AddMenuPreCallbackMethod { get; private set; }
    /// <summary>
    /// REPOLib spawn methods, matched by name and parameter count in ResolveRepoLib.
    /// </summary>
    private static MethodInfo repoSpawnItem, repoSpawnValuable, repoSpawnEnemy;
    /// <summary>
    /// Field handles into ValuableDirector's cosmetic setup list and its element type, set by
    /// ResolveCosmeticSetups.
    /// </summary>
    private static FieldInfo cosmeticSetupsField, cosmeticPrefabField, cosmeticRarityField;
    /// <summary>
    /// Availability flags computed at the end of Resolve; all four are false before Resolve runs
    /// and after it fails.
    /// </summary>
    internal static bool PlayerActionsAvailable { get; private set; }
    internal static bool SpawnAvailable { get; private set; }
    internal static bool MapAvailable { get; private set; }
    internal static bool CosmeticAvailable { get; private set; }

    /// <summary>
    /// Looks up each helper once and derives the flags. FindType may return null, and the
    /// null-conditional calls then leave all of that type's methods null instead of throwing.
    /// </summary>
    internal static void Resolve()
    {
        if (resolved) return;
        resolved = true;
        try
        {
            var player = AdminMenuBridge.FindType("RepoAdminMenu.Utils.PlayerUtil");
            var item = AdminMenuBridge.FindType("RepoAdminMenu.Utils.ItemUtil");
            var valuable = AdminMenuBridge.FindType("RepoAdminMenu.Utils.ValuableUtil");
            var enemy = AdminMenuBridge.FindType("RepoAdminMenu.Utils.EnemyUtil");
            var map = AdminMenuBridge.FindType("RepoAdminMenu.Utils.MapUtil");
            var extraction = AdminMenuBridge.FindType("RepoAdminMenu.Utils.ExtractionPointUtil");
            var cosmetic = AdminMenuBridge.FindType("RepoAdminMenu.Utils.CosmeticUtil");
            var menu = AdminMenuBridge.FindType("RepoAdminMenu.Menu");
            // Parameter list shared by the single-avatar player helpers, so only overloads taking
            // exactly one PlayerAvatar match.
            Type[] avatar = { typeof(PlayerAvatar) };
            killPlayer = player?.GetMethod("killPlayer", AnyStatic, null, avatar, null);
            revivePlayer = player?.GetMethod("revivePlayer", AnyStatic, null, avatar, null);
            healPlayer = player?.GetMethod("healPlayer", AnyStatic, null, avatar, null);
            giveCrown = player?.GetMethod("giveCrown", AnyStatic, null, avatar, null);
            returnToTruck = player?.GetMethod("returnToTruck", AnyStatic, null, avatar, null);
            TeleportToMethod = player?.GetMethod("teleportTo", AnyStatic, null, avatar, null);
            SummonMethod = player?.GetMethod("summon", AnyStatic, null, avatar, null);
            KickPlayerMethod = player?.GetMethod("KickPlayer", AnyStatic, null, avatar, null);
            BanPlayerMethod = player?.GetMethod("BanPlayer", AnyStatic, null, avatar, null);
            // The two teleport overloads are told apart by their parameter types: avatar to
            // avatar, and avatar to position and rotation.
            teleportPair = player?.GetMethod("teleport", AnyStatic, null,
                new[] { typeof(PlayerAvatar), typeof(PlayerAvatar) }, null);
            TeleportPointMethod = player?.GetMethod("teleport", AnyStatic, null,
                new[] { typeof(PlayerAvatar), typeof(Vector3), typeof(Quaternion) }, null);

            getItems = item?.GetMethod("getItems", AnyStatic, null, Type.EmptyTypes, null);
            // Looked up by name alone. If the type declares more than one overload, GetMethod
            // throws AmbiguousMatchException and the catch below turns every action off.
            SpawnItemMethod = item?.GetMethod("spawnItem", AnyStatic);
            string[] buckets = { "Tiny", "Small", "Medium", "Big", "Wide", "Tall", "VeryTall" };
            // Builds names such as getTinyValuables and getVeryTallValuables from the bucket
            // names.
            for (int i = 0; i < buckets.Length; i++)
                ValuableGetters[i] = valuable?.GetMethod("get" + buckets[i] + "Valuables", AnyStatic, null, Type.EmptyTypes, null);
            SpawnValuableMethod = valuable?.GetMethod("spawnValuable", AnyStatic);
            getEnemies = enemy?.GetMethod("getEnemies", AnyStatic, null, Type.EmptyTypes, null);
            getModEnemies = enemy?.GetMethod("getModEnemies", AnyStatic, null, Type.EmptyTypes, null);
            // Only the overload that takes a single string matches.
            SpawnEnemyMethod = enemy?.GetMethod("spawnEnemy", AnyStatic, null, new[] { typeof(string) }, null);
            // The cosmetic spawn must take an enum; any other one-argument
            // overload of that name is rejected.
            SpawnCosmeticMethod = FindByArity(cosmetic, "spawnCosmetic", 1);
            if (SpawnCosmeticMethod != null && !SpawnCosmeticMethod.GetParameters()[0].ParameterType.IsEnum)
                SpawnCosmeticMethod = null;
            ResolveCosmeticSetups();

            getMaps = map?.GetMethod("getMaps", AnyStatic, null, Type.EmptyTypes, null);
            getArenas = map?.GetMethod("getArenas", AnyStatic, null, Type.EmptyTypes, null);
            getShops = map?.GetMethod("getShops", AnyStatic, null, Type.EmptyTypes, null);
            ChangeLevelMethod = map?.GetMethod("changeLevel", AnyStatic);
            SetMapEnabledMethod = map?.GetMethod("setMapEnabled", AnyStatic);
            DiscoverNextMethod = extraction?.GetMethod("discoverNext", AnyStatic, null, Type.EmptyTypes, null);
            CompleteExtractionMethod = extraction?.GetMethod("complete", AnyStatic, null, Type.EmptyTypes, null);
            AddIntSliderMethod = menu?.GetMethod("addIntSlider", AnyStatic);
            AddMenuPreCallbackMethod = menu?.GetMethod("addMenuPreCallback", AnyStatic);

            // The Init methods are part of no availability flag, so a missing one only turns off
            // the refresh after a miss.
            itemsInit = item?.GetMethod("Init", AnyStatic, null, Type.EmptyTypes, null);
            valuablesInit = valuable?.GetMethod("Init", AnyStatic, null, Type.EmptyTypes, null);
            enemiesInit = enemy?.GetMethod("Init", AnyStatic, null, Type.EmptyTypes, null);
            mapsInit = map?.GetMethod("Init", AnyStatic, null, Type.EmptyTypes, null);

            ResolveRepoLib();

            // Each flag needs every handle its verbs use; KickPlayerMethod, BanPlayerMethod and
            // TeleportPointMethod are not part of PlayerActionsAvailable.
            PlayerActionsAvailable = killPlayer != null && revivePlayer != null && healPlayer != null &&
                                     giveCrown != null && returnToTruck != null && teleportPair != null &&
                                     TeleportToMethod != null && SummonMethod != null;
            // Spawning needs both the Admin Menu lookups and the REPOLib spawn calls, plus all
            // seven valuable getters.
            SpawnAvailable = getItems != null && getEnemies != null && getModEnemies != null &&
                             SpawnItemMethod != null && SpawnValuableMethod != null && SpawnEnemyMethod != null &&
                             repoSpawnItem != null && repoSpawnValuable != null && repoSpawnEnemy != null &&
                             Array.TrueForAll(ValuableGetters, g => g != null);
            CosmeticAvailable = SpawnCosmeticMethod != null && cosmeticSetupsField != null &&
                                cosmeticPrefabField != null && cosmeticRarityField != null;
            MapAvailable = getMaps != null && getArenas != null && getShops != null &&
                           ChangeLevelMethod != null && SetMapEnabledMethod != null &&
                           DiscoverNextMethod != null && CompleteExtractionMethod != null;
            Plugin.Logger.LogInfo($"Admin Menu action proxy: player actions {OnOff(PlayerActionsAvailable)}, spawning {OnOff(SpawnAvailable)}, cosmetic boxes {OnOff(CosmeticAvailable)}, map {OnOff(MapAvailable)}");
        }
        catch (Exception e)
        {
            // Clears every flag, so a resolution that stopped partway enables nothing.
            CosmeticAvailable = MapAvailable = SpawnAvailable = PlayerActionsAvailable = false;
            Plugin.Logger.LogWarning($"Admin Menu action resolution failed ({e.GetType().Name}: {e.Message}) - action proxy unavailable");
        }
    }

    private static string OnOff(bool on) => on ? "available" : "unavailable";

    /// <summary>
    /// The element type of ValuableDirector's cosmetic setup list is not
    /// referenced directly: it is read through IList and the list's generic
    /// argument, and its prefab and rarity fields are checked by type.
    /// </summary>
    private static void ResolveCosmeticSetups()
    {
        // An instance field, read from ValuableDirector.instance when a box is spawned.
        cosmeticSetupsField = typeof(ValuableDirector).GetField("cosmeticWorldObjectSetups", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        var fieldType = cosmeticSetupsField?.FieldType;
        // The setup type is the first generic argument of a generic IList field; a non-generic or
        // non-list field yields null and turns cosmetic boxes off.
        var setupType = fieldType is { IsGenericType: true } && typeof(IList).IsAssignableFrom(fieldType)
            ? fieldType.GetGenericArguments()[0] : null;
        if (setupType == null) { cosmeticSetupsField = null; return; }
        cosmeticPrefabField = setupType.GetField("prefab", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        // A prefab field of any other type is discarded, because SpawnCosmetic casts its value to
        // PrefabRef.
        if (cosmeticPrefabField != null && cosmeticPrefabField.FieldType != typeof(PrefabRef)) cosmeticPrefabField = null;
        cosmeticRarityField = setupType.GetField("rarity", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        // The rarity must be an enum so that RarityOf can convert it to its numeric value.
        if (cosmeticRarityField != null && !cosmeticRarityField.FieldType.IsEnum) cosmeticRarityField = null;
    }

    /// <summary>
    /// REPOLib spawns are picked by parameter count only: three for items and valuables, four for
    /// enemies, which matches the argument lists that SpawnItem, SpawnValuable and SpawnEnemy pass.
    /// </summary>
    private static void ResolveRepoLib()
    {
        var items = AdminMenuBridge.FindType("REPOLib.Modules.Items");
        var valuables = AdminMenuBridge.FindType("REPOLib.Modules.Valuables");
        var enemies = AdminMenuBridge.FindType("REPOLib.Modules.Enemies");
        repoSpawnItem = FindByArity(items, "SpawnItem", 3);
        repoSpawnValuable = FindByArity(valuables, "SpawnValuable", 3);
        repoSpawnEnemy = FindByArity(enemies, "SpawnEnemy", 4);
    }

    /// <summary>
    /// Returns the first static method with that name and parameter count, in the order GetMethods
    /// lists them, or null for a null type or no match.
    /// </summary>
    private static MethodInfo FindByArity(Type type, string name, int parameterCount)
    {
        if (type == null) return null;
        foreach (var m in type.GetMethods(AnyStatic))
            if (m.Name == name && m.GetParameters().Length == parameterCount) return m;
        return null;
    }

    /// <summary>Server-side handler for a forwarded Admin Menu action.</summary>
    internal static bool Execute(string verb, string arg, PlayerAvatar requester, int targetActor = 0, int count = 1)
    {
        // Each handler returns true only when its action ran, and an unknown verb is logged and
        // returns false. count is used only by spawn verbs. Player verbs read arg as a Steam ID
        // together with targetActor, and map verbs read it as a key or a number.
        switch (verb)
        {
            case "kill": return InvokeOnTarget(killPlayer, arg, targetActor);
            case "heal": return InvokeOnTarget(healPlayer, arg, targetActor);
            case "revive": return InvokeOnTarget(revivePlayer, arg, targetActor);
            case "crown": return InvokeOnTarget(giveCrown, arg, targetActor);
            case "truck": return InvokeOnTarget(returnToTruck, arg, targetActor);
            // tpto moves the requester to the target; summon swaps the arguments so the target
            // moves to the requester.
            case "tpto": return Teleport(requester, ResolveTarget(arg, targetActor));
            case "summon": return Teleport(ResolveTarget(arg, targetActor), requester);
            case "item": return Repeat(count, () => SpawnItem(arg, requester));
            case "valuable": return Repeat(count, () => SpawnValuable(arg, requester));
            case "enemy": return Repeat(count, () => SpawnEnemy(arg, requester));
            case "cosmetic": return Repeat(count, () => SpawnCosmetic(arg, requester));
            case "level": return ChangeLevel(arg);
            case "mapon": return SetMapEnabled(arg, true);
            case "mapoff": return SetMapEnabled(arg, false);
            // The extraction, levelsdone and money verbs are gated by MapAvailable as well.
            case "extdiscover": return MapAvailable && Invoke(DiscoverNextMethod);
            case "extcomplete": return MapAvailable && Invoke(CompleteExtractionMethod);
            case "levelsdone": return SetLevelsCompleted(arg);
            case "money": return SetMoney(arg);
            default:
                Plugin.Logger.LogWarning($"Unknown admin menu action verb: {Sanitize(verb)}");
                return false;
        }
    }

    /// <summary>
    /// Spawn verbs are the ones repeated by the request's count; player
    /// actions run once.
    /// </summary>
    internal static bool IsSpawnVerb(string verb) => verb is "item" or "valuable" or "enemy" or "cosmetic";

    /// <summary>
    /// Calls spawn count times, at least once, and stops at the first failure. For count 3 where
    /// the second spawn fails, spawned ends at 1 and the result is true; a count of 0 or below
    /// still tries once.
    /// </summary>
    private static bool Repeat(int count, Func<bool> spawn)
    {
        int spawned = 0;
        for (int i = 0; i < Math.Max(1, count); i++)
        {
            if (!spawn()) break;
            spawned++;
        }

        return spawned > 0;
    }

    // Text from a client is logged only after being cut to 32 characters
    // with control characters removed.
    private static string Sanitize(string s)
    {
        // The buffer holds at most 32 characters, so the stackalloc stays small whatever the input
        // length.
        int n = Math.Min(s.Length, 32);
        Span<char> buf = stackalloc char[n];
        int o = 0;
        foreach (var c in s)
        {
            // Stops once the buffer is full. Control characters are skipped and take no slot, so
            // "a\nb" becomes "ab".
            if (o == n) break;
            if (!char.IsControl(c)) buf[o++] = c;
        }
        return new string(buf[..o]);
    }

    /// <summary>
    /// With an actor number the target is that actor's avatar, accepted only
    /// while it still carries the Steam ID the request was sent with; without
    /// one the Steam ID alone picks the player.
    /// </summary>
    private static PlayerAvatar ResolveTarget(string steamId, int targetActor)
    {
        // An empty Steam ID never resolves, even when an actor number is given.
        if (string.IsNullOrEmpty(steamId)) return null;
        if (targetActor > 0)
        {
            var avatar = PlayerRegistry.Instance.AvatarForActor(targetActor);
            if (avatar == null) return null;
            // An ordinal comparison, so the avatar must carry exactly that Steam ID string.
            if (!string.Equals(SemiFunc.PlayerGetSteamID(avatar), steamId, StringComparison.Ordinal))
            {
                Plugin.Logger.LogWarning($"Admin Menu action ignored - actor {targetActor} does not carry the Steam ID it was sent with");
                return null;
            }

            return avatar;
        }

        var byId = SemiFunc.PlayerGetFromSteamID(steamId);
        // The explicit comparison uses Unity's overloaded equality, so an avatar whose native
        // object is gone comes back as a real null.
        return byId != null ? byId : null;
    }

    private static bool InvokeOnTarget(MethodInfo method, string steamId, int targetActor)
    {
        // Returns false without resolving any target while player actions are off.
        if (!PlayerActionsAvailable || method == null) return false;
        var target = ResolveTarget(steamId, targetActor);
        if (target == null) return false;
        return Invoke(method, target);
    }

    private static bool Teleport(PlayerAvatar from, PlayerAvatar to)
    {
        // If either side fails to resolve, the result is false before anything moves.
        if (!PlayerActionsAvailable || from == null || to == null) return false;
        return Invoke(teleportPair, from, to);
    }

    /// <summary>
    /// Called before an Admin Menu page opens: the lists its spawn and map
    /// pages read are collected again so they include late additions.
    /// </summary>
    internal static void RefreshListsFor(string page)
    {
        // Page names must match exactly, except the valuable pages: any name starting with
        // spawnValuable refreshes the valuable lists. Other pages refresh nothing.
        if (page == "spawnItem") RunInit(itemsInit);
        else if (page == "spawnEnemy") RunInit(enemiesInit);
        else if (page.StartsWith("spawnValuable", StringComparison.Ordinal)) RunInit(valuablesInit);
        else if (page is "map" or "levelSelector") RunInit(mapsInit);
    }

    /// <summary>
    /// True only when the Init exists and ran without throwing; callers use this to decide whether
    /// a second lookup is worth doing.
    /// </summary>
    private static bool RunInit(MethodInfo init) => init != null && Invoke(init);

    // ---- Spawn helpers ---------------------------------------------------
    // Spawns appear where the requester is looking (see SpawnPointFor).

    /// <summary>
    /// Where a requested spawn lands: the aim point of the player the
    /// requester is spectating, else a step ahead of the requester.
    /// </summary>
    private static Vector3 SpawnPointFor(PlayerAvatar requester)
    {
        // Spectating comes first, so a requester watching another player spawns things at that
        // player's aim point.
        var target = WatchedBy(requester);
        if (target != null)
            return SpawnPointAt(target);

        var t = requester.transform;
        // With no spectate target, the point is one unit up and one unit along the requester's
        // forward from its position.
        return t.position + new Vector3(0f, 1f, 0f) + t.forward;
    }

    /// <summary>
    /// Where an enemy lands: the floor below the spectated player's aim point,
    /// else the requester's own position.
    /// </summary>
    private static Vector3 EnemyPointFor(PlayerAvatar requester)
    {
        var target = WatchedBy(requester);
        if (target == null)
            return requester.transform.position;
        var aim = SpawnPointAt(target);
        // The ray starts at the aim point and reaches down up to FloorReach on the Default layer,
        // ignoring triggers, so the enemy lands on the floor below where the watched player looks.
        if (Physics.Raycast(aim, Vector3.down, out var floor, FloorReach, LayerMask.GetMask("Default"),
            QueryTriggerInteraction.Ignore))
            return floor.point;
        // With no floor hit, a dead target keeps the aim point and a live one puts the enemy at
        // the target's own position.
        return target.deadSet ? aim : target.transform.position;
    }

    /// <summary>
    /// The other player the requester is spectating right now, or null when
    /// it watches nobody or only itself.
    /// </summary>
    internal static PlayerAvatar WatchedBy(PlayerAvatar requester)
    {
        // A requester with no actor number cannot be watching anyone.
        int me = ReviveHeal.ActorOf(requester);
        int actor = me > 0 ? SpectateProtection.WatchedBy(me) : 0;
        if (actor <= 0 || actor == me) return null;
        var target = PlayerRegistry.Instance.AvatarForActor(actor);
        // The avatar must still report the same actor number, so a stale registry entry gives
        // null.
        return target != null && ReviveHeal.ActorOf(target) == actor ? target : null;
    }

    /// <summary>
    /// A point where a player is looking. A dead player aims from the death
    /// head (or above the body). A live one aims from the vision transform: the
    /// local player along the main camera, a remote one toward its flashlight
    /// aim point when that lies near its facing, else along the facing. The
    /// point is pulled back in front of any wall.
    /// </summary>
    internal static Vector3 SpawnPointAt(PlayerAvatar target)
    {
        if (target.deadSet)
        {
            // The dead aim starts 0.6 units above the death head's grab center when the head
            // exists, otherwise one unit above the body.
            var head = target.playerDeathHead;
            if (head != null && head.physGrabObject != null)
                return head.physGrabObject.centerPoint + Vector3.up * 0.6f;
            return target.transform.position + Vector3.up;
        }

        var vision = target.PlayerVisionTarget != null ? target.PlayerVisionTarget.VisionTransform : null;
        // Without a vision transform, the origin is 1.4 units above the avatar's position.
        var origin = vision != null ? vision.position : target.transform.position + Vector3.up * 1.4f;
        var facing = target.transform.forward;
        // The facing is flattened onto the horizontal plane, and a near-zero result falls back to
        // world forward.
        facing.y = 0f;
        facing = facing.sqrMagnitude > 0.0001f ? facing.normalized : Vector3.forward;
        var aim = facing;
        if (target.isLocal)
        {
            var cam = Camera.main;
            // The local player aims along the camera, so its vertical look counts too.
            if (cam != null) aim = cam.transform.forward;
        }
        else if (target.flashlightLightAim != null)
        {
            var toward = target.flashlightLightAim.clientAimPoint - origin;
            float distance = toward.magnitude;
            // A remote aim point is used only between 0.3 and AimTrustDistance units away and
            // within AimTrustDegrees of the facing. A point 10 units off at 40 degrees is used,
            // while one at 90 degrees keeps the facing.
            if (distance > 0.3f && distance < AimTrustDistance && Vector3.Angle(toward, facing) < AimTrustDegrees)
                aim = toward / distance;
        }

        float reach = AimReach;
        // A wall 1.2 units along the aim gives reach max(0.4, 1.2 - 0.5) = 0.7, a wall 0.6 away
        // gives 0.4, and no hit within 2.5 keeps 2.
        if (Physics.Raycast(origin, aim, out var wall, AimReach + WallMargin,
            LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
            reach = Mathf.Max(MinReach, wall.distance - WallMargin);
        return origin + aim * reach;
    }

    private static bool SpawnItem(string key, PlayerAvatar requester)
    {
        if (!SpawnAvailable) return false;
        // On a miss the item lists are rebuilt once and searched again; if Init fails, the second
        // lookup is skipped.
        var info = Lookup(getItems, key) ?? (RunInit(itemsInit) ? Lookup(getItems, key) : null);
        if (info == null) return NotFound("item", key);
        // The REPOLib call's return value is kept so that ChargeBattery can inspect the spawned
        // object.
        if (!Invoke(repoSpawnItem, out var created, info, SpawnPointFor(requester), Quaternion.identity))
            return false;

        // A fresh battery-backed item should not arrive empty.
        ChargeBattery(created);
        return true;
    }

    /// <summary>
    /// Fills the battery of a spawned item when the spawn returned a
    /// GameObject carrying one that is not full.
    /// </summary>
    private static void ChargeBattery(object spawned)
    {
        // Also returns for a GameObject that is already destroyed, which compares equal to null
        // under Unity's equality.
        if (spawned is not GameObject go || go == null) return;
        try
        {
            var battery = go.GetComponentInParent<ItemBattery>();
            // Only a battery below six bars is topped up. An exception here is logged and not
            // rethrown, so SpawnItem still reports success.
            if (battery != null && battery.batteryBars < 6)
                battery.SetBatteryLife(100);
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"Admin Menu item battery top-up failed ({e.GetType().Name}: {e.Message})");
        }
    }

    private static bool SpawnValuable(string key, PlayerAvatar requester)
    {
        if (!SpawnAvailable) return false;
        // Every valuable size list is searched; a miss triggers one refresh
        // of the lists and a second pass.
        for (int pass = 0; pass < 2; pass++)
        {
            // The refresh happens only before the second pass; if Init is missing or throws, the
            // search ends in NotFound.
            if (pass == 1 && !RunInit(valuablesInit)) break;
            // Buckets are searched from Tiny to VeryTall, and the first bucket holding the key
            // wins.
            foreach (var getter in ValuableGetters)
            {
                var info = Lookup(getter, key);
                if (info != null)
                    return Invoke(repoSpawnValuable, info, SpawnPointFor(requester), Quaternion.identity);
            }
        }

        return NotFound("valuable", key);
    }

    private static bool SpawnEnemy(string key, PlayerAvatar requester)
    {
        if (!SpawnAvailable) return false;
        // Base enemies are checked before mod enemies, so a key present in both resolves to the
        // base entry.
        var info = Lookup(getEnemies, key) ?? Lookup(getModEnemies, key);
        if (info == null && RunInit(enemiesInit))
            info = Lookup(getEnemies, key) ?? Lookup(getModEnemies, key);
        if (info == null) return NotFound("enemy", key);
        // The fourth argument, false, fills the fourth parameter of the REPOLib enemy spawn that
        // was found by arity.
        return Invoke(repoSpawnEnemy, info, EnemyPointFor(requester), Quaternion.identity, false);
    }

    /// <summary>
    /// Spawns a cosmetic box of the given rarity: the prefab comes from the
    /// level's ValuableDirector.cosmeticWorldObjectSetups and is instantiated
    /// as a Photon room object.
    /// </summary>
    private static bool SpawnCosmetic(string raw, PlayerAvatar requester)
    {
        // The argument is the rarity's numeric value; text that is not an invariant-culture
        // integer, or a negative value, is rejected.
        if (!CosmeticAvailable || !TryParseInt(raw, out int rarity) || rarity < 0) return false;
        var director = ValuableDirector.instance;
        // The setup list is read from the current ValuableDirector, so a level without one, or
        // with a null list, spawns nothing.
        if (director == null || cosmeticSetupsField.GetValue(director) is not IList setups)
        {
            Plugin.Logger.LogWarning("Admin Menu cosmetic box ignored - no cosmetic boxes in this level");
            return false;
        }

        // The setup at the rarity's index is tried first, then the whole list.
        object setup = rarity < setups.Count && RarityOf(setups[rarity]) == rarity ? setups[rarity] : null;
        // When the setup at index rarity does not carry that rarity, the first matching setup in
        // list order is used. For rarity 2, setups[2] is taken directly if its rarity is 2;
        // otherwise the scan picks the first entry whose rarity is 2.
        if (setup == null)
            foreach (var s in setups)
                if (RarityOf(s) == rarity) { setup = s; break; }

        var prefab = setup != null ? cosmeticPrefabField.GetValue(setup) as PrefabRef : null;
        // A setup whose prefab is not a PrefabRef, or has no resource path, counts as missing.
        if (prefab == null || string.IsNullOrEmpty(prefab.ResourcePath))
        {
            Plugin.Logger.LogWarning($"Admin Menu cosmetic box ignored - this level has no box of rarity {rarity}");
            return false;
        }

        try
        {
            // The box is instantiated through Photon by resource path as a room object; an
            // exception is logged and reported as false.
            var instance = PhotonNetwork.InstantiateRoomObject(prefab.ResourcePath, SpawnPointFor(requester), Quaternion.identity);
            return instance != null;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"Admin Menu cosmetic box failed ({e.GetType().Name}: {e.Message})");
            return false;
        }
    }

    // The setup's rarity is compared as a numeric value; anything unreadable
    // counts as no rarity.
    private static int RarityOf(object setup)
    {
        // -1 never matches, because SpawnCosmetic rejects negative rarities first.
        if (setup == null) return -1;
        try
        {
            // Convert.ToInt32 on the boxed enum gives its underlying number.
            return Convert.ToInt32(cosmeticRarityField.GetValue(setup), CultureInfo.InvariantCulture);
        }
        catch (Exception)
        {
            return -1;
        }
    }

    private static bool ChangeLevel(string name)
    {
        if (!MapAvailable) return false;
        // Arenas, shops and the lobby are accepted here, unlike SetMapEnabled, which looks only in
        // the map list.
        var level = ResolveLevel(name);
        if (level == null) return false;
        return Invoke(ChangeLevelMethod, level);
    }

    private static bool SetMapEnabled(string name, bool enabled)
    {
        if (!MapAvailable) return false;
        var level = Lookup(getMaps, name);
        if (level == null) return false;
        return Invoke(SetMapEnabledMethod, level, enabled);
    }

    /// <summary>
    /// Any level by its map key, arena and shop levels included, else the
    /// run's lobby level when its key matches.
    /// </summary>
    internal static object ResolveLevel(string name)
    {
        // Maps are searched first, then arenas, then shops; the first hit wins.
        var level = Lookup(getMaps, name) ?? Lookup(getArenas, name) ?? Lookup(getShops, name);
        if (level != null) return level;
        var current = RunManager.instance?.levelLobby;
        return current != null && LevelKey(current) == name ? current : null;
    }

    /// <summary>
    /// Removes each "Level - " occurrence from the object name, so "Level - X" gives "X"; a name
    /// without it comes back unchanged.
    /// </summary>
    internal static string LevelKey(Object level) => level.name.Replace("Level - ", "");

    /// <summary>
    /// Integer style with the invariant culture, so a leading sign and surrounding whitespace are
    /// accepted but group separators are not.
    /// </summary>
    private static bool TryParseInt(string raw, out int value)
        => int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

    private static bool SetLevelsCompleted(string raw)
    {
        if (!MapAvailable || !TryParseInt(raw, out int value)) return false;
        var run = RunManager.instance;
        if (run == null) return false;
        // The value is written as given with no range applied, so negatives are stored too.
        run.levelsCompleted = value;
        return true;
    }

    /// <summary>
    /// Sets the run's money through PunManager.SetRunStatSet on the
    /// "currency" run stat.
    /// </summary>
    private static bool SetMoney(string raw)
    {
        if (!MapAvailable || !TryParseInt(raw, out int value)) return false;
        var pun = PunManager.instance;
        if (pun == null) return false;
        // Any parsed integer is passed on unchanged.
        pun.SetRunStatSet("currency", value);
        return true;
    }

    // ---- Reflection plumbing ---------------------------------------------

    private static object Lookup(MethodInfo getter, string key)
    {
        // A missing getter or an empty key gives null without calling anything.
        if (getter == null || string.IsNullOrEmpty(key)) return null;
        try
        {
            // The getter runs on every lookup, so each call sees the current dictionary. A result
            // that is not an IDictionary, or a key it does not contain, gives null.
            return getter.Invoke(null, Array.Empty<object>()) is IDictionary dict
                ? (dict.Contains(key) ? dict[key] : null)
                : null;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"Admin Menu lookup failed ({e.GetType().Name}: {e.Message})");
            return null;
        }
    }

    private static bool NotFound(string what, string key)
    {
        // The key comes from the client, so it passes through Sanitize before it is logged.
        Plugin.Logger.LogWarning($"Admin Menu spawn ignored - no {what} '{Sanitize(key)}' in the host's Admin Menu lists");
        return false;
    }

    /// <summary>
    /// Overload that discards the called method's return value.
    /// </summary>
    private static bool Invoke(MethodInfo method, params object[] args)
        => Invoke(method, out _, args);

    /// <summary>
    /// Invokes a static method; a failure is logged with the inner exception
    /// unwrapped and reported as false.
    /// </summary>
    private static bool Invoke(MethodInfo method, out object result, params object[] args)
    {
        result = null;
        if (method == null) return false;
        try
        {
            // The method is static, so null is passed as the instance; arguments that do not fit
            // its parameters make Invoke throw, and that is logged below.
            result = method.Invoke(null, args);
            // A void method counts as success with a null result.
            return true;
        }
        catch (Exception e)
        {
            // Reflection wraps an exception thrown by the called method in
            // TargetInvocationException; the inner exception carries the type and message that get
            // logged.
            var inner = (e as TargetInvocationException)?.InnerException ?? e;
            Plugin.Logger.LogWarning($"Admin Menu action {method.Name} failed ({inner.GetType().Name}: {inner.Message})");
            return false;
        }
    }
}
