using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;
using Steamworks;
using Steamworks.Data;
using UnityEngine;

namespace SharePermissions.Net;

/// Who can join the lobby (host only). The lobby join policy setting
/// moves the room's and the Steam lobby's switches: Everyone leaves the game's settings
/// alone; Only people you have invited makes the Steam lobby private; People you have
/// invited or befriended makes it friends-only; Nobody closes the room and the Steam
/// lobby to new players. Under a restricting policy each arrival is checked against the
/// Steam lobby's members and refused (kicked) when it is not one of them.
internal static class LobbyAccess
{
    private const float TickSeconds = 1f;
    /// <summary>
    /// Steam lobby flags are rewritten every 5 s while open, so a change made elsewhere is undone
    /// within that time.
    /// </summary>
    private const float SteamReassertSeconds = 5f;

    /// How long a new player may stay without a readable identity before being left to
    /// the game's own rules.
    private const float AdmissionWaitSeconds = 60f;

    private static float nextTick;
    private static float nextSteamAssert;
    /// <summary>
    /// Null until the first Apply in a room, so the first run always counts as a policy change.
    /// </summary>
    private static JoinPolicy? applied;

    /// The room's open flag as last observed; a false-to-true change marks a freshly
    /// opened lobby.
    private static bool lastOpen;

    private static bool warnedUnverified;

    /// New players waiting for a readable identity, by the time they arrived. A player
    /// that stays without an identity is left alone after the wait; only an identity
    /// that fails the membership check is refused.
    private static readonly Dictionary<int, float> pending = new();

    /// Players admitted through the membership check.
    private static readonly HashSet<int> admitted = new();

    /// True while a run is starting: the room's switches are not reopened by the policy
    /// until the lobby opens again.
    private static bool runStarting;

    /// <summary>
    /// Stays set until the room's open flag next rises, so the policy does not reopen a room the
    /// game closed for the run.
    /// </summary>
    internal static void NoteRunStarting() => runStarting = true;

    /// The number of arrivals waiting for admission, for the debug page.
    internal static int PendingCount => pending.Count;

    /// Whether the Steam membership admission check is unsound right now: the room does
    /// not publish user ids, so the check reads the id a joiner announced for itself,
    /// which a modified client could fake. Painted on the host's admission setting.
    internal static bool AdmissionUnverified
        => PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient
            && ModConfig.WhoCanJoin.Value != JoinPolicy.Everyone
            && PhotonNetwork.CurrentRoom is { PublishUserId: false };

    internal static void Reset()
    {
        applied = null;
        nextSteamAssert = 0f;
        lastOpen = false;
        warnedUnverified = false;
        runStarting = false;
        pending.Clear();
        admitted.Clear();
    }

    internal static void Forget(int actor)
    {
        pending.Remove(actor);
        admitted.Remove(actor);
    }

    internal static string Describe(JoinPolicy policy) => policy switch
    {
        JoinPolicy.FriendsOnly => "friends and invites only",
        JoinPolicy.InvitesOnly => "invites only",
        JoinPolicy.Nobody => "closed to new players",
        _ => "everyone (the game's own setting)",
    };

    /// Re-express the policy on the room and the current Steam lobby. Cheap to run every
    /// tick: the Steam switches are written when the policy changes, when the lobby was
    /// freshly opened, or every few seconds while the policy needs them.
    internal static void Apply()
    {
        try
        {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
                return;
            // Lobby only; during a level the switches are left alone.
            if (!SemiFunc.RunIsLobbyMenu())
                return;
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null)
                return;

            JoinPolicy policy = ModConfig.WhoCanJoin.Value;
            // A null applied makes this true on the first Apply.
            bool policyChanged = applied != policy;
            float now = Time.realtimeSinceStartup;

            // A false-to-true edge of the room's open flag means a fresh lobby.
            bool wasOpen = lastOpen;
            bool isOpen = room.IsOpen;
            lastOpen = isOpen;
            bool newLobby = isOpen && !wasOpen;
            if (newLobby)
                runStarting = false;

            // Never writes Steam flags while the room is closed.
            bool assertSteam = isOpen && (policyChanged || newLobby || (now >= nextSteamAssert));
            if (assertSteam)
                nextSteamAssert = now + SteamReassertSeconds;

            switch (policy)
            {
                case JoinPolicy.Everyone:
                    // Restore the game's own flags after a different policy changed them.
                    if (policyChanged && applied.HasValue && !runStarting
                        && (isOpen || applied.Value == JoinPolicy.Nobody))
                    {
                        // Private game lobbies stay out of matchmaking when restored.
                        bool visible = GameManager.instance == null
                            || GameManager.instance.lobbyType != LobbyType.Private;
                        room.IsOpen = true;
                        room.IsVisible = visible;
                        if (TryOwnedSteamLobby(out object steam, out _))
                        {
                            // Through the game's own switches.
                            GameSteamLobby.UnlockLobby(steam, visible);
                        }
                    }
                    break;

                case JoinPolicy.FriendsOnly:
                case JoinPolicy.InvitesOnly:
                    // Coming from Nobody: reopen the room.
                    if (policyChanged && applied == JoinPolicy.Nobody && !runStarting)
                    {
                        room.IsOpen = true;
                        isOpen = true;
                        assertSteam = true;
                    }
                    // The room stays open but leaves matchmaking.
                    if (isOpen && room.IsVisible)
                        room.IsVisible = false;

                    // The Steam lobby's switches for the matchmaking scope.
                    if (assertSteam && TryOwnedSteamLobby(out _, out Lobby steamLobby))
                    {
                        if (policy == JoinPolicy.FriendsOnly)
                            steamLobby.SetFriendsOnly();
                        else
                            steamLobby.SetPrivate();
                        // Joinable is set back after Nobody may have turned it off.
                        steamLobby.SetJoinable(true);
                    }
                    break;

                case JoinPolicy.Nobody:
                    if (room.IsOpen)
                        room.IsOpen = false;
                    if (room.IsVisible)
                        room.IsVisible = false;
                    // Unlike the other policies this is not re-asserted every few seconds; it is
                    // written on a change or a fresh lobby.
                    if ((policyChanged || newLobby)
                        && TryOwnedSteamLobby(out _, out Lobby lobby))
                    {
                        lobby.SetJoinable(false);
                    }
                    break;
            }

            // Recorded last, so an exception above leaves the change to be retried on the next
            // Apply.
            if (policyChanged)
            {
                applied = policy;
                Plugin.Logger.LogInfo($"Who can join: {Describe(policy)}");
            }
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogWarning($"Applying who can join failed ({e.GetType().Name}: {e.Message})");
        }
    }

    /// The game's own lobby handle when one exists and this client owns it.
    private static bool TryOwnedSteamLobby(out object steam, out Lobby lobby)
    {
        steam = null;
        lobby = default;
        object sl = GameSteamLobby.Instance;
        if (sl == null || !SteamClient.IsValid)
            return false;
        lobby = GameSteamLobby.CurrentLobby(sl);
        // A lobby owned by someone else, or no lobby yet, cannot be written or used for the
        // membership check.
        if (!lobby.Id.IsValid || !lobby.IsOwnedBy(SteamClient.SteamId))
            return false;
        steam = sl;
        return true;
    }

    /// A player entered the room: hold the arrival for admission.
    internal static void OnPlayerEntered(Player player)
    {
        if (player == null || player.IsLocal || !PhotonNetwork.IsMasterClient)
            return;
        // Under Everyone arrivals are never held; a later switch to a restrictive policy does not
        // check players already in.
        if (ModConfig.WhoCanJoin.Value == JoinPolicy.Everyone)
            return;
        float now = Time.realtimeSinceStartup;
        pending[player.ActorNumber] = now;
        TryAdmit(player.ActorNumber, now);
    }

    /// Steady re-assert of the policy, and admission when an arrival's identity has shown
    /// up since it arrived.
    internal static void Tick()
    {
        float now = Time.realtimeSinceStartup;
        if (now < nextTick)
            return;
        nextTick = now + TickSeconds;

        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
        {
            // Not the host: nothing to admit.
            if (pending.Count > 0 || admitted.Count > 0)
            {
                pending.Clear();
                admitted.Clear();
            }
            return;
        }

        Apply();

        if (pending.Count == 0)
            return;
        // Iterates a copy because TryAdmit removes entries.
        foreach (int actor in new List<int>(pending.Keys))
            TryAdmit(actor, now);
    }

    private static void TryAdmit(int actor, float now)
    {
        Room room = PhotonNetwork.CurrentRoom;
        Player player = room?.GetPlayer(actor);
        if (player == null)
        {
            pending.Remove(actor);
            return;
        }
        JoinPolicy policy = ModConfig.WhoCanJoin.Value;
        if (policy == JoinPolicy.Everyone)
        {
            pending.Remove(actor);
            return;
        }
        // Nobody refuses anyone who still got in, with no identity check.
        if (policy == JoinPolicy.Nobody)
        {
            pending.Remove(actor);
            Refuse(player, Describe(policy));
            return;
        }

        // With the room publishing user ids, UserId carries the joiner's Steam id from
        // Photon's login. A room without user ids falls back to the id the joiner
        // announced for itself, which a modified client can fake; that is warned once.
        string id;
        if (room.PublishUserId)
        {
            id = player.UserId;
        }
        else
        {
            id = PlayerRegistry.Instance.Resolve(actor);
            if (!warnedUnverified)
            {
                warnedUnverified = true;
                Plugin.Logger.LogWarning("Who can join: this room does not publish the Steam ids Photon's login reported (Publish Steam IDs was off when it was created), so the Steam lobby membership check reads the id each joiner announces for itself, which a modified client can fake. Switch Publish Steam IDs on; it applies to the next lobby you host.");
            }
        }
        // Zero or unparseable IDs keep the player pending until the identity shows up or the wait
        // runs out.
        if (!SteamIdText.TryParse(id, out ulong steamId) || steamId == 0)
        {
            if (pending.TryGetValue(actor, out float since) && now - since > AdmissionWaitSeconds)
            {
                pending.Remove(actor);
                Plugin.Logger.LogInfo($"Who can join: actor {actor} has shown no identity for {AdmissionWaitSeconds:0} s - left to the loading/ghost rules");
            }
            return;
        }
        // Removed before the check, so each arrival is judged once; a refusal is not retried.
        pending.Remove(actor);
        if (InOwnSteamLobby(steamId))
        {
            admitted.Add(actor);
            return;
        }
        Refuse(player, Describe(policy));
    }

    /// Membership check against the Steam lobby this client owns. Without an owned lobby,
    /// or when the check fails, the player is admitted.
    private static bool InOwnSteamLobby(ulong steamId)
    {
        try
        {
            if (!TryOwnedSteamLobby(out _, out Lobby lobby))
                return true;
            foreach (Friend member in lobby.Members)
            {
                if (member.Id == steamId)
                    return true;
            }
            return false;
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogWarning($"Steam lobby member check failed ({e.GetType().Name}: {e.Message}) - admitting");
            return true;
        }
    }

    private static void Refuse(Player player, string why)
    {
        int actor = player.ActorNumber;
        string who = MenuUiHelpers.SanitizePlayerName(player.NickName, "Unknown");
        string steamId = PlayerRegistry.Instance.TryGetSteamId(actor) ?? player.UserId;
        Plugin.Logger.LogWarning($"Join refused: {who} (actor {actor}{(string.IsNullOrEmpty(steamId) ? "" : ", Steam ID " + steamId)}) - the lobby is {why}");
        AuditEvents.JoinRefused(player.NickName, actor, steamId, why);
        // The arrival is told why it was removed before the kick, while it is still in the room.
        GameActions.TellRemoved(actor, false, false, true, "");
        GameActions.KickByActorNumber(actor, false);
    }
}
