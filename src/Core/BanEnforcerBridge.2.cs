/*
 * Finds an external ban plugin's static Ban, Unban and IsBanned methods and its ban-record
 * snapshot through reflection, and wraps each call so that it returns false or an empty list
 * instead of throwing. Every public member first calls Resolve, which runs the lookups once per
 * process and caches the MethodInfo fields. A method that fails to resolve stays null and disables
 * only the features that depend on it, through the *Available properties. Snapshot reads each
 * record's properties by name, so the record type is never referenced at compile time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using SharePermissions.Players;

namespace SharePermissions.Core;

// Reflection bridge to the optional BanEnforcer plugin: its static
// Ban/Unban/IsBanned API and the manager's ban-record snapshot are resolved
// once; every missing member just makes that feature unavailable.
internal static class BanEnforcerBridge
{
	private const string BanEnforcerGuid = "com.empress.repo.banenforcer";
	private const string ApiTypeName = "Empress.REPO.BanEnforcer.VippyBan";
	private const string ManagerTypeName = "Empress.REPO.BanEnforcer.EmpressBanManager";

	/// <summary>
	/// Set before the lookups run, so a failed or partial lookup is never retried later in the
	/// session.
	/// </summary>
	private static bool resolved;
	private static MethodInfo banMethod;
	private static MethodInfo unbanMethod;
	private static MethodInfo isBannedMethod;
	private static MethodInfo snapshotMethod;

	internal static bool IsAvailable
	{
		// Reflects only Ban; Unban, IsBanned and the snapshot are checked on their own, so bans
		// can be recorded while lifting them is unavailable.
		get { Resolve(); return banMethod != null; }
	}

	// The list is only useful when its rows can also be lifted.
	internal static bool ListAvailable
	{
		get { Resolve(); return snapshotMethod != null && unbanMethod != null; }
	}

	internal static bool UnbanAvailable
	{
		get { Resolve(); return unbanMethod != null; }
	}

	internal static bool IsBannedAvailable
	{
		get { Resolve(); return isBannedMethod != null; }
	}

	internal static bool TryBan(ulong steamId, string reason, string displayName)
	{
		Resolve();
		if (banMethod == null) return false;
		try
		{
			object result = banMethod.Invoke(null, new object[] { steamId, reason, displayName });
			// A null or non-bool return counts as failure, the same as false.
			return result is bool ok && ok;
		}
		catch (Exception e)
		{
			Plugin.Logger.LogWarning($"BanEnforcer Ban({steamId}) failed ({e.GetType().Name}: {e.Message})");
			return false;
		}
	}

	internal static bool TryUnban(ulong steamId)
	{
		Resolve();
		if (unbanMethod == null) return false;
		try
		{
			object result = unbanMethod.Invoke(null, new object[] { steamId });
			return result is bool ok && ok;
		}
		catch (Exception e)
		{
			Plugin.Logger.LogWarning($"BanEnforcer Unban({steamId}) failed ({e.GetType().Name}: {e.Message})");
			return false;
		}
	}

	internal static bool IsBanned(ulong steamId) => IsBanned(steamId, out _);

	// `succeeded` = BanEnforcer actually answered the question.
	internal static bool IsBanned(ulong steamId, out bool succeeded)
	{
		Resolve();
		// Stays false on every early exit and every exception, so callers can tell a real "not
		// banned" from no answer at all.
		succeeded = false;
		if (isBannedMethod == null) return false;
		try
		{
			object result = isBannedMethod.Invoke(null, new object[] { steamId });
			bool banned = result is bool b && b;
			succeeded = true;
			return banned;
		}
		catch (Exception e)
		{
			Plugin.Logger.LogWarning($"BanEnforcer IsBanned({steamId}) failed ({e.GetType().Name}: {e.Message})");
			return false;
		}
	}

	internal static List<BanRecord> Snapshot() => Snapshot(out _);

	internal static List<BanRecord> Snapshot(out bool succeeded)
	{
		Resolve();
		var rows = new List<BanRecord>();
		succeeded = false;
		if (snapshotMethod == null) return rows;
		try
		{
			// A null return also lands here, because the `is` pattern fails on null.
			if (!(snapshotMethod.Invoke(null, null) is IEnumerable records))
			{
				Plugin.Logger.LogWarning("BanEnforcer snapshot returned a non-enumerable result (API change?) - ban list unavailable");
				return rows;
			}
			int seen = 0;
			foreach (object record in records)
			{
				seen++;
				Type type = record.GetType();
				// A missing SteamId property or a value that is not a ulong yields 0, and such
				// rows are skipped below.
				ulong steamId = (type.GetProperty("SteamId")?.GetValue(record) as ulong?).GetValueOrDefault();
				if (steamId == 0) continue;
				string name = type.GetProperty("DisplayName")?.GetValue(record) as string ?? "";
				string reason = BanRecordText.CorrectedReason(type.GetProperty("Reason")?.GetValue(record) as string ?? "");
				// A missing or mistyped CreatedUtc gives the default DateTime.
				DateTime created = (type.GetProperty("CreatedUtc")?.GetValue(record) as DateTime?).GetValueOrDefault();
				rows.Add(new BanRecord(steamId, name, reason, created, default, ""));
			}
			// If rows came back but none was usable, succeeded stays false, so callers do not read
			// the empty list as "no bans".
			if (seen > 0 && rows.Count == 0)
			{
				Plugin.Logger.LogWarning($"BanEnforcer snapshot returned {seen} row(s) but none had a usable SteamId (API change?) - ban list unavailable");
				return rows;
			}
			succeeded = true;
		}
		catch (Exception e)
		{
			Plugin.Logger.LogWarning($"BanEnforcer snapshot failed ({e.GetType().Name}: {e.Message}) - ban list unavailable");
			// Returns a new list, so rows collected before the exception are discarded.
			return new List<BanRecord>();
		}
		return rows;
	}

	private static void Resolve()
	{
		if (resolved) return;
		resolved = true;
		ResolveBan();
		ResolveListApi();
	}

	private static void ResolveBan()
	{
		try
		{
			Type api = FindApiType(ApiTypeName);
			if (api == null)
			{
				Plugin.Logger.LogInfo("BanEnforcer not detected - Ban (persistent) unavailable");
				return;
			}
			banMethod = api.GetMethod("Ban", BindingFlags.Public | BindingFlags.Static, null,
				new[] { typeof(ulong), typeof(string), typeof(string) }, null);
			if (banMethod == null)
			{
				Plugin.Logger.LogWarning("BanEnforcer found but Empress.REPO.BanEnforcer.VippyBan.Ban(ulong, string, string) is missing (API change?) - Ban (persistent) unavailable");
				return;
			}
			Plugin.Logger.LogInfo("BanEnforcer detected - Ban (persistent) enabled");
		}
		catch (Exception e)
		{
			// Makes sure IsAvailable reports false whenever this path throws partway through.
			banMethod = null;
			Plugin.Logger.LogWarning($"BanEnforcer detection failed ({e.GetType().Name}: {e.Message}) - Ban (persistent) unavailable");
		}
	}

	private static void ResolveListApi()
	{
		try
		{
			// Looks the API type up again instead of reusing the result from ResolveBan. Unban and
			// IsBanned resolve independently, so either one may be null while the other is set.
			Type api = FindApiType(ApiTypeName);
			if (api != null)
			{
				unbanMethod = api.GetMethod("Unban", BindingFlags.Public | BindingFlags.Static, null,
					new[] { typeof(ulong) }, null);
				if (unbanMethod == null)
					Plugin.Logger.LogWarning("BanEnforcer found but Empress.REPO.BanEnforcer.VippyBan.Unban(ulong) is missing (API change?) - list lift unavailable");
				isBannedMethod = api.GetMethod("IsBanned", BindingFlags.Public | BindingFlags.Static, null,
					new[] { typeof(ulong) }, null);
				if (isBannedMethod == null)
					Plugin.Logger.LogWarning("BanEnforcer found but Empress.REPO.BanEnforcer.VippyBan.IsBanned(ulong) is missing (API change?)");
			}
			Type manager = FindApiType(ManagerTypeName);
			if (manager == null)
			{
				Plugin.Logger.LogInfo("BanEnforcer manager type not detected - ban list unavailable");
			}
			else
			{
				// Type.EmptyTypes selects only the parameterless overload.
				snapshotMethod = manager.GetMethod("BanRecordsSnapshot", BindingFlags.Public | BindingFlags.Static, null,
					Type.EmptyTypes, null);
				if (snapshotMethod == null)
					Plugin.Logger.LogWarning("BanEnforcer found but Empress.REPO.BanEnforcer.EmpressBanManager.BanRecordsSnapshot() is missing (API change?) - ban list unavailable");
				else
					Plugin.Logger.LogInfo("BanEnforcer detected - ban list read/lift enabled");
			}
		}
		catch (Exception e)
		{
			// All three are cleared together, so a throw midway never leaves the list features
			// half-enabled.
			unbanMethod = null;
			isBannedMethod = null;
			snapshotMethod = null;
			Plugin.Logger.LogWarning($"BanEnforcer detection failed ({e.GetType().Name}: {e.Message}) - ban list unavailable");
		}
	}

	// The plugin's own assembly first, then every loaded assembly.
	private static Type FindApiType(string typeName)
	{
		// Searches the assembly of the plugin registered under the known GUID first, then falls
		// back to scanning every loaded assembly. A lookup that throws in one assembly is ignored
		// and the search moves on to the next.
		if (Chainloader.PluginInfos.TryGetValue(BanEnforcerGuid, out var info) && info?.Instance != null)
		{
			try
			{
				Type type = info.Instance.GetType().Assembly.GetType(typeName, false);
				if (type != null) return type;
			}
			catch { }
		}
		foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
		{
			try
			{
				Type type = assembly.GetType(typeName, false);
				if (type != null) return type;
			}
			catch { }
		}
		// Null here leaves every dependent MethodInfo unresolved.
		return null;
	}
}
