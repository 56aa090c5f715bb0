// Stand-in for UnityEngine.RenderTexture, RenderTextureFormat and Graphics.Blit: a render texture
// is a pixel buffer; Blit samples the source (nearest pixel) with the given scale and offset;
// Texture2D.ReadPixels copies from RenderTexture.active.
using System;

namespace UnityEngine
{
    public enum RenderTextureFormat { ARGB32 = 0 }

    public sealed class RenderTexture : Texture
    {
        internal Color32[] pixels;
        public static RenderTexture active { get; set; }

        RenderTexture(int width, int height)
        {
            base.width = width; base.height = height;
            pixels = new Color32[width * height];
        }
        internal override Color32[] Pixels => pixels;

        /// <summary>
        /// Ignores the depth buffer and the format and always builds a new buffer, while Unity
        /// hands back released temporaries again.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            new RenderTexture(width, height);
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) Object.Destroy(temp); }
    }

    public static class Graphics
    {
        /// <summary>
        /// Leaves RenderTexture.active as it was, while Unity's Blit makes dest the active target.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            var src = source.Pixels;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    float u = (x + 0.5f) / dest.width * scale.x + offset.x, v = (y + 0.5f) / dest.height * scale.y + offset.y;
                    int sx = Math.Clamp((int)(u * source.width), 0, source.width - 1), sy = Math.Clamp((int)(v * source.height), 0, source.height - 1);
                    dest.pixels[y * dest.width + x] = src[sy * source.width + sx];
                }
        }
    }

    public sealed partial class Texture2D
    {
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            // Throws when no render texture is active, where Unity reads from the screen.
            var rt = RenderTexture.active ?? throw new UnityException("ReadPixels: no active render texture");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    if (sx < 0 || sy < 0 || sx >= rt.width || sy >= rt.height) continue;
                    SetPixel(destX + x, destY + y, rt.pixels[sy * rt.width + sx]);
                }
            if (recalculateMipMaps) Apply(true, false);
        }
    }
}
