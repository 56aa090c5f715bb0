/*
 * Builds small meshes for map markers: a double spike, a pyramid, a cut gem and a flat ring. Each
 * builder raises sides to at least 3 and walks once around circles of points from Ring. For each
 * side it adds a fixed set of triangles through AddTri, then hands the lists to Build. Every
 * triangle gets its own three vertices, so recalculated normals stay per face and each facet
 * shades flat. The order of the three points in each triangle sets which way the facet faces.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SharePermissions.UI;

/// <summary>Little named meshes for map-name markers.</summary>
internal static class MarkerMeshes
{
    /// <summary>Two-cone star/jewel shape: spike above, spike below.</summary>
    internal static Mesh Bipyramid(int sides, float radius, float topHeight, float bottomHeight)
    {
        // Fewer than 3 points around the axis cannot enclose a solid.
        sides = Mathf.Max(3, sides);
        // Each side adds two triangles of three vertices, so 6 per side fills the lists without
        // growing them.
        var bldr = new List<Vector3>(sides * 6); var verticies = new List<int>(sides * 6);
        Vector3 topPoint = new Vector3(0f, topHeight, 0f); Vector3 bottomPoint = new Vector3(0f, -bottomHeight, 0f);
        for (int i = 0; i < sides; ++i)
        {
            // On the last side, Ring(sides) lands at angle 2π, the same point as Ring(0), so the
            // ring closes without a gap.
            Vector3 p = Ring(i, sides, radius); Vector3 q = Ring(i + 1, sides, radius);
            AddTri(bldr, verticies, topPoint, q, p);
            // The points run in the opposite order to the upper cone's. Computing the cross
            // products shows both cones' normals pointing away from the axis, up for the top and
            // down for the bottom.
            AddTri(bldr, verticies, bottomPoint, p, q);
        }
        return Build(bldr, verticies);
    }

    /// <summary>A point standing on a flat base at the origin.</summary>
    internal static Mesh Pyramid(float radius, float height, int sides)
    {
        sides = Mathf.Max(3, sides);
        var bldr = new List<Vector3>(sides * 6); var verticies = new List<int>(sides * 6);
        Vector3 top = new Vector3(0f, height, 0f), center = Vector3.zero;
        for (int i = 0; i < sides; ++i)
        {
            Vector3 a = Ring(i, sides, radius), b = Ring(i + 1, sides, radius);
            AddTri(bldr, verticies, top, b, a);
            // The base triangles fan from the origin. Their reversed order makes the base normal
            // point straight down.
            AddTri(bldr, verticies, center, a, b);
        }
        return Build(bldr, verticies);
    }

    /// <summary>Diamond-style cut: crown facets, girdle, triangular pavilion facets.</summary>
    internal static Mesh GemCut(
        int sides, float girdleRadius, float tableRadius, float crownHeight, float pavilionDepth)
    {
        sides = Mathf.Max(3, sides);
        // Four triangles per side, three vertices each.
        var bldr = new List<Vector3>(sides * 12);
        var verticies = new List<int>(sides * 12);
        Vector3 tip = new Vector3(0f, crownHeight, 0f), pavilionTip = new Vector3(0f, -pavilionDepth, 0f);
        for (int i = 0; i < sides; ++i)
        {
            Vector3 g0 = Ring(i, sides, girdleRadius), g1 = Ring(i + 1, sides, girdleRadius);
            // The table ring is turned half a step, so each table point sits between two girdle
            // points. It lies at crownHeight, the same height as the tip, so the tip triangles
            // form a flat table.
            Vector3 t0 = Ring(i, sides, tableRadius, 0.5f, crownHeight), t1 = Ring(i + 1, sides, tableRadius, 0.5f, crownHeight);
            AddTri(bldr, verticies, tip, t1, t0);
            // These two triangles fill the crown between the table and the girdle, zig-zagging
            // around the ring.
            AddTri(bldr, verticies, t0, g1, g0);
            AddTri(bldr, verticies, g1, t0, t1);
            AddTri(bldr, verticies, pavilionTip, g0, g1);
        }
        return Build(bldr, verticies);
    }

    /// <summary>Annulus: outer faces, inner faces, then top and bottom caps.</summary>
    internal static Mesh Band(int sides, float outerRadius, float innerRadius, float height)
    {
        sides = Mathf.Max(3, sides);
        // The band is centred on y = 0: a height of 0.2 spans −0.1 to 0.1.
        float half = height * 0.5f;
        // Each side holds eight triangles: outer wall, inner wall, top cap and bottom cap, two of
        // each.
        var bldr = new List<Vector3>(sides * 24);
        var verticies = new List<int>(sides * 24);
        for (int i = 0; i < sides; ++i)
        {
            Vector3 o0 = Ring(i, sides, outerRadius, y: half), o1 = Ring(i + 1, sides, outerRadius, y: half);
            Vector3 o0b = Ring(i, sides, outerRadius, y: -half), o1b = Ring(i + 1, sides, outerRadius, y: -half);
            Vector3 i0 = Ring(i, sides, innerRadius, y: half), i1 = Ring(i + 1, sides, innerRadius, y: half);
            Vector3 i0b = Ring(i, sides, innerRadius, y: -half), i1b = Ring(i + 1, sides, innerRadius, y: -half);
            AddTri(bldr, verticies, o0, o1, o1b); AddTri(bldr, verticies, o0, o1b, o0b);
            // The inner wall's order is mirrored from the outer wall's, so its faces point in
            // toward the hole.
            AddTri(bldr, verticies, i0, i1b, i1); AddTri(bldr, verticies, i0, i0b, i1b);
            AddTri(bldr, verticies, i0, o1, o0); AddTri(bldr, verticies, i0, i1, o1);
            AddTri(bldr, verticies, i0b, o0b, o1b); AddTri(bldr, verticies, i0b, o1b, i1b);
        }
        return Build(bldr, verticies);
    }

    private static Vector3 Ring(int i, int sides, float radius, float halfStepOffset = 0f, float y = 0f)
    {
        // With sides 4, i 1 and no offset, the angle is π/2, giving (0, y, radius). With offset
        // 0.5, i 0 gives π/4.
        float angle = ((i + halfStepOffset) / sides) * Mathf.PI * 2f;
        return new Vector3(Mathf.Cos(angle) * radius, y, Mathf.Sin(angle) * radius);
    }

    /// <summary>
    /// No vertex is shared, so the index list simply counts up and always matches the vertex list
    /// in length.
    /// </summary>
    private static void AddTri(List<Vector3> verts, List<int> tris, Vector3 a, Vector3 b, Vector3 c)
    { int i = verts.Count; verts.Add(a); verts.Add(b); verts.Add(c); tris.Add(i); tris.Add(i + 1); tris.Add(i + 2); }

    private static Mesh Build(List<Vector3> verts, List<int> tris)
    {
        Mesh mesh = new Mesh { name = "SharePermissions_MarkerMesh" };
        // Every triangle goes in submesh 0. Normals and bounds are recalculated only after
        // vertices and triangles are set, because both depend on them.
        mesh.SetVertices(verts); mesh.SetTriangles(tris, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
        return mesh;
    }
}
