using System;
using UnityEngine;

namespace SharePermissions.UI
{
    // Textures for the title decoration, each built once from pixel data
    // held in the plugin and shared by every title afterwards.
    internal static class WinterTextures
    {
        static Texture2D lights, caps;
        static bool lightsFailed, capsFailed;

        // Bulb, glow and wire cells for the garland.
        internal static Texture2D Lights()
            => Shared(ref lights, ref lightsFailed, "SP Winter Lights",
                LightBulbGlyph.TextureWidth, LightBulbGlyph.TextureHeight, LightBulbGlyph.Rgba32);

        // The snow cap strip, four variants side by side.
        internal static Texture2D Caps()
            => Shared(ref caps, ref capsFailed, "SP Snow Caps",
                SnowCapGlyph.TextureWidth, SnowCapGlyph.TextureHeight, SnowCapGlyph.Rgba32);

        /// <summary>
        /// Builds a texture on first use and caches it. After one failure it returns null from then
        /// on without retrying.
        /// </summary>
        static Texture2D Shared(ref Texture2D held, ref bool heldFailed,
                                string name, int width, int height,
                                Func<byte[]> pixels)
        {
            if (held != null) return held;
            if (heldFailed) return null;

            Texture2D texture = null;
            try
            {
                texture = new Texture2D(width, height,
                                        TextureFormat.RGBA32, true);
                // The pixel data must fill the top mip level: width × height × 4 bytes.
                texture.SetPixelData(pixels(), 0);
                texture.name = name;
                texture.filterMode = FilterMode.Trilinear;
                texture.wrapMode = TextureWrapMode.Clamp;
                // Biased half a step towards the sharper mip level.
                texture.mipMapBias = -0.5f;
                // Hidden and kept across scene loads, since every title shares it.
                texture.hideFlags = HideFlags.HideAndDontSave;
                // Rebuilds the mip chain from the pixels and drops the CPU copy, so the texture is
                // no longer readable.
                texture.Apply(true, true);
                held = texture;
                return texture;
            }
            catch (Exception ex)
            {
                heldFailed = true;
                if (texture != null) UnityEngine.Object.Destroy(texture);
                WinterDecor.LogFailure("building the texture " + name, ex);
                return null;
            }
        }
    }
}
