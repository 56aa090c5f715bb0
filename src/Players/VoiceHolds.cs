using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Net;
using UnityEngine;

namespace SharePermissions.Players
{
    /// <summary>
    /// The host's microphone holds: who is heard at what level, kept by Steam id in a
    /// <see cref="VoiceHoldBook"/> (so a held player who leaves and comes back is held again), and sent
    /// to the room as the "VoiceHolds" list, which every client scales the held voices by. Only the
    /// host keeps a book; every other client reads the list.
    /// </summary>
    internal static class VoiceHolds
    {
        /// <summary>Changes go out at most this often from <see cref="Tick"/>; a hold set through
        /// <see cref="Run"/> goes out at once.</summary>
        private const float SendIntervalSeconds = 0.5f;

        private static readonly VoiceHoldBook book = new VoiceHoldBook();

        // The book revision the room last received; a different one is sent on the next tick.
        private static int sentRevision;
        private static bool resend;
        private static float nextCheckAt;

        /// <summary>
        /// Host: sets <paramref name="target"/>'s level (Normal clears the hold) for
        /// <paramref name="requester"/>. <paramref name="optIn"/> is the host's own pick, which may hold
        /// anyone but itself; a moderator's request must pass <see cref="VoiceHoldCore.Allowed"/>.
        /// A null sender name is the host.
        /// </summary>
        internal static VoiceHoldOutcome Run(int target, int level, int requester, bool optIn, string senderName, string senderSteamId)
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null || !SemiFunc.IsMasterClient()) return VoiceHoldOutcome.Failed;
            if (level != VoiceHoldCore.Normal && !VoiceHoldCore.IsHeldLevel(level)) return VoiceHoldOutcome.Failed;
            Player player = room.GetPlayer(target);
            if (player == null) return VoiceHoldOutcome.Gone;
            if (!optIn && !AuthorizedActors.IsModeratorActor(requester)) return VoiceHoldOutcome.NotAMod;

            bool clearing = level == VoiceHoldCore.Normal;
            if (!VoiceHoldCore.Allowed(target, requester, room.MasterClientId, optIn, clearing,
                    AuthorizedActors.IsModeratorActor(target), ProtectedPlayers.IsProtectedActor(target)))
                return VoiceHoldOutcome.Protected;

            string steamId = PlayerRegistry.Instance.Resolve(target);
            if (string.IsNullOrEmpty(steamId)) return VoiceHoldOutcome.Failed;

            book.Set(steamId, target, level, requester);
            Broadcast();
            Plugin.Logger.LogInfo((clearing ? "Microphone given back to " : $"Microphone held at {level}% for ")
                + CommandReceiver.LogName(player.NickName) + $" (actor {target}) for " + (senderName ?? "the host"));
            AuditEvents.PlayerMicHeld(level, player.NickName, steamId, target, senderName, senderSteamId, requester);
            return clearing ? VoiceHoldOutcome.Cleared : VoiceHoldOutcome.Set;
        }

        /// <summary>Host, each frame: binds returning held players to their actor once their Steam id is
        /// known, and sends the list when it changed (or a newcomer needs it).</summary>
        internal static void Tick()
        {
            if (!PhotonNetwork.InRoom || !SemiFunc.IsMasterClient()) return;
            float now = Time.realtimeSinceStartup;
            if (now < nextCheckAt) return;
            nextCheckAt = now + SendIntervalSeconds;

            if (book.SteamIds.Count > 0)
            {
                foreach (Player player in PhotonNetwork.PlayerListOthers)
                {
                    if (player == null || book.SteamIdOf(player.ActorNumber) != null) continue;
                    string steamId = PlayerRegistry.Instance.TryGetSteamId(player.ActorNumber);
                    if (steamId != null && book.TryGet(steamId, out _, out _))
                        book.Bind(player.ActorNumber, steamId);
                }
            }

            if (resend || book.Revision != sentRevision) Broadcast();
        }

        /// <summary>Host: a newcomer is bound to a hold their Steam id still has, and gets the list.</summary>
        internal static void OnPlayerEntered(Player newPlayer)
        {
            if (newPlayer == null || book.SteamIds.Count == 0) return;
            string steamId = PlayerRegistry.Instance.TryGetSteamId(newPlayer.ActorNumber);
            if (steamId != null && book.TryGet(steamId, out _, out _))
                book.Bind(newPlayer.ActorNumber, steamId);
            resend = true;
        }

        /// <summary>A departed actor: the hold stays with their Steam id, the actor drops off the list.</summary>
        internal static void Forget(int actor)
        {
            book.Unbind(actor);
        }

        /// <summary>The host moved: the new host carries on the holds the old one listed; anyone else
        /// keeps no book.</summary>
        internal static void OnMasterSwitched()
        {
            if (SemiFunc.IsMasterClient())
            {
                AdoptFromList();
                return;
            }
            book.Clear();
            sentRevision = book.Revision;
            resend = false;
        }

        /// <summary>A list from the master: the master keeps the book, so one this client kept as an
        /// earlier host is dropped and can never be sent again.</summary>
        internal static void OnListFromMaster()
        {
            if (SemiFunc.IsMasterClient() || book.SteamIds.Count == 0) return;
            book.Clear();
            sentRevision = book.Revision;
            resend = false;
        }

        /// <summary>Host: gives every held microphone back; with <paramref name="announce"/> the empty
        /// list goes out at once, while this client is still the host.</summary>
        internal static void RestoreAll(bool announce)
        {
            int held = book.SteamIds.Count;
            book.Clear();
            if (announce) Broadcast();
            if (held > 0) Plugin.Logger.LogInfo($"Voice holds: {held} held microphone(s) given back");
        }

        /// <summary>The holds the old host listed become this client's own (hand-over, host change).</summary>
        internal static void AdoptFromList()
        {
            book.Clear();
            int local = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0;
            int adopted = 0;
            foreach (int actor in VoiceHoldList.Actors.ToList())
            {
                if (actor <= 0 || actor == local) continue;
                string steamId = PlayerRegistry.Instance.Resolve(actor);
                if (string.IsNullOrEmpty(steamId)) continue;
                int requester = VoiceHoldList.RequesterOf(actor);
                book.Set(steamId, actor, VoiceHoldList.LevelFor(actor), requester >= 0 ? requester : 0);
                adopted++;
            }
            // Sent on the next tick as this client's own list, even when it adopted nothing.
            resend = true;
            if (adopted > 0) Plugin.Logger.LogInfo($"Voice holds: {adopted} hold(s) carried over from the previous host");
        }

        /// <summary>Session end: no holds, nothing owed to the room.</summary>
        internal static void Reset()
        {
            book.Clear();
            sentRevision = book.Revision;
            resend = false;
            nextCheckAt = 0f;
        }

        // The host's own list is set at once; the room gets it as "VoiceHolds". A send that cannot go
        // out leaves the revision unsent, so the next tick tries again.
        private static void Broadcast()
        {
            List<(int actor, int level, int requester)> bound = book.Bound.ToList();
            string list = VoiceHoldCore.FormatList(bound.Select(b => (b.actor, b.level)));
            string requesters = VoiceHoldCore.FormatRequesters(bound.Select(b => (b.actor, b.requester)));
            VoiceHoldList.SetFromWire(list, requesters);
            if (!CommandSender.CanSend) return;
            if (!CommandSender.Send("VoiceHolds", new object[] { list, requesters }, ReceiverGroup.Others)) return;
            sentRevision = book.Revision;
            resend = false;
        }
    }
}
