using System;
using System.Reflection;
using HarmonyLib;
using SharePermissions.Core;
using Steamworks.Data;
using UnityEngine;

namespace SharePermissions.Net;

// Access to the game's own SteamLobbyManager: its singleton, the Steam lobby of the
// current session, and its UnlockLobby/LockLobby methods.
//
// Members are resolved by name from the game's Assembly-CSharp; if the game build
// lacks one, callers simply skip the relevant step (a warning names what is missing).
internal static class GameSteamLobby
{
    private const string TypeName = "SteamLobbyManager";

    /// <summary>
    /// Resolution is attempted once per process, whether it succeeds or not.
    /// </summary>
    private static bool resolved;

    private static FieldInfo instanceField;
    private static FieldInfo currentLobbyField;
    private static MethodInfo unlockLobby;
    private static MethodInfo lockLobby;

    // The game's singleton, or null if this game build does not ship the manager.
    internal static object Instance
    {
        get
        {
            Resolve();
            if (instanceField == null) return null;
            var manager = instanceField.GetValue(null);
            // Unity overloads == so that a destroyed object equals null while the reference is
            // still set, so a destroyed manager reads as absent.
            return manager is UnityEngine.Object unityObject && unityObject == null
                ? null
                : manager;
        }
    }

    // The Steam lobby the game created for the current session (default when none).
    internal static Lobby CurrentLobby(object manager)
    {
        Resolve();
        // Callers must check lobby.Id.IsValid, since the default Lobby comes back both when the
        // field is missing and when no lobby is set.
        return currentLobbyField?.GetValue(manager) is Lobby lobby ? lobby : default;
    }

    // Calls the game's UnlockLobby(open) on the given manager.
    internal static void UnlockLobby(object manager, bool open)
    {
        Resolve();
        // Does nothing when UnlockLobby(bool) was not found.
        unlockLobby?.Invoke(manager, new object[] { open });
    }

    // Calls SteamLobbyManager.LockLobby on the game's singleton; does nothing when
    // there is no manager.
    internal static void LockLobby()
    {
        var manager = Instance;
        if (manager != null) lockLobby?.Invoke(manager, null);
    }

    // Hands ownership of the current session lobby to another member and returns
    // whether it did (false: no manager, Steam not running, no current lobby, or this
    // client does not own it).
    internal static bool SetOwner(ulong steamId)
    {
        var manager = Instance;
        if (manager == null || !Steamworks.SteamClient.IsValid) return false;
        var lobby = CurrentLobby(manager);
        if (!lobby.Id.IsValid) return false;
        // Only the current owner may hand the lobby on, so a non-owner returns false before
        // assigning.
        if (!lobby.IsOwnedBy(Steamworks.SteamClient.SteamId)) return false;
        // Assigning Owner asks Steam to transfer lobby ownership to this member.
        lobby.Owner = new Steamworks.Friend((Steamworks.SteamId)steamId);
        return true;
    }

    private static void Resolve()
    {
        if (resolved) return;
        // Set before the reflection work, so a throw below leaves the members null and is neither
        // retried nor warned about again.
        resolved = true;

        try
        {
            var type = AccessTools.TypeByName(TypeName);
            if (type == null)
            {
                Plugin.Logger.LogWarning($"{TypeName} not found - Steam lobby controls (who can join, start lock) unavailable");
                return;
            }

            instanceField = type.GetField("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            currentLobbyField = type.GetField("currentLobby", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // A field of any other type counts as missing, so CurrentLobby never unboxes a
            // mismatched value.
            if (currentLobbyField != null && currentLobbyField.FieldType != typeof(Lobby)) currentLobbyField = null;
            // Only the exact signatures UnlockLobby(bool) and parameterless LockLobby match;
            // overloads with other parameters are ignored.
            unlockLobby = type.GetMethod("UnlockLobby", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(bool) }, null);
            lockLobby = type.GetMethod("LockLobby", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);

            var missing = "";
            if (instanceField == null) missing += " instance";
            if (currentLobbyField == null) missing += " currentLobby";
            if (unlockLobby == null) missing += " UnlockLobby";
            if (lockLobby == null) missing += " LockLobby";

            if (missing.Length > 0)
                Plugin.Logger.LogWarning($"{TypeName} members not found:{missing} - those Steam lobby controls are skipped");
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning($"Resolving {TypeName} failed ({ex.GetType().Name}: {ex.Message}) - Steam lobby controls unavailable");
        }
    }
}
