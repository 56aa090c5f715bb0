/*
 * Forwards admin actions, each named by a short verb string with a text argument, to static
 * methods of another mod's utility types and to REPOLib spawn methods, all found by reflection.
 * Resolve must run first. It fills the MethodInfo fields once and sets three availability flags
 * that gate the player, spawn and map verb groups. Execute then dispatches a verb, finds a target
 * avatar or looks up a prefab or level in dictionaries returned by the other mod's getters, and
 * invokes the matching method, reporting success as a bool. Reflective calls in Lookup and Invoke
 * log and swallow exceptions, so a failed action there returns false instead of throwing.
 */
using System;
using System.Globalization;
using System.Reflection;
using SharePermissions.Players;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SharePermissions.Core
{
    // Admin Menu dynamic actions, executed through reflection.
    internal static class AdminMenuActions
    {
        /// <summary>
        /// Matches static members of any visibility. Instance methods are never found with these
        /// flags, so each resolved method is invoked with a null target.
        /// </summary>
        private const BindingFlags AnyStatic = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Set before the lookups start, so Resolve does its work at most once, even when
        /// resolution throws; a later call cannot retry.
        /// </summary>
        private static bool resolved;

        private static MethodInfo killPlayer;
        private static MethodInfo revivePlayer;
        private static MethodInfo healPlayer;
        private static MethodInfo giveCrown;
        private static MethodInfo returnToTruck;
        private static MethodInfo teleportPair;
        private static MethodInfo getItems;
        private static MethodInfo getEnemies;
        private static MethodInfo getModEnemies;
        private static MethodInfo getMaps;
        private static MethodInfo getArenas;
        private static MethodInfo getShops;
        private static MethodInfo repoSpawnItem;
        private static MethodInfo repoSpawnValuable;
        private static MethodInfo repoSpawnEnemy;
        private static MethodInfo itemsInit;
        private static MethodInfo valuablesInit;
        private static MethodInfo enemiesInit;
        private static MethodInfo mapsInit;
        /// <summary>
        /// Holds one getter per valuable size, filled in the order of the family array in Resolve.
        /// Its length of seven must match that array, or the loop indexes past the end and the
        /// catch turns every flag off.
        /// </summary>
        private static readonly MethodInfo[] ValuableGetters = new MethodInfo[7];

        /// <summary>
        /// The other mod's spawn methods must be found for SpawnAvailable to be true, although the
        /// spawning below goes through the REPOLib methods.
        /// </summary>
        internal static MethodInfo SpawnItemMethod { get; private set; }
        internal static MethodInfo SpawnValuableMethod { get; private set; }
        internal static MethodInfo SpawnEnemyMethod { get; private set; }
        internal static MethodInfo KillPlayerMethod => killPlayer;
        internal static MethodInfo HealPlayerMethod => healPlayer;
        internal static MethodInfo RevivePlayerMethod => revivePlayer;
        internal static MethodInfo GiveCrownMethod => giveCrown;
        internal static MethodInfo ReturnToTruckMethod => returnToTruck;
        /// <summary>
        /// Kick and ban are resolved but count toward no availability flag, so their absence leaves
        /// player actions enabled.
        /// </summary>
        internal static MethodInfo KickPlayerMethod { get; private set; }
        internal static MethodInfo BanPlayerMethod { get; private set; }
        internal static MethodInfo SetMapEnabledMethod { get; private set; }
        internal static MethodInfo ChangeLevelMethod { get; private set; }
        internal static MethodInfo DiscoverNextMethod { get; private set; }
        internal static MethodInfo CompleteExtractionMethod { get; private set; }
        internal static MethodInfo AddIntSliderMethod { get; private set; }
        internal static MethodInfo TeleportToMethod { get; private set; }
        internal static MethodInfo SummonMethod { get; private set; }
        internal static MethodInfo AddMenuPreCallbackMethod { get; private set; }
        internal static bool PlayerActionsAvailable { get; private set; }
        internal static bool SpawnAvailable { get; private set; }
        internal static bool MapAvailable { get; private set; }

        internal static void Resolve()
        {
            if (resolved)
            {
                return;
            }

            resolved = true;
            try
            {
                // A type that cannot be found comes back null. The null-conditional lookups below
                // then leave every method of that type null rather than throwing.
                var playerUtil = AdminMenuBridge.FindType("RepoAdminMenu.Utils.PlayerUtil");
                var itemUtil = AdminMenuBridge.FindType("RepoAdminMenu.Utils.ItemUtil");
                var valuableUtil = AdminMenuBridge.FindType("RepoAdminMenu.Utils.ValuableUtil");
                var enemyUtil = AdminMenuBridge.FindType("RepoAdminMenu.Utils.EnemyUtil");
                var mapUtil = AdminMenuBridge.FindType("RepoAdminMenu.Utils.MapUtil");
                var extractionUtil = AdminMenuBridge.FindType("RepoAdminMenu.Utils.ExtractionPointUtil");
                var menuType = AdminMenuBridge.FindType("RepoAdminMenu.Menu");

                // Passing the parameter types picks the overload that takes exactly one
                // PlayerAvatar; a same-named method with another signature is not matched.
                Type[] avatarArg = { typeof(PlayerAvatar) };
                killPlayer = playerUtil?.GetMethod("killPlayer", AnyStatic, null, avatarArg, null);
                revivePlayer = playerUtil?.GetMethod("revivePlayer", AnyStatic, null, avatarArg, null);
                healPlayer = playerUtil?.GetMethod("healPlayer", AnyStatic, null, avatarArg, null);
                giveCrown = playerUtil?.GetMethod("giveCrown", AnyStatic, null, avatarArg, null);
                returnToTruck = playerUtil?.GetMethod("returnToTruck", AnyStatic, null, avatarArg, null);
                TeleportToMethod = playerUtil?.GetMethod("teleportTo", AnyStatic, null, avatarArg, null);
                SummonMethod = playerUtil?.GetMethod("summon", AnyStatic, null, avatarArg, null);
                KickPlayerMethod = playerUtil?.GetMethod("KickPlayer", AnyStatic, null, avatarArg, null);
                BanPlayerMethod = playerUtil?.GetMethod("BanPlayer", AnyStatic, null, avatarArg, null);
                teleportPair = playerUtil?.GetMethod(
                    "teleport",
                    AnyStatic,
                    null,
                    new[] { typeof(PlayerAvatar), typeof(PlayerAvatar) },
                    null);

                getItems = itemUtil?.GetMethod("getItems", AnyStatic, null, Type.EmptyTypes, null);
                // GetMethod with no parameter types throws AmbiguousMatchException when the name
                // has more than one overload. That exception lands in the catch and disables all
                // three groups.
                SpawnItemMethod = itemUtil?.GetMethod("spawnItem", AnyStatic);

                // For "Tiny" the name built is "getTinyValuables", and so on through "VeryTall".
                var valuableFamily = new[] { "Tiny", "Small", "Medium", "Big", "Wide", "Tall", "VeryTall" };
                for (var i = 0; i < valuableFamily.Length; i++)
                {
                    ValuableGetters[i] = valuableUtil?.GetMethod(
                        "get" + valuableFamily[i] + "Valuables",
                        AnyStatic,
                        null,
                        Type.EmptyTypes,
                        null);
                }

                SpawnValuableMethod = valuableUtil?.GetMethod("spawnValuable", AnyStatic);
                getEnemies = enemyUtil?.GetMethod("getEnemies", AnyStatic, null, Type.EmptyTypes, null);
                getModEnemies = enemyUtil?.GetMethod("getModEnemies", AnyStatic, null, Type.EmptyTypes, null);
                SpawnEnemyMethod = enemyUtil?.GetMethod("spawnEnemy", AnyStatic, null, new[] { typeof(string) }, null);

                getMaps = mapUtil?.GetMethod("getMaps", AnyStatic, null, Type.EmptyTypes, null);
                getArenas = mapUtil?.GetMethod("getArenas", AnyStatic, null, Type.EmptyTypes, null);
                getShops = mapUtil?.GetMethod("getShops", AnyStatic, null, Type.EmptyTypes, null);
                ChangeLevelMethod = mapUtil?.GetMethod("changeLevel", AnyStatic);
                SetMapEnabledMethod = mapUtil?.GetMethod("setMapEnabled", AnyStatic);
                DiscoverNextMethod = extractionUtil?.GetMethod("discoverNext", AnyStatic, null, Type.EmptyTypes, null);
                CompleteExtractionMethod = extractionUtil?.GetMethod("complete", AnyStatic, null, Type.EmptyTypes, null);

                AddIntSliderMethod = menuType?.GetMethod("addIntSlider", AnyStatic);
                AddMenuPreCallbackMethod = menuType?.GetMethod("addMenuPreCallback", AnyStatic);

                // The Init methods fill the dictionaries that the getters return. They are
                // optional, since no availability flag depends on them.
                itemsInit = itemUtil?.GetMethod("Init", AnyStatic, null, Type.EmptyTypes, null);
                valuablesInit = valuableUtil?.GetMethod("Init", AnyStatic, null, Type.EmptyTypes, null);
                enemiesInit = enemyUtil?.GetMethod("Init", AnyStatic, null, Type.EmptyTypes, null);
                mapsInit = mapUtil?.GetMethod("Init", AnyStatic, null, Type.EmptyTypes, null);
                ResolveRepoLib();

                // Each flag needs every method of its group, so one missing method disables the
                // whole group even if the rest were found.
                PlayerActionsAvailable =
                    killPlayer != null && revivePlayer != null && healPlayer != null && giveCrown != null &&
                    returnToTruck != null && teleportPair != null && TeleportToMethod != null && SummonMethod != null;

                // Spawning needs the lookup getters, the other mod's spawn methods, the three
                // REPOLib spawn methods and all seven valuable getters.
                SpawnAvailable =
                    getItems != null && getEnemies != null && getModEnemies != null && SpawnItemMethod != null &&
                    SpawnValuableMethod != null && SpawnEnemyMethod != null &&
                    repoSpawnItem != null && repoSpawnValuable != null && repoSpawnEnemy != null &&
                    Array.TrueForAll(ValuableGetters, (g) => g != null);

                MapAvailable =
                    getMaps != null && getArenas != null && getShops != null && ChangeLevelMethod != null &&
                    SetMapEnabledMethod != null && DiscoverNextMethod != null && CompleteExtractionMethod != null;

                Plugin.Logger.LogInfo(
                    "Admin Menu action proxy: player actions " + OnOff(PlayerActionsAvailable) +
                    ", spawning " + OnOff(SpawnAvailable) + ", map " + OnOff(MapAvailable));
            }
            catch (Exception exception)
            {
                // Any exception turns all groups off, including those whose methods were already
                // resolved.
                MapAvailable = SpawnAvailable = PlayerActionsAvailable = false;
                Plugin.Logger.LogWarning(
                    "Admin Menu action resolution failed (" + exception.GetType().Name + ": " +
                    exception.Message + ") - action proxy unavailable");
            }
        }

        private static string OnOff(bool on)
        {
            return on ? "available" : "unavailable";
        }

        private static void ResolveRepoLib()
        {
            var items = AdminMenuBridge.FindType("REPOLib.Modules.Items");
            var valuables = AdminMenuBridge.FindType("REPOLib.Modules.Valuables");
            var enemies = AdminMenuBridge.FindType("REPOLib.Modules.Enemies");

            // REPOLib methods are matched by name and parameter count only: three for items and
            // valuables, four for enemies.
            repoSpawnItem = FindByArity(items, "SpawnItem", 3);
            repoSpawnValuable = FindByArity(valuables, "SpawnValuable", 3);
            repoSpawnEnemy = FindByArity(enemies, "SpawnEnemy", 4);
        }

        private static MethodInfo FindByArity(Type type, string name, int parameterCount)
        {
            if (type == null)
            {
                return null;
            }

            // The first match wins. GetMethods returns methods in no guaranteed order, so among
            // several same-arity overloads the one chosen is not fixed.
            foreach (var method in type.GetMethods(AnyStatic))
            {
                if (method.Name == name && method.GetParameters().Length == parameterCount)
                {
                    return method;
                }
            }

            return null;
        }

        /// <summary>
        /// What arg means depends on the verb: a Steam ID for player verbs, a dictionary key for
        /// spawn verbs, a level name for level and map verbs, and integer text for levelsdone and
        /// money. A targetActor of zero or less makes the target lookup go by Steam ID alone.
        /// </summary>
        internal static bool Execute(string verb, string arg, PlayerAvatar requester, int targetActor = 0)
        {
            switch (verb)
            {
                case "kill":
                    return InvokeOnTarget(killPlayer, arg, targetActor);
                case "heal":
                    return InvokeOnTarget(healPlayer, arg, targetActor);
                case "revive":
                    return InvokeOnTarget(revivePlayer, arg, targetActor);
                case "crown":
                    return InvokeOnTarget(giveCrown, arg, targetActor);
                case "truck":
                    return InvokeOnTarget(returnToTruck, arg, targetActor);
                // tpto and summon call the same two-avatar teleport, with the requester and the
                // target in opposite argument orders.
                case "tpto":
                    return Teleport(requester, ResolveTarget(arg, targetActor));
                case "summon":
                    return Teleport(ResolveTarget(arg, targetActor), requester);

                case "item":
                    return SpawnItem(arg, requester);
                case "valuable":
                    return SpawnValuable(arg, requester);
                case "enemy":
                    return SpawnEnemy(arg, requester);

                case "level":
                    return ChangeLevel(arg);
                case "mapon":
                    return SetMapEnabled(arg, true);
                case "mapoff":
                    return SetMapEnabled(arg, false);
                // These verbs ignore arg and invoke their method directly, gated by the map flag.
                case "extdiscover":
                    return MapAvailable && Invoke(DiscoverNextMethod);
                case "extcomplete":
                    return MapAvailable && Invoke(CompleteExtractionMethod);
                case "levelsdone":
                    return SetLevelsCompleted(arg);
                case "money":
                    return SetMoney(arg);
            }

            Plugin.Logger.LogWarning("Unknown admin menu action verb: " + Sanitize(verb));
            return false;
        }

        // Control characters are stripped and the length capped before a
        // string reaches a log; every value arriving here came from a remote peer.
        private static string Sanitize(string s)
        {
            // The buffer holds at most 32 characters. Control characters are skipped without using
            // a slot, so "ab\ncd" logs as "abcd", and a 40-character string is cut to its first 32
            // kept characters.
            var chars = new char[Math.Min(s.Length, 32)];
            var count = 0;
            foreach (var c in s)
            {
                if (count == chars.Length)
                {
                    break;
                }

                if (!char.IsControl(c))
                {
                    chars[count++] = c;
                }
            }

            return new string(chars, 0, count);
        }

        private static PlayerAvatar ResolveTarget(string steamId, int targetActor)
        {
            if (string.IsNullOrEmpty(steamId))
            {
                return null;
            }

            // The sender's actor number is preferred when it is given, but only
            // if it maps to the same Steam ID here.
            if (targetActor > 0)
            {
                // An actor with no avatar here yields null, with no fallback to the Steam ID
                // lookup.
                var viaActor = PlayerRegistry.Instance.AvatarForActor(targetActor);
                if (viaActor == null)
                {
                    return null;
                }

                // The comparison is ordinal, so the IDs must match character for character.
                if (!string.Equals(SemiFunc.PlayerGetSteamID(viaActor), steamId, StringComparison.Ordinal))
                {
                    Plugin.Logger.LogWarning(
                        "Admin Menu action ignored - actor " + targetActor +
                        " does not carry the Steam ID it was sent with");
                    return null;
                }

                return viaActor;
            }

            return SemiFunc.PlayerGetFromSteamID(steamId);
        }

        private static bool InvokeOnTarget(MethodInfo method, string steamId, int targetActor)
        {
            // The whole player group must be available, not only the method passed in.
            if (!PlayerActionsAvailable || method == null)
            {
                return false;
            }

            var target = ResolveTarget(steamId, targetActor);
            if (target == null)
            {
                return false;
            }

            return Invoke(method, target);
        }

        private static bool Teleport(PlayerAvatar from, PlayerAvatar to)
        {
            if (!PlayerActionsAvailable || from == null || to == null)
            {
                return false;
            }

            return Invoke(teleportPair, from, to);
        }

        // The spawn and map lists are filled by Admin Menu's init methods, so
        // they are run here for the page that is about to be used.
        internal static void RefreshListsFor(string page)
        {
            // Pages not named here run no init, and the result of the init call is ignored.
            if (page == "spawnItem")
            {
                RunInit(itemsInit);
            }
            else if (page == "spawnEnemy")
            {
                RunInit(enemiesInit);
            }
            else if (page.StartsWith("spawnValuable", StringComparison.Ordinal))
            {
                RunInit(valuablesInit);
            }
            else if (page == "map" || page == "levelSelector")
            {
                RunInit(mapsInit);
            }
        }

        /// <summary>
        /// Returns false both when the init method was not found and when it threw.
        /// </summary>
        private static bool RunInit(MethodInfo init)
        {
            return init != null && Invoke(init);
        }

        // One unit above and one unit in front of the requesting player.
        private static Vector3 SpawnPointFor(PlayerAvatar requester)
        {
            var transform = requester.transform;
            // transform.forward has length one, so a player at (0,0,0) facing +Z gets the point
            // (0,1,1).
            return transform.position + new Vector3(0f, 1f, 0f) + transform.forward;
        }

        private static bool SpawnItem(string key, PlayerAvatar requester)
        {
            if (!SpawnAvailable)
            {
                return false;
            }

            // A remote client's item lists stay empty until one of its own Item
            // menus has been opened - refresh the host's lists here and resolve
            // once more.
            var prefab = Lookup(getItems, key) ?? (RunInit(itemsInit) ? Lookup(getItems, key) : null);
            // The second lookup runs only when the first finds nothing and the init call succeeds;
            // otherwise prefab stays null.
            if (prefab == null)
            {
                return NotFound("item", key);
            }

            object item;
            // The spawn counts as done once the call returns without throwing, whatever it
            // returns. The returned object is used only for the battery top-up.
            if (!Invoke(repoSpawnItem, out item, prefab, SpawnPointFor(requester), Quaternion.identity))
            {
                return false;
            }

            ChargeBattery(item);
            return true;
        }

        // A spawned item with a battery below full bars is charged to full.
        private static void ChargeBattery(object spawned)
        {
            // Anything other than a GameObject, including null, is left alone.
            var gameObject = spawned as GameObject;
            if (gameObject == null)
            {
                return;
            }

            try
            {
                // GetComponentInParent searches the object itself and then its parents.
                var battery = gameObject.GetComponentInParent<ItemBattery>();
                if (battery != null && battery.batteryBars < 6)
                {
                    battery.SetBatteryLife(100);
                }
            }
            catch (Exception exception)
            {
                // The failure is logged and swallowed, so the item is still reported as spawned.
                Plugin.Logger.LogWarning(
                    "Admin Menu item battery top-up failed (" + exception.GetType().Name + ": " +
                    exception.Message + ")");
            }
        }

        private static bool SpawnValuable(string key, PlayerAvatar requester)
        {
            if (!SpawnAvailable)
            {
                return false;
            }

            // A remote client's valuable lists stay empty until one of its own
            // Valuables menus are opened - refresh the host's lists, then resolve
            // once more.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                // The second pass runs only if the init call succeeds; otherwise the loop ends and
                // the key is reported missing.
                if (attempt == 1 && !RunInit(valuablesInit))
                {
                    break;
                }

                // Sizes are searched from Tiny to VeryTall, so a key present in several size lists
                // spawns from the first one found.
                foreach (var getter in ValuableGetters)
                {
                    var prefab = Lookup(getter, key);
                    if (prefab != null)
                    {
                        // Success here is just whether the REPOLib call returned without throwing.
                        return Invoke(repoSpawnValuable, prefab, SpawnPointFor(requester), Quaternion.identity);
                    }
                }
            }

            return NotFound("valuable", key);
        }

        private static bool SpawnEnemy(string key, PlayerAvatar requester)
        {
            if (!SpawnAvailable)
            {
                return false;
            }

            // A remote client's lists stay empty until one of its own Enemies
            // menus are opened - refresh the host's lists, then resolve once more.
            var enemy = Lookup(getEnemies, key) ?? Lookup(getModEnemies, key);
            // Vanilla enemies are checked before mod enemies in both passes, and the refresh runs
            // only when neither dictionary holds the key.
            if (enemy == null && RunInit(enemiesInit))
            {
                enemy = Lookup(getEnemies, key) ?? Lookup(getModEnemies, key);
            }

            if (enemy == null)
            {
                return NotFound("enemy", key);
            }

            // Unlike items and valuables, the enemy spawns at the requester's own position with no
            // offset, and false is passed as the fourth REPOLib argument.
            return Invoke(repoSpawnEnemy, enemy, requester.transform.position, Quaternion.identity, false);
        }

        private static bool ChangeLevel(string name)
        {
            if (!MapAvailable)
            {
                return false;
            }

            // Level changes accept maps, arenas, shops and the lobby, while SetMapEnabled below
            // searches the map list only.
            var level = ResolveLevel(name);
            return level != null && Invoke(ChangeLevelMethod, level);
        }

        private static bool SetMapEnabled(string name, bool enabled)
        {
            if (!MapAvailable)
            {
                return false;
            }

            var level = Lookup(getMaps, name);
            return level != null && Invoke(SetMapEnabledMethod, level, enabled);
        }

        internal static object ResolveLevel(string name)
        {
            // Maps, arenas and shops keep their list dictionaries separate; the
            // lobby is none of them and is reached through the run manager.
            var level = Lookup(getMaps, name) ?? Lookup(getArenas, name) ?? Lookup(getShops, name);
            if (level != null)
            {
                return level;
            }

            // The lobby is matched by its LevelKey, so a level named "Level - X" answers to the
            // name "X".
            var lobby = RunManager.instance != null ? RunManager.instance.levelLobby : null;
            return lobby != null && LevelKey(lobby) == name ? lobby : null;
        }

        internal static string LevelKey(UnityEngine.Object level)
        {
            // Replace removes every occurrence of the prefix text, not only a leading one.
            return level.name.Replace("Level - ", string.Empty);
        }

        private static bool TryParseInt(string raw, out int value)
        {
            // With invariant culture and NumberStyles.Integer, surrounding whitespace and a
            // leading sign are accepted, so " -5 " parses to -5. "1,000", decimals and values
            // outside the int range fail.
            return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        private static bool SetLevelsCompleted(string raw)
        {
            int value;
            // Gated by the map flag, although the value is written directly without reflection.
            if (!MapAvailable || !TryParseInt(raw, out value))
            {
                return false;
            }

            var runManager = RunManager.instance;
            if (runManager == null)
            {
                return false;
            }

            // Any parsed value, negative included, is written unchanged.
            runManager.levelsCompleted = value;
            return true;
        }

        private static bool SetMoney(string raw)
        {
            int value;
            if (!MapAvailable || !TryParseInt(raw, out value))
            {
                return false;
            }

            var punManager = PunManager.instance;
            if (punManager == null)
            {
                return false;
            }

            // Likewise there is no range check; the parsed value goes straight to the "currency"
            // run stat.
            punManager.SetRunStatSet("currency", value);
            return true;
        }

        private static object Lookup(MethodInfo getter, string key)
        {
            // An empty key returns null without invoking the getter.
            if (getter == null || string.IsNullOrEmpty(key))
            {
                return null;
            }

            try
            {
                // The getter's result must implement the non-generic IDictionary; any other type
                // gives null. Contains uses the dictionary's own key comparer.
                return getter.Invoke(null, Array.Empty<object>()) is System.Collections.IDictionary dict && dict.Contains(key)
                    ? dict[key]
                    : null;
            }
            catch (Exception exception)
            {
                Plugin.Logger.LogWarning("Admin Menu lookup failed (" + exception.GetType().Name + ": " + exception.Message + ")");
                return null;
            }
        }

        /// <summary>
        /// Always returns false, so the spawn methods can return its result directly.
        /// </summary>
        private static bool NotFound(string what, string key)
        {
            Plugin.Logger.LogWarning("Admin Menu spawn ignored - no " + what + " '" + Sanitize(key) + "' in the host's Admin Menu lists");
            return false;
        }

        private static bool Invoke(MethodInfo method, params object[] args)
        {
            object unused;
            // Discards the returned value and keeps only the success flag.
            return Invoke(method, out unused, args);
        }

        private static bool Invoke(MethodInfo method, out object result, params object[] args)
        {
            result = null;
            // A method that was never resolved counts as a failure and is not logged.
            if (method == null)
            {
                return false;
            }

            try
            {
                // The method is called as static with a null instance and the arguments in order.
                // A wrong argument count or type throws here and is caught below.
                result = method.Invoke(null, args);
                return true;
            }
            catch (Exception exception)
            {
                // Reflection wraps exceptions thrown inside the called method in
                // TargetInvocationException; unwrapping it logs the original type and message.
                var inner = (exception as TargetInvocationException)?.InnerException ?? exception;
                Plugin.Logger.LogWarning(
                    "Admin Menu action " + method.Name + " failed (" + inner.GetType().Name + ": " +
                    inner.Message + ")");
                return false;
            }
        }
    }
}
