/*
 * Estimates and trims caption widths using a count of tenths of a narrow character. Characters in
 * the listed CJK, Hangul and fullwidth ranges count 28 tenths and all others count 10. The Fit
 * overloads cut text to fit a budget and append an ellipsis. The surrogate checks step back so the
 * cut does not end on a high surrogate. FitRowName and FitLobby apply fixed character and width
 * limits.
 */
using System;

namespace SharePermissions.UI;

internal static class CaptionWidth
{
    internal const int WideTenths = 28;
    private const int NarrowTenths = 10;
    internal const string Ellipsis = "…";
    internal const int RowNameChars = 16;
    internal const int RowNameWidth = 22;
    internal const int LobbyTrim = 10;


    /// <summary>
    /// Tests single UTF-16 code units, so each half of a surrogate pair counts as narrow, and a
    /// supplementary character costs 20 tenths in total.
    /// </summary>
    internal static bool IsWide(char c)
    {
        return c >= 0x1100 && c <= 0x115F ||
               c >= 0x2E80 && c <= 0x303E ||
               c >= 0x3041 && c <= 0x33FF ||
               c >= 0x3400 && c <= 0x4DBF ||
               c >= 0x4E00 && c <= 0x9FFF ||
               c >= 0xA960 && c <= 0xA97F ||
               c >= 0xAC00 && c <= 0xD7A3 ||
               c >= 0xF900 && c <= 0xFAFF ||
               c >= 0xFE30 && c <= 0xFE4F ||
               c >= 0xFF01 && c <= 0xFF60 ||
               c >= 0xFFE0 && c <= 0xFFE6;
    }

    internal static int Tenths(string text)
    {
        int t = 0;
        foreach (char c in text)
            t += IsWide(c) ? WideTenths : NarrowTenths;
        return t;
    }

    /// <summary>
    /// The budget is in narrow-character units. When trimming, one unit is kept for the ellipsis.
    /// For example, with budget 5 and text ABCDEFG (70 tenths, over the limit of 50), cap is 40,
    /// four characters fit, and the result is ABCD followed by the ellipsis.
    /// </summary>
    internal static string Fit(string text, int budget)
    {
        if (Tenths(text) <= budget * NarrowTenths)
            return text;
        int cap = (budget - 1) * NarrowTenths;
        int used = 0, cut = 0;
        for (; cut < text.Length; cut++)
        {
            int next = used + (IsWide(text[cut]) ? WideTenths : NarrowTenths);
            if (next > cap)
                break;
            used = next;
        }
        if (cut > 0 && char.IsHighSurrogate(text[cut - 1]))
            cut--;


        return text.Substring(0, cut) + Ellipsis;
    }

    /// <summary>
    /// Binary-searches the longest prefix whose lead + prefix + ellipsis measures within the
    /// budget. This relies on the measured width growing with prefix length. Only the trimmed text
    /// is returned; lead affects the measurement only.
    /// </summary>
    internal static string Fit(string lead, string text, float budget, Func<string, float> measure)
    {
        if (measure(lead + text) <= budget)
            return text;
        // hi starts at Length - 1, so a trimmed result always drops at least one character before
        // the ellipsis.
        int lo = 0, hi = text.Length - 1, cut = 0;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            if (measure(lead + text.Substring(0, mid) + Ellipsis) <= budget)
            {
                cut = mid;
                lo = mid + 1;
            }
            else
                hi = mid - 1;
        }
        if (cut > 0 && char.IsHighSurrogate(text[cut - 1]))
            cut--;
        return text.Substring(0, cut) + Ellipsis;
    }

    /// <summary>
    /// Cuts by character count first, to units - 1 characters plus the ellipsis, then applies the
    /// width budget to that result.
    /// </summary>
    internal static string Fit(string text, int units, int width)
    {
        if (text.Length > units)
        {
            int cut = units - 1;
            if (cut > 0 && char.IsHighSurrogate(text[cut - 1]))
                cut--;
            text = text.Substring(0, cut) + Ellipsis;
        }
        return Fit(text, width);
    }

    internal static string FitRowName(string name) => Fit(name, RowNameChars, RowNameWidth);
    internal static string FitLobby(string label) => Fit(label, LobbyTrim, LobbyTrim);
}
