/*
 * Counts incoming flood packets in static fields shared across calls. On every 50th packet, or at
 * once on an oversized one, it asks the Photon peer to send acknowledgements only. FlushNow
 * instead pushes every pending outgoing command. Reset zeroes the counter, the episode flag and
 * the last-packet tick.
 */
using System;
using ExitGames.Client.Photon;
using Photon.Realtime;
using SharePermissions.Core;

namespace SharePermissions.Net;

// Keeps the own connection alive during an incoming RPC flood by flushing
// acknowledgements every few flood packets (or at once on an oversized one).
internal static class FloodKeepAlive
{
    // Flush acknowledgements this often, measured in flood packets seen.
    private const int FlushEveryNFloodPackets = 50;

    // A silence longer than this starts a new episode, which is logged again.
    private const int EpisodeGapMs = 5000;

    private static int _floodPacketsSinceFlush;
    private static bool _engaged;
    private static int _lastFloodTick;

    /// <summary>Counts one flood packet and flushes acknowledgements when due.</summary>
    internal static void OnFloodPacket(LoadBalancingClient client, bool oversized)
    {
        LoadBalancingPeer? peer = client?.LoadBalancingPeer;
        if (peer == null)
        {
            return;
        }

        // TickCount is in milliseconds, and the int subtraction still gives the right gap after
        // TickCount wraps. For example, last packet at 1000 and now 7000 gives a gap of 6000,
        // above 5000, so a new episode starts.
        int now = Environment.TickCount;
        if (now - _lastFloodTick > EpisodeGapMs)
        {
            _engaged = false; // new episode: worth one log line
        }
        _lastFloodTick = now;
        _floodPacketsSinceFlush++;

        if (!oversized && _floodPacketsSinceFlush < FlushEveryNFloodPackets)
        {
            return;
        }
        // The counter is reset before the flush, so a throwing flush still restarts the count of
        // 50.
        _floodPacketsSinceFlush = 0;

        try
        {
            // The warning is written once per episode, and only after a flush that SendAcksOnly
            // reports as done.
            if (peer.SendAcksOnly() && !_engaged)
            {
                _engaged = true;
                Plugin.Logger.LogWarning("RPC flood - ACK keep-alive engaged (flushing acknowledgements to stay connected).");
            }
        }
        catch
        {
            // A transport failure here must not break the caller.
        }
    }

    /// <summary>Sends the pending outgoing commands now.</summary>
    internal static void FlushNow(LoadBalancingClient? client)
    {
        LoadBalancingPeer? peer = client?.LoadBalancingPeer;
        if (peer == null)
        {
            return;
        }

        try
        {
            // The result only says whether anything is left to send and is not needed here;
            // transport exceptions are swallowed like above.
            _ = peer.SendOutgoingCommands();
        }
        catch
        {
        }
    }

    internal static void Reset()
    {
        _floodPacketsSinceFlush = 0;
        _engaged = false;
        _lastFloodTick = 0;
    }
}
