/*
 * Runs on the master client and turns 1-on-1 call requests, replies and cancels into outcomes. A
 * request passes a fixed chain of policy, cooldown, channel and version checks before
 * Voice1on1Invites opens the pending invitation, and results go back as Voice1on1Status messages.
 * An accepted reply is re-checked, may start a limited-call clock, and opens the channel through
 * PrivateVoiceSync. Every outgoing message goes through Deliver, which holds messages in order
 * while CommandSender cannot send. Tick flushes held messages, expires invitations and enforces
 * the time limit.
 */
using System.Collections.Generic;
using SharePermissions.Core;
using SharePermissions.Players;

namespace SharePermissions.Net;

/// <summary>
/// Master-client end of 1-on-1 calls: answers requests, holds invitations, throttles retries,
/// enforces the time limit, and holds replies while nothing can be sent.
/// The embed itself is PrivateVoiceSync's.
/// </summary>
internal static class Voice1on1Sync
{
    // Oldest client version that shows the 1-on-1 consent dialog.
    private const string Voice1on1MinVersion = "2.8.0";
    // Oldest client version that understands the "cooldown" status.
    private const string Voice1on1CooldownMinVersion = "2.15.0";
    // This mod's own version, compared against the minimums above.
    private const string ModVersion = "2.51.1";
    // Replies held while nothing can be sent are capped at this many.
    private const int MaxOwedSends = 32;
    /// <summary>
    /// Id of the one invitation whose delivery or answer was blocked, 0 for none; an expiry of this
    /// id is told not to hold the pair.
    /// </summary>
    private static int impairedInviteId;

    // Replies that could not be sent yet: (actor, wire, args, freshInviteId, cooldown).
    private static readonly List<(int actor, string wire, object[] args, int freshInviteId, bool cooldown)> owedSends = new();

    // The local (host) actor number, or -1 outside a room.
    private static int HostActor
    {
        // Yields -1 when there is no local player, so it never equals a real actor number.
        get => Photon.Pun.PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
    }

    /// <summary>
    /// Master only. The flood guard runs first, so even a self-call passes through it. A join
    /// request branches off before the policy verdict; a plain request is then checked against the
    /// verdict, the requester's cooldown, a busy channel, presence and the target's version. Only
    /// the flood guard, a self-call, a failed slot after its own reply, and a Drop whose target has
    /// left end with no reply.
    /// </summary>
    internal static void HandleRequest(int requester, int target, bool join = false)
    {
        if (!SemiFunc.IsMasterClient()) return;
        float now = UnityEngine.Time.realtimeSinceStartup;
        // Per-actor flood guard.
        if (!Voice1on1Invites.AllowRequest(requester, now)) return;
        if (requester == target) return;
        if (join)
        {
            HandleJoinRequest(requester, target, now);
            return;
        }
        bool targetIsHost = target == HostActor;

        RequestVerdict verdict = PlayerCallPolicy.CheckRequest(PlayerCalls.RoleOf(requester),
            PlayerCalls.RoleOf(target), PlayerCalls.IsPresent(target), PlayerCalls.PlayersMayCall);

        if (verdict == RequestVerdict.Drop)
        {
            // Only a target still in the room gets an answer; otherwise there is nobody to name.
            if (target > 0 && InRoom(target))
            {
                Plugin.Logger.LogInfo($"1-on-1 request from actor {requester} refused - actor {target} cannot be called (answered busy)");
                SendStatus(requester, "busy", target);
            }
            return;
        }
        if (verdict == RequestVerdict.Closed)
        {
            Plugin.Logger.LogInfo($"1-on-1 request from actor {requester} refused - players may not call the team right now");
            SendStatus(requester, "closed", target);
            return;
        }

        // The cooldown after a limited call is checked before a slot is opened.
        int cooling = Voice1on1Invites.CooldownRemaining(requester, now);
        if (cooling > 0)
        {
            SendCooldown(requester, target, cooling);
            return;
        }
        if (PrivateVoiceChannel.Active)
        {
            SendStatus(requester, "busy", target);
            return;
        }
        // NotReady is answered only after the cooldown and busy checks, which take precedence.
        if (verdict == RequestVerdict.NotReady)
        {
            Plugin.Logger.LogInfo($"1-on-1 request from actor {requester} answered busy - actor {target} is not present here (loading or a ghost)");
            SendStatus(requester, "busy", target);
            return;
        }
        // A client older than the minimum cannot show the 1-on-1 consent dialog.
        if (!VersionSupports(target))
        {
            SendStatus(requester, "unsupported", target);
            return;
        }

        // OpenSlot has already answered the requester when it fails.
        if (!OpenSlot(requester, target, now, false, out int id)) return;
        AuditEvents.Voice1on1Requested(NameOf(requester), NameOf(target));
        if (!targetIsHost)
        {
            // The host answers its own invitation locally, so it is not sent one.
            SendInvite(target, id, requester, 30);
        }
        // The requester is told "pending" even when the target is the host.
        SendStatus(requester, "pending", target);
    }

    // Opens a requester->target invitation and tells the requester why, if it cannot.
    private static bool OpenSlot(int requester, int target, float now, bool join, out int id)
    {
        // Each refusal maps to one status, e.g. DeclineCooldown answers "declined" and
        // NoAnswerCooldown answers "expired".
        switch (Voice1on1Invites.TryOpen(requester, target, now, out id, join))
        {
            case Voice1on1Refusal.None: return true;
            case Voice1on1Refusal.Busy:
                SendStatus(requester, "busy", target); return false;
            case Voice1on1Refusal.DeclineCooldown:
                SendStatus(requester, "declined", target); return false;
            case Voice1on1Refusal.NoAnswerCooldown:
                SendStatus(requester, "expired", target); return false;
        }
        // Any other refusal value returns false without a reply.
        return false;
    }

    private static void HandleJoinRequest(int requester, int target, float now)
    {
        bool targetIsHost = target == HostActor;
        // Only roles that MayInviteToCall allows may ask to add someone, and the refusal is sent
        // only while the target is still in the room.
        if (!PlayerCallPolicy.MayInviteToCall(PlayerCalls.RoleOf(requester)))
        {
            Plugin.Logger.LogInfo($"Join request from actor {requester} refused - only a moderator may invite someone into a call");
            if (InRoom(target)) SendStatus(requester, "busy", target);
            return;
        }
        if (!PrivateVoiceSync.IsOnCall(requester))
        {
            // A join request can trail the requester's own drop from the call.
            Plugin.Logger.LogInfo($"Join request from actor {requester} refused - it is on no call");
            // The status names the requester itself as the other party, since there is no call to
            // extend.
            SendStatus(requester, "cancelled", requester);
            return;
        }
        // The host's role is taken as Host directly rather than looked up.
        var targetRole = targetIsHost ? CallRole.Host : PlayerCalls.RoleOf(target);
        // The target must have a role and not already be a channel member; a plain player must
        // also be present, and the call must have room.
        bool eligible = targetRole != CallRole.None && !PrivateVoiceChannel.IsMemberActor(target)
            && (targetRole != CallRole.Player || PlayerCalls.IsPresent(target)) && PrivateVoiceSync.HasRoomOnCall;
        if (!eligible)
        {
            Plugin.Logger.LogInfo($"Join request from actor {requester} answered busy - actor {target} cannot be added now");
            if (InRoom(target)) SendStatus(requester, "busy", target);
            return;
        }

        // The host always accepts a join invitation; any other target must be one that
        // CallCapableActors lists as accepting join invitations.
        if (!targetIsHost && !CallCapableActors.AcceptsJoinInvites(target))
        {
            SendStatus(requester, "unsupported", target);
            return;
        }
        // join is passed as true, so the invitation is recorded as a join, which HandleReply later
        // reads through PendingJoin.
        if (!OpenSlot(requester, target, now, true, out int id)) return;

        Plugin.Logger.LogInfo($"Join request from actor {requester}: actor {target} invited into the call");
        // The host reaches its own handler directly, so it never receives this invitation.
        if (!targetIsHost) SendInvite(target, id, requester, 30, join: true);
        SendStatus(requester, "pending", target);
    }

    /// <summary>
    /// Re-checks everything at the moment of the answer. The &amp;&amp; chain stops at the first
    /// false, so AddByInvite runs last and only once every other check holds. If anything fails,
    /// requester is told "busy" and target is told of the refusal.
    /// </summary>
    private static void HandleJoinAccept(int requester, int target)
    {
        // Only a moderator holding the 1-on-1 capability may bring someone into a call.
        var requesterRole = PlayerCalls.RoleOf(requester);
        // Both the moderator role and the Voice1on1 bit in the capabilities of the token bound to
        // the actor are required; a moderator whose token lacks the bit fails.
        bool authorized = requesterRole == CallRole.Moderator
            && (PromotedTokenStore.CapsFor(AuthorizedActors.TokenFor(requester))
                & ModeratorCaps.Voice1on1) != 0;
        bool accepted = authorized
            && PlayerCallPolicy.MayInviteToCall(requesterRole)
            && InRoom(requester) && PrivateVoiceSync.IsOnCall(requester)  // the inviter is still on the call
            && (target == HostActor || InRoom(target))                     // and the invitee is still here
            && PrivateVoiceSync.AddByInvite(target, requester);
        if (accepted) return;
        Plugin.Logger.LogInfo("Join accept refused - the invitation no longer holds");
        SendStatus(requester, "busy", target);
        TellTargetRefused(target, requester);
    }

    internal static void HandleReply(int sender, int id, bool accept)
    {
        if (!SemiFunc.IsMasterClient()) return;
        float now = UnityEngine.Time.realtimeSinceStartup;
        // Decline confirms that id and sender match the pending invitation; only then is the
        // requester told "declined", with the sender as the other party.
        if (!accept)
        {
            if (!Voice1on1Invites.Decline(id, sender, now, out int requester)) return;
            Plugin.Logger.LogInfo($"1-on-1 invite declined by actor {sender}");
            SendStatus(requester, "declined", sender);
            return;
        }

        // This is read before TryAccept runs, so the join-or-plain choice reflects the invitation
        // as it stood when the reply arrived.
        bool joining = Voice1on1Invites.PendingJoin;
        if (!Voice1on1Invites.TryAccept(id, sender, out int accepted, out int withWhom)) return;

        if (joining)
        {
            HandleJoinAccept(accepted, withWhom);
            return;
        }

        // The host has no RoleOf entry here; it is passed to the policy as CallRole.Host and is
        // exempt from the in-room check.
        bool withHost = withWhom == HostActor;
        var acceptRole = PlayerCalls.RoleOf(accepted);
        bool callerPermitted = acceptRole == CallRole.Moderator
            && (PromotedTokenStore.CapsFor(AuthorizedActors.TokenFor(accepted))
                & ModeratorCaps.Voice1on1) != 0;
        // Both roles and the player-call setting are re-checked at the moment of the answer:
        // any of them may have changed while the invitation dialog was open.
        bool playersMayCall = PlayerCalls.PlayersMayCall;
        bool maySend = PlayerCallPolicy.MayOpenAtAccept(
            acceptRole, callerPermitted, withHost ? CallRole.Host : PlayerCalls.RoleOf(withWhom),
            playersMayCall)
            && !PrivateVoiceChannel.Active && InRoom(accepted) && (withHost || InRoom(withWhom));
        // When the refusal comes from a plain player while player calls are off, the answer is
        // "closed"; every other refusal answers "busy".
        if (!maySend)
        {
            // A restriction change is the Closed state, not "busy".
            bool restricted = acceptRole == CallRole.Player && !playersMayCall;
            Plugin.Logger.LogInfo($"1-on-1 accept refused - {(restricted ? "players may not call the team right now" : "the request no longer holds")}");
            SendStatus(accepted, restricted ? "closed" : "busy", withWhom);
            TellTargetRefused(withWhom, accepted);
            return;
        }

        // A limited role starts the call clock and its following cooldown.
        if (PlayerCallPolicy.IsLimited(acceptRole))
            Voice1on1Invites.BeginLimited(accepted, now,
                ModConfig.Voice1on1MaxMinutes.Value * 60f,
                ModConfig.Voice1on1CooldownMinutes.Value * 60f);
        // BeginLimited runs before the open, so a new call can be bound to the clock; minutes
        // become seconds, e.g. 5 and 10 give 300 s and 600 s. A failed open leaves the clock
        // unbound, and the check after this branch then aborts it.
        bool opened = withHost ? PrivateVoiceSync.OpenOneOnOne(accepted) : PrivateVoiceSync.OpenPair(accepted, withWhom);
        if (!opened)
        {
            Plugin.Logger.LogInfo("1-on-1 accept refused - the channel did not open");
            SendStatus(accepted, "busy", withWhom);
            TellTargetRefused(withWhom, accepted);
        }
        // A clock that was never bound to an open call is dropped - no call, no charge.
        if (Voice1on1Invites.LimitAwaitingBind) Voice1on1Invites.AbortLimited();
    }

    // Tells the other party that the call could not be opened; the host gets a notification.
    private static void TellTargetRefused(int target, int requester)
    {
        // The host is local, so it gets a notification instead of a network status.
        if (target == HostActor) { UI.NotificationCenter.EnqueueReply(Loc.T("The channel is busy"), UI.ModStyle.SevInfo); return; }
        if (InRoom(target)) SendStatus(target, "busy", requester);
    }

    // The host seated a requester directly, which answers that requester's pending request.
    internal static void NoteHostSeated(int actor)
    {
        if (!SemiFunc.IsMasterClient()) return;
        // Nothing is logged unless ResolveBySeat reports that the seated actor had a pending
        // request.
        if (!Voice1on1Invites.ResolveBySeat(actor, HostActor)) return;
        Plugin.Logger.LogInfo($"1-on-1 request from actor {actor} answered by a direct seat");
    }

    // Raised when the "Players may call" setting changes. Turning it off withdraws a
    // player's pending request without a cooldown.
    internal static void OnPlayersMayCallChanged()
    {
        // This acts only when the setting has just been turned off, an invitation is pending, and
        // its requester is a plain player.
        if (!Photon.Pun.PhotonNetwork.InRoom || !SemiFunc.IsMasterClient()) return;
        if (PlayerCalls.PlayersMayCall || !Voice1on1Invites.Pending) return;
        int caller = Voice1on1Invites.Requester;
        if (PlayerCalls.RoleOf(caller) != CallRole.Player) return;

        // Passing false here, where HandleCancel passes true and logs a 30 s hold, is what leaves
        // the pair without a cooldown.
        if (!Voice1on1Invites.CancelByRequester(caller, UnityEngine.Time.realtimeSinceStartup, false,
                out int id, out int peer)) return;
        Plugin.Logger.LogInfo($"1-on-1 request from actor {caller} withdrawn - players may no longer call the team");
        // Withdraw the target's invitation before telling the requester.
        if (peer != HostActor) SendInvite(peer, id, caller, 0);
        SendStatus(caller, "closed", peer);
    }

    // A requester's cancel withdraws its pending request; otherwise a cancel hangs up the
    // call the sender is on.
    internal static void HandleCancel(int sender, bool hangUp)
    {
        // Cancels are resolved in order: withdraw a pending request (unless hangUp), leave a group
        // call, end the host's 1-on-1, end a pair call, and finally confirm that there was nothing
        // to cancel.
        if (!SemiFunc.IsMasterClient()) return;
        float now = UnityEngine.Time.realtimeSinceStartup;
        if (!hangUp && Voice1on1Invites.CancelByRequester(sender, now, true, out int id, out int peer))
        {
            Plugin.Logger.LogInfo($"1-on-1 request from actor {sender} withdrawn - that pair is held for {30f:0} s");
            // Withdraw the target's invitation before telling the requester.
            if (peer != HostActor) SendInvite(peer, id, sender, 0);
            else UI.NotificationCenter.EnqueueReply(Loc.T("Request from {0} withdrawn", UI.ModerationActions.ActorNickname(sender)), UI.ModStyle.SevInfo);
            SendStatus(sender, "cancelled", peer);
            return;
        }
        // LeaveCall returning true means the sender's departure was handled there.
        if (PrivateVoiceSync.LeaveCall(sender)) return;
        if (PrivateVoiceSync.TargetActor == sender)
        {
            Plugin.Logger.LogInfo($"1-on-1 ended by actor {sender}");
            UI.NotificationCenter.EnqueueReply(Loc.T("{0} hung up", UI.ModerationActions.ActorNickname(sender)), UI.ModStyle.SevInfo);
            PrivateVoiceSync.Close("hangup", sender);
            return;
        }
        var pair = PrivateVoiceSync.PairActors;
        // A positive first actor means a pair call is open.
        if (pair.Item1 > 0 && (sender == pair.Item1 || sender == pair.Item2))
        {
            Plugin.Logger.LogInfo($"1-on-1 ended by actor {sender}");
            PrivateVoiceSync.Close("hangup", sender);
            return;
        }
        // Nothing to end: confirm the cancel, unless the sender still has a request pending.
        bool hasOutstanding = Voice1on1Invites.Pending && Voice1on1Invites.Requester == sender;
        // A sender that still has a request pending is not told "cancelled", so its pending state
        // is left alone.
        if (!hasOutstanding) SendStatus(sender, "cancelled", sender);

        // Re-send the channel state to the sender, throttled.
        if (sender == HostActor) return;
        if (!Voice1on1Invites.AllowCancelEcho(sender, now)) return;
        Plugin.Logger.LogInfo($"1-on-1: channel state re-sent to actor {sender} (a Cancel with nothing to end)");
        PrivateVoiceSync.SendTo(sender);
    }

    // Ends the time limit and tells the limited caller how long it must wait.
    internal static void EndLimited(float now)
    {
        // Read before EndLimited runs, so the caller is known whatever that call leaves in
        // LimitedCaller.
        int limited = Voice1on1Invites.LimitedCaller;
        Voice1on1Invites.EndLimited(now);
        // Nobody is told when there is no limited caller, when it is the host, or when it has left
        // the room.
        if (limited <= 0 || limited == HostActor || !InRoom(limited)) return;
        int cooling = Voice1on1Invites.CooldownRemaining(limited, now);
        if (cooling <= 0) return;
        Plugin.Logger.LogInfo($"1-on-1 limit: actor {limited} told of its {cooling} s wait");
        // FlushOwed recognises this message by its wire name and recomputes the wait, so a held
        // copy never reports a stale figure.
        Deliver(limited, "Voice1on1Wait", new object[] { cooling }, 0, false);
    }

    internal static void Tick()
    {
        if (!SemiFunc.IsMasterClient()) return;
        float now = UnityEngine.Time.realtimeSinceStartup;
        // Flushing first empties the queue, so replies made later in this tick can go out directly
        // instead of queuing behind older ones.
        FlushOwed(now);
        // An invitation pending while the host cannot send or receive is marked impaired,
        // so its expiry holds nothing against the pair.
        if (Voice1on1Invites.Pending && (!CommandSender.CanSend
            || !Photon.Pun.PhotonNetwork.IsMessageQueueRunning))
            MarkImpaired(Voice1on1Invites.PendingId,
                "pending while the host could not send or hear the room");
        bool impaired = Voice1on1Invites.PendingId == impairedInviteId;
        // The pair is held only when the invitation was not impaired.
        if (Voice1on1Invites.Expire(now, !impaired, out var expiredRequester, out var expiredWith))
        {
            Plugin.Logger.LogInfo(impaired
                ? "1-on-1 invite expired - not held: a scene change kept it from being delivered or answered"
                : $"1-on-1 invite expired - that pair is held for {30f:0} s");
            SendStatus(expiredRequester, "expired", expiredWith);
            if (expiredWith == HostActor)
                UI.NotificationCenter.EnqueueReply(Loc.T("Missed 1-on-1 call from {0}", UI.ModerationActions.ActorNickname(expiredRequester)), UI.ModStyle.SevInfo);
        }
        // The impairment ends with the invitation.
        if (!Voice1on1Invites.Pending || Voice1on1Invites.PendingId != impairedInviteId)
            impairedInviteId = 0;

        // The limit check runs after invitations, on every master tick.
        TickLimit(now);
    }

    private static void TickLimit(float now)
    {
        int limited = Voice1on1Invites.LimitedCaller;
        // 0 means no limited call is being timed.
        if (limited == 0) return;
        // The measured call may have ended without the limit noticing; the wait is still charged.
        if (!Voice1on1Invites.LimitMatches(PrivateVoiceChannel.Active, PrivateVoiceChannel.Epoch))
        {
            Plugin.Logger.LogInfo($"1-on-1 limit: the call started by actor {limited} already ended - wait charged");
            EndLimited(now);
            return;
        }
        // The limit closes the call only once its time is up and only when sending works;
        // otherwise a later tick retries.
        if (!Voice1on1Invites.LimitExpired(now)) return;
        // Nothing can be sent right now - try again on a later tick.
        if (!CommandSender.CanSend) return;
        // The caller is sent its wait before the channel closes. Close gets 0 as the actor, unlike
        // a hangup, which passes the sender.
        EndLimited(now);
        Plugin.Logger.LogInfo($"1-on-1 limit: the call started by actor {limited} reached the time limit - closing");
        PrivateVoiceSync.Close("limit", 0);
    }

    internal static void Reset()
    {
        // Clears invitations, local call state, held replies and the impairment together.
        Voice1on1Invites.Reset();
        Voice1on1Local.Reset();
        owedSends.Clear();
        impairedInviteId = 0;
    }

    internal static void NoteActorLeft(int actor, string leaverName)
    {
        // Held replies to the leaver go nowhere.
        for (int i = owedSends.Count - 1; i >= 0; i--)
        {
            if (owedSends[i].actor == actor) owedSends.RemoveAt(i);
        }
        // ForgetActor runs before the master check, so every client drops the leaver's invitation
        // state, but only the master sends the replies below.
        if (!Voice1on1Invites.ForgetActor(actor, out int requester, out int target, out int id)) return;
        if (!SemiFunc.IsMasterClient()) return;
        // If the target left, the requester gets "cancelled"; if the requester left, a non-host
        // target gets a 0-second invitation, which withdraws it; a host target gets a
        // notification.
        if (actor == target)
        {
            SendStatus(requester, "cancelled", target);
            return;
        }
        if (actor == requester && target != HostActor)
        {
            SendInvite(target, id, requester, 0);
            return;
        }
        if (actor == requester)
            UI.NotificationCenter.EnqueueReply(Loc.T("{0} left the lobby", leaverName), UI.ModStyle.SevInfo);
    }

    private static void SendStatus(int actor, string state, int other)
    {
        // The other actor is always included, so the client knows which call the status concerns.
        Deliver(actor, "Voice1on1Status", new object[] { state, other }, 0, false);
    }

    // seconds 0 withdraws the invitation; only a live invitation is tracked as fresh.
    private static void SendInvite(int actor, int id, int requester, int seconds, bool join = false)
    {
        // The "join" tag rides only on a live invitation; a withdrawal always has three arguments,
        // e.g. { id, requester, 0 }.
        object[] args = join && seconds > 0
            ? new object[] { id, requester, seconds, "join" }
            : new object[] { id, requester, seconds };
        // Only a live invitation carries its id as fresh, so only that kind can be marked impaired
        // or re-timed on flush.
        Deliver(actor, "Voice1on1Invite", args, seconds > 0 ? id : 0, false);
    }

    // Sends now if possible; otherwise holds the reply (in order) until sending works again.
    private static void Deliver(int actor, string wire, object[] args, int freshInviteId, bool cooldown)
    {
        // A reply is sent directly only when nothing is held, so it never overtakes held replies.
        if (owedSends.Count == 0 && CommandSender.CanSend)
        {
            CommandSender.SendToActors(wire, args, new[] { actor });
            return;
        }
        // The impairment is marked before the cap check, so an invitation dropped at the cap is
        // still marked.
        if (freshInviteId > 0)
            MarkImpaired(freshInviteId, "its invitation was held for a scene change");
        // Once 32 replies are held, further replies are dropped without a log line.
        if (owedSends.Count >= MaxOwedSends) return;
        if (owedSends.Count == 0)
            Plugin.Logger.LogInfo("1-on-1: replies held - nothing can be sent until the scene change completes");
        owedSends.Add((actor, wire, args, freshInviteId, cooldown));
    }

    private static void MarkImpaired(int inviteId, string why)
    {
        if (inviteId <= 0 || impairedInviteId == inviteId) return;
        impairedInviteId = inviteId;
        Plugin.Logger.LogInfo($"1-on-1 invite {inviteId} impaired - {why}; if it lapses it holds nothing");
    }

    private static void FlushOwed(float now)
    {
        if (owedSends.Count == 0 || !CommandSender.CanSend) return;
        // The list is copied and emptied first, and every copied entry is then either sent or
        // skipped.
        var held = owedSends.ToArray();
        owedSends.Clear();
        Plugin.Logger.LogInfo($"1-on-1: sending {held.Length} held replies");
        foreach (var send in held)
        {
            object[] args = send.args;
            if (send.freshInviteId > 0)
            {
                // An invitation goes out only while it is still pending, with the time it has left.
                if (!Voice1on1Invites.Pending || Voice1on1Invites.PendingId != send.freshInviteId) continue;
                // The timeout sent is the time left, e.g. an invitation held with 30 s but flushed
                // with 12 s left is sent with 12.
                int left = Voice1on1Invites.SecondsUntil(Voice1on1Invites.ExpiresAt, now);
                if (left <= 0) continue;
                // The stored array is cloned before args[2] is overwritten.
                args = (object[])args.Clone();
                args[2] = left;
            }
            else if (send.cooldown)
            {
                int cooling = Voice1on1Invites.CooldownRemaining(send.actor, now);
                // A held cooldown status carries the current remaining wait, never below 1, so the
                // client still gets a positive number.
                args = new object[] { args[0], args[1], cooling > 0 ? cooling : 1 };
            }
            else if (send.wire == "Voice1on1Wait")
            {
                int cooling = Voice1on1Invites.CooldownRemaining(send.actor, now);
                // A wait that has already run out is not sent.
                if (cooling <= 0) continue;
                args = new object[] { cooling };
            }
            CommandSender.SendToActors(send.wire, args, new[] { send.actor });
        }
    }

    // A client that may not know the "cooldown" status is answered "busy" instead.
    private static void SendCooldown(int requester, int target, int secondsLeft)
    {
        bool supported = SupportsCooldownStatus(requester);
        Plugin.Logger.LogInfo($"1-on-1 request from actor {requester} refused - waiting after a limited call, {secondsLeft} s left"
            + (supported ? "" : " (answered 'busy': the client is not known to be 2.15.0 or later)"));
        if (supported)
        {
            Deliver(requester, "Voice1on1Status", new object[] { "cooldown", target, secondsLeft }, 0, true);
            return;
        }
        SendStatus(requester, "busy", target);
    }

    /// <summary>
    /// Unlike VersionSupports, any unknown or unparsable version, or an own version below the
    /// minimum, answers false here, and the result is "busy".
    /// </summary>
    private static bool SupportsCooldownStatus(int actor)
    {
        if (!System.Version.TryParse(Voice1on1CooldownMinVersion, out var min)) return false;
        if (!System.Version.TryParse(ModVersion, out var own) || own < min) return false;
        string key = PlayerRegistry.Instance.Resolve(actor);
        if (string.IsNullOrEmpty(key)) return false;
        string version = ModUsers.Instance.VersionOf(key);
        if (string.IsNullOrEmpty(version)) return false;
        if (!System.Version.TryParse(version, out var theirs)) return false;
        return theirs >= min;
    }

    private static bool InRoom(int actor)
    {
        // Outside a room CurrentRoom is null, so the result is false.
        return Photon.Pun.PhotonNetwork.CurrentRoom?.GetPlayer(actor, false) is not null;
    }

    // A client whose version is unknown gets the benefit of the doubt.
    private static bool VersionSupports(int actor)
    {
        // The host needs no version check.
        if (actor == HostActor) return true;
        string key = PlayerRegistry.Instance.Resolve(actor);
        if (string.IsNullOrEmpty(key)) return true;
        string version = ModUsers.Instance.VersionOf(key);
        if (string.IsNullOrEmpty(version)) return true;
        if (!System.Version.TryParse(version, out var theirs)) return true;
        if (!System.Version.TryParse(Voice1on1MinVersion, out var min)) return true;
        // If this mod's own version is below the minimum, every client is treated as supported.
        if (System.Version.TryParse(ModVersion, out var own) && own < min) return true;
        return theirs >= min;
    }

    private static string NameOf(int actor)
    {
        // A missing player, or a name that sanitizes to nothing usable, becomes "Unknown".
        var player = Photon.Pun.PhotonNetwork.CurrentRoom?.GetPlayer(actor, false);
        if (player is null) return "Unknown";
        return UI.MenuUiHelpers.SanitizePlayerName(player.NickName, "Unknown");
    }
}
