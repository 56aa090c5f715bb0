// Stand-in for UnityEngine.Texture, Texture2D, TextureFormat, FilterMode, TextureWrapMode and
// ImageConversion. A Texture2D really holds its pixels (every mip level); Apply with
// makeNoLongerReadable only closes the CPU-side access, as Unity does. LoadImage reads a PNG
// (see Png.cs).
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public float mipMapBias { get; set; }

        // The pixels of mip level 0, row by row from the bottom (what Graphics.Blit reads).
        internal virtual Color32[] Pixels => new Color32[width * height];
    }

    public sealed partial class Texture2D : Texture
    {
        Color32[][] mips;
        int w, h;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        // The format is always RGBA32 here.
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            hasMips = mipChain;
            Allocate(width, height);
        }

        readonly bool hasMips;
        public bool isReadable { get; private set; } = true;
        /// <summary>
        /// Unity throws NotImplementedException for this setter, not InvalidOperationException.
        /// </summary>
        public override int width { get => w; set => throw new InvalidOperationException("Texture2D width is fixed"); }
        public override int height { get => h; set => throw new InvalidOperationException("Texture2D height is fixed"); }
        public int mipmapCount => mips.Length;
        internal override Color32[] Pixels => mips[0];

        void Allocate(int width, int height)
        {
            w = Math.Max(1, width); h = Math.Max(1, height);
            int count = 1;
            if (hasMips) for (int s = Math.Max(w, h); s > 1; s /= 2) count++;
            mips = new Color32[count][];
            for (int i = 0; i < count; i++) mips[i] = new Color32[Math.Max(1, w >> i) * Math.Max(1, h >> i)];
        }

        void Readable() { if (!isReadable) throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts."); }

        void SetPixel(int x, int y, Color32 c) { Readable(); if (x >= 0 && y >= 0 && x < w && y < h) mips[0][y * w + x] = c; }
        public Color[] GetPixels() => GetPixels(0, 0, w, h);
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            Readable();
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = mips[0][(y + j) * w + x + i];
            return r;
        }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            Readable();
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) mips[0][(y + j) * w + x + i] = colors[j * blockWidth + i];
        }
        /// <summary>
        /// A colors array of the wrong length is copied as far as both arrays reach, where Unity
        /// reports an error and changes no pixels.
        /// </summary>
        public void SetPixels32(Color32[] colors) { Readable(); Array.Copy(colors, mips[0], Math.Min(colors.Length, mips[0].Length)); }

        // Raw RGBA32 bytes (or any blittable elements) for one mip level.
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            Readable();
            var bytes = MemoryMarshal.AsBytes(data.AsSpan(sourceDataStartIndex));
            var level = mips[mipLevel];
            if (bytes.Length < level.Length * 4) throw new UnityException($"SetPixelData: not enough data for mip level {mipLevel}");
            for (int i = 0; i < level.Length; i++) level[i] = new Color32(bytes[4 * i], bytes[4 * i + 1], bytes[4 * i + 2], bytes[4 * i + 3]);
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (updateMipmaps)
                for (int m = 1; m < mips.Length; m++)
                {
                    int pw = Math.Max(1, w >> (m - 1)), ph = Math.Max(1, h >> (m - 1)), cw = Math.Max(1, w >> m), ch = Math.Max(1, h >> m);
                    for (int y = 0; y < ch; y++)
                        for (int x = 0; x < cw; x++)
                        {
                            int r = 0, g = 0, b = 0, a = 0, n = 0;
                            for (int dy = 0; dy < 2; dy++)
                                for (int dx = 0; dx < 2; dx++)
                                {
                                    int sx = Math.Min(2 * x + dx, pw - 1), sy = Math.Min(2 * y + dy, ph - 1);
                                    var c = mips[m - 1][sy * pw + sx]; r += c.r; g += c.g; b += c.b; a += c.a; n++;
                                }
                            mips[m][y * cw + x] = new Color32((byte)(r / n), (byte)(g / n), (byte)(b / n), (byte)(a / n));
                        }
                }
            if (makeNoLongerReadable) isReadable = false;
        }

        // ImageConversion.LoadImage: resizes to the image and takes its pixels.
        internal bool Load(byte[] data, bool markNonReadable)
        {
            if (!Png.TryDecode(data, out int pw, out int ph, out var pixels)) return false;
            Allocate(pw, ph);
            if (pixels != null) mips[0] = pixels;
            isReadable = true;
            Apply(true, markNonReadable);
            return true;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) => tex.Load(data, markNonReadable);
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }
}
