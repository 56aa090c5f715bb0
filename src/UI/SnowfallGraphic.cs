namespace SharePermissions.UI;

using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Draws the <see cref="SnowfallCore"/> simulation as UI geometry: a soft fan per disc, and a strip
/// for the pile along the bottom of the rect.
/// </summary>
internal sealed class SnowfallGraphic : MaskableGraphic {
    private const int Sides = 6;
    private static readonly float[] RimX = new float[Sides];
    private static readonly float[] RimY = new float[Sides];

    static SnowfallGraphic() {
        // A unit hexagon shared by every disc's fan.
        for (int i = 0; i < Sides; i++) {
            float angle = i * (Mathf.PI * 2f / Sides);
            RimX[i] = Mathf.Cos(angle);
            RimY[i] = Mathf.Sin(angle);
        }
    }

    private readonly SnowfallCore core = new();
    private uint seed = 1;
    private CanvasGroup pageGroup;
    private bool failed;
    private float sizedWidth = -1f, sizedHeight = -1f;

    internal void Bind(CanvasGroup group, uint flakeSeed) {
        pageGroup = group;
        seed = flakeSeed;
    }

    private void Update() {
        if (failed) {
            return;
        }
        try {
            // Without a bound group the snowfall always animates.
            if (pageGroup != null && pageGroup.alpha <= 0f) {
                // A hidden page is not animated.
                return;
            }
            Rect rect = rectTransform.rect;
            // The half-unit tolerance keeps sub-pixel layout jitter from restarting the snowfall.
            if (Mathf.Abs(rect.width - sizedWidth) > 0.5f || Mathf.Abs(rect.height - sizedHeight) > 0.5f) {
                // A new size lays out a fresh snowfall.
                sizedWidth = rect.width;
                sizedHeight = rect.height;
                core.Reset(seed, rect.width, rect.height);
            }
            if (core.Count == 0) {
                return;
            }
            core.Step(Time.unscaledDeltaTime);
            SetVerticesDirty();
        } catch (Exception ex) {
            Fail(ex);
        }
    }

    protected override void OnPopulateMesh(VertexHelper vh) {
        vh.Clear();
        if (failed) {
            return;
        }
        try {
            Rect rect = rectTransform.rect;
            // The mesh is skipped until Update has reset the simulation for this size, so the
            // core's coordinates always match the rect.
            if (Mathf.Abs(rect.width - sizedWidth) > 0.5f || Mathf.Abs(rect.height - sizedHeight) > 0.5f) {
                return;
            }
            Color32 white = color;
            Color32 edge = white;
            edge.a = 0;

            // The drift goes in first, so the discs draw over it.
            DrawDrift(vh, rect, color);

            int n = core.Count;
            for (int i = 0; i < n; i++) {
                // Below about 0.004 the disc's alpha would round to at most one step of 255, so
                // the disc is dropped.
                float a = core.DrawAlpha(i) * color.a;
                if (a <= 0.004f) {
                    continue;
                }
                // A centre fading to a transparent rim, so the disc draws soft.
                Color32 disc = white;
                disc.a = (byte)(a * 255f + 0.5f);
                Vector3 centre = new(rect.xMin + core.DrawX(i), rect.yMin + core.Y[i]);
                float radius = core.Radius[i];
                // root is offset past the drift's vertices and any earlier discs.
                int root = vh.currentVertCount;
                vh.AddVert(centre, disc, Vector4.zero);
                for (int v = 0; v < Sides; v++) {
                    vh.AddVert(new Vector3(centre.x + RimX[v] * radius, centre.y + RimY[v] * radius), edge, Vector4.zero);
                }
                for (int v = 0; v < Sides; v++) {
                    // The modulo closes the fan from the last rim vertex back to the first.
                    vh.AddTriangle(root, root + 1 + v, root + 1 + (v + 1) % Sides);
                }
            }
        } catch (Exception ex) {
            vh.Clear();
            Fail(ex);
        }
    }

    /// <summary>The drift's alpha at the pile's top edge.</summary>
    private const float DriftTopAlpha = 0.62f;

    /// <summary>The drift's alpha at the floor.</summary>
    private const float DriftFloorAlpha = 0.42f;

    /// <summary>How far above the pile's top the drift fades out to nothing.</summary>
    private const float DriftFringe = 1.4f;

    private void DrawDrift(VertexHelper vh, Rect r, Color tint) {
        Color32 top = tint;
        Color32 floor = tint;
        Color32 rim = tint;
        top.a = (byte)(DriftTopAlpha * tint.a * 255f + 0.5f);
        floor.a = (byte)(DriftFloorAlpha * tint.a * 255f + 0.5f);
        rim.a = 0;

        int strip = vh.currentVertCount;
        for (int column = 0; column < SnowfallCore.PileColumns + 2; column++) {
            // One extra column at each end, so the drift reaches the rect's sides.
            float t = column == SnowfallCore.PileColumns + 1 ? 1f
                : column == 0 ? 0f
                : (column - 0.5f) / SnowfallCore.PileColumns;
            int sample = column == SnowfallCore.PileColumns + 1 ? SnowfallCore.PileColumns - 1
                : column == 0 ? 0
                : column - 1;
            float height = core.Pile[sample];
            float x = r.xMin + t * r.width;
            // The fringe is never taller than the pile, so an empty column adds no height.
            float fringe = height < DriftFringe ? height : DriftFringe;
            vh.AddVert(new Vector3(x, r.yMin), floor, Vector4.zero);
            vh.AddVert(new Vector3(x, r.yMin + height), top, Vector4.zero);
            vh.AddVert(new Vector3(x, r.yMin + height + fringe), rim, Vector4.zero);
        }
        for (int column = 0; column < SnowfallCore.PileColumns + 1; column++) {
            // Each column contributes three vertices: floor, pile top and fringe rim. Two quads
            // join them to the next column.
            int i = strip + column * 3;
            int j = i + 3;
            vh.AddTriangle(i, i + 1, j + 1);
            vh.AddTriangle(i, j + 1, j);
            vh.AddTriangle(i + 1, i + 2, j + 2);
            vh.AddTriangle(i + 1, j + 2, j + 1);
        }
    }

    private void Fail(Exception ex) {
        failed = true;
        // Disabling the component stops Update from failing and logging again every frame.
        enabled = false;
        WinterDecor.LogFailure("the snowfall", ex);
    }
}
