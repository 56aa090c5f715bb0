using System.Collections.Generic;
using System.Text;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;
using UnityEngine;

namespace SharePermissions.Net
{
    // Host side of the private-voice state machine. It owns the channel
    // when a feature asks for one, and re-keys it when that channel's
    // composition changes.
    //
    // The state is two numbers - a counter and a room name - and they only
    // ever move together: a re-key increments one and regenerates the other.
    // A membership change gets a new room name and everyone is told about it;
    // the cost is a beat of audio while the members reconnect.
    internal static class PrivateVoiceSync
    {
        internal const int MaxGuests = 8;

        private static int epoch;

        // Time.realtimeSinceStartup at which a debounced re-key for a departed
        // lobby-channel member runs, or -1 when none is scheduled.
        private static float pendingLeaveRotateAt = -1f;
        private const float LeaveRotateDebounceSeconds = 2.5f;

        // Destinations that owe an Ack the host could not send while
        // CommandSender.CanSend was false (a scene change in flight).
        // Actor -> close reason: "" for a plain off, or the close cause for a
        // member whose own off is still owed.
        private static readonly Dictionary<int, string> offOwed = new();
        private static bool broadcastOwed;

        private static readonly HashSet<int> connectedActors = new();

        private static int targetActor;
        private static string targetName = "";

        // Host-side bookkeeping for an open 1-on-1 pair. Names are captured at
        // open time.
        private static int pairA;
        private static int pairB;
        private static string pairAName = string.Empty;
        private static string pairBName = string.Empty;

        // Host-side guest bookkeeping: who currently sits on a call besides
        // its seats, and their nicknames at add time - a player name can no
        // longer be read off the room once they are gone.
        private static readonly HashSet<int> guests = new();
        private static readonly Dictionary<int, string> guestNames = new();

        // Set when a guest of a 1-on-1 or pair call leaves; the next rotate
        // re-keys even if pruning finds nothing.
        private static bool rekeyOwed;

        // Bounds presence-triggered broadcasts to one coalesced broadcast per
        // reporter per interval. The follow-up carries the latest presence
        // state, so a rapid mute/unmute burst needs one refresh.
        private const float PresenceBroadcastIntervalSeconds = 1f;
        private static readonly Dictionary<int, float> presenceBroadcastAt = new();
        private static readonly HashSet<int> presenceCoalesced = new();
        private static float presenceBroadcastDueAt = -1f;

        // The host's own actor number.
        private static int HostActor => PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;

        // The scope every acknowledgement this epoch carries.
        private static PrivateVoiceScope HostScope
        {
            get
            {
                // The branches are checked in priority order: pair, then lobby, then 1-on-1. Any
                // guest turns a pair or 1-on-1 into Group. The lobby channel stays Team even with
                // guests; SendOn tells those guests "group" on its own.
                if (pairA > 0) return guests.Count > 0 ? PrivateVoiceScope.Group : PrivateVoiceScope.ModeratorPair;
                if (targetActor <= 0) return PrivateVoiceScope.Team;
                return guests.Count > 0 ? PrivateVoiceScope.Group : PrivateVoiceScope.HostOneOnOne;
            }
        }

        private static void InstallHost(string roomName, int epochToInstall)
        {
            PrivateVoiceChannel.SetHost(true, roomName, epochToInstall, Members());
            PrivateVoiceChannel.SetScope(HostScope);

            // The limit binds to the call it was opened on, so it clears rather
            // than moving with a replacement.
            PrivateVoiceChannel.SetLimitEndsAt(
                targetActor > 0 && Voice1on1Invites.LimitMatches(PrivateVoiceChannel.Active, PrivateVoiceChannel.Epoch)
                    ? Voice1on1Invites.LimitEndsAt
                    : 0f);
        }

        private static int[] Members()
        {
            var members = new HashSet<int>();
            if (pairA > 0)
            {
                // A 1-on-1 pair is built from its two seats and never from the
                // authorized-actor list.
                if (PlayerCalls.MayVoice(pairA)) members.Add(pairA);
                if (PlayerCalls.MayVoice(pairB)) members.Add(pairB);
            }
            else if (targetActor > 0)
            {
                if (PlayerCalls.MayVoice(targetActor)) members.Add(targetActor);
            }
            else
            {
                // The lobby roll comes from AuthorizedActors without a MayVoice filter, unlike
                // seats and guests.
                members.UnionWith(AuthorizedActors.Snapshot());
            }

            // Guests seat either way.
            foreach (var guest in guests)
            {
                if (PlayerCalls.MayVoice(guest)) members.Add(guest);
            }

            // The host is not on a pair's call.
            if (pairA <= 0 && PhotonNetwork.LocalPlayer != null)
            {
                members.Add(PhotonNetwork.LocalPlayer.ActorNumber);
            }

            var array = new int[members.Count];
            members.CopyTo(array);
            return array;
        }

        // The two ends of a 1-on-1 pair, or nobody.
        internal static (int a, int b) PairActors =>
            PrivateVoiceChannel.Active ? (pairA, pairB) : (0, 0);

        internal static (string a, string b) PairNames =>
            PrivateVoiceChannel.Active && pairA > 0 ? (pairAName, pairBName) : ("", "");

        internal static int TargetActor => PrivateVoiceChannel.Active ? targetActor : 0;

        internal static bool IsGuest(int actor) => PrivateVoiceChannel.Active && guests.Contains(actor);

        internal static int GuestCount => PrivateVoiceChannel.Active ? guests.Count : 0;

        // On the host's own 1-on-1 or pair call, by actor.
        internal static bool IsOnCall(int actor) =>
            PrivateVoiceChannel.Active
            && (targetActor > 0 || pairA > 0)
            && actor > 0 && actor != HostActor
            && PrivateVoiceChannel.IsMemberActor(actor);

        internal static bool HasRoomOnCall =>
            PrivateVoiceChannel.Active && guests.Count < MaxGuests;

        // What acting on another player's row does right now. Open is the
        // quiet case: no channel, a pair on the channel, or a lobby member.
        internal enum HostRowAction { Open, HangUp, Add, Remove }
        internal static HostRowAction RowActionFor(int actor)
        {
            if (!PrivateVoiceChannel.Active) return HostRowAction.Open;
            if (pairA > 0) return HostRowAction.Open;
            if (targetActor > 0)
            {
                // The target can be hung up only while the call is still one-on-one. Once guests
                // sit on it, the target is removed like anyone else and a guest takes the seat.
                if (actor == targetActor && guests.Count == 0) return HostRowAction.HangUp;
                return PrivateVoiceChannel.IsMemberActor(actor) ? HostRowAction.Remove : HostRowAction.Add;
            }
            if (guests.Contains(actor)) return HostRowAction.Remove;
            // A non-guest member of the lobby channel is on the authorized roll. It cannot be
            // removed here, so its row falls back to Open.
            return PrivateVoiceChannel.IsMemberActor(actor) ? HostRowAction.Open : HostRowAction.Add;
        }

        internal static void Open()
        {
            OpenWith(target: 0);
        }

        // A 1-on-1 between the host and one other player.
        internal static bool OpenOneOnOne(int actorNumber)
        {
            if (!SemiFunc.IsMasterClient()) return false;
            if (actorNumber <= 0 || !PlayerCalls.MayVoice(actorNumber)) return false;
            OpenWith(actorNumber);
            return true;
        }

        // A 1-on-1 between two players rather than the host.
        internal static bool OpenPair(int a, int b)
        {
            if (!SemiFunc.IsMasterClient()) return false;
            if (a <= 0 || b <= 0 || a == b) return false;
            if (!PlayerCalls.PairHolds(a, b)) return false;
            if (PrivateVoiceChannel.Active) return false;

            pairA = a;
            pairB = b;
            targetActor = 0;

            // No group and no single target means the host is not in the call.
            ClearGuests();
            PublishNewRoom("1-on-1 moderators", null);

            // Held for the audit and notice when the pair ends.
            var nameA = NameOf(a);
            var nameB = NameOf(b);
            pairAName = nameA;
            pairBName = nameB;

            AuditEvents.Voice1on1Opened(nameA, nameB);

            NotificationCenter.EnqueueDirect(
                Loc.T("1-on-1: {0} and {1}",
                    ModerationActions.ActorNickname(a),
                    ModerationActions.ActorNickname(b)),
                ModStyle.SevInfo);
            return true;
        }

        // The player's current room nickname, or "Unknown" once they are gone.
        private static string NameOf(int actor)
        {
            if (PhotonNetwork.CurrentRoom?.GetPlayer(actor) is { } player)
            {
                return MenuUiHelpers.SanitizePlayerName(player.NickName, "Unknown");
            }
            return "Unknown";
        }

        private static bool InRoom(int actor)
        {
            return PhotonNetwork.CurrentRoom?.GetPlayer(actor) != null;
        }

        // target == 0: the entire-lobby channel, everybody on the authorized
        // roll. A non-zero target: a 1-on-1 with just that one player.
        private static void OpenWith(int target)
        {
            if (!SemiFunc.IsMasterClient()) return;

            // A 1-on-1's limited window ends when anything opens a new channel.
            if (PrivateVoiceChannel.Active) Voice1on1Sync.EndLimited(Time.realtimeSinceStartup);

            // These flags must be captured before the fields below are cleared. The Active check
            // stops leftover fields from a closed channel from counting as a live call.
            bool wasPair = pairA > 0 && PrivateVoiceChannel.Active;
            bool wasTarget = targetActor > 0 && PrivateVoiceChannel.Active;
            bool wasGroup = guests.Count > 0 && PrivateVoiceChannel.Active;
            string closedPairA = wasPair ? pairAName : string.Empty;
            string closedPairB = wasPair ? pairBName : string.Empty;
            targetActor = target;
            targetName = target > 0 ? NameOf(target) : string.Empty;
            ClearGuests();

            pairA = 0;
            pairB = 0;
            pairAName = string.Empty;
            pairBName = string.Empty;

            if (wasPair)
            {
                AuditEvents.Voice1on1Closed(closedPairA, closedPairB, null);

                NotificationCenter.EnqueueDirect(
                    Loc.T("1-on-1 ended: {0} and {1}", closedPairA, closedPairB),
                    ModStyle.SevInfo);
            }

            // Whoever is dropped from a 1-on-1, pair or group is told the host
            // ended it.
            PublishNewRoom(target > 0 ? "1-on-1" : "all moderators",
                dropReason: (wasTarget || wasPair || wasGroup) ? "host" : null);
            AuditEvents.PrivateVoiceOpened(target > 0);
        }

        // The re-key, the connected-list reset (the audience changed, so
        // every old reporter must re-report), then the sends.
        private static void PublishNewRoom(string scopeForLog, string dropReason)
        {
            // Read before the rotation so the off below goes to whoever the
            // old room actually held.
            var previous = PrivateVoiceChannel.MemberActors();

            // The epoch bump, the cleared debounce and the cleared owed re-key go together. Any
            // scheduled leave re-key or owed guest re-key is satisfied by this fresh room, and
            // running one later would rotate a second time for nothing.
            epoch++;
            pendingLeaveRotateAt = -1f;
            rekeyOwed = false;
            // This binds the limit to the new epoch, while Rekey rebinds it from the old epoch.
            // That is why a limit survives a re-key but InstallHost clears it when a channel is
            // opened afresh.
            Voice1on1Invites.BindLimitEpoch(epoch);
            // Presence reports are tied to an epoch, and NotePresence drops reports for any other
            // epoch. Connected state from the old room therefore cannot carry over, and every
            // member must report again.
            connectedActors.Clear();
            InstallHost(PrivateVoiceChannel.GenerateRoomName(), epoch);
            PublishConnected();

            Plugin.Logger.LogInfo(
                $"Private voice channel opened ({scopeForLog}, room {PrivateVoiceChannel.Fingerprint(PrivateVoiceChannel.RoomName)}, epoch {epoch})");

            // Someone who just left the roll gets told once that their private
            // voice channel is gone. Everyone still on the roll gets the new one.
            foreach (var actor in previous)
            {
                if (!PrivateVoiceChannel.IsMemberActor(actor))
                {
                    SendOffTo(actor, dropReason);
                }
            }
            Broadcast();
        }

        internal static void Close(string reason = null, int endedBy = 0)
        {
            if (!SemiFunc.IsMasterClient()) return;

            bool hadTarget = targetActor > 0 && PrivateVoiceChannel.Active;
            bool wasPair = pairA > 0 && PrivateVoiceChannel.Active;
            bool wasGroup = guests.Count > 0 && PrivateVoiceChannel.Active;
            bool byLimit = reason == "limit";

            // A plain lobby channel closes without a reason.
            string closeReason = (hadTarget || wasPair || wasGroup) ? reason ?? "" : "";
            string closedPairA = wasPair ? pairAName : string.Empty;
            string closedPairB = wasPair ? pairBName : string.Empty;
            string targetNameNow = hadTarget ? targetName : string.Empty;

            // Read before PrivateVoiceChannel.Clear below.
            var previous = PrivateVoiceChannel.MemberActors();

            Voice1on1Sync.EndLimited(Time.realtimeSinceStartup);

            targetActor = 0;
            targetName = string.Empty;
            ClearGuests();
            pairA = 0;
            pairB = 0;
            pairAName = string.Empty;
            pairBName = string.Empty;
            connectedActors.Clear();
            PrivateVoiceChannel.Clear();

            Plugin.Logger.LogInfo(closeReason.Length > 0
                ? $"Private voice channel closed ({closeReason})"
                : "Private voice channel closed");

            // Whoever ended it gets a plain off, and only while still in the room.
            var others = endedBy > 0 ? System.Array.FindAll(previous, actor => actor != endedBy) : previous;
            SendOff(others, closeReason);
            if (endedBy > 0 && System.Array.IndexOf(previous, endedBy) >= 0 && InRoom(endedBy))
            {
                SendOff(new[] { endedBy }, "");
            }

            string auditReason = byLimit ? "time limit" : null;

            if (wasPair)
            {
                AuditEvents.Voice1on1Closed(closedPairA, closedPairB, auditReason);

                NotificationCenter.EnqueueDirect(
                    byLimit
                        ? Loc.T("1-on-1 ended (time limit): {0} and {1}", closedPairA, closedPairB)
                        : Loc.T("1-on-1 ended: {0} and {1}", closedPairA, closedPairB),
                    ModStyle.SevInfo);
                // A pair ends here, with its own audit and direct notice. The generic
                // PrivateVoiceClosed audit and the reply notices below do not apply to it.
                return;
            }

            AuditEvents.PrivateVoiceClosed(hadTarget, auditReason);

            if (hadTarget && byLimit)
            {
                NotificationCenter.EnqueueReply(Loc.T("1-on-1 ended: time limit"), ModStyle.SevInfo);
                return;
            }

            if (hadTarget && reason == "left")
            {
                NotificationCenter.EnqueueReply(Loc.T("{0} left the lobby", targetNameNow), ModStyle.SevInfo);
            }
        }

        // ---- Group call ------------------------------------------------------

        // Add a present player to the current channel as a guest. False when
        // there is no channel to add them to, it is a pair, they are already on
        // it, MaxGuests is reached, or they may not voice.
        internal static bool AddGuest(int actor)
        {
            if (!SemiFunc.IsMasterClient() || !PrivateVoiceChannel.Active) return false;
            if (pairA > 0) return false;
            if (actor <= 0 || actor == HostActor || PrivateVoiceChannel.IsMemberActor(actor)) return false;
            if (!PlayerCalls.MayVoice(actor) || guests.Count >= MaxGuests) return false;

            SeatGuest(actor, "added by the host");
            return true;
        }

        // Seats a player invited onto a 1-on-1 or pair call. An invite of the
        // host onto a pair turns the pair into the host's own call.
        internal static bool AddByInvite(int actor, int inviter)
        {
            if (!SemiFunc.IsMasterClient()) return false;
            if (!PrivateVoiceChannel.Active || (targetActor == 0 && pairA == 0)) return false;
            if (guests.Count >= MaxGuests) return false;

            if (actor == HostActor)
            {
                // An invite of the host is only meaningful on a pair. On the host's own 1-on-1 the
                // host is already seated, so this returns false.
                return pairA > 0 && HostJoinsPair(inviter);
            }
            if (actor <= 0 || PrivateVoiceChannel.IsMemberActor(actor) || !PlayerCalls.MayVoice(actor)) return false;

            var inPair = pairA > 0;
            SeatGuest(actor, $"joined at actor {inviter}'s invitation");

            if (inPair)
            {
                // This must run before anything could prune the guest, because the name is read
                // from guestNames.
                AuditEvents.Voice1on1Joined(NameOf(inviter), guestNames[actor]);
            }

            TellHost(
                Loc.T("{0} joined the call", ModerationActions.ActorNickname(actor)),
                pair: inPair);
            return true;
        }

        private static void SeatGuest(int actor, string how)
        {
            guests.Add(actor);
            guestNames[actor] = NameOf(actor);
            InstallHost(PrivateVoiceChannel.RoomName, PrivateVoiceChannel.Epoch);
            PublishConnected();

            Plugin.Logger.LogInfo($"Private voice channel: actor {actor} {how} ({guests.Count} added)");
            Broadcast();
        }

        // The host joins a pair: the first seat becomes the target, the second
        // a guest. Returns true: the channel stayed open, now as a group.
        private static bool HostJoinsPair(int inviter)
        {
            int partner = pairB;
            string partnerName = pairBName;

            // The seat's recorded name is reused rather than re-read from the room, so a seat
            // keeps the name it was seated under.
            targetActor = pairA;
            targetName = pairAName;
            guests.Add(partner);
            guestNames[partner] = partnerName;
            // Clearing pairA switches HostScope and Members() to the 1-on-1 branch. The host is
            // then added to the roster when InstallHost runs below.
            pairA = 0;
            pairB = 0;
            pairAName = string.Empty;
            pairBName = string.Empty;

            InstallHost(PrivateVoiceChannel.RoomName, PrivateVoiceChannel.Epoch);
            PublishConnected();

            Plugin.Logger.LogInfo($"Private voice channel: the host joined the pair at actor {inviter}'s invitation");
            Broadcast();

            AuditEvents.Voice1on1Joined(NameOf(inviter), NameOf(HostActor));
            return true;
        }

        // The host's own notices: a pair's lifecycle goes out direct, a
        // group's as a reply.
        private static void TellHost(string text, bool pair)
        {
            if (pair)
            {
                NotificationCenter.EnqueueDirect(text, ModStyle.SevInfo);
                return;
            }

            NotificationCenter.EnqueueReply(text, ModStyle.SevInfo);
        }

        // Remove a guest, or the 1-on-1's target when a guest can take its
        // seat - rotates the key to exclude them. False when nothing was
        // removed; a pair's seats are never removed here.
        internal static bool RemoveMember(int actor)
        {
            if (!SemiFunc.IsMasterClient() || !PrivateVoiceChannel.Active) return false;
            if (pairA > 0) return false;

            if (guests.Remove(actor))
            {
                guestNames.Remove(actor);
                Rekey("member removed", removed: actor, removedReason: "removed");
                return true;
            }

            return actor == targetActor && guests.Count > 0 && ReplaceSeat(actor, reason: "removed");
        }

        // A participant gives up their place on the call.
        internal static bool LeaveCall(int sender)
        {
            if (!SemiFunc.IsMasterClient() || !PrivateVoiceChannel.Active) return false;

            bool twoSided = pairA > 0;
            string leftName;

            if (guests.Contains(sender))
            {
                leftName = GuestName(sender);
                guests.Remove(sender);
                guestNames.Remove(sender);

                // The pair closes when the departing guest was the only thing keeping it valid
                // under the pair policy. Re-keying it would leave a call that may not stand.
                if (twoSided && !PairGroupHolds())
                {
                    Plugin.Logger.LogInfo($"Private voice channel: actor {sender} left the call, which had no moderator left on it");
                    Close("hangup", endedBy: sender);
                    return true;
                }

                Rekey("member hung up", removed: sender, removedReason: "");
            }
            else if (guests.Count > 0 && IsSeat(sender))
            {
                leftName = SeatName(sender);

                // Promote the youngest guest into the seat.
                if (!ReplaceSeat(sender, reason: ""))
                {
                    return false;
                }

                // A pair left without a moderator closed inside ReplaceSeat.
                if (!PrivateVoiceChannel.Active) return true;
            }
            else
            {
                return false;
            }

            Plugin.Logger.LogInfo($"Private voice channel: actor {sender} left the call");

            TellHost(Loc.T("{0} left the call", leftName), pair: twoSided);
            return true;
        }

        // Moves the next guest into the seat that lost its actor. False when
        // the actor holds no seat or no guest can take it.
        private static bool ReplaceSeat(int failed, string reason)
        {
            if (!IsSeat(failed)) return false;

            int replacement = NextGuest();
            if (replacement == 0) return false;

            bool inPair = pairA > 0;

            // Only a seat that left the room is announced.
            string leftName = !InRoom(failed) ? SeatName(failed) : null;
            // A limited 1-on-1 window belongs to its caller. It ends when that caller loses the
            // seat, even though the call goes on.
            if (Voice1on1Invites.LimitedCaller == failed) Voice1on1Sync.EndLimited(Time.realtimeSinceStartup);

            string replacementName = GuestName(replacement);
            guests.Remove(replacement);
            guestNames.Remove(replacement);

            if (failed == targetActor)
            {
                targetActor = replacement;
                targetName = replacementName;
            }
            else if (failed == pairA)
            {
                pairA = replacement;
                pairAName = replacementName;
            }
            else
            {
                pairB = replacement;
                pairBName = replacementName;
            }

            PruneGuests();
            if (inPair && !PairGroupHolds())
            {
                // An empty reason means the seat's actor hung up themselves. Any other reason
                // means they were removed or failed.
                CloseGroupLost(failed, hungUp: reason == "");
                return true;
            }

            Rekey("partner replaced", removed: failed, removedReason: reason);

            if (leftName != null)
            {
                TellHost(Loc.T("{0} left the call", leftName), pair: inPair);
            }
            return true;
        }

        // Refills a pair's seats whose actors may no longer voice, closing the
        // call when nobody can take a seat. True when the call changed or closed.
        private static bool RepairPair(string why)
        {
            bool changed = PruneGuests();
            // A guest who left owes a re-key even when pruning finds nothing more, because the
            // departed guest may still hold the old room name.
            changed |= rekeyOwed;
            int lastFailed = 0;

            // Both seats are checked in turn, so one repair can replace both. The Rekey then names
            // only the last failed seat as removed; an earlier failed seat still gets an off, but
            // with no reason.
            for (int seat = 0; seat < 2; seat++)
            {
                int actor = seat == 0 ? pairA : pairB;
                if (PlayerCalls.MayVoice(actor)) continue;

                int replacement = NextGuest();
                if (replacement == 0)
                {
                    // pairA and pairB still hold the failed actors at this point, so
                    // CloseSeatFailed can tell which one left the room.
                    CloseSeatFailed(pairA, pairB);
                    return true;
                }

                if (Voice1on1Invites.LimitedCaller == actor) Voice1on1Sync.EndLimited(Time.realtimeSinceStartup);

                if (!InRoom(actor))
                {
                    TellHost(Loc.T("{0} left the call", SeatName(actor)), pair: true);
                }

                string replacementName = GuestName(replacement);
                guests.Remove(replacement);
                guestNames.Remove(replacement);

                if (seat == 0)
                {
                    pairA = replacement;
                    pairAName = replacementName;
                }
                else
                {
                    pairB = replacement;
                    pairBName = replacementName;
                }

                lastFailed = actor;
                changed = true;
            }

            if (!PairGroupHolds())
            {
                CloseSeatFailed(pairA, pairB);
                return true;
            }

            if (!changed) return false;

            Rekey(why, removed: lastFailed, removedReason: lastFailed > 0 ? SeatFailedReason(lastFailed) : null);
            return true;
        }

        // Whether a pair call still stands, given its two seats' roles and
        // whether any guest is a moderator.
        private static bool PairGroupHolds()
        {
            bool moderatorGuest = false;
            foreach (var guest in guests)
            {
                if (PlayerCalls.RoleOf(guest) == CallRole.Moderator)
                {
                    moderatorGuest = true;
                    break;
                }
            }
            // A guest moderator can keep a pair valid even when neither seat alone satisfies the
            // policy.
            return PlayerCallPolicy.PairHolds(PlayerCalls.RoleOf(pairA), PlayerCalls.RoleOf(pairB), moderatorGuest);
        }

        private static void CloseGroupLost(int failed, bool hungUp)
        {
            Plugin.Logger.LogInfo($"Private voice channel: no moderator left on the call after actor {failed} went - closing");
            if (hungUp)
            {
                Close("hangup", endedBy: failed);
                return;
            }
            CloseSeatFailed(failed, 0);
        }

        // The guest to take over a seat: the lowest actor number that may
        // still voice and is in the room, or 0 when nobody is left.
        private static int NextGuest()
        {
            int next = 0;
            foreach (var guest in guests)
            {
                // The lowest actor number wins, so for example guests 7, 4 and 9 give 4. Guests
                // who left but are still unpruned are skipped.
                if (PlayerCalls.MayVoice(guest) && InRoom(guest) && (next == 0 || guest < next)) next = guest;
            }
            return next;
        }

        private static bool IsSeat(int actor) => actor > 0
            && (actor == targetActor || actor == pairA || actor == pairB);

        // The name a seat's actor was seated under.
        private static string SeatName(int actor) => actor == targetActor
            ? targetName
            : actor == pairA ? pairAName : pairBName;

        // A nickname from the guest's own time on the channel, falling back to
        // the room.
        private static string GuestName(int actor)
            => guestNames.TryGetValue(actor, out var name) ? name : NameOf(actor);

        // Drops guests who left the room or may no longer voice, telling the
        // host about those who left. On the lobby channel a guest who is now
        // an authorized moderator is a plain member and drops quietly.
        // True when the composition changed.
        private static bool PruneGuests()
        {
            if (guests.Count == 0) return false;

            bool changed = false;
            // This is the lobby channel. A guest who has since become an authorized moderator is
            // already a member through the roll, so it drops quietly without counting as a change.
            bool hostAlone = targetActor == 0 && pairA == 0;

            foreach (var guest in new List<int>(guests))
            {
                if (hostAlone && AuthorizedActors.IsModeratorActor(guest))
                {
                    guests.Remove(guest);
                    guestNames.Remove(guest);
                }
                else if (!InRoom(guest) || !PlayerCalls.MayVoice(guest))
                {
                    // Only a departure is announced. A guest who lost permission to voice while
                    // still present drops silently.
                    if (!InRoom(guest) && guestNames.TryGetValue(guest, out var name))
                    {
                        TellHost(Loc.T("{0} left the call", name), pair: pairA > 0);
                    }
                    guests.Remove(guest);
                    guestNames.Remove(guest);
                    changed = true;
                }
            }
            return changed;
        }

        // A seat that failed while its actor is still in the room was the
        // host's doing; one that left has no reason.
        private static string SeatFailedReason(int actor)
        {
            return InRoom(actor) ? "host" : null;
        }

        // Closes because a seat failed, naming whichever seat left the room.
        private static void CloseSeatFailed(int seatA, int seatB)
        {
            // This prefers seatA. Calling it with seatB as 0 checks only seatA, and the host is
            // named as the cause when both seats are still present.
            int leftSeat = !InRoom(seatA) ? seatA : seatB > 0 && !InRoom(seatB) ? seatB : 0;
            if (leftSeat > 0)
            {
                Close("left", endedBy: leftSeat);
            }
            else
            {
                Close("host", 0);
            }
        }

        private static void ClearGuests()
        {
            guests.Clear();
            guestNames.Clear();
            // An owed re-key only concerned guests that this call has now lost, so it is cleared
            // with them.
            rekeyOwed = false;
        }

        // ---- Re-keying ------------------------------------------------------

        // Regenerates the room and bumps the epoch in one step. The removed
        // actor's off carries removedReason.
        private static void Rekey(string why, int removed, string removedReason)
        {
            if (!PrivateVoiceChannel.Active) return;

            var previous = PrivateVoiceChannel.MemberActors();
            epoch++;
            pendingLeaveRotateAt = -1f;
            rekeyOwed = false;

            // A 1-on-1's limited window survives a re-key.
            Voice1on1Invites.RebindLimitEpoch(epoch - 1, epoch);

            connectedActors.Clear();
            InstallHost(PrivateVoiceChannel.GenerateRoomName(), epoch);
            PublishConnected();

            Plugin.Logger.LogInfo($"Private voice channel key rotated ({why}, room {PrivateVoiceChannel.Fingerprint(PrivateVoiceChannel.RoomName)}, epoch {epoch})");
            AuditEvents.PrivateVoiceRotated();

            // Whoever held the voice a moment ago and is not in the new room
            // gets an off; the rest get the new key.
            foreach (var actor in previous)
            {
                if (!PrivateVoiceChannel.IsMemberActor(actor))
                {
                    // Only the removed actor's off carries removedReason. Others dropped along
                    // with it, such as guests who failed to voice, get a plain off.
                    SendOffTo(actor, actor == removed ? removedReason : null);
                }
            }
            Broadcast();
        }

        // Re-checks the channel's membership and rotates the key: a pair is
        // repaired, a 1-on-1 whose target may no longer voice is handed to a
        // guest or closed, and the lobby channel always re-keys.
        internal static void Rotate(string reason)
        {
            if (!SemiFunc.IsMasterClient() || !PrivateVoiceChannel.Active) return;

            if (pairA > 0)
            {
                RepairPair(reason);
                return;
            }

            if (targetActor > 0)
            {
                if (!PlayerCalls.MayVoice(targetActor))
                {
                    if (!ReplaceSeat(targetActor, SeatFailedReason(targetActor)))
                    {
                        CloseSeatFailed(targetActor, 0);
                    }
                    return;
                }
                if (PruneGuests() || rekeyOwed)
                {
                    Rekey(reason, removed: 0, removedReason: null);
                }
                return;
            }

            // The lobby channel always re-keys because a departure from the roll cannot be seen
            // from guests alone. The prune result is therefore ignored.
            PruneGuests();

            var previous = PrivateVoiceChannel.MemberActors();
            epoch++;
            pendingLeaveRotateAt = -1f;
            rekeyOwed = false;
            connectedActors.Clear();

            InstallHost(PrivateVoiceChannel.GenerateRoomName(), epoch);
            PublishConnected();

            Plugin.Logger.LogInfo($"Private voice channel key rotated ({reason}, room {PrivateVoiceChannel.Fingerprint(PrivateVoiceChannel.RoomName)}, epoch {epoch})");
            AuditEvents.PrivateVoiceRotated();

            foreach (var actor in previous)
            {
                if (!PrivateVoiceChannel.IsMemberActor(actor))
                {
                    SendOffTo(actor, null);
                }
            }
            Broadcast();
        }

        // ---- Host side: apply a presence report -------------------------------

        // A member's report of its connected state for an epoch. Reports for
        // another epoch are ignored; a burst from one reporter is coalesced
        // into one broadcast per interval.
        internal static void NotePresence(int actorNumber, int reportedEpoch, bool connected)
        {
            if (!SemiFunc.IsMasterClient() || !PrivateVoiceChannel.Active) return;

            if (reportedEpoch != epoch) return;

            var now = Time.realtimeSinceStartup;
            // A report counts as coalesced when its reporter already broadcast within the last
            // interval. For example, a broadcast at t=10.0 followed by a report at t=10.4 is
            // deferred to t=11.0.
            bool coalesced = presenceBroadcastAt.TryGetValue(actorNumber, out float burstStart)
                && now - burstStart < PresenceBroadcastIntervalSeconds;
            // The roster is updated at once even when coalesced; only the broadcast is held. A
            // report that changes nothing leaves the burst state untouched.
            if (!NotePresenceDirect(actorNumber, connected, broadcast: !coalesced)) return;

            if (!coalesced)
            {
                presenceBroadcastAt[actorNumber] = now;
                return;
            }

            presenceCoalesced.Add(actorNumber);
            float dueAt = burstStart + PresenceBroadcastIntervalSeconds;
            // One due time serves every coalesced reporter and is kept at the earliest one. A
            // single broadcast carries all of their latest state.
            if (presenceBroadcastDueAt < 0f || dueAt < presenceBroadcastDueAt)
            {
                presenceBroadcastDueAt = dueAt;
            }
        }

        // Host-side Update cadence: sends the coalesced broadcast once due.
        internal static void TickPresenceBroadcast()
        {
            if (presenceBroadcastDueAt < 0f) return;
            if (!SemiFunc.IsMasterClient() || !PrivateVoiceChannel.Active)
            {
                presenceBroadcastDueAt = -1f;
                presenceCoalesced.Clear();
                return;
            }

            var now = Time.realtimeSinceStartup;
            if (now < presenceBroadcastDueAt) return;

            presenceBroadcastDueAt = -1f;
            foreach (var actor in presenceCoalesced)
            {
                // Every reporter whose update went out in this broadcast starts a new interval
                // now, so a burst cannot repeat at once.
                presenceBroadcastAt[actor] = now;
            }
            presenceCoalesced.Clear();
            Broadcast();
        }

        internal static void ResetPresenceLimit()
        {
            presenceBroadcastAt.Clear();
            presenceCoalesced.Clear();
            presenceBroadcastDueAt = -1f;
        }

        internal static void ForgetPresenceActor(int actorNumber)
        {
            presenceBroadcastAt.Remove(actorNumber);
            presenceCoalesced.Remove(actorNumber);
        }

        // Records presence for the host's own actor; never coalesced.
        internal static void NoteLocalPresence(bool connected)
        {
            if (!SemiFunc.IsMasterClient() || !PrivateVoiceChannel.Active) return;
            var local = PhotonNetwork.LocalPlayer;
            if (local == null) return;
            NotePresenceDirect(local.ActorNumber, connected);
        }

        private static bool NotePresenceDirect(int actorNumber, bool connected, bool broadcast = true)
        {
            if (!PrivateVoiceChannel.IsMemberActor(actorNumber)) return false;

            bool changed = connected ? connectedActors.Add(actorNumber) : connectedActors.Remove(actorNumber);
            if (!changed) return false;

            PublishConnected();
            if (broadcast) Broadcast();
            return true;
        }

        private static void PublishConnected()
        {
            var connected = new int[connectedActors.Count];
            connectedActors.CopyTo(connected);
            PrivateVoiceChannel.SetConnected(connected);
        }

        // ---- Host side: departure detection -----------------------------------

        // A player left the room. A guest of a 1-on-1 or pair owes a re-key at
        // the next rotate; a lobby-channel member schedules a debounced re-key.
        internal static void NoteMemberLeft(int actorNumber)
        {
            // This runs before the host check, so a departed player never keeps an owed ack, even
            // on a client that is no longer host.
            offOwed.Remove(actorNumber);
            if (!SemiFunc.IsMasterClient() || !PrivateVoiceChannel.Active) return;

            // A departed guest of a 1-on-1 or pair is only marked owing, and the next Rotate or
            // Resync re-keys. A departed seat is handled by the seat repair paths instead.
            if ((targetActor > 0 || pairA > 0) && guests.Contains(actorNumber))
            {
                rekeyOwed = true;
                return;
            }
            if (targetActor > 0 || pairA > 0) return;
            if (!PrivateVoiceChannel.IsMemberActor(actorNumber)) return;
            // The first departure sets the deadline and later ones ride on it. For example, leaves
            // at t=5 and t=6 produce a single re-key at t=7.5.
            if (pendingLeaveRotateAt >= 0f) return;

            pendingLeaveRotateAt = Time.realtimeSinceStartup + LeaveRotateDebounceSeconds;
            Plugin.Logger.LogInfo("Private voice channel: a member left - re-key scheduled");
        }

        // Host-side Update cadence: sends held acks and runs a due leave re-key.
        internal static void TickPendingRotate()
        {
            // Held acks are flushed every tick, even when no re-key is pending.
            FlushOwed();
            if (pendingLeaveRotateAt < 0f) return;
            if (!SemiFunc.IsMasterClient() || !PrivateVoiceChannel.Active)
            {
                pendingLeaveRotateAt = -1f;
                return;
            }
            if (Time.realtimeSinceStartup < pendingLeaveRotateAt) return;

            pendingLeaveRotateAt = -1f;
            Rotate("member left");
        }

        // Brings the channel in line with the room without rotating when
        // nothing requires it: the membership is reinstalled on the same room
        // name and the current state resent.
        internal static void Resync()
        {
            if (!SemiFunc.IsMasterClient() || !PrivateVoiceChannel.Active) return;

            if (targetActor > 0 && !PlayerCalls.MayVoice(targetActor))
            {
                if (!ReplaceSeat(targetActor, SeatFailedReason(targetActor)))
                {
                    CloseSeatFailed(targetActor, 0);
                }
                return;
            }

            // RepairPair returns false when nothing changed. In that case Resync goes on to
            // reinstall the membership and resend the state.
            if (pairA > 0 && RepairPair("a member left")) return;

            if (PruneGuests() || rekeyOwed)
            {
                Rekey("a member left", removed: 0, removedReason: null);
                return;
            }

            InstallHost(PrivateVoiceChannel.RoomName, PrivateVoiceChannel.Epoch);
            // This keeps connected state only for actors still on the reinstalled roster, so no
            // new epoch is needed.
            connectedActors.RemoveWhere(actor => !PrivateVoiceChannel.IsMemberActor(actor));
            PublishConnected();
            Broadcast();
        }

        // ---- Sending ------------------------------------------------------------

        // Sends one player the current state: the channel to a member, an off
        // to anyone else.
        internal static void SendTo(int actorNumber)
        {
            if (!SemiFunc.IsMasterClient()) return;

            if (!PrivateVoiceChannel.Active || !PrivateVoiceChannel.IsMemberActor(actorNumber))
            {
                // Anyone who is not a member gets a plain off, even when no channel is open.
                SendOffTo(actorNumber, null);
                return;
            }

            SendOn(new[] { actorNumber });
        }

        private static void Broadcast()
        {
            SendOn(PrivateVoiceChannel.MemberActors());
        }

        private static void SendOn(int[] actors)
        {
            if (!PrivateVoiceChannel.Active || actors.Length == 0) return;

            // While sends are blocked, the broadcast is only flagged. FlushOwed later sends the
            // state current at flush time, not the state at the moment it was held.
            if (!CommandSender.CanSend)
            {
                OweBroadcast();
                return;
            }

            // The ack layout is: "1", room name, epoch, member CSV, connected CSV, scope token,
            // remaining limit seconds. The member list is read from the channel rather than from
            // actors, so a single-actor SendTo still tells that actor the whole roster.
            object[] ack =
            {
                "1",
                PrivateVoiceChannel.RoomName,
                PrivateVoiceChannel.Epoch.ToString(),
                string.Join(",", PrivateVoiceChannel.MemberActors()),
                ConnectedCsv(),
                PrivateVoiceChannel.ScopeToken(HostScope),
                LimitRemainingArg(),
            };

            // On the lobby channel a guest is told it sits on a group.
            if (HostScope == PrivateVoiceScope.Team && guests.Count > 0)
            {
                var members = new List<int>(actors.Length);
                var guestActors = new List<int>();
                foreach (var actor in actors)
                {
                    (guests.Contains(actor) ? guestActors : members).Add(actor);
                }

                if (members.Count > 0)
                {
                    CommandSender.SendToActors("PrivateVoiceAck", ack, members.ToArray());
                }
                if (guestActors.Count > 0)
                {
                    var guestAck = (object[])ack.Clone();
                    // Index 5 is the scope token slot in the ack layout above. Only that field
                    // differs for guests, so the clone shares every other value with the members'
                    // ack.
                    guestAck[5] = "group";
                    CommandSender.SendToActors("PrivateVoiceAck", guestAck, guestActors.ToArray());
                }
                return;
            }

            CommandSender.SendToActors("PrivateVoiceAck", ack, actors);
        }

        private static void SendOff(int[] actors, string closeReason)
        {
            if (actors.Length == 0) return;

            if (!CommandSender.CanSend)
            {
                foreach (var actor in actors)
                {
                    OweOff(actor, closeReason);
                }
                return;
            }

            // The off is padded to eight fields so the close reason sits at index 7. The plain off
            // in SendOffTo sends only four fields and so carries no reason.
            CommandSender.SendToActors("PrivateVoiceAck", new object[] { "0", "", "0", "", "", "", "", closeReason }, actors);
        }

        private static string LimitRemainingArg()
        {
            if (!Voice1on1Invites.LimitMatches(PrivateVoiceChannel.Active, PrivateVoiceChannel.Epoch)) return "";
            return Voice1on1Invites.LimitRemainingSeconds(Time.realtimeSinceStartup).ToString();
        }

        private static string ConnectedCsv()
        {
            if (connectedActors.Count == 0) return "";
            var connected = new int[connectedActors.Count];
            connectedActors.CopyTo(connected);
            return string.Join(",", connected);
        }

        // An off to one actor; with a reason it carries the close cause.
        private static void SendOffTo(int actorNumber, string reason)
        {
            if (reason != null)
            {
                SendOff(new[] { actorNumber }, reason);
                return;
            }

            if (!CommandSender.CanSend)
            {
                OweOff(actorNumber, null);
                return;
            }

            CommandSender.SendToActors("PrivateVoiceAck", new object[] { "0", "", "0", "" }, new[] { actorNumber });
        }

        // ---- Held acks ----------------------------------------------------------

        private static void OweBroadcast()
        {
            NoteOwing();
            broadcastOwed = true;
        }

        // A close reason replaces whatever was owed; a plain off never
        // overwrites one.
        private static void OweOff(int actor, string closeReason)
        {
            NoteOwing();
            if (closeReason != null)
            {
                offOwed[actor] = closeReason;
                return;
            }
            // TryAdd keeps an existing close cause. A later plain off for the same actor therefore
            // cannot erase the reason they were dropped.
            offOwed.TryAdd(actor, "");
        }

        // Logged once, when the first ack is held.
        private static void NoteOwing()
        {
            if (broadcastOwed || offOwed.Count > 0) return;
            Plugin.Logger.LogInfo("Private voice channel: acks held - nothing can be sent until the scene change completes");
        }

        // Sends the held offs to players still in the room who are not members
        // of the current channel, grouped by reason, then the held broadcast.
        private static void FlushOwed()
        {
            if (!broadcastOwed && offOwed.Count == 0) return;

            if (!SemiFunc.IsMasterClient())
            {
                ClearOwed();
                return;
            }

            if (!CommandSender.CanSend) return;

            bool broadcast = broadcastOwed;
            Dictionary<string, List<int>> offsByReason = null;
            int offCount = 0;
            var room = PhotonNetwork.CurrentRoom;

            foreach (var owed in offOwed)
            {
                int actor = owed.Key;
                // An actor who became a member again before the flush is skipped. The held
                // broadcast will give them the channel, and an off would contradict it.
                if (PrivateVoiceChannel.IsMemberActor(actor)) continue;
                if (room?.GetPlayer(actor) == null) continue;

                // Ordinal comparison keeps distinct reason strings in separate groups, so each
                // group's actors receive the exact reason they were owed.
                offsByReason ??= new Dictionary<string, List<int>>(System.StringComparer.Ordinal);
                if (!offsByReason.TryGetValue(owed.Value, out var reasonActors))
                {
                    reasonActors = new List<int>();
                    offsByReason.Add(owed.Value, reasonActors);
                }
                reasonActors.Add(actor);
                offCount++;
            }

            // The owed state is cleared before sending. SendOff and Broadcast can only re-owe if
            // CanSend turns false again, which keeps this from looping.
            ClearOwed();

            var summary = new StringBuilder();
            if (offsByReason != null)
            {
                foreach (var group in offsByReason)
                {
                    summary.Append(summary.Length == 0 ? " [" : ", ")
                        .Append(group.Key.Length > 0 ? group.Key : "no reason")
                        .Append(' ')
                        .Append(group.Value.Count);
                }
            }
            // For example, two offs for "host" and one with no reason log as "3 off [host 2, no
            // reason 1]".
            if (summary.Length > 0) summary.Append(']');

            string broadcastNote = broadcast ? ", current state to the members" : "";
            Plugin.Logger.LogInfo($"Private voice channel: sending the held acks ({offCount} off{summary}{broadcastNote})");

            if (offsByReason != null)
            {
                foreach (var group in offsByReason)
                {
                    SendOff(group.Value.ToArray(), group.Key);
                }
            }

            if (broadcast) Broadcast();
        }

        private static void ClearOwed()
        {
            broadcastOwed = false;
            offOwed.Clear();
        }

        /// <summary>
        /// Reset leaves the presence coalescing state and the connected-actor guard alone;
        /// ResetPresenceLimit clears the coalescing state on its own. The epoch restarts at 0, so
        /// the next channel opened is epoch 1.
        /// </summary>
        internal static void Reset()
        {
            epoch = 0;
            targetActor = 0;
            targetName = string.Empty;
            pairA = 0;
            pairB = 0;
            pairAName = string.Empty;
            pairBName = string.Empty;
            ClearGuests();
            connectedActors.Clear();
            pendingLeaveRotateAt = -1f;
            ClearOwed();
        }
    }
}
