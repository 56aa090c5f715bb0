using System;
using SharePermissions.Core;
using SharePermissions.Players;

namespace SharePermissions.UI;

/// <summary>
/// How a household reason code reads on screen. The codes are what every client records and what a
/// confirmation moves along, so this maps at the edge and nowhere else.
/// </summary>
internal static class ReasonLabels
{
    /// <summary>Short for buttons; <paramref name="code"/> may be empty or unknown.</summary>
    internal static string Label(string code)
    {
        // Matching is on the normalized code. Anything that does not normalize to one of these
        // gives null, including empty input, so callers must handle null.
        return RemovalReasons.Normalize(code) switch
        {
            "age" => Loc.T("Not 18+"),
            "nomic" => Loc.T("No microphone"),
            "grief" => Loc.T("Griefing"),
            "cheat" => Loc.T("Cheating"),
            "abuse" => Loc.T("Harassment"),
            "spam" => Loc.T("Spam"),
            "afk" => Loc.T("AFK"),
            "flood" => Loc.T("Flood"),
            _ => null,
        };
    }

    /// <summary>
    /// The sentence on a notice, panel row or recent-list detail. Blank or unknown gives null.
    /// </summary>
    internal static string Line(string code)
    {
        // This must list the same codes as Label. A code in only one of them gets a button with no
        // sentence, or a sentence with no button.
        return RemovalReasons.Normalize(code) switch
        {
            "age" => Loc.T("Reason: not 18+"),
            "nomic" => Loc.T("Reason: no microphone"),
            "grief" => Loc.T("Reason: griefing"),
            "cheat" => Loc.T("Reason: cheating"),
            "abuse" => Loc.T("Reason: harassment"),
            "spam" => Loc.T("Reason: spam"),
            "afk" => Loc.T("Reason: AFK"),
            "flood" => Loc.T("Reason: flooding the connection"),
            _ => null,
        };
    }

    /// <summary>Always a line, "Reason: none" where no reason is given.</summary>
    internal static string RowCaption(string code) => Line(code) ?? Loc.T("Reason: none");
}
