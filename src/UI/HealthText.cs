using System.Globalization;

namespace SharePermissions.UI
{
    /// <summary>
    /// A player's health as the panels write it: the number in a colour that runs from green
    /// through amber to red as the health falls (the members list, the member page, the spectate
    /// hints and their health bar).
    /// </summary>
    internal static class HealthText
    {
        private const string Healthy = "#66bb6a";
        private const string Hurt = "#e0b84d";
        private const string Low = "#ef5350";

        /// <summary>
        /// The colour for <paramref name="health"/> out of <paramref name="max"/> as "#rrggbb":
        /// green above two thirds, amber above one third, red below. A max of zero or less counts
        /// as 100.
        /// </summary>
        internal static string Hex(int health, int max)
        {
            float share = health / (float)(max > 0 ? max : 100);
            return share > 2f / 3f ? Healthy : share > 1f / 3f ? Hurt : Low;
        }

        /// <summary>The current health alone, coloured, e.g. "&lt;color=#66bb6a&gt;85&lt;/color&gt;".</summary>
        internal static string Current(int health, int max)
        {
            return "<color=" + Hex(health, max) + ">" + health.ToString(CultureInfo.InvariantCulture) + "</color>";
        }

        /// <summary>The current health coloured, then " / max" when the max is known, e.g. "85 / 100".</summary>
        internal static string OfMax(int health, int max)
        {
            return max > 0
                ? Current(health, max) + " / " + max.ToString(CultureInfo.InvariantCulture)
                : Current(health, max);
        }
    }
}
