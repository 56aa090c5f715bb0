using System;
using ExitGames.Client.Photon;
using Photon.Realtime;
using SharePermissions.Core;

namespace SharePermissions.Net;

/// <summary>
/// All state is static, so one counter and latch serve every client passed in; Reset clears them.
/// </summary>
internal static class FloodKeepAlive
{
    // Flood flushes are rate-limited to one per N incoming flood packets ...
    private const int FlushEveryNFloodPackets = 50;

    // ... and flood packets closer together than this form one flood episode: the
    // gap resets the engaged latch, so a repeat flood warns once per episode.
    private const int EpisodeGapMs = 5000;

    private static int _floodPacketsSinceFlush;
    private static bool _engaged;
    private static int _lastFloodTick;

    // Called for each incoming flood packet. Sends only pending acknowledgements so
    // the server keeps hearing from this client while the flood lasts.
    internal static void OnFloodPacket(LoadBalancingClient client, bool oversized)
    {
        var peer = client?.LoadBalancingPeer;
        if (peer == null) return;

        // A packet over EpisodeGapMs after the previous one opens a new episode.
        var now = Environment.TickCount;
        // Subtracting ticks stays correct when Environment.TickCount wraps past int.MaxValue,
        // because int arithmetic here is unchecked.
        if (now - _lastFloodTick > EpisodeGapMs)
            _engaged = false;
        _lastFloodTick = now;

        // Oversized packets flush at once; regular flood packets flush every
        // FlushEveryNFloodPackets.
        _floodPacketsSinceFlush++;
        if (!oversized && _floodPacketsSinceFlush < FlushEveryNFloodPackets) return;
        // The counter resets before the send, so a send that throws still uses up this flush turn.
        _floodPacketsSinceFlush = 0;

        try
        {
            // The warning fires once per episode: _engaged stays set until a gap over EpisodeGapMs
            // clears it.
            if (peer.SendAcksOnly() && !_engaged)
            {
                _engaged = true;
                Plugin.Logger.LogWarning("RPC flood - ACK keep-alive engaged (flushing acknowledgements to stay connected).");
            }
        }
        catch
        {
            // ACK keep-alive is best-effort: a failed call must not reach the caller.
        }
    }

    // Sends all queued outgoing commands right away.
    internal static void FlushNow(LoadBalancingClient client)
    {
        var peer = client?.LoadBalancingPeer;
        if (peer == null) return;

        // Like the ACK flush, this is best-effort, and an exception is swallowed.
        try { peer.SendOutgoingCommands(); } catch { }
    }

    internal static void Reset()
    {
        _floodPacketsSinceFlush = 0;
        _engaged = false;
        _lastFloodTick = 0;
    }
}
