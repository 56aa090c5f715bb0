using System;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace SharePermissions.Core
{
    /// <summary>
    /// Reflection bridge to Admin Menu: its settings, its menu toggle and its chat patch.
    /// Every call is guarded: if Admin Menu is absent or its API drifts, the bridge stays
    /// dead and callers get a no-op or a fallback rather than an exception.
    /// </summary>
    internal static class AdminMenuBridge
    {
        internal const string AdminMenuGuid = "proferabg.REPO.RepoAdminMenu";
        private const string SettingsTypeName = "RepoAdminMenu.Settings";
        private const string MenuTypeName = "RepoAdminMenu.Menu";
        private const string ChatPatchTypeName = "RepoAdminMenu.ChatManagerPatch";
        // Holds Admin Menu's MaxSpawnCount config entry
        private const string ConfigurationTypeName = "RepoAdminMenu.Configuration";

        /// <summary>
        /// Set once, so a detection that finds nothing or throws is not retried, and every later
        /// call works from the same bindings.
        /// </summary>
        private static bool resolved;
        private static PropertyInfo settingsInstanceProp;
        private static FieldInfo settingsInstanceField;
        private static MethodInfo toJsonMethod;
        private static MethodInfo loadFromJsonMethod;
        private static FieldInfo spawnerCountField;

        /// <summary>Settings.UpdateClients - null when Admin Menu is absent or its
        /// required API is incomplete.</summary>
        internal static MethodInfo UpdateClientsMethod { get; private set; }
        /// <summary>Menu.toggleMenu - null when Admin Menu is absent or its required API
        /// is incomplete.</summary>
        internal static MethodInfo ToggleMenuMethod { get; private set; }
        /// <summary>ChatManagerPatch.MessageSend_Prefix, when present.</summary>
        internal static MethodInfo ChatMessageSendPrefixMethod { get; private set; }
        /// <summary>Installed Admin Menu version, or null when it is not loaded.</summary>
        internal static Version InstalledVersion
        {
            get
            {
                // Read from the chainloader on every access instead of cached, so it follows the
                // current plugin list and does not depend on Resolve.
                return Chainloader.PluginInfos.TryGetValue(AdminMenuGuid, out BepInEx.PluginInfo info)
                    ? info?.Metadata?.Version : null;
            }
        }
        internal static bool IsAvailable
        {
            get
            {
                Resolve();
                // Only these two decide availability. Resolve clears both whenever any required
                // member is missing, so this one check covers the whole required surface.
                return UpdateClientsMethod != null && ToggleMenuMethod != null;
            }
        }

        internal static string GetSettingsJson()
        {
            Resolve();
            if (toJsonMethod == null)
            {
                return null;
            }
            try
            {
                // The static field is preferred, and the property is consulted only when there is
                // no field or it holds null. A null instance yields null, not an exception.
                var inst = settingsInstanceField?.GetValue(null) ?? settingsInstanceProp?.GetValue(null);
                return inst == null ? null : toJsonMethod.Invoke(inst, new object[0]) as string;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("Admin Menu toJson failed (" + e.GetType().Name + ": "
                    + e.Message + ")");
                return null;
            }
        }

        /// <summary>Admin Menu's own spawner count (Settings.spawnerCount). Never below 1.</summary>
        internal static int LocalSpawnerCount()
        {
            Resolve();
            try
            {
                var inst = settingsInstanceField?.GetValue(null) ?? settingsInstanceProp?.GetValue(null);
                if (inst != null && spawnerCountField != null)
                {
                    // A zero or negative count is treated like a missing instance or field and
                    // falls through to the floor of 1.
                    if (spawnerCountField.GetValue(inst) is int c && c > 0)
                    {
                        return c;
                    }
                }
            }
            catch (Exception)
            {
            }
            return 1;
        }

        /// <summary>Admin Menu's MaxSpawnCount config entry (a static property on
        /// RepoAdminMenu.Configuration). Falls back when the entry is unavailable or
        /// not positive.</summary>
        internal static int MaxSpawnCount(int fallback)
        {
            Resolve();
            try
            {
                // Looked up on every call instead of bound in Resolve, so an absent Configuration
                // type or property only sends this call to its fallback.
                var cfg = FindType(ConfigurationTypeName)?.GetProperty("MaxSpawnCount",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                // The entry is read through its untyped BoxedValue. Anything but a positive int,
                // such as a float entry or 0, returns the fallback.
                if (cfg?.GetValue(null) is ConfigEntryBase entry
                    && entry.BoxedValue is int c && c > 0)
                {
                    return c;
                }
            }
            catch (Exception)
            {
            }
            return fallback;
        }

        /// <summary>
        /// Apply a settings JSON snapshot to the local live settings through
        /// Settings.loadFromJson. Returns false if the bridge is unavailable or the call fails.
        /// </summary>
        internal static bool ApplySettingsJson(string json)
        {
            Resolve();
            if (loadFromJsonMethod == null)
            {
                return false;
            }
            try
            {
                // loadFromJson is static, hence the null target.
                loadFromJsonMethod.Invoke(null, new object[] { json });
                return true;
            }
            catch (Exception e)
            {
                // Reflection wraps the callee's exception in TargetInvocationException, so
                // unwrapping logs the real type and message.
                var inner = (e as TargetInvocationException)?.InnerException;
                Plugin.Logger.LogWarning("Admin Menu loadFromJson failed ("
                    + (inner ?? e).GetType().Name + ": " + (inner ?? e).Message + ")");
                return false;
            }
        }

        /// <summary>
        /// Push the live settings to clients through Settings.UpdateClients. Returns false
        /// if the bridge is unavailable or the call fails.
        /// </summary>
        internal static bool BroadcastSettings()
        {
            Resolve();
            if (UpdateClientsMethod == null)
            {
                return false;
            }
            try
            {
                UpdateClientsMethod.Invoke(null, new object[] { });
                return true;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("Admin Menu UpdateClients failed ("
                    + e.GetType().Name + ": " + e.Message + ")");
                return false;
            }
        }

        private static void Resolve()
        {
            if (resolved)
            {
                return;
            }
            // Marked before the try, so an exception part-way through binding still counts as
            // resolved and keeps whatever was bound up to that point.
            resolved = true;
            try
            {
                var settingsType = FindType(SettingsTypeName);
                if (settingsType == null)
                {
                    Plugin.Logger.LogInfo("Admin Menu not detected - moderator admin-menu grant unavailable");
                    return;
                }
                settingsInstanceField = settingsType.GetField("instance",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                settingsInstanceProp = settingsType.GetProperty("instance",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                toJsonMethod = settingsType.GetMethod("toJson",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance,
                    null, Type.EmptyTypes, null);
                loadFromJsonMethod = settingsType.GetMethod("loadFromJson",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static,
                    null, new[] { typeof(string) }, null);
                UpdateClientsMethod = settingsType.GetMethod("UpdateClients",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static,
                    null, Type.EmptyTypes, null);
                spawnerCountField = settingsType.GetField("spawnerCount",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                // A spawnerCount field of any other type is treated as absent, so
                // LocalSpawnerCount returns 1.
                if (spawnerCountField != null && spawnerCountField.FieldType != typeof(int))
                {
                    spawnerCountField = null;
                }
                var menuType = FindType(MenuTypeName);
                ToggleMenuMethod = menuType?.GetMethod("toggleMenu",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static,
                    null, Type.EmptyTypes, null);

                // Optional: not part of the required surface checked below.
                ChatMessageSendPrefixMethod = FindType(ChatPatchTypeName)?.GetMethod(
                    "MessageSend_Prefix",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);

                var missing = FirstMissingMember();
                if (missing != null)
                {
                    Plugin.Logger.LogWarning("Admin Menu found but " + missing
                        + " is missing (API change?) - moderator admin-menu grant unavailable");
                    // Only these two are cleared, and they are what IsAvailable tests. The other
                    // bindings keep whatever was found.
                    UpdateClientsMethod = null;
                    ToggleMenuMethod = null;
                    return;
                }
                Plugin.Logger.LogInfo("Admin Menu detected - moderator admin-menu grant enabled");
            }
            catch (Exception e)
            {
                UpdateClientsMethod = null;
                ToggleMenuMethod = null;
                Plugin.Logger.LogWarning("Admin Menu detection failed (" + e.GetType().Name + ": "
                    + e.Message + ") - moderator admin-menu grant unavailable");
            }
        }

        /// <summary>Which required member (if any) Resolve could not bind - null when the
        /// whole surface is intact.</summary>
        private static string FirstMissingMember()
        {
            // Either form of Settings.instance is enough. The checks run in this order and only
            // the first gap is reported; with toJson and toggleMenu both missing, the log names
            // just Settings.toJson().
            if (settingsInstanceField == null && settingsInstanceProp == null)
            {
                return "Settings.instance";
            }
            if (toJsonMethod == null)
            {
                return "Settings.toJson()";
            }
            if (loadFromJsonMethod == null)
            {
                return "Settings.loadFromJson(string)";
            }
            if (UpdateClientsMethod == null)
            {
                return "Settings.UpdateClients()";
            }
            if (ToggleMenuMethod == null)
            {
                return "Menu.toggleMenu()";
            }
            return null;
        }

        internal static Type FindType(string typeName)
        {
            // primary: the assembly of the plugin registered under the known id
            if (Chainloader.PluginInfos.TryGetValue(AdminMenuGuid, out BepInEx.PluginInfo info)
                && info?.Instance != null)
            {
                // With throwOnError false, a type missing from this assembly comes back as null
                // and the scan below takes over.
                var t = info.Instance.GetType().Assembly.GetType(typeName, throwOnError: false);
                if (t != null)
                {
                    return t;
                }
            }
            // fallback: scan every loaded assembly for the type
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                // The scan covers a plugin entry that is missing or has no instance, and the first
                // assembly defining the name wins. An assembly that throws is skipped so it cannot
                // end the scan.
                try
                {
                    var t = a.GetType(typeName, throwOnError: false);
                    if (t != null)
                    {
                        return t;
                    }
                }
                catch
                {
                }
            }
            return null;
        }
    }
}
