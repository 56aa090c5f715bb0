namespace SharePermissions.UI;

// Pure tab-band geometry. It has no Unity runtime dependencies.
internal static class TabBandLayout {
    internal const float IconTabWidth = 26f;

    // Uniform scale that fits the band's total width into the available space.
    // It is 1 when the band already fits or there is nothing to fit.
    internal static float FitScale(float totalWidth, float available) {
        // This never scales up, and zero or negative inputs leave the size unchanged. For example,
        // total 300 in 240 available gives 0.8.
        if (totalWidth <= 0f || available <= 0f || totalWidth <= available) return 1f;
        return available / totalWidth;
    }

    internal static float[] SpreadBandLeftEdges(float[] widths, float left, float right, float minGap) {
        // Assumes widths is non-empty. An empty array would throw here before SpreadLeftEdges
        // could handle it.
        if (widths.Length == 1) return new[] { right - widths[0] };  // a lone band tab hugs the right edge
        return SpreadLeftEdges(widths, left, right, minGap);
    }

    internal static float[] SpreadLeftEdges(float[] widths, float left, float right, float minGap) {
        var edges = new float[widths.Length];
        if (widths.Length == 0) return edges;
        float width = 0f;
        foreach (float v in widths) width += v;
        // The free space is shared evenly between tabs, so the first tab sits at left and the last
        // ends at right.
        float remaining = (right - left) - width;
        float gap = widths.Length > 1 ? remaining / (widths.Length - 1) : 0f;
        // When the tabs are too wide to fit, the gap stays at minGap and the row runs past right.
        // For example, widths 50 and 60 in 0..100 with minGap 4 give edges 0 and 54.
        if (gap < minGap) gap = minGap;
        float x = left;
        for (int i = 0; i < widths.Length; i++) {
            edges[i] = x;
            x += widths[i] + gap;
        }
        return edges;
    }

    /// <summary>
    /// Fixed gaps from the left, with no fitting to any right bound.
    /// </summary>
    internal static float[] PackLeftEdges(float[] widths, float left, float gap) {
        var edges = new float[widths.Length];
        float x = left;
        for (int i = 0; i < widths.Length; i++) {
            edges[i] = x;
            x += widths[i] + gap;
        }
        return edges;
    }
}
