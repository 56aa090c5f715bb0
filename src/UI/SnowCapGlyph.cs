namespace SharePermissions.UI;

using System;

/// Snow caps drawn into a strip of cells: each cap is a rounded crust rising above a line, with
/// drips hanging below it; the last variant is a plain cap without drips.
internal static class SnowCapGlyph {
    /// How many cap shapes the strip holds.
    internal const int Variants = 4;

    /// The variant without drips.
    internal const int PlainVariant = 3;

    /// Each cap's cell, and the strip they sit side by side in.
    internal const int Cell = 128;
    internal const int TextureWidth = Variants * Cell;
    internal const int TextureHeight = Cell;

    /// The cap's ends clear of the cell's own edges.
    internal const int Margin = 6;
    /// <summary>
    /// Span is 116 and Rise is 58. With ride at most about 1.095, a crown peaks near 46 + 63.5,
    /// which stays inside the 128-texel cell.
    /// </summary>
    internal const int Span = Cell - 2 * Margin;
    internal const int Line = 46;
    internal const int Rise = Span / 2;

    /// Supersamples per texel axis; their average is the texel's coverage.
    private const int Samples = 4;

    private const float TopR = 255f, TopG = 255f, TopB = 255f;
    private const float LowR = 200f, LowG = 222f, LowB = 250f;
    private const float EdgeR = 128f, EdgeG = 166f, EdgeB = 222f;
    private const float EdgePixels = 3.2f;

    /// u runs across the cap from 0 to 1; at both ends the cap closes onto the line.
    internal static float Top(int variant, float u) {
        float[] shape = Shapes[variant];
        // across runs from -1 to 1 over the cap, so powered is 0 at both ends and 1 at the middle.
        float across = 2 * u - 1;
        float powered = 1 - across * across;
        if (powered <= 0) {
            // Negative under a fractional power, so NaNs back; the edge texel is outside the curve anyway.
            return Line;
        }
        if (variant == PlainVariant) {
            // One held-in swell; the cap's crown is flatter for how square its shoulders hold.
            return Line + Rise * (float)Math.Pow(1 - across * across * across * across, 0.48) * (0.94f - 0.06f * across);
        }
        float accent = (float)Math.Pow(powered, 0.42);
        // The two ripples keep ride within 1 ± 0.095.
        float ride = 1.0f + 0.070f * (float)Math.Sin(2 * Math.PI * (1.5 * u + shape[0]))
            + 0.025f * (float)Math.Sin(2 * Math.PI * (3.7 * u + shape[1]));
        return Line + Rise * accent * ride;
    }

    /// A shallow belly under the line, with the variant's drips hanging below it.
    internal static float Bottom(int variant, float u) {
        float[] shape = Shapes[variant];
        float across = 2 * u - 1;
        float powered = 1 - across * across;
        if (powered <= 0) {
            return Line;
        }
        float belly = 5f * (float)Math.Pow(powered, 0.5);
        float drop = Drip(u, shape[2], shape[3], shape[4]) + Drip(u, shape[5], shape[6], shape[7]);
        // The drips fade out towards the cap's ends.
        return Line - belly - drop * Math.Min(1f, powered * 3);
    }

    /// One gaussian drip hanging below the line.
    private static float Drip(float u, float centre, float length, float width) {
        // A zero length marks a missing drip, as in the plain variant.
        if (length <= 0) {
            return 0f;
        }
        float d = (u - centre) / width;
        return length * (float)Math.Exp(-d * d);
    }

    /// <summary>
    /// The drawable, RGBA32, with the variants side by side.
    /// </summary>
    internal static byte[] Rgba32() {
        byte[] rgba = new byte[TextureWidth * TextureHeight * 4];
        for (int variant = 0; variant < Variants; variant++) {
            for (int y = 0; y < Cell; y++) {
                for (int x = 0; x < Cell; x++) {
                    float r = 0, g = 0, b = 0;
                    int hits = 0;
                    for (int sx = 0; sx < Samples; sx++) {
                        float fx = x + (sx + 0.5f) / Samples;
                        // t is the sample's place across the cap. Samples in the margins, or
                        // exactly at a cap end, are skipped.
                        float t = (fx - Margin) / Span;
                        if (t <= 0 || t >= 1) {
                            continue;
                        }
                        float top = Top(variant, t);
                        float bottom = Bottom(variant, t);
                        // Columns where the cap is under 0.01 thick are treated as empty.
                        if (top - bottom < 0.01f) {
                            continue;
                        }
                        for (int sy = 0; sy < Samples; sy++) {
                            float fy = y + (sy + 0.5f) / Samples;
                            // fy is measured in the same texel units as Top and Bottom, so the row
                            // index rises with the cap.
                            if (fy < bottom || fy > top) {
                                continue;
                            }
                            ++hits;

                            // White at the crown, shading to pale blue towards the underside, with
                            // a darker rim along the underside itself.
                            float up = (fy - bottom) / (top - bottom);
                            float wash = 1 - up;
                            // Squaring the wash keeps the blue close to the underside and leaves
                            // most of the crown white.
                            wash *= wash;
                            float rf = TopR + (LowR - TopR) * wash;
                            float gf = TopG + (LowG - TopG) * wash;
                            float bf = TopB + (LowB - TopB) * wash;

                            // Within 3.2 texels of the underside the colour blends linearly toward
                            // the rim colour, reaching it fully at the underside.
                            float rim = 1 - (fy - bottom) / EdgePixels;
                            if (rim > 0) {
                                rf += (EdgeR - rf) * rim;
                                gf += (EdgeG - gf) * rim;
                                bf += (EdgeB - bf) * rim;
                            }

                            r += rf;
                            g += gf;
                            b += bf;
                        }
                    }

                    int at = (y * TextureWidth + variant * Cell + x) * 4;
                    if (hits == 0) {
                        // Straight alpha, so a transparent texel keeps the pale blue rather than
                        // black; zero coverage means it is never drawn.
                        rgba[at] = (byte)LowR;
                        rgba[at + 1] = (byte)LowG;
                        rgba[at + 2] = (byte)LowB;
                        rgba[at + 3] = 0;
                        continue;
                    }
                    int samples = Samples * Samples;
                    // Colour is averaged over the samples that hit, while alpha is the fraction of
                    // all 16 samples: 8 hits give alpha 128.
                    rgba[at] = (byte)(r / hits + 0.5f);
                    rgba[at + 1] = (byte)(g / hits + 0.5f);
                    rgba[at + 2] = (byte)(b / hits + 0.5f);
                    rgba[at + 3] = (byte)(hits * 255f / samples + 0.5f);
                }
            }
        }
        return rgba;
    }

    // Per variant: two phases of the crown's ripple, then the centre, length and width of each of
    // two drips.
    private static readonly float[][] Shapes = [
        [0.10f, 0.55f, 0.210f, 30, 0.060f, 0.72f, 15, 0.050f],
        [0.62f, 0.20f, 0.800f, 34, 0.058f, 0.36f, 11, 0.045f],
        [0.35f, 0.85f, 0.500f, 22, 0.055f, 0.14f,  9, 0.040f],
        // The plain one has no drips.
        [0.80f, 0.40f, 0.500f,  0, 0.050f, 0.50f,  0, 0.050f],
    ];
}
