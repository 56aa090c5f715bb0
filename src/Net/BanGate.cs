using System.Collections.Generic;
using Photon.Pun;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;
using UnityEngine;

namespace SharePermissions.Net;

/// <summary>
/// Refuses to let a banned player stay: after anyone joins the session, the host compares
/// that player's identity against the ban list and removes them if it is there.
///
/// Two identities are compared:
/// <list type="number">
/// <item>The Steam login - the player's UserId, only when the room publishes user ids.</item>
/// <item>The Steam-64 id the player's avatar announces (SemiFunc.PlayerGetSteamID).</item>
/// </list>
///
/// Removal uses GameActions.KickByActorNumber with a ban. A player still unresolved after
/// the give-up window is no longer checked.
/// </summary>
internal static class BanGate
{
    /// <summary>How often due checks run - once a second, no matter the frame rate.</summary>
    private const float TickSeconds = 1f;

    /// <summary>A player still unresolved this long after joining is stopped being checked.</summary>
    private const float GiveUpSeconds = 60f;

    private static float nextTick;

    /// <summary>The ban list changed (Bans.Changed) - requeue everyone still being checked.</summary>
    private static bool requeueAll;

    /// <summary>One log line per session that the ban list could not be read.</summary>
    private static bool unreadableLogged;

    private static bool subscribed;

    /// <summary>Last tick's view of masterness - becoming host again requeues every check.</summary>
    private static bool wasMaster;

    private sealed class Pending
    {
        internal float Since;
        internal bool VerifiedChecked;
        internal bool AnnouncedChecked;
    }

    private static readonly Dictionary<int, Pending> pending = new();

    /// <summary>Actors already refused this session. Forgotten when they leave (Forget).</summary>
    private static readonly HashSet<int> refused = new();

    /// <summary>Drops everything still due when leaving a room: the checks concern this
    /// session's players, and their actor numbers mean something else in the next room.</summary>
    internal static void Reset()
    {
        pending.Clear();
        refused.Clear();
        requeueAll = false;
    }

    /// <summary>Called when a room member leaves - forgets their refusal and their pending check.</summary>
    internal static void Forget(int actor)
    {
        pending.Remove(actor);
        refused.Remove(actor);
    }

    internal static void OnPlayerEntered(Photon.Realtime.Player player)
    {
        EnsureSubscribed();
        if (player == null || player.IsLocal || !PhotonNetwork.IsMasterClient) return;

        float now = Time.realtimeSinceStartup;
        // A rejoin replaces any older entry, restarting the give-up clock.
        pending[player.ActorNumber] = new Pending { Since = now };
        Check(player.ActorNumber, now);
    }

    internal static void Tick()
    {
        EnsureSubscribed();

        float now = Time.realtimeSinceStartup;
        if (now < nextTick) return;
        nextTick = now + TickSeconds;

        // Off-host the queue is emptied and wasMaster cleared, so regaining host requeues everyone
        // through the branch below.
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
        {
            if (pending.Count > 0) pending.Clear();
            requeueAll = false;
            wasMaster = false;
            return;
        }

        // Back as host - the checks that were in force are the ones to redo.
        if (!wasMaster)
        {
            wasMaster = true;
            requeueAll = true;
        }

        if (requeueAll)
        {
            requeueAll = false;
            // Only the players not already refused.
            foreach (Photon.Realtime.Player player in PhotonNetwork.PlayerListOthers)
            {
                if (player != null && !refused.Contains(player.ActorNumber))
                    pending[player.ActorNumber] = new Pending { Since = now };
            }
        }

        if (pending.Count == 0) return;

        // The keys are copied because Check removes entries while iterating.
        foreach (int actor in new List<int>(pending.Keys))
            Check(actor, now);
    }

    private static void EnsureSubscribed()
    {
        if (subscribed) return;
        subscribed = true;
        // The handler only sets a flag; the requeue itself runs on the next host tick.
        Bans.Changed += () => requeueAll = true;
    }

    private static void Check(int actor, float now)
    {
        if (!pending.TryGetValue(actor, out Pending state)) return;

        var room = PhotonNetwork.CurrentRoom;
        var player = room?.GetPlayer(actor);
        // The host and local player are never checked; a departed actor is dropped instead of
        // retried.
        if (room == null || player == null || player.IsLocal || player.IsMasterClient)
        { pending.Remove(actor); return; }

        // Whether a lookup in this check found no ban list it could read.
        bool listUnreadable = false;

        if (!state.VerifiedChecked)
        {
            // Without published user ids the Steam-login check is marked done at once, leaving
            // only the announced id to decide.
            if (!room.PublishUserId)
            {
                // The room carries no user ids - there is no Steam login to check.
                state.VerifiedChecked = true;
            }
            else if (SteamIdText.TryParse(player.UserId, out ulong verified) && verified != 0)
            {
                // The flag stays false while no list can answer, so the same id is asked again on
                // the next tick.
                state.VerifiedChecked = Ask(verified, out bool banned, ref listUnreadable);
                if (banned)
                {
                    Refuse(player, verified.ToString(), verified: true);
                    return;
                }
            }
        }

        if (!state.AnnouncedChecked)
        {
            PlayerAvatar avatar = PlayerRegistry.Instance.AvatarForActor(actor);
            // The avatar may not exist yet just after joining; a null id just leaves this check
            // open for later ticks.
            string announced = avatar != null ? SemiFunc.PlayerGetSteamID(avatar) : null;
            if (SteamIdText.TryParse(announced, out ulong declared) && declared != 0)
            {
                state.AnnouncedChecked = Ask(declared, out bool banned, ref listUnreadable);
                if (banned)
                {
                    Refuse(player, declared.ToString(), verified: false);
                    return;
                }
            }
        }

        // Both checks completed without a match.
        if (state.VerifiedChecked && state.AnnouncedChecked)
        {
            pending.Remove(actor);
            return;
        }

        // Give-up is only reached while a check is still unsettled; the warning is logged only if
        // this last attempt found no readable list.
        if (now - state.Since > GiveUpSeconds)
        {
            pending.Remove(actor);
            if (listUnreadable)
                Plugin.Logger.LogWarning($"Ban list: actor {actor} could not be checked - no ban list could be read");
        }
    }

    /// <summary>Looks the id up on the ban list. Returns whether the check is settled;
    /// <paramref name="banned"/> tells whether the id is banned, and
    /// <paramref name="couldNotTell"/> is set when no ban list gave an answer.</summary>
    private static bool Ask(ulong steamId, out bool banned, ref bool couldNotTell)
    {
        banned = Bans.IsBanned(steamId, out bool answered);
        // A miss on a readable own list is a settled "not banned".
        if (!answered && Bans.OwnListReadable) return true;

        // Here some other list answered while the own file can't be read, so the answer counts but
        // the gap is logged once.
        if (answered && !Bans.OwnListReadable && !unreadableLogged)
        {
            // Said once per session.
            unreadableLogged = true;
            Plugin.Logger.LogWarning(
                "Ban list: SharePermissions.Bans.dat is unreadable - joiners are checked against BanEnforcer only until it can be read");
        }
        // Both warnings share one flag, so only the first of them is ever logged in a session.
        if (!answered)
        {
            couldNotTell = true;
            if (!unreadableLogged)
            {
                unreadableLogged = true;
                Plugin.Logger.LogWarning(
                    "Ban list: no ban list can be read - joiners are not checked until one can");
            }
        }
        return answered;
    }

    /// <summary>Logs and records the first refusal of an actor, then tells and removes them.</summary>
    private static void Refuse(Photon.Realtime.Player player, string steamId, bool verified)
    {
        int actor = player.ActorNumber;
        pending.Remove(actor);
        // Logging and audit happen only on the first refusal; the tell and kick are repeated on
        // every call.
        if (refused.Add(actor))
        {
            string name = MenuUiHelpers.SanitizePlayerName(player.NickName, "Unknown");
            Plugin.Logger.LogWarning(
                $"Banned player refused: {name} (actor {actor}, Steam ID {steamId}, {(verified ? "Steam login" : "announced id")}) - on the ban list");
            AuditEvents.BannedJoinRefused(player.NickName, actor, steamId, verified);
        }
        GameActions.TellRemoved(actor, room: true, ban: true, listed: true);
        GameActions.KickByActorNumber(actor, ban: true);
    }
}
