// Stand-in for UnityEngine.TextCore.Glyph and GlyphRect: a glyph's place in its font asset's
// atlas textures (which atlas, and the pixel rectangle it occupies there).
namespace UnityEngine.TextCore
{
    public struct GlyphRect
    {
        public int x { get; }
        public int y { get; }
        public int width { get; }
        public int height { get; }

        public GlyphRect(int x, int y, int width, int height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }
    }

    public class Glyph
    {
        public GlyphRect glyphRect { get; set; }
        public int atlasIndex { get; set; }
    }
}
