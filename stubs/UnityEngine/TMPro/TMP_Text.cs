// Stand-in for TextMeshPro's TMP_Text and TextMeshProUGUI: a UI label. Its text is laid out with a
// plain fixed-advance measure (every character advances half an em; no renderer): rich-text tags
// are stripped (<size=...> scales what follows, <br> breaks the line, <noparse> keeps tags
// literal, <uppercase>/<lowercase> change case, unknown tags stay as text), lines wrap at spaces
// within the rect less its margins, auto-sizing picks the largest size between the minimum and the
// maximum that fits, and the Ellipsis overflow mode cuts the text with "…". A character the font
// lacks comes from the font's fallbacks, then TMP_Settings' global fallbacks, then the default
// font; each extra font draws through a TMP_SubMeshUI child. The layout fills textInfo and
// textBounds when the mesh is rebuilt (the canvas rebuild of the frame loop, or ForceMeshUpdate);
// GetPreferredValues measures any string without touching them.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        const char Ellipsis = '\u2026';

        string m_text = "";
        bool m_isRichText = true;
        float m_fontSize = 36f;
        float m_fontSizeBase = 36f;
        float m_fontSizeMin = 18f;
        float m_fontSizeMax = 72f;
        bool m_enableAutoSizing;
        TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        Vector4 m_margin;
        TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        bool m_enableWordWrapping = true;
        TMP_FontAsset m_fontAsset;
        Material m_sharedMaterial;
        FontStyles m_fontStyle = FontStyles.Normal;

        [NonSerialized] TMP_TextInfo m_textInfo;
        [NonSerialized] Bounds m_bounds;
        [NonSerialized] bool havePropertiesChanged = true;
        [NonSerialized] Rect laidOutIn;

        public string text
        {
            get => m_text;
            set { value ??= ""; if (m_text == value) return; m_text = value; SetVerticesDirty(); }
        }

        public bool richText { get => m_isRichText; set { if (m_isRichText == value) return; m_isRichText = value; SetVerticesDirty(); } }

        // With auto-sizing on, this reads the size the last layout chose.
        public float fontSize
        {
            get => m_fontSize;
            // Sets the base size even while auto-sizing is on. TMP updates the base only when
            // auto-sizing is off. So here, turning auto-sizing off later returns to this value,
            // and size tags measure against it.
            set { if (m_fontSize == value && m_fontSizeBase == value) return; m_fontSize = m_fontSizeBase = value; SetVerticesDirty(); }
        }

        public float fontSizeMin { get => m_fontSizeMin; set { if (m_fontSizeMin == value) return; m_fontSizeMin = value; SetVerticesDirty(); } }
        public float fontSizeMax { get => m_fontSizeMax; set { if (m_fontSizeMax == value) return; m_fontSizeMax = value; SetVerticesDirty(); } }

        public bool enableAutoSizing
        {
            get => m_enableAutoSizing;
            set { if (m_enableAutoSizing == value) return; m_enableAutoSizing = value; if (!value) m_fontSize = m_fontSizeBase; SetVerticesDirty(); }
        }

        public TextAlignmentOptions alignment { get => m_textAlignment; set { if (m_textAlignment == value) return; m_textAlignment = value; SetVerticesDirty(); } }

        // x left, y top, z right, w bottom.
        public Vector4 margin { get => m_margin; set { if (m_margin == value) return; m_margin = value; SetVerticesDirty(); } }

        public TextOverflowModes overflowMode { get => m_overflowMode; set { if (m_overflowMode == value) return; m_overflowMode = value; SetVerticesDirty(); } }

        public bool enableWordWrapping
        {
            get => m_enableWordWrapping;
            set { if (m_enableWordWrapping == value) return; m_enableWordWrapping = value; SetVerticesDirty(); }
        }

        public TMP_FontAsset font
        {
            get => m_fontAsset != null ? m_fontAsset : m_fontAsset = TMP_Settings.defaultFontAsset;
            set
            {
                if (m_fontAsset == value) return;
                m_fontAsset = value;
                m_sharedMaterial = value != null ? value.material : null;
                SetVerticesDirty();
            }
        }

        public Material fontSharedMaterial
        {
            get => m_sharedMaterial != null ? m_sharedMaterial : font != null ? font.material : null;
            set { m_sharedMaterial = value; SetMaterialDirty(); }
        }

        /// <summary>
        /// Stored and marks the layout dirty, but no style changes the layout or the mesh: bold,
        /// italic, underline and upper case all look like Normal, unlike TMP.
        /// </summary>
        public FontStyles fontStyle { get => m_fontStyle; set { if (m_fontStyle == value) return; m_fontStyle = value; SetVerticesDirty(); } }

        public TMP_TextInfo textInfo => m_textInfo ??= new TMP_TextInfo();

        // The box around the visible characters of the last layout, in the rect's local space.
        public Bounds textBounds => m_bounds;

        public float preferredWidth => GetPreferredValues(m_text).x;

        public override void SetVerticesDirty()
        {
            havePropertiesChanged = true;
            base.SetVerticesDirty();
        }

        // Lays the text out now (an inactive label only when ignoreActiveState is set).
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            // forceTextReparsing is ignored; every layout here parses the text again anyway.
            if (!ignoreActiveState && !isActiveAndEnabled) return;
            GenerateTextMesh();
            base.SetVerticesDirty();
        }

        // A label whose rect changed size or place is laid out again (Unity tells it through
        // OnRectTransformDimensionsChange; here it looks once a frame).
        void LateUpdate()
        {
            if (!havePropertiesChanged && rectTransform != null && rectTransform.rect != laidOutIn) SetVerticesDirty();
        }

        // Width and height the text would take (margins included) with no width limit.
        public Vector2 GetPreferredValues(string text) => Preferred(text, float.PositiveInfinity);

        // Width and height the text would take when it wraps within width (margins included).
        public Vector2 GetPreferredValues(string text, float width, float height) => Preferred(text, width - m_margin.x - m_margin.z);

        Vector2 Preferred(string value, float maxWidth)
        {
            float size = m_enableAutoSizing ? m_fontSizeMax : m_fontSizeBase;
            var elems = Parse(value ?? "");
            var lines = Wrap(elems, size, m_enableWordWrapping ? maxWidth : float.PositiveInfinity);
            float width = 0f;
            foreach (var line in lines) width = Mathf.Max(width, line.Width(elems, size));
            return new Vector2(width + m_margin.x + m_margin.z, BlockHeight(lines) + m_margin.y + m_margin.w);
        }

        // ---- the mesh ----

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            if (havePropertiesChanged) GenerateTextMesh();
            vh.Clear();
            var info = textInfo;
            Color32 tint = color;
            for (int i = 0; i < info.characterCount; i++)
            {
                var ch = info.characterInfo[i];
                if (!ch.isVisible || ch.materialReferenceIndex != 0) continue;
                int at = vh.currentVertCount;
                vh.AddVert(ch.vertex_BL.position, tint, ch.vertex_BL.uv);
                vh.AddVert(ch.vertex_TL.position, tint, ch.vertex_TL.uv);
                vh.AddVert(new Vector3(ch.vertex_BR.position.x, ch.vertex_TL.position.y), tint, new Vector4(ch.vertex_BR.uv.x, ch.vertex_TL.uv.y, 0f, 0f));
                vh.AddVert(ch.vertex_BR.position, tint, ch.vertex_BR.uv);
                vh.AddTriangle(at, at + 1, at + 2);
                vh.AddTriangle(at + 2, at + 3, at);
            }
        }

        void GenerateTextMesh()
        {
            havePropertiesChanged = false;
            var elems = Parse(m_text);
            Rect r = rectTransform != null ? rectTransform.rect : default;
            laidOutIn = r;
            float left = r.xMin + m_margin.x, right = r.xMax - m_margin.z;
            float top = r.yMax - m_margin.y, bottom = r.yMin + m_margin.w;
            float areaWidth = Mathf.Max(0f, right - left), areaHeight = Mathf.Max(0f, top - bottom);

            float size = m_enableAutoSizing ? AutoSize(elems, areaWidth, areaHeight) : m_fontSizeBase;
            m_fontSize = size;
            var lines = Wrap(elems, size, m_enableWordWrapping ? areaWidth : float.PositiveInfinity);
            // Only Ellipsis changes the layout. Truncate, Masking, Page and the other overflow
            // modes all lay out like Overflow here, so nothing is hidden or paged as TMP would do.
            if (m_overflowMode == TextOverflowModes.Ellipsis) Ellipsize(elems, lines, size, areaWidth, areaHeight);
            Place(elems, lines, size, left, right, top, bottom);
        }

        float AutoSize(List<Elem> elems, float areaWidth, float areaHeight)
        {
            float wrapWidth = m_enableWordWrapping ? areaWidth : float.PositiveInfinity;
            bool Fits(float size)
            {
                var lines = Wrap(elems, size, wrapWidth);
                foreach (var line in lines)
                    if (line.Width(elems, size) > areaWidth + 0.01f) return false;
                return BlockHeight(lines) <= areaHeight + 0.01f;
            }
            float lo = Mathf.Min(m_fontSizeMin, m_fontSizeMax), hi = m_fontSizeMax;
            if (Fits(hi)) return hi;
            for (int i = 0; i < 12; i++)
            {
                float mid = (lo + hi) / 2f;
                if (Fits(mid)) lo = mid; else hi = mid;
            }
            return Mathf.Floor(lo * 100f) / 100f;
        }

        // ---- parsing: rich text to a run of elements ----

        struct Elem
        {
            public uint unicode;
            public char character;
            public float sizeMul;
            public bool lineBreak;
            public bool breakable;
            public bool visible;
            public bool zeroWidth;
            public TMP_FontAsset font;
            public TMP_Character glyph;
        }

        static readonly HashSet<string> KnownTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "b", "i", "u", "s", "color", "size", "alpha", "mark", "sup", "sub", "font", "material", "sprite", "link",
            "align", "indent", "line-height", "line-indent", "lowercase", "uppercase", "allcaps", "smallcaps", "margin",
            "margin-left", "margin-right", "mspace", "nobr", "noparse", "page", "pos", "rotate", "space", "style",
            "voffset", "width", "cspace", "br", "gradient", "font-weight", "strikethrough", "underline",
        };

        List<Elem> Parse(string value)
        {
            var elems = new List<Elem>(value.Length);
            var sizes = new Stack<float>();
            float sizeMul = 1f;
            int caseMode = 0; // 1 upper, -1 lower
            bool noparse = false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (m_isRichText && c == '<')
                {
                    int close = value.IndexOf('>', i + 1);
                    if (close > i + 1)
                    {
                        string tag = value.Substring(i + 1, close - i - 1);
                        bool end = tag.StartsWith("/");
                        string body = end ? tag.Substring(1) : tag;
                        int cut = body.IndexOfAny(new[] { '=', ' ' });
                        string tagName = (cut >= 0 ? body.Substring(0, cut) : body).Trim();
                        string arg = cut >= 0 && body[cut] == '=' ? body.Substring(cut + 1).Trim().Trim('"') : "";
                        if (noparse)
                        {
                            if (end && tagName.Equals("noparse", StringComparison.OrdinalIgnoreCase)) { noparse = false; i = close; continue; }
                        }
                        else if (tagName.StartsWith("#") || KnownTags.Contains(tagName))
                        {
                            // Only noparse, br, the case tags and size have an effect. Every other
                            // known tag is dropped without a trace, so colour, bold, positions and
                            // inline sprites leave nothing in the layout or the mesh, unlike TMP,
                            // where a sprite tag adds a character.
                            switch (tagName.ToLowerInvariant())
                            {
                                case "noparse": if (!end) noparse = true; break;
                                case "br": if (!end) elems.Add(Resolve('\n', sizeMul)); break;
                                case "uppercase": case "allcaps": caseMode = end ? 0 : 1; break;
                                case "lowercase": caseMode = end ? 0 : -1; break;
                                case "size":
                                    if (end) sizeMul = sizes.Count > 0 ? sizes.Pop() : 1f;
                                    else { sizes.Push(sizeMul); sizeMul = SizeTag(arg, sizeMul); }
                                    break;
                            }
                            i = close;
                            continue;
                        }
                    }
                }
                uint unicode = c;
                if (char.IsHighSurrogate(c) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
                {
                    unicode = (uint)char.ConvertToUtf32(c, value[i + 1]);
                    i++;
                }
                else if (caseMode != 0) unicode = caseMode > 0 ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c);
                elems.Add(Resolve(unicode, sizeMul));
            }
            return elems;
        }

        // A size tag's value relative to the label's size: 75% or 0.75em, +4 / -4 points, or 20 points.
        float SizeTag(string arg, float current)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var any = System.Globalization.NumberStyles.Float;
            float baseSize = Mathf.Max(0.01f, m_fontSizeBase);
            if (arg.EndsWith("%") && float.TryParse(arg.TrimEnd('%'), any, inv, out float pct)) return pct / 100f;
            if (arg.EndsWith("em") && float.TryParse(arg.Substring(0, arg.Length - 2), any, inv, out float em)) return em;
            string number = arg.EndsWith("px") ? arg.Substring(0, arg.Length - 2) : arg;
            if (!float.TryParse(number, any, inv, out float points)) return current;
            if (number.StartsWith("+") || number.StartsWith("-")) return (baseSize + points) / baseSize;
            return points / baseSize;
        }

        Elem Resolve(uint unicode, float sizeMul)
        {
            var e = new Elem { unicode = unicode, character = unicode <= 0xFFFF ? (char)unicode : char.ConvertFromUtf32((int)unicode)[0], sizeMul = sizeMul };
            if (unicode == '\n' || unicode == '\r' || unicode == 0x2028 || unicode == 0x2029)
            {
                e.lineBreak = unicode != '\r';
                e.zeroWidth = true;
                e.font = font;
                return e;
            }
            if (unicode == 0x200B || unicode == 0x200C || unicode == 0x200D || unicode == 0xFEFF || unicode == 0xAD)
            {
                e.zeroWidth = true;
                e.breakable = unicode == 0x200B;
                e.font = font;
                return e;
            }
            bool white = unicode <= 0xFFFF && char.IsWhiteSpace((char)unicode);
            if (white)
            {
                // Spaces take no glyph: they only advance, and a line may break after them.
                e.breakable = unicode != 0xA0 && unicode != 0x202F;
                e.font = font;
                return e;
            }
            e.font = FontFor(unicode);
            if (e.font == null)
            {
                if (!TMP_Settings.warningsDisabled && warned.Add((font, unicode)))
                    Debug.LogWarning($"The character with Unicode value \\u{unicode:X4} was not found in the [{font?.name}] font asset or any potential fallbacks. It was replaced by Unicode character \\u25A1 in text object [{name}].");
                e.unicode = 0x25A1;
                e.character = '\u25A1';
                e.font = FontFor(0x25A1) ?? font;
            }
            e.glyph = e.font?.Get(e.unicode, false);
            e.visible = e.glyph != null;
            return e;
        }

        // Characters already reported missing (once per font and character, not at every layout).
        static readonly HashSet<(TMP_FontAsset, uint)> warned = new HashSet<(TMP_FontAsset, uint)>();

        // The label's font, its fallbacks, the global fallbacks, then the default font.
        TMP_FontAsset FontFor(uint unicode)
        {
            var primary = font;
            var found = primary != null ? primary.Find(unicode, true, true, null) : null;
            if (found != null) return found;
            foreach (var fallback in TMP_Settings.fallbackFontAssets)
            {
                if (fallback == null) continue;
                found = fallback.Find(unicode, true, true, null);
                if (found != null) return found;
            }
            var fallbackDefault = TMP_Settings.defaultFontAsset;
            return fallbackDefault != primary ? fallbackDefault.Find(unicode, true, false, null) : null;
        }

        // ---- lines ----

        sealed class Line
        {
            public readonly List<int> items = new List<int>();
            public float ascender, descender, lineHeight, cap;

            public float Width(List<Elem> elems, float size)
            {
                int last = items.Count - 1;
                while (last >= 0 && !elems[items[last]].visible) last--;
                float width = 0f;
                for (int i = 0; i <= last; i++) width += Advance(elems[items[i]], size);
                return width;
            }

            public void Measure(List<Elem> elems, float size, float fallbackMul, TMP_FontAsset fallbackFont)
            {
                ascender = descender = lineHeight = cap = 0f;
                if (items.Count == 0) { Take(fallbackFont, size * fallbackMul, false); return; }
                foreach (int i in items) Take(elems[i].font, size * elems[i].sizeMul, elems[i].visible);
            }

            void Take(TMP_FontAsset f, float pointSize, bool visible)
            {
                if (f == null) return;
                var face = f.faceInfo;
                float s = face.pointSize > 0f ? pointSize / face.pointSize : 0f;
                ascender = Mathf.Max(ascender, face.ascentLine * s);
                descender = Mathf.Min(descender, face.descentLine * s);
                lineHeight = Mathf.Max(lineHeight, face.lineHeight * s);
                if (visible) cap = Mathf.Max(cap, face.capLine * s);
            }
        }

        static float Advance(Elem e, float size) => e.zeroWidth ? 0f : TMP_FontAsset.AdvanceEm * size * e.sizeMul;

        List<Line> Wrap(List<Elem> elems, float size, float maxWidth)
        {
            var lines = new List<Line>();
            if (elems.Count == 0) return lines;
            var line = new Line();
            float width = 0f;
            int breakAt = -1; // index in line.items of the last space a line may break after
            for (int i = 0; i < elems.Count; i++)
            {
                var e = elems[i];
                if (e.lineBreak)
                {
                    line.items.Add(i);
                    lines.Add(line);
                    line = new Line();
                    width = 0f;
                    breakAt = -1;
                    continue;
                }
                float advance = Advance(e, size);
                if (!e.breakable && line.items.Count > 0 && width + advance > maxWidth + 0.01f)
                {
                    var next = new Line();
                    if (breakAt >= 0)
                    {
                        next.items.AddRange(line.items.GetRange(breakAt + 1, line.items.Count - breakAt - 1));
                        line.items.RemoveRange(breakAt + 1, line.items.Count - breakAt - 1);
                    }
                    if (line.items.Count > 0) { lines.Add(line); line = next; }
                    width = 0f;
                    foreach (int k in line.items) width += Advance(elems[k], size);
                    breakAt = -1;
                }
                line.items.Add(i);
                width += advance;
                if (e.breakable) breakAt = line.items.Count - 1;
            }
            if (line.items.Count > 0 || elems[elems.Count - 1].lineBreak) lines.Add(line);
            float mul = elems[elems.Count - 1].sizeMul;
            foreach (var l in lines) l.Measure(elems, size, mul, font);
            return lines;
        }

        // Baselines from the first line's at 0 down.
        static float[] Baselines(List<Line> lines)
        {
            var baselines = new float[lines.Count];
            for (int n = 1; n < lines.Count; n++)
                baselines[n] = baselines[n - 1] - Mathf.Max(lines[n].lineHeight, lines[n].ascender - lines[n - 1].descender);
            return baselines;
        }

        static float BlockHeight(List<Line> lines)
        {
            if (lines.Count == 0) return 0f;
            var baselines = Baselines(lines);
            return lines[0].ascender - baselines[lines.Count - 1] - lines[lines.Count - 1].descender;
        }

        // Cuts the text where it first leaves the area (below it, or past its right edge when a line
        // is too wide) and ends what is kept with an ellipsis.
        void Ellipsize(List<Elem> elems, List<Line> lines, float size, float areaWidth, float areaHeight)
        {
            int keep = lines.Count;
            for (int n = 1; n < lines.Count; n++)
                if (BlockHeight(lines.GetRange(0, n + 1)) > areaHeight + 0.01f) { keep = n; break; }
            int cutLine = keep < lines.Count ? keep - 1 : -1;
            for (int n = 0; n < keep; n++)
                if (lines[n].Width(elems, size) > areaWidth + 0.01f) { cutLine = n; break; }
            if (cutLine < 0) return;
            lines.RemoveRange(cutLine + 1, lines.Count - cutLine - 1);

            var line = lines[cutLine];
            float mul = line.items.Count > 0 ? elems[line.items[line.items.Count - 1]].sizeMul : 1f;
            var dots = Resolve(Ellipsis, mul);
            float dotsWidth = Advance(dots, size);
            while (line.items.Count > 0)
            {
                var last = elems[line.items[line.items.Count - 1]];
                if (last.visible && line.Width(elems, size) + dotsWidth <= areaWidth + 0.01f) break;
                line.items.RemoveAt(line.items.Count - 1);
            }
            elems.Add(dots);
            line.items.Add(elems.Count - 1);
            line.Measure(elems, size, mul, font);
        }

        // ---- placing: textInfo, textBounds, sub-meshes ----

        void Place(List<Elem> elems, List<Line> lines, float size, float left, float right, float top, float bottom)
        {
            var info = textInfo;
            var baselines = Baselines(lines);
            int v = (int)m_textAlignment & 0xFF00, h = (int)m_textAlignment & 0xFF;
            float mid = (top + bottom) / 2f, first = top;
            if (lines.Count > 0)
            {
                var l0 = lines[0];
                var ln = lines[lines.Count - 1];
                float lastBase = baselines[lines.Count - 1];
                switch (v)
                {
                    case 512: first = mid + BlockHeight(lines) / 2f - l0.ascender; break;           // middle
                    case 1024: first = bottom - ln.descender - lastBase; break;                    // bottom
                    case 2048: first = mid; break;                                                 // baseline
                    case 4096:                                                                      // midline: centre the ink
                        float ink = (l0.cap > 0f ? l0.cap : l0.ascender) - lastBase;
                        first = mid + ink / 2f - (l0.cap > 0f ? l0.cap : l0.ascender);
                        break;
                    case 8192: first = mid - l0.cap; break;                                        // capline
                    default: first = top - l0.ascender; break;                                     // top
                }
            }

            int count = 0;
            foreach (var line in lines) count += line.items.Count;
            if (info.characterInfo.Length < count) info.characterInfo = new TMP_CharacterInfo[Math.Max(count, info.characterInfo.Length * 2)];
            if (info.lineInfo.Length < lines.Count) info.lineInfo = new TMP_LineInfo[Math.Max(lines.Count, info.lineInfo.Length * 2)];

            var primary = font;
            var materials = new List<TMP_FontAsset> { primary };
            var quads = new List<List<Vector3>> { new List<Vector3>() };
            bool any = false;
            Vector3 min = Vector3.zero, max = Vector3.zero;
            int c = 0;
            for (int n = 0; n < lines.Count; n++)
            {
                var line = lines[n];
                float baseline = first + baselines[n];
                float width = line.Width(elems, size);
                // Justified and flush lines are placed like left-aligned ones, with no extra
                // spacing as TMP would add. Geometry centring uses the advance width, the same as
                // plain centring.
                float x = (h & 2) != 0 || (h & 32) != 0 ? (left + right) / 2f - width / 2f : (h & 4) != 0 ? right - width : left;
                // Only these four fields are filled. Character ranges, widths and the other line
                // fields that TMP sets stay at their defaults.
                info.lineInfo[n] = new TMP_LineInfo
                {
                    baseline = baseline,
                    ascender = baseline + line.ascender,
                    descender = baseline + line.descender,
                    lineHeight = line.lineHeight,
                };
                foreach (int k in line.items)
                {
                    var e = elems[k];
                    float advance = Advance(e, size);
                    int material = e.font == null || e.font == primary ? 0 : materials.IndexOf(e.font);
                    if (material < 0) { materials.Add(e.font); quads.Add(new List<Vector3>()); material = materials.Count - 1; }
                    var ci = new TMP_CharacterInfo
                    {
                        character = e.character,
                        elementType = TMP_TextElementType.Character,
                        textElement = e.glyph,
                        fontAsset = e.font,
                        materialReferenceIndex = material,
                        isVisible = e.visible,
                        lineNumber = n,
                        scale = e.font != null && e.font.faceInfo.pointSize > 0f ? size * e.sizeMul / e.font.faceInfo.pointSize : 1f,
                    };
                    // Each visible quad covers the middle 80% of the fixed advance, from the
                    // baseline up to the font's cap line. TMP takes the quad from the glyph's own
                    // metrics.
                    float x0 = e.visible ? x + advance * 0.1f : x, x1 = e.visible ? x + advance * 0.9f : x + advance;
                    float y1 = e.visible ? baseline + e.font.faceInfo.capLine * ci.scale : baseline;
                    ci.topRight = new Vector3(x1, y1);
                    ci.vertex_BL.position = new Vector3(x0, baseline);
                    ci.vertex_TL.position = new Vector3(x0, y1);
                    // vertex_TR is never set here, so its position stays zero, and topRight holds
                    // that corner. bottomLeft, origin, xAdvance and the other fields TMP fills
                    // also stay at their defaults.
                    ci.vertex_BR.position = new Vector3(x1, baseline);
                    if (e.visible)
                    {
                        var glyph = e.glyph.glyph;
                        var atlases = e.font.atlasTextures;
                        var atlas = glyph.atlasIndex < atlases.Length ? atlases[glyph.atlasIndex] : null;
                        float aw = atlas != null ? atlas.width : 1f, ah = atlas != null ? atlas.height : 1f;
                        var g = glyph.glyphRect;
                        ci.vertex_BL.uv = new Vector4(g.x / aw, g.y / ah, 0f, 0f);
                        ci.vertex_TL.uv = new Vector4(g.x / aw, (g.y + g.height) / ah, 0f, 0f);
                        ci.vertex_BR.uv = new Vector4((g.x + g.width) / aw, g.y / ah, 0f, 0f);
                        quads[material].AddRange(new[] { ci.vertex_BL.position, ci.vertex_TL.position, new Vector3(x1, y1), ci.vertex_BR.position });
                        if (!any) { min = ci.vertex_BL.position; max = ci.topRight; any = true; }
                        min = new Vector3(Mathf.Min(min.x, x0), Mathf.Min(min.y, baseline));
                        max = new Vector3(Mathf.Max(max.x, x1), Mathf.Max(max.y, y1));
                    }
                    info.characterInfo[c++] = ci;
                    x += advance;
                }
            }
            info.characterCount = c;
            info.lineCount = lines.Count;
            info.materialCount = materials.Count;
            if (info.meshInfo.Length < materials.Count) info.meshInfo = new TMP_MeshInfo[materials.Count];
            // Each mesh entry carries only its material and vertex count; the vertex, uv and
            // colour arrays that TMP fills are not set here.
            for (int m = 0; m < materials.Count; m++)
                info.meshInfo[m] = new TMP_MeshInfo
                {
                    material = m == 0 ? fontSharedMaterial : materials[m].material,
                    vertexCount = quads[m].Count,
                };
            var bounds = new Bounds();
            if (any) bounds.SetMinMax(min, max);
            m_bounds = bounds;
            UpdateSubMeshes(materials, quads);
        }

        void UpdateSubMeshes(List<TMP_FontAsset> materials, List<List<Vector3>> quads)
        {
            var subs = new List<TMP_SubMeshUI>();
            foreach (Transform child in transform)
            {
                var sub = child.GetComponent<TMP_SubMeshUI>();
                if (sub != null) subs.Add(sub);
            }
            for (int m = 1; m < materials.Count; m++)
            {
                var material = materials[m].material;
                var sub = subs.Find(s => s.sharedMaterial == material);
                if (sub == null)
                {
                    var go = new GameObject("TMP SubMeshUI [" + (material != null ? material.name : materials[m].name) + "]", typeof(RectTransform));
                    go.layer = gameObject.layer;
                    var rt = (RectTransform)go.transform;
                    rt.SetParent(transform, false);
                    rt.anchorMin = Vector2.zero;
                    rt.anchorMax = Vector2.one;
                    rt.pivot = rectTransform.pivot;
                    rt.offsetMin = rt.offsetMax = Vector2.zero;
                    sub = go.AddComponent<TMP_SubMeshUI>();
                    sub.raycastTarget = false;
                    sub.sharedMaterial = material;
                    subs.Add(sub);
                }
                sub.SetQuads(quads[m]);
            }
            foreach (var sub in subs)
                if (!materials.Exists(f => f != null && f.material == sub.sharedMaterial) || sub.sharedMaterial == materials[0]?.material)
                    sub.SetQuads(null);
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
