/*
 * An immutable box whose right and bottom edges come from its position plus size. Outset grows it
 * by d on every side, or shrinks it when d is negative.
 */
namespace SharePermissions.UI;

/// <summary>An axis-aligned box in drawer units, measured from the drawer's top-left corner.</summary>
internal readonly struct DrawerBox
{
    private const float Slack = 0.001f;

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
    internal float Right => X + Width;
    internal float Bottom => Y + Height;

    internal DrawerBox Outset(float d) => new(X - d, Y - d, Width + 2f * d, Height + 2f * d);

    /// <summary>
    /// Strict comparisons, so boxes that only share an edge do not overlap.
    /// </summary>
    internal bool Overlaps(DrawerBox other) =>
        X < other.Right && other.X < Right && Y < other.Bottom && other.Y < Bottom;

    /// <summary>
    /// Edges may overshoot by 0.001 to absorb float rounding.
    /// </summary>
    internal bool Contains(DrawerBox other) =>
        other.X >= X - Slack && other.Right <= Right + Slack &&
        other.Y >= Y - Slack && other.Bottom <= Bottom + Slack;
}
