/*
 * Resolves a Steam id to a name by trying three sources in turn: the map from InRoom, then the
 * latest name recorded in history, then the Steam persona name. When Steam does not know a persona
 * yet, RequestSteamName asks for it once and records the id in pending. SteamNameWatcher later
 * calls Answers to learn that a requested name has come in. Every access to pending takes its
 * lock, and requested and steamFailureLogged are only ever set, never reset.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using SharePermissions.Core;
using SharePermissions.Players;
using Steamworks;
using SteamUtils = SharePermissions.Players.SteamUtils;

namespace SharePermissions.UI;

/// <summary>
///   Display names for Steam ids: the live nickname when the player is in the room, otherwise the
///   last name seen for them, otherwise their Steam persona name.
/// </summary>
internal static class KnownNames
{
    /// <summary>
    /// Ids that have been asked for once. An id is added before the Steam client check, so an id
    /// first requested while Steam is unavailable is not asked for again.
    /// </summary>
    private static readonly HashSet<ulong> requested = new HashSet<ulong>();
    /// <summary>
    /// Ids with a request in flight. An id leaves either when SteamName reads a real name for it or
    /// when Answers consumes it.
    /// </summary>
    private static readonly HashSet<ulong> pending = new HashSet<ulong>();
    private static bool steamFailureLogged;

    /// <summary>
    /// When two players resolve to the same Steam id, the first in PlayerList wins. Players with no
    /// resolvable id are skipped, and a null PlayerList gives an empty map.
    /// </summary>
    internal static Dictionary<string, Photon.Realtime.Player> InRoom()
    {
        var room = new Dictionary<string, Photon.Realtime.Player>(StringComparer.Ordinal);
        Photon.Realtime.Player[] players = PhotonNetwork.PlayerList;
        if (players == null)
        {
            return room;
        }

        foreach (Photon.Realtime.Player player in players)
        {
            if (player == null)
            {
                continue;
            }

            string steamId = PlayerRegistry.Instance.Resolve(player.ActorNumber);
            if (!string.IsNullOrEmpty(steamId) && !room.ContainsKey(steamId))
            {
                room[steamId] = player;
            }
        }
        return room;
    }

    /// <summary>
    /// The fallback chain ends in the raw id, so this never returns null for an id that is not
    /// null.
    /// </summary>
    internal static string Display(string steamId, Dictionary<string, Photon.Realtime.Player> room)
    {
        if (room.TryGetValue(steamId, out var player))
        {
            return LiveName(player);
        }

        return Offline(steamId) ?? steamId;
    }

    /// <summary>
    /// A nickname that sanitises to nothing falls back to "Unknown_" plus the actor number, for
    /// example "Unknown_5". Players outside the room end in "Unknown" rather than their id.
    /// </summary>
    internal static string AuditName(string steamId, Dictionary<string, Photon.Realtime.Player> room)
    {
        if (room.TryGetValue(steamId, out var player))
        {
            return MenuUiHelpers.SanitizePlayerName(player.NickName, string.Format("Unknown_{0}", player.ActorNumber));
        }

        return Offline(steamId) ?? "Unknown";
    }

    private static string LiveName(Photon.Realtime.Player player)
    {
        return MenuUiHelpers.ShownPlayerName(player.NickName, player.ActorNumber);
    }

    internal static string Offline(string steamId)
    {
        return Usable(HistoryIndex.LatestNameOf(steamId)) ?? SteamName(steamId);
    }

    /// <summary>
    /// Rejects null or empty text, text with no visible glyph once rich text is stripped, and text
    /// whose sanitised form is empty.
    /// </summary>
    private static string Usable(string raw)
    {
        if (string.IsNullOrEmpty(raw) || !MenuUiHelpers.HasVisibleGlyph(MenuUiHelpers.StripRichText(raw)))
        {
            return null;
        }

        string clean = MenuUiHelpers.SanitizePlayerName(raw, "");
        return clean.Length > 0 ? clean : null;
    }

    /// <summary>
    /// An empty name or "[unknown]" counts as not known yet. Reading a real name also drops the id
    /// from pending, so Answers will not report it later.
    /// </summary>
    private static string SteamName(string steamId)
    {
        if (!SteamUtils.TryParseValidSteamId(steamId, out SteamId id))
        {
            return null;
        }

        try
        {
            if (!SteamClient.IsValid)
            {
                return null;
            }

            string name = new Friend(id).Name;
            if (string.IsNullOrEmpty(name) || name == "[unknown]")
            {
                return null;
            }

            lock (pending)
            {
                pending.Remove(id.Value);
            }
            return Usable(name);
        }
        catch (Exception ex)
        {
            LogSteamFailure(ex);
            return null;
        }
    }

    /// <summary>
    ///   Asks Steam for a persona name once per id; the answer arrives later through SteamNameWatcher.
    /// </summary>
    internal static void RequestSteamName(string steamId)
    {
        if (!SteamUtils.TryParseValidSteamId(steamId, out SteamId id))
        {
            return;
        }

        // HashSet.Add returns false for an id already present, which limits each id to one
        // request.
        if (!requested.Add(id.Value))
        {
            return;
        }

        try
        {
            if (!SteamClient.IsValid)
            {
                return;
            }

            // In Steamworks, true means the data is not yet local and will arrive through a
            // persona-state callback. Only then is the id worth waiting for.
            if (SteamFriends.RequestUserInformation(id, true))
            {
                lock (pending)
                {
                    pending.Add(id.Value);
                }
            }
        }
        catch (Exception ex)
        {
            LogSteamFailure(ex);
        }
    }

    /// <summary>True when the id was waiting for a name, and it no longer is.</summary>
    internal static bool Answers(ulong id)
    {
        // Remove returns true only the first time, so repeated callbacks for one id report an
        // answer once.
        lock (pending)
        {
            return pending.Remove(id);
        }
    }

    private static void LogSteamFailure(Exception ex)
    {
        if (steamFailureLogged)
        {
            return;
        }

        steamFailureLogged = true;
        Plugin.Logger.LogWarning("Steam persona name lookup failed (logged once): " + ex.Message);
    }
}
