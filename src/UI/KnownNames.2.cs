/*
 * Chooses a display name for a player identified by Steam id. It prefers the live room nickname,
 * then the latest name in the history index, then the Steam persona name, and finally the raw id.
 * RequestSteamName asks Steam for names it does not have yet and marks them pending.
 * SteamNameWatcher hears persona updates, checks them against that pending set through Answers and
 * raises OnNames on the next frame so callers can redraw. The pending set is shared with Steam's
 * callback, so every access to it is locked.
 */
using System;
using System.Collections.Generic;
using SharePermissions.Core;
using SharePermissions.Players;
using Steamworks;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SharePermissions.UI;

internal sealed class SteamNameWatcher : MonoBehaviour
{
    internal Action OnNames;

    /// <summary>
    /// Volatile because Handle may set it from Steam's callback thread while Update reads it on the
    /// main thread.
    /// </summary>
    volatile bool arrived;

    void OnEnable()
    {
        // If the Steam library is not available, the subscription fails and is only logged, so the
        // watcher never fires.
        try { SteamFriends.OnPersonaStateChange += Handle; }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning("Steam persona watch unavailable: " + ex.Message);
        }
    }

    void OnDisable()
    {
        try { SteamFriends.OnPersonaStateChange -= Handle; }
        catch { }
    }

    void Handle(Friend friend)
    {
        // Only ids still pending raise the flag, and Answers removes them, so each requested name
        // wakes callers at most once.
        if (KnownNames.Answers(friend.Id.Value)) arrived = true;
    }

    void Update()
    {
        // Updates arriving in the same frame are merged into one OnNames call on the main thread.
        if (!arrived) return;
        arrived = false;
        OnNames?.Invoke();
    }
}

internal static class KnownNames
{
    static readonly HashSet<ulong> requested = new();
    static readonly HashSet<ulong> pending = new();
    static bool steamFailureLogged;

    /// <summary>
    /// Maps each resolvable Steam id to its Photon player. Null players and players with no id are
    /// skipped, and when two players share an id the first one in the list is kept.
    /// </summary>
    internal static Dictionary<string, Photon.Realtime.Player> InRoom()
    {
        var map = new Dictionary<string, Photon.Realtime.Player>(StringComparer.Ordinal);
        Photon.Realtime.Player[] list = Photon.Pun.PhotonNetwork.PlayerList;
        if (list == null) return map;
        foreach (var player in list)
        {
            if (player == null) continue;
            string id = PlayerRegistry.Instance.Resolve(player.ActorNumber);
            if (!string.IsNullOrEmpty(id) && !map.ContainsKey(id))
                map[id] = player;
        }
        return map;
    }

    internal static string Display(string steamId, Dictionary<string, Photon.Realtime.Player> room)
    {
        if (room.TryGetValue(steamId, out var player)) return LiveName(player);
        return Offline(steamId) ?? steamId;
    }

    /// <summary>
    /// Unlike Display, the fallback here is not localized, and an unknown offline player becomes
    /// "Unknown" rather than their raw id.
    /// </summary>
    internal static string AuditName(string steamId, Dictionary<string, Photon.Realtime.Player> room)
    {
        if (room.TryGetValue(steamId, out var player))
            return MenuUiHelpers.SanitizePlayerName(player.NickName,
                string.Format("Unknown_{0}", player.ActorNumber));
        return Offline(steamId) ?? "Unknown";
    }

    static string LiveName(Photon.Realtime.Player player)
    {
        string fallback = Loc.T("Player_{0}", player.ActorNumber);
        // A nickname with no visible character once rich-text tags are removed falls back to
        // "Player_N".
        if (!MenuUiHelpers.HasVisibleGlyph(MenuUiHelpers.StripRichText(player.NickName)))
            return fallback;
        return MenuUiHelpers.SanitizePlayerName(player.NickName, fallback);
    }

    internal static string Offline(string steamId)
        => Usable(HistoryIndex.LatestNameOf(steamId)) ?? SteamName(steamId);

    /// <summary>
    /// Returns null for empty text, for text with only invisible characters and for text that
    /// sanitizing leaves empty, so the caller moves on to the next source.
    /// </summary>
    static string Usable(string raw)
    {
        if (string.IsNullOrEmpty(raw) ||
            !MenuUiHelpers.HasVisibleGlyph(MenuUiHelpers.StripRichText(raw)))
            return null;
        string clean = MenuUiHelpers.SanitizePlayerName(raw, "");
        return clean.Length > 0 ? clean : null;
    }

    static string SteamName(string steamId)
    {
        if (!SharePermissions.Players.SteamUtils.TryParseValidSteamId(steamId, out var id)) return null;
        try
        {
            if (!SteamClient.IsValid) return null;
            string name = new Friend(id).Name;
            // An empty name or the "[unknown]" placeholder counts as not available yet, and the id
            // stays pending.
            if (string.IsNullOrEmpty(name) || name == "[unknown]") return null;
            // The name can already be read, so the id is dropped from pending and a later persona
            // update does not raise OnNames again.
            lock (pending) pending.Remove(id.Value);
            return Usable(name);
        }
        catch (Exception ex)
        {
            LogSteamFailure(ex);
            return null;
        }
    }

    internal static void RequestSteamName(string steamId)
    {
        if (!SharePermissions.Players.SteamUtils.TryParseValidSteamId(steamId, out var id)) return;
        // Each id is requested at most once per session. It is recorded before the Steam client
        // check, so a call made while Steam is not running still counts as requested.
        if (!requested.Add(id.Value)) return;
        try
        {
            if (!SteamClient.IsValid) return;
            // The id is only marked pending when Steam says a fetch was started. A name that is
            // already cached can simply be read.
            if (SteamFriends.RequestUserInformation(id, nameOnly: true))
                lock (pending) pending.Add(id.Value);
        }
        catch (Exception ex) { LogSteamFailure(ex); }
    }

    internal static bool Answers(ulong id)
    {
        lock (pending) return pending.Remove(id);
    }

    /// <summary>
    /// Only the first Steam failure is logged, so repeated lookups do not flood the log.
    /// </summary>
    static void LogSteamFailure(Exception ex)
    {
        if (steamFailureLogged) return;
        steamFailureLogged = true;
        Plugin.Logger.LogWarning("Steam persona name lookup failed (logged once): " + ex.Message);
    }
}
