/*
 * Names the verbs that RAM rules carry as short lowercase strings and turns each into a display
 * name. Describe matches a verb against these constants with an exact, case-sensitive string
 * switch and returns a fixed label. Anything that matches none of them, including null or a
 * differently cased spelling, gets "Unknown action" rather than an exception.
 */
using HarmonyLib;
using SharePermissions.Net;
using SharePermissions.Net.Commands;
using SharePermissions.Players;
using SharePermissions.UI;
using UnityEngine;

namespace SharePermissions.Core
{
    /// <summary>
    /// The verb names RAM rules use, and their display names.
    /// </summary>
    internal static class RamVerbs
    {
        /// <summary>
        /// The string values are what gets compared, not the field names. Renaming a constant
        /// changes nothing, but changing a value changes which stored verbs Describe recognises.
        /// </summary>
        internal const string Kill = "kill";
        internal const string Heal = "heal";
        internal const string Revive = "revive";
        internal const string Crown = "crown";
        internal const string Truck = "truck";
        internal const string TeleportTo = "tpto";
        internal const string Summon = "summon";
        internal const string Item = "item";
        internal const string Valuable = "valuable";
        internal const string Enemy = "enemy";
        internal const string Level = "level";
        internal const string MapOn = "mapon";
        internal const string MapOff = "mapoff";
        /// <summary>
        /// The values are abbreviated and differ from the field names; for example, LevelsCompleted
        /// is "levelsdone".
        /// </summary>
        internal const string ExtractDiscover = "extdiscover";
        internal const string ExtractComplete = "extcomplete";
        internal const string LevelsCompleted = "levelsdone";
        internal const string Money = "money";

        /// <summary>The human-readable name of a rule's verb.</summary>
        internal static string Describe(string verb)
        {
            switch (verb)
            {
                case Kill: return "Kill player";
                case Heal: return "Heal player";
                case Revive: return "Revive player";
                case Crown: return "Give crown";
                case Truck: return "Return player to truck";
                case TeleportTo: return "Teleport to player";
                case Summon: return "Summon player";
                case Item: return "Spawn item";
                case Valuable: return "Spawn valuable";
                case Enemy: return "Spawn enemy";
                case Level: return "Change level";
                case MapOn: return "Enable map";
                case MapOff: return "Disable map";
                case ExtractDiscover: return "Discover extraction point";
                case ExtractComplete: return "Complete extraction point";
                case LevelsCompleted: return "Set level count";
                case Money: return "Set money";
                // A null verb also lands here, because a string switch with no null case falls
                // through to default.
                default: return "Unknown action";
            }
        }
    }
}
