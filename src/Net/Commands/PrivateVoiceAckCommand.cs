using Photon.Pun;

using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;

using UnityEngine;

namespace SharePermissions.Net.Commands;

/// <summary>Client: apply the host's confirmed private-voice state. Wire:
/// <c>[0]=epoch [1]=room [2]=nonce [3]=covered actors ("-" none)
/// [4]=connected subset CSV or "-" = not yet reported by anyone (old hosts)
/// [5]=scope wire name (optional; absent on older hosts = whole lobby)
/// [6]=time limit in seconds this set of peers runs for, or "-" for no limit
/// (optional; absent on older hosts = no limit)
/// [7]=close reason token (optional, allowed only with an empty actor list;
/// carries how a finished 1-on-1 call ended, so the peer that did NOT hang up
/// learns why - a timed-out caller's button click would otherwise look like
/// answering)</summary>
internal sealed class PrivateVoiceAckCommand : ICommandHandler
{
    internal const string WireName = "PrivateVoiceAck";

    public string Name => WireName;
    public int MinArgs => 4;
    public bool HostOnly => false;
    public ModeratorCaps RequiredCaps => ModeratorCaps.None;

    public void Execute(CommandContext ctx)
    {
        // Captured before ApplyWire replaces the channel state, so the close-reason toast can
        // still tell whether this client was in a 1-on-1.
        int localBefore = PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
        bool wasOneOnOne = InOneOnOne(localBefore);
        // Before applying, so a group member who is leaving can hear the far
        // end's goodbye (its LEAVE towards us can outrun the ack that drops
        // us) and can still tell their own departing ack from whose it is.
        bool wasMember =
            PrivateVoiceChannel.Active
            && PrivateVoiceChannel.IsMemberActor(localBefore);
        bool wasGroupMember =
            wasMember
            && PrivateVoiceChannel.Scope == PrivateVoiceScope.Group;
        // Snapshot before applying: which group this client is in (an empty
        // snapshot while it was not a member), to derive who joined or left.
        int[] memberActorsBefore = PrivateVoiceChannel.MemberActors();

        // ApplyWire's result decides every later step: when it returns false, none of fields 4 to
        // 7 are read except the close reason.
        bool active = PrivateVoiceChannel.ApplyWire(
            ctx.ArgString(0), ctx.ArgString(1), ctx.ArgString(2), ctx.ArgString(3));
        if (active)
        {
            // A null field 4 (an older host) becomes "not reported", not "nobody connected".
            ApplyConnected(ctx.OptionalArgString(4));
        }
        if (active)
        {
            // The call's typing filter must follow the group. Set before any
            // player pairs are recomputed, which happens with the share.
            PrivateVoiceChannel.SetScope(PrivateVoiceChannel.ParseScope(ctx.OptionalArgString(5)));
        }

        // EndWaitIfOn runs last in this condition, so the wait is cleared only when the new
        // snapshot really puts us in a call with the peer we were waiting on.
        if (active && Voice1on1Local.Waiting
            && PrivateVoiceChannel.IsInCallWith(localBefore, Voice1on1Local.WaitingOn)
            && Voice1on1Local.EndWaitIfOn(Voice1on1Local.WaitingOn))
        {
            // The callee's yes made us in-call: the caller's wait is over.
            Plugin.Logger.LogInfo("1-on-1: connected - wait cleared");
        }
        if (active)
        {
            NotePartner(localBefore);
        }
        // Announcing while we were a group member or are now one reports both a group forming and
        // a group losing this client.
        if (active && (wasGroupMember || PrivateVoiceChannel.Scope == PrivateVoiceScope.Group))
        {
            // After the session is live: a group member who never accepted
            // (or a fresh joiner who still needs a password) must not speak
            // yet, and this announce must not outrun the ack either.
            AnnounceGroupChange(localBefore, wasMember, memberActorsBefore);
        }

        if (active)
        {
            // Ack field 6 is a length, anchored on THIS client's clock the
            // moment the ack was applied - meaningful entirely locally.
            int limitSeconds = PrivateVoiceChannel.ParseLimitSeconds(ctx.OptionalArgString(6));
            // A limit of 0 or less stores 0, meaning no deadline. For example, a limit of 300
            // applied at realtime 1000.0 ends at 1300.0.
            PrivateVoiceChannel.SetLimitEndsAt(
                limitSeconds > 0 ? Time.realtimeSinceStartup + limitSeconds : 0f);
        }

        if (!active)
        {
            // Only an epoch of "0", a teardown, gets a reason toast. A deactivating ack with any
            // other epoch just clears the partner.
            if (wasOneOnOne && ctx.ArgString(0) == "0")
            {
                // The host tears a call's channel down to let an unanswered
                // call time out (see ConnectingTimeout), so reaching here
                // while still in that call means the partner did exactly
                // that: say so before the default session-over notice
                // replaces it, and before we clear who called.
                ToastEnding(ctx.OptionalArgString(7));
            }
            else if (wasGroupMember && ctx.ArgString(0) == "0")
            {
                // A group call ends for everyone at once, so wire field 7
                // tells us why (common case included: the host hung up).
                ToastGroupEnding(ctx.OptionalArgString(7));
            }
            // Runs after the toasts, because ToastEnding reads the partner name that this call
            // clears.
            Voice1on1Local.ClearCallPartner();
        }

        Plugin.Logger.LogInfo(active
            ? $"Private voice channel: on (room {PrivateVoiceChannel.Fingerprint(PrivateVoiceChannel.RoomName)}, epoch {PrivateVoiceChannel.Epoch})"
            : "Private voice channel: off");
    }

    /// <summary>This client is currently a member of a two-way (not lobby
    /// wide) session.</summary>
    internal static bool InOneOnOne(int local) =>
        PrivateVoiceChannel.Active
        && PrivateVoiceChannel.IsMemberActor(local)
        && (PrivateVoiceChannel.Scope == PrivateVoiceScope.HostOneOnOne
            || PrivateVoiceChannel.Scope == PrivateVoiceScope.ModeratorPair);

    /// <summary>Records who the local client's current 1-on-1 call is
    /// with. When the local client is not in a clean one-on-one this
    /// clears everything <see cref="Voice1on1Local"/> knows about a
    /// partner - there is nothing to name on the in-call banner, and the
    /// previous partner must not leak into this call. The banner's
    /// left-lobby probe watches this name, so every path that ends a call
    /// (answered, timed out, hung up) passes through here on the client.
    /// </summary>
    private static void NotePartner(int local)
    {
        // Counts the other members, so a session with zero or several others clears the partner
        // instead of naming one at random.
        int partner = 0;
        int others = 0;
        if (InOneOnOne(local))
        {
            foreach (int actor in PrivateVoiceChannel.MemberActors())
            {
                if (actor != local)
                {
                    partner = actor;
                    others++;
                }
            }
        }
        if (others != 1)
        {
            Voice1on1Local.ClearCallPartner();
            return;
        }
        // Renotes only when the partner changes, so a repeated ack for the same call leaves the
        // stored name alone.
        if (partner != Voice1on1Local.CallPartner)
        {
            Voice1on1Local.NoteCallPartner(partner, ModerationActions.ActorNickname(partner));
        }
    }

    /// <summary>Tells a player on either end of a call why it ended, when
    /// the host sent a reason token (wire field 7).
    /// </summary>
    private static void ToastEnding(string? reasonToken)
    {
        PrivateVoiceCloseReason reason = PrivateVoiceChannel.ParseCloseReason(reasonToken);
        if (reason == PrivateVoiceCloseReason.None)
        {
            return;
        }
        Plugin.Logger.LogInfo($"1-on-1 ended - reason {reason}");
        string name = Voice1on1Local.CallPartnerName;
        // HangUp and Left need a known partner name. Without one they fall through to no toast,
        // because a nameless message would read wrong.
        string? toast = reason switch
        {
            PrivateVoiceCloseReason.Limit => Loc.T("1-on-1 ended: time limit"),
            PrivateVoiceCloseReason.Host => Loc.T("1-on-1 ended by the host"),
            PrivateVoiceCloseReason.HangUp when name.Length > 0 => Loc.T("{0} hung up", name),
            PrivateVoiceCloseReason.Left when name.Length > 0 => Loc.T("{0} left the lobby", name),
            _ => null,
        };
        if (toast != null)
        {
            NotificationCenter.EnqueueReply(toast, ModStyle.SevInfo);
        }
    }

    /// <summary>Toasts the join/leave diff between the last snapshot this
    /// client applied and the one now in effect. The diff decides, not the
    /// scope: a snapshot that adds you without a scope change can be the
    /// host re-offering a session torn down on your side, which must not
    /// announce like a fresh call - but when this client was not a member
    /// at all, an accepted join was already announced by the join handshake
    /// which races this ack (<see cref="Voice1on1Local.MarkJoinAccepted"/>),
    /// so it is covered by a window rather than announced twice.
    /// </summary>
    private static void AnnounceGroupChange(int local, bool wasMember, int[] before)
    {
        int[] now = PrivateVoiceChannel.MemberActors();
        if (!wasMember)
        {
            // We are still not a member after this snapshot, so there is nothing to announce.
            if (System.Array.IndexOf(now, local) < 0)
            {
                return;
            }
            // A join this client asked for was already announced by the handshake. Taking the flag
            // consumes it, so it covers only one ack.
            if (Voice1on1Local.TakeJoinAccepted(Time.realtimeSinceStartup))
            {
                return;
            }
            // Reaching here means the host put us in this session without
            // us asking, so name the host when it is in the session.
            Photon.Realtime.Player? master = PhotonNetwork.MasterClient;
            // If the host is not in the session, nobody is named as having added us.
            if (master != null && System.Array.IndexOf(now, master.ActorNumber) >= 0)
            {
                NotificationCenter.EnqueueReply(
                    Loc.T("{0} added you to a call", ModerationActions.ActorNickname(master.ActorNumber)),
                    ModStyle.SevInfo);
            }
            return;
        }
        // The diff runs both ways against the snapshot taken before applying. Actors that are in
        // both are not announced.
        foreach (int actor in now)
        {
            if (actor != local && System.Array.IndexOf(before, actor) < 0)
            {
                NotificationCenter.EnqueueReply(
                    Loc.T("{0} joined the call", ModerationActions.ActorNickname(actor)),
                    ModStyle.SevInfo);
            }
        }
        foreach (int actor in before)
        {
            if (actor != local && System.Array.IndexOf(now, actor) < 0)
            {
                NotificationCenter.EnqueueReply(
                    Loc.T("{0} left the call", ModerationActions.ActorNickname(actor)),
                    ModStyle.SevInfo);
            }
        }
    }

    /// <summary>Toasts why a group call ended, when the host sent a reason
    /// token (wire field 7).
    /// </summary>
    private static void ToastGroupEnding(string? reasonToken)
    {
        // Left and HangUp share a generic message, because in a group there is no single partner
        // to name.
        string? toast = PrivateVoiceChannel.ParseCloseReason(reasonToken) switch
        {
            PrivateVoiceCloseReason.Limit => Loc.T("Call ended: time limit"),
            PrivateVoiceCloseReason.Host => Loc.T("Call ended by the host"),
            PrivateVoiceCloseReason.Removed => Loc.T("The host took you off the call"),
            PrivateVoiceCloseReason.Left or PrivateVoiceCloseReason.HangUp => Loc.T("Call ended"),
            _ => null,
        };
        if (toast != null)
        {
            NotificationCenter.EnqueueReply(toast, ModStyle.SevInfo);
        }
    }

    /// <summary>Parsed wire field 4: a comma separated list of actor
    /// numbers, or "-" when the host could not measure reachability. A
    /// non-numeric or non-positive entry degrades to "not reported" rather
    /// than half a truth.</summary>
    private static void ApplyConnected(string? csv)
    {
        if (csv == null)
        {
            PrivateVoiceChannel.SetConnected(null);
            return;
        }
        var actors = new System.Collections.Generic.List<int>();
        foreach (string token in csv.Split(','))
        {
            // Empty tokens, for example from a trailing comma, are skipped rather than refused.
            if (token.Length == 0)
            {
                continue;
            }
            // One bad entry voids the whole list. For example, "3,x,5" gives null, not {3,5}.
            if (!int.TryParse(token, out int actor) || actor <= 0)
            {
                PrivateVoiceChannel.SetConnected(null);
                return;
            }
            actors.Add(actor);
        }
        PrivateVoiceChannel.SetConnected(actors.ToArray());
    }
}
