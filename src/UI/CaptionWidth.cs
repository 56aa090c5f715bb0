/*
 * Shortens captions to fit width limits. Width is counted in tenths of a narrow character: code
 * points in the listed ranges count 2.8 narrow widths, and everything else counts one, including
 * surrogates and the ellipsis. The integer overload trims greedily by that count. The measure
 * overload binary-searches a prefix against a caller-supplied measuring function. The units
 * overload caps code units first and then applies the integer fit.
 */
using System;

namespace SharePermissions.UI
{
    internal static class CaptionWidth
    {
        internal const int WideTenths = 28;

        private const int NarrowTenths = 10;

        internal static bool IsWide(char c) => c >= 0x1100 && c <= 0x115F
             || c >= 0x2E80 && c <= 0x303E
             || c >= 0x3041 && c <= 0x33FF
             || c >= 0x3400 && c <= 0x4DBF
             || c >= 0x4E00 && c <= 0x9FFF
             || c >= 0xA960 && c <= 0xA97F
             || c >= 0xAC00 && c <= 0xD7A3
             || c >= 0xF900 && c <= 0xFAFF
             || c >= 0xFE30 && c <= 0xFE4F
             || (c >= 0xFF01 && c <= 0xFF60 || c >= 0xFFE0 && c <= 0xFFE6);

        /// <summary>
        /// Adds 10 for each narrow char and 28 for each wide one, so empty text gives 0.
        /// </summary>
        internal static int Tenths(string text)
        {
            var width = 0;
            foreach (var c in text)
                width += IsWide(c) ? WideTenths : NarrowTenths;
            return width;
        }

        internal const string Ellipsis = "…";

        internal static string Fit(string text, int budget)
        {
            // The budget is in narrow characters, so 5 allows 50 tenths, and text already within
            // it comes back unchanged.
            if (Tenths(text) <= budget * NarrowTenths)
                return text;
            // One narrow cell is held back for the ellipsis. With budget 5 on "abcdefg", 70
            // exceeds 50 and room is 40, so four characters fit and the result is "abcd…".
            var room = (budget - 1) * NarrowTenths;
            var width = 0;
            var end = 0;
            while (end < text.Length)
            {
                var next = width + (IsWide(text[end]) ? WideTenths : NarrowTenths);
                if (next > room)
                    break;
                width = next;
                end++;
            }
            // Stepping back over a trailing high surrogate keeps the cut from splitting a
            // surrogate pair.
            if (end > 0 && char.IsHighSurrogate(text[end - 1]))
                end--;
            return text[..end] + Ellipsis;
        }

        /// <summary>
        /// Ellipsis on rendered measure.
        /// </summary>
        internal static string Fit(string lead, string text, float budget, Func<string, float> measure)
        {
            // Binary-searches prefix lengths 0 to Length-1 for the longest one whose lead, prefix
            // and ellipsis still measure within budget, which assumes measure grows with length.
            // If no prefix fits, only the ellipsis is returned. The lead is measured but never
            // returned.
            if (measure(lead + text) <= budget)
                return text;
            var low = 0;
            var high = text.Length - 1;
            var keep = 0;
            while (low <= high)
            {
                var mid = (low + high) / 2;
                if (measure(lead + text[..mid] + Ellipsis) <= budget)
                {
                    keep = mid;
                    low = mid + 1;
                }
                else
                {
                    high = mid - 1;
                }
            }
            if (keep > 0 && char.IsHighSurrogate(text[keep - 1]))
                keep--;
            return text[..keep] + Ellipsis;
        }

        /// <summary>User rows: ellipsis on code units, then <see cref="Fit(string, int)"/>
        /// for width.</summary>
        internal static string Fit(string text, int units, int width)
        {
            if (text.Length > units)
            {
                var keep = units - 1;
                if (keep > 0 && char.IsHighSurrogate(text[keep - 1]))
                    keep--;
                text = text[..keep] + Ellipsis;
            }
            return Fit(text, width);
        }

        internal const int RowNameChars = 16;

        internal const int RowNameWidth = 22;

        internal const int LobbyTrim = 10;

        internal static string FitRowName(string name) =>
            Fit(name, RowNameChars, RowNameWidth);

        internal const int WideRowNameChars = 32;

        internal const int WideRowNameWidth = 32;

        internal static string FitWideRowName(string name) =>
            Fit(name, WideRowNameChars, WideRowNameWidth);

        internal static string FitLobby(string label) => Fit(label, LobbyTrim, LobbyTrim);
    }
}
