using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;
using UnityEngine;

namespace SharePermissions.Net;

/// Guards against a modified client seizing the lobby host role. The
/// master client is tracked while the real host is in the room; another player setting
/// the room's master key, or a master switch while the real host is still present, is a
/// takeover:
///   - when this client is the real host it takes the role back and bans the taker;
///   - otherwise it reports the attempt, stays in the lobby and lets the real host ban.
internal static class HostHijackGuard
{
    private const float TickSeconds = 1f;
    private const float ReclaimRetrySeconds = 1f;

    private static float nextTick;
    /// <summary>
    /// Stays at the replaced holder while hijacked, because Tick only refreshes it when no takeover
    /// is active.
    /// </summary>
    private static int trustedHost; // the master client actor last seen while the real host is in the room
    private static bool hijacked;
    private static float reclaimAt;

    /// Right after this client joined, a master key change from another player is taken
    /// as join bookkeeping, not a hijack: inside this window the new holder is adopted
    /// quietly when the switch arrives.
    private const float JoinGraceSeconds = 3f;

    /// <summary>
    /// Negative means this client has not ticked in a room yet; InJoinWindow counts that as inside
    /// the window.
    /// </summary>
    private static float joinedAt = -1f;
    private static int adoptMaster;

    /// Bans to apply on the next tick while this client is the master client.
    private static readonly HashSet<int> pendingBans = new HashSet<int>();

    /// Actors already processed for the current takeover, so sticky property re-syncs and
    /// repeated switches log and ban once per finding.
    private static readonly HashSet<int> recorded = new HashSet<int>();

    private static bool Enabled => ModConfig.BlockHostHijack.Value;

    /// Short status for the debug page.
    internal static string Status
    {
        get
        {
            if (!PhotonNetwork.InRoom)
                return "-";
            return hijacked ? "HIJACKED - real host is actor " + trustedHost
                            : trustedHost > 0 ? "host is actor " + trustedHost : "no host seen yet";
        }
    }

    internal static void Reset()
    {
        trustedHost = 0;
        hijacked = false;
        reclaimAt = 0f;
        joinedAt = -1f;
        adoptMaster = 0;
        pendingBans.Clear();
        recorded.Clear();
    }

    /// Net event sink: watch every room property change for a master client handoff.
    internal static void OnPropertiesChanged(LoadBalancingClient client, ExitGames.Client.Photon.EventData ev)
    {
        if (!Enabled)
            return;
        Room room = client.CurrentRoom;
        if (room == null)
            return;
        int master = room.MasterClientId;
        int sender = ev.Sender;
        // Only a non-master player changing the master key can be a takeover.
        if (sender <= 0 || sender == master)
            return; // the server sends master changes (sender 0); the current master re-syncing is fine

        // While hijacked the replaced host is not the master, so its own property writes would
        // otherwise read as a new attempt.
        if (hijacked && sender == trustedHost)
            return; // the real host's own client re-syncing its properties

        int newMaster;
        if (!IsHostChange(ev, out newMaster))
            return;

        // A master key change seen right after joining is adopted, unless this client is itself
        // the master being replaced.
        if (!hijacked && InJoinWindow && !IsLocal(master))
        {
            // Falls back to the sender when the key's value is not an int.
            adoptMaster = newMaster > 0 ? newMaster : sender;
            return;
        }

        Attempt(sender, master);
    }

    private static bool InJoinWindow => joinedAt < 0f || Time.unscaledTime - joinedAt < JoinGraceSeconds;

    /// True when the event carries a change of the master key (248); an event with a
    /// non-zero target actor (253) is not a room property change.
    private static bool IsHostChange(ExitGames.Client.Photon.EventData ev, out int newMaster)
    {
        newMaster = 0;
        if (ev.Parameters == null)
            return false;
        // Events aimed at a specific actor are skipped even when they carry the key.
        if (ev.Parameters.TryGetValue(253, out object clientId) && clientId is int idValue
            && idValue != 0)
            return false;

        if (!ev.Parameters.TryGetValue(251, out object propsObj)
            || !(propsObj is ExitGames.Client.Photon.Hashtable props)
            || !props.ContainsKey((byte)248))
            return false;
        object hostObj = props[(byte)248];
        if (hostObj is int hostValue)
            newMaster = hostValue;
        return true;
    }

    private static void Attempt(int sender, int master)
    {
        // Only the first finding fixes trustedHost; later attempts must not overwrite the real
        // host with the taker.
        if (!hijacked)
            trustedHost = master; // the holder that was replaced
        hijacked = true;
        Record(sender, "tried to make themselves host");
    }

    /// Net event sink: PUN applied a master switch. Returns whether the game should react
    /// (the lobby send-back); on a hijacked lobby the answer is no while the real host is
    /// present, which keeps this client in the lobby.
    internal static bool OnMasterClientSwitched(Player newMaster)
    {
        if (!Enabled || newMaster == null || !PhotonNetwork.InRoom)
            return true;
        Room room = PhotonNetwork.CurrentRoom;
        if (room == null)
            return true;

        // The holder announced during the join window: adopted, not a hijack.
        if (adoptMaster > 0 && newMaster.ActorNumber == adoptMaster)
        {
            adoptMaster = 0;
            trustedHost = newMaster.ActorNumber;
            Plugin.Logger.LogInfo($"The host role moved to {ModerationActionsName(newMaster)} (actor {newMaster.ActorNumber}) right after this client joined: taken as the host recovering it, staying in the lobby.");
            return false;
        }

        // With no host seen yet there is nothing to compare against, so the switch goes through as
        // normal.
        if (trustedHost <= 0)
            return true;
        if (newMaster.ActorNumber == trustedHost)
            return !hijacked; // the real host is back: let the game re-settle normally

        Player real = room.GetPlayer(trustedHost);
        if (real == null || real.IsInactive)
            return true; // the real host is gone: a genuine host transfer

        if (!hijacked)
        {
            hijacked = true;
            Record(newMaster.ActorNumber, "became host while the real host is still here");
        }
        Plugin.Logger.LogWarning($"The host role moved to {ModerationActionsName(newMaster)} (actor {newMaster.ActorNumber}) while the real host (actor {trustedHost}) is still here: staying in the lobby instead of being sent to the main menu.");
        // Only the real host can ask for the role back; other clients just stay in the lobby.
        if (IsLocal(trustedHost))
            Reclaim();
        return false;
    }

    internal static void Tick()
    {
        float now = Time.unscaledTime;
        if (now < nextTick)
            return;
        nextTick = now + TickSeconds;

        if (!PhotonNetwork.InRoom)
            return;
        Room room = PhotonNetwork.CurrentRoom;
        if (room == null)
            return;

        // Starts the join window on the first in-room tick, not at connect time.
        if (joinedAt < 0f)
            joinedAt = now; // my own connection started its watch

        int master = room.MasterClientId;
        if (!hijacked)
        {
            // Follows ordinary master changes, so a genuine transfer after the old host left is
            // trusted from then on.
            if (master > 0)
                trustedHost = master;
        }
        else if (master == trustedHost)
        {
            hijacked = false;
            Plugin.Logger.LogInfo("The real host has the host role again.");
        }
        else if (room.GetPlayer(trustedHost) == null)
        {
            // The real host left while another client holds the role: leave the lobby
            // the way the game normally would.
            hijacked = false;
            Plugin.Logger.LogWarning("The real host left during the takeover; leaving the lobby as the game normally would.");
            LeaveLobbyAsHost(room, master);
        }
        else if (IsLocal(trustedHost) && now >= reclaimAt)
        {
            // Retries at most once per ReclaimRetrySeconds while another client still holds the
            // role.
            Reclaim(); // another client holds the master client while this client is the real host
        }

        if (pendingBans.Count == 0 || !PhotonNetwork.IsMasterClient)
            return;
        // Iterates a copy because the set is edited inside the loop; bans wait until this client
        // is master so the kick has authority.
        foreach (int actor in new List<int>(pendingBans))
        {
            pendingBans.Remove(actor);
            Player victim = room.GetPlayer(actor);
            if (victim == null || victim.IsLocal)
                continue;
            // Prefers the registry's Steam ID and falls back to Photon's UserId, which may be
            // empty.
            string steamId = PlayerRegistry.Instance.TryGetSteamId(actor) ?? victim.UserId;
            Plugin.Logger.LogWarning($"Banning {ModerationActionsName(victim)} (actor {actor}) for the host takeover.");
            AuditEvents.HostTakeoverBanned(victim.NickName, actor, steamId);
            GameActions.TellRemoved(actor, true, false, true, "");
            GameActions.KickByActorNumber(actor, true);
        }
    }

    private static void Reclaim()
    {
        // Set before the request so a failed SetMasterClient is retried by Tick after the delay
        // rather than every frame.
        reclaimAt = Time.unscaledTime + ReclaimRetrySeconds;
        Room room = PhotonNetwork.CurrentRoom;
        if (room == null)
            return;
        bool ok = room.SetMasterClient(PhotonNetwork.LocalPlayer);
        Plugin.Logger.LogWarning("Taking the host role back" + (ok ? "." : " (request not sent, retrying)."));
    }

    private static void Record(int actor, string what)
    {
        // Each actor is logged, audited and queued once per takeover; Reset clears this.
        if (!recorded.Add(actor))
            return;
        Player forger = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
        string who = ModerationActionsName(forger);
        string steamId = PlayerRegistry.Instance.TryGetSteamId(actor) ?? forger?.UserId;
        Plugin.Logger.LogWarning($"Host takeover: {who} (actor {actor}{(string.IsNullOrEmpty(steamId) ? "" : ", Steam ID " + steamId)}) {what}.");
        if (IsLocal(trustedHost))
        {
            // This client is the host: audit it and ban on the next tick.
            AuditEvents.HostTakeoverBlocked(forger?.NickName, actor, steamId, what);
            pendingBans.Add(actor);
            return;
        }
        string notice = Loc.T("Host takeover blocked - staying in the lobby");
        NotificationCenter.EnqueueDirect(notice, ModStyle.SevBan);
    }

    private static void LeaveLobbyAsHost(Room room, int masterActor)
    {
        try
        {
            NetworkManager manager = NetworkManager.instance;
            Player master = room.GetPlayer(masterActor);
            if (manager != null && master != null)
                manager.OnMasterClientSwitched(master); // the game's lobby leave, run on this client
            else
                manager?.TriggerLeavePhotonRoomForced();
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogWarning($"Leaving after the host left failed ({e.GetType().Name}: {e.Message})");
        }
    }

    private static bool IsLocal(int actor)
        => PhotonNetwork.LocalPlayer != null && PhotonNetwork.LocalPlayer.ActorNumber == actor;

    private static string ModerationActionsName(Player player)
        => MenuUiHelpers.SanitizePlayerName(player?.NickName, "Unknown");
}
