/*
 * An immutable set of sixteen measurements that is set once in the constructor and only read
 * afterwards. ColorDrawerLayout holds two of them, a regular one and a compact one, and picks
 * between them by mask height. From these it derives every box: a cell from Left, Top, the pitches
 * and CellSize, then the fill inset from the cell, the ring outset from the fill, and the dot
 * centred in the fill.
 */
namespace SharePermissions.UI;

/// <summary>One set of measurements for the colour drawer.</summary>
internal sealed class DrawerGeometry
{
    /// <summary>
    /// All parameters are floats in the same order as the properties, so named arguments at the
    /// call sites keep them apart.
    /// </summary>
    internal DrawerGeometry(float height, float headerHeight, float cellSize, float pitchX, float pitchY,
        float left, float top, float fillInset, float fillRadius, float ringOutset, float ringRadius,
        float gapOutset, float gapRadius, float dotSize, float haloRadius, float chipBottom)
    {
        Height = height;
        HeaderHeight = headerHeight;
        CellSize = cellSize;
        PitchX = pitchX;
        PitchY = pitchY;
        Left = left;
        Top = top;
        FillInset = fillInset;
        FillRadius = fillRadius;
        RingOutset = ringOutset;
        RingRadius = ringRadius;
        GapOutset = gapOutset;
        GapRadius = gapRadius;
        DotSize = dotSize;
        HaloRadius = haloRadius;
        ChipBottom = chipBottom;
    }

    internal float Height { get; }
    internal float HeaderHeight { get; }
    internal float CellSize { get; }
    internal float PitchX { get; }
    internal float PitchY { get; }
    internal float Left { get; }
    internal float Top { get; }
    internal float FillInset { get; }
    internal float FillRadius { get; }
    internal float RingOutset { get; }
    internal float RingRadius { get; }
    internal float GapOutset { get; }
    internal float GapRadius { get; }
    internal float DotSize { get; }
    internal float HaloRadius { get; }
    internal float ChipBottom { get; }
}
