/*
 * Computes rectangles for the color drawer in source units with a top-left origin. The header
 * holds a label, a color sample, a name and a right-aligned chip. Each grid slot yields a cell, an
 * inset fill, a ring around the fill and a centered dot. Slot and header methods take their
 * measurements from one of two DrawerGeometry sets, chosen by Compact from the mask height.
 * DarkInk separately classifies an RRGGBB string by luminance.
 */
using System;
using System.Linq;

namespace SharePermissions.UI
{
    /// <summary>
    /// Color picker drawer in mask (source) units: 8x2 slot grid,
    /// pitch 31x30 / cell 28, origin (2.5,19), compact appearance below height 124.
    /// </summary>
    internal static class ColorDrawerLayout
    {
        internal const int Columns = 8;
        internal const int Rows = 2;
        internal const int Count = Columns * Rows;
        internal const float CompactBelow = 124f;
        internal const float Width = 250f;

        internal const float EdgeOutset = 0.75f;
        internal const float EdgeRadius = 5.5f;

        internal const float HoverEdgeOutset = 1.2f;

        internal static readonly DrawerGeometry Regular = new DrawerGeometry(
            height: 80f, headerHeight: 16f,
            cellSize: 28f, pitchX: 31f, pitchY: 30f,
            left: 2.5f, top: 19f,
            fillInset: 2f, fillRadius: 5f,
            ringOutset: 4f, ringRadius: 9f,
            gapOutset: 2f, gapRadius: 7f,
            dotSize: 6f, haloRadius: 6f,
            chipBottom: 16f);

        internal static readonly DrawerGeometry CompactGeometry = new DrawerGeometry(
            height: 68f, headerHeight: 14f,
            cellSize: 24f, pitchX: 27f, pitchY: 26f,
            left: 18.5f, top: 16f,
            fillInset: 1.5f, fillRadius: 4.5f,
            ringOutset: 3.5f, ringRadius: 8f,
            gapOutset: 1.5f, gapRadius: 6f,
            dotSize: 5f, haloRadius: 5f,
            chipBottom: 14f);

        internal static bool Compact(float maskHeight) => maskHeight < CompactBelow;

        internal static DrawerGeometry For(bool compact) =>
            compact ? CompactGeometry : Regular;

        internal static DrawerBox Drawer(bool compact) =>
            new DrawerBox(0f, 0f, Width, For(compact).Height);

        internal static DrawerBox Header(bool compact) =>
            new DrawerBox(0f, 0f, Width, For(compact).HeaderHeight);

        /// <summary>
        /// Slots run row-major. Regular index 9 is row 1, column 1, giving a 28-unit cell at (33.5,
        /// 49). Indexes outside 0 to 15 throw.
        /// </summary>
        internal static DrawerBox Cell(int index, bool compact)
        {
            if (index < 0 || index >= Count)
                throw new ArgumentOutOfRangeException(nameof(index));
            var geometry = For(compact);
            var row = index / Columns;
            var column = index % Columns;
            return new DrawerBox(
                geometry.Left + column * geometry.PitchX,
                geometry.Top + row * geometry.PitchY,
                geometry.CellSize,
                geometry.CellSize);
        }

        /// <summary>
        /// Shrinks the cell by FillInset on each side, so regular slot 9 becomes a 24-unit fill at
        /// (35.5, 51); its ring, grown by 4, is 32 units at (31.5, 47).
        /// </summary>
        internal static DrawerBox Fill(int index, bool compact) =>
            Cell(index, compact).Outset(-For(compact).FillInset);

        internal static DrawerBox Ring(int index, bool compact) =>
            Fill(index, compact).Outset(For(compact).RingOutset);

        internal static DrawerBox Dot(int index, bool compact)
        {
            var fill = Fill(index, compact);
            var size = For(compact).DotSize;
            // A regular 6-unit dot in a 24-unit fill sits 9 units in from the fill's corner.
            return new DrawerBox(
                fill.X + (fill.Width - size) / 2f,
                fill.Y + (fill.Height - size) / 2f,
                size, size);
        }

        internal const float ChipRight = 244f;

        internal const float ChipMinWidth = 40f;

        internal const float ChipCaptionPadding = 12f;

        internal const float ChipMaxWidth = 120f;

        internal const float ChipTop = 1.5f;

        internal const float ChipRingOutset = 1.5f;

        /// <summary>
        /// The width is the caption width plus 12, clamped to 40 through 120. The chip is
        /// right-aligned at x 244 and spans from y 1.5 to the geometry's chip bottom. A 20-unit
        /// caption gives width 40 at x 204; a 150-unit caption gives 120 at x 124.
        /// </summary>
        internal static DrawerBox OriginalChip(float captionWidth, bool compact)
        {
            var width = Math.Min(
                ChipMaxWidth,
                Math.Max(ChipMinWidth, captionWidth + ChipCaptionPadding));
            return new DrawerBox(
                ChipRight - width, ChipTop,
                width, For(compact).ChipBottom - ChipTop);
        }

        internal const float LabelX = 6f;

        internal const float SampleGap = 5f;

        internal const float SampleSize = 8f;

        internal const float NameGap = 4f;

        internal const float NameChipGap = 6f;

        internal static DrawerBox Label(float labelWidth, bool compact) =>
            new DrawerBox(LabelX, 0f, labelWidth, For(compact).HeaderHeight);

        internal static DrawerBox Sample(float labelWidth, bool compact)
        {
            var header = For(compact).HeaderHeight;
            // Follows the label after a 5-unit gap and is centered vertically, so in the regular
            // header (16 - 8) / 2 puts it at y 4.
            return new DrawerBox(
                LabelX + labelWidth + SampleGap,
                (header - SampleSize) / 2f,
                SampleSize, SampleSize);
        }

        internal static DrawerBox Name(float labelWidth, bool sample, float chipWidth, bool compact)
        {
            // Without a sample, the name starts where the sample would have been. It ends 6 units
            // before the chip, and its width is never negative. With label 40, a sample shown and
            // chip 40, x is 63, chip left is 198 and width is 135.
            var x = sample ? Sample(labelWidth, compact).Right + NameGap : LabelX + labelWidth + SampleGap;
            var chipLeft = ChipRight - chipWidth - NameChipGap;
            var width = Math.Max(0f, chipLeft - x);
            return new DrawerBox(x, 0f, width, For(compact).HeaderHeight);
        }

        internal const float MarkWidth = 2.6f;

        internal const float MarkHeight = 8f;

        internal const float MarkY = 8f;

        internal const float MarkRadius = 1.1f;

        /// <summary>bar positions: three bars, 8 px high at y 8, x pitch 3.2.</summary>
        internal static readonly float[] MarkXs = new float[] { 196.0f, 199.2f, 202.4f };

        internal const float MarkCaptionMax = 190f;

        /// <summary>True when the relative luminance of RRGGBB exceeds 0.35.</summary>
        internal static bool DarkInk(string hex)
        {
            // Accepts exactly six hex digits with no leading #; any other input returns false.
            if (hex == null || hex.Length != 6)
                return false;
            if (!TryByte(hex, 0, out var red)
                || !TryByte(hex, 2, out var green)
                || !TryByte(hex, 4, out var blue))
                return false;
            // Channels are linearized and weighted with the sRGB luminance coefficients. Mid grey
            // 808080 comes to about 0.22 and returns false, while FFFFFF gives 1 and returns true.
            var luminance = 0.2126 * Linear(red) + 0.7152 * Linear(green) + 0.0722 * Linear(blue);
            return luminance > 0.35;
        }

        private static double Linear(int channel)
        {
            var value = channel / 255.0;
            // The sRGB transfer curve: a linear segment up to 0.04045 and a 2.4 power above it.
            return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        }

        /// <summary>
        /// Reads two hex digits at the offset, in either case, high digit first, so "A0" gives 160;
        /// any other character fails.
        /// </summary>
        private static bool TryByte(string hex, int at, out int value)
        {
            value = 0;
            for (var i = at; i < at + 2; i++)
            {
                var c = hex[i];
                int digit;
                if (c >= '0' && c <= '9') digit = c - '0';
                else if (c >= 'a' && c <= 'f') digit = c - 'a' + 10;
                else if (c >= 'A' && c <= 'F') digit = c - 'A' + 10;
                else return false;
                value = value * 16 + digit;
            }
            return true;
        }
    }
}
