using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.Net;

/// Keeps the host's side of capability negotiation current after the host turned a
/// feature off on purpose: the new set is sent when it changes, at most
/// once per interval, so a reopened menu's active switches match the host instead of an
/// answer from before the change. Inert outside a room as the master client.
internal static class HostCapsSync
{
    /// <summary>
    /// Caps how often the set goes out: a burst of setting edits inside one second is sent as a
    /// single broadcast when the next tick passes the interval.
    /// </summary>
    private const float MinSendIntervalSeconds = 1f;

    private static bool dirty;
    private static float nextSendAt;

    /// <summary>
    /// Comma-separated tokens with no spaces; optional ones are left out rather than sent as off,
    /// so a client reads an absent token as the host lacking that feature.
    /// </summary>
    internal static string BuildCsv()
    {
        var caps = new List<string>(10);
        if (Bans.IsAvailable)
            caps.Add("pban");
        caps.Add("oban");
        if (BanExpiryStore.Supported)
            caps.Add("tban");
        caps.Add("rsn");
        caps.Add("revive");
        if (AdminMenuBridge.IsAvailable && ModConfig.GrantAdminMenu.Value)
            caps.Add("ram");
        // The 1-on-1 voice limits travel inside the set, so changing either minute value changes
        // the string like any switch does.
        caps.Add(HostCapsTokens.Format(ModConfig.Voice1on1MaxMinutes.Value, ModConfig.Voice1on1CooldownMinutes.Value));
        caps.Add("ohead");
        caps.Add("ocolor");
        if (ModConfig.PlayersBuildHeads.Value)
            caps.Add("avatar");
        caps.Add("pcall");
        if (ModConfig.Voice1on1PlayersMayCall.Value)
            caps.Add("pstart");
        caps.Add("pjoin");
        return string.Join(",", caps);
    }

    /// Send the set now to the other players.
    internal static void Broadcast()
    {
        if (!PhotonNetwork.InRoom || !SemiFunc.IsMasterClient())
            return;
        CommandSender.Send("HostCapsAck", new object[] { BuildCsv() }, ReceiverGroup.Others);
    }

    /// Note that the set changed; the next tick sends it once the interval allows.
    internal static void MarkDirty()
    {
        if (!PhotonNetwork.InRoom || !SemiFunc.IsMasterClient())
            return;
        dirty = true;
    }

    internal static void Tick()
    {
        if (!dirty)
            return;
        // Losing the room or the host role drops the pending edit instead of holding it for a
        // later lobby, where the set would be rebuilt anyway.
        if (!PhotonNetwork.InRoom || !SemiFunc.IsMasterClient())
        {
            dirty = false;
            return;
        }
        if (PlayerAvatar.instance == null)
            return; // keep the edit pending until the scene is settled

        float now = Time.realtimeSinceStartup;
        if (now < nextSendAt)
            return;
        // Cleared before the send, so an edit marked during Broadcast stays pending for the next
        // interval.
        dirty = false;
        nextSendAt = now + MinSendIntervalSeconds;
        Broadcast();
    }

    /// <summary>
    /// Zeroing nextSendAt lets the first edit in a new room go out on the first settled tick.
    /// </summary>
    internal static void Reset()
    {
        dirty = false;
        nextSendAt = 0f;
    }
}
