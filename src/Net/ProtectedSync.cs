/*
 * On the master client, computes which actors are protected, stores that list, records their names
 * and sends the formatted list to moderators. Tick does this at most once per real-time second,
 * and RecomputeNow does it at once. Both need Ready: in a room, master client, local avatar
 * present. A send happens only when the formatted list differs from the last one sent, and Reset
 * clears that memory. SendTo gives one authorized actor the stored snapshot.
 */
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Players;
using SharePermissions.UI;
using UnityEngine;

namespace SharePermissions.Net;

internal static class ProtectedSync
{
    /// <summary>
    /// Minimum real-time gap between two recomputes started from Tick.
    /// </summary>
    private const float RecomputeIntervalSeconds = 1f;

    private static float nextRecomputeAt;
    /// <summary>
    /// The last formatted list broadcast, compared against each new one so an unchanged list is not
    /// sent again.
    /// </summary>
    private static string lastSentCsv = "";

    internal static void Tick()
    {
        if (!Ready())
            return;

        // realtimeSinceStartup ignores the time scale, so the throttle keeps running while the
        // game is paused or slowed.
        float now = Time.realtimeSinceStartup;
        if (now < nextRecomputeAt)
            return;

        Recompute(now);
    }

    internal static void RecomputeNow()
    {
        if (!Ready())
            return;

        Recompute(Time.realtimeSinceStartup);
    }

    internal static void SendTo(int actor)
    {
        if (actor <= 0 || !SemiFunc.IsMasterClient())
            return;

        // Actors outside AuthorizedActors receive nothing.
        if (!AuthorizedActors.Contains(actor))
            return;

        // Sends the stored snapshot rather than recomputing, so it can be up to one interval old.
        CommandSender.SendToActors(
            "ProtectedActors",
            new object[] { ProtectedPlayersCore.FormatActors(ProtectedActors.Snapshot()) },
            new int[] { actor });
    }

    internal static void Reset()
    {
        // With the cache cleared, the next recompute sends even an unchanged list. With the timer
        // at zero, the next Tick recomputes at once.
        lastSentCsv = "";
        nextRecomputeAt = 0f;
    }

    private static void RecordNames(List<int> actors)
    {
        if (actors.Count == 0)
            return;

        Room? room = PhotonNetwork.CurrentRoom;
        if (room is null)
            return;

        foreach (int actor in actors)
        {
            // Actors no longer in the room are skipped, so their names are not recorded.
            Player? player = room.GetPlayer(actor);
            if (player is null)
                continue;

            ProtectedNames.Record(
                PlayerRegistry.Instance.TryGetSteamId(actor),
                MenuUiHelpers.SanitizePlayerName(player.NickName));
        }
    }

    private static bool Ready()
    {
        return PhotonNetwork.InRoom
            && SemiFunc.IsMasterClient()
            && PlayerAvatar.instance != null;
    }

    private static void Recompute(float now)
    {
        // The timer is pushed forward before the work, so a RecomputeNow call also delays the next
        // Tick recompute by a full interval.
        nextRecomputeAt = now + RecomputeIntervalSeconds;

        List<int> actors = ProtectedPlayers.ComputeProtectedActors();
        ProtectedActors.Set(actors);
        RecordNames(actors);
        string csv = ProtectedPlayersCore.FormatActors(actors);

        if (csv == lastSentCsv)
            return;

        lastSentCsv = csv;
        CommandSender.SendToActors(
            "ProtectedActors",
            new object[] { csv },
            ModeratorActors.InRoomExcept(-1));
    }
}
