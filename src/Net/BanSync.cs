using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;

namespace SharePermissions.Net;

/// <summary>
/// Syncs the ban list from the host to the moderators. A client asks the host for the list
/// (BanListRequest); the host answers that client, and re-sends to every moderator whenever
/// it changes. The list travels in chunks, the last one carrying the truncated and
/// available flags.
/// </summary>
internal static class BanSync
{
    /// <summary>Records per sent chunk.</summary>
    internal const int ChunkSize = 10;

    /// <summary>Ceiling on the number of records sent.</summary>
    private const int MaxSyncedRecords = 500;

    internal static void RequestFromHost()
    {
        if (SemiFunc.IsMasterClient()) return;
        CommandSender.Send("BanListRequest", Array.Empty<object>(), ReceiverGroup.MasterClient);
    }

    internal static void SendListTo(int actor)
    {
        // Actor numbers are positive, so zero or below is ignored.
        if (!SemiFunc.IsMasterClient() || actor <= 0) return;

        (List<BanRecord> records, bool truncated, bool available) = CurrentSnapshot();

        SendChunkedToActors(records, truncated, available, new[] { actor });
    }

    /// <summary>Our side of the list for the network - capped at <see cref="MaxSyncedRecords"/>;
    /// <paramref name="available"/>: our side of the list can be read at all.</summary>
    private static (List<BanRecord> Records, bool Truncated, bool Available) CurrentSnapshot()
    {
        List<BanRecord> records = Core.Bans.Snapshot(out bool available, out bool complete);
        // Truncated is also set when the source is readable but not complete.
        bool truncated = records.Count > MaxSyncedRecords || (available && !complete);
        // E.g. 620 records are cut to the first 500, sent as 50 chunks of 10.
        if (records.Count > MaxSyncedRecords) records = records.GetRange(0, MaxSyncedRecords);
        return (records, truncated, available);
    }

    /// <summary>Records → text rows, rows → per-event chunks, each framed by BuildArgs.</summary>
    private static void SendChunkedToActors(List<BanRecord> records, bool truncated, bool available, int[] actors)
    {
        if (actors.Length == 0) return;

        var flat = new List<string>(records.Count);
        foreach (BanRecord record in records) flat.Add(BanRecordText.Encode(record));

        List<List<string>> chunks = PlayerNotesCore.Chunk(flat, ChunkSize);
        // With no records one empty last chunk still carries the flags.
        if (chunks.Count == 0) chunks.Add(new List<string>()); // an empty list is still an answer

        for (int i = 0; i < chunks.Count; i++)
        {
            bool isLast = i == chunks.Count - 1;
            CommandSender.SendToActors("BanListSync", BuildArgs(chunks[i], isLast, truncated, available), actors);
        }
    }

    /// <summary>Trailing framing is only on the last chunk.</summary>
    private static object[] BuildArgs(List<string> chunk, bool done, bool truncated, bool available)
    {
        // Last chunk: {"done", truncated, available, rows...}; others: {"more", rows...}, so rows
        // start at index 3 or 1.
        int framing = done ? 3 : 1;
        var args = new object[chunk.Count + framing];
        args[0] = done ? "done" : "more";
        if (done)
        {
            args[1] = truncated ? "1" : "0";
            args[2] = available ? "1" : "0";
        }
        for (int i = 0; i < chunk.Count; i++)
            args[framing + i] = chunk[i];
        return args;
    }

    internal static void SendListToAllModerators()
    {
        if (!SemiFunc.IsMasterClient()) return;

        (List<BanRecord> records, bool truncated, bool available) = CurrentSnapshot();

        // The host stores the same capped snapshot it sends, so its own view matches the
        // moderators'.
        BanListStore.Replace(records, truncated, available);

        SendChunkedToActors(records, truncated, available, ModeratorActors.InRoomExcept(-1));
    }
}
