/*
 * Builds and raises the reliable command event, code 184, that CommandReceiver handles. The
 * payload holds the command name, an auth hash, the local SteamID and then the caller's args.
 * Without a local PlayerAvatar nothing is raised and both send methods return false.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using UnityEngine;
using SharePermissions.Core;

namespace SharePermissions.Net;

internal static class CommandSender
{
    /// <summary>
    /// Lets callers check up front both conditions a send needs: being in a room and having a local
    /// avatar.
    /// </summary>
    internal static bool CanSend => PhotonNetwork.InRoom && PlayerAvatar.instance != null;

    internal static bool Send(string command, object[] args, ReceiverGroup receivers)
    {
        object[]? payload = BuildPayload(command, args);
        if (payload == null)
        {
            return false;
        }

        // Returns RaiseEvent's own result, so true means the event was queued, not that anyone
        // received it.
        return PhotonNetwork.RaiseEvent(184, payload, new RaiseEventOptions
        {
            Receivers = receivers,
        }, SendOptions.SendReliable);
    }

    /// <summary>
    /// Sends one command event to an explicit actor list. Fire-and-forget like
    /// <see cref="Send"/>.
    /// </summary>
    internal static bool SendToActors(string command, object[] args, int[] actors)
    {
        if (actors == null || actors.Length == 0)
        {
            return true; // nothing to deliver: not a send failure
        }

        object[]? payload = BuildPayload(command, args);
        if (payload == null)
        {
            return false;
        }

        // TargetActors overrides any receiver group, so only the listed actors get this event.
        return PhotonNetwork.RaiseEvent(184, payload, new RaiseEventOptions
        {
            TargetActors = actors,
        }, SendOptions.SendReliable);
    }

    private static object[]? BuildPayload(string command, object[] args)
    {
        if (PlayerAvatar.instance == null)
        {
            Plugin.Logger.LogWarning($"Send skipped: local avatar not ready (command: {command})");
            return null;
        }

        Plugin.Logger.LogDebug($"Send command: {command}");
        string localSteamId = SemiFunc.PlayerGetSteamID(PlayerAvatar.instance);

        // For args { "x", 5 } the payload has five slots: command, hash, SteamID, "x", 5. The args
        // array itself is not changed.
        object?[] final = new object?[3 + args.Length];
        final[0] = command;
        final[1] = Auth.ComputeAuthHash("", localSteamId);
        final[2] = localSteamId;
        args.CopyTo(final, 3);
        return final!;
    }
}
