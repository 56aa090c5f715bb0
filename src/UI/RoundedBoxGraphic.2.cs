using UnityEngine;
using UnityEngine.UI;

namespace SharePermissions.UI
{
    // The rounded card behind the menu, rendered by the UI like any other
    // graphic: one mesh, clipped by masks, placed by the canvas.
    //
    // The whole card is one fill mesh with no outline geometry: the interior
    // is a centre fan and every outer fringe segment is its own quad.
    internal sealed class RoundedBoxGraphic : MaskableGraphic
    {
        internal float Radius = 3f;
        internal float Feather = 0.5f;

        private const int SegmentsPerCorner = 6;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();

            var rect = rectTransform.rect;
            // The radius is clamped to half the shorter side, e.g. a 4x4 rect caps 3 at 2, so the
            // opposite corners never cross.
            float r = Mathf.Max(0f, Mathf.Min(Radius, Mathf.Min(rect.width, rect.height) / 2f));
            Color32 fill = color;
            Color32 clear = fill;
            clear.a = 0;

            // The corner centres and the quarter turn around each:
            // bottom-left, bottom-right, top-right, top-left.
            var centres = new[]
            {
                new Vector2(rect.xMin + r, rect.yMin + r),
                new Vector2(rect.xMax - r, rect.yMin + r),
                new Vector2(rect.xMax - r, rect.yMax - r),
                new Vector2(rect.xMin + r, rect.yMax - r),
            };
            float[] startDeg = { 180f, 270f, 0f, 90f };
            // Each corner keeps both endpoints, so 4 * 7 = 28 outline points; neighbouring corners
            // join with a straight edge.
            int arcPoints = 4 * (SegmentsPerCorner + 1);

            var arcs = new Vector2[arcPoints];
            var outward = new Vector2[arcPoints];
            int n = 0;
            for (int c = 0; c < 4; c++)
            {
                for (int i = 0; i <= SegmentsPerCorner; i++)
                {
                    // With 6 segments each step is 15 degrees, e.g. bottom-left runs 180, 195 ...
                    // 270.
                    float rad = (startDeg[c] + 90f * i / SegmentsPerCorner) * Mathf.Deg2Rad;
                    var dir = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));
                    outward[n] = dir;
                    arcs[n] = centres[c] + dir * r;
                    n++;
                }
            }

            // The filled interior: a fan around the centre out to the
            // outline, in the solid colour.
            vh.AddVert(new Vector3(rect.center.x, rect.center.y, 0f), fill, Vector4.zero);
            for (int i = 0; i < arcPoints; i++)
                vh.AddVert(new Vector3(arcs[i].x, arcs[i].y, 0f), fill, Vector4.zero);
            var far = new Vector2[arcPoints];
            for (int i = 0; i < arcPoints; i++)
                far[i] = arcs[i] + outward[i] * Feather;
            for (int i = 0; i < arcPoints; i++)
                vh.AddVert(new Vector3(far[i].x, far[i].y, 0f), clear, Vector4.zero);
            for (int i = 0; i < arcPoints; i++)
            {
                // Index 0 is the centre, 1..28 the outline and 29..56 the fringe; the modulo
                // closes the ring back to the first point.
                int a = 1 + i, b = 1 + (i + 1) % arcPoints;
                vh.AddTriangle(0, a, b);
            }

            // The thin fringe fading to a transparent edge, one quad per
            // segment.
            for (int i = 0; i < arcPoints; i++)
            {
                int a = 1 + i, b = 1 + (i + 1) % arcPoints;
                int c = 1 + arcPoints + i, d = 1 + arcPoints + (i + 1) % arcPoints;
                // The fringe quad runs from the solid outline to the transparent outer points; the
                // colour between them is interpolated into the soft edge.
                vh.AddTriangle(a, c, d);
                vh.AddTriangle(a, d, b);
            }
        }
    }
}
