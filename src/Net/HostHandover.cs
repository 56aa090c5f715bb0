namespace SharePermissions.Net;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;
using UnityEngine;

/// <summary>
/// Handing the host role over, and taking it over. The host's run state and
/// its moderators are copied to the target and checked by hash. The
/// NetworkManager is then destroyed on the other clients, the room's master
/// seat and the Steam lobby move to the target, and the new host reloads.
/// When the switch fails, the old host takes the seat back and reloads.
/// </summary>
internal static class HostHandover
{
    /// <summary>
    /// Not read by the shown code.
    /// </summary>
    private const float ReloadWaitSeconds = 10f;
    /// <summary>
    /// Used on both sides: the outgoing host's wait from Confirmed to the target's reload, and the
    /// target's wait from its commit to the host seat.
    /// </summary>
    private const float MasterWaitSeconds = 10f;
    /// <summary>
    /// Only silence waits out this window; a refusal from the server ends it at once.
    /// </summary>
    private const float SwitchWaitSeconds = 10f;
    /// <summary>
    /// Reclaims are sent once a second, so about thirty claims go out before the fallback gives up.
    /// </summary>
    private const float ReclaimGiveUpSeconds = 30f;
    /// <summary>
    /// Counted from inAt, which the offer, the accept and each state part reset.
    /// </summary>
    private const float InOfferLapseSeconds = 35f;
    /// <summary>The actors the toast names before the rest are counted</summary>
    private const int KeptNamesShown = 4;
    /// <summary>
    /// Applied when the caps are captured and again when they are granted, so bits outside the mask
    /// are never carried or granted.
    /// </summary>
    private const int ModeratorCapsMask = 4095;
    // PUN's destroy event
    private const byte DestroyEventCode = 204;
    /// <summary>
    /// Responses are read for this operation code only while Switching.
    /// HandoverSwitch.IsOurCasFailure decides whether a refusal counts as the switch's refusal.
    /// </summary>
    private const byte SetPropertiesOperation = 252;

    private static readonly HandoverOffers offers = new();
    private static string targetName = "";
    private static uint sentHash;
    private static bool sendStatePending;
    private static bool replayCaptured;
    private static bool replayCompleted;
    private static bool replayFailed;
    private static int replayType;
    private static bool roomClosed;
    private static bool roomWasOpen;
    /// <summary>
    /// Below zero means no refusal seen since the switch.
    /// </summary>
    private static float refusedAt = -1f;
    private static float committedAt;
    private static float switchAt;
    /// <summary>The director at the switch, which the target's reload replaces</summary>
    private static GameDirector? baseDirector;
    private static bool baseOutro;
    /// <summary>
    /// Set by OnDone when the target announces the finished transfer to this client.
    /// </summary>
    private static bool doneSeen;
    private static bool fallback;
    private static float fallbackAt;
    /// <summary>
    /// Zero makes the first reclaim go out on the next tick.
    /// </summary>
    private static float nextReclaim;
    /// <summary>
    /// The response handler is attached once and never detached; the flag keeps it from being added
    /// twice.
    /// </summary>
    private static bool listening;
    /// <summary>
    /// Whether this client leaves the lobby once the new host has begun its
    /// reload, or stays on as a player.
    /// </summary>
    private static bool leaveAfter = true;

    private static string inOffer = "";
    private static int inFrom;
    private static string inFromName = "";
    private static HandoverMode inMode;
    private static float inAt;
    private static bool inAccepted;
    private static HandoverReassembly? inParts;
    private static HandoverSnapshot? inSnapshot;
    private static bool inCommitted;
    private static float inCommitAt;
    /// <summary>The level change the commit carries, replayed by the new host's reload</summary>
    private static bool inCompleted;
    private static bool inFailed;
    /// <summary>Whether the room was open when the switch began, to put back at the end</summary>
    private static bool inWasOpen;
    private static int inType;

    /// <summary>Told of an offer that needs an answer, with who is asking</summary>
    internal static event Action<string, int, string, HandoverMode>? PromptRequested;

    /// <summary>The actor whose ignored offer was last logged, so each is logged once</summary>
    private static int ignoredOfferFrom;

    /// <summary>
    /// Unscaled real time, so the timeouts keep running during loads and when the game's time scale
    /// changes.
    /// </summary>
    private static float Now => Time.realtimeSinceStartup;
    /// <summary>
    /// -1 never matches a real actor, and Present rejects it.
    /// </summary>
    private static int LocalActor => PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
    /// <summary>
    /// Invariant digits, which the receivers parse with InvariantCulture and NumberStyles.None.
    /// </summary>
    private static string Int(int v) => v.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Receivers treat only "1" as set, except the room's open flag, which reads anything but "0"
    /// as open.
    /// </summary>
    private static string Flag(bool v) => v ? "1" : "0";

    /// <summary>A transfer waiting for the level boundary the host will pass next</summary>
    internal static bool IsArmed => offers.Phase == HandoverPhase.Armed
        || (replayCaptured && (offers.Phase == HandoverPhase.Sending
            || offers.Phase == HandoverPhase.Switching));

    /// <summary>Whether level changes are held while this client has a transfer open</summary>
    internal static bool HoldsLevelChanges => IsArmed || offers.Phase == HandoverPhase.Switching;

    /// <summary>The accepter's name, for the status line</summary>
    internal static string ArmedTargetName => IsArmed ? targetName : "";

    /// <summary>Whether an armed transfer waits for this host's next level change</summary>
    internal static bool IsWaitingForLevelEnd =>
        offers.Phase == HandoverPhase.Armed && PhotonNetwork.IsMasterClient;

    /// <summary>Whether this client holds an unanswered offer of the host</summary>
    internal static bool IsOffered => offers.Phase == HandoverPhase.Offered;

    /// <summary>The offered host's name, for the status line</summary>
    internal static string OfferedTargetName => IsOffered ? targetName : "";

    /// <summary>The actor of an armed or offered transfer, or -1</summary>
    internal static int PendingTarget => IsArmed || IsOffered ? offers.Target : -1;

    /// <summary>Whether the transfer is past the master switch or falling back</summary>
    internal static bool KeepsRoomThroughSwitch => fallback
        || offers.Phase == HandoverPhase.Switching || offers.Phase == HandoverPhase.Committed;

    /// <summary>A one-line summary of both sides of the transfer, for the status display</summary>
    internal static string Status
    {
        get
        {
            string head = fallback
                ? $"failed over from actor {offers.Target}, taking the host back"
                : offers.Phase == HandoverPhase.Idle
                    ? "idle"
                    : $"{offers.Phase} to actor {offers.Target} ({HandoverModes.HistoryName(offers.Mode)}, then {(leaveAfter ? "leaving" : "staying")})";
            if (inOffer.Length == 0) return head;
            string tail = inCommitted ? "taking the host"
                : inSnapshot != null ? "state received"
                : inAccepted ? "accepted" : "offered";
            return $"{head}; {tail} from actor {inFrom} ({HandoverModes.HistoryName(inMode)})";
        }
    }

    /// <summary>Whether this stage is this mode's stage</summary>
    internal static bool ModeFits(HandoverMode mode)
    {
        // LobbyMenu mode fits only the lobby menu, and every other mode fits only a level, the
        // lobby or the shop. Any other stage fits no mode.
        if (SemiFunc.RunIsLobbyMenu()) return mode == HandoverMode.LobbyMenu;
        return (SemiFunc.RunIsLevel() || SemiFunc.RunIsLobby() || SemiFunc.RunIsShop())
            && mode != HandoverMode.LobbyMenu;
    }

    /// <summary>
    /// RunManager.SceneHandoffActive, looked up by name: a game version
    /// without it is read as "not active" and logged once.
    /// </summary>
    private static bool SceneHandoffActive
    {
        get
        {
            RunManager? run = RunManager.instance;
            if (run == null) return false;
            // The lookup runs once. A missing property stays null, so the warning is logged once
            // and each later read is false.
            if (!handoffResolved)
            {
                handoffResolved = true;
                handoffProperty = typeof(RunManager).GetProperty(
                    "SceneHandoffActive",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (handoffProperty == null || handoffProperty.PropertyType != typeof(bool))
                {
                    handoffProperty = null;
                    Plugin.Logger.LogWarning(
                        "Hand-over: RunManager.SceneHandoffActive not found in this game version - read as not active");
                }
            }
            return handoffProperty?.GetValue(run) is true;
        }
    }

    private static bool handoffResolved;
    private static PropertyInfo? handoffProperty;

    /// <summary>Whether a restart or a scene hand-off is in flight</summary>
    private static bool Loading =>
        RunManager.instance != null && (RunManager.instance.restarting || SceneHandoffActive);

    private static bool Present(int actor)
    {
        // Also rejects 0, the value the cleared fields hold.
        if (actor <= 0) return false;
        Player? p = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
        // An inactive player still has a slot in the room but counts as gone.
        return p != null && !p.IsInactive;
    }

    /// <summary>Whether an actor can be offered the host right now</summary>
    private static bool Eligible(int target) =>
        target != LocalActor
        && Players.AuthorizedActors.Contains(target)
        && Players.HandoverCapableActors.Contains(target)
        && Present(target);

    private static void Toast(string text, UnityEngine.Color color) =>
        NotificationCenter.EnqueueReply(text, color);

    // ---- reopen after the reload ----

    /// <summary>Whether a lobby reopen waits for the reload to finish</summary>
    private static bool reopenPending;
    private static bool reopenWasOpen;
    private static float reopenSince;
    private static GameDirector? reopenDirector;
    private const float ReopenWaitSeconds = 180f;

    /// <summary>
    /// Defers the lobby restore until the reload has brought a new director
    /// into its main state.
    /// </summary>
    private static void RequestReopen(bool wasOpen)
    {
        reopenPending = true;
        reopenWasOpen = wasOpen;
        reopenSince = Now;
        // ReopenTick waits for a director other than this one, which is the proof that the reload
        // replaced it.
        reopenDirector = GameDirector.instance;
    }

    private static void ReopenTick(float now)
    {
        if (!reopenPending) return;
        // A client that lost the host seat, or a wait that ran too long, drops the reopen
        if (!PhotonNetwork.IsMasterClient || now - reopenSince > ReopenWaitSeconds)
        {
            reopenPending = false;
            return;
        }
        RunManager? run = RunManager.instance;
        GameDirector? director = GameDirector.instance;
        if (run == null || run.restarting) return;
        // Not the director the reload began from yet
        if (director == null || director == reopenDirector) return;
        // A new director that has not reached Main is still loading.
        if (director.currentState != GameDirector.gameState.Main) return;
        reopenPending = false;
        reopenDirector = null;
        LobbyAccess.ReopenAfterHandover(reopenWasOpen);
    }

    /// <summary>
    /// Per frame: both sides of a transfer and the pending reopen.
    /// </summary>
    internal static void Tick()
    {
        // Runs before the idle early return, so a stray role is dropped even when no transfer is
        // open.
        DropStrayLobbyScope();
        if (offers.Phase == HandoverPhase.Idle && !fallback && inOffer.Length == 0
            && !reopenPending) return;
        // Leaving the room drops both sides of the transfer and any pending reopen.
        if (!PhotonNetwork.InRoom) { Reset(); return; }
        float now = Now;
        // A fallback takes the place of the host's phase logic; the incoming side and the reopen
        // still tick.
        if (fallback) FallbackTick(now);
        else HostTick(now);
        IncomingTick(now);
        ReopenTick(now);
    }

    /// <summary>
    /// A lobby role that outlived its room, or that a client holds without the
    /// host seat and without an open transfer, is dropped.
    /// </summary>
    private static void DropStrayLobbyScope()
    {
        LobbyRole kind = LobbyScope.Role;
        if (kind == LobbyRole.Own) return;
        if (!PhotonNetwork.InRoom)
        {
            Plugin.Logger.LogInfo(
                "Hand-over: a lobby role outlived its room - back to this client's own lists");
            HandoverExemptActors.Clear();
            LobbyScope.Clear();
            return;
        }
        if (PhotonNetwork.IsMasterClient) return;
        // A committed incoming side or a running fallback may hold the role without the seat for
        // now.
        if (inCommitted || fallback) return;
        if (offers.Phase != HandoverPhase.Idle) return;
        Plugin.Logger.LogInfo(
            "Hand-over: this client holds a lobby role without the host seat - back to its own lists");
        HandoverExemptActors.Clear();
        LobbyScope.Clear();
    }

    /// <summary>A player left: a transfer to or from them ends</summary>
    internal static void ActorLeft(int actor)
    {
        // During a fallback the target leaving changes nothing: the fallback is already
        // reclaiming.
        if (actor > 0 && actor == offers.Target && !fallback)
        {
            // Before Sending the offer just ends. In Sending this client is still the host, so it
            // aborts and replays. Past the switch the seat may have moved, so it falls back.
            switch (offers.Phase)
            {
                case HandoverPhase.Offered or HandoverPhase.Armed:
                {
                    string name = targetName;
                    EndHost();
                    Plugin.Logger.LogInfo(
                        $"Hand-over: {CommandReceiver.LogName(name)} left; cancelled");
                    Toast(Loc.T("Hand-over to {0} cancelled", name), ModStyle.SevInfo);
                    break;
                }
                case HandoverPhase.Sending:
                    Abort("the new host left");
                    break;
                case HandoverPhase.Switching or HandoverPhase.Committed:
                    BeginFallback("the new host left");
                    break;
            }
        }
        // Once committed, the offering host leaving does not drop the commit; IncomingTick's wait
        // for the seat decides it.
        if (actor > 0 && actor == inFrom && !inCommitted) ClearIncoming();
    }

    /// <summary>Back to the default state</summary>
    internal static void Reset()
    {
        EndHost();
        ClearIncoming();
        ignoredOfferFrom = 0;
        reopenPending = false;
        reopenDirector = null;
    }

    // ---- outgoing host ----

    /// <summary>Offers the host role to a player; true when the offer is underway</summary>
    internal static bool Start(int target, HandoverMode mode)
    {
        try
        {
            // Read before the checks so that refusals can name the target.
            string name = UI.ModerationActions.ActorNickname(target);
            // One transfer at a time, and none while a fallback is still reclaiming.
            if (offers.Phase != HandoverPhase.Idle || fallback)
                return Refuse("one is already running", Loc.T("Hand-over refused: one is already in progress"));
            string? why = !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient ? "this client is not the host"
                : !ModeFits(mode) ? "not offered here"
                : NetworkManager.instance == null ? "no NetworkManager"
                : !RunSnapshot.Ready(out string notReady) ? notReady
                : null;
            if (why != null)
                return Refuse(why, Loc.T("Hand-over is not available here"));
            if (!Eligible(target))
                return Refuse($"actor {target} cannot take the host",
                    Loc.T("Hand-over refused: {0} cannot take the host", name));
            if (!offers.TryStart(target, mode, Loading, Now, out string offerId, out string refusal))
                return Refuse(refusal, refusal == "loading"
                    ? Loc.T("Hand-over refused: a level is loading")
                    : Loc.T("Hand-over refused: one is already in progress"));
            // Clears what a previous transfer left behind; the offer itself is held in offers.
            ClearHost();
            targetName = name;
            // Read once at the offer; changes to the setting do not affect a running transfer.
            leaveAfter = ModConfig.LeaveAfterHandover.Value;
            if (!CommandSender.SendToActors("HostHandoverOffer",
                    [HandoverModes.ToWire(mode), offerId], [target]))
            {
                EndHost();
                return Refuse("the offer could not be sent", Loc.T("Hand-over to {0} failed", name));
            }
            Plugin.Logger.LogInfo(
                $"Hand-over: offered the host to {CommandReceiver.LogName(name)} (actor {target}, {HandoverModes.HistoryName(mode)}; then {(leaveAfter ? "leaving" : "staying as a player")})");
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"Hand-over: start failed: {ex}");
            return false;
        }
    }

    private static bool Refuse(string why, string toast)
    {
        Plugin.Logger.LogInfo($"Hand-over refused: {why}");
        Toast(toast, ModStyle.SevRevoke);
        return false;
    }

    /// <summary>The armed transfer or its open offer is called off</summary>
    internal static void CancelArmed()
    {
        if (offers.Phase != HandoverPhase.Armed && offers.Phase != HandoverPhase.Offered) return;
        string name = targetName;
        // Sent while the offer still reads as open, before EndHost moves it to Idle.
        TellCancelled();
        EndHost();
        Plugin.Logger.LogInfo($"Hand-over to {CommandReceiver.LogName(name)} cancelled");
        Toast(Loc.T("Hand-over to {0} cancelled", name), ModStyle.SevInfo);
    }

    private static void TellCancelled()
    {
        int target = offers.Target;
        string id = offers.OfferId;
        // Only the host can cancel, and only to a target still in the room.
        if (target <= 0 || id.Length == 0 || !PhotonNetwork.InRoom
            || !PhotonNetwork.IsMasterClient || !Present(target)) return;
        CommandSender.SendToActors("HostHandoverCancel", [id], [target]);
    }

    /// <summary>
    /// A level change on the outgoing host: an armed transfer holds it and
    /// replays it with the switch, any other open transfer drops it. True
    /// when the level change was taken here.
    /// </summary>
    internal static bool TryInterceptChangeLevel(bool completed, bool failed, int type)
    {
        try
        {
            // An open transfer holds level changes from the offer until it
            // clears, so a restart cannot interleave with the run-state copy.
            if (HoldsLevelChanges && offers.Phase != HandoverPhase.Armed)
            {
                Plugin.Logger.LogInfo(
                    $"Hand-over: a level change ({completed}, {failed}, {(RunManager.ChangeLevelType)type}) during {offers.Phase} is dropped: a level load must not meet the master switch");
                return true;
            }
            // A scene hand-off passes through to the game untouched.
            if (offers.Phase != HandoverPhase.Armed || !PhotonNetwork.IsMasterClient
                || SceneHandoffActive)
                return false;
            // Only these four level change types are held; any other passes through, and the
            // transfer stays armed.
            if (type != (int)RunManager.ChangeLevelType.Normal
                && type != (int)RunManager.ChangeLevelType.RunLevel
                && type != (int)RunManager.ChangeLevelType.LobbyMenu
                && type != (int)RunManager.ChangeLevelType.Shop)
                return false;
            // A target that can no longer take the host cancels the transfer, and the level change
            // goes ahead.
            if (!Eligible(offers.Target))
            {
                CancelArmed();
                return false;
            }
            // Replayed by Abort or by the fallback, or carried in the commit for the new host to
            // run.
            replayCaptured = true;
            replayCompleted = completed;
            replayFailed = failed;
            replayType = type;
            offers.Advance(HandoverPhase.Sending, Now);
            // The state goes out from the next HostTick, outside the game's ChangeLevel call.
            // Until then OnStateAck ignores acks.
            sendStatePending = true;
            Plugin.Logger.LogInfo(
                $"Hand-over: the level change ({completed}, {failed}, {(RunManager.ChangeLevelType)type}) is held for {CommandReceiver.LogName(targetName)}");
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"Hand-over: level change intercept failed: {ex}");
            return false;
        }
    }

    /// <summary>An answer has arrived</summary>
    internal static void OnReply(CommandContext ctx)
    {
        // Only the offered target's reply to this offer counts
        string offerId = ctx.ArgString(0);
        // Anything but "1" counts as a decline.
        bool accepted = ctx.ArgString(1) == "1";
        if (offers.Phase != HandoverPhase.Offered
            || ctx.SenderActorNumber != offers.Target
            || offerId != offers.OfferId) return;
        // offers picks the next phase: Armed waits for a level change, anything else sends the
        // state now.
        offers.OnReply(ctx.SenderActorNumber, offerId, accepted, Now);
        if (!accepted)
        {
            string name = targetName;
            EndHost();
            Plugin.Logger.LogInfo($"Hand-over: {CommandReceiver.LogName(name)} declined");
            Toast(Loc.T("{0} declined", name), ModStyle.SevInfo);
            return;
        }
        if (offers.Phase == HandoverPhase.Armed)
        {
            Plugin.Logger.LogInfo(
                $"Hand-over: {CommandReceiver.LogName(targetName)} accepted; armed for the next level change");
            return;
        }
        SendState();
    }

    /// <summary>On accept: the run state goes out, chunked and hashed</summary>
    private static void SendState()
    {
        // Cleared first, so a send that fails or aborts is not retried on every tick.
        sendStatePending = false;
        int target = offers.Target;
        if (!PhotonNetwork.IsMasterClient) { Abort("this client is no longer the host"); return; }
        if (!Present(target)) { Abort("the new host left"); return; }
        if (!Eligible(target))
        {
            Abort("the new host is no longer a moderator who can take it");
            return;
        }
        // A held level change is replayed at the switch, so it skips the load and stage checks
        if (!replayCaptured && Loading) { Abort("a level is loading"); return; }
        if (!replayCaptured && !ModeFits(offers.Mode))
        { Abort("the stage changed"); return; }
        if (!RunSnapshot.Ready(out string why)) { Abort(why); return; }

        // The target and this client are left out of the moderators carried.
        HandoverSnapshot snap = RunSnapshot.Capture(ModeratorsToCarry(target));
        snap.Lobby = LobbyCopyCapture.Capture(out int truncatedBans);
        // Checked before encoding, so an oversized state aborts before any part is sent.
        if (!RunSnapshot.FitsWire(snap, out string overflow))
        {
            Abort(overflow);
            return;
        }
        List<string> lines = HandoverWire.Encode(snap);
        // The target's ack must echo this hash over the encoded lines for the switch to begin.
        sentHash = HandoverWire.Hash(lines);
        foreach (object[] args in HandoverWire.Chunk(lines, offers.OfferId, HandoverWire.LinesPerMessage))
            if (!CommandSender.SendToActors("HostHandoverState", args, [target]))
            {
                Abort("the run state could not be sent");
                return;
            }
        if (truncatedBans > 0)
        {
            Plugin.Logger.LogInfo(
                $"Hand-over: {truncatedBans} older ban(s) were not carried");
            Toast(Loc.T("{0} older bans were not carried", truncatedBans), ModStyle.SevInfo);
        }
        // The direct path enters Sending here; the held path is already in it.
        offers.Advance(HandoverPhase.Sending, Now);
        Plugin.Logger.LogInfo(
            $"Hand-over: run state sent to actor {target} ({lines.Count} lines, {snap.Moderators.Count} moderator(s))");
    }

    /// <summary>
    /// The present moderators that survive the transfer, with their caps and
    /// remaining time: the target and this client are not among them.
    /// </summary>
    private static List<HandoverModerator> ModeratorsToCarry(int target)
    {
        List<HandoverModerator> mods = [];
        int local = LocalActor;
        float now = Now;
        // Two clocks: session grants expire on realtime, stored grants on Unix seconds.
        double unix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        foreach (int actor in Players.AuthorizedActors.Snapshot())
        {
            // The target becomes the host, and this client leaves or stays as a plain player, so
            // neither is carried.
            if (actor == target || actor == local || !Present(actor)) continue;
            string? token = Players.AuthorizedActors.TokenFor(actor);
            if (token == null) continue;
            int caps = (int)Players.PromotedTokenStore.CapsFor(token) & ModeratorCapsMask;
            int secondsLeft;
            if (Players.SessionGrants.IsSession(token))
                secondsLeft = HandoverModeratorRules.RemainingSeconds(
                    Players.SessionGrants.ExpiresAt(token), now);
            else
                secondsLeft = HandoverModeratorRules.RemainingSeconds(
                    Players.GrantExpiry.ExpiresUnix(token), unix);
            // A negative remaining time drops the moderator.
            if (secondsLeft < 0) continue;
            mods.Add(new HandoverModerator(actor, caps, secondsLeft));
        }
        return mods;
    }

    /// <summary>The target's answer to the run state: a matching hash starts the switch</summary>
    internal static void OnStateAck(CommandContext ctx)
    {
        // Only the chosen target's ack counts: anyone could otherwise send a
        // matching ack early or corrupt what the copy is compared against.
        if (offers.Phase != HandoverPhase.Sending || sendStatePending
            || ctx.SenderActorNumber != offers.Target
            || ctx.ArgString(0) != offers.OfferId) return;
        // A reported problem aborts whatever hash comes with it.
        string problem = ctx.OptionalArgString(2);
        if (!string.IsNullOrEmpty(problem))
        {
            Plugin.Logger.LogWarning(
                $"Hand-over: the new host reports: {CommandReceiver.LogName(problem)}");
            Abort("the new host could not read the run state");
            return;
        }
        // NumberStyles.None rejects signs, spaces and an empty string, so a malformed hash also
        // reads as damaged.
        if (!uint.TryParse(ctx.ArgString(1), NumberStyles.None, CultureInfo.InvariantCulture, out uint hash)
            || hash != sentHash)
        {
            Abort("the run state arrived damaged");
            return;
        }
        Switch();
    }

    /// <summary>
    /// The copy is confirmed: the NetworkManager goes on the other clients, the
    /// target is told to commit, and the host seat moves to the target.
    /// </summary>
    private static void Switch()
    {
        int target = offers.Target;
        Room? room = PhotonNetwork.CurrentRoom;
        Player? to = room?.GetPlayer(target);
        NetworkManager? manager = NetworkManager.instance;
        if (room == null || !PhotonNetwork.IsMasterClient) { Abort("this client is no longer the host"); return; }
        if (to == null || to.IsInactive) { Abort("the new host left"); return; }
        // Checked even for a held level change: a load in progress must not meet the master
        // switch.
        if (Loading) { Abort("a level is loading"); return; }
        if (!replayCaptured && !ModeFits(offers.Mode))
        { Abort("the stage changed"); return; }
        if (manager == null || manager.photonView == null || GameDirector.instance == null)
        { Abort("no NetworkManager"); return; }
        // A target that cannot carry the voice holds gets none: the held
        // microphones go back while this client is still the host
        if (!Players.VoiceHoldCapableActors.Contains(target))
            try
            {
                VoiceHolds.RestoreAll(true);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError(
                    $"Hand-over: giving the held microphones back failed: {ex}");
            }

        // Closed for the switch; the host's choice is put back on an abort or
        // once the reload is over
        roomWasOpen = room.IsOpen;
        room.IsOpen = false;
        roomClosed = true;

        // Attached before the switch, so the server's answer to the master write is caught.
        Listen();
        // The director the reload will replace: its outroStart is the baseline
        baseDirector = GameDirector.instance!;
        baseOutro = baseDirector.outroStart;

        // Every client but this one, the target included, loses the NetworkManager.
        int[] targets = [.. room.Players.Values.Where(p => !p.IsLocal).Select(p => p.ActorNumber)];
        Hashtable data = new() { [(byte)0] = manager.photonView.ViewID };
        RaiseEventOptions options = new()
        {
            TargetActors = targets,
            CachingOption = EventCaching.DoNotCache,
        };
        if (!PhotonNetwork.NetworkingClient.OpRaiseEvent(
                DestroyEventCode, data, options, SendOptions.SendReliable))
        {
            // The room has been closed by now; Abort puts its earlier open state back.
            Abort("the switch could not be prepared");
            return;
        }
        // Only refusals that arrive after this switch count; OnOperationResponse keeps just the
        // first one.
        refusedAt = -1f;
        switchAt = Now;
        offers.Advance(HandoverPhase.Switching, Now);
        // The replay fields are empty when nothing was held. The target then reads the type as -1,
        // which an at-level-end commit rejects.
        object[] args =
        [
            offers.OfferId,
            HandoverModes.ToWire(offers.Mode),
            replayCaptured ? Flag(replayCompleted) : "",
            replayCaptured ? Flag(replayFailed) : "",
            replayCaptured ? Int(replayType) : "",
            Flag(roomWasOpen),
        ];
        // Sent to the target alone
        if (!CommandSender.SendToActors("HostHandoverCommit", args, [target]))
        {
            BeginFallback("the commit could not be sent");
            return;
        }
        Players.HostCapabilities.SetAnnouncedOwner(HostCapsSync.AnnouncedOwnerId());
        // False means the request was not sent; the seat is then reclaimed.
        if (!room.SetMasterClient(to))
        {
            BeginFallback("the switch could not be sent");
            return;
        }
        Plugin.Logger.LogInfo(
            $"Hand-over: NetworkManager destroyed on {targets.Length} client(s); switching the host to actor {target}");
    }

    private static void Listen()
    {
        if (listening) return;
        listening = true;
        PhotonNetwork.NetworkingClient.OpResponseReceived += OnOperationResponse;
    }

    private static void OnOperationResponse(OperationResponse response)
    {
        try
        {
            if (response.OperationCode != SetPropertiesOperation
                || response.ReturnCode == ErrorCode.Ok
                || offers.Phase != HandoverPhase.Switching) return;
            Plugin.Logger.LogWarning(
                $"Hand-over: the server refused a property write (return code {response.ReturnCode}: {response.DebugMessage})");
            if (HandoverSwitch.IsOurCasFailure(response.ReturnCode) && refusedAt < 0)
                refusedAt = Now;
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"Hand-over: reading the switch answer failed: {ex}");
        }
    }

    /// <summary>The new host is confirmed: the Steam lobby follows, and this client drops to a player</summary>
    private static void Confirmed()
    {
        offers.Advance(HandoverPhase.Committed, Now);
        committedAt = Now;
        int target = offers.Target;
        try
        {
            Player? to = PhotonNetwork.CurrentRoom?.GetPlayer(target);
            // The Photon user id is used when it is a valid Steam ID, and the player registry
            // otherwise.
            string? steamId = to != null && Players.SteamUtils.TryParseValidSteamId(to.UserId, out _)
                ? to.UserId
                : Players.PlayerRegistry.Instance.TryGetSteamId(target);
            if (!Players.SteamUtils.TryParseValidSteamId(steamId, out Steamworks.SteamId owner))
                Plugin.Logger.LogWarning(
                    "Hand-over: the new host has no Steam ID; the Steam lobby stays with this client until it leaves");
            else if (GameSteamLobby.SetOwner(owner.Value))
                Plugin.Logger.LogInfo("Hand-over: the Steam lobby now belongs to the new host");
            else
                Plugin.Logger.LogWarning("Hand-over: no Steam lobby of this client's to hand over");
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning(
                $"Hand-over: moving the Steam lobby failed ({ex.GetType().Name}: {ex.Message})");
        }
        AuditEvents.HostHandedOver(targetName, HandoverModes.HistoryName(offers.Mode));
        Plugin.Logger.LogInfo(
            $"Hand-over: {CommandReceiver.LogName(targetName)} is the host; waiting for its reload");
    }

    /// <summary>Whether the target has begun its reload (the outgoing host's proof)</summary>
    private static bool ReloadBegun()
    {
        if (doneSeen) return true;
        // This client has itself begun loading: the transfer's job is done
        if (!PhotonNetwork.IsMasterClient && Loading) return true;
        GameDirector? director = GameDirector.instance;
        // A missing director, or one other than the director at the switch, counts as a begun
        // reload.
        if (director == null || director != baseDirector) return true;
        // The same instance a beat later: only the host's own restart outro
        return director.outroStart && !baseOutro;
    }

    /// <summary>The target's proof has arrived (or was seen by own eyes)</summary>
    private static void FinishWhenLoaded()
    {
        // A host that stays needs no wait.
        if (!leaveAfter) { Stay(); return; }
        // The leave waits for this client's own load to end
        if (!Loading) Leave();
    }

    /// <summary>The host leaves the lobby and drops to a player</summary>
    private static void Leave()
    {
        string name = targetName;
        // Ended before the leave, so nothing else acts on this transfer during the disconnect.
        EndHost();
        LobbyScope.Clear();
        Plugin.Logger.LogInfo($"Hand-over: {CommandReceiver.LogName(name)} has begun its reload; leaving the lobby");
        Toast(Loc.T("You handed the lobby to {0}", name), ModStyle.SevGrant);
        try
        {
            // The game's own leave, with a bare disconnect as the fallback
            NetworkManager? manager = NetworkManager.instance;
            if (manager != null) manager.LeavePhotonRoom();
            else PhotonNetwork.Disconnect();
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning(
                $"Hand-over: the leave failed ({ex.GetType().Name}: {ex.Message}); disconnecting");
            PhotonNetwork.Disconnect();
        }
    }

    /// <summary>The host stays on as a player</summary>
    private static void Stay()
    {
        string name = targetName;
        EndHost();
        LobbyScope.Clear();
        try
        {
            // This client's host-side authorization goes with the transfer
            Players.AuthorizedActors.Clear();
            Players.SessionGrants.Clear();
            Players.TokenChallenges.Clear();
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError(
                $"Hand-over: clearing this client's host-side authorization failed: {ex}");
        }
        Plugin.Logger.LogInfo(
            $"Hand-over: {CommandReceiver.LogName(name)} has begun its reload; staying in the lobby as a player");
        Toast(Loc.T("You handed the lobby to {0}", name), ModStyle.SevGrant);
    }

    /// <summary>The transfer is given up before the switch: this client stays the host</summary>
    private static void Abort(string reason)
    {
        string? name = targetName;
        // Taken before EndHost clears them: a held level change is still
        // replayed, and a closed room gets its earlier state back
        bool replay = replayCaptured;
        bool completed = replayCompleted;
        bool failed = replayFailed;
        int type = replayType;
        bool closed = roomClosed;
        bool wasOpen = roomWasOpen;
        TellCancelled();
        EndHost();
        Plugin.Logger.LogWarning(
            $"Hand-over to {CommandReceiver.LogName(name)} stopped: {reason}");
        AuditEvents.HostHandoverFailed(name, reason);
        Toast(Loc.T("Hand-over to {0} failed", name), ModStyle.SevRevoke);
        try
        {
            // Restored only if this transfer closed the room and this client still holds the seat.
            if (closed && PhotonNetwork.CurrentRoom != null && PhotonNetwork.IsMasterClient)
                PhotonNetwork.CurrentRoom.IsOpen = wasOpen;
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning(
                $"Hand-over: re-opening the room failed ({ex.Message})");
        }
        // EndHost has already set the phase to Idle, so TryInterceptChangeLevel lets this replayed
        // level change through instead of holding it again.
        if (replay) RunChangeLevel(completed, failed, type);
    }

    /// <summary>The window is missed or refused: the host comes back</summary>
    private static void BeginFallback(string reason)
    {
        // Runs once per transfer; later causes are not logged again.
        if (fallback) return;
        fallback = true;
        fallbackAt = Now;
        nextReclaim = 0;
        // The Failed phase does not hold level changes, and the fallback flag keeps the room
        // through the reclaim.
        offers.Advance(HandoverPhase.Failed, Now);
        Plugin.Logger.LogWarning(
            $"Hand-over to {CommandReceiver.LogName(targetName)} failed: {reason}; taking the host back and reloading");
        AuditEvents.HostHandoverFailed(targetName, reason);
        Toast(Loc.T("Hand-over to {0} failed", targetName), ModStyle.SevRevoke);
    }

    private static void FallbackTick(float now)
    {
        if (PhotonNetwork.IsMasterClient)
        {
            // The host role is back: the held level change, or a reload,
            // restarts the run on this client
            bool replay = replayCaptured;
            bool completed = replayCompleted;
            bool failed = replayFailed;
            int type = replayType;
            bool reopen = roomWasOpen;
            EndHost();
            // A restart that is already running counts as the reload.
            bool reloaded = RunManager.instance != null && RunManager.instance.restarting;
            if (!reloaded)
                reloaded = replay
                    ? RunChangeLevel(completed, failed, type)
                    : SafeReload();
            if (reloaded)
                Plugin.Logger.LogInfo("Hand-over fallback: this client is the host again and reloads the level");
            else
                Plugin.Logger.LogError("Hand-over fallback: the level could not be reloaded - players may need to rejoin");
            // Requested even when the reload failed; the reopen then lapses with its wait.
            RequestReopen(reopen);
            return;
        }
        // Seen while this client is not the host: the target did take the seat after all.
        if (ReloadBegun())
        {
            // Still loading: the leave waits for the load to end
            if (leaveAfter && Loading) return;
            Plugin.Logger.LogInfo("Hand-over fallback: the new host began its reload after all");
            FinishWhenLoaded();
            return;
        }
        if (now - fallbackAt > ReclaimGiveUpSeconds)
        {
            Plugin.Logger.LogError("Hand-over fallback: the host role did not come back - players may need to rejoin");
            EndHost();
            return;
        }
        // The same claim once a second
        if (now < nextReclaim) return;
        nextReclaim = now + 1f;
        // False when there is no room or the claim was not sent; another claim follows a second
        // later.
        bool ok = PhotonNetwork.CurrentRoom?.SetMasterClient(PhotonNetwork.LocalPlayer) ?? false;
        Plugin.Logger.LogWarning(
            $"Hand-over fallback: taking the host role back{(ok ? "." : " (not sent, retrying).")}");
    }

    /// <summary>
    /// The held level change, replayed: true when RunManager began its restart.
    /// </summary>
    private static bool RunChangeLevel(bool completed, bool failed, int type)
    {
        try
        {
            RunManager? run = RunManager.instance;
            // Only the host can change the level, and not during a restart.
            if (run == null || run.restarting || !PhotonNetwork.IsMasterClient) return false;
            run.ChangeLevel(completed, failed, (RunManager.ChangeLevelType)type);
            // Success is read from whether the restart began.
            return run.restarting;
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"Hand-over: replaying the level change failed: {ex}");
            return false;
        }
    }

    private static bool SafeReload()
    {
        try { return GameActions.ReloadCurrentLevel(); }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"Hand-over: reloading the level failed: {ex}");
            return false;
        }
    }

    private static void HostTick(float now)
    {
        HandoverPhase phase = offers.Phase;
        if (phase == HandoverPhase.Idle) return;
        int target = offers.Target;
        // Losing the seat before the state goes out ends the offer; the later phases handle it in
        // their own cases.
        if ((phase == HandoverPhase.Offered || phase == HandoverPhase.Armed)
            && !PhotonNetwork.IsMasterClient)
        {
            Plugin.Logger.LogInfo("Hand-over: this client is no longer the host; the offer ends");
            EndHost();
            return;
        }
        switch (phase)
        {
            case HandoverPhase.Offered:
                if (offers.TimedOut(now))
                {
                    string name = targetName;
                    // The target is told the offer is off
                    TellCancelled();
                    EndHost();
                    Plugin.Logger.LogInfo(
                        $"Hand-over: {CommandReceiver.LogName(name)} did not answer");
                    Toast(Loc.T("{0} did not answer", name), ModStyle.SevInfo);
                }
                break;
            case HandoverPhase.Armed:
                if (!Eligible(target)) CancelArmed();
                break;
            case HandoverPhase.Sending:
                if (sendStatePending) { SendState(); break; }
                if (offers.TimedOut(now)) Abort("the new host did not answer the run state");
                break;
            case HandoverPhase.Switching:
            {
                SwitchVerdict switchState = HandoverSwitch.Decide(
                    PhotonNetwork.CurrentRoom?.MasterClientId ?? 0, LocalActor,
                    target, refusedAt, now, now - switchAt > SwitchWaitSeconds);
                if (switchState == SwitchVerdict.Confirmed) { Confirmed(); break; }
                // The server's word settles it at once; only silence has to wait out the window
                if (switchState == SwitchVerdict.Refused)
                    BeginFallback("the server refused the switch");
                else if (switchState == SwitchVerdict.TimedOut)
                    BeginFallback("the switch was not confirmed");
                break;
            }
            case HandoverPhase.Committed:
                // Once the reload has begun, no timeout applies. FinishWhenLoaded runs again on
                // each tick while the phase stays Committed, until this client's own load ends and
                // Leave runs.
                if (ReloadBegun()) FinishWhenLoaded();
                else if (now - committedAt > MasterWaitSeconds)
                    BeginFallback("the new host did not begin its reload");
                break;
        }
    }

    /// <summary>
    /// Leaves offers alone, and puts leaveAfter back to its default of leaving.
    /// </summary>
    private static void ClearHost()
    {
        targetName = "";
        sentHash = 0;
        sendStatePending = false;
        replayCaptured = replayFailed = replayCompleted = false;
        replayType = 0;
        roomClosed = roomWasOpen = false;
        refusedAt = -1;
        committedAt = switchAt = 0;
        baseDirector = null;
        baseOutro = false;
        doneSeen = false;
        fallback = false;
        leaveAfter = true;
    }

    private static void EndHost()
    {
        offers.Advance(HandoverPhase.Idle, Now);
        ClearHost();
    }

    // ---- incoming host ----

    /// <summary>Whether the staged run state has come with a commit</summary>
    internal static bool CommittedIncoming => inCommitted;

    /// <summary>The open offer's id, for the prompt's own reply</summary>
    internal static string PendingOfferId => inOffer.Length > 0 && !inAccepted ? inOffer : "";

    /// <summary>
    /// Whether an accepted transfer is waiting for the offering host's level end.
    /// </summary>
    internal static bool IsIncomingAtLevelEnd =>
        inOffer.Length > 0 && inAccepted && inMode == HandoverMode.AtLevelEnd
        && !inCommitted && !PhotonNetwork.IsMasterClient;

    /// <summary>The inviter's names, for the prompt</summary>
    internal static int IncomingFromActor => inOffer.Length > 0 ? inFrom : 0;
    internal static string IncomingFromName => inOffer.Length > 0 ? inFromName : "";

    /// <summary>An offer from a host who wants to hand over</summary>
    internal static void OnOffer(CommandContext ctx)
    {
        // The host takes no offers, and a committed incoming side takes no new ones.
        if (PhotonNetwork.IsMasterClient || inCommitted) return;
        if (!HandoverModes.TryParse(ctx.ArgString(0), out HandoverMode mode)) return;
        string offerId = ctx.ArgString(1);
        // Offer ids from 1 to 32 characters are taken.
        if (offerId.Length == 0 || offerId.Length > 32) return;
        if (!HostHijackGuard.TrustsAsHost(ctx.SenderActorNumber))
        {
            // Logged once per actor, until an offer from another actor or a reset.
            if (ignoredOfferFrom != ctx.SenderActorNumber)
            {
                ignoredOfferFrom = ctx.SenderActorNumber;
                Plugin.Logger.LogWarning(
                    $"Hand-over: an offer from actor {ctx.SenderActorNumber} is ignored - a host takeover is in progress and that actor is not the host this client trusts");
            }
            return;
        }
        // A new offer replaces an earlier incoming one, even an accepted one.
        ClearIncoming();
        inOffer = offerId;
        inFrom = ctx.SenderActorNumber;
        inFromName = UI.ModerationActions.ActorNickname(inFrom);
        inMode = mode;
        inAt = Now;
        Plugin.Logger.LogInfo(
            $"Hand-over: actor {inFrom} offers this client the host ({HandoverModes.HistoryName(mode)})");
        // Copied so that unsubscribing during the call cannot null it.
        Action<string, int, string, HandoverMode>? prompt = PromptRequested;
        if (prompt == null)
        {
            Plugin.Logger.LogWarning("Hand-over: no prompt to ask the player with; declining");
            // Without a prompt, the offer is declined at once.
            AnswerOffer(offerId, accept: false);
            return;
        }
        try { prompt(offerId, inFrom, inFromName, mode); }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"Hand-over: the prompt failed: {ex}");
            AnswerOffer(offerId, accept: false);
        }
    }

    internal static void AnswerOffer(string offerId, bool accept)
    {
        try
        {
            // Each offer is answered once, and a stale id is ignored.
            if (inOffer.Length == 0 || offerId != inOffer || inAccepted) return;
            bool sent = CommandSender.SendToActors("HostHandoverReply",
                [offerId, Flag(accept)], [inFrom]);
            Plugin.Logger.LogInfo(
                $"Hand-over: {(accept ? "accepted" : "declined")} the offer from actor {inFrom}"
                + (sent ? "" : " (the answer could not be sent)"));
            // An accept that could not be sent is dropped, so this client does not wait for a
            // state that will not come.
            if (!accept || !sent) { ClearIncoming(); return; }
            inAccepted = true;
            inAt = Now;
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"Hand-over: answering the offer failed: {ex}");
        }
    }

    /// <summary>A part of the run state has arrived</summary>
    internal static void OnStatePart(CommandContext ctx)
    {
        // Parts count only after an accept and before the commit, and stop once the state is
        // complete.
        if (!inAccepted || inCommitted || inSnapshot != null) return;
        if (ctx.SenderActorNumber != inFrom || ctx.ArgString(0) != inOffer) return;
        inAt = Now;
        inParts ??= new HandoverReassembly(inOffer, HandoverWire.MaxParts);
        if (!inParts.Add(ctx.Args, out string? error))
        {
            Ack("", error);
            ClearIncoming();
            return;
        }
        if (!inParts.Complete) return;
        IReadOnlyList<string> lines = inParts.Lines;
        // The hash covers the received lines before decoding, so a decode failure still reports
        // it. It is written in invariant decimal, the form the host parses with NumberStyles.None.
        string hash = HandoverWire.Hash(lines).ToString(CultureInfo.InvariantCulture);
        if (!HandoverWire.TryDecode(lines, out HandoverSnapshot? snap, out string? bad))
        {
            Ack(hash, bad);
            ClearIncoming();
            return;
        }
        inSnapshot = snap;
        Ack(hash, null);
        Plugin.Logger.LogInfo(
            $"Hand-over: run state received from actor {inFrom} ({lines.Count} lines)");
    }

    // An ack without an error is read by the host as the copy being good
    private static void Ack(string hash, string? error)
    {
        if (error != null)
            Plugin.Logger.LogWarning(
                $"Hand-over: the run state from actor {inFrom} was refused: {error}");
        // The error goes third; the host reads it as an optional argument.
        object[] args = error == null ? [inOffer, hash] : [inOffer, hash, error];
        CommandSender.SendToActors("HostHandoverStateAck", args, [inFrom]);
    }

    /// <summary>The host commits the switch: the lobby copy is taken and the host seat awaited</summary>
    internal static void OnCommit(CommandContext ctx)
    {
        // A commit is only taken once the state has arrived.
        if (inSnapshot == null || inCommitted) return;
        // The sender must be the offering host, not only the offer id match
        if (ctx.SenderActorNumber != inFrom || ctx.ArgString(0) != inOffer) return;
        // A commit is only honoured for the mode that was offered
        if (!HandoverModes.TryParse(ctx.ArgString(1), out HandoverMode mode) || mode != inMode)
        {
            Plugin.Logger.LogWarning(
                "Hand-over: the commit names another mode - dropped");
            return;
        }
        inCompleted = ctx.OptionalArgString(2) == "1";
        inFailed = ctx.OptionalArgString(3) == "1";
        // A missing or malformed type reads as -1, which only an at-level-end commit rejects.
        inType = int.TryParse(ctx.OptionalArgString(4), NumberStyles.None,
            CultureInfo.InvariantCulture, out int type) ? type : -1;
        if (mode == HandoverMode.AtLevelEnd
            && inType != (int)RunManager.ChangeLevelType.Normal
            && inType != (int)RunManager.ChangeLevelType.RunLevel
            && inType != (int)RunManager.ChangeLevelType.LobbyMenu
            && inType != (int)RunManager.ChangeLevelType.Shop)
        {
            Plugin.Logger.LogWarning(
                "Hand-over: the commit carries no usable level change - dropped");
            return;
        }
        // Anything but "0", a missing value included, reads as open.
        inWasOpen = ctx.OptionalArgString(5) != "0";
        // Everyone in the room now is exempt from the lobby gate through the switch
        IEnumerable<int>? actors = PhotonNetwork.CurrentRoom?.Players.Keys;
        HandoverExemptActors.SetAll(actors ?? Enumerable.Empty<int>());
        // The lobby copy decides the scope: its owner coming back, or a stand-in
        try
        {
            LobbyCopy? lobby = inSnapshot.Lobby;
            if (lobby != null)
            {
                // The UI's Steam ID comes first, and a well-formed Photon user id is the fallback.
                string self = UI.ModerationActions.LocalSteamClientId;
                if (self.Length == 0)
                {
                    string? userId = PhotonNetwork.LocalPlayer?.UserId;
                    if (userId != null && SteamIdText.IsWellFormed(userId)) self = userId;
                }
                if (self.Length > 0 && string.Equals(lobby.OwnerSteamId, self, StringComparison.Ordinal))
                    LobbyScope.BeginOwnerBack(lobby.Bans.Values, id => Core.Bans.IsBanned(id));
                else
                    LobbyScope.BeginStandIn(lobby, inFrom);
                Players.HostCapabilities.SetAnnouncedOwner(lobby.OwnerSteamId);
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"Hand-over: taking the lobby copy failed: {ex}");
        }
        // Set even when taking the lobby copy failed.
        inCommitted = true;
        inCommitAt = Now;
        Plugin.Logger.LogInfo(
            $"Hand-over: committed by actor {inFrom}; waiting for the host role");
    }

    internal static void OnCancel(CommandContext ctx)
    {
        // After the commit, a cancel no longer applies.
        if (inOffer.Length == 0 || inCommitted) return;
        if (ctx.SenderActorNumber != inFrom || ctx.ArgString(0) != inOffer) return;
        string name = inFromName;
        ClearIncoming();
        Plugin.Logger.LogInfo($"Hand-over: the offer from {CommandReceiver.LogName(name)} was cancelled");
        Toast(Loc.T("{0} cancelled the hand-over", name), ModStyle.SevInfo);
    }

    /// <summary>Runs on the client the room names the new host</summary>
    private static void BecomeHost()
    {
        // Copied out before ClearIncoming wipes them. snap is not null here, because a commit is
        // only taken once inSnapshot is set.
        HandoverSnapshot? snap = inSnapshot;
        int from = inFrom;
        string name = inFromName;
        HandoverMode mode = inMode;
        bool completed = inCompleted;
        bool failed = inFailed;
        bool wasOpen = inWasOpen;
        int type = inType;
        ClearIncoming();

        int local = LocalActor;
        // A failure is logged and the transfer carries on to the reload.
        try { RunSnapshot.Apply(snap!); }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"Hand-over: applying the run state failed: {ex}");
        }
        // The microphone holds listed by the old host become this client's own
        try { VoiceHolds.AdoptFromList(); }
        catch (Exception ex)
        {
            Plugin.Logger.LogError(
                $"Hand-over: adopting the mic holds failed: {ex}");
        }

        // Keep drops players who are gone, this client and the old host, and counts the dropped
        // entries.
        List<HandoverModerator> kept = HandoverModeratorRules.Keep(
            snap!.Moderators, Present, local, from, out int skipped);
        List<int> noSteamId = [];
        List<string> names = [];
        AuditEvents.BecameHostFrom(name);
        foreach (HandoverModerator m in kept)
        {
            try
            {
                if (string.IsNullOrEmpty(Players.PlayerRegistry.Instance.ResolveNow(m.Actor)))
                {
                    // No Steam ID known for this player yet: not kept
                    noSteamId.Add(m.Actor);
                    continue;
                }
                if (UI.ModerationActions.GrantSessionModerator(m.Actor,
                        (ModeratorCaps)(m.CapsMask & ModeratorCapsMask), m.RemainingSeconds))
                    names.Add(UI.ModerationActions.ActorNickname(m.Actor));
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError(
                    $"Hand-over: keeping actor {m.Actor} as a moderator failed: {ex}");
            }
        }
        Plugin.Logger.LogInfo(
            $"Hand-over: lobby scope: {LobbyScope.Status}");
        Plugin.Logger.LogInfo(
            $"Hand-over: kept {names.Count} moderator(s); {skipped} entr(ies) not applicable"
            + (noSteamId.Count > 0 ? "; no Steam ID for actor(s) " + string.Join(", ", noSteamId) + " - not kept" : ""));
        if (names.Count > 0)
            Toast(
                Loc.T("Moderators kept for this lobby: {0}", HandoverWire.NameList(
                    names, KeptNamesShown)),
                ModStyle.SevInfo);
        try
        {
            if (LobbyScope.IsStandIn)
            {
                AuditEvents.StandingInFor(LobbyScope.OwnerName, LobbyScope.OwnerSteamId);
                Toast(
                    Loc.T("You are standing in for {0}: this lobby keeps their lists and settings",
                        MenuUiHelpers.SanitizePlayerName(LobbyScope.OwnerName)),
                    ModStyle.SevInfo);
            }
            else if (LobbyScope.IsOwnerBack && LobbyScope.OverlayCount > 0)
            {
                AuditEvents.BackAsHostWithLobbyBans(LobbyScope.OverlayCount);
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"Hand-over: announcing the lobby scope failed: {ex}");
        }

        RefreshLobbySurfaces();

        // A plain reload stands in when the mode's own reload does not begin.
        bool reloading = StartReload(mode, completed, failed, type) || SafeReload();
        // Without a reload, no HostHandoverDone goes out and no reopen is requested.
        if (!reloading)
        {
            Plugin.Logger.LogError("Hand-over: the reload could not be started");
            return;
        }
        // Sent to every other client: the old host takes it as proof of the reload, and the others
        // show a notice.
        CommandSender.Send(
            "HostHandoverDone", [Int(from), Int(local)], ReceiverGroup.Others);
        HostHijackGuard.HandoverCompleted();
        Toast(Loc.T("You are now the host"), ModStyle.SevGrant);
        Plugin.Logger.LogInfo(
            $"Hand-over: this client is the host ({HandoverModes.HistoryName(mode)}); the reload has begun");
        // The lobby's open state is put back once the reload is over
        RequestReopen(wasOpen);
    }

    /// <summary>
    /// Every lobby-facing surface is refreshed for the new host, each on its own.
    /// </summary>
    private static void RefreshLobbySurfaces()
    {
        (string What, Action How)[] surfaces =
        [
            ("host capabilities", HostCapsSync.MarkDirty),
            ("name colours", NameColorSync.Broadcast),
            ("heads", Players.HeadStyles.Invalidate),
            ("head sync", HeadStyleSync.MarkDirty),
            ("protected players", ProtectedSync.RecomputeNow),
            ("who can join", LobbyAccess.Apply),
            ("server list", LobbyAdvertHost.Apply),
        ];
        // Each surface has its own try, so one failure does not stop the rest.
        foreach ((string what, Action how) in surfaces)
            try { how(); }
            catch (Exception ex)
            {
                Plugin.Logger.LogError(
                    $"Hand-over: refreshing {what} failed: {ex}");
            }
    }

    /// <summary>The reload from the agreed mode</summary>
    private static bool StartReload(HandoverMode mode, bool completed, bool failed, int type)
    {
        try
        {
            RunManager? run = RunManager.instance;
            if (run == null || run.restarting) return false;
            switch (mode)
            {
                case HandoverMode.LobbyMenu:
                    return GameActions.ReloadCurrentLevel();
                case HandoverMode.AtLevelEnd:
                    run.ChangeLevel(completed, failed, (RunManager.ChangeLevelType)type);
                    return run.restarting;
                case HandoverMode.NowBackToLobby:
                    // Only where the game can return to the lobby
                    if (!GameActions.CanReturnToLobby) return false;
                    GameActions.ReturnToLobby();
                    // A pending lobby return counts as a reload begun.
                    return run.restarting || GameActions.PendingLobbyReturn;
                default:
                    // Outside a level the current level is reloaded instead
                    if (!SemiFunc.RunIsLevel()) return GameActions.ReloadCurrentLevel();
                    run.ChangeLevel(false, false, RunManager.ChangeLevelType.RunLevel);
                    return run.restarting;
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"Hand-over: starting the reload failed: {ex}");
            return false;
        }
    }

    /// <summary>The new host announces the finished transfer</summary>
    internal static void OnDone(CommandContext ctx)
    {
        // The announced new host must be the sender.
        if (!int.TryParse(ctx.ArgString(0), NumberStyles.None, CultureInfo.InvariantCulture, out int fromActor)
            || !int.TryParse(ctx.ArgString(1), NumberStyles.None, CultureInfo.InvariantCulture, out int toActor)
            || toActor != ctx.SenderActorNumber) return;
        // Every client's guard is told, whether or not it took part.
        HostHijackGuard.HandoverCompleted();
        if (fromActor == LocalActor)
        {
            // Counts only for this client's own target while its transfer is still open.
            if (toActor == offers.Target && offers.Phase != HandoverPhase.Idle) doneSeen = true;
            return;
        }
        Plugin.Logger.LogInfo(
            $"Hand-over: actor {toActor} is now the host (from actor {fromActor})");
        NotificationCenter.EnqueueDirect(
            Loc.T("{0} is now the host", UI.ModerationActions.ActorNickname(toActor)), ModStyle.SevInfo);
    }

    private static void IncomingTick(float now)
    {
        if (inOffer.Length == 0) return;
        if (inCommitted)
        {
            if (PhotonNetwork.IsMasterClient) BecomeHost();
            else if (now - inCommitAt > MasterWaitSeconds)
            {
                Plugin.Logger.LogWarning(
                    "Hand-over: the host role never arrived - the commit is dropped");
                HandoverExemptActors.Clear();
                LobbyScope.Clear();
                ClearIncoming();
            }
            return;
        }
        // An accepted at-level-end offer waits for the host's level to end,
        // so the lapse clock stands still for it until the state arrives
        bool atLevelEnd = inAccepted && inMode == HandoverMode.AtLevelEnd && inSnapshot == null
            && inParts == null;
        if (atLevelEnd) return;
        if (now - inAt <= InOfferLapseSeconds) return;
        Plugin.Logger.LogInfo(
            $"Hand-over: the offer from actor {inFrom} lapsed");
        ClearIncoming();
    }

    private static void ClearIncoming()
    {
        inOffer = "";
        inFrom = 0;
        inFromName = "";
        // LobbyMenu doubles as the cleared value; inOffer being empty marks no offer.
        inMode = HandoverMode.LobbyMenu;
        inAt = 0;
        inAccepted = false;
        inParts = null;
        inSnapshot = null;
        inCommitted = false;
        inCommitAt = 0;
        inWasOpen = inFailed = inCompleted = false;
        inType = 0;
    }
}
