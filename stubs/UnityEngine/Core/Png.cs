// Part of the UnityEngine stand-in: the PNG reading behind ImageConversion.LoadImage. Reads the size
// from the header and decodes non-interlaced images (grey, RGB, palette, grey+alpha, RGBA; 8 or 16
// bits, palettes of 1-8 bits). An interlaced PNG gets its size and blank pixels.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    internal static class Png
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        static int BE(byte[] d, int i) => (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3];

        // Pixels come back bottom row first, as Unity keeps them; null when only the size is known.
        internal static bool TryDecode(byte[] data, out int width, out int height, out Color32[] pixels)
        {
            width = height = 0; pixels = null;
            if (data == null || data.Length < 33 || !data.AsSpan(0, 8).SequenceEqual(Signature)) return false;
            int depth = 0, type = 0, interlace = 0;
            byte[] palette = null, trns = null;
            var idat = new MemoryStream();
            for (int p = 8; p + 8 <= data.Length;)
            {
                int len = BE(data, p);
                string kind = System.Text.Encoding.ASCII.GetString(data, p + 4, 4);
                if (len < 0 || p + 12 + len > data.Length) return width > 0;
                int at = p + 8;
                if (kind == "IHDR") { width = BE(data, at); height = BE(data, at + 4); depth = data[at + 8]; type = data[at + 9]; interlace = data[at + 12]; }
                else if (kind == "PLTE") palette = data.AsSpan(at, len).ToArray();
                else if (kind == "tRNS") trns = data.AsSpan(at, len).ToArray();
                else if (kind == "IDAT") idat.Write(data, at, len);
                else if (kind == "IEND") break;
                p += 12 + len;
            }
            if (width <= 0 || height <= 0) return false;
            if (interlace != 0) return true;
            try { pixels = Decode(idat.ToArray(), width, height, depth, type, palette, trns); }
            catch (Exception) { pixels = null; }
            return true;
        }

        static Color32[] Decode(byte[] z, int w, int h, int depth, int type, byte[] plte, byte[] trns)
        {
            int channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => throw new InvalidDataException() };
            int bitsPerPixel = channels * depth;
            int stride = (w * bitsPerPixel + 7) / 8, bpp = Math.Max(1, bitsPerPixel / 8);
            byte[] raw;
            using (var zs = new ZLibStream(new MemoryStream(z), CompressionMode.Decompress))
            using (var ms = new MemoryStream()) { zs.CopyTo(ms); raw = ms.ToArray(); }

            var cur = new byte[stride]; var prev = new byte[stride];
            var result = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                int rowAt = y * (stride + 1);
                byte filter = raw[rowAt];
                for (int i = 0; i < stride; i++)
                {
                    int x = raw[rowAt + 1 + i], a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    cur[i] = (byte)(filter switch { 1 => x + a, 2 => x + b, 3 => x + (a + b) / 2, 4 => x + Paeth(a, b, c), _ => x });
                }
                int outRow = (h - 1 - y) * w;
                for (int px = 0; px < w; px++) result[outRow + px] = Pixel(cur, px, depth, type, plte, trns);
                (cur, prev) = (prev, cur);
            }
            return result;
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        // Sample n of the row (the high byte for 16 bits).
        static byte S(byte[] row, int n, int depth)
        {
            if (depth == 8) return row[n];
            if (depth == 16) return row[2 * n];
            int perByte = 8 / depth, shift = 8 - depth * (n % perByte + 1);
            int v = (row[n / perByte] >> shift) & ((1 << depth) - 1);
            return (byte)(v * 255 / ((1 << depth) - 1));
        }

        static Color32 Pixel(byte[] row, int x, int depth, int type, byte[] plte, byte[] trns)
        {
            switch (type)
            {
                case 0: { byte g = S(row, x, depth); return new Color32(g, g, g, 255); }
                case 2: return new Color32(S(row, 3 * x, depth), S(row, 3 * x + 1, depth), S(row, 3 * x + 2, depth), 255);
                case 3:
                {
                    int perByte = 8 / depth, shift = 8 - depth * (x % perByte + 1);
                    int i = depth == 8 ? row[x] : (row[x / perByte] >> shift) & ((1 << depth) - 1);
                    byte alpha = trns != null && i < trns.Length ? trns[i] : (byte)255;
                    return plte != null && 3 * i + 2 < plte.Length ? new Color32(plte[3 * i], plte[3 * i + 1], plte[3 * i + 2], alpha) : new Color32(0, 0, 0, alpha);
                }
                case 4: { byte g = S(row, 2 * x, depth); return new Color32(g, g, g, S(row, 2 * x + 1, depth)); }
                default: return new Color32(S(row, 4 * x, depth), S(row, 4 * x + 1, depth), S(row, 4 * x + 2, depth), S(row, 4 * x + 3, depth));
            }
        }
    }
}
