namespace SharePermissions.UI;

/// <summary>
/// Pure layout maths for a tab band with more tabs than fit at their natural
/// widths. Kept free of Unity and TextMeshPro types so the arithmetic can be
/// exercised without the game - the helpers take and return plain floats.
/// </summary>
internal static class TabBandLayout
{
    /// <summary>
    /// The factor to scale every tab and every gap by so that a band of this
    /// total width fits within the available space, or 1 when it already fits
    /// (or when there is nothing to do). Never scales above 1: a band that
    /// fits is left at its natural size.
    /// </summary>
    internal static float FitScale(float totalWidth, float available)
    {
        // Zero or negative widths return 1 and avoid a division by zero. For example, a 500-wide
        // band in 400 scales by 0.8.
        if (totalWidth <= 0 || available <= 0 || totalWidth <= available) return 1f;
        return available / totalWidth;
    }

    /// <summary>
    /// Left edges for a band spread between <paramref name="left"/> and
    /// <paramref name="right"/>; a single tab sits against the right end
    /// (see <see cref="SpreadLeftEdges"/>).
    /// </summary>
    internal static float[] SpreadBandLeftEdges(float[] widths, float left, float right, float minGap)
    {
        // A single tab is right-aligned, while the general spread would pin it to the left. An
        // empty array still goes through and yields no edges.
        if (widths.Length == 1) return new[] { right - widths[0] };
        return SpreadLeftEdges(widths, left, right, minGap);
    }

    /// <summary>
    /// Left edges spreading the tabs evenly from <paramref name="left"/> to
    /// <paramref name="right"/>, with at least <paramref name="minGap"/>
    /// between neighbours.
    /// </summary>
    internal static float[] SpreadLeftEdges(float[] widths, float left, float right, float minGap)
    {
        var edges = new float[widths.Length];
        if (widths.Length == 0) return edges;

        float total = 0;
        foreach (var w in widths) total += w;
        // For example, widths 100, 100, 100 between 0 and 400 give a gap of 50 and edges 0, 150,
        // 300.
        float gap = widths.Length > 1 ? (right - left - total) / (widths.Length - 1) : 0f;
        // The floor can push the last tab past right when the tabs are too wide. Scaling with
        // FitScale first is what keeps them inside.
        if (gap < minGap) gap = minGap;

        float x = left;
        for (int i = 0; i < widths.Length; i++)
        {
            edges[i] = x;
            x += widths[i] + gap;
        }
        return edges;
    }

    /// <summary>
    /// The band at its natural widths with a fixed gap, left edge anchored.
    /// </summary>
    internal static float[] PackLeftEdges(float[] widths, float left, float gap)
    {
        var edges = new float[widths.Length];
        float x = left;
        for (int i = 0; i < widths.Length; i++)
        {
            edges[i] = x;
            // Only edges are returned, so the gap after the last tab never matters.
            x += widths[i] + gap;
        }
        return edges;
    }
}
