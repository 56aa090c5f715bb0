/*
 * Decorates a popup page's title with snow caps on its letters and a garland of twinkling bulbs
 * beneath it. Bind must be called first; Update then measures once, on the first frame the page's
 * CanvasGroup is visible, sizing this graphic to cover the title and lights, sampling each glyph's
 * top rows from the font atlas into crowns, and adding a WinterSnowCaps child that draws those
 * crowns through DrawSnow. If measuring found lights and their texture loaded, each later Update
 * stamps the clock and dirties the vertices so OnPopulateMesh redraws the wire and bulbs;
 * otherwise the component disables itself after measuring, and the child keeps drawing the caps on
 * its own. An exception sets failed, disables the component and logs through WinterDecor.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using SharePermissions.UI.Kit;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace SharePermissions.UI
{
    // Winter decoration for a popup page's title, in two layers:
    //
    //   WinterSnowCaps (a child graphic)
    //       Caps. One mound of snow on the top outline of each letter of the
    //       title, read from the font atlas.
    //   This graphic
    //       Wire. A green garland under the title with twinkling bulbs hung
    //       along it.
    internal sealed class WinterTitleGraphic : MaskableGraphic
    {
        /// <summary>
        /// Counts visible characters passed to MeasureCrown, not crowns; one letter can add several
        /// crowns, or none.
        /// </summary>
        const int MaxLetters = 32;
        const int MaxBulbs = 61;
        const int ScallopSegments = 8;
        /// <summary>
        /// Snow depth as a share of ink: with ink 20, snow is 2.3.
        /// </summary>
        const float SnowHeight = 0.115f;
        /// <summary>
        /// Upper bound on sampled columns per glyph; glyphs narrower than this sample every pixel
        /// column.
        /// </summary>
        const int CrownColumns = 32;

        /// <summary>
        /// Drops the wire this far below the mark's LightsY.
        /// </summary>
        const float WireDrop = 0.6f;
        const float WireSag = 1.1f;
        const float WireThickness = 0.5f;
        /// <summary>
        /// Target wire length per sag; the wire width divided by this, rounded, gives the scallop
        /// count.
        /// </summary>
        const float ScallopLength = 21f;
        const float Bulb = 1.6f;
        const float GlowSize = 2.3f;
        const float TwinkleSeconds = 2.4f;
        /// <summary>
        /// Share of a bulb's colour kept at zero brightness.
        /// </summary>
        const float DimShare = 0.34f;
        const float GlowAlpha = 0.62f;

        /// <summary>
        /// Read by reflection so AtlasUv accepts the uv field whether it is a Vector2 or a Vector4.
        /// </summary>
        static readonly FieldInfo VertexUv = typeof(TMP_Vertex).GetField("uv");

        static readonly Color32 Wire = new Color32(44, 104, 62, 250);
        static readonly Color32 White = new Color32(255, 255, 255, 255);
        static readonly Color[] BulbColors =
        {
            new Color(1f, 0.30f, 0.26f), new Color(1f, 0.80f, 0.27f),
            new Color(0.36f, 0.86f, 0.42f), new Color(0.33f, 0.66f, 1f),
            new Color(1f, 0.48f, 0.82f),
        };

        /// <summary>
        /// Wire positions are in this graphic's frame, already offset by the measured left and
        /// bottom.
        /// </summary>
        float wireLeft, wireRight, wireY, snow, ink;
        bool hasLights;
        int scallops, bulbs;
        readonly List<Vector2[]> crowns = new List<Vector2[]>();
        KitPopupPage page;
        CanvasGroup pageGroup;
        Texture2D lights;
        /// <summary>
        /// measured is set before Measure runs, so a false result or an exception is never retried.
        /// </summary>
        bool measured, ready, failed;
        float clock;

        /// <summary>
        /// Any other field type yields zero, which later makes du or dv zero and skips that glyph.
        /// </summary>
        static Vector2 AtlasUv(TMP_Vertex vertex)
        {
            object value = VertexUv.GetValue(vertex);
            if (value is Vector2) return (Vector2)value;
            if (value is Vector4)
            {
                var v = (Vector4)value;
                return new Vector2(v.x, v.y);
            }
            return Vector2.zero;
        }

        /// <summary>
        /// Falls back to the white texture until the lights texture has loaded.
        /// </summary>
        public override Texture mainTexture
            => lights != null ? lights : s_WhiteTexture;

        internal void Bind(KitPopupPage owner)
        {
            page = owner;
            pageGroup = owner.GetComponent<CanvasGroup>();
        }

        void Update()
        {
            if (failed) return;
            try
            {
                // The page is gone or was never bound, so the decoration stops for good.
                if (page == null) { enabled = false; return; }
                // Both measuring and redrawing wait while the page is fully transparent.
                if (pageGroup != null && pageGroup.alpha <= 0f) return;
                if (!measured)
                {
                    measured = true;
                    ready = Measure(page);
                    if (ready && hasLights)
                    {
                        lights = WinterTextures.Lights();
                        SetMaterialDirty();
                    }
                    // Without lights there is nothing for this graphic to animate, so it stops
                    // updating; the snow child is unaffected.
                    if (!ready || lights == null) { enabled = false; return; }
                }
                // Unscaled time keeps the twinkle running when the game's time scale is zero.
                clock = Time.unscaledTime;
                SetVerticesDirty();
            }
            catch (Exception ex) { Fail(ex); }
        }

        /// <summary>
        /// Sets this graphic's rect to the title span widened by ink on each side, from the
        /// ascender up by ink plus snow*Bulb plus one, growing it to take in the glows and wire sag
        /// if lights are present. Example without lights: originX 10, endX 110, ink 20 gives left
        /// -10 and right 130. Crowns and wire are then stored relative to (left, bottom).
        /// </summary>
        bool Measure(KitPopupPage owner)
        {
            if (!ModPanel.MeasureTitle(owner, out float originX, out float endX,
                                        out float ascenderY, out _,
                                        out float ink)) return false;
            var header = owner.headerTMP;
            if (header == null) return false;
            var info = header.textInfo;
            if (info == null) return false;

            this.ink = ink;
            snow = this.ink * SnowHeight;

            var mark = owner.GetComponent<WinterTitleMark>();
            hasLights = mark != null && mark.HasLights
                        && mark.LightsRight - mark.LightsLeft > ScallopLength;

            // With this value halfGlow is about 7.6, half of a bulb's glow quad.
            float em = 6.6064515f;
            float halfGlow = em * GlowSize * 0.5f;
            float left = originX - this.ink;
            float right = endX + this.ink;
            float bottom = ascenderY;
            if (hasLights)
            {
                left = Mathf.Min(left, mark.LightsLeft - halfGlow);
                right = Mathf.Max(right, mark.LightsRight + halfGlow);
                // Lowers the bottom by WireDrop, WireSag and about 10.9 more, so the sagging wire
                // and hanging bulbs stay inside the rect.
                bottom = Mathf.Min(bottom,
                    mark.LightsY - WireDrop - WireSag - em * 1.65f);
            }
            float top = ascenderY + this.ink + snow * Bulb + 1f;

            var rect = this.rectTransform;
            rect.sizeDelta = new Vector2(right - left, top - bottom);
            rect.localPosition = new Vector3(left, bottom, 0f);

            var ownerTransform = owner.transform;
            var titleTransform = header.transform;
            int measuredCrowns = 0;
            // Guards against characterCount exceeding the characterInfo array.
            int characters = Mathf.Min(info.characterCount,
                                       info.characterInfo != null ? info.characterInfo.Length : 0);
            for (int i = 0; i < characters && measuredCrowns < MaxLetters; i++)
            {
                var ch = info.characterInfo[i];
                // Only visible glyphs from the font get caps; spaces and sprites are skipped.
                if (!ch.isVisible || ch.elementType != TMP_TextElementType.Character)
                    continue;
                MeasureCrown(ch, titleTransform, ownerTransform, new Vector2(left, bottom));
                measuredCrowns++;
            }

            if (hasLights)
            {
                wireLeft = mark.LightsLeft - left;
                wireRight = mark.LightsRight - left;
                wireY = mark.LightsY - WireDrop - bottom;
                // Example: a 100 wide wire gives round(100/21) = 5 scallops and 11 bulbs; bulbs
                // sit at every tenth of the wire, so even indices land on scallop joins and odd
                // ones at the bottom of each sag.
                scallops = Mathf.Clamp(
                    Mathf.RoundToInt((wireRight - wireLeft) / ScallopLength), 1, 30);
                bulbs = scallops * 2 + 1;
            }

            if (crowns.Count > 0) BuildCaps();
            // Succeeds if there is anything to draw, caps or lights.
            return crowns.Count > 0 || hasLights;
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (failed || !ready || lights == null) return;
            try
            {
                // The wire is drawn first so the bulbs cover it.
                DrawWire(vh);
                DrawBulbs(vh);
            }
            catch (Exception ex) { vh.Clear(); Fail(ex); }
        }

        // Adds the child graphic that draws the snow caps; the child is
        // destroyed again if setting it up fails.
        void BuildCaps()
        {
            // Shared cached texture; null after an earlier build failure, in which case no caps
            // are added.
            var texture = WinterTextures.Caps();
            if (texture == null) return;
            var child = new GameObject("SP Winter Title Snow", typeof(RectTransform));
            try
            {
                child.layer = gameObject.layer;
                var rect = (RectTransform)child.transform;
                // Parented without keeping world position, then stretched over this graphic with
                // zero offsets and a zero pivot.
                rect.SetParent(transform, false);
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.pivot = Vector2.zero;
                rect.offsetMin = rect.offsetMax = Vector2.zero;
                rect.localScale = Vector3.one;
                var graphic = child.AddComponent<WinterSnowCaps>();
                graphic.raycastTarget = false;
                graphic.Bind(this, texture);
            }
            catch
            {
                Destroy(child);
                // Rethrown so Update's handler calls Fail.
                throw;
            }
        }

        /// <summary>
        /// Finds the top outline of one glyph: for each sampled column it takes the highest opaque
        /// pixel in the glyph's top rows, maps that texel back onto the glyph quad, and converts it
        /// into the owner's frame minus origin. Consecutive hits form a run; a column with no ink
        /// ends the run, and runs of at least two points become crowns.
        /// </summary>
        void MeasureCrown(TMP_CharacterInfo ch, Transform title, Transform root,
                          Vector2 origin)
        {
            var glyph = ch.textElement.glyph;
            var rect = glyph.glyphRect;
            if (rect.width <= 0 || rect.height <= 0) return;
            var atlas = ch.fontAsset.atlasTextures[glyph.atlasIndex];

            // Top 12% of the glyph, at least one row: a 50 texel high glyph samples 6 rows.
            int depth = Mathf.Clamp(Mathf.CeilToInt(rect.height * 0.12f),
                                    1, rect.height);
            // Atlas rows grow upward, so the glyph's top rows start here.
            int baseline = rect.y + rect.height - depth;
            var pixels = ReadCrown(atlas, rect.x, baseline, rect.width, depth);

            var bl = ch.vertex_BL;
            var br = ch.vertex_BR;
            var tl = ch.vertex_TL;
            var baseUv = AtlasUv(bl);
            float du = AtlasUv(br).x - baseUv.x;
            float dv = AtlasUv(tl).y - baseUv.y;
            if (du == 0f || dv == 0f) return;

            int columns = Mathf.Min(CrownColumns, rect.width);
            var run = new List<Vector2>(columns);
            for (int k = 0; k < columns; k++)
            {
                // Centre of the k-th of columns equal slices, by integer division: width 40 with
                // 32 columns gives column 0 for k 0 and 39 for k 31.
                int column = (2 * k + 1) * rect.width / (2 * columns);
                // Scans from the top sampled row downward; pixels are row-major, bottom row first.
                int top = depth - 1;
                while (top >= 0 && pixels[top * rect.width + column].a < 0.5f) top--;

                if (top < 0)
                {
                    if (run.Count >= 2) crowns.Add(run.ToArray());
                    run.Clear();
                    continue;
                }

                // Texel centre in normalized atlas uv.
                float fu = (rect.x + column + 0.5f) / atlas.width;
                float fv = (baseline + top + 0.5f) / atlas.height;
                // Fractions across and up the quad, assuming uv varies linearly from BL to BR and
                // from BL to TL.
                float a = (fu - baseUv.x) / du;
                float b = (fv - baseUv.y) / dv;
                Vector3 quadPoint = bl.position + a * (br.position - bl.position)
                                                  + b * (tl.position - bl.position);
                // Title-local quad point to world space, then into the owner's frame.
                Vector3 point = title.TransformPoint(quadPoint);
                run.Add((Vector2)root.InverseTransformPoint(point) - origin);
            }
            if (run.Count >= 2) crowns.Add(run.ToArray());
        }

        /// <summary>
        /// Readable atlases are read directly; otherwise the region is blitted into a temporary
        /// render texture and read back. The finally block restores the active render texture and
        /// frees the temporaries whether or not reading succeeds.
        /// </summary>
        static Color[] ReadCrown(Texture2D atlas, int x, int y, int width, int height)
        {
            if (atlas.isReadable)
                return atlas.GetPixels(x, y, width, height);

            var previous = RenderTexture.active;
            var target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
            Texture2D copy = null;
            try
            {
                // Scale and offset select just the requested sub-rectangle of the atlas.
                Graphics.Blit(atlas, target,
                    new Vector2((float)width / atlas.width, (float)height / atlas.height),
                    new Vector2((float)x / atlas.width, (float)y / atlas.height));
                RenderTexture.active = target;
                copy = new Texture2D(width, height, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
                return copy.GetPixels();
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
                if (copy != null) Destroy(copy);
            }
        }

        // Draws one mound per crown for the child snow graphic: a strip that
        // follows the crown's outline, textured with one of four snow variants.
        internal void DrawSnow(VertexHelper vh)
        {
            for (int c = 0; c < crowns.Count; c++)
            {
                var cap = crowns[c];
                float left = cap[0].x;
                float width = cap[cap.Length - 1].x - left;
                if (width <= 0f) continue;

                // The overhang stays within a fifth of the gap to each
                // neighbouring crown.
                float reach = Mathf.Min(ink * 0.025f, width * 0.22f);
                // Edge crowns take the full reach; others get a fifth of the gap to the neighbour,
                // clamped to 0..reach so touching or overlapping crowns get no overhang.
                float before = c == 0 ? reach
                    : Mathf.Clamp((left - crowns[c - 1][crowns[c - 1].Length - 1].x) * 0.2f,
                                  0f, reach);
                float after = c + 1 == crowns.Count ? reach
                    : Mathf.Clamp((crowns[c + 1][0].x - cap[cap.Length - 1].x) * 0.2f,
                                  0f, reach);
                float span = width + before + after;
                // Scale from texture units to local units, keeping the mound no taller than about
                // half its span.
                float h = Mathf.Min(snow, span * 0.52f) / SnowCapGlyph.Rise;

                // Thin strokes always take the fourth variant; the others
                // cycle through the first three.
                int variant = width < ink * 0.25f ? SnowCapGlyph.PlainVariant : c % 3;
                int starting = vh.currentVertCount;

                // Runs from -1 to cap.Length, two vertices per column: the first and last columns
                // repeat the end points, pushed out and down by the overhang.
                for (int k = -1; k <= cap.Length; k++)
                {
                    Vector2 point = cap[Mathf.Clamp(k, 0, cap.Length - 1)];
                    // The mound's drooping edges dip outward.
                    if (k < 0) point += new Vector2(-before, -before * 0.3f);
                    if (k == cap.Length) point += new Vector2(after, -after * 0.3f);

                    float progress = (point.x - left + before) / span;
                    // Odd crowns mirror the texture so neighbours don't look identical.
                    if ((c & 1) != 0) progress = 1f - progress;
                    float texel = SnowCapGlyph.Margin + SnowCapGlyph.Span * progress;
                    // Picks a position inside the variant's cell along the strip.
                    float u = (variant + texel / SnowCapGlyph.Cell) / SnowCapGlyph.Variants;
                    // The mound sinks partly into the outline it rests on.
                    float baseline = point.y - SnowCapGlyph.Line * h;
                    vh.AddVert(new Vector3(point.x, baseline),
                               White, new Vector4(u, 0f, 0f, 0f));
                    vh.AddVert(new Vector3(point.x, baseline
                                                     + SnowCapGlyph.TextureHeight * h),
                               White, new Vector4(u, 1f, 0f, 0f));
                    // The first column has no column before it, so it makes no triangles.
                    if (k < 0) continue;

                    // Index of this column's bottom vertex; row-2 and row-1 are the previous
                    // column's bottom and top.
                    int row = starting + (k + 1) * 2;
                    vh.AddTriangle(row - 2, row - 1, row + 1);
                    vh.AddTriangle(row - 2, row + 1, row);
                }
            }
        }

        /// <summary>
        /// Each scallop is a parabola hanging from wireY: t is the position within the scallop, and
        /// the middle dips 4.4*0.25 = 1.1 below wireY. Forcing t to zero at the end pins the last
        /// point to wireY.
        /// </summary>
        float WireAt(float along)
        {
            float t = along * scallops;
            t -= Mathf.Floor(t);
            if (along >= 1f) t = 0f;
            return wireY - 4.4f * t * (1f - t);
        }

        void DrawWire(VertexHelper vh)
        {
            // Half the wire's thickness, giving a 1.6 high strip.
            float half = 0.8f;
            Cell(LightBulbGlyph.Band, out float u0, out float v0, out float u1, out float v1);
            // The wire samples the middle column of the Band cell, varying v across its thickness.
            float u = (u0 + u1) * 0.5f;

            // Eight samples per scallop, each adding a top and bottom vertex.
            int samples = scallops * ScallopSegments;
            int starting = vh.currentVertCount;
            for (int i = 0; i <= samples; i++)
            {
                float t = (float)i / samples;
                float x = Mathf.Lerp(wireLeft, wireRight, t);
                float y = WireAt(t);
                vh.AddVert(new Vector3(x, y + half), Wire, new Vector4(u, v1, 0f, 0f));
                vh.AddVert(new Vector3(x, y - half), Wire, new Vector4(u, v0, 0f, 0f));
            }
            for (int i = 0; i < samples; i++)
            {
                int row = starting + i * 2;
                vh.AddTriangle(row, row + 2, row + 3);
                vh.AddTriangle(row, row + 3, row + 1);
            }
        }

        // Alternate bulbs twinkle half a cycle apart, each with a small fixed
        // jitter, eased with smoothstep.
        float Brightness(int index)
        {
            // A fixed per-index hash; bits 8 to 15 give a phase jitter of up to 0.18 of a cycle.
            uint h = unchecked((uint)((index + 1) * -1640531535));
            float phase = (index & 1) * 0.5f + (((h >> 8) & 255u) / 255f) * 0.18f;
            float wave = 0.5f + 0.5f * Mathf.Sin((clock / TwinkleSeconds + phase) * 6.2831855f);
            // Smoothstep of the sine wave, in 0..1.
            return wave * wave * (3f - 2f * wave);
        }

        void DrawBulbs(VertexHelper vh)
        {
            // spread works out to 6.6064515, the bulb quad's width; glow is 2.3 times that.
            float unit = 6.6064515f / 128f;
            float spread = unit * 128f;
            float glow = spread * GlowSize;

            Cell(LightBulbGlyph.Glow, out float gu0, out float gv0, out float gu1, out float gv1);
            Cell(LightBulbGlyph.Glass, out float bu0, out float bv0, out float bu1, out float bv1);
            Cell(LightBulbGlyph.Socket, out float cu0, out float cv0, out float cu1, out float cv1);
            Cell(LightBulbGlyph.Glint, out float wu0, out float wv0, out float wu1, out float wv1);

            // All glows are drawn in a first pass so every bulb lies on top of every glow.
            for (int i = 0; i < bulbs; i++)
            {
                float lit = Brightness(i);
                // Near-dark bulbs add no glow quad.
                if (lit <= 0.02f) continue;
                BulbAt(i, unit, out float x, out float hang);

                // Glow centred 62 units below the hang point.
                float glowY = hang - 62f * unit;
                var glowColor = BulbColors[i % BulbColors.Length];
                glowColor.a = GlowAlpha * lit;
                Quad(vh, x - glow * 0.5f, glowY - glow * 0.5f,
                     x + glow * 0.5f, glowY + glow * 0.5f,
                     gu0, gv0, gu1, gv1, glowColor);
            }

            for (int i = 0; i < bulbs; i++)
            {
                float lit = Brightness(i);
                BulbAt(i, unit, out float cx, out float hang);

                float left = cx - spread * 0.5f, right = cx + spread * 0.5f;
                // The bulb quad starts 8 units above the hang point and extends one spread
                // downward.
                float top = hang + unit * 8f, bottom = top - spread;

                var bulbColor = BulbColors[i % BulbColors.Length];
                // From 34% of the colour when dark to the colour lightened 28% towards white when
                // fully lit.
                var tint = Color.Lerp(bulbColor * DimShare,
                                      Color.Lerp(bulbColor, Color.white, 0.28f), lit);
                tint.a = 1f;
                // Three layers on the same rectangle: tinted glass, untinted socket, then a glint
                // whose alpha runs from 0.38 to 1.0.
                Quad(vh, left, bottom, right, top,
                     bu0, bv0, bu1, bv1, (Color32)tint);
                Quad(vh, left, bottom, right, top,
                     cu0, cv0, cu1, cv1, White);
                Quad(vh, left, bottom, right, top, wu0, wv0, wu1, wv1,
                     new Color(1f, 1f, 1f, 0.38f + GlowAlpha * lit));
            }
        }

        void BulbAt(int index, float unit, out float x, out float hang)
        {
            // bulbs is always 2*scallops+1 once measured; a single bulb would sit mid-wire.
            float along = bulbs > 1 ? (float)index / (bulbs - 1) : 0.5f;
            x = Mathf.Lerp(wireLeft, wireRight, along);
            hang = WireAt(along) + unit * 2f;
        }

        /// <summary>
        /// Cells are laid out four across and two down: cell 5 gives u 0.25..0.5 and v 0.5..1.
        /// </summary>
        static void Cell(int cell, out float u0, out float v0, out float u1, out float v1)
        {
            int x = cell % 4;
            int y = cell / 4;
            u0 = x / 4f;
            u1 = (x + 1) / 4f;
            v0 = y / 2f;
            v1 = (y + 1) / 2f;
        }

        // One textured quad over the given rectangle and uv cell.
        static void Quad(VertexHelper vh, float xMin, float yMin, float xMax, float yMax,
                         float u0, float v0, float u1, float v1, Color32 tint)
        {
            // Vertices go clockwise from bottom left, split into two triangles along the BL-TR
            // diagonal.
            int starting = vh.currentVertCount;
            vh.AddVert(new Vector3(xMin, yMin), tint, new Vector4(u0, v0, 0f, 0f));
            vh.AddVert(new Vector3(xMin, yMax), tint, new Vector4(u0, v1, 0f, 0f));
            vh.AddVert(new Vector3(xMax, yMax), tint, new Vector4(u1, v1, 0f, 0f));
            vh.AddVert(new Vector3(xMax, yMin), tint, new Vector4(u1, v0, 0f, 0f));
            vh.AddTriangle(starting, starting + 1, starting + 2);
            vh.AddTriangle(starting, starting + 2, starting + 3);
        }

        void Fail(Exception ex)
        {
            failed = true;
            enabled = false;
            WinterDecor.LogFailure("the title's snow and lights", ex);
        }
    }

    // Child graphic that draws the title's snow caps with their own texture.
    internal sealed class WinterSnowCaps : MaskableGraphic
    {
        /// <summary>
        /// The title graphic holds the crowns; this child only supplies its texture and mesh.
        /// </summary>
        WinterTitleGraphic owner;
        Texture2D texture;
        bool failed;

        public override Texture mainTexture
            => texture != null ? texture : s_WhiteTexture;

        /// <summary>
        /// Marks material and mesh dirty so the caps draw with the new texture.
        /// </summary>
        internal void Bind(WinterTitleGraphic title, Texture2D caps)
        {
            owner = title;
            texture = caps;
            SetMaterialDirty();
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            // Draws nothing until bound and after a failure.
            if (failed || owner == null || texture == null) return;
            try { owner.DrawSnow(vh); }
            catch (Exception ex)
            {
                vh.Clear();
                failed = true;
                WinterDecor.LogFailure("the snow on the title", ex);
            }
        }
    }
}
