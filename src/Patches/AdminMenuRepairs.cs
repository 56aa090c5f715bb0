/*
 * Applies repairs to a separately loaded admin menu mod, each found by reflection through
 * AdminMenuBridge and installed at most once by Init. Each repair either wraps one of the menu's
 * methods with a prefix or finalizer, or removes the menu's own prefixes on game methods and
 * installs replacements that read the same state by reflection. The upgrade repair works in two
 * steps: RepairUpgrades neutralises the menu's PunManager prefixes and records UpgradeSync, then
 * LevelChangeUpgradePrefix rewrites UpgradeSync to call ApplyUpgradeLevel once PunManager exists.
 * Incoming menu network events are filtered by sender and shape in OnEventPrefix, and ResetSession
 * clears two of the log throttles at the mod's level reset.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.Patches
{
    // Repairs for faults in the Admin Menu mod. Nothing here is applied unless
    // AdminMenuBridge reports the menu as loaded.
    internal static class AdminMenuRepairs
    {
        /// <summary>
        /// Harmony owner ID of the menu's patches; repairs compare Patch.owner against it, so only
        /// the menu's prefixes are neutralised or removed and other mods' patches on the same
        /// methods stay.
        /// </summary>
        private const string RamHarmonyId = "proferabg.REPO.RepoAdminMenu";
        /// <summary>
        /// Photon event code of the menu's traffic; OnEventPrefix lets every other code through
        /// untouched, and the host's relay of a moderator upgrade is raised on this same code.
        /// </summary>
        private const byte RamEventCode = 180;

        /// <summary>
        /// Reflection masks, so members are found whether the menu declared them public or private.
        /// </summary>
        private const BindingFlags AnyStatic =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        private const BindingFlags AnyInstance =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        // log throttles: one line a stretch is enough to be heard
        private static readonly LogThrottle<int> LevelChangeLogThrottle = new LogThrottle<int>(30f);
        /// <summary>
        /// Keyed by sender actor number; its answer decides whether the host passes a settings
        /// request on to the menu, so it gates events and not only logging.
        /// </summary>
        private static readonly LogThrottle<int> NeedSettingsThrottle = new LogThrottle<int>(2f);
        /// <summary>
        /// Keyed by sender actor number for dropped-event warnings; NoTargetPrefix also reports its
        /// failures here under key -1.
        /// </summary>
        private static readonly LogThrottle<int> DropLogThrottle = new LogThrottle<int>(10f);

        /// <summary>
        /// Set only after the menu is found, so a call made before the menu loads can still apply
        /// the repairs later; after that, any further call is a no-op even if some repairs failed.
        /// </summary>
        private static bool applied;

        internal static void Init(Harmony harmony)
        {
            if (applied) return;

            if (!AdminMenuBridge.IsAvailable) return;
            applied = true;

            // Each repair stands or falls on its own: one whose target has moved
            // must not stop the others.
            Try("level change guard", () => GuardLevelChange(harmony));
            Try("network event", () => GuardNetworkEvent(harmony));
            // Both this repair and the level change guard patch the menu's ChangeLevel_Postfix:
            // the guard adds a finalizer, and this one adds a prefix.
            Try("upgrades", () => RepairUpgrades(harmony));
            Try("No Target", () => RepairNoTarget(harmony));
            Try("Force Tumble", () => RepairForceTumble(harmony));
            Try("Boom Hammer", () => RepairBoomHammer(harmony));
            Try("teleport", () => RepairTeleport(harmony));
        }

        // Called from the mod's own level reset.
        internal static void ResetSession()
        {
            // Only the two per-sender throttles are cleared; LevelChangeLogThrottle is not reset
            // here.
            NeedSettingsThrottle.Clear();
            DropLogThrottle.Clear();
        }

        private static void Try(string what, Action repair)
        {
            // Any exception, including a reflection or Harmony patch failure, is logged with up to
            // four nested causes through Describe and swallowed, so Init moves on to the next
            // repair.
            try { repair(); }
            catch (Exception ex) { Plugin.Logger.LogWarning($"Admin Menu repair '{what}' not applied ({Describe(ex)})"); }
        }

        // ---------- level change: the refresh that throws ----------

        private static void GuardLevelChange(Harmony harmony)
        {
            // The menu's postfix on the game's level change, matched by name with no parameters;
            // if the type or method is missing, the level change is left unguarded without a
            // warning.
            MethodInfo method = AdminMenuBridge.FindType("RepoAdminMenu.Patches.RunManagerPatch")?.GetMethod(
                "ChangeLevel_Postfix", AnyStatic, null, Type.EmptyTypes, null);
            if (method == null) return;

            // A Harmony finalizer runs after the postfix whether or not it threw, and its return
            // value replaces the exception it saw.
            harmony.Patch(method,
                finalizer: new HarmonyMethod(typeof(AdminMenuRepairs), nameof(LevelChangeFinalizer)));
        }

        // Whatever it is, the exception ends here, so it does not reach the level change.
        private static Exception LevelChangeFinalizer(Exception __exception)
        {
            // The throttle key is the constant 0, so every level change failure shares one
            // throttle. A TypeInitializationException is unwrapped, so the log names the exception
            // the static initializer threw rather than the wrapper.
            if (__exception != null && LevelChangeLogThrottle.TryTake(0, Time.realtimeSinceStartup, out int missed))
            {
                Exception ex = __exception is TypeInitializationException && __exception.InnerException != null
                    ? __exception.InnerException : __exception;
                Plugin.Logger.LogWarning(
                    $"Admin Menu list refresh after a level change failed ({ex.GetType().Name}: {ex.Message}) - the level change goes on");
            }
            // Returning null from a finalizer suppresses the exception, so the game's level change
            // continues even when the menu's refresh fails, whether or not the warning was
            // throttled.
            return null;
        }

        // ---------- the network event ----------

        private static void GuardNetworkEvent(Harmony harmony)
        {
            // The menu's instance handler for Photon events, matched by its single EventData
            // parameter.
            MethodInfo method = AdminMenuBridge.FindType("RepoAdminMenu.Utils.NetworkUtil")?.GetMethod(
                "OnEvent", AnyInstance, null, new[] { typeof(EventData) }, null);
            if (method == null)
            {
                // Without this guard every menu event reaches the menu's handler unexamined, which
                // is what the warning says.
                Plugin.Logger.LogWarning("Admin Menu network event not found - its event stays open to every player");
                return;
            }

            // runs before the menu's own handler
            HarmonyMethod prefix = new HarmonyMethod(typeof(AdminMenuRepairs), nameof(OnEventPrefix))
            {
                priority = Priority.First
            };
            // Priority.First puts this check ahead of other prefixes on OnEvent.
            harmony.Patch(method, prefix: prefix);
            Plugin.Logger.LogInfo("Admin Menu network event guarded");
        }

        // Returning false keeps the event from the menu's handler.
        // The sender comes off the event itself, not from its body.
        private static bool OnEventPrefix(EventData photonEvent)
        {
            try
            {
                // Events with other codes belong to the game or to other mods and pass through
                // untouched; a null event passes through too.
                if (photonEvent == null || photonEvent.Code != RamEventCode) return true;
                int sender = photonEvent.Sender;

                object[] body = photonEvent.CustomData as object[];
                // The body must be an object array whose first element is the command string;
                // anything else is dropped and logged as malformed.
                if (body == null || body.Length == 0 || !(body[0] is string command))
                    return Drop(sender, "malformed");

                Player masterClient = PhotonNetwork.MasterClient;
                // False when no master client is known, so no command then counts as coming from
                // the host.
                bool fromHost = masterClient != null && sender == masterClient.ActorNumber;

                // Each case also checks the body's length and element types. A known command with
                // the wrong shape falls through to default and is dropped as unknown; for example,
                // a two-element NeedSettings is dropped this way.
                switch (command)
                {
                    case "NeedSettings" when body.Length == 1:
                        // only the host answers a request for settings
                        if (!SemiFunc.IsMasterClient()) return false;
                        // The request reaches the menu only when this sender's throttle lets it
                        // through; otherwise false drops it silently, with no drop log.
                        return NeedSettingsThrottle.TryTake(sender, Time.realtimeSinceStartup, out _);

                    case "SettingsSync" when body.Length == 2 && body[1] is string:
                        // Settings are accepted only when the sender is the master client.
                        return fromHost ? true : Drop(sender, "settings not from the host");

                    // Expected shape: command, two strings, then an int level.
                    case "UpgradeSync" when body.Length == 4 && body[1] is string && body[2] is string && body[3] is int:
                        if (fromHost) return true;
                        // A client that is not the host silently ignores upgrades from other
                        // clients; only the host checks moderator rights and relays.
                        if (!SemiFunc.IsMasterClient()) return false;
                        if (!ModeratorMayUpgrade(sender))
                            return Drop(sender, "upgrade not from the host or an Admin Menu moderator");

                        // the host passes a moderator's upgrade on to everyone else
                        PhotonNetwork.RaiseEvent(RamEventCode, body,
                            new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                            SendOptions.SendReliable);
                        // True lets the host's own menu handler apply the upgrade as well. For
                        // example, when moderator actor 3 sends UpgradeSync, the host relays the
                        // same body to Others, which includes actor 3, and then applies it
                        // locally.
                        return true;

                    default:
                        return Drop(sender, "unknown command");
                }
            }
            catch (Exception ex)
            {
                // drop rather than hand a peer's packet to the menu unexamined
                Plugin.Logger.LogWarning($"Admin Menu event check failed ({ex.GetType().Name}: {ex.Message}) - event dropped");
                return false;
            }
        }

        // A moderator the host granted the Admin Menu to.
        private static bool ModeratorMayUpgrade(int actor)
        {
            // All three must hold: the lobby grants the menu, the actor is a known moderator, and
            // the caps stored for that actor's token include the AdminMenu flag. Because this is a
            // mask comparison, other flags in the caps do not matter.
            return LobbyRules.GrantAdminMenu
                && AuthorizedActors.IsModeratorActor(actor)
                && (PromotedTokenStore.CapsFor(AuthorizedActors.TokenFor(actor))
                    & ModeratorCaps.AdminMenu) == ModeratorCaps.AdminMenu;
        }

        private static bool Drop(int sender, string why)
        {
            // Warnings are throttled per sender, and missed is appended when it is non-zero. The
            // event is dropped whether or not anything is logged.
            if (DropLogThrottle.TryTake(sender, Time.realtimeSinceStartup, out int missed))
                Plugin.Logger.LogWarning(
                    $"Admin Menu event from actor {sender} dropped - {why}" + (missed > 0 ? $" ({missed} more since the last report)" : ""));
            return false;
        }

        // ---------- upgrades ----------

        // The menu's "RightAway" prefixes on PunManager are made to return true, so
        // the game's own upgrade methods run; the menu's UpgradeUtil.UpgradeSync is
        // replaced at the first level change with a body that steps each upgrade
        // to the wanted level through the game's methods.
        private static void RepairUpgrades(Harmony harmony)
        {
            // Resolves each stats key to the game's PunManager method taking (string, int), which
            // is the shape ApplyUpgradeLevel invokes with a player ID and a step count.
            foreach (KeyValuePair<string, string> entry in UpgradeMethods)
            {
                MethodInfo method = typeof(PunManager).GetMethod(
                    entry.Value, AnyInstance, null, new[] { typeof(string), typeof(int) }, null);
                if (method == null)
                {
                    Plugin.Logger.LogWarning($"Admin Menu upgrades left as they are - the game has no PunManager.{entry.Value}(string, int)");
                    // A single missing method ends the whole upgrade repair, leaving the menu's
                    // prefixes and UpgradeSync alone; keys resolved before it stay in
                    // upgradeByKey.
                    return;
                }
                upgradeByKey[entry.Key] = method;
            }

            MethodInfo upgradeSync = AdminMenuBridge.FindType("RepoAdminMenu.Utils.UpgradeUtil")?.GetMethod(
                "UpgradeSync", AnyStatic, null, new[] { typeof(PlayerAvatar), typeof(string), typeof(int) }, null);
            MethodInfo levelChange = AdminMenuBridge.FindType("RepoAdminMenu.Patches.RunManagerPatch")?.GetMethod(
                "ChangeLevel_Postfix", AnyStatic, null, Type.EmptyTypes, null);
            if (upgradeSync == null || levelChange == null)
            {
                Plugin.Logger.LogWarning("Admin Menu upgrades left as they are - its UpgradeUtil.UpgradeSync or ChangeLevel postfix was not found");
                return;
            }

            // Kept for LevelChangeUpgradePrefix, which rewrites UpgradeSync later; the rewrite
            // waits for a level change so that PunManager.instance can exist by then.
            upgradeHarmony = harmony;
            pendingUpgradeSync = upgradeSync;
            // Runs as a prefix of the menu's own level change postfix, so it is reached at every
            // level change until the rewrite has been attempted.
            harmony.Patch(levelChange, prefix: new HarmonyMethod(typeof(AdminMenuRepairs), nameof(LevelChangeUpgradePrefix)));

            HarmonyMethod returnTrue = new HarmonyMethod(typeof(AdminMenuRepairs), nameof(ReturnTrueBody));
            int steppedAside = 0;
            int kept = 0;
            // Copied into a list because patching inside the loop changes Harmony's set of patched
            // methods.
            foreach (MethodBase original in new List<MethodBase>(Harmony.GetAllPatchedMethods()))
            {
                // Only PunManager methods whose names end in RightAway are examined, and among
                // their prefixes only bool ones owned by the menu, since only a bool prefix can
                // skip the original.
                if (original.DeclaringType != typeof(PunManager) || !original.Name.EndsWith("RightAway", StringComparison.Ordinal))
                    continue;
                HarmonyLib.Patches info = Harmony.GetPatchInfo(original);
                if (info == null) continue;
                foreach (Patch p in info.Prefixes)
                {
                    if (p.owner != RamHarmonyId || p.PatchMethod.ReturnType != typeof(bool)) continue;
                    try
                    {
                        // Patches the menu's prefix method itself with ReturnTrueBody, so that
                        // prefix always answers true and the game's method runs. A failure counts
                        // the prefix as kept instead of stopping the loop.
                        harmony.Patch(p.PatchMethod, transpiler: returnTrue);
                        steppedAside++;
                    }
                    catch (Exception ex)
                    {
                        kept++;
                        Plugin.Logger.LogWarning($"Admin Menu override of {original.Name} kept ({Describe(ex)})");
                    }
                }
            }

            Plugin.Logger.LogInfo($"Admin Menu upgrade overrides: {steppedAside} stepped aside"
                + (kept > 0 ? $", {kept} kept" : "")
                + "; its sliders are repaired at the first level change");
        }

        // Replaces UpgradeSync once, as soon as the game's PunManager exists.
        private static void LevelChangeUpgradePrefix()
        {
            MethodInfo upgradeSync = pendingUpgradeSync;
            // Nothing to do once the rewrite has been attempted, or when RepairUpgrades stopped
            // early.
            if (upgradeSync == null || upgradeHarmony == null) return;
            try
            {
                // Any exception from reading the instance is treated like null: either way, the
                // rewrite waits for the next level change.
                if (PunManager.instance == null) return;
            }
            catch
            {
                return;
            }

            // Cleared before patching, so a failed rewrite is logged once and not retried at later
            // level changes.
            pendingUpgradeSync = null;
            try
            {
                upgradeHarmony.Patch(upgradeSync,
                    transpiler: new HarmonyMethod(typeof(AdminMenuRepairs), nameof(UpgradeSyncBody)));
                Plugin.Logger.LogInfo("Admin Menu upgrade sliders repaired");
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning($"Admin Menu upgrade sliders left as they are ({Describe(ex)})");
            }
        }

        private static string Describe(Exception ex)
        {
            List<string> parts = new List<string>();
            // Walks at most four exceptions down the InnerException chain. For example, a
            // TargetInvocationException wrapping a NullReferenceException becomes
            // "TargetInvocationException: … <- NullReferenceException: …".
            for (Exception e = ex; e != null && parts.Count < 4; e = e.InnerException)
                parts.Add(e.GetType().Name + ": " + e.Message);
            return string.Join(" <- ", parts);
        }

        /// <summary>
        /// A transpiler that ignores the original instructions and emits a body that pushes true
        /// and returns, whatever the patched prefix's parameters are.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReturnTrueBody(IEnumerable<CodeInstruction> instructions)
        {
            yield return new CodeInstruction(OpCodes.Ldc_I4_1);
            yield return new CodeInstruction(OpCodes.Ret);
        }

        // UpgradeSync(avatar, key, level) becomes ApplyUpgradeLevel(avatar, key, level)
        private static IEnumerable<CodeInstruction> UpgradeSyncBody(IEnumerable<CodeInstruction> instructions)
        {
            // UpgradeSync is static, so arguments 0 to 2 are avatar, key and level, passed in that
            // order to ApplyUpgradeLevel; the original body is dropped entirely.
            yield return new CodeInstruction(OpCodes.Ldarg_0);
            yield return new CodeInstruction(OpCodes.Ldarg_1);
            yield return new CodeInstruction(OpCodes.Ldarg_2);
            yield return new CodeInstruction(OpCodes.Call,
                AccessTools.Method(typeof(AdminMenuRepairs), nameof(ApplyUpgradeLevel)));
            yield return new CodeInstruction(OpCodes.Ret);
        }

        private static MethodInfo pendingUpgradeSync;
        private static Harmony upgradeHarmony;

        /// <summary>
        /// Maps the menu's stats dictionary keys to the game's PunManager upgrade methods. nameof
        /// ties each name to a member that exists at build time, while RepairUpgrades still checks
        /// each one for a (string, int) signature at run time.
        /// </summary>
        private static readonly Dictionary<string, string> UpgradeMethods = new Dictionary<string, string>
        {
            ["playerUpgradeHealth"] = nameof(PunManager.UpgradePlayerHealth),
            ["playerUpgradeStamina"] = nameof(PunManager.UpgradePlayerEnergy),
            ["playerUpgradeExtraJump"] = nameof(PunManager.UpgradePlayerExtraJump),
            ["playerUpgradeMapPlayerCount"] = nameof(PunManager.UpgradeMapPlayerCount),
            ["playerUpgradeLaunch"] = nameof(PunManager.UpgradePlayerTumbleLaunch),
            ["playerUpgradeTumbleClimb"] = nameof(PunManager.UpgradePlayerTumbleClimb),
            ["playerUpgradeDeathHeadBattery"] = nameof(PunManager.UpgradeDeathHeadBattery),
            ["playerUpgradeTumbleWings"] = nameof(PunManager.UpgradePlayerTumbleWings),
            ["playerUpgradeSpeed"] = nameof(PunManager.UpgradePlayerSprintSpeed),
            ["playerUpgradeCrouchRest"] = nameof(PunManager.UpgradePlayerCrouchRest),
            ["playerUpgradeStrength"] = nameof(PunManager.UpgradePlayerGrabStrength),
            ["playerUpgradeThrow"] = nameof(PunManager.UpgradePlayerThrowStrength),
            ["playerUpgradeRange"] = nameof(PunManager.UpgradePlayerGrabRange),
        };

        // the game's upgrade method for each key, filled by RepairUpgrades
        private static readonly Dictionary<string, MethodInfo> upgradeByKey = new Dictionary<string, MethodInfo>();

        /// <summary>
        /// Brings one player's upgrade to the wanted absolute level by invoking the game's method
        /// with the difference, so the game's own handling runs for the change.
        /// </summary>
        private static void ApplyUpgradeLevel(PlayerAvatar avatar, string key, int level)
        {
            try
            {
                PunManager pun = PunManager.instance;
                StatsManager stats = StatsManager.instance;
                string steam = avatar == null ? null : SemiFunc.PlayerGetSteamID(avatar);
                // A missing manager, player ID or key ends the call with nothing changed.
                if (pun == null || stats == null || string.IsNullOrEmpty(steam) || string.IsNullOrEmpty(key)) return;

                // A missing or null per-key dictionary is created and stored, so keys the stats
                // have not seen yet can still be written.
                if (!stats.dictionaryOfDictionaries.TryGetValue(key, out Dictionary<string, int> dict) || dict == null)
                {
                    dict = new Dictionary<string, int>();
                    stats.dictionaryOfDictionaries[key] = dict;
                }
                if (!upgradeByKey.TryGetValue(key, out MethodInfo method))
                {
                    // Negative levels are clamped to 0 here and in the step count below.
                    dict[steam] = Math.Max(0, level); // a key the game does not have a method for
                    return;
                }
                // A player absent from the dictionary counts as level 0.
                dict.TryGetValue(steam, out int current);

                // the difference goes through the game's own upgrade method
                int steps = Math.Max(0, level) - current;
                // Example: current 2 and wanted 5 give steps 3, so there is one call with 3.
                // Wanted -1 clamps to 0 and gives steps -2. Equal levels make no call.
                if (steps != 0) method.Invoke(pun, new object[] { steam, steps });
            }
            catch (Exception ex)
            {
                // Invoke wraps the game method's exception in TargetInvocationException, so the
                // inner one is logged; the failure is not rethrown to the menu.
                Exception e = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                Plugin.Logger.LogWarning($"Admin Menu upgrade '{key}' not applied ({e.GetType().Name}: {e.Message})");
            }
        }

        // ---------- No Target: mistyped enemy prefixes ----------
        //
        // The menu's No Target prefixes name a "___field" parameter; each one found
        // is taken off and replaced with a prefix that reads the same field by
        // reflection.

        private static void RepairNoTarget(Harmony harmony)
        {
            // The menu's check of whether No Target is on for a player; it must be static, take a
            // PlayerAvatar and return bool for the delegate below to bind.
            MethodInfo check = AdminMenuBridge.FindType("RepoAdminMenu.Settings")?.GetMethod(
                "isNoTarget", AnyStatic, null, new[] { typeof(PlayerAvatar) }, null);
            if (check == null || check.ReturnType != typeof(bool))
            {
                Plugin.Logger.LogWarning("Admin Menu No Target left as it is - Settings.isNoTarget was not found");
                return;
            }
            // A bound delegate avoids a reflection call each time NoTargetPrefix runs.
            isNoTarget = (Func<PlayerAvatar, bool>)Delegate.CreateDelegate(typeof(Func<PlayerAvatar, bool>), check);

            HarmonyMethod prefix = new HarmonyMethod(typeof(AdminMenuRepairs), nameof(NoTargetPrefix));
            int repaired = 0;
            // Copied again, because patching and unpatching inside the loop change the patched
            // set.
            foreach (MethodBase original in new List<MethodBase>(Harmony.GetAllPatchedMethods()))
            {
                Type type = original.DeclaringType;
                // Methods declared on Enemy or its subclasses are skipped. FindEnemyField then
                // looks for an Enemy field on each examined type, and may find none.
                if (type == null || typeof(Enemy).IsAssignableFrom(type)) continue;
                HarmonyLib.Patches info = Harmony.GetPatchInfo(original);
                if (info == null) continue;

                // Copied because the loop unpatches from this same prefix list.
                foreach (Patch p in new List<Patch>(info.Prefixes))
                {
                    if (p.owner != RamHarmonyId || !IsMistypedNoTarget(p.PatchMethod, out string targetField)) continue;

                    FieldInfo target = type.GetField(targetField, AnyInstance);
                    FieldInfo enemy = FindEnemyField(type);
                    // Only the target field is required. A missing Enemy field still allows the
                    // repair, and the prefix then only clears the target.
                    if (target == null || target.FieldType != typeof(PlayerAvatar))
                    {
                        Plugin.Logger.LogWarning($"Admin Menu No Target on {type.Name}.{original.Name} left as it is - fields not found");
                        continue;
                    }

                    // Recorded before patching, because the one shared NoTargetPrefix finds its
                    // fields by the original method it runs for.
                    noTargetSites[original] = new NoTargetSite { Target = target, Enemy = enemy };
                    // Removes only the menu's prefix that matched; other patches on the method
                    // stay.
                    harmony.Unpatch(original, p.PatchMethod);
                    harmony.Patch(original, prefix: prefix);
                    repaired++;
                }
            }

            Plugin.Logger.LogInfo(repaired == 0
                ? "Admin Menu No Target needs no repair (no mistyped enemy prefixes)"
                : $"Admin Menu No Target repaired on {repaired} enemy method{(repaired == 1 ? "" : "s")}");
        }

        /// <summary>
        /// Reflection handles captured once at repair time, so the prefix does not look fields up
        /// on each call.
        /// </summary>
        private sealed class NoTargetSite
        {
            internal FieldInfo Target;  // the player field the menu's prefix named
            internal FieldInfo Enemy;   // the enemy type's own Enemy field, if it has one
        }

        private static readonly Dictionary<MethodBase, NoTargetSite> noTargetSites = new Dictionary<MethodBase, NoTargetSite>();

        private static Func<PlayerAvatar, bool> isNoTarget;

        /// <summary>
        /// Recognises a menu prefix shaped void (Enemy __instance, ref X ___name). Harmony injects
        /// a ___name parameter from the field of that name, so the field is the parameter name
        /// without its three underscores; for example, ___foo gives foo. Any other shape returns
        /// false with targetField null.
        /// </summary>
        private static bool IsMistypedNoTarget(MethodInfo patch, out string targetField)
        {
            targetField = null;
            if (patch.DeclaringType?.FullName != "RepoAdminMenu.Patches.NoTargetPatches"
                || patch.ReturnType != typeof(void))
                return false;

            ParameterInfo[] ps = patch.GetParameters();
            if (ps.Length != 2 || ps[0].Name != "__instance" || ps[0].ParameterType != typeof(Enemy))
                return false;
            if (ps[1].Name == null || !ps[1].Name.StartsWith("___", StringComparison.Ordinal)
                || !ps[1].ParameterType.IsByRef)
                return false;

            targetField = ps[1].Name.Substring(3);
            return true;
        }

        /// <summary>
        /// Prefers a field named enemy of type Enemy, then the first instance field of type Enemy
        /// in GetFields order; returns null when the type has none.
        /// </summary>
        private static FieldInfo FindEnemyField(Type type)
        {
            FieldInfo field = type.GetField("enemy", AnyInstance);
            if (field != null && field.FieldType == typeof(Enemy))
                return field;
            foreach (FieldInfo f in type.GetFields(AnyInstance))
                if (f.FieldType == typeof(Enemy)) return f;
            return null;
        }

        // Clears the target when No Target is on for that player, and sends the
        // enemy back to roaming.
        private static void NoTargetPrefix(object __instance, MethodBase __originalMethod)
        {
            try
            {
                // Methods without a recorded site, or calls made before isNoTarget is bound, are
                // left to the game.
                if (__instance == null || isNoTarget == null
                    || !noTargetSites.TryGetValue(__originalMethod, out NoTargetSite site))
                    return;

                PlayerAvatar target = site.Target.GetValue(__instance) as PlayerAvatar;
                if (target == null || !isNoTarget(target)) return;

                // The target is cleared before the game's method runs. When an Enemy is found, it
                // is set to Roaming and DisableChase is called with 1.
                site.Target.SetValue(__instance, null);
                Enemy enemy = site.Enemy?.GetValue(__instance) as Enemy;
                if (enemy != null)
                {
                    enemy.CurrentState = EnemyState.Roaming;
                    enemy.DisableChase(1f);
                }
            }
            catch (Exception ex)
            {
                // Shares DropLogThrottle under key -1, so these failures are throttled apart from
                // the per-sender drops and are also cleared by ResetSession.
                if (DropLogThrottle.TryTake(-1, Time.realtimeSinceStartup, out int missed))
                    Plugin.Logger.LogWarning($"Admin Menu No Target check failed ({ex.GetType().Name}: {ex.Message})");
            }
        }

        // ---------- Force Tumble ----------

        private static void RepairForceTumble(Harmony harmony)
        {
            MethodInfo method = AdminMenuBridge.FindType("RepoAdminMenu.Settings")?.GetMethod(
                "isForceTumble", AnyStatic, null, new[] { typeof(PlayerAvatar) }, null);
            if (method == null) return;

            harmony.Patch(method, prefix: new HarmonyMethod(typeof(AdminMenuRepairs), nameof(ForceTumblePrefix)));
        }

        // A player without a Steam ID is answered 'false' without asking the menu.
        private static bool ForceTumblePrefix(PlayerAvatar avatar, ref bool __result)
        {
            string id = null;
            try
            {
                id = avatar == null ? null : SemiFunc.PlayerGetSteamID(avatar);
            }
            catch { }
            // With an ID, true lets the menu's own isForceTumble give the answer. When getting the
            // ID throws or yields nothing, the result is set to false and the menu's method is
            // skipped.
            if (!string.IsNullOrEmpty(id))
                return true;
            __result = false;
            return false;
        }

        // ---------- Boom Hammer ----------
        //
        // The menu's prefixes on the inflatable hammer's hit are replaced with one
        // that lets only the host (or a single player) set off the explosion.

        private static void RepairBoomHammer(Harmony harmony)
        {
            Type settingsType = AdminMenuBridge.FindType("RepoAdminMenu.Settings");
            if (settingsType != null)
            {
                // The static Settings.instance and its bool boomhammer flag, which
                // BoomHammerPrefix reads on each hit.
                settingsInstance = settingsType.GetField("instance", AnyStatic);
                boomhammerField = settingsType.GetField("boomhammer", AnyInstance);
            }

            // The game's hit method on the inflatable hammer, matched with no parameters.
            MethodInfo hit = typeof(ItemMeleeInflatableHammer).GetMethod(
                "OnHit", AnyInstance, null, Type.EmptyTypes, null);
            if (settingsInstance == null || boomhammerField == null
                || boomhammerField.FieldType != typeof(bool) || hit == null)
            {
                Plugin.Logger.LogWarning("Admin Menu Boom Hammer left as it is - members not found");
                return;
            }

            HarmonyLib.Patches patches = Harmony.GetPatchInfo(hit);
            int taken = 0;
            if (patches != null)
                foreach (Patch p in new List<Patch>(patches.Prefixes))
                    if (p.owner == RamHarmonyId)
                    {
                        // Every menu prefix on OnHit is removed; prefixes from other mods stay.
                        harmony.Unpatch(hit, p.PatchMethod);
                        taken++;
                    }
            if (taken == 0) return; // nothing of theirs running - nothing to repair

            harmony.Patch(hit, prefix: new HarmonyMethod(typeof(AdminMenuRepairs), nameof(BoomHammerPrefix)));
        }

        private static bool BoomHammerPrefix(ItemMeleeInflatableHammer __instance)
        {
            try
            {
                object settings = settingsInstance?.GetValue(null);
                // With the flag off or unreadable, true runs the game's own hit.
                if (settings == null || !(boomhammerField?.GetValue(settings) is bool live && live)) return true;
                // On a client in multiplayer the game's own hit runs, and the explosion is left to
                // the host.
                if (!SemiFunc.IsMasterClientOrSingleplayer()) return true;

                // In multiplayer the explosion is sent to all clients by RPC; in single player the
                // method is called directly with a default argument.
                if (SemiFunc.IsMultiplayer()) __instance.photonView.RPC("ExplosionRPC", RpcTarget.All);
                else __instance.ExplosionRPC(default);
                return false; // the explosion replaces the game's own body
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning($"Admin Menu Boom Hammer failed ({e.GetType().Name}: {e.Message})");
                // On any failure the game's own hit runs.
                return true;
            }
        }

        private static FieldInfo settingsInstance;
        private static FieldInfo boomhammerField;

        // ---------- teleport ----------

        // The menu's teleport only moves the body; on the host MenuTeleport makes the move
        // instead (tumble first, moved and stilled, the tumble released after).
        private static void RepairTeleport(Harmony harmony)
        {
            // Resolve is called first so that TeleportPointMethod is looked up; a null method
            // leaves the teleport alone without a warning.
            AdminMenuActions.Resolve();
            MethodInfo method = AdminMenuActions.TeleportPointMethod;
            if (method == null) return;

            harmony.Patch(method, prefix: new HarmonyMethod(typeof(AdminMenuRepairs), nameof(TeleportPrefix)));
        }

        // Returning false skips the menu's own move once MenuTeleport has made it.
        private static bool TeleportPrefix(PlayerAvatar __0, Vector3 __1, Quaternion __2)
        {
            // Parameters are bound by position. True lets the menu's own move run, which happens
            // for a null avatar or when MenuTeleport.Move returns false.
            return __0 == null || !MenuTeleport.Move(__0, __1, __2);
        }
    }
}
