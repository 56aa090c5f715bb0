using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.Net;

internal static class CallableSync
{
    private const float RecomputeIntervalSeconds = 1f;

    /// <summary>The last CSV sent - an unchanged set is not sent again.</summary>
    private static string lastSentCsv = "";
    private static float nextRecomputeAt;

    /// <summary>Masters recompute the current actor set at most once a second and send it when it changed.</summary>
    internal static void Tick()
    {
        if (!Ready()) return;
        float now = Time.realtimeSinceStartup;
        if (now < nextRecomputeAt) return;
        nextRecomputeAt = now + RecomputeIntervalSeconds;

        string csv = CurrentCsv();
        // Starts as "", so an empty first set is never sent until something appears.
        if (csv == lastSentCsv) return;
        lastSentCsv = csv;
        CommandSender.SendToActors("CallableActors", new object[] { csv }, ModeratorActors.InRoomExcept(-1));
    }

    /// <summary>Host-only: brings a newly-authorized client up to speed immediately.</summary>
    internal static void SendTo(int actor)
    {
        if (actor <= 0 || !SemiFunc.IsMasterClient() || !AuthorizedActors.Contains(actor)) return;
        // This sends the last broadcast CSV, which may be up to a second stale or still empty
        // before the first recompute.
        CommandSender.SendToActors("CallableActors", new object[] { lastSentCsv }, new[] { actor });
    }

    internal static void Reset()
    {
        lastSentCsv = "";
        // Zero makes the next Tick recompute at once.
        nextRecomputeAt = 0f;
    }

    private static bool Ready() =>
        PhotonNetwork.InRoom && SemiFunc.IsMasterClient() && PlayerAvatar.instance != null;

    /// <summary>Call-capable actors, excluding the local player, authorized actors and
    /// players no longer in the room.</summary>
    private static string CurrentCsv()
    {
        var room = PhotonNetwork.CurrentRoom;
        if (room == null) return "";

        int localActor = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : -1;
        var filtered = new List<int>();
        foreach (int actor in CallCapableActors.Snapshot())
        {
            if (actor == localActor) continue;
            // Authorized actors are excluded from the list they themselves receive.
            if (AuthorizedActors.Contains(actor)) continue;
            // GetPlayer with false skips the lookup fallback, so only actors present in the room
            // pass.
            if (room.GetPlayer(actor, false) == null) continue;
            filtered.Add(actor);
        }
        return PlayerCallTokens.FormatActors(filtered);
    }
}
