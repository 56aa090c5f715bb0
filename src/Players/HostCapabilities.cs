using System;
using UnityEngine;
using SharePermissions.Core;

namespace SharePermissions.Players
{
    // What a modded lobby offers its own members, as the host announced it in a comma-separated list of
    // capability tokens. A lobby that announced none offers none of these, so the buttons stay hidden.
    internal static class HostCapabilities
    {
        /// <summary>
        /// Tokens match exactly and case-sensitively after Trim.
        /// </summary>
        internal const string CapPersistentBan = "pban";
        internal const string CapAdminMenu = "ram";
        internal const string CapOwnHead = "ohead";
        internal const string CapOwnColor = "ocolor";
        internal const string CapAvatar = "avatar";
        internal const string CapReviveHeal = "revive";
        internal const string CapReviveSpectated = "revive_spectated";
        internal const string CapReviveMember = "revive_member";
        internal const string CapBanish = "banish";
        internal const string CapVoiceHold = "voicehold";
        internal static bool PersistentBan { get; private set; }
        internal static bool AdminMenu { get; private set; }

        // The host applies its own lobby heads, its own name colors, and shows assembled lobby heads.
        internal static bool OwnHead { get; private set; }

        internal static bool OwnColor { get; private set; }

        internal static bool Avatar { get; private set; }

        // Timed bans; a host mod that predates them names none.
        internal static bool TempBan { get; private set; }

        // A kept list of one's own bans; a host mod that predates it names none.
        internal static bool OwnBanList { get; private set; }

        // Banning players who are not in the lobby; a host that predates it names no such capability.
        internal static bool AbsentBan { get; private set; }

        // Removal reasons are recorded; a host that predates it names none.
        internal static bool Reasons { get; private set; }

        // The 18+ and microphone removal reasons are recorded as well.
        internal static bool MoreReasons { get; private set; }

        // The host's "revive & heal"; mods that predate it name none.
        internal static bool ReviveHeal { get; private set; }

        // The same while spectating; a host that predates it names none.
        internal static bool ReviveSpectated { get; private set; }

        // The same from the Members list; a host that predates it names none.
        internal static bool ReviveMember { get; private set; }

        // The host's banish; a host that predates it names no such capability.
        internal static bool Banish { get; private set; }

        // The host keeps members' mic volume; a host that predates it names no such capability.
        internal static bool VoiceHold { get; private set; }

        // The host's "punish": a member knocked down for some seconds at some strength, with a wait
        // between a moderator's hits.
        internal static bool Punish { get; private set; }

        /// <summary>
        /// Between 1 and 10 while Punish is on, and 0 otherwise.
        /// </summary>
        internal static int PunishTumbleSeconds { get; private set; }

        /// <summary>
        /// Between 25 and 300 while Punish is on, and 0 otherwise.
        /// </summary>
        internal static int PunishStrengthPercent { get; private set; }

        /// <summary>
        /// Between 0 and 600 while Punish is on, and 0 otherwise.
        /// </summary>
        internal static int PunishWaitSeconds { get; private set; }

        // The host's limit on the minutes of one 1-on-1 call.
        internal static int Voice1on1MaxMinutes { get; private set; }

        // The host's minutes between 1-on-1 calls.
        internal static int Voice1on1CooldownMinutes { get; private set; }

        // Player calls are offered by the host.
        internal static bool PlayerCalls { get; private set; }

        // The host chooses separately whether players (not only the master) may initiate.
        internal static bool PlayersMayCall { get; private set; }

        // The host takes invitations into a running call.
        internal static bool JoinCalls { get; private set; }

        /// <summary>
        /// Replaces the whole set from one announcement. A token that is absent turns its
        /// capability off, null counts as an empty list, and unknown tokens are skipped. A repeated
        /// fixed token changes nothing, while for the 1-on-1 and punish tokens the last one in the
        /// list wins. Without a 1-on-1 token both limits stay 0.
        /// </summary>
        internal static void Set(string capsCsv)
        {
            // Everything is gathered into locals first, so each value can still be compared with
            // the one announced before.
            bool pban = false, admin = false, ownHead = false, ownColor = false, avatar = false,
                tempBan = false, ownBanList = false, absentBan = false, reasons = false, more = false,
                revive = false, reviveSpectated = false, reviveMember = false, banish = false,
                voiceHold = false;
            bool punish = false;
            int punishTumble = 0, punishWait = 0, punishStrength = 0;
            int max = 0, cooldown = 0;
            foreach (string raw in (capsCsv ?? "").Split(','))
            {
                string tok = raw.Trim();
                if (tok == CapPersistentBan) pban = true;
                else if (tok == CapAdminMenu) admin = true;
                else if (tok == CapOwnHead) ownHead = true;
                else if (tok == CapOwnColor) ownColor = true;
                else if (tok == CapAvatar) avatar = true;
                else if (tok == HostCapsTokens.TempBanToken) tempBan = true;
                else if (tok == HostCapsTokens.OwnBanListToken) ownBanList = true;
                else if (tok == HostCapsTokens.AbsentBanToken) absentBan = true;
                else if (tok == HostCapsTokens.ReasonsToken) reasons = true;
                else if (tok == HostCapsTokens.MoreReasonsToken) more = true;
                else if (tok == CapReviveHeal) revive = true;
                else if (tok == CapReviveSpectated) reviveSpectated = true;
                else if (tok == CapReviveMember) reviveMember = true;
                else if (tok == CapBanish) banish = true;
                else if (tok == CapVoiceHold) voiceHold = true;
                else if (HostCapsTokens.TryParse(tok, out int maxV, out int coolV)) { max = maxV; cooldown = coolV; }
                else if (HostCapsTokens.TryParsePunish(
                    tok, out int punishTumbleV, out int punishWaitV, out int punishStrengthV))
                {
                    punish = true;
                    punishTumble = punishTumbleV;
                    punishWait = punishWaitV;
                    punishStrength = punishStrengthV;
                }
            }
            // The call capabilities come from the whole list through a separate reader, not from
            // the loop above.
            PlayerCallTokens.ReadHostCaps(capsCsv, out bool callsOffered, out bool mayStart);
            bool joinOffered = PlayerCallTokens.HostOffersJoin(capsCsv);
            // A line is logged only when a value changes, so the same announcement repeated stays
            // quiet.
            if (pban != PersistentBan)
                Plugin.Logger.LogInfo("Host capabilities: persistent ban " + (pban ? "available" : "unavailable"));
            if (admin != AdminMenu)
                Plugin.Logger.LogInfo("Host capabilities: admin menu " + (admin ? "granted" : "not granted"));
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
            if (absentBan != AbsentBan)
                Plugin.Logger.LogInfo("Host capabilities: bans of absent players " + (absentBan ? "taken" : "not taken"));
            if (reasons != Reasons)
                Plugin.Logger.LogInfo("Host capabilities: removal reasons " + (reasons ? "recorded" : "not recorded"));
            if (more != MoreReasons)
                Plugin.Logger.LogInfo(
                    "Host capabilities: the 18+ and microphone removal reasons " + (more ? "recorded" : "not recorded"));
            if (revive != ReviveHeal)
                Plugin.Logger.LogInfo("Host capabilities: revive & heal " + (revive ? "taken" : "not taken"));
            if (reviveMember != ReviveMember)
                Plugin.Logger.LogInfo("Host capabilities: revive & heal from the Members list "
                    + (reviveMember ? "taken" : "not taken"));
            if (reviveSpectated != ReviveSpectated)
                Plugin.Logger.LogInfo("Host capabilities: revive & heal while spectating "
                    + (reviveSpectated ? "taken" : "not taken"));
            if (banish != Banish)
                Plugin.Logger.LogInfo("Host capabilities: banish " + (banish ? "taken" : "not taken"));
            if (voiceHold != VoiceHold)
                Plugin.Logger.LogInfo("Host capabilities: mic volume " + (voiceHold ? "kept" : "not kept"));
            // A change to any punish figure logs the whole punish line again.
            if (punish != Punish
                || punishTumble != PunishTumbleSeconds
                || punishWait != PunishWaitSeconds
                || punishStrength != PunishStrengthPercent)
                Plugin.Logger.LogInfo(punish
                    ? $"Host capabilities: punish taken, {punishTumble} s knocked down at {punishStrength}% strength,"
                    + $" {punishWait} s between a moderator's hits"
                    : "Host capabilities: punish not taken");
            if (max != Voice1on1MaxMinutes || cooldown != Voice1on1CooldownMinutes)
                Plugin.Logger.LogInfo($"Host capabilities: 1-on-1 limits {max} min per call,"
                    + $" {cooldown} min between calls");
            if (callsOffered != PlayerCalls)
                Plugin.Logger.LogInfo("Host capabilities: player calls "
                    + (callsOffered ? "offered" : "not offered"));
            if (mayStart != PlayersMayCall)
                Plugin.Logger.LogInfo("Host capabilities: calls from players "
                    + (mayStart ? "allowed" : "not allowed"));
            if (joinOffered != JoinCalls)
                Plugin.Logger.LogInfo("Host capabilities: invitations into a running call "
                    + (joinOffered ? "taken" : "not taken"));
            // The assignments must stay after every comparison, or nothing would ever log as
            // changed.
            PersistentBan = pban;
            AdminMenu = admin;
            OwnHead = ownHead;
            OwnColor = ownColor;
            Avatar = avatar;
            TempBan = tempBan;
            OwnBanList = ownBanList;
            AbsentBan = absentBan;
            Reasons = reasons;
            MoreReasons = more;
            ReviveHeal = revive;
            ReviveSpectated = reviveSpectated;
            ReviveMember = reviveMember;
            Banish = banish;
            VoiceHold = voiceHold;
            Punish = punish;
            PunishTumbleSeconds = punishTumble;
            PunishStrengthPercent = punishStrength;
            PunishWaitSeconds = punishWait;
            Voice1on1MaxMinutes = max;
            Voice1on1CooldownMinutes = cooldown;
            PlayerCalls = callsOffered;
            PlayersMayCall = mayStart;
            JoinCalls = joinOffered;
        }

        /// <summary>
        /// A malformed id counts as no owner and is stored as "". It logs only when the stored
        /// owner changes.
        /// </summary>
        internal static void SetAnnouncedOwner(string steamId)
        {
            string clean = SteamIdText.IsWellFormed(steamId) ? steamId : "";
            if (clean == AnnouncedOwner) return;
            AnnouncedOwner = clean;
            Plugin.Logger.LogInfo(
                clean.Length == 0 ? "Host capabilities: no lobby owner announced" : "Host capabilities: lobby owner " + clean);
        }

        // Everything off, and the announced lobby owner forgotten too.
        internal static void Reset()
        {
            // Clear leaves AnnouncedOwner untouched, so only Reset forgets it.
            Clear();
            AnnouncedOwner = "";
        }

        // Off, for a lobby that never announced: every button those names light up hides again.
        internal static void Clear()
        {
            PersistentBan = false;
            AdminMenu = false;
            OwnHead = false;
            OwnColor = false;
            Avatar = false;
            TempBan = false;
            OwnBanList = false;
            AbsentBan = false;
            Reasons = false;
            MoreReasons = false;
            ReviveHeal = false;
            ReviveSpectated = false;
            ReviveMember = false;
            Banish = false;
            VoiceHold = false;
            Punish = false;
            PunishTumbleSeconds = 0;
            PunishStrengthPercent = 0;
            PunishWaitSeconds = 0;
            Voice1on1MaxMinutes = 0;
            Voice1on1CooldownMinutes = 0;
            PlayerCalls = false;
            PlayersMayCall = false;
            JoinCalls = false;
        }

        // The lobby owner this lobby's host announced: "" for none.
        internal static string AnnouncedOwner { get; private set; } = "";
    }
}
