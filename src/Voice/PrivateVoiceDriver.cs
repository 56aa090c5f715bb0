/*
 * Drives the private voice channel on every Tick. Tick updates local membership, suppresses the
 * game's own recorder while the channel is active and for a short grace period after teardown, and
 * provisions the voice client's room when the wanted name changes. It then waits for the channel
 * to join, audits the room's occupants, and finally mirrors the game's mic gating onto the private
 * recorder. Shared static state (provisionedRoom, lastVoiceJoined, releaseAt, the intrusion
 * timestamp) carries progress from tick to tick. TearDown resets that state and starts the grace
 * period, and State records the outcome of the latest step.
 */
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using SharePermissions.Core;
using SharePermissions.Patches;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.Voice;

internal static class PrivateVoiceDriver
{
    /// <summary>
    /// After TearDown, the game's recorder stays forced off and Suppress stays true for this long.
    /// </summary>
    private const float ReleaseGraceSeconds = 0.30f;
    /// <summary>
    /// A non-member must stay in the room at least this long before the channel is muted.
    /// </summary>
    private const float IntrusionConfirmSeconds = 2.0f;
    private const float MissingClientWarnCooldownSeconds = 5.0f;

    /// <summary>
    /// As set by Tick: Off when inactive; Provisioning while the room is requested or rejoining;
    /// Listening when joined without a private recorder; Live when joined and transmit follows the
    /// game mic; Failed when the client is missing or an unexpected occupant persisted.
    /// </summary>
    internal enum Health { Off, Provisioning, Live, Listening, Failed }

    internal static Health State { get; private set; } = Health.Off;

    private static bool lastVoiceJoined;
    private static float releaseAt;
    private static string provisionedRoom = string.Empty;
    private static float nextMissingClientWarnAt;
    /// <summary>
    /// Negative means no unexpected occupant is currently being timed.
    /// </summary>
    private static float unexpectedOccupantFirstSeenAt = -1.0f;

    private static PlayerVoiceChat? gameRecorderOwner;
    private static Photon.Voice.Unity.Recorder? gameRecorder;

    internal static void Tick()
    {
        // Actor number 0 outside a room makes local membership false.
        int actorNumber = PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer != null
            ? PhotonNetwork.LocalPlayer.ActorNumber
            : 0;
        PrivateVoiceChannel.SetLocalMembership(
            actorNumber > 0 && PrivateVoiceChannel.IsMemberActor(actorNumber));

        bool active = PrivateVoiceChannel.LocalActive;

        // With the mode off, teardown happens once, because TearDown clears provisionedRoom.
        if (!active && provisionedRoom.Length > 0)
            TearDown("mode off");

        RecorderTransmitPatch.Suppress = active || Time.realtimeSinceStartup < releaseAt;

        if (!active)
        {
            if (Time.realtimeSinceStartup < releaseAt)
                ForceGameRecorderOff();
            State = Health.Off;
            return;
        }

        ForceGameRecorderOff();

        // For example, voice 80 and master 50 give 0.4, and a local volume of 150% makes the
        // speaker volume 0.6.
        PrivateSpeakers.SetVolume(GameVolume() * PrivateVoiceLocalPrefs.Factor);

        PrivateVoiceClient? client = PrivateVoiceClient.Instance;
        if (client != null)
        {
            client.PublishMuted(LocalDisplayMuted());
        }
        else
        {
            // Throttles the warning to once every five seconds while the client is missing.
            if (Time.realtimeSinceStartup >= nextMissingClientWarnAt)
            {
                nextMissingClientWarnAt = Time.realtimeSinceStartup + MissingClientWarnCooldownSeconds;
                Plugin.Logger.LogWarning(PrivateVoiceClient.EverCreated
                    ? "Private voice: the voice client was created at startup but no longer exists - something destroyed the SP_PrivateVoice object, so the channel cannot run"
                    : "Private voice: the voice client was never created - PrivateVoiceClient.Init did not run or threw");
            }
            State = Health.Failed;
            return;
        }

        string wanted = PrivateVoiceChannel.RoomName;

        // A changed room name tears down the old room (which also starts the grace period) or, on
        // first provisioning, flushes MicTee. It returns so that joining is checked on later
        // ticks.
        if (provisionedRoom != wanted)
        {
            if (provisionedRoom.Length > 0)
                TearDown("room rotated");
            else
                MicTee.Flush();
            client.Provision(wanted);
            provisionedRoom = wanted;
            State = Health.Provisioning;
            return;
        }

        // Without a private recorder the channel can only listen. Provision is called again each
        // tick, and MicTee is flushed on each not-joined to joined transition.
        if (client.PrivateRecorder == null)
        {
            client.Provision(wanted);
            bool joined = client.ChannelLive(wanted);
            if (!lastVoiceJoined && joined)
                MicTee.Flush();
            lastVoiceJoined = joined;
            State = joined ? Health.Listening : Health.Provisioning;
            return;
        }

        bool voiceJoined = client.ChannelLive(wanted);
        if (!lastVoiceJoined && voiceJoined)
            MicTee.Flush();
        if (lastVoiceJoined && !voiceJoined)
            Plugin.Logger.LogInfo("Private voice: channel dropped, re-provisioning");
        lastVoiceJoined = voiceJoined;

        // A dropped channel stops transmitting and re-provisions every tick until it is live
        // again.
        if (!voiceJoined)
        {
            client.Provision(wanted);
            SetPrivateTransmit(false);
            State = Health.Provisioning;
            return;
        }

        AuditOccupants();
        // Nothing on this path resets State, so Failed stays in force on later ticks even after
        // the occupant leaves. It only changes when an earlier branch (mode off, missing client,
        // room change, dropped channel) sets State.
        if (State == Health.Failed)
            return;

        Photon.Voice.Unity.Recorder? rec = client.PrivateRecorder;
        if (rec != null && rec.RecordingEnabled)
        {
            // Resets to interest group 0 and no target list, the Photon Voice defaults for sending
            // to everyone in the room.
            if (rec.InterestGroup != (byte)0)
                rec.InterestGroup = 0;
            if (rec.TargetPlayers != null)
                rec.TargetPlayers = null;
        }

        SetPrivateTransmit(GameMicAllows());
        State = Health.Live;
    }

    /// <summary>
    /// Compares every other active occupant's UserId with the Steam IDs of the channel members. For
    /// example, an occupant first seen at 10.0 is ignored at 11.5 and causes a mute at 12.1.
    /// </summary>
    private static void AuditOccupants()
    {
        var players = PrivateVoiceClient.Instance?.Client?.CurrentRoom?.Players;
        if (players == null)
            return;

        PlayerRegistry? registry = PlayerRegistry.Instance;
        if (registry == null)
            return;

        int[] members = PrivateVoiceChannel.MemberActors();
        for (int i = 0; i < members.Length; i++)
        {
            // The audit is skipped until every member's Steam ID is known, so a member is not
            // flagged while their ID is still unresolved.
            if (registry.TryGetSteamId(members[i]) == null)
                return;
        }

        bool intruder = false;
        foreach (var entry in players)
        {
            Photon.Realtime.Player player = entry.Value;
            if (player == null || player.IsLocal || player.IsInactive)
                continue;

            string? steam = player.UserId;
            // Occupants with no user id cannot be matched and are not counted as intruders.
            if (string.IsNullOrEmpty(steam))
                continue;

            bool authorised = false;
            for (int i = 0; i < members.Length; i++)
            {
                if (registry.TryGetSteamId(members[i]) == steam)
                {
                    authorised = true;
                    break;
                }
            }

            if (!authorised)
            {
                intruder = true;
                break;
            }
        }

        if (!intruder)
        {
            // The timer restarts whenever a tick sees no intruder, so only a continuous presence
            // leads to a mute.
            unexpectedOccupantFirstSeenAt = -1.0f;
            return;
        }

        float now = UnityEngine.Time.realtimeSinceStartup;
        if (unexpectedOccupantFirstSeenAt < 0.0f)
        {
            unexpectedOccupantFirstSeenAt = now;
            return;
        }
        if (now - unexpectedOccupantFirstSeenAt < IntrusionConfirmSeconds)
            return;

        Plugin.Logger.LogWarning("Private voice: unexpected occupant persisted - muting the private channel");
        SetPrivateTransmit(false);
        State = Health.Failed;
    }

    /// <summary>
    /// Transmission requires an existing voice chat with its mic enabled, no toggle mute, and, when
    /// push-to-talk is on, the key held. A missing manager blocks transmission.
    /// </summary>
    private static bool GameMicAllows()
    {
        PlayerVoiceChat? chat = PlayerVoiceChat.instance;
        if (chat == null)
            return false;
        if (!chat.microphoneEnabled)
            return false;
        if (DataDirector.instance == null)
            return false;
        if (DataDirector.instance.toggleMute)
            return false;
        if (AudioManager.instance == null)
            return false;
        if (AudioManager.instance.pushToTalk && !SemiFunc.InputHold(InputKey.Push2Talk))
            return false;
        return true;
    }

    /// <summary>
    /// Unlike GameMicAllows, this ignores push-to-talk. A missing voice chat or DataDirector counts
    /// as muted.
    /// </summary>
    internal static bool LocalDisplayMuted()
    {
        PlayerVoiceChat? chat = PlayerVoiceChat.instance;
        if (chat == null || !chat.microphoneEnabled)
            return true;
        return DataDirector.instance == null || DataDirector.instance.toggleMute;
    }

    /// <summary>
    /// Settings are read as percentages, multiplied, and clamped to 0..1. A missing DataDirector
    /// gives full volume.
    /// </summary>
    private static float GameVolume()
    {
        if (DataDirector.instance == null)
            return 1.0f;
        float category = DataDirector.instance.SettingValueFetch(DataDirector.Setting.Voice) * 0.01f;
        float master = DataDirector.instance.SettingValueFetch(DataDirector.Setting.Master) * 0.01f;
        float v = category * master;
        if (v < 0.0f) v = 0.0f;
        if (v > 1.0f) v = 1.0f;
        return v;
    }

    private static void SetPrivateTransmit(bool on)
    {
        Photon.Voice.Unity.Recorder? rec = PrivateVoiceClient.Instance?.PrivateRecorder;
        // Writes only on change, so repeated ticks leave an unchanged flag alone.
        if (rec != null && rec.TransmitEnabled != on)
            rec.TransmitEnabled = on;
    }

    private static void ForceGameRecorderOff()
    {
        PlayerVoiceChat? chat = PlayerVoiceChat.instance;
        if (chat == null)
            return;

        // The recorder is looked up again when the voice chat instance changes or the cached
        // recorder was destroyed.
        if (gameRecorder == null || !ReferenceEquals(chat, gameRecorderOwner))
        {
            gameRecorderOwner = chat;
            gameRecorder = chat.GetComponent<Photon.Voice.Unity.Recorder>();
        }
        if (gameRecorder != null)
            RecorderTransmitPatch.ForceOff(gameRecorder);
    }

    internal static void TearDown(string reason)
    {
        // A second call with nothing provisioned and State Off does nothing, so it does not log or
        // restart the grace period.
        if (provisionedRoom.Length == 0 && State == Health.Off)
            return;
        Plugin.Logger.LogInfo("Private voice: tearing down (" + reason + ")");
        SetPrivateTransmit(false);
        PrivateVoiceClient.Instance?.TearDown();
        provisionedRoom = string.Empty;
        lastVoiceJoined = false;
        unexpectedOccupantFirstSeenAt = -1.0f;
        State = Health.Off;
        releaseAt = Time.realtimeSinceStartup + ReleaseGraceSeconds;
    }
}
