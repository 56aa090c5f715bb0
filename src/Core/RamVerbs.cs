/*
 * Defines the short lowercase verb strings that name each permitted action, and turns a verb into
 * a readable label. The values are const, so Describe can use them directly as switch case labels.
 * A verb added here needs its own case there, or it falls through to the generic label.
 */
namespace SharePermissions.Core
{
    internal static class RamVerbs
    {
        internal const string Kill = "kill";
        internal const string Heal = "heal";
        internal const string Revive = "revive";
        internal const string Crown = "crown";
        internal const string Truck = "truck";
        /// <summary>
        /// Several stored verbs differ from their member names, such as "tpto" here and
        /// "extdiscover" below, so a caller must pass the stored string.
        /// </summary>
        internal const string TeleportTo = "tpto";
        internal const string Summon = "summon";
        internal const string Item = "item";
        internal const string Valuable = "valuable";
        internal const string Enemy = "enemy";
        internal const string Cosmetic = "cosmetic";
        internal const string Level = "level";
        internal const string MapOn = "mapon";
        internal const string MapOff = "mapoff";
        internal const string ExtractDiscover = "extdiscover";
        internal const string ExtractComplete = "extcomplete";
        internal const string LevelsCompleted = "levelsdone";
        internal const string Money = "money";

        /// <summary>
        /// Matching is exact and case-sensitive, so "Kill" or "kill " returns "Unknown action". A
        /// null verb matches no case and also reaches the default without throwing.
        /// </summary>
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
                case Cosmetic: return "Spawn cosmetic box";
                case Level: return "Change level";
                case MapOn: return "Enable map";
                case MapOff: return "Disable map";
                case ExtractDiscover: return "Discover extraction point";
                case ExtractComplete: return "Complete extraction point";
                case LevelsCompleted: return "Set level count";
                case Money: return "Set money";
                // Any string not among the constants lands here, so the method never returns null.
                default: return "Unknown action";
            }
        }
    }
}
