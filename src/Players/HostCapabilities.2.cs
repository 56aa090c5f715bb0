/*
 * Turns the host's comma-separated capability answer into static switches that the rest of this
 * client reads. Set parses every token into locals, logs each switch whose new value differs from
 * the one currently held, and only then assigns them all. Clear drops every switch back to false
 * or zero without logging. Switches start false and zero, so anything a host does not name stays
 * off. Token order does not matter, and unknown tokens are ignored.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Manager;
using SharePermissions.UI;

namespace SharePermissions.Players;

// What the room's host's own mod build answers to the join handshake, turned into this client's own
// switches. Every default is the old one, so a host still on a build that answers only half the handshake
// keeps working exactly as before here.
internal static class HostCapabilities
{
    /// <summary>
    /// Tokens match with exact, case-sensitive string equality after trimming, so "PBAN" turns
    /// nothing on. The "tban", "oban" and "rsn" tokens are matched as literals inside Set.
    /// </summary>
    internal const string CapPersistentBan = "pban";
    internal const string CapAdminMenu = "ram";
    internal const string CapOwnHead = "ohead";
    internal const string CapOwnColor = "ocolor";
    internal const string CapAvatar = "avatar";
    internal const string CapReviveHeal = "revive";

    internal static bool PersistentBan { get; private set; }
    internal static bool AdminMenu { get; private set; }
    internal static bool TempBan { get; private set; }
    internal static bool OwnBanList { get; private set; }
    internal static bool OwnHead { get; private set; }
    internal static bool OwnColor { get; private set; }
    internal static bool Avatar { get; private set; }
    internal static bool ReviveHeal { get; private set; }
    internal static bool Reasons { get; private set; }
    /// <summary>
    /// Both limits come from one token that HostCapsTokens parses. They stay 0 when no such token
    /// appears, and if several parse, the last one wins.
    /// </summary>
    internal static int Voice1on1MaxMinutes { get; private set; }
    internal static int Voice1on1CooldownMinutes { get; private set; }
    internal static bool PlayerCalls { get; private set; }
    internal static bool PlayersMayCall { get; private set; }
    internal static bool JoinCalls { get; private set; }

    /// <summary>
    /// Every call rebuilds the whole state from this one string, so a token absent now switches its
    /// flag off even if an earlier call set it. For example, "pban, ram ,ohead" turns on
    /// PersistentBan, AdminMenu and OwnHead and leaves the rest false.
    /// </summary>
    internal static void Set(string capsCsv)
    {
        bool persistentBan = false, adminMenu = false, ownHead = false, ownColor = false, avatar = false,
            tempBan = false, ownBanList = false, reasons = false, reviveHeal = false;
        int voiceMax = 0, voiceCooldown = 0;
        // A null answer is treated as empty, which turns everything off. Empty pieces from ",," or
        // a trailing comma trim to "" and match nothing.
        foreach (var flag in (capsCsv ?? "").Split(','))
        {
            var token = flag.Trim();
            if (token == CapPersistentBan) persistentBan = true;
            else if (token == CapAdminMenu) adminMenu = true;
            else if (token == CapOwnHead) ownHead = true;
            else if (token == CapOwnColor) ownColor = true;
            else if (token == CapAvatar) avatar = true;
            else if (token == "tban") tempBan = true;
            else if (token == "oban") ownBanList = true;
            else if (token == "rsn") reasons = true;
            else if (token == CapReviveHeal) reviveHeal = true;
            else if (HostCapsTokens.TryParse(token, out int max, out int cooldown)) { voiceMax = max; voiceCooldown = cooldown; }
        }
        // The call flags are read from the whole raw string by PlayerCallTokens rather than token
        // by token in the loop above. The raw value is passed as is, null included.
        PlayerCallTokens.ReadHostCaps(capsCsv, out bool playerCalls, out bool playersMayCall);
        bool joinCalls = PlayerCallTokens.HostOffersJoin(capsCsv);
        // moving in either direction is worth a line; a fresh start announces itself only when something differs from the defaults
        if (persistentBan != PersistentBan)
            Plugin.Logger.LogInfo("Host capabilities: persistent ban " + (persistentBan ? "available" : "unavailable"));
        // Each comparison sees the previous value because the properties are not written until
        // after all the logging.
        if (adminMenu != AdminMenu)
            Plugin.Logger.LogInfo("Host capabilities: admin menu " + (adminMenu ? "granted" : "not granted"));
        if (ownHead != OwnHead)
            Plugin.Logger.LogInfo("Host capabilities: own lobby heads " + (ownHead ? "applied" : "not applied"));
        if (ownColor != OwnColor)
            Plugin.Logger.LogInfo("Host capabilities: own name colors " + (ownColor ? "applied" : "not applied"));
        if (avatar != Avatar)
            Plugin.Logger.LogInfo("Host capabilities: assembled lobby heads " + (avatar ? "shown" : "not shown"));
        if (tempBan != TempBan)
            Plugin.Logger.LogInfo("Host capabilities: timed bans " + (tempBan ? "available" : "unavailable"));
        if (ownBanList != OwnBanList)
            Plugin.Logger.LogInfo("Host capabilities: own ban list " + (ownBanList ? "kept" : "not kept"));
        if (reasons != Reasons)
            Plugin.Logger.LogInfo("Host capabilities: removal reasons " + (reasons ? "recorded" : "not recorded"));
        if (reviveHeal != ReviveHeal)
            Plugin.Logger.LogInfo("Host capabilities: revive & heal " + (reviveHeal ? "taken" : "not taken"));
        if (voiceMax != Voice1on1MaxMinutes || voiceCooldown != Voice1on1CooldownMinutes)
            Plugin.Logger.LogInfo($"Host capabilities: 1-on-1 limits {voiceMax} min per call, {voiceCooldown} min between calls");
        if (playerCalls != PlayerCalls)
            Plugin.Logger.LogInfo("Host capabilities: player calls " + (playerCalls ? "offered" : "not offered"));
        if (playersMayCall != PlayersMayCall)
            Plugin.Logger.LogInfo("Host capabilities: calls from players " + (playersMayCall ? "allowed" : "not allowed"));
        if (joinCalls != JoinCalls)
            Plugin.Logger.LogInfo("Host capabilities: invitations into a running call " + (joinCalls ? "taken" : "not taken"));
        // Assignment has to come after the comparisons above. If it came first, every new value
        // would equal the stored one and no change would ever be logged.
        PersistentBan = persistentBan;
        AdminMenu = adminMenu;
        OwnHead = ownHead;
        OwnColor = ownColor;
        Avatar = avatar;
        TempBan = tempBan;
        OwnBanList = ownBanList;
        Reasons = reasons;
        ReviveHeal = reviveHeal;
        Voice1on1MaxMinutes = voiceMax;
        Voice1on1CooldownMinutes = voiceCooldown;
        PlayerCalls = playerCalls;
        PlayersMayCall = playersMayCall;
        JoinCalls = joinCalls;
    }

    /// <summary>
    /// Clear does not log. The next Set therefore compares against all-off defaults again and
    /// reports only the switches the host turns on.
    /// </summary>
    internal static void Clear()
    {
        PersistentBan = false;
        AdminMenu = false;
        OwnHead = false;
        OwnColor = false;
        Avatar = false;
        TempBan = false;
        OwnBanList = false;
        Reasons = false;
        ReviveHeal = false;
        Voice1on1MaxMinutes = 0;
        Voice1on1CooldownMinutes = 0;
        PlayerCalls = false;
        PlayersMayCall = false;
        JoinCalls = false;
    }
}
