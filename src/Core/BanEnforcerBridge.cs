using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace SharePermissions.Core
{
    // Soft bridge to the BanEnforcer plugin's public API, bound by reflection so nothing breaks when it isn't installed.
    // Covers the persistent Ban plus the list API (Unban, IsBanned, BanRecordsSnapshot); each method resolves on its own.
    internal static class BanEnforcerBridge
    {
        private const string BanEnforcerGuid = "com.empress.repo.banenforcer";
        private const string ApiTypeName = "Empress.REPO.BanEnforcer.VippyBan";
        private const string ManagerTypeName = "Empress.REPO.BanEnforcer.EmpressBanManager";

        /// <summary>
        /// Once set, lookups are never repeated. A ban plugin loaded after the first call is not
        /// seen this session.
        /// </summary>
        private static bool resolved;

        // Resolved once per session; calls don't re-resolve.
        private static MethodInfo banMethod;

        // List-management API — each may be null independently.
        private static MethodInfo unbanMethod;
        private static MethodInfo isBannedMethod;
        private static MethodInfo snapshotMethod;

        /// <summary> True when VippyBan.Ban(ulong,string,string) was found. </summary>
        internal static bool IsAvailable
        {
            get { Resolve(); return banMethod != null; }
        }

        /// <summary> True when both the ban list snapshot and Unban were found. </summary>
        internal static bool ListAvailable
        {
            // Listing needs both reading and lifting. IsBanned is not required here.
            get { Resolve(); return snapshotMethod != null && unbanMethod != null; }
        }

        /// <summary> True when Unban was found. </summary>
        internal static bool UnbanAvailable
        {
            get { Resolve(); return unbanMethod != null; }
        }

        /// <summary> True when IsBanned was found. </summary>
        internal static bool IsBannedAvailable
        {
            get { Resolve(); return isBannedMethod != null; }
        }

        /// <summary>
        /// Persistent ban request. The returned bool is the API's own result, not a confirmation of enforcement.
        /// Exceptions from the other plugin are logged as a warning and give false.
        /// </summary>
        internal static bool TryBan(ulong steamId, string reason, string displayName)
        {
            Resolve();
            if (banMethod == null) return false; // logged already once in Resolve — no per-call spam
            try
            {
                // The id is boxed as ulong to match the bound signature. A non-bool result counts
                // as false.
                var result = banMethod.Invoke(null, new object[] { steamId, reason, displayName });
                return result is bool b && b;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning(string.Format("BanEnforcer Ban({0}) failed ({1}: {2})",
                    steamId, e.GetType().Name, e.Message));
                return false;
            }
        }

        /// <summary>
        /// Lifts a ban through BanEnforcer. Returns the API's result; false when the API is missing or throws.
        /// </summary>
        internal static bool TryUnban(ulong steamId)
        {
            Resolve();
            if (unbanMethod == null) return false; // logged already once in Resolve — no per-call spam
            try
            {
                var result = unbanMethod.Invoke(null, new object[] { steamId });
                return result is bool b && b;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning(string.Format("BanEnforcer Unban({0}) failed ({1}: {2})",
                    steamId, e.GetType().Name, e.Message));
                return false;
            }
        }

        /// <summary> IsBanned(steamId) — false on exception or when the API is missing. </summary>
        internal static bool IsBanned(ulong steamId) => IsBanned(steamId, out _);

        /// <summary>
        /// IsBanned with a credibility flag: <paramref name="succeeded"/> is true only when the query actually answered.
        /// When the API is missing or throws, the result is false and so is <paramref name="succeeded"/>, so callers
        /// can tell "not banned" from "couldn't read".
        /// </summary>
        internal static bool IsBanned(ulong steamId, out bool succeeded)
        {
            Resolve();
            succeeded = false;
            if (isBannedMethod == null) return false; // logged already once in Resolve — no per-call spam
            try
            {
                var result = isBannedMethod.Invoke(null, new object[] { steamId });
                // A non-bool answer reads as not banned but still counts as a successful query.
                var b = result is bool v && v;
                // Set only after Invoke returns, so any throw leaves succeeded false.
                succeeded = true;
                return b;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning(string.Format("BanEnforcer IsBanned({0}) failed ({1}: {2})",
                    steamId, e.GetType().Name, e.Message));
                return false;
            }
        }

        /// <summary>
        /// BanEnforcer's full ban list (BanRecordsSnapshot()), read field by field through reflection.
        /// Failure, a missing API or rows without a SteamId give an empty list.
        /// </summary>
        internal static List<Players.BanRecord> Snapshot() => Snapshot(out _);

        /// <summary>
        /// Snapshot with a credibility flag — like <see cref="IsBanned(ulong,out bool)"/>: <paramref name="succeeded"/>
        /// tells an empty list that was actually read apart from one that couldn't be read.
        /// </summary>
        internal static List<Players.BanRecord> Snapshot(out bool succeeded)
        {
            Resolve();
            var result = new List<Players.BanRecord>();
            succeeded = false;
            if (snapshotMethod == null) return result; // logged already once in Resolve — no per-call spam
            try
            {
                // Row type is unknown at compile time (SteamId/DisplayName/Reason/CreatedUtc) — read through reflection
                if (!(snapshotMethod.Invoke(null, null) is IEnumerable rows))
                {
                    Plugin.Logger.LogWarning("BanEnforcer snapshot returned a non-enumerable result (API change?) - ban list unavailable");
                    return result;
                }
                int total = 0;
                foreach (var row in rows)
                {
                    total++;
                    var t = row.GetType();
                    // The property must box an exact ulong. A missing property, a null or any
                    // other numeric type gives 0, and the row is dropped.
                    ulong steamId = t.GetProperty("SteamId")?.GetValue(row) is ulong u ? u : 0UL;
                    if (steamId == 0) continue;
                    var name = t.GetProperty("DisplayName")?.GetValue(row) as string ?? "";
                    // A missing name or reason becomes an empty string, and the reason still
                    // passes through CorrectedReason.
                    var reason = Players.BanRecordText.CorrectedReason(t.GetProperty("Reason")?.GetValue(row) as string ?? "");
                    // A missing or non-DateTime CreatedUtc leaves the default value.
                    var createdUtc = t.GetProperty("CreatedUtc")?.GetValue(row) is DateTime d ? d : default;
                    result.Add(new Players.BanRecord(steamId, name, reason, createdUtc, default, ""));
                }

                // Rows exist but none has a readable SteamId = contract break (schema change) — reported as unavailable
                // rather than as an empty list.
                if (total > 0 && result.Count == 0)
                {
                    Plugin.Logger.LogWarning($"BanEnforcer snapshot returned {total} row(s) but none had a usable SteamId (API change?) - ban list unavailable");
                    return result;
                }
                succeeded = true; // the list was actually read
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning(string.Format("BanEnforcer snapshot failed ({0}: {1}) - ban list unavailable",
                    e.GetType().Name, e.Message));
                // A fresh empty list is returned, discarding any rows read before the throw.
                return new List<Players.BanRecord>();
            }
            return result;
        }

        /// <summary> Resolves the ban and list APIs once per session. </summary>
        private static void Resolve()
        {
            if (resolved) return;
            // Marked first so that a throw inside either resolver can't cause a retry on every
            // call.
            resolved = true;
            // Ban and the list API resolve in separate try blocks, so a failure in one leaves the
            // other usable.
            ResolveBan();
            ResolveListApi();
        }

        private static void ResolveBan()
        {
            try
            {
                var apiType = FindApiType(ApiTypeName);
                if (apiType == null)
                {
                    Plugin.Logger.LogInfo("BanEnforcer not detected - Ban (persistent) unavailable");
                    return;
                }
                // Ban(steamId, reason, displayName)
                banMethod = apiType.GetMethod("Ban", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(ulong), typeof(string), typeof(string) }, null);
                // Only the exact (ulong, string, string) parameter list binds. An overload with
                // other types leaves this null.
                if (banMethod == null)
                {
                    Plugin.Logger.LogWarning("BanEnforcer found but Empress.REPO.BanEnforcer.VippyBan.Ban(ulong, string, string) is missing (API change?) - Ban (persistent) unavailable");
                    return;
                }
                Plugin.Logger.LogInfo("BanEnforcer detected - Ban (persistent) enabled");
            }
            catch (Exception e)
            {
                banMethod = null;
                Plugin.Logger.LogWarning(string.Format("BanEnforcer detection failed ({0}: {1}) - Ban (persistent) unavailable",
                    e.GetType().Name, e.Message));
            }
        }

        private static void ResolveListApi()
        {
            try
            {
                // Unban/IsBanned live on the same static API type as Ban — each may be null on its own.
                var apiType = FindApiType(ApiTypeName);
                // Without the API type, Unban and IsBanned stay null, but the manager type is
                // still looked up for the snapshot.
                if (apiType != null)
                {
                    unbanMethod = apiType.GetMethod("Unban", BindingFlags.Public | BindingFlags.Static, null,
                        new[] { typeof(ulong) }, null);
                    if (unbanMethod == null)
                        Plugin.Logger.LogWarning("BanEnforcer found but Empress.REPO.BanEnforcer.VippyBan.Unban(ulong) is missing (API change?) - list lift unavailable");

                    isBannedMethod = apiType.GetMethod("IsBanned", BindingFlags.Public | BindingFlags.Static, null,
                        new[] { typeof(ulong) }, null);
                    if (isBannedMethod == null)
                        Plugin.Logger.LogWarning("BanEnforcer found but Empress.REPO.BanEnforcer.VippyBan.IsBanned(ulong) is missing (API change?)");
                }

                // The ban list snapshot lives on the manager type.
                var managerType = FindApiType(ManagerTypeName);
                if (managerType == null)
                {
                    Plugin.Logger.LogInfo("BanEnforcer manager type not detected - ban list unavailable");
                    return;
                }
                // Only a public static method with no parameters is accepted.
                snapshotMethod = managerType.GetMethod("BanRecordsSnapshot", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                if (snapshotMethod == null)
                {
                    Plugin.Logger.LogWarning("BanEnforcer found but Empress.REPO.BanEnforcer.EmpressBanManager.BanRecordsSnapshot() is missing (API change?) - ban list unavailable");
                    return;
                }
                Plugin.Logger.LogInfo("BanEnforcer detected - ban list read/lift enabled");
            }
            catch (Exception e)
            {
                // Any throw clears all three list methods, so the list API is never left half
                // bound. Ban is not affected.
                unbanMethod = null;
                isBannedMethod = null;
                snapshotMethod = null;
                Plugin.Logger.LogWarning(string.Format("BanEnforcer detection failed ({0}: {1}) - ban list unavailable",
                    e.GetType().Name, e.Message));
            }
        }

        /// <summary>
        /// Looks the type up in the BanEnforcer plugin's own assembly first, then in every loaded assembly;
        /// null when it isn't found.
        /// </summary>
        private static Type FindApiType(string typeName)
        {
            // The plugin's own assembly is tried first. A registered entry without an instance
            // falls through to the full scan.
            if (Chainloader.PluginInfos.TryGetValue(BanEnforcerGuid, out var info) && info?.Instance != null)
            {
                try
                {
                    // With throwOnError false a missing type gives null. Any other exception is
                    // swallowed and the scan takes over.
                    var t = info.Instance.GetType().Assembly.GetType(typeName, false);
                    if (t != null) return t;
                }
                catch { /* fall back to scanning all assemblies */ }
            }
            // Scans every loaded assembly, so the type is found even if the plugin isn't
            // registered under this GUID. The first match wins.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    // Assemblies that throw on lookup are skipped.
                    var t = asm.GetType(typeName, false);
                    if (t != null) return t;
                }
                catch { }
            }
            return null;
        }
    }
}
