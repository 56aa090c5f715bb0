using System.Collections.Generic;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;
using UnityEngine;

namespace SharePermissions.Net.Commands
{
    /// <summary>
    /// Moderator credential handshake, host side. A client presents its stored token in clear
    /// (older clients); the host admits the sender when the token is on file. Host-accepted for
    /// every sender, including players who are not currently moderators —
    /// that's how they become moderators.
    /// </summary>
    internal sealed class PresentTokenCommand : ICommandHandler, IUnauthenticatedCommand
    {
        internal const string WireName = "PresentToken";

        /// <summary>
        /// Throttle per sending actor: at most one token presentation (or proof) is handled per
        /// this many seconds. Keyed by the Photon actor number.
        /// </summary>
        private const float CooldownSeconds = 1f;
        /// <summary>
        /// ProveTokenCommand shares this dictionary, so a clear-text presentation and a proof from
        /// the same actor within one second compete for one slot.
        /// </summary>
        private static readonly Dictionary<int, float> LastPresentedAt = new Dictionary<int, float>();

        /// <summary>Actors who already logged a refusal while this host stands in.</summary>
        private static readonly HashSet<int> StandInRefusalLogged = new HashSet<int>();

        public string Name => WireName;
        public int MinArgs => 1;
        public bool HostOnly => true;
        public ModeratorCaps RequiredCaps => ModeratorCaps.None;

        internal static void ResetRateLimit()
        {
            // After this, every actor's next presentation passes the throttle.
            LastPresentedAt.Clear();
        }

        internal static void ForgetActor(int actor)
        {
            // This lets a reused actor number start without the old player's cooldown.
            LastPresentedAt.Remove(actor);
        }

        /// <summary>
        /// Charges one token presentation against the sender's per-actor slot. Returns false
        /// while the sender is still inside the <see cref="CooldownSeconds"/> window since its
        /// last presentation.
        /// </summary>
        internal static bool TryTakeCooldown(int actor)
        {
            float now = Time.realtimeSinceStartup;
            // The timestamp moves only on success, so refused calls never extend the window.
            // Presentations at 0.0, 0.6 and 1.1 s give: accepted, refused (0.6 < 1), accepted (1.1
            // ≥ 1).
            if (LastPresentedAt.TryGetValue(actor, out float last) && now - last < CooldownSeconds)
                return false;
            LastPresentedAt[actor] = now;
            return true;
        }

        internal static void ResetStandInRefusalLog()
        {
            StandInRefusalLogged.Clear();
        }

        internal static void ForgetStandInRefusal(int actor)
        {
            StandInRefusalLogged.Remove(actor);
        }

        /// <summary>
        /// Host handler: admits the sender when the presented token is on file.
        /// </summary>
        public void Execute(CommandContext ctx)
        {
            if (RefusedWhileStandingIn(ctx)) return;
            if (!TryTakeCooldown(ctx.SenderActorNumber)) return;
            string presented = ctx.ArgString(0);
            // An unknown token is dropped without a log line or a reply.
            if (!PromotedTokenStore.Contains(presented)) return;
            Admit(ctx, presented, "token presented in clear by an older client");
        }

        /// <summary>
        /// Host-scope check shared by the clear-text and proof-of-possession paths: a host that
        /// is standing in refuses every credential, logging the refusal once per actor.
        /// </summary>
        internal static bool RefusedWhileStandingIn(CommandContext ctx)
        {
            if (!LobbyScope.IsStandIn) return false;
            // HashSet.Add is true only the first time, so each actor logs once until
            // ResetStandInRefusalLog or ForgetStandInRefusal clears it.
            if (StandInRefusalLogged.Add(ctx.SenderActorNumber))
                Plugin.Logger.LogInfo(
                    $"Moderator credential from actor {ctx.SenderActorNumber} refused: own tokens do not apply while standing in");
            return true;
        }

        /// <summary>
        /// Grants moderator rights to a credential the host holds on file — the shared
        /// admission both paths converge on.
        /// </summary>
        internal static void Admit(CommandContext ctx, string token, string how)
        {
            // The expiry check runs before any state changes, so an expired token leaves the actor
            // unauthorized and the moderator list untouched.
            if (GrantExpiry.IsExpired(token))
            {
                Plugin.Logger.LogInfo(
                    $"Moderator credential from actor {ctx.SenderActorNumber} not admitted - its time-limited access has run out");
                GrantExpiry.SweepSoon();
                return;
            }

            // This must be read before Authorize, which makes Contains true and would hide a fresh
            // admission.
            bool wasKnown = AuthorizedActors.Contains(ctx.SenderActorNumber);
            AuthorizedActors.Authorize(ctx.SenderActorNumber, token);
            PromotedTokenStore.Relabel(token, ctx.SenderSteamId, ctx.SenderName);
            Moderators.Instance.AddModerator(ctx.SenderSteamId);

            // Propagate the grant now instead of waiting for the next resync.
            ModeratorSync.BroadcastFullModeratorList();
            // Backlog and notes go only to a fresh admission, not to a re-presentation.
            if (!wasKnown)
            {
                AuditSync.SendBacklogTo(ctx.SenderActorNumber);
                NotesSync.SendFullTo(ctx.SenderActorNumber);
            }
            // Resync goes out only on a fresh admission. A re-presentation still gets this actor's
            // own channel state below.
            if (!wasKnown)
                PrivateVoiceSync.Resync();
            PrivateVoiceSync.SendTo(ctx.SenderActorNumber);
            // Caps travel alongside the admission, not just at the next toggle.
            ModeratorSync.SendCapsTo(ctx.SenderActorNumber, token);
            Plugin.Logger.LogInfo(
                $"Moderator token accepted from {ctx.SenderName} (actor {ctx.SenderActorNumber}, {how}) - authorized this session");
        }
    }

    /// <summary>
    /// Handler for the private voice channel push: applies the channel state, its connection set,
    /// scope and time limit, and shows the matching join, leave and end notices.
    /// </summary>
    internal sealed class PrivateVoiceAckCommand : ICommandHandler
    {
        internal const string WireName = "PrivateVoiceAck";
        public string Name => WireName;
        public int MinArgs => 4;
        public bool HostOnly => false;
        public ModeratorCaps RequiredCaps => ModeratorCaps.None;

        public void Execute(CommandContext ctx)
        {
            // -1 when PhotonNetwork has no local player.
            int local = Photon.Pun.PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
            // These snapshots must come before ApplyWire, which replaces the channel state. The
            // notices below compare before and after.
            bool inOneOnOneBefore = InOneOnOne(local);
            bool wasMember = PrivateVoiceChannel.Active && PrivateVoiceChannel.IsMemberActor(local);
            bool wasGroup = wasMember
                && PrivateVoiceChannel.Scope == PrivateVoiceScope.Group;
            int[] membersBefore = PrivateVoiceChannel.MemberActors();
            bool applied = PrivateVoiceChannel.ApplyWire(
                ctx.ArgString(0), ctx.ArgString(1), ctx.ArgString(2), ctx.ArgString(3));
            // The connection set rides as an optional fifth arg.
            if (applied) ApplyConnected(ctx.OptionalArgString(4));
            // The scope rides as an optional sixth arg.
            if (applied)
                PrivateVoiceChannel.SetScope(
                    PrivateVoiceChannel.ParseScope(ctx.OptionalArgString(5)));
            // A 1-on-1 wait clears once the channel puts this client in a call with the waited actor.
            bool waitCleared = false;
            if (applied && Voice1on1Local.Waiting
                && PrivateVoiceChannel.IsInCallWith(local, Voice1on1Local.WaitingOn))
            {
                // The name is taken before the wait ends, so the toast names the actor that was
                // waited on.
                string partner = Voice1on1Local.WaitingOnName;
                if (Voice1on1Local.EndWaitIfOn(Voice1on1Local.WaitingOn))
                {
                    // Set only when the wait really ended. It suppresses the "added you to a call"
                    // notice further down, so the join gets one toast, not two.
                    waitCleared = true;
                    Plugin.Logger.LogInfo("1-on-1: connected - wait cleared");
                    // No toast under a group call — the group's own join notices cover it.
                    if (partner.Length > 0 && PrivateVoiceChannel.Scope != PrivateVoiceScope.Group)
                        NotificationCenter.EnqueueReply(
                            Loc.T("1-on-1 with {0}", partner), ModStyle.SevInfo);
                }
            }
            if (applied) NotePartner(local);
            // Membership changes of a group call read as in/out notices; a fresh seat in a
            // host 1-on-1 names the host who added us.
            if (applied
                && (wasGroup || PrivateVoiceChannel.Scope == PrivateVoiceScope.Group))
                AnnounceGroupChange(local, wasMember, membersBefore);
            else if (applied && !wasMember && !waitCleared
                     && PrivateVoiceChannel.Scope == PrivateVoiceScope.HostOneOnOne
                     && PrivateVoiceChannel.IsMemberActor(local))
            {
                Photon.Realtime.Player host = Photon.Pun.PhotonNetwork.MasterClient;
                if (host != null && host.ActorNumber != local)
                    NotificationCenter.EnqueueReply(Loc.T("{0} added you to a call",
                        ModerationActions.ActorNickname(host.ActorNumber)), ModStyle.SevInfo);
            }
            // The limit travels as relative seconds; anchor it to the local clock.
            if (applied)
            {
                // A non-positive limit stores 0, meaning no limit. A limit of 300 received at
                // realtime 1200 ends at 1500 on this client's clock.
                int limitSeconds = PrivateVoiceChannel.ParseLimitSeconds(ctx.OptionalArgString(6));
                PrivateVoiceChannel
                    .SetLimitEndsAt(limitSeconds > 0 ? Time.realtimeSinceStartup + limitSeconds : 0);
            }
            // The close reason rides as the optional eighth arg. A call this client was in ends
            // with a notice; the call partner is cleared either way.
            if (!applied)
            {
                // The ending notices fire only when arg 0 is "0". Any other unapplied push shows
                // nothing but still clears the call partner.
                if (inOneOnOneBefore && ctx.ArgString(0) == "0")
                    ToastEnding(ctx.OptionalArgString(7));
                else if (wasGroup && ctx.ArgString(0) == "0")
                    ToastGroupEnding(ctx.OptionalArgString(7));
                Voice1on1Local.ClearCallPartner();
            }
            Plugin.Logger.LogInfo(applied
                ? $"Private voice channel: on (room {PrivateVoiceChannel.Fingerprint(PrivateVoiceChannel.RoomName)}, epoch {PrivateVoiceChannel.Epoch})"
                : "Private voice channel: off");
        }

        /// <summary>True while the local client is a member of a live host 1-on-1 or moderator-pair call.</summary>
        internal static bool InOneOnOne(int local)
            => PrivateVoiceChannel.Active
               && PrivateVoiceChannel.IsMemberActor(local)
               && (PrivateVoiceChannel.Scope == PrivateVoiceScope.HostOneOnOne
                   || PrivateVoiceChannel.Scope == PrivateVoiceScope.ModeratorPair);

        /// <summary>
        /// Remembers the one other member of a two-person call as the local call partner;
        /// anything else clears it.
        /// </summary>
        private static void NotePartner(int local)
        {
            int other = 0, otherMembers = 0;
            if (InOneOnOne(local))
                foreach (int member in PrivateVoiceChannel.MemberActors())
                    if (member != local) { other = member; otherMembers++; }
            // Zero or two-plus other members, or a scope that isn't a 1-on-1, clears the partner.
            if (otherMembers != 1) { Voice1on1Local.ClearCallPartner(); return; }
            // The partner is re-noted only when it changes, so repeated pushes of the same call
            // don't rewrite it.
            if (other != Voice1on1Local.CallPartner)
                Voice1on1Local.NoteCallPartner(other, ModerationActions.ActorNickname(other));
        }

        /// <summary>The "your call ended" notice for a 1-on-1, by close reason (none for no reason).</summary>
        private static void ToastEnding(string reasonToken)
        {
            var reason = PrivateVoiceChannel.ParseCloseReason(reasonToken);
            // A push with no close reason gives neither a log line nor a toast.
            if (reason == PrivateVoiceCloseReason.None) return;
            Plugin.Logger.LogInfo($"1-on-1 ended - reason {reason}");

            string partner = Voice1on1Local.CallPartnerName;
            // HangUp and Left need a partner name. Without one they fall through to null and show
            // nothing.
            string msg = reason switch
            {
                PrivateVoiceCloseReason.Limit => Loc.T("1-on-1 ended: time limit"),
                PrivateVoiceCloseReason.Host => Loc.T("1-on-1 ended by the host"),
                PrivateVoiceCloseReason.HangUp when partner.Length > 0
                    => Loc.T("{0} hung up", partner),
                PrivateVoiceCloseReason.Left when partner.Length > 0
                    => Loc.T("{0} left the lobby", partner),
                _ => null
            };

            if (msg != null) NotificationCenter.EnqueueReply(msg, ModStyle.SevInfo);
        }

        /// <summary>
        /// Join/leave notices for a group call: a newcomer is told who added them, an existing
        /// member hears who joined and who left.
        /// </summary>
        private static void AnnounceGroupChange(int local, bool wasMember, int[] before)
        {
            int[] after = PrivateVoiceChannel.MemberActors();
            if (!wasMember)
            {
                // Newcomer: the host added us, or we formed our own call.
                if (System.Array.IndexOf(after, local) < 0) return;
                // A call we accepted ourselves already has its own accept notice.
                if (Voice1on1Local.TakeJoinAccepted(Time.realtimeSinceStartup)) return;
                Photon.Realtime.Player host = Photon.Pun.PhotonNetwork.MasterClient;
                // The host is named only when the host is itself in the call.
                if (host != null && System.Array.IndexOf(after, host.ActorNumber) >= 0)
                    NotificationCenter.EnqueueReply(Loc.T("{0} added you to a call",
                        ModerationActions.ActorNickname(host.ActorNumber)), ModStyle.SevInfo);
                return;
            }
            // The local client is skipped both ways, so it never hears its own join or leave.
            foreach (int actor in after)
            {
                if (actor != local && System.Array.IndexOf(before, actor) < 0)
                    NotificationCenter.EnqueueReply(Loc.T("{0} joined the call",
                        ModerationActions.ActorNickname(actor)), ModStyle.SevInfo);
            }
            foreach (int actor in before)
            {
                if (actor != local && System.Array.IndexOf(after, actor) < 0)
                {
                    NotificationCenter.EnqueueReply(Loc.T("{0} left the call",
                        ModerationActions.ActorNickname(actor)), ModStyle.SevInfo);
                }
            }
        }

        /// <summary>Group-call variant of the ending notice (no partner naming — a group has none).</summary>
        private static void ToastGroupEnding(string reasonToken)
        {
            string msg = PrivateVoiceChannel.ParseCloseReason(reasonToken) switch
            {
                PrivateVoiceCloseReason.Limit => Loc.T("Call ended: time limit"),
                PrivateVoiceCloseReason.Host => Loc.T("Call ended by the host"),
                PrivateVoiceCloseReason.Removed => Loc.T("The host took you off the call"),
                PrivateVoiceCloseReason.HangUp => Loc.T("Call ended"),
                PrivateVoiceCloseReason.Left => Loc.T("Call ended"),
                _ => null
            };
            if (msg != null) NotificationCenter.EnqueueReply(msg, ModStyle.SevInfo);
        }

        /// <summary>
        /// Parses the connection set (null = absent; empty entries are skipped). An unparseable
        /// or non-positive entry marks the whole set absent.
        /// </summary>
        private static void ApplyConnected(string csv)
        {
            // Null means the arg was absent. An empty string is different: its single empty entry
            // is skipped, giving an empty, present set.
            if (csv == null) { PrivateVoiceChannel.SetConnected(null); return; }
            var list = new System.Collections.Generic.List<int>();
            foreach (string entry in csv.Split(','))
            {
                if (entry.Length == 0) continue;
                // One bad entry voids the whole set rather than keeping part of it. "3,,5" gives
                // [3, 5]; "3,x" or "3,-1" gives null.
                if (!int.TryParse(entry, out int actor) || actor <= 0)
                {
                    PrivateVoiceChannel.SetConnected(null);
                    return;
                }
                list.Add(actor);
            }
            PrivateVoiceChannel.SetConnected(list.ToArray());
        }
    }

    /// <summary>
    /// Host handler for a member's presence in the private voice channel: the channel epoch and
    /// whether the member is connected. Not moderator-only.
    /// </summary>
    internal sealed class PrivateVoicePresenceCommand : ICommandHandler, IPlayerCallCommand
    {
        internal const string WireName = "PrivateVoicePresence";
        public string Name => WireName;
        // room epoch + connected flag
        public int MinArgs => 2;
        public bool HostOnly => true;
        public ModeratorCaps RequiredCaps => ModeratorCaps.None;

        public void Execute(CommandContext ctx)
        {
            // An unparseable or negative epoch is dropped. Only exactly "1" counts as connected.
            if (!int.TryParse(ctx.ArgString(0), out int epoch) || epoch < 0) return;
            PrivateVoiceSync.NotePresence(ctx.SenderActorNumber, epoch, ctx.ArgString(1) == "1");
        }
    }

    /// <summary>Client handler for the host's protected-player actor list (bare wire).</summary>
    internal sealed class ProtectedActorsCommand : ICommandHandler
    {
        internal const string WireName = "ProtectedActors";
        public string Name => WireName;
        public int MinArgs => 1;
        public bool HostOnly => false;
        public ModeratorCaps RequiredCaps => ModeratorCaps.None;

        public void Execute(CommandContext ctx)
        {
            ProtectedActors.SetFromWire(ctx.ArgString(0));
        }
    }

    /// <summary>
    /// Host handler for the proof-of-possession handshake answer. The sender proves it holds a
    /// token the host has on file without revealing which: the host checks the proof against
    /// every stored token and the challenge it issued, then admits the matching holder.
    /// </summary>
    internal sealed class ProveTokenCommand : ICommandHandler, IUnauthenticatedCommand
    {
        internal const string WireName = "ProveToken";
        public string Name => WireName;
        public int MinArgs => 1;                // the proof
        public bool HostOnly => true;
        public ModeratorCaps RequiredCaps => ModeratorCaps.None;

        public void Execute(CommandContext ctx)
        {
            // Same host-scope gate and per-actor throttle as the clear-text path.
            if (PresentTokenCommand.RefusedWhileStandingIn(ctx)) return;
            // The slot is charged before the challenge lookup, so proofs sent with nothing
            // outstanding are throttled too.
            if (!PresentTokenCommand.TryTakeCooldown(ctx.SenderActorNumber)) return;
            string challenge = TokenChallenges.Current(ctx.SenderActorNumber);
            if (challenge == null) return;           // nothing outstanding
            Photon.Realtime.Player local = Photon.Pun.PhotonNetwork.LocalPlayer;
            // The host's own actor number is one of the proof inputs, so without a local player
            // nothing can be checked.
            if (local == null) return;

            // The proof is checked against the region, the room name and both actor numbers as
            // well as the challenge. A proof made for another room or another actor pair finds no
            // holder.
            string holderToken = TokenProof.FindHolder(
                PromotedTokenStore.AllTokens(), ctx.ArgString(0), challenge,
                Photon.Pun.PhotonNetwork.CloudRegion, Photon.Pun.PhotonNetwork.CurrentRoom?.Name,
                ctx.SenderActorNumber, local.ActorNumber);
            if (holderToken == null) return;

            // Last-seen is recorded before Admit, so it is stamped even when Admit then refuses an
            // expired grant.
            TokenLastSeen.Record(holderToken);
            PresentTokenCommand.Admit(ctx, holderToken, "proof of possession");
        }
    }

    /// <summary>
    /// Host-only: a moderator asks the host to punish (knock down) the player the moderator is
    /// spectating; the host answers privately via <c>PunishSpectatedResult</c>.
    ///
    /// Re-checked here on every request: the sender has an avatar, is outside the request
    /// window, really watches the target, the target may be punished, and the sender's hit
    /// cooldown has passed. The Punish cap is checked by the framework before this runs.
    /// </summary>
    internal sealed class PunishSpectatedCommand : ICommandHandler
    {
        internal const string WireName = "PunishSpectated";

        /// <summary>Minimum seconds between a given moderator's punish requests.</summary>
        private const float RequestWindowSeconds = 1f;

        /// <summary>Seconds between the full refusal log entries per sender; refusals beyond it are counted, not logged (the next logged line reports how many).</summary>
        private const float RefusalLogWindowSeconds = 5f;

        private static readonly LogThrottle<int> refusalLog = new LogThrottle<int>(RefusalLogWindowSeconds);
        private static readonly Dictionary<int, float> lastRequestAt = new Dictionary<int, float>();

        /// <summary>Time of each moderator's last confirmed hit, for the wait between hits.</summary>
        private static readonly Dictionary<int, float> lastHitAt = new Dictionary<int, float>();
        public string Name => WireName;
        public int MinArgs => 1;                // the spectated target's actor number
        public bool HostOnly => true;
        public ModeratorCaps RequiredCaps => ModeratorCaps.Punish;

        public void Execute(CommandContext ctx)
        {
            int actor = ctx.SenderActorNumber;

            // NumberStyles.None accepts digits only, with no sign or whitespace. "-3" fails the
            // parse, and the <= 0 test catches "0".
            if (!int.TryParse(ctx.ArgString(0), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out int target)
                || target <= 0)
            {
                LogRefusal(actor, $"PunishSpectated from {ctx.SenderName} dropped - malformed target actor");
                return;
            }

            // The sender's avatar must be real.
            PlayerAvatar moderator = PlayerRegistry.Instance.AvatarForActor(actor);
            if (moderator == null)
            {
                LogRefusal(actor, $"PunishSpectated from {ctx.SenderName} dropped - the sender has no avatar");
                return;
            }

            // Per-moderator request window.
            float now = UnityEngine.Time.realtimeSinceStartup;
            // Malformed, avatarless and in-window requests are dropped with no reply to the
            // moderator.
            if (lastRequestAt.TryGetValue(actor, out float previous) && now - previous < RequestWindowSeconds)
            {
                LogRefusal(actor, $"PunishSpectated from {ctx.SenderName} dropped - inside the {RequestWindowSeconds:0} s request window");
                return;
            }
            // The window is stamped before the outcome is known, so refused requests also use it
            // up.
            lastRequestAt[actor] = now;

            var outcome = PunishOutcome.NotWatching;
            PlayerAvatar punished = null;
            int cooldown = 0;
            // Wait between confirmed hits by the same moderator.
            float cooldownSeconds = LobbyRules.PunishModeratorWaitSeconds;

            // May be null when the target has no avatar. SpectatePunish.Allowed receives it as is.
            PlayerAvatar spectated = PlayerRegistry.Instance.AvatarForActor(target);
            if (SpectateProtection.WatchedBy(actor) != target)
                outcome = PunishOutcome.NotWatching;
            else if (!SpectatePunish.Allowed(
                         spectated,
                         target,
                         byHost: false,
                         targetIsModerator: AuthorizedActors.IsModeratorActor(target),
                         targetIsProtected: ProtectedPlayers.IsProtectedActor(target)))
            {
                outcome = PunishOutcome.Protected;
            }
            else if (lastHitAt.TryGetValue(actor, out float previousHit)
                     && now - previousHit < cooldownSeconds)
            {
                outcome = PunishOutcome.Wait;
                // The wait is rounded up to whole seconds for the wire. With a 10 s wait and 3.2 s
                // elapsed, 6.8 becomes 7.
                cooldown = UnityEngine.Mathf.CeilToInt(cooldownSeconds - (now - previousHit));
            }
            else
            {
                outcome = SpectatePunish.Apply(moderator, target, out punished, out cooldown);
                // Only a landed hit starts the wait.
                if (outcome == PunishOutcome.Punished) lastHitAt[actor] = now;
            }
            // Record does nothing unless the outcome is Punished with a target avatar.
            Record(outcome, punished, target, cooldown, ctx.SenderName, ctx.SenderSteamId, actor);
            if (outcome != PunishOutcome.Punished)
                LogRefusal(actor, $"PunishSpectated from {ctx.SenderName} refused - {PunishSpectatedResultCommand.TokenFor(outcome)}");
            // Every request that reaches the outcome stage gets a reply, refusals included. For
            // Punished the figure is the knockdown seconds from Apply; for Wait it is the
            // remaining wait.
            CommandSender.SendToActors(
                PunishSpectatedResultCommand.WireName,
                new object[]
                {
                    PunishSpectatedResultCommand.TokenFor(outcome),
                    target.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    cooldown.ToString(System.Globalization.CultureInfo.InvariantCulture)
                },
                actor);
        }

        /// <summary>
        /// Host-side bookkeeping for an applied punish: the host's own log line and one audit
        /// entry, naming who did the punishing.
        /// </summary>
        internal static void Record(PunishOutcome outcome, PlayerAvatar target, int targetActor,
            int seconds, string senderName, string senderSteamId, int senderActor)
        {
            // Refusals and a missing avatar write no audit entry.
            if (outcome != PunishOutcome.Punished || target == null) return;
            string name = SemiFunc.PlayerGetName(target) ?? "Unknown";
            string steamId = SemiFunc.PlayerGetSteamID(target) ?? "";
            // A null sender name is logged as the host.
            Plugin.Logger.LogInfo($"Punished {name} ({steamId}): knocked down for {seconds} s, for {senderName ?? "the host"}");
            AuditEvents.PlayerPunished(name, steamId, targetActor, seconds, senderName, senderSteamId, senderActor);
        }

        /// <summary>
        /// Logs a refusal at most once per <see cref="RefusalLogWindowSeconds"/> per sender; the
        /// suppressed count rides on the next line that does log.
        /// </summary>
        private static void LogRefusal(int actor, string line)
        {
            // TryTake is false inside the window. The refusal is then only counted, and the count
            // rides on the next line that logs.
            if (!refusalLog.TryTake(actor, UnityEngine.Time.realtimeSinceStartup, out int suppressed)) return;
            Plugin.Logger.LogInfo(line + (suppressed > 0 ? $" (+{suppressed} more from this actor in the last {RefusalLogWindowSeconds:0} s not logged)" : ""));
        }

        /// <summary>Clears all per-moderator punish limits.</summary>
        internal static void ResetLimits()
        {
            refusalLog.Clear();
            lastRequestAt.Clear();
            lastHitAt.Clear();
        }

        /// <summary>Peer departure: forget the sender's limits so a reused actor number starts with a clean slate.</summary>
        internal static void ForgetActor(int actor)
        {
            refusalLog.Forget(actor);
            lastRequestAt.Remove(actor);
            lastHitAt.Remove(actor);
        }
    }

    /// <summary>
    /// Client handler for the host's verdict on a <c>PunishSpectated</c> request: shows the
    /// requesting moderator a result line for the outcome.
    /// </summary>
    internal sealed class PunishSpectatedResultCommand : ICommandHandler
    {
        internal const string WireName = "PunishSpectatedResult";
        // Wire tokens
        internal const string Punished   = "punished";
        internal const string TooHurt    = "too_hurt";
        internal const string Dead       = "dead";
        internal const string NotLevel   = "not_level";
        internal const string Protected  = "protected";
        internal const string Wait       = "wait";
        internal const string NotWatching = "not_watching";
        public string Name => WireName;
        public int MinArgs => 2;                // outcome + target actor (cooldown rides when present)
        public bool HostOnly => false;           // result addressed back to the requester
        public ModeratorCaps RequiredCaps => ModeratorCaps.None;

        /// <summary>Wire token for an outcome.</summary>
        internal static string TokenFor(PunishOutcome outcome)
        {
            // This mapping and OutcomeFor must stay in step. Any outcome without a case goes out
            // as "not_watching".
            switch (outcome)
            {
                case PunishOutcome.Punished: return Punished;
                case PunishOutcome.TooHurt:  return TooHurt;
                case PunishOutcome.Dead:     return Dead;
                case PunishOutcome.NotLevel: return NotLevel;
                case PunishOutcome.Protected: return Protected;
                case PunishOutcome.Wait:     return Wait;
                default:                     return NotWatching;
            }
        }

        private static PunishOutcome? OutcomeFor(string token)
        {
            switch (token)
            {
                case Punished:    return PunishOutcome.Punished;
                case TooHurt:     return PunishOutcome.TooHurt;
                case Dead:        return PunishOutcome.Dead;
                case NotLevel:    return PunishOutcome.NotLevel;
                case Protected:   return PunishOutcome.Protected;
                case Wait:        return PunishOutcome.Wait;
                case NotWatching: return PunishOutcome.NotWatching;
                default:          return null;       // unknown token — ignored, not a crash
            }
        }

        public void Execute(CommandContext ctx)
        {
            PunishOutcome? outcome = OutcomeFor(ctx.ArgString(0));
            if (!outcome.HasValue) return;
            // A failed parse leaves target at 0, and a target with no avatar is named "Unknown".
            int.TryParse(ctx.ArgString(1), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int target);
            // The cooldown rides at arg 2, in whole seconds.
            int.TryParse(ctx.OptionalArgString(2) ?? "0", System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int cooldown);
            // Only a landed hit is noted locally, matching the host, where only Punished starts
            // the wait.
            if (outcome == PunishOutcome.Punished) PunishKey.NoteHit();
            Toast(outcome.Value, PlayerRegistry.Instance.AvatarForActor(target), cooldown);
        }

        /// <summary>One localized line per outcome.</summary>
        internal static void Toast(PunishOutcome outcome, PlayerAvatar target, int figure = 0)
        {
            string name = MenuUiHelpers.SanitizePlayerName(
                target != null ? SemiFunc.PlayerGetName(target) : null, "Unknown");
            switch (outcome)
            {
                case PunishOutcome.Punished:
                    // Here the figure is the knockdown length the host reported; for Wait it is
                    // the seconds still to wait.
                    NotificationCenter.EnqueueReply(Loc.T("Knocked {0} down for {1} s", name, figure), ModStyle.SevFlood);
                    break;
                case PunishOutcome.Dead:
                    NotificationCenter.EnqueueReply(Loc.T("{0} is dead and can't be punished.", name), ModStyle.SevInfo);
                    break;
                case PunishOutcome.NotLevel:
                    NotificationCenter.EnqueueReply(Loc.T("Punish works in a level only."), ModStyle.SevInfo);
                    break;
                case PunishOutcome.Protected:
                    NotificationCenter.EnqueueReply(Loc.T("Only the host can punish {0}.", name), ModStyle.SevInfo);
                    break;
                case PunishOutcome.Wait:
                    NotificationCenter.EnqueueReply(Loc.T("Wait {0} s before punishing again.", figure), ModStyle.SevInfo);
                    break;
                default:
                    // TooHurt and NotWatching
                    NotificationCenter.EnqueueReply(Loc.T("{0} can't be punished right now.", name), ModStyle.SevInfo);
                    break;
            }
        }
    }
}
