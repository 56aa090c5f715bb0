/*
 * Sends this mod's commands as reliable Photon events with code 184, wrapped in the envelope that
 * CommandReceiver parses: command name, an auth hash, the local SteamID, then the arguments. Both
 * send paths share BuildPayload, which refuses to send until the local avatar exists.
 */
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.Net
{
    internal static class CommandSender
    {
        /// <summary>
        /// True only inside a room with a local avatar, the same precondition BuildPayload checks.
        /// </summary>
        internal static bool CanSend => PhotonNetwork.InRoom && PlayerAvatar.instance != null;

        /// <summary>
        /// Returns false when the avatar is missing, otherwise RaiseEvent's own result.
        /// </summary>
        internal static bool Send(string command, object[] args, ReceiverGroup receivers)
        {
            object[]? payload = BuildPayload(command, args);
            if (payload == null)
            {
                return false;
            }

            return PhotonNetwork.RaiseEvent(184, payload, new RaiseEventOptions { Receivers = receivers }, SendOptions.SendReliable);
        }

        // An empty actor list means there is nobody to send to and the send is moot.
        internal static bool SendToActors(string command, object[] args, params int[] actors)
        {
            // A null or empty list returns true without building a payload or raising an event.
            if (actors == null || actors.Length == 0)
            {
                return true;
            }
            object[]? payload = BuildPayload(command, args);
            if (payload == null)
            {
                return false;
            }

            return PhotonNetwork.RaiseEvent(
                184,
                payload,
                new RaiseEventOptions { TargetActors = actors },
                SendOptions.SendReliable);
        }

        /// <summary>
        /// With two arguments the payload has five slots: name, hash, SteamID, then the two
        /// arguments copied from index 3.
        /// </summary>
        private static object[]? BuildPayload(string command, object[] args)
        {
            if (PlayerAvatar.instance == null)
            {
                Core.Plugin.Logger.LogWarning($"Send skipped: local avatar not ready (command: {command})");
                return null;
            }

            Core.Plugin.Logger.LogDebug("Send command: " + command);
            // The SteamID comes from the local avatar, which is why a missing avatar ends the send
            // above.
            string steamId = SemiFunc.PlayerGetSteamID(PlayerAvatar.instance);

            // Wire: { cmd, claimedHash, claimedSteamId, ...args }.
            object[] newPayload = new object[3 + args.Length];
            newPayload[0] = command;
            newPayload[1] = Auth.ComputeAuthHash("", steamId);
            newPayload[2] = steamId;
            args.CopyTo(newPayload, 3);
            return newPayload;
        }
    }
}
