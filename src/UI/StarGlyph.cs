using System;

namespace SharePermissions.UI;

/// <summary>
/// The icon for a player who has Share Permissions installed.
///
/// Drawn analytically rather than from art, as a rounded signed distance to a five-pointed star.
/// </summary>
internal static class StarGlyph
{
    /// <summary>
    /// The star is designed in a 12-unit box centred on (6, 6).
    /// </summary>
    internal const float BoxSide = 12f;

    /// <summary>Space between the star and the glyph's edge.</summary>
    internal const float Padding = 1f;

    /// <summary>The texture side the star is drawn into.</summary>
    internal const int TextureSize = 64;

    /// <summary>The quad side the texture is shown on.</summary>
    internal const float RectSide = 14;
    /// <summary>
    /// The 14-unit quad leaves Padding (1) around the 12-unit box on each side. Each unit is 64 /
    /// 14 ≈ 4.57 texels.
    /// </summary>
    internal const float TexelsPerUnit = TextureSize / RectSide;
    private const float Margin = 0.3f;
    private const float InnerRatio = 0.47f;
    /// <summary>
    /// The distance has Rounding taken off at the end, and the star is built with a radius smaller
    /// by the same amount. The rounded points then still reach Radius.
    /// </summary>
    private const float Rounding = 0.35f;
    /// <summary>
    /// The outline is 1.3 units wide, about 5.9 texels.
    /// </summary>
    private const float Outline = 1.3f;

    // Unit normal of the first fold: (cos 36°, -sin 36°).
    private const float K1X = 0.809017f;   // cos 36°
    private const float K1Y = -0.58778524f; // -sin 36°

    private static readonly float Radius = 5.9933343f;
    /// <summary>
    /// The top tip is Radius above CentreY and the lower points are Radius × cos 36° below it, a
    /// span of Radius × 1.809017. This puts the middle of that span at y = 6.
    /// </summary>
    private static readonly float CentreY = 6f - Radius * 1.809017f * 0.5f + Radius * K1X;

    /// <summary>Signed distance to the rounded star, in these coordinates.</summary>
    internal static float Distance(float x, float y) {
        float inner = Radius - Rounding;

        // Fold the point into one wedge of the star by mirroring it across two edge normals.
        float px = Math.Abs(x - 6f);
        float py = y - CentreY;
        // Each fold mirrors the point across a line only when it lies on the normal's positive
        // side. With the absolute x, this brings any point into one wedge.
        float d = 2f * Math.Max(K1X * px + K1Y * py, 0f);
        px -= d * K1X;
        py -= d * K1Y;
        d = 2f * Math.Max(-K1X * px + K1Y * py, 0f);
        px -= d * -K1X;
        py -= d * K1Y;

        // Distance to one edge segment, up to reflection across the vertical axis.
        px = Math.Abs(px);
        py -= inner;
        const float ex = 0.27625906f;
        const float ey = -0.619762f;
        // The segment starts at the tip (0, inner) and runs along (ex, ey). h is clamped so the
        // nearest point stays on the segment.
        float h = Math.Clamp((px * ex + py * ey) / (ex * ex + ey * ey), 0f, inner);
        float dx = px - ex * h;
        float dy = py - ey * h;

        // Negative on the star's side of the edge, then rounded.
        return MathF.Sqrt(dx * dx + dy * dy) * MathF.Sign(py * ex - px * ey) - Rounding;
    }

    /// <summary>
    /// RGBA32 texels for a <see cref="TextureSize"/> square: white, with alpha from the star's
    /// coverage. Filled, or as an outline when <paramref name="filled"/> is false.
    /// </summary>
    internal static byte[] Rgba32(bool filled) {
        var bytes = new byte[TextureSize * TextureSize * 4];
        float centre = TextureSize / 2f;
        int at = 0;
        for (int py = 0; py < TextureSize; py++) {
            // Texel centres are offset by 0.5, and the texture centre maps to 6. Texel 0 lands at
            // (0.5 - 32) / 4.57 + 6 ≈ -0.89.
            float y = (py + 0.5f - centre) / TexelsPerUnit + 6f;
            for (int px = 0; px < TextureSize; px++) {
                float x = (px + 0.5f - centre) / TexelsPerUnit + 6f;
                float d = Distance(x, y);
                // This keeps a band of width Outline just inside the edge: the value is negative
                // only for d between -1.3 and 0.
                if (!filled) d = MathF.Abs(d + Outline * 0.5f) - Outline * 0.5f;
                // This is a one-texel ramp: coverage is 0.5 on the edge and full a half texel
                // inside it.
                float cover = Math.Clamp(0.5f - d * TexelsPerUnit, 0f, 1f);
                // The colour comes only from alpha over white.
                bytes[at] = 255;
                bytes[at + 1] = 255;
                bytes[at + 2] = 255;
                bytes[at + 3] = (byte)(cover * 255f + 0.5f);
                at += 4;
            }
        }
        return bytes;
    }
}
