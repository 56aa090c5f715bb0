/*
 * Turns a ping value into a color hex code by band, and Current wraps the value and its unit in a
 * color tag.
 */
namespace SharePermissions.UI;

internal static class PingText {
    internal const string GreenHex = "#33cc33";
    internal const string YellowHex = "#cccc33";
    internal const string OrangeHex = "#cc6633";
    internal const string RedHex = "#cc3333";
    internal const string Unit = "ms";

    /// <summary>
    /// Each threshold is an exclusive upper bound, so 49 is green, 50 is yellow, 199 is orange, and
    /// 200 or more is red, as are zero and negatives.
    /// </summary>
    internal static string Hex(int ping) {
        if (ping < 50) return GreenHex;
        if (ping < 100) return YellowHex;
        if (ping < 200) return OrangeHex;
        return RedHex;
    }

    // Returns an empty string when there's nothing to show.
    internal static string Current(int ping) =>
        ping > 0 ? $"<color={Hex(ping)}>{ping} {Unit}</color>" : "";
}
