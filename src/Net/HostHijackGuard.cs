using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Net.Commands;
using SharePermissions.Players;
using SharePermissions.UI;
using UnityEngine;

namespace SharePermissions.Net
{
    // A player who takes the host role while the real host is still in the
    // lobby is treated as a takeover. The real host never gives the role away
    // except through an approved hand-over; a thief keeps it.
    //
    // Every client computes the same answer from the same MasterClientId
    // updates, so nothing extra has to travel on the wire.
    internal static class HostHijackGuard
    {
        /// <summary>
        /// Tick does its work at most once per TickSeconds, so a reclaim request is re-sent and the
        /// ban list is drained at most once a second.
        /// </summary>
        private const float TickSeconds = 1f;

        private static float nextTick;

        private static bool Enabled => Core.ModConfig.BlockHostHijack.Value;
        /// <summary>
        /// Zero means no host has been seen in this room yet, and Status reports that case
        /// separately.
        /// </summary>
        private static int trustedHost;
        private static bool hijacked;
        /// <summary>
        /// The earliest time the next reclaim request may go out.
        /// </summary>
        private static float reclaimAt;

        internal static string Status =>
            !PhotonNetwork.InRoom ? "-"
            : hijacked ? string.Format("HIJACKED - real host is actor {0}", trustedHost)
            : trustedHost > 0 ? string.Format("host is actor {0}", trustedHost)
            : "no host seen yet";

        /// <summary>
        /// Clears all per-room state. Setting joinedAt back to -1 makes the next Tick in a room
        /// restart the join window.
        /// </summary>
        internal static void Reset()
        {
            trustedHost = 0;
            hijacked = false;
            reclaimAt = 0f;
            joinedAt = -1f;
            adoptMaster = 0;
            adoptSetAt = -1f;
            takeBack.Close();
            pendingBans.Clear();
            recorded.Clear();
        }

        // The hand-over has completed: the take-back window is closed.
        internal static void HandoverCompleted()
        {
            takeBack.Close();
        }

        // Whether a command from the given master may be acted on as the host's.
        // While a takeover stands, only the real host is trusted.
        internal static bool TrustsAsHost(int master)
        {
            // With the guard off, or before any takeover, every master is trusted.
            if (!Enabled || !hijacked)
            {
                return true;
            }
            return master == trustedHost;
        }

        // Right after joining, this client does not yet know who the host is.
        private static bool InJoinWindow => joinedAt < 0f || Time.unscaledTime - joinedAt < JoinGraceSeconds;
        /// <summary>
        /// The window stays open until Tick stamps joinedAt, then for JoinGraceSeconds more:
        /// stamped at 10.0, it closes at 13.0.
        /// </summary>
        private const float JoinGraceSeconds = 3f;
        private static float joinedAt = -1f;

        // A room property update (no target actor) that carries the
        // MasterClientId game property; newMaster is the actor it names.
        private static bool IsHostChange(EventData ev, out int newMaster)
        {
            newMaster = 0;
            if (ev.Parameters is null)
            {
                return false;
            }
            // Room properties only.
            if (ev.Parameters.TryGetValue(ParameterCode.TargetActorNr, out object target)
                && target is int targetActor && targetActor != 0)
            {
                // An update aimed at one actor is not a room property change.
                return false;
            }
            if (ev.Parameters.TryGetValue(ParameterCode.Properties, out object props)
                && props is Hashtable changed && changed.ContainsKey(GamePropertyKey.MasterClientId))
            {
                object master = changed[GamePropertyKey.MasterClientId];
                // A MasterClientId value that is not an int still counts as a host change, with
                // newMaster left at 0.
                if (master is int actor)
                {
                    newMaster = actor;
                }
                return true;
            }
            return false;
        }

        // A hand-over is approved only when the current master itself names
        // another actor who is a known moderator.
        internal static bool IsApprovedHandover(int sender, int master, int newMaster)
        {
            // The sender must be the master at the time the event is handled, and the new master
            // must be a moderator on either list. Naming oneself never qualifies.
            return sender > 0
                && sender == master
                && newMaster > 0
                && newMaster != master
                && (AuthorizedActors.IsModeratorActor(newMaster) || Moderators.Instance.IsModeratorActor(newMaster));
        }

        // Room property updates: a change of the host by anyone but the
        // current master is a takeover attempt.
        internal static void OnPropertiesChanged(LoadBalancingClient client, EventData ev)
        {
            if (!Enabled)
            {
                return;
            }
            Room room = client.CurrentRoom;
            if (room == null)
            {
                return;
            }
            int master = room.MasterClientId;
            int sender = ev.Sender;

            // The host handing the room to a moderator is not a takeover.
            // Anything else falls through to the ordinary checks.
            if (!hijacked && IsHostChange(ev, out int approvedMaster) && IsApprovedHandover(sender, master, approvedMaster))
            {
                // This check must come before the sender == master return below, which would
                // otherwise swallow the host's own switch. The old host gets a take-back window.
                adoptMaster = approvedMaster;
                adoptSetAt = Time.unscaledTime;
                takeBack.Open(sender, Time.unscaledTime);
                Plugin.Logger.LogInfo(string.Format("The host is handing the lobby to actor {0}: not a takeover.", approvedMaster));
                return;
            }

            // The host taking the role back after giving it away.
            if (!hijacked && IsHostChange(ev, out int returned) && takeBack.Allows(sender, returned, Time.unscaledTime))
            {
                // This must also come before the takeover check. The returning old host is not the
                // master, so without this branch the take-back would be recorded as an attempt.
                adoptMaster = returned;
                adoptSetAt = Time.unscaledTime;
                takeBack.Close();
                Plugin.Logger.LogInfo(string.Format("The host who handed the lobby over (actor {0}) is taking it back: not a takeover.", returned));
                return;
            }

            // A non-positive sender is not a member, and the master's own changes are ordinary.
            if (sender <= 0 || sender == master)
            {
                return;
            }
            // The real host reclaiming the role during a takeover is not an attempt.
            if (hijacked && sender == trustedHost)
            {
                return;
            }
            // Only a change of the host counts as an attempt; other room
            // properties sent by members are not a takeover.
            if (!IsHostChange(ev, out int requested))
            {
                return;
            }
            // While joining, the host is not yet known: adopt the switch rather
            // than treat it as a takeover.
            if (!hijacked && InJoinWindow && !IsLocal(master))
            {
                // With no int actor in the update, the sender is adopted instead. An adoptSetAt of
                // -1 gives this adoption no time limit, so Tick clears it only once the room shows
                // that master.
                adoptMaster = requested > 0 ? requested : sender;
                adoptSetAt = -1f;
                return;
            }
            Attempt(sender, master);
        }

        private static void Attempt(int sender, int master)
        {
            if (!hijacked)
            {
                // Only the first attempt sets the real host; later attempts during the same
                // takeover keep it.
                trustedHost = master;
            }
            hijacked = true;
            // A refused switch is not a hand-over; nothing is adopted from it.
            adoptMaster = 0;
            adoptSetAt = -1f;
            Record(sender, "tried to make themselves host");
        }

        // Returning false keeps the game's own handler from running, so the
        // client stays in the lobby instead of being sent to the main menu.
        internal static bool OnMasterClientSwitched(Player newMaster)
        {
            // With the guard off, the switch is kept from the game only while this client's own
            // hand-over is running.
            if (!Enabled)
            {
                if (!HostHandover.KeepsRoomThroughSwitch)
                {
                    return true;
                }
                Plugin.Logger.LogInfo(string.Format("The host role moved to actor {0} during this client's hand-over: staying in the lobby (Block host takeover is off).", newMaster?.ActorNumber));
                return false;
            }
            if (newMaster is null || !PhotonNetwork.InRoom)
            {
                return true;
            }
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null)
            {
                return true;
            }
            // The expected switch is consumed once, and the new master becomes the trusted host.
            if (adoptMaster > 0 && newMaster.ActorNumber == adoptMaster)
            {
                adoptMaster = 0;
                adoptSetAt = -1f;
                trustedHost = newMaster.ActorNumber;
                Plugin.Logger.LogInfo(string.Format("The host role moved to {0} (actor {1}) as the host handing it over or recovering it: trusted, staying in the lobby.", SanitizedName(newMaster), newMaster.ActorNumber));
                return false;
            }
            if (!hijacked && HostHandover.KeepsRoomThroughSwitch)
            {
                trustedHost = newMaster.ActorNumber;
                Plugin.Logger.LogWarning(string.Format("The host role moved to {0} (actor {1}) during this client's hand-over: staying in the lobby to recover it.", SanitizedName(newMaster), newMaster.ActorNumber));
                return false;
            }
            // No host was ever seen, so there is nothing to compare against and the game handles
            // the switch.
            if (trustedHost <= 0)
            {
                return true;
            }
            if (newMaster.ActorNumber == trustedHost)
            {
                // When the real host regains the role during a takeover, the game's handler stays
                // blocked. Tick clears hijacked once it sees the room's master.
                return !hijacked;
            }
            Player trusted = room.GetPlayer(trustedHost);
            if (trusted == null || trusted.IsInactive)
            {
                // The real host is genuinely gone now, not late.
                return true;
            }
            // OnPropertiesChanged may already have marked the takeover. Record ignores an actor it
            // has already recorded either way.
            if (!hijacked)
            {
                hijacked = true;
                Record(newMaster.ActorNumber, "became host while the real host is still here");
            }
            Plugin.Logger.LogWarning(string.Format("The host role moved to {0} (actor {1}) while the real host (actor {2}) is still here: staying in the lobby instead of being sent to the main menu.", SanitizedName(newMaster), newMaster.ActorNumber, trustedHost));
            // Only the real host's client asks for the role back; the others just stay in the
            // lobby.
            if (IsLocal(trustedHost))
            {
                Reclaim();
            }
            return false;
        }

        // A switch expected from an approved hand-over or take-back. Cleared
        // once the room shows it, or after HandoverReclaimSeconds.
        private static int adoptMaster;
        private static float adoptSetAt = -1f;
        private const float HandoverReclaimSeconds = 60f;
        private static readonly HandoverTakeBack takeBack = new HandoverTakeBack();

        internal static void Tick()
        {
            float now = Time.unscaledTime;
            if (now < nextTick)
            {
                return;
            }
            nextTick = now + TickSeconds;
            if (!PhotonNetwork.InRoom)
            {
                return;
            }
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null)
            {
                return;
            }
            if (joinedAt < 0f)
            {
                // joinedAt is stamped on the first Tick in a room, which starts the join window.
                joinedAt = now;
            }
            int master = room.MasterClientId;
            // && binds tighter than ||. A timed adoption set at 100 s expires at 160 s, while an
            // untimed one (adoptSetAt -1) ends only when the room shows that master.
            if (adoptMaster > 0
                && (master == adoptMaster || adoptSetAt >= 0f && now - adoptSetAt >= HandoverReclaimSeconds))
            {
                adoptMaster = 0;
                adoptSetAt = -1f;
            }
            if (!hijacked)
            {
                // Outside a takeover the trusted host follows the room's master; a zero master
                // leaves it unchanged.
                if (master > 0)
                {
                    trustedHost = master;
                }
            }
            else if (master == trustedHost)
            {
                // The takeover ends once the room's master is the real host again.
                hijacked = false;
                Plugin.Logger.LogInfo("The real host has the host role again.");
            }
            else if (room.GetPlayer(trustedHost) == null)
            {
                hijacked = false;
                Plugin.Logger.LogWarning("The real host left during the takeover; leaving the lobby as the game normally would.");
                // Let the game's own handler run the switch it was kept from;
                // with no new master to hand it, leave the room.
                try
                {
                    NetworkManager manager = NetworkManager.instance;
                    Player next = room.GetPlayer(master);
                    // This passes the switch that OnMasterClientSwitched held back to the game's
                    // handler. Without a manager or a player for the current master, the room is
                    // left by force.
                    if (manager != null && next != null)
                    {
                        ((MonoBehaviourPunCallbacks)manager).OnMasterClientSwitched(next);
                    }
                    else
                    {
                        manager?.TriggerLeavePhotonRoomForced();
                    }
                }
                catch (Exception e)
                {
                    Plugin.Logger.LogWarning("Leaving after the host left failed (" + e.GetType().Name + ": " + e.Message + ")");
                }
            }
            else if (IsLocal(trustedHost) && now >= reclaimAt)
            {
                Reclaim();
            }

            // Bans are carried out only while this client is master, so queued actors wait until
            // the role is back.
            if (pendingBans.Count == 0 || !PhotonNetwork.IsMasterClient)
            {
                return;
            }
            // The loop iterates a copy because the set changes inside it. Each actor is removed
            // before the kick, so it is handled once.
            foreach (int actor in new List<int>(pendingBans))
            {
                pendingBans.Remove(actor);
                Player hostile = room.GetPlayer(actor);
                // Actors who already left are dropped without a kick, and this client never kicks
                // itself.
                if (hostile != null && !hostile.IsLocal)
                {
                    Plugin.Logger.LogWarning(string.Format("Banning {0} (actor {1}) for the host takeover.", SanitizedName(hostile), actor));
                    string hostileId = PlayerRegistry.Instance.TryGetSteamId(actor) ?? hostile.UserId;
                    AuditEvents.HostTakeoverBanned(hostile.NickName, actor, hostileId);
                    GameActions.TellRemoved(actor, true, false, true, "");
                    GameActions.KickByActorNumber(actor, true);
                }
            }
        }

        private const float ReclaimRetrySeconds = 1f;

        private static void Reclaim()
        {
            // This is stamped before the room check, so every call pushes the next retry back by
            // one second.
            reclaimAt = Time.unscaledTime + ReclaimRetrySeconds;
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null)
            {
                return;
            }
            bool sent = room.SetMasterClient(PhotonNetwork.LocalPlayer);
            Plugin.Logger.LogWarning("Taking the host role back" + (sent ? "." : " (request not sent, retrying)."));
        }

        // One notification and one audit line per actor. The state itself
        // re-fires every retry and every switch, so an unguarded path would
        // repeat them once per second for as long as the takeover stood.
        private static readonly HashSet<int> recorded = new HashSet<int>();

        // Every client runs this on the same switch and produces the same
        // record.
        private static void Record(int actor, string what)
        {
            // recorded is emptied only by Reset, so each actor is reported once per room.
            if (!recorded.Add(actor))
            {
                return;
            }
            Player p = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
            string name = SanitizedName(p);
            string id = PlayerRegistry.Instance.TryGetSteamId(actor) ?? p?.UserId;
            Plugin.Logger.LogWarning(string.Format("Host takeover: {0} (actor {1}{2}) {3}.", name, actor, string.IsNullOrEmpty(id) ? "" : ", Steam ID " + id, what));
            // Only the real host's client writes the audit line and queues the ban; every other
            // client shows a notice.
            if (IsLocal(trustedHost))
            {
                AuditEvents.HostTakeoverBlocked(p?.NickName, actor, id, what);
                pendingBans.Add(actor);
            }
            else
            {
                NotificationCenter.EnqueueDirect(
                    Loc.T("Host takeover blocked - staying in the lobby"),
                    ModStyle.SevBan);
            }
        }

        /// <summary>
        /// This set is filled only on the real host's client.
        /// </summary>
        private static readonly HashSet<int> pendingBans = new HashSet<int>();

        private static bool IsLocal(int actor) =>
            PhotonNetwork.LocalPlayer != null && PhotonNetwork.LocalPlayer.ActorNumber == actor;

        private static string SanitizedName(Player player) => MenuUiHelpers.SanitizePlayerName(player?.NickName, "Unknown");
    }
}
