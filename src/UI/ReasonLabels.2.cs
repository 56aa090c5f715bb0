using SharePermissions.Core;
using SharePermissions.Players;

namespace SharePermissions.UI;

// Display text for the short removal-reason codes normalized by
// RemovalReasons; this is the one place that knows the displayed words.
// Unknown codes give null.
internal static class ReasonLabels
{
    /// <summary>
    /// Returns null for unknown codes, so callers must supply their own fallback; RowCaption does.
    /// </summary>
    internal static string Line(string code)
    {
        // Codes are normalized first, so every variant RemovalReasons accepts maps to the same
        // label.
        return RemovalReasons.Normalize(code) switch
        {
            "cheat" => Loc.T("Reason: cheating"),
            "grief" => Loc.T("Reason: griefing"),
            // Displays plainly as harassment; the stored code stays "abuse".
            "abuse" => Loc.T("Reason: harassment"),
            "spam" => Loc.T("Reason: spam"),
            "afk" => Loc.T("Reason: AFK"),
            "flood" => Loc.T("Reason: flooding the connection"),
            _ => null
        };
    }

    // Compact variant: the same labels, bare words instead of "Reason: ..." lines.
    internal static string Label(string code)
    {
        return RemovalReasons.Normalize(code) switch
        {
            "cheat" => Loc.T("Cheating"),
            "grief" => Loc.T("Griefing"),
            // Displays plainly as harassment; the stored code stays "abuse".
            "abuse" => Loc.T("Harassment"),
            "spam" => Loc.T("Spam"),
            "afk" => Loc.T("AFK"),
            "flood" => Loc.T("Flood"),
            _ => null
        };
    }

    // The Line text, or a "none" caption when the code has no label.
    internal static string RowCaption(string code)
    {
        // Never null: an unknown or missing code gives the "none" caption.
        return Line(code) ?? Loc.T("Reason: none");
    }
}
