using System;
using UnityEngine;

namespace SharePermissions.UI;

/// <summary>
/// Where the name-colour drawer's sixteen swatches and the header's caption, sample, name
/// and exact-value chip draw, as plain arithmetic so the placement can be checked on its own.
/// </summary>
internal static class ColorDrawerLayout
{
    /// <summary>
    /// Columns * Rows must equal Count, since Cell maps an index to a row and column with these
    /// values.
    /// </summary>
    internal const int Columns = 8;
    internal const int Rows = 2;
    internal const int Count = 16;

    // A mask shorter than CompactBelow takes the compact geometry.
    internal const float CompactBelow = 124f;
    /// <summary>
    /// MarkXs, MarkCaptionMax and ChipRight are fixed positions inside this width.
    /// </summary>
    internal const float Width = 250f;
    internal const float EdgeOutset = 0.75f;
    internal const float EdgeRadius = 5.5f;
    internal const float HoverEdgeOutset = 1.2f;
    internal const float LabelX = 6f;
    internal const float SampleGap = 5f;
    internal const float SampleSize = 8f;
    internal const float NameGap = 4f;
    internal const float NameChipGap = 6f;
    internal const float ChipRight = 244f;
    internal const float ChipMinWidth = 40f;
    internal const float ChipCaptionPadding = 12f;
    internal const float ChipMaxWidth = 120f;
    internal const float ChipTop = 1.5f;
    internal const float ChipRingOutset = 1.5f;
    internal const float MarkWidth = 2.6f;
    internal const float MarkHeight = 8f;
    internal const float MarkY = 8f;
    internal const float MarkRadius = 1.1f;
    internal const float MarkCaptionMax = 190f;
    internal static readonly float[] MarkXs = { 196f, 199.2f, 202.4f };

    /// <summary>
    /// Regular grid: 2.5 + 7 * 31 + 28 = 247.5 wide and 19 + 30 + 28 = 77 tall, inside a 250 by 80
    /// drawer.
    /// </summary>
    internal static readonly DrawerGeometry Regular = new(
        height: 80f, headerHeight: 16f, cellSize: 28f, pitchX: 31f, pitchY: 30f,
        left: 2.5f, top: 19f, fillInset: 2f, fillRadius: 5f,
        ringOutset: 4f, ringRadius: 9f, gapOutset: 2f, gapRadius: 7f,
        dotSize: 6f, haloRadius: 6f, chipBottom: 16f);

    /// <summary>
    /// Compact grid: 18.5 + 7 * 27 + 24 = 231.5 wide and 16 + 26 + 24 = 66 tall, inside a 250 by 68
    /// drawer.
    /// </summary>
    internal static readonly DrawerGeometry CompactGeometry = new(
        height: 68f, headerHeight: 14f, cellSize: 24f, pitchX: 27f, pitchY: 26f,
        left: 18.5f, top: 16f, fillInset: 1.5f, fillRadius: 4.5f,
        ringOutset: 3.5f, ringRadius: 8f, gapOutset: 1.5f, gapRadius: 6f,
        dotSize: 5f, haloRadius: 5f, chipBottom: 14f);

    /// <summary>Whether a mask of this height takes the compact geometry.</summary>
    internal static bool Compact(float maskHeight) => maskHeight < CompactBelow;

    internal static DrawerGeometry For(bool compact) => compact ? CompactGeometry : Regular;

    internal static DrawerBox Drawer(bool compact) => new(0f, 0f, Width, For(compact).Height);

    internal static DrawerBox Header(bool compact) => new(0f, 0f, Width, For(compact).HeaderHeight);

    /// <summary>The sixteen cells in a 2x8 grid.</summary>
    internal static DrawerBox Cell(int index, bool compact)
    {
        // Only indices 0..15 are valid; anything else throws rather than placing a cell off the
        // grid.
        if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException(nameof(index));
        DrawerGeometry g = For(compact);
        int row = index / Columns;
        int column = index % Columns;
        return new(
            g.Left + column * g.PitchX,
            g.Top + row * g.PitchY,
            g.CellSize,
            g.CellSize);
    }

    internal static DrawerBox Fill(int index, bool compact) =>
        Cell(index, compact).Outset(-For(compact).FillInset);

    /// <summary>
    /// The ring grows from the fill, not the cell: regular fill inset 2 with ring outset 4 puts the
    /// ring 2 outside the cell.
    /// </summary>
    internal static DrawerBox Ring(int index, bool compact) =>
        Fill(index, compact).Outset(For(compact).RingOutset);

    /// <summary>The centre dot, centred in the cell's fill.</summary>
    internal static DrawerBox Dot(int index, bool compact)
    {
        DrawerBox fill = Fill(index, compact);
        float size = For(compact).DotSize;
        // The dot is centred in the fill; a regular fill of 24 with a dot of 6 gives an inset of
        // 9.
        float inset = (fill.Width - size) / 2f;
        return new(fill.X + inset, fill.Y + (fill.Height - size) / 2f, size, size);
    }

    /// <summary>
    /// The exact-value chip at the top right: the caption's width plus padding, clamped
    /// between the minimum and maximum chip width.
    /// </summary>
    internal static DrawerBox OriginalChip(float captionWidth, bool compact)
    {
        // Example: a 20-wide caption gives 32, raised to 40; a 150-wide caption gives 162, capped
        // at 120. The chip always ends at ChipRight.
        float width = Math.Min(ChipMaxWidth, Math.Max(ChipMinWidth, captionWidth + ChipCaptionPadding));
        // The chip's height runs from ChipTop down to the geometry's ChipBottom, so the regular
        // chip is 14.5 tall.
        return new(ChipRight - width, ChipTop, width, For(compact).ChipBottom - ChipTop);
    }

    internal static DrawerBox Label(float labelWidth, bool compact) =>
        new(LabelX, 0f, labelWidth, For(compact).HeaderHeight);

    internal static DrawerBox Sample(float labelWidth, bool compact)
    {
        float header = For(compact).HeaderHeight;
        return new(LabelX + labelWidth + SampleGap, (header - SampleSize) / 2f, SampleSize, SampleSize);
    }

    /// <summary>The name text, after the optional sample and up to the chip. Its width is
    /// zero when the sample and the chip leave no room.</summary>
    internal static DrawerBox Name(float labelWidth, bool sample, float chipWidth, bool compact)
    {
        // Without a sample, the name begins where the sample would have begun.
        float left = sample ? Sample(labelWidth, compact).Right + NameGap : LabelX + labelWidth + SampleGap;
        float chipLeft = ChipRight - chipWidth;
        // Clamped at zero so a long label or a wide chip never gives a negative width.
        float width = Math.Max(0f, chipLeft - NameChipGap - left);
        return new(left, 0f, width, For(compact).HeaderHeight);
    }

    /// <summary>
    /// Whether a six-digit hex colour is light enough to want dark ink drawn on it.
    /// Anything that is not six hex digits gets light ink.
    /// </summary>
    internal static bool DarkInk(string hex)
    {
        // A null, wrong length or non-hex string falls through to light ink. No leading '#' is
        // accepted.
        if (hex == null || hex.Length != 6 || !TryByte(hex, 0, out int r) ||
            !TryByte(hex, 2, out int g) || !TryByte(hex, 4, out int b)) return false;
        // WCAG relative luminance.
        double luma = 0.2126 * Linear(r) + 0.7152 * Linear(g) + 0.0722 * Linear(b);
        // Example: ffffff gives luminance 1 and dark ink; 808080 gives about 0.22 and light ink.
        return luma > 0.35;
    }

    private static double Linear(int channel)
    {
        double value = channel / 255.0;
        // sRGB decoding: linear below the 0.04045 knee, power curve above it.
        return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
    }

    private static bool TryByte(string hex, int at, out int value)
    {
        value = 0;
        // Reads exactly two characters from `at`; the caller's length check keeps at + 1 inside
        // the string.
        for (int i = at; i < at + 2; i++)
        {
            char c = hex[i];
            int digit = c >= '0' && c <= '9' ? c - '0'
                : c >= 'a' && c <= 'f' ? c - 'a' + 10
                : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1;
            if (digit < 0) return false;
            value = value * 16 + digit;
        }
        return true;
    }
}
