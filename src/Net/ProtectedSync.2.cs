namespace SharePermissions.Net;

using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Players;
using UnityEngine;
using SharePermissions.UI;

// Host-authoritative "who counts as protected", kept identical on every client. The
// master client evaluates the protected actors and broadcasts the result whenever it changes.
internal static class ProtectedSync
{
    // Host re-evaluates protection at most this often; the broadcast is change-only,
    // so a stable set costs nothing beyond the evaluation.
    private const float RecomputeIntervalSeconds = 1f;

    /// <summary>
    /// Realtime-based deadline; zero after Reset so the next Tick recomputes at once.
    /// </summary>
    private static float nextRecomputeAt;
    /// <summary>
    /// Last CSV broadcast to the room; empty means nothing has been sent since Reset.
    /// </summary>
    private static string lastSentCsv = "";

    internal static void Tick()
    {
        if (!Ready())
        {
            return;
        }

        var now = Time.realtimeSinceStartup;
        if (now < nextRecomputeAt)
        {
            return;
        }

        Recompute(now);
    }

    /// <summary>
    /// Skips the interval throttle but still requires being the master client in a room with a
    /// local avatar.
    /// </summary>
    internal static void RecomputeNow()
    {
        if (!Ready())
        {
            return;
        }

        Recompute(Time.realtimeSinceStartup);
    }

    // Resend the current truth to one actor: the change-only broadcast never repeats
    // a sent set, so a late joiner would otherwise never receive it.
    internal static void SendTo(int actor)
    {
        // Only the master client answers, and only for an actor in AuthorizedActors; non-positive
        // actor numbers are ignored.
        if (actor <= 0 || !SemiFunc.IsMasterClient() || !AuthorizedActors.Contains(actor))
        {
            return;
        }

        CommandSender.SendToActors(
            "ProtectedActors",
            new System.Object[] { ProtectedPlayersCore.FormatActors(ProtectedActors.Snapshot()) },
            new[] { actor });
    }

    /// <summary>
    /// Clearing lastSentCsv makes the next recompute broadcast even an unchanged set.
    /// </summary>
    internal static void Reset()
    {
        lastSentCsv = "";
        nextRecomputeAt = 0f;
    }

    private static void RecordNames(List<int> actors)
    {
        if (actors.Count == 0)
        {
            return;
        }

        var room = PhotonNetwork.CurrentRoom;
        if (room is null)
        {
            return;
        }

        foreach (var actor in actors)
        {
            // Actors already gone from the room are skipped, so their names are not recorded.
            if (room.GetPlayer(actor) is { } player)
            {
                ProtectedNames.Record(
                    PlayerRegistry.Instance.TryGetSteamId(actor),
                    MenuUiHelpers.SanitizePlayerName(player.NickName, ""));
            }
        }
    }

    private static bool Ready()
    {
        // All three must hold; the local avatar check keeps evaluation from running before the
        // player exists.
        return PhotonNetwork.InRoom && SemiFunc.IsMasterClient() && PlayerAvatar.instance != null;
    }

    private static void Recompute(float now)
    {
        // Scheduled before evaluating, so a failing evaluation still waits a full interval before
        // retrying.
        nextRecomputeAt = now + RecomputeIntervalSeconds;
        var actors = ProtectedPlayers.ComputeProtectedActors();
        // The local snapshot updates every pass, even when no broadcast follows.
        ProtectedActors.Set(actors);
        RecordNames(actors);

        var csv = ProtectedPlayersCore.FormatActors(actors);
        // Comparing formatted strings means a set that formats identically is never resent.
        if (csv == lastSentCsv)
        {
            return;
        }

        lastSentCsv = csv;
        // Goes only to moderator actors in the room; the -1 exception excludes no real actor.
        CommandSender.SendToActors("ProtectedActors", new System.Object[] { csv }, ModeratorActors.InRoomExcept(-1));
    }
}
