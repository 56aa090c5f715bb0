/*
 * Enforces the host's who-can-join setting from the master client while the lobby menu is up. Tick
 * throttles itself to about once a second, re-runs Apply to hold the Photon room's open and
 * visible flags and the owned Steam lobby's type and joinability against the game's own rewrites,
 * and retries every joiner still in pending. OnPlayerEntered queues each new actor and tries
 * TryAdmit at once. TryAdmit exempts hand-over survivors and the owner, then refuses, waits or
 * admits by Steam lobby membership, and Refuse logs, audits and kicks. Reset clears all state per
 * lobby, Forget per departing actor, and NoteRunStarting blocks any reopening until the room is
 * seen open again.
 */
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Players;
using Steamworks.Data;
using Steamworks;
using UnityEngine;

namespace SharePermissions.Net
{
    /// <summary>
    /// The actual enforcement of "who can join" (see LobbyRules), run by the host's own client.
    /// While the lobby menu is up, the Photon room and the Steam lobby are opened or shut to match
    /// the setting, and every player who arrives is judged on their SteamID: a member of the
    /// host's Steam lobby is let in, anyone else is refused and kicked.
    /// </summary>
    internal static class LobbyAccess
    {
        /// <summary>
        /// Tick does its work at most once per this many seconds of real time, however often it is
        /// called.
        /// </summary>
        private const float TickSeconds = 1f;

        /// <summary>
        /// How often the Steam lobby's settings are reasserted while a setting is in force and the
        /// room is open.
        /// </summary>
        private const float SteamReassertSeconds = 5f;

        /// <summary>
        /// How long a joiner may show no usable identity before a Friends or Invites lobby stops
        /// waiting and leaves them to the game's own rules.
        /// </summary>
        private const float AdmissionWaitSeconds = 60f;

        /// <summary>
        /// Actor number -&gt; Time.realtimeSinceStartup when the actor was queued; TryAdmit
        /// measures AdmissionWaitSeconds from this time, and the entry leaves once the actor is
        /// judged, released or gone.
        /// </summary>
        private static readonly Dictionary<int, float> pending = new Dictionary<int, float>();
        /// <summary>
        /// Actors let in by exemption, ownership or Steam lobby membership; cleared on Reset, on
        /// Forget and when this client stops being master.
        /// </summary>
        private static readonly HashSet<int> admitted = new HashSet<int>();
        /// <summary>
        /// Actors whose exemption has been logged, so the hand-over and owner messages appear once
        /// per actor rather than on every Tick.
        /// </summary>
        private static readonly HashSet<int> exemptLogged = new HashSet<int>();
        private static float nextTick;
        private static float nextSteamAssert;
        /// <summary>
        /// The in-force policy last applied, or null until the first Apply after Reset; comparing
        /// against it tells Apply whether the setting changed and which setting it is coming back
        /// from.
        /// </summary>
        private static JoinPolicy? applied;
        /// <summary>
        /// The room's IsOpen as seen by the previous Apply, kept to spot the closed-to-open edge.
        /// </summary>
        private static bool lastOpen;
        /// <summary>
        /// Set once the unverified-id warning is logged, so it is written once per lobby until
        /// Reset.
        /// </summary>
        private static bool warnedUnverified;

        /// <summary>
        /// Set when the run starts; while it is set, nothing here reopens the room. It is cleared
        /// once the room is seen open again.
        /// </summary>
        private static bool runStarting;

        /// <summary>
        /// Apply clears this hold only on the closed-to-open edge; ReopenAfterHandover checks it
        /// before opening.
        /// </summary>
        internal static void NoteRunStarting() => runStarting = true;

        /// <summary>People in this client's lobby the host has not seen identify themselves yet.</summary>
        internal static int PendingCount => pending.Count;

        /// <summary>
        /// True while who-can-join is in force but this room does not publish the players' user
        /// ids. Every check then judges the id a player announces about itself, so the screen tells
        /// the host rather than letting them assume they are protected.
        /// </summary>
        internal static bool AdmissionUnverified =>
            PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient
            && LobbyRules.WhoCanJoin != JoinPolicy.Everyone
            && PhotonNetwork.CurrentRoom is Room r && !r.PublishUserId;

        /// <summary>Forget everything about the current lobby.</summary>
        internal static void Reset()
        {
            // With applied back to null, the next Apply counts the setting as changed and writes
            // everything; the Everyone branch also needs a prior value, so right after Reset it
            // reopens nothing.
            applied = null;
            nextSteamAssert = 0f;
            lastOpen = false;
            warnedUnverified = false;
            runStarting = false;
            pending.Clear();
            admitted.Clear();
            exemptLogged.Clear();
        }

        /// <summary>A player who left takes their judgement with them.</summary>
        internal static void Forget(int actor)
        {
            pending.Remove(actor);
            admitted.Remove(actor);
            exemptLogged.Remove(actor);
        }

        /// <summary>
        /// The phrase goes into the log and into the refusal reason; Everyone and any other value
        /// fall to the last arm.
        /// </summary>
        internal static string Describe(JoinPolicy policy) => policy switch
        {
            JoinPolicy.FriendsOnly => "friends and invites only",
            JoinPolicy.InvitesOnly => "invites only",
            JoinPolicy.Nobody => "closed to new players",
            _ => "everyone (the game's own setting)"
        };

        /// <summary>
        /// Describe() names the setting the host chose; DescribeInForce names what is live, which
        /// differs for Nobody while the owner may still return.
        /// </summary>
        internal static string DescribeInForce(JoinPolicy policy) =>
            policy == JoinPolicy.Nobody && OwnerMayReturn
                ? "Nobody (the owner may still return)"
                : Describe(policy);

        /// <summary>
        /// The setting that is actually put in force: "Nobody" is relaxed to invites only while the
        /// lobby's owner may still return, so the owner is not shut out of their own lobby.
        /// </summary>
        private static JoinPolicy PolicyInForce(JoinPolicy policy) =>
            policy == JoinPolicy.Nobody && OwnerMayReturn
                ? JoinPolicy.InvitesOnly
                : policy;

        /// <summary>
        /// True while this client stands in for the lobby's owner and the room publishes user ids.
        /// </summary>
        private static bool OwnerMayReturn =>
            LobbyScope.IsStandIn
            && PhotonNetwork.CurrentRoom is Room r && r.PublishUserId;

        /// <summary>
        /// Put the chosen setting on the two things that decide it: PUN's room (who may actually
        /// connect) and Steam's lobby. Applying over the game's values is what makes this win - the
        /// game also rewrites both of them on its own.
        /// </summary>
        internal static void Apply()
        {
            try
            {
                // Only the master client of a room enforces anything; other clients return without
                // touching state.
                if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;

                // In the lobby only. The game locks a lobby once the run starts, and nothing here
                // may second-guess that.
                if (!SemiFunc.RunIsLobbyMenu()) return;

                Room room = PhotonNetwork.CurrentRoom;
                if (room == null) return;

                // The chosen setting is kept as raw for the log line, while the relaxed value
                // decides what is written.
                JoinPolicy raw = LobbyRules.WhoCanJoin;
                JoinPolicy policy = PolicyInForce(raw);

                // Compared with the in-force value, so Nobody turning into InvitesOnly when
                // OwnerMayReturn changes also counts as a change.
                bool policyChanged = applied != policy;
                float now = Time.realtimeSinceStartup;
                // wasOpen must be read before lastOpen is overwritten, or justOpened could never
                // be true.
                bool wasOpen = lastOpen;
                bool open = room.IsOpen;
                lastOpen = open;

                // The room has come back open, so the run-starting hold is over.
                bool justOpened = open && !wasOpen;
                if (justOpened) runStarting = false;

                // The Steam lobby's settings are written while the room is open: when the setting
                // has just changed, when the room has just opened, and every few seconds after that
                // (see SteamReassertSeconds).
                bool assertSteam = open && (policyChanged || justOpened || now >= nextSteamAssert);
                // The next reassert is timed from each write, so an open room has its Steam
                // settings rewritten every five seconds.
                if (assertSteam) nextSteamAssert = now + SteamReassertSeconds;

                switch (policy)
                {
                    case JoinPolicy.Everyone:
                        // Reopens only after a restrictive setting was applied here and no run is
                        // starting, and only if the room is open or was shut by Nobody. Example:
                        // Nobody then Everyone reopens the shut room; FriendsOnly then Everyone
                        // with the room closed by the game leaves it closed.
                        if (policyChanged && applied.HasValue && !runStarting
                            && (open || applied == JoinPolicy.Nobody)) // only reopen something we shut
                        {
                            // Back to the game's own advertising: listed unless the lobby is a
                            // private one.
                            bool visible = GameManager.instance == null
                                || GameManager.instance.lobbyType != GameManager.LobbyTypes.Private;
                            room.IsOpen = true;
                            room.IsVisible = visible;

                            // The Steam lobby is unlocked again the same way.
                            if (TryOwnedSteamLobby(out object manager, out Lobby everyoneLobby))
                                GameSteamLobby.UnlockLobby(manager, visible);
                        }
                        break;

                    case JoinPolicy.FriendsOnly:
                    case JoinPolicy.InvitesOnly:
                        // Coming back from Nobody: the room was shut here, so open it again.
                        if (policyChanged && applied == JoinPolicy.Nobody && !runStarting)
                        {
                            room.IsOpen = true;
                            open = true;
                            assertSteam = true;
                        }

                        // Checked on every pass, because the game may list the room again.
                        if (open && room.IsVisible) room.IsVisible = false;

                        // Only a Steam lobby this client owns is written; FriendsOnly maps to
                        // Steam's friends-only type and InvitesOnly to private.
                        if (assertSteam && TryOwnedSteamLobby(out _, out Lobby sharedLobby))
                        {
                            if (policy == JoinPolicy.FriendsOnly) sharedLobby.SetFriendsOnly();
                            else sharedLobby.SetPrivate();

                            // Friends and invited players must still be able to join the Steam lobby.
                            sharedLobby.SetJoinable(true);
                        }

                        // Each joiner is judged in TryAdmit.
                        break;

                    case JoinPolicy.Nobody:
                        // Rewritten on every pass while the menu is up, so a room the game reopens
                        // is shut again within a Tick.
                        if (open) room.IsOpen = false;
                        if (room.IsVisible) room.IsVisible = false;

                        // Steam joinability is switched off only when the setting has just changed
                        // or the room has just opened, not on every timed reassert.
                        if ((policyChanged || justOpened)
                            && TryOwnedSteamLobby(out _, out Lobby nobodyLobby))
                            nobodyLobby.SetJoinable(false);
                        break;
                }

                // applied moves only after the switch, so each branch above still sees the policy
                // it is coming from.
                if (policyChanged)
                {
                    applied = policy;
                    Plugin.Logger.LogInfo($"Who can join: {DescribeInForce(raw)}");
                }
            }
            catch (System.Exception ex)
            {
                // A failure is logged and swallowed; Tick calls Apply again about a second later,
                // so the next pass retries.
                Plugin.Logger.LogWarning($"Applying who can join failed ({ex.GetType().Name}: {ex.Message})");
            }
        }

        /// <summary>
        /// A hand-over shut the room and this client took it over: open it again if the host had
        /// it open (or the owner may return to a closed lobby), then apply the setting.
        /// </summary>
        internal static void ReopenAfterHandover(bool wasOpen)
        {
            try
            {
                if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
                Room room = PhotonNetwork.CurrentRoom;
                if (room == null) return;

                JoinPolicy raw = LobbyRules.WhoCanJoin;
                bool ownReturn = raw == JoinPolicy.Nobody && OwnerMayReturn
                                                          && SemiFunc.RunIsLobbyMenu();
                if ((wasOpen || ownReturn) && !room.IsOpen && !runStarting
                    && PolicyInForce(raw) != JoinPolicy.Nobody)
                {
                    room.IsOpen = true;
                    Plugin.Logger.LogInfo("Hand-over: the room is open again");
                }

                // Apply runs whether or not the room was reopened, so visibility and the Steam
                // lobby match the setting right after the hand-over.
                Apply();
            }
            catch (System.Exception ex)
            {
                Plugin.Logger.LogWarning($"Re-opening the room after the hand-over failed ({ex.GetType().Name}: {ex.Message})");
            }
        }

        /// <summary>
        /// The Steam lobby the game is hosting over, when this client owns it, so a lobby it does
        /// not own is never written at.
        /// </summary>
        private static bool TryOwnedSteamLobby(out object manager, out Lobby lobby)
        {
            // Outputs are set first, so every false return leaves no manager and a default lobby.
            manager = null;
            lobby = default;

            object instance = GameSteamLobby.Instance;
            if (instance == null || !SteamClient.IsValid) return false;

            lobby = GameSteamLobby.CurrentLobby(instance);
            // An invalid id means the game holds no Steam lobby; a lobby owned by someone else is
            // never written to.
            if (!lobby.Id.IsValid || !lobby.IsOwnedBy(SteamClient.SteamId)) return false;

            manager = instance;
            return true;
        }

        /// <summary>
        /// A player has shown up in this lobby. They are judged at once when their id is known,
        /// otherwise on a later Tick or when the wait runs out.
        /// </summary>
        internal static void OnPlayerEntered(Player player)
        {
            // The local player and lobbies open to everyone are never queued.
            if (player == null || player.IsLocal || !PhotonNetwork.IsMasterClient) return;
            if (LobbyRules.WhoCanJoin == JoinPolicy.Everyone) return;

            float now = Time.realtimeSinceStartup;
            // Queuing before TryAdmit stamps the start of the identity wait; an actor entering
            // again restarts it.
            pending[player.ActorNumber] = now;

            // Judged now when the id is already to hand; otherwise on the next Tick.
            TryAdmit(player.ActorNumber, now);
        }

        /// <summary>
        /// Keeps Apply() chasing the game, settles everyone still waiting on an id, and times the
        /// wait out.
        /// </summary>
        internal static void Tick()
        {
            float now = Time.realtimeSinceStartup;
            if (now < nextTick) return;
            nextTick = now + TickSeconds;

            // Not master or not in a room: the queue and the admitted set are emptied and nothing
            // else runs.
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
            {
                if (pending.Count > 0 || admitted.Count > 0)
                {
                    pending.Clear();
                    admitted.Clear();
                }
                return;
            }

            // Apply runs on every tick so settings the game rewrites are put back.
            Apply();

            if (pending.Count == 0) return;

            // Keys are copied first because TryAdmit removes entries, and changing a Dictionary
            // while enumerating it throws.
            foreach (int actor in new List<int>(pending.Keys))
                TryAdmit(actor, now);
        }

        /// <summary>
        /// Judges one actor in a fixed order: gone, hand-over exempt, owner, Everyone, Nobody, then
        /// by Steam id and lobby membership. Exemptions come first so Nobody never refuses the
        /// owner or players who were in the room before a hand-over.
        /// </summary>
        private static void TryAdmit(int actor, float now)
        {
            Room room = PhotonNetwork.CurrentRoom;
            Player player = room?.GetPlayer(actor);
            if (player == null)
            {
                // The actor has already left the room, so there is nothing to judge.
                pending.Remove(actor);
                return;
            }

            // Players who were in the room before a hand-over are not judged again.
            if (HandoverExemptActors.Contains(actor))
            {
                pending.Remove(actor);
                admitted.Add(actor);
                if (exemptLogged.Add(actor))
                    Plugin.Logger.LogInfo(
                        $"Who can join: actor {actor} was in the room before the hand-over - not checked");
                return;
            }

            // The person who owns the lobby is always let in.
            if (LobbyOwner.IsOwnerActor(actor))
            {
                pending.Remove(actor);
                admitted.Add(actor);
                if (exemptLogged.Add(actor))
                    Plugin.Logger.LogInfo($"Who can join: actor {actor} is the lobby's owner - let in");
                return;
            }

            JoinPolicy policy = LobbyRules.WhoCanJoin;
            // The setting was relaxed after the actor queued: they leave the queue without being
            // recorded as admitted.
            if (policy == JoinPolicy.Everyone)
            {
                pending.Remove(actor);
                return;
            }

            // Uses the chosen setting, not PolicyInForce: while the owner may return the room is
            // open as invites only, yet anyone but the owner, let in above, is refused here
            // without waiting for an id.
            if (policy == JoinPolicy.Nobody)
            {
                pending.Remove(actor);
                Refuse(player, Describe(policy));
                return;
            }

            // The id the room reports where it can, the id the player announces where it cannot.
            string userId;
            if (room.PublishUserId)
            {
                userId = player.UserId;
            }
            else
            {
                // This is the id the player announced for itself, which a modified client can
                // write to anything. The host is warned once.
                userId = PlayerRegistry.Instance.Resolve(actor);

                if (!warnedUnverified)
                {
                    warnedUnverified = true;
                    Plugin.Logger.LogWarning(
                        "Who can join: this room does not publish the Steam ids Photon's login reported " +
                        "(Publish Steam IDs was off when it was created), so the Steam lobby membership " +
                        "check reads the id each joiner announces for itself, which a modified client can " +
                        "fake. Switch Publish Steam IDs on; it applies to the next lobby you host.");
                }
            }

            // Example: queued at 100 s with no parsable id, at 160 s the 60 s wait is not over and
            // the actor stays queued; at 161 s they are dropped, neither admitted nor refused.
            if (!SteamIdText.TryParse(userId, out ulong steamId) || steamId == 0)
            {
                // No usable identity yet: keep waiting up to AdmissionWaitSeconds, then leave the
                // joiner to the game's own rules.
                if (!pending.TryGetValue(actor, out float since) || now - since <= AdmissionWaitSeconds)
                    return;

                pending.Remove(actor);
                Plugin.Logger.LogInfo(
                    $"Who can join: actor {actor} has shown no identity for {AdmissionWaitSeconds:0} s - left to the loading/ghost rules");
                return;
            }

            // Removed before the membership check, so a judged actor is never judged twice.
            pending.Remove(actor);

            // Friends and invited players are members of this very Steam lobby, so the host reads
            // the answer straight off its own membership.
            if (InOwnSteamLobby(steamId))
            {
                admitted.Add(actor);
                return;
            }

            Refuse(player, Describe(policy));
        }


        /// <summary>
        /// Whether this SteamID is a member of the Steam lobby the game is hosting over, read
        /// straight off the host's own membership.
        /// </summary>
        private static bool InOwnSteamLobby(ulong steamId)
        {
            try
            {
                // With no owned Steam lobby there is no member list to read, so the id counts as a
                // member and the actor is admitted.
                if (!TryOwnedSteamLobby(out _, out Lobby lobby)) return true;

                foreach (Friend member in lobby.Members)
                    if ((ulong)member.Id == steamId) return true;

                return false;
            }
            catch (System.Exception ex)
            {
                // Cannot tell: fail open rather than shutting out the lobby's own members.
                Plugin.Logger.LogWarning($"Steam lobby member check failed ({ex.GetType().Name}: {ex.Message}) - admitting");
                return true;
            }
        }

        /// <summary>
        /// Logs and records the refusal, tells the player why, and kicks them.
        /// </summary>
        private static void Refuse(Player player, string why)
        {
            int actor = player.ActorNumber;
            // The name is sanitized for the log line with a fallback; the audit event gets the raw
            // nickname.
            string name = UI.MenuUiHelpers.SanitizePlayerName(player.NickName, "Unknown");
            // Prefers the registry's id and falls back to the Photon user id; the log omits the
            // Steam ID part when the result is empty.
            string steamId = PlayerRegistry.Instance.TryGetSteamId(actor) ?? player.UserId;
            Plugin.Logger.LogWarning(
                $"Join refused: {name} (actor {actor}{(string.IsNullOrEmpty(steamId) ? "" : $", Steam ID {steamId}")}) - the lobby is {why}");
            AuditEvents.JoinRefused(player.NickName, actor, steamId, why);

            // The player is told before being kicked.
            GameActions.TellRemoved(actor, false, false, true, "");
            GameActions.KickByActorNumber(actor, false);
        }
    }
}
