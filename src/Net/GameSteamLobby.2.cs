/*
 * Caches reflection handles on the first call to Resolve, guarded by the resolved flag, so the
 * lookup and its warnings happen at most once per process. Every member calls Resolve, LockLobby
 * through Instance, and a missing handle turns into a null, a default Lobby or a skipped call. The
 * flag is set before the lookup, so a throwing lookup is never retried and keeps whatever handles
 * were already found.
 */
using System;
using System.Reflection;
using Photon.Pun;
using Steamworks.Data;
using UnityEngine;
using SharePermissions.Core;

namespace SharePermissions.Net;

// Reflection bridge to the game's SteamLobbyManager: resolves its instance, its
// current lobby and its LockLobby()/UnlockLobby(bool) methods once. Any member that
// cannot be found is logged, and the matching Steam lobby control is skipped.
internal static class GameSteamLobby
{
    private const string TypeName = "SteamLobbyManager";

    private static bool resolved;
    private static FieldInfo? instanceField;
    private static FieldInfo? currentLobbyField;
    private static MethodInfo? unlockLobby;
    private static MethodInfo? lockLobby;

    /// <summary>The live SteamLobbyManager, or null when it is missing or destroyed.</summary>
    internal static object? Instance
    {
        get
        {
            Resolve();
            // With no instance field, callers get null and skip every Steam lobby control.
            if (instanceField == null)
            {
                return null;
            }
            object? manager = instanceField.GetValue(null);
            // Destroyed Unity objects read back as null through Unity's fake-null
            // equality; plain C# instances just read back.
            return manager is UnityEngine.Object uo && uo == null ? null : manager;
        }
    }

    /// <summary>The manager's current lobby, or the default (invalid) Lobby on any failure.</summary>
    internal static Lobby CurrentLobby(object manager)
    {
        Resolve();
        // Returns the default Lobby when the field was not found or the value read is not a Lobby.
        return currentLobbyField?.GetValue(manager) is Lobby lobby ? lobby : default;
    }

    /// <summary>Calls SteamLobbyManager.UnlockLobby(bool open) when it was found.</summary>
    internal static void UnlockLobby(object manager, bool open)
    {
        Resolve();
        // Invokes on the manager passed in, not on Instance. An exception thrown inside
        // UnlockLobby reaches the caller wrapped by reflection.
        unlockLobby?.Invoke(manager, new object[] { open });
    }

    /// <summary>Calls SteamLobbyManager.LockLobby() on the live manager, if any.</summary>
    internal static void LockLobby()
    {
        object? manager = Instance;
        if (manager != null)
        {
            // A null argument list matches the parameterless signature resolved below.
            lockLobby?.Invoke(manager, null);
        }
    }

    private static void Resolve()
    {
        if (resolved)
        {
            return;
        }
        resolved = true;

        try
        {
            Type? type = HarmonyLib.AccessTools.TypeByName(TypeName);
            if (type == null)
            {
                Plugin.Logger.LogWarning("SteamLobbyManager not found - Steam lobby controls (who can join, start lock) unavailable");
                return;
            }

            // Any visibility is accepted, since the field is read through reflection anyway.
            instanceField = type.GetField("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

            // A type match, so a field of another type is never read as a Lobby.
            currentLobbyField = type.GetField("currentLobby", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (currentLobbyField != null && currentLobbyField.FieldType != typeof(Lobby))
            {
                currentLobbyField = null;
            }

            // Exact signatures are requested: UnlockLobby(bool) and a parameterless LockLobby().
            // Overloads with other parameter lists are never picked.
            unlockLobby = type.GetMethod("UnlockLobby", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(bool) }, null);
            lockLobby = type.GetMethod("LockLobby", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);

            // Lists each missing member with a leading space. With only currentLobby and LockLobby
            // missing, the warning reads "members not found: currentLobby LockLobby".
            string missing = "";
            if (instanceField == null) { missing += " instance"; }
            if (currentLobbyField == null) { missing += " currentLobby"; }
            if (unlockLobby == null) { missing += " UnlockLobby"; }
            if (lockLobby == null) { missing += " LockLobby"; }
            if (missing.Length > 0)
            {
                Plugin.Logger.LogWarning($"SteamLobbyManager members not found:{missing} - those Steam lobby controls are skipped");
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"Resolving SteamLobbyManager failed ({ex.GetType().Name}: {ex.Message}) - Steam lobby controls unavailable");
        }
    }
}
