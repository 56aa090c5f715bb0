// Stand-in for TextMeshPro's TMP_Asset, TMP_FontAsset, TMP_TextElement and TMP_Character.
// A font asset maps characters to glyphs; every glyph has the same advance (a plain fixed-advance
// face, no renderer) and a solid box in one of the asset's atlas textures. The default asset
// (TMP_Settings.defaultFontAsset) is static and covers Latin up to U+024F plus common punctuation;
// an asset made with CreateFontAsset from a Font is dynamic and takes any printable character the
// font is asked to add (TryAddCharacters, HasCharacter with tryAddCharacter).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;

namespace TMPro
{
    public abstract class TMP_Asset : UnityEngine.Object
    {
        public Material material { get; set; }
    }

    public class TMP_TextElement
    {
        public Glyph glyph { get; set; }
    }

    public class TMP_Character : TMP_TextElement
    {
        public uint unicode { get; set; }
    }

    public class TMP_FontAsset : TMP_Asset
    {
        // Face metrics in em of the sampling point size: every glyph advances AdvanceEm and its ink
        // runs from the baseline to the cap line.
        internal const float AdvanceEm = 0.5f;
        const float PointSize = 90f;
        const int AtlasSize = 256, CellWidth = 8, CellHeight = 12;

        FaceInfo m_FaceInfo;
        List<TMP_FontAsset> m_FallbackFontAssetTable = new List<TMP_FontAsset>();
        AtlasPopulationMode m_AtlasPopulationMode;
        Texture2D[] m_AtlasTextures = new Texture2D[0];
        List<TMP_Character> m_CharacterTable = new List<TMP_Character>();
        [NonSerialized] Dictionary<uint, TMP_Character> lookup;
        Font sourceFont;
        int nextCell;

        public FaceInfo faceInfo { get => m_FaceInfo; set => m_FaceInfo = value; }
        public List<TMP_FontAsset> fallbackFontAssetTable => m_FallbackFontAssetTable;
        public AtlasPopulationMode atlasPopulationMode => m_AtlasPopulationMode;
        public Texture2D[] atlasTextures => m_AtlasTextures;
        public List<TMP_Character> characterTable => m_CharacterTable;

        TMP_FontAsset(string name, AtlasPopulationMode mode, Font source)
        {
            this.name = name;
            m_AtlasPopulationMode = mode;
            sourceFont = source;
            m_FaceInfo = new FaceInfo
            {
                pointSize = PointSize,
                ascentLine = 0.8f * PointSize,
                descentLine = -0.2f * PointSize,
                lineHeight = 1.2f * PointSize,
                capLine = 0.7f * PointSize,
            };
            material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = name + " Material" };
        }

        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            if (font == null) return null;
            return new TMP_FontAsset(font.name + " SDF", AtlasPopulationMode.Dynamic, font);
        }

        // The asset TMP_Settings hands out when a label has no font of its own.
        internal static TMP_FontAsset CreateDefault()
        {
            var asset = new TMP_FontAsset("LiberationSans SDF", AtlasPopulationMode.Static, null);
            asset.AddRange(0x20, 0x7E);
            asset.AddRange(0xA0, 0x24F);
            asset.AddRange(0x2010, 0x2027);
            asset.AddRange(0x25A1, 0x25A1);
            return asset;
        }

        void AddRange(int first, int last)
        {
            for (int cp = first; cp <= last; cp++) Add((uint)cp);
        }

        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) =>
            Find(character, searchFallbacks, tryAddCharacter, null) != null;

        public bool TryAddCharacters(string characters, out string missingCharacters, bool includeFontFeatures = false)
        {
            var missing = new System.Text.StringBuilder();
            if (characters != null)
                foreach (char c in characters)
                    if (Get(c, true) == null) missing.Append(c);
            missingCharacters = missing.ToString();
            return missing.Length == 0;
        }

        // The asset (this one or a fallback, depth first) that has the character, or null.
        internal TMP_FontAsset Find(uint unicode, bool searchFallbacks, bool tryAdd, HashSet<TMP_FontAsset> seen)
        {
            if (Get(unicode, tryAdd) != null) return this;
            if (!searchFallbacks) return null;
            seen ??= new HashSet<TMP_FontAsset>();
            seen.Add(this);
            if (m_FallbackFontAssetTable != null)
                foreach (var fallback in m_FallbackFontAssetTable)
                {
                    if (fallback == null || seen.Contains(fallback)) continue;
                    var found = fallback.Find(unicode, true, tryAdd, seen);
                    if (found != null) return found;
                }
            return null;
        }

        internal TMP_Character Get(uint unicode, bool tryAdd)
        {
            if (lookup == null)
            {
                lookup = new Dictionary<uint, TMP_Character>();
                foreach (var ch in m_CharacterTable) lookup[ch.unicode] = ch;
            }
            if (lookup.TryGetValue(unicode, out var found)) return found;
            if (!tryAdd || m_AtlasPopulationMode != AtlasPopulationMode.Dynamic || sourceFont == null || !Printable(unicode)) return null;
            return Add(unicode);
        }

        static bool Printable(uint unicode) =>
            unicode >= 0x20 && unicode <= 0x10FFFF && !(unicode >= 0x7F && unicode < 0xA0) && !(unicode >= 0xD800 && unicode <= 0xDFFF);

        // A new character with its glyph box painted solid into the next free atlas cell.
        TMP_Character Add(uint unicode)
        {
            int perRow = AtlasSize / CellWidth, perAtlas = perRow * (AtlasSize / CellHeight);
            int atlas = nextCell / perAtlas, cell = nextCell % perAtlas;
            var rect = new GlyphRect(0, 0, 0, 0);
            if (!char.IsWhiteSpace((char)unicode))
            {
                nextCell++;
                if (atlas >= m_AtlasTextures.Length)
                {
                    var grown = new Texture2D[atlas + 1];
                    Array.Copy(m_AtlasTextures, grown, m_AtlasTextures.Length);
                    grown[atlas] = new Texture2D(AtlasSize, AtlasSize, TextureFormat.RGBA32, false) { name = name + " Atlas" };
                    m_AtlasTextures = grown;
                    if (atlas == 0 && material != null) material.mainTexture = grown[0];
                }
                rect = new GlyphRect((cell % perRow) * CellWidth + 1, (cell / perRow) * CellHeight + 1, CellWidth - 2, CellHeight - 2);
                var ink = new Color[rect.width * rect.height];
                for (int i = 0; i < ink.Length; i++) ink[i] = Color.white;
                m_AtlasTextures[atlas].SetPixels(rect.x, rect.y, rect.width, rect.height, ink);
            }
            var ch = new TMP_Character { unicode = unicode, glyph = new Glyph { glyphRect = rect, atlasIndex = rect.width > 0 ? atlas : 0 } };
            m_CharacterTable.Add(ch);
            lookup ??= new Dictionary<uint, TMP_Character>();
            lookup[unicode] = ch;
            return ch;
        }
    }
}
