namespace SharePermissions.Net;

using System.Collections.Generic;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

/// <summary>
/// Host-side capability announce: the command set this host supports,
/// together with the owner id it speaks for.
/// </summary>
internal static class HostCapsSync
{
    /// <summary>Floors the resend cadence.</summary>
    private const float MinSendIntervalSeconds = 1f;

    private static bool dirty;
    private static float nextSendAt;

    /// <summary>Our command set as a comma-separated token list.</summary>
    internal static string BuildCsv()
    {
        // Twelve is only a starting capacity; up to 20 tokens can be added.
        var tokens = new List<string>(12);
        if (Bans.IsAvailable) tokens.Add("pban");
        if (Bans.IsAvailable) tokens.Add("aban");
        tokens.Add("oban");
        if (BanExpiryStore.Supported) tokens.Add("tban");
        tokens.Add("rsn");
        tokens.Add("rsn2");
        tokens.Add("revive");
        tokens.Add("revive_spectated");
        tokens.Add("revive_member");
        tokens.Add("banish");
        tokens.Add("voicehold");
        // Punishment settings ride on the token itself.
        tokens.Add(HostCapsTokens.FormatPunish(
            LobbyRules.PunishTumbleSeconds, LobbyRules.PunishModeratorWaitSeconds,
            LobbyRules.PunishStrengthPercent));
        // Advertised only while the admin menu is available and granted.
        if (AdminMenuBridge.IsAvailable && LobbyRules.GrantAdminMenu)
            tokens.Add("ram");
        tokens.Add(HostCapsTokens.Format(
            LobbyRules.Voice1on1MaxMinutes, LobbyRules.Voice1on1CooldownMinutes));
        tokens.Add("ohead");
        tokens.Add("ocolor");
        if (LobbyRules.PlayersBuildHeads) tokens.Add("avatar");
        tokens.Add("pcall");
        if (LobbyRules.Voice1on1PlayersMayCall) tokens.Add("pstart");
        tokens.Add("pjoin");
        // Order follows the adds above; a token holding a comma would read as two.
        return string.Join(",", tokens);
    }

    /// <summary>Master-client only. No-op outside a room.</summary>
    internal static void Broadcast()
    {
        if (!PhotonNetwork.InRoom || !SemiFunc.IsMasterClient()) return;
        // The send result is not checked and dirty is left alone, so a failed announce is not
        // resent until MarkDirty is called again.
        CommandSender.Send("HostCapsAck", new object[] { BuildCsv(), AnnouncedOwnerId() },
            ReceiverGroup.Others);
    }

    /// <summary>Directed variant of the same announce, to a single actor.</summary>
    internal static void SendTo(int actor)
    {
        // Photon actor numbers start at 1, so zero and negatives are dropped.
        if (actor <= 0 || !PhotonNetwork.InRoom || !SemiFunc.IsMasterClient()) return;
        CommandSender.SendToActors("HostCapsAck", new object[] { BuildCsv(), AnnouncedOwnerId() }, new[] { actor });
    }

    /// <summary>
    /// The authority the csv speaks to: the lobby owner's SteamId when we
    /// stand in, otherwise our own client id. Empty when that id is not
    /// well-formed.
    /// </summary>
    internal static string AnnouncedOwnerId()
    {
        string ownerId = LobbyScope.IsStandIn
            ? LobbyScope.OwnerSteamId
            : ModerationActions.LocalSteamClientId;
        // Receivers get an empty id rather than a malformed one.
        return SteamIdText.IsWellFormed(ownerId) ? ownerId : "";
    }

    /// <summary>Host set an announce-relevant flag; the next send picks it up.</summary>
    internal static void MarkDirty()
    {
        if (!PhotonNetwork.InRoom || !SemiFunc.IsMasterClient()) return;
        dirty = true;
    }

    /// <summary>Sends a pending announce, at most once per interval.</summary>
    internal static void Tick()
    {
        if (!dirty) return;
        // A pending announce is discarded once this client is no longer host in a room.
        if (!PhotonNetwork.InRoom || !SemiFunc.IsMasterClient()) { dirty = false; return; }
        // No local character yet: wait until one spawns.
        if (PlayerAvatar.instance == null) return;
        float now = Time.realtimeSinceStartup;
        // The interval starts at the last send: sent at 5.0 and marked dirty at 5.2, the next
        // announce goes out on the first tick at or after 6.0.
        if (now < nextSendAt) return;
        dirty = false;
        nextSendAt = now + MinSendIntervalSeconds;
        Broadcast();
    }

    internal static void Reset()
    {
        dirty = false;
        nextSendAt = 0f;
    }
}
