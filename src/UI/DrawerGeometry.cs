/*
 * Defines the value types the drawer layout computes with: an immutable rectangle with edge,
 * outset and overlap helpers, and an immutable set of measurements for one drawer appearance.
 */
namespace SharePermissions.UI
{
    /// <summary>
    /// Overlay rectangle in source units: top-left origin, x right, y down.
    /// </summary>
    internal readonly struct DrawerBox
    {
        internal DrawerBox(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        internal float X { get; }

        internal float Y { get; }

        internal float Width { get; }

        internal float Height { get; }

        /// <summary>
        /// Right and Bottom are the far edges used by the overlap and containment tests.
        /// </summary>
        internal float Right => X + Width;

        internal float Bottom => Y + Height;

        /// <summary>
        /// A positive d grows every side by d and a negative d shrinks it, so (10, 10, 28, 28)
        /// outset by -2 is (12, 12, 24, 24).
        /// </summary>
        internal DrawerBox Outset(float d) =>
            new DrawerBox(X - d, Y - d, Width + 2f * d, Height + 2f * d);

        private const float Slack = 0.001f;

        /// <summary>
        /// Strict comparisons mean that boxes which only share an edge do not overlap.
        /// </summary>
        internal bool Overlaps(DrawerBox other) =>
            X < other.Right && other.X < Right && Y < other.Bottom && other.Y < Bottom;

        /// <summary>
        /// Allows 0.001 of slack on each side, so a box that reaches an edge up to float rounding
        /// still counts as inside.
        /// </summary>
        internal bool Contains(DrawerBox other) =>
            other.X >= X - Slack && other.Right <= Right + Slack
            && other.Y >= Y - Slack && other.Bottom <= Bottom + Slack;
    }

    /// <summary>
    /// Holds one appearance's header, slot, fill, ring, dot and chip measurements;
    /// ColorDrawerLayout keeps a regular and a compact instance.
    /// </summary>
    internal sealed class DrawerGeometry
    {
        internal DrawerGeometry(
            float height, float headerHeight,
            float cellSize, float pitchX, float pitchY,
            float left, float top,
            float fillInset, float fillRadius,
            float ringOutset, float ringRadius,
            float gapOutset, float gapRadius,
            float dotSize, float haloRadius,
            float chipBottom)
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
}
