namespace SharePermissions.UI;

using System;
using System.Collections.Generic;

/// Signed-distance shape of a pointed shield with a check on its face, rasterised into a white
/// RGBA32 glyph, either as an outline or filled with the check cut out of it.
internal static class ShieldGlyph {
    /// Side of the square a symbol is laid out in.
    internal const float BoxSide = 12f;

    /// Margin around the box.
    internal const float Padding = 1f;

    /// The glyph bitmap is this many texels on a side, and the square it is drawn to.
    internal const int TextureSize = 128;
    internal const float RectSide = 14f;
    /// <summary>
    /// RectSide is the box plus padding on both sides (12 + 2 × 1 = 14), so 128 / 14 gives about
    /// 9.14 texels per glyph unit.
    /// </summary>
    internal const float TexelsPerUnit = TextureSize / RectSide;

    /// The outline, traced down its right half and mirrored about the centre line. Glyph space is
    /// y-up, origin at the cell's bottom-left.
    private static readonly float[] Polygon = BuildPolygon();

    /// The check, as two segments of stroke width <see cref="CheckStroke"/>.
    private static readonly float[] Check = [3.7f, 6.348f, 5.4f, 4.598f, 8.5f, 8.248f];

    private const float CheckStroke = 1.5f;
    private const float Width = 10.2f;
    private const float Height = 11.6f;
    private const float Cx = BoxSide / 2f;
    private const float Top = 11.8f;
    private const float Bottom = Top - Height;
    private const float HalfWidth = 5.1f;
    private const float Dip = 0.55f;
    private const float Corner = 0.9f;
    private const float CheckY = 6.348f;
    private const float Outline = 1.25f;

    private static float[] BuildPolygon() {
        // The right half: from the dip at the top centre, round the top corner and down to the point.
        List<float> right = [];
        float edge = Cx + HalfWidth - Corner;
        float shoulder = Top - Corner;
        AddBezier(right, Cx, Top - Dip, Cx + HalfWidth * 0.35f, Top - Dip, Cx + HalfWidth * 0.6f, Top, edge, Top, 24, true);
        AddBezier(right, edge, Top, edge + Corner * 0.55f, Top, Cx + HalfWidth, shoulder + Corner * 0.55f, Cx + HalfWidth, shoulder, 10, false);
        AddBezier(right, Cx + HalfWidth, shoulder, Cx + HalfWidth, 5.42f, Cx + HalfWidth * 0.55f, Bottom + Height * 0.16f, Cx, Bottom, 48, false);

        int points = right.Count / 2;
        // The mirror leaves out the first and last points of the right half, because both lie on
        // the centre line. The curves give 25 + 10 + 48 = 83 points, so the polygon holds 83 + 81
        // = 164 points, or 328 floats.
        float[] polygon = new float[((points + points) - 2) * 2];
        right.CopyTo(polygon, 0);
        int next = right.Count;
        // The copies are taken in reverse, so the outline keeps walking the same way round across
        // the point and back up to the dip.
        for (int i = points - 2; i >= 1; i--) {
            // Reflects about Cx (6): a right-half x of 10 lands at 2.
            polygon[next++] = BoxSide - right[i * 2];
            polygon[next++] = right[i * 2 + 1];
        }
        return polygon;
    }

    private static void AddBezier(List<float> to, float x0, float y0, float x1, float y1, float x2, float y2, float x3, float y3, int steps, bool first) {
        // Each later curve starts where the previous one ended, so its step 0 is skipped to avoid
        // repeating that point.
        for (int step = first ? 0 : 1; step <= steps; step++) {
            float t = (float)step / steps;
            float s = 1 - t;
            float a = s * s * s;
            float b = 3 * s * s * t;
            float c = 3 * s * t * t;
            float d = t * t * t;
            to.Add(a * x0 + b * x1 + c * x2 + d * x3);
            to.Add(a * y0 + b * y1 + c * y2 + d * y3);
        }
    }

    /// <summary>Signed distance to the shield: negative inside, about zero on its border.</summary>
    internal static float Distance(float x, float y) {
        ReadOnlySpan<float> p = Polygon;
        int n = p.Length / 2;
        float min = float.MaxValue;
        bool inside = false;

        // j trails i, so the closing edge from the last point back to the first is visited too.
        for (int i = 0, j = n - 1; i < n; j = i++) {
            float xi = p[i * 2], yi = p[i * 2 + 1];
            float xj = p[j * 2], yj = p[j * 2 + 1];

            float d = SegmentDistance(x, y, xj, yj, xi, yi);
            if (d < min) {
                min = d;
            }

            // Crossings of a horizontal ray going right, so an edge spanning the point's height
            // counts once.
            if (yi > y != yj > y && x < (xj - xi) * (y - yi) / (yj - yi) + xi) {
                inside = !inside;
            }
        }

        return inside ? -min : min;
    }

    /// <summary>Signed distance to the check's strokes.</summary>
    internal static float CheckDistance(float x, float y) {
        float min = float.MaxValue;
        for (int i = 0; i + 3 < Check.Length; i += 2) {
            min = MathF.Min(min, SegmentDistance(x, y, Check[i], Check[i + 1], Check[i + 2], Check[i + 3]));
        }
        // Subtracting half the stroke turns distance from the centre line into distance from the
        // stroke's edge.
        return min - CheckStroke / 2f;
    }

    private static float SegmentDistance(float px, float py, float ax, float ay, float bx, float by) {
        float dx = bx - ax;
        float dy = by - ay;
        float lengthSquared = dx * dx + dy * dy;
        // A zero-length segment measures to its start point instead of dividing by zero.
        float t = lengthSquared > 0f ? ((px - ax) * dx + (py - ay) * dy) / lengthSquared : 0f;
        if (t < 0f) {
            t = 0f;
        } else if (t > 1f) {
            t = 1f;
        }

        float ox = px - ax - t * dx;
        float oy = py - ay - t * dy;
        return MathF.Sqrt(ox * ox + oy * oy);
    }

    /// <summary>The bitmap the symbol is drawn from: white, with coverage in alpha.</summary>
    internal static byte[] Rgba32(bool filled) {
        byte[] rgba = new byte[TextureSize * TextureSize * 4];
        float centre = TextureSize / 2f;
        int at = 0;
        for (int y = 0; y < TextureSize; y++) {
            // Sampling at texel centres, 128 texels cover y from about -1 to 13 around Cx, which
            // is the box plus its padding. Row 0 is the lowest y.
            float py = (y + 0.5f - centre) / TexelsPerUnit + Cx;
            for (int x = 0; x < TextureSize; x++) {
                float px = (x + 0.5f - centre) / TexelsPerUnit + Cx;
                float distance = Distance(px, py);
                if (filled) {
                    // Whatever in the middle of the outline is not the check is filled in, and
                    // whatever is the check is left as the hole its strokes cut.
                    distance = MathF.Max(distance, -CheckDistance(px, py));
                } else {
                    // This folds the distance into a band Outline wide, lying just inside the
                    // border: from d = -1.25 up to 0.
                    distance = MathF.Abs(distance + Outline / 2f) - Outline / 2f;
                }

                // About one texel of soft edge either side of the border.
                float coverage = 0.5f - distance * TexelsPerUnit;
                if (coverage < 0f) {
                    coverage = 0f;
                } else if (coverage > 1f) {
                    coverage = 1f;
                }

                rgba[at++] = 255;
                rgba[at++] = 255;
                rgba[at++] = 255;
                rgba[at++] = (byte)(coverage * 255f + 0.5f);
            }
        }
        return rgba;
    }
}
