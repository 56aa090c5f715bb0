/*
 * Rasterises the bulb's five layers into one RGBA byte buffer. Rgba32 visits each pixel of a
 * 128-pixel cell once and works out every layer for it. Glass and socket are supersampled for
 * coverage; glint, glow and band come from closed-form falloffs at the pixel centre. Each layer
 * lands in its own cell through Put, and the unused cells stay transparent.
 */
using System;

namespace SharePermissions.UI;

/// <summary>
///   A lightbulb drawn as separate layers in one RGBA atlas, four cells per row.
///   <b>Glass</b> is the shaded lamp body.
///   <b>Glint</b> is two soft highlight lobes.
///   <b>Socket</b> is the metal base below the glass.
///   <b>Glow</b> is a round halo filling the cell.
///   <b>Band</b> is a horizontal band across the middle of the cell.
/// </summary>
internal static class LightBulbGlyph
{
    /// <summary>
    /// Put relies on Cell times Columns equalling TextureWidth (512) and Cell times Rows equalling
    /// TextureHeight (256). Eight cells fit, and five are used.
    /// </summary>
    internal const int Cell = 128;
    internal const int Columns = 4;
    internal const int Rows = 2;
    internal const int TextureWidth = 512;
    internal const int TextureHeight = 256;

    // Atlas cell a glyph lives in: four per row.
    internal const int Glass = 0;
    internal const int Glint = 1;
    internal const int Socket = 2;
    internal const int Glow = 3;
    /// <summary>
    /// Cell 4 wraps to column 0 of row 1, since Put takes the column as cell % Columns and the row
    /// as cell / Columns.
    /// </summary>
    internal const int Band = 4;

    /// <summary>
    /// The socket's far edge in cell pixels; InSocket uses it as the socket's upper y limit.
    /// </summary>
    internal const float HangRow = 120f;
    internal const float GlassRow = 58f;

    // Half the lamp's width, at its widest.
    internal const float GlassHalf = 31f;

    internal const float BandSolid = 0.3125f;

    // How finely each cell's coverage is estimated, per axis.
    private const int Samples = 4;

    /// <summary>
    /// Half of Cell; it is both the lamp's horizontal axis and the centre of the glow and band.
    /// </summary>
    private const float Middle = 64f;

    /// <summary>
    /// The glass spans y 14 to 98, and the socket starts at 94, so the two overlap by four rows.
    /// </summary>
    private const float GlassBottom = 14f;
    private const float GlassTop = 98f;

    // Half the socket's width.
    private const float SocketHalf = 14f;
    private const float SocketBottom = 94f;

    // Corner radius of the socket.
    private const float SocketRound = 4f;

    /// <summary>Half the lamp's width at height y, or 0 where the lamp is not.</summary>
    internal static float GlassHalfAt(float y)
    {
        if (y <= GlassBottom || y >= GlassTop)
        {
            return 0f;
        }

        // s runs from 1 at GlassBottom to 0 at GlassTop, and sin(pi·s^0.75) is zero at both ends.
        // The widest point is where s^0.75 is 0.5: s ≈ 0.397, y ≈ 64.7, half-width 31. That sits
        // above the range's midpoint at 56.
        float s = (GlassTop - y) / (GlassTop - GlassBottom);
        double profile = Math.Sin(Math.PI * Math.Pow(s, 0.75));
        return profile <= 0 ? 0f : GlassHalf * (float)Math.Pow(profile, 0.85);
    }

    internal static byte[] Rgba32()
    {
        var data = new byte[TextureWidth * TextureHeight * 4];

        // Only the colour bytes are set, so every pixel no layer writes stays white with alpha 0.
        for (int i = 0; i < data.Length; i += 4)
        {
            data[i] = data[i + 1] = data[i + 2] = 255;
        }

        for (int cx = 0; cx < Cell; cx++)
        {
            for (int cy = 0; cy < Cell; cy++)
            {
                float body = 0f;
                float shininess = 0f;
                float socketCoverage = 0f;
                float sr = 0f;
                float sg = 0f;
                float sb = 0f;

                // A 4 by 4 grid of sample points at sub-pixel centres: sx = 0 gives x = cx +
                // 0.125.
                for (int sx = 0; sx < Samples; sx++)
                {
                    float x = cx + (sx + 0.5f) / Samples;
                    for (int sy = 0; sy < Samples; sy++)
                    {
                        float y = cy + (sy + 0.5f) / Samples;

                        float gw = GlassHalfAt(y);
                        float rx = Math.Abs(x - Middle);
                        if (rx < gw)
                        {
                            // d goes from 0 on the axis to 1 at the rim, and t goes from 1 at the
                            // bottom to 0 at the top. The shade therefore ranges from 1 down to
                            // 0.5 at the rim next to GlassBottom.
                            float d = rx / gw;
                            float t = 1f - (y - GlassBottom) / (GlassTop - GlassBottom);
                            body += 1f;
                            shininess += 1f - 0.34f * d * d - 0.16f * t * t;
                        }

                        if (InSocket(x, y))
                        {
                            // The sine makes stripes with a period of 6.5 rows. The last term
                            // tilts the brightness by up to ±0.16 across the socket, brighter
                            // where x is below Middle, so intensity stays between 0.24 and 1.
                            float wave = (float)Math.Sin((y - SocketBottom) * (Math.PI / 3.25));
                            float intensity = 0.62f + 0.22f * wave + 0.16f * (Middle - x) / SocketHalf;
                            socketCoverage += 1f;
                            sr += 196f * intensity;
                            sg += 168f * intensity;
                            sb += 92f * intensity;
                        }
                    }
                }

                if (body > 0f)
                {
                    float coverage = body / (Samples * Samples);
                    // The colour is the average shade over the covered samples, and alpha is the
                    // covered fraction: 8 of 16 samples give alpha 128.
                    Put(data, Glass, cx, cy, shininess / body * 255f, shininess / body * 255f, shininess / body * 255f, coverage);
                }

                if (socketCoverage > 0f)
                {
                    float coverage = socketCoverage / (Samples * Samples);
                    Put(data, Socket, cx, cy, sr / socketCoverage, sg / socketCoverage, sb / socketCoverage, coverage);
                }

                float gx = cx + 0.5f;
                float gy = cy + 0.5f;

                // These are two Gaussian lobes, centred at (51, 70) and (75, 42). Pixels under the
                // 0.003 threshold stay transparent.
                float la = (gx - 51f) / 6.5f;
                float lb = (gy - 70f) / 15f;
                float lc = (gx - 75f) / 4f;
                float ld = (gy - 42f) / 5f;
                float lobes = 0.95f * (float)Math.Exp(-(la * la + lb * lb)) + 0.45f * (float)Math.Exp(-(lc * lc + ld * ld));
                if (lobes > 0.003f)
                {
                    Put(data, Glint, cx, cy, 255f, 255f, 255f, Math.Min(1f, lobes));
                }

                float ex = (gx - Middle) / Middle;
                float ey = (gy - Middle) / Middle;
                // falloff is 1 - r² with r measured in half-cells. Cubed, it falls to 0 on a circle
                // that touches the cell's edges.
                float falloff = 1f - (ex * ex + ey * ey);
                if (falloff > 0f)
                {
                    float fade = falloff * falloff * falloff;
                    Put(data, Glow, cx, cy, 255f, 255f, 255f, fade);
                }

                // Alpha is 1 within 15 pixels of the middle row and falls to 0 at 25: at gy = 84
                // it is (25 - 20) / 10 = 0.5.
                float vertical = (25f - Math.Abs(gy - Middle)) / 10f;
                if (vertical > 0f)
                {
                    Put(data, Band, cx, cy, 255f, 255f, 255f, Math.Min(1f, vertical));
                }
            }
        }

        return data;
    }

    /// <summary>
    /// A box Middle ± 14 wide from y 94 to 120, with corners rounded to radius 4. horizontal and
    /// vertical are positive only inside the corner strips, and there the point must lie within the
    /// arc. At x = 77.5, y = 119: 3.5² + 3² = 21.25 &gt; 16, so it is outside.
    /// </summary>
    private static bool InSocket(float x, float y)
    {
        float shoulder = SocketBottom;
        float top = HangRow;
        if (y < shoulder || y > top)
        {
            return false;
        }

        float width = Math.Abs(x - Middle);
        if (width > SocketHalf)
        {
            return false;
        }

        float horizontal = width - (SocketHalf - SocketRound);
        float vertical = Math.Max(GlassTop - y, y - (top - SocketRound));
        if (horizontal <= 0 || vertical <= 0)
        {
            return true;
        }
        return horizontal * horizontal + vertical * vertical <= SocketRound * SocketRound;
    }

    /// <summary>
    /// Writes one pixel of a layer into its cell. For cell 3 at px = 0, py = 0, the offset is
    /// (0·512 + 384)·4 = 1536.
    /// </summary>
    private static void Put(byte[] data, int cell, int px, int py,
        float r, float g, float b, float alpha)
    {
        int column = cell % Columns;
        int row = cell / Columns;
        int o = ((row * Cell + py) * TextureWidth + column * Cell + px) * 4;
        data[o + 0] = Byte(r);
        data[o + 1] = Byte(g);
        data[o + 2] = Byte(b);
        data[o + 3] = Byte(alpha * 255f);
    }

    /// <summary>
    /// Clamps to 0–255 and rounds halves up, so 127.6 becomes 128.
    /// </summary>
    private static byte Byte(float value)
    {
        return value <= 0f ? (byte)0 : value >= 255f ? (byte)255 : (byte)(value + 0.5f);
    }
}
