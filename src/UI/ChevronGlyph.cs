/*
 * Builds a 64x64 white RGBA texture whose alpha draws an anti-aliased chevron in a 6 by 10 box,
 * with its point at the low-x end and its arms reaching the far corners, by sampling the signed
 * stroke distance from Distance at each texel center.
 */
using System;

namespace SharePermissions.UI
{
    internal static class ChevronGlyph
    {
        internal const float BoxWidth = 6f;
        internal const float BoxHeight = 10f;
        internal const float Padding = 1f;
        internal const int TextureSize = 64;
        internal const float RectSide = 12f;
        internal const float TexelsPerUnit = TextureSize / RectSide;

        private const float Margin = 0.15f;
        private const float Stroke = 1.6f;
        private const float HalfStroke = Stroke / 2f;
        private const float Reach = HalfStroke + Margin;
        private const float TipX = Reach;
        private const float EndX = BoxWidth - Reach;
        private const float EndRise = BoxHeight / 2f - Reach;

        internal static float Distance(float x, float y)
        {
            // Folding y about the vertical center lets one tip-to-end segment stand for both arms,
            // so the glyph is symmetric top to bottom.
            var rise = Math.Abs(y - BoxHeight / 2f);
            var spanX = EndX - TipX;
            // Projects the point onto that segment and clamps it to the segment's ends. After half
            // the stroke is subtracted, points inside the stroke come out negative.
            var t = ((x - TipX) * spanX + rise * EndRise) / (spanX * spanX + EndRise * EndRise);
            if (t < 0f) t = 0f; else if (t > 1f) t = 1f;
            var dx = x - (TipX + t * spanX);
            var dy = rise - t * EndRise;
            return (float)Math.Sqrt(dx * dx + dy * dy) - HalfStroke;
        }

        internal static byte[] Rgba32()
        {
            var pixels = new byte[TextureSize * TextureSize * 4];
            var center = TextureSize / 2f;
            var index = 0;
            for (var row = 0; row < TextureSize; row++)
            {
                // The 12-unit square is centered on the box center, which leaves blank margin
                // around the glyph.
                var y = (row + 0.5f - center) / TexelsPerUnit + BoxHeight / 2f;
                for (var column = 0; column < TextureSize; column++)
                {
                    var x = (column + 0.5f - center) / TexelsPerUnit + BoxWidth / 2f;
                    // Coverage comes from the distance in texels: it is full half a texel inside
                    // the stroke edge and zero half a texel outside it.
                    var cover = 0.5f - Distance(x, y) * TexelsPerUnit;
                    if (cover < 0f) cover = 0f; else if (cover > 1f) cover = 1f;
                    pixels[index] = 255;
                    pixels[index + 1] = 255;
                    pixels[index + 2] = 255;
                    pixels[index + 3] = (byte)(cover * 255f + 0.5f);
                    index += 4;
                }
            }
            return pixels;
        }
    }
}
