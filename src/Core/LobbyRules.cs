using System.Collections.Generic;
using SharePermissions.Players;

namespace SharePermissions.Core
{
    /// <summary>
    /// The rules of this lobby.  The person holding the crown reads what it saved from its own
    /// settings; every stand-in after it reads what that record carried, and delivers the same
    /// behaviour the departed host set.
    /// </summary>
    internal static class LobbyRules
    {
        /// <summary>
        /// Null when this instance is not standing in, or is standing in without a record; every
        /// getter then reads this machine's own setting.
        /// </summary>
        private static IReadOnlyDictionary<string, string> CopyRules
        {
            get { return LobbyScope.IsStandIn ? LobbyScope.Copy?.Rules : null; }
        }

        /// <summary>
        /// True while this instance stands in.
        /// </summary>
        internal static bool Locked
        {
            // True even when no record arrived, in which case the values come from this machine's
            // settings.
            get { return LobbyScope.IsStandIn; }
        }

        /// <summary>Who the record is from, for the line that explains the lock.</summary>
        internal static string LockedBy
        {
            get { return LobbyScope.OwnerName; }
        }

        /// <summary>Who may join, under the rule the dead host's settings set.</summary>
        internal static JoinPolicy WhoCanJoin
        {
            get
            {
                IReadOnlyDictionary<string, string> rules = CopyRules;
                if (rules == null)
                    return ModConfig.WhoCanJoin.Value;
                JoinPolicy fallback = (JoinPolicy)ModConfig.WhoCanJoin.DefaultValue;
                // The copy carries the enum as a number; 0 to 3 map across, and anything else, for
                // example 7, becomes the fallback.
                int value = LobbyRulesCore.IntOf(rules, "WhoCanJoin", (int)fallback);
                // An enum this version does not know cannot appear in a copy this version cleaned, so
                // the only value reaching here off the wire is one cleaning would have refused.
                return value >= 0 && value <= 3 ? (JoinPolicy)value : fallback;
            }
        }

        /// <summary>The longest a 1:1 lasts, under the rule the dead host's settings set.</summary>
        internal static int Voice1on1MaxMinutes
        {
            get { return Int(ModConfig.Voice1on1MaxMinutes, "Voice1on1MaxMinutes"); }
        }

        /// <summary>How long the room waits after a window closes, under the dead host's settings.</summary>
        internal static int Voice1on1CooldownMinutes
        {
            get
            {
                return Int(ModConfig.Voice1on1CooldownMinutes, "Voice1on1CooldownMinutes");
            }
        }

        /// <summary>Whether a player may open a 1:1, under the dead host's settings.</summary>
        internal static bool Voice1on1PlayersMayCall
        {
            get
            {
                return Bool(ModConfig.Voice1on1PlayersMayCall, "Voice1on1PlayersMayCall");
            }
        }

        /// <summary>Whether a player may make a hat for themselves, under the dead host's settings.</summary>
        internal static bool PlayersBuildHeads
        {
            get { return Bool(ModConfig.PlayersBuildHeads, "PlayersBuildHeads"); }
        }

        /// <summary>The wait before a synced start, under the dead host's settings.</summary>
        internal static int StartCountdownSeconds
        {
            get { return Int(ModConfig.StartCountdownSeconds, "StartCountdownSeconds"); }
        }

        /// <summary>Whether start runs through its hold, under the dead host's settings.</summary>
        internal static bool ShopStartNeedsRunControl
        {
            get
            {
                return Bool(ModConfig.ShopStartNeedsRunControl, "ShopStartNeedsRunControl");
            }
        }

        /// <summary>Whether a Moderator may open Run control, under the dead host's settings.</summary>
        internal static bool GrantAdminMenu
        {
            get { return Bool(ModConfig.GrantAdminMenu, "GrantAdminMenu"); }
        }

        /// <summary>Seconds a role-punish shock lasts, under the dead host's settings.</summary>
        internal static int PunishTumbleSeconds
        {
            get { return Int(ModConfig.PunishTumbleSeconds, "PunishTumbleSeconds"); }
        }

        /// <summary>How far a role-punish shock may throw one, under the dead host's settings.</summary>
        internal static int PunishStrengthPercent
        {
            get
            {
                return Int(ModConfig.PunishStrengthPercent, "PunishStrengthPercent");
            }
        }

        /// <summary>The wait a Moderator's punish is held to, under the dead host's settings.</summary>
        internal static int PunishModeratorWaitSeconds
        {
            get
            {
                return Int(ModConfig.PunishModeratorWaitSeconds,
                    "PunishModeratorWaitSeconds");
            }
        }

        /// <summary>Whether the lobby advertises through its host, under the dead host's settings.</summary>
        internal static bool AdvertiseInServerList
        {
            get
            {
                return Bool(ModConfig.AdvertiseInServerList, "AdvertiseInServerList");
            }
        }

        /// <summary>
        /// The colour of the lobby's name in the server list, under the dead host's settings.
        /// </summary>
        internal static string ServerListNameColor
        {
            get
            {
                IReadOnlyDictionary<string, string> rules = CopyRules;
                return rules != null
                    ? LobbyRulesCore.TextOf(rules, "ServerListNameColor",
                        (string)ModConfig.ServerListNameColor.DefaultValue)
                    : ModConfig.ServerListNameColor.Value;
            }
        }

        private static int Int(BepInEx.Configuration.ConfigEntry<int> entry, string key)
        {
            IReadOnlyDictionary<string, string> rules = CopyRules;
            // On the copy path only the default is offered as a fallback, never entry.Value, so a
            // rule left off the record reads as the default.
            return rules != null ? LobbyRulesCore.IntOf(rules, key, (int)entry.DefaultValue) : entry.Value;
        }

        private static bool Bool(BepInEx.Configuration.ConfigEntry<bool> entry, string key)
        {
            IReadOnlyDictionary<string, string> rules = CopyRules;
            // Same rule as Int: a missing or unreadable rule reads as the default, not this
            // machine's own setting.
            return rules != null ? LobbyRulesCore.BoolOf(rules, key, (bool)entry.DefaultValue) : entry.Value;
        }
    }
}
