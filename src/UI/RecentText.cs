using System;
using System.Globalization;
using SharePermissions.Core;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.UI;

/// <summary>
/// Display-side wording of a <see cref="RecentPlayer"/>, each half out of the Unity object it meets.
/// </summary>
internal static class RecentText
{
    // Hours are left out while there are none.
    internal static string TogetherText(int minutes)
    {
        // Zero hours or fewer prints minutes only. Otherwise both parts are shown, even when the
        // minutes are 0.
        var (h, m) = RecentPlayersCore.Split(minutes);
        return h <= 0 ? Loc.T("together: {0} min", m) : Loc.T("together: {0} h {1} min", h, m);
    }

    internal static string LastSeenText(long unix)
    {
        // Zero or below means no time was recorded, and reads as unknown rather than as 1970.
        if (unix <= 0) return Loc.T("Last seen: unknown");

        var seen = DateTimeOffset.FromUnixTimeSeconds(unix);
        // Both sides are in local time, so "today" and "yesterday" follow the player's own clock.
        int days = HistoryFacts.DaysBetween(seen.LocalDateTime, DateTime.Now);

        return days switch
        {
            0 => Loc.T("Last seen today"),
            1 => Loc.T("Last seen yesterday"),
            _ => Loc.T("Last seen {0} days ago", days),
        };
    }

    // The local date of a moment, or a dash when none is known.
    internal static string LocalDate(long unix)
    {
        return unix > 0
            ? DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : "-";
    }

    // A "name" left with no visible glyph at all is not a name; show the id instead, as the members
    // list does.
    internal static string StoredName(RecentPlayer p)
    {
        // Checked on the text with markup stripped, so a name made only of tags or invisible
        // characters shows the id.
        if (!MenuUiHelpers.HasVisibleGlyph(MenuUiHelpers.StripRichText(p.Name))) return p.SteamId;

        string name = MenuUiHelpers.SanitizePlayerName(p.Name);

        // Sanitizing can still leave nothing, and then the id is shown as well.
        return name.Length > 0 ? name : p.SteamId;
    }

    // The remembered head, except a whole look that is neither a known style nor the one the
    // player is signed to, which is drawn as stock.
    internal static HeadLook DrawnLook(string text, string steamId)
    {
        var look = RecentPlayersCore.LookFromText(text);

        // A partial look is never replaced. A whole look stays only if it is a known style or the
        // player's own signature.
        return look.IsWhole && !HeadStylesCore.IsKnown(look.Key) && HeadStylesCore.SignatureFor(steamId) != look.Key
            ? HeadLook.Stock
            : look;
    }

    // The same hex normalizing the lobby rows draw with, so a row shows the colour the player was
    // last seen wearing.
    internal static Color? ParseHex(string hex)
    {
        string key = NameColorsCore.NormalizeHex(hex);

        // TryParseHtmlString needs the leading "#" to read the text as hex. A null from
        // NormalizeHex gives null, and callers supply the defaults.
        return key != null && ColorUtility.TryParseHtmlString("#" + key, out var c) ? c : null;
    }
}
