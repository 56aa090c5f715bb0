using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.Net;

// Protected spectators may speak in dead chat: the master keeps the list, every client
// mirrors it and moves those voices into the lobby mixer.
internal static class SpectateDeadChat
{
    /// <summary>
    /// The actors this client moved into the lobby mixer, so that only those are moved back.
    /// </summary>
    private static readonly HashSet<int> applied = new();
    private static readonly List<int> scratch = new();

    private static int sentRevision;

    // Master only.
    internal static void Set(int actor, bool on)
    {
        if (actor <= 0 || !PhotonNetwork.InRoom || !SemiFunc.IsMasterClient())
            return;

        // Only a protected spectator may be switched on.
        if (on && !SpectateProtection.Contains(actor))
            return;

        // Logs only when Set reports true.
        if (DeadChatActors.Set(actor, on))
        {
            Plugin.Logger.LogInfo($"Spectate: actor {actor} {(on ? "speaks in dead chat" : "left dead chat")}");
        }
    }

    internal static void SendTo(int actor)
    {
        if (actor <= 0 || !SemiFunc.IsMasterClient() || DeadChatActors.Count == 0)
            return;

        CommandSender.SendToActors(
            "DeadChatActors",
            new object[] { DeadChatActors.ToWire() },
            new int[] { actor });
    }

    internal static void Tick()
    {
        if (DeadChatActors.Count == 0 && applied.Count == 0 && sentRevision == DeadChatActors.Revision)
            // Nobody ever held the exemption: nothing to mirror, nothing to undo.
            return;

        if (!PhotonNetwork.InRoom)
        {
            ResetRoom();
            return;
        }

        if (SemiFunc.IsMasterClient())
        {
            Broadcast();
        }
        else
        {
            sentRevision = DeadChatActors.Revision;
        }

        int localActor = PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
        scratch.Clear();
        DeadChatActors.CopyTo(scratch);
        foreach (int actor in scratch)
        {
            if (actor == localActor)
                continue;

            PlayerVoiceChat? voice = VoiceOf(actor, out _);
            if (voice == null)
                continue;

            // Skipped when the voice is already in the lobby mixer, so repeated ticks do not
            // toggle it again.
            if (!voice.inLobbyMixer)
                voice.ToggleMixer(true, false);

            applied.Add(actor);
        }

        if (applied.Count == 0)
            return;

        // Collected first, because the set cannot change while it is enumerated.
        scratch.Clear();
        foreach (int actor in applied)
        {
            if (!DeadChatActors.Contains(actor))
                scratch.Add(actor);
        }

        foreach (int actor in scratch)
        {
            // A player no longer in the room: just forget the marker.
            if (PhotonNetwork.CurrentRoom?.GetPlayer(actor) is null)
            {
                applied.Remove(actor);
                continue;
            }

            PlayerVoiceChat? voice = VoiceOf(actor, out PlayerAvatar? avatar);
            if (voice == null || avatar == null)
                // The avatar is between builds: the marker stays until a later pass.
                continue;

            // Outside a running level, the marker and the voice stay as they are until a level
            // runs.
            if (!LevelRuns())
                continue;

            // The marker goes before the checks below. A voice already out of the lobby mixer, or
            // a dead player's voice, is left alone and not retried.
            applied.Remove(actor);
            if (!voice.inLobbyMixer)
                continue;

            if (avatar.deadSet || avatar.isDisabled)
                // The engine's own dead keep their place in the lobby mixer.
                continue;

            voice.ToggleMixer(false, false);
        }
    }

    internal static void Reset()
    {
        DeadChatActors.Clear();
        sentRevision = DeadChatActors.Revision;
    }

    internal static void ResetRoom()
    {
        Reset();
        applied.Clear();
    }

    internal static void Remove(int actor)
    {
        DeadChatActors.Remove(actor);
        applied.Remove(actor);
    }

    private static void Broadcast()
    {
        int revision = DeadChatActors.Revision;
        if (revision == sentRevision || !CommandSender.CanSend)
            // While the socket is not back the change goes out on return instead.
            return;

        if (CommandSender.Send("DeadChatActors", new object[] { DeadChatActors.ToWire() }, ReceiverGroup.Others))
            sentRevision = revision;
    }

    private static PlayerVoiceChat? VoiceOf(int actor, out PlayerAvatar? avatar)
    {
        avatar = PlayerRegistry.Instance.AvatarForActor(actor);
        if (avatar == null || !avatar.voiceChatFetched || avatar.voiceChat == null)
            return null;

        return avatar.voiceChat;
    }

    /// <summary>
    /// True only in the main game state on a non-menu level.
    /// </summary>
    private static bool LevelRuns()
    {
        GameDirector? director = GameDirector.instance;
        return director != null
            && director.currentState == GameDirector.gameState.Main
            && !SemiFunc.MenuLevel();
    }
}
