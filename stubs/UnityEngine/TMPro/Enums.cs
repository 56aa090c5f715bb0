// Stand-in for TextMeshPro's enums: text alignment (horizontal part in the low byte, vertical part
// in bits 8-15, as TextMeshPro packs them), overflow modes, font styles, the kind of a laid-out
// text element and how a font asset gets its glyphs.
using System;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Left = 513,
        Center = 514,
        BottomLeft = 1025,
        MidlineLeft = 4097,
        Midline = 4098,
        MidlineRight = 4100,
    }

    public enum VerticalAlignmentOptions
    {
        Middle = 512,
        Geometry = 4096,
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1,
    }

    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
    }

    public enum TMP_TextElementType
    {
        Character,
    }

    public enum AtlasPopulationMode
    {
        Static = 0,
        Dynamic = 1,
    }
}
