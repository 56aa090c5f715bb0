using UnityEngine;
using UnityEngine.UI;

namespace SharePermissions.UI;

/// <summary>
/// A filled rectangle with rounded corners and an antialiased outer edge, drawn straight into the graphic mesh.
/// </summary>
internal sealed class RoundedBoxGraphic : MaskableGraphic
{
    /// <summary>Segments per quarter circle.</summary>
    private const int SegmentsPerCorner = 6;

    /// <summary>Points around the border, counterclockwise from the lower-left corner.</summary>
    private const int RimCount = SegmentsPerCorner * 4 + 4;

    /// <summary>
    /// These buffers are shared by every instance and are refilled on each rebuild. This works
    /// because OnPopulateMesh fills and reads them within a single call.
    /// </summary>
    private static readonly Vector2[] Centres = new Vector2[4];
    /// <summary>
    /// These are the corner sweep start angles, counterclockwise from lower-left: lower-left 180°,
    /// lower-right 270°, upper-right 0°, upper-left 90°.
    /// </summary>
    private static readonly float[] StartAngles = { 180f, 270f, 0f, 90f };
    private static readonly Vector2[] Rim = new Vector2[RimCount];
    private static readonly Vector2[] Normal = new Vector2[RimCount];

    /// <summary>Corner radius in canvas units, clamped to half the rect's smaller side.</summary>
    internal float Radius = 3f;

    /// <summary>Width of the antialiased fringe around the rim, in canvas units.</summary>
    internal float Feather = 0.5f;

    /// <inheritdoc />
    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        Rect r = rectTransform.rect;
        // The radius is clamped so opposite corners never overlap. For a 15×12 box, a radius of 3
        // stays 3 and a radius of 10 becomes 6. A radius of 0 puts all seven points of each corner
        // on the corner itself.
        float radius = Mathf.Max(0f, Mathf.Min(Radius, r.width / 2f, r.height / 2f));
        Color32 opaque = color;
        Color32 clear = color;
        clear.a = 0;

        Vector2[] centres = Centres;
        centres[0] = new Vector2(r.xMin + radius, r.yMin + radius);
        centres[1] = new Vector2(r.xMax - radius, r.yMin + radius);
        centres[2] = new Vector2(r.xMax - radius, r.yMax - radius);
        centres[3] = new Vector2(r.xMin + radius, r.yMax - radius);
        float[] startAngles = StartAngles;
        Vector2[] rim = Rim;
        Vector2[] normal = Normal;
        int n = 0;
        // Each corner adds SegmentsPerCorner + 1 points, both ends included: 7 × 4 = 28 =
        // RimCount. Neighbouring corners join by a straight edge.
        for (int ci = 0; ci < 4; ci++)
            for (int i = 0; i <= SegmentsPerCorner; i++)
            {
                float a = (startAngles[ci] + 90f * i / SegmentsPerCorner) * Mathf.Deg2Rad;
                Vector2 outward = new(Mathf.Cos(a), Mathf.Sin(a));
                normal[n] = outward;
                rim[n] = centres[ci] + (outward * radius);
                n++;
            }

        // Opaque fan from the centre to the rim, then a feather strip from the rim outward to alpha 0.
        vh.AddVert(new Vector3(r.center.x, r.center.y, 0f), opaque, Vector4.zero);
        // Vertex layout: index 0 is the centre, 1..RimCount are the rim points, and
        // RimCount+1..2·RimCount are the feather points.
        for (int i = 0; i < RimCount; i++)
            vh.AddVert(new Vector3(rim[i].x, rim[i].y, 0f), opaque, Vector4.zero);
        for (int i = 0; i < RimCount; i++)
        {
            Vector2 o = rim[i] + (normal[i] * Feather);
            vh.AddVert(new Vector3(o.x, o.y, 0f), clear, Vector4.zero);
        }

        for (int i = 0; i < RimCount; i++)
        {
            int a = 1 + i;
            // The modulo wraps the last segment back to the first point, closing the loop.
            int b = 1 + ((i + 1) % RimCount);
            vh.AddTriangle(0, a, b);
            int oa = 1 + RimCount + i;
            int ob = 1 + RimCount + ((i + 1) % RimCount);
            // Two triangles make each feather quad between the rim and its outward copy.
            vh.AddTriangle(a, oa, ob);
            vh.AddTriangle(a, ob, b);
        }
    }
}
