using System.Collections.Generic;
using UnityEngine;

namespace SharePermissions.UI
{
    /// <summary>
    /// Procedurally built meshes for the alert markers and point pings. Plain low-poly shapes
    /// (flat-shaded: no vertices shared, so the lighting breaks cleanly on the facets).
    /// </summary>
    internal static class MarkerMeshes
    {
        /// <summary>
        /// A chunky gemstone: <paramref name="sides"/>-sided bipyramid. A point / point ping.
        /// </summary>
        internal static Mesh Bipyramid(int sides, float radius, float topHeight, float bottomHeight)
        {
            // Fewer than three ring points enclose no area, so smaller counts are raised to a
            // triangle.
            sides = Mathf.Max(3, sides);
            List<Vector3> verts = new(sides * 6); // 3 per face, two faces per side
            List<int> tris = new(sides * 6);

            Vector3 apexTop = new(0f, topHeight, 0f);
            Vector3 apexBottom = new(0f, -bottomHeight, 0f);

            for (int i = 0; i < sides; i++)
            {
                Vector3 a = Ring(i, sides, radius, halfStepOffset: 0f);
                Vector3 b = Ring(i + 1, sides, radius, halfStepOffset: 0f);
                // The top face takes (b, a) and the bottom face takes (a, b). Unity draws only
                // front faces by winding order, so this reversal keeps both halves visible from
                // outside.
                AddTri(verts, tris, apexTop, b, a);
                AddTri(verts, tris, apexBottom, a, b);
            }

            return Build(verts, tris);
        }

        /// <summary>
        /// A <paramref name="sides"/>-sided pyramid: apex at <paramref name="height"/>, base faces meeting at the origin.
        /// </summary>
        internal static Mesh Pyramid(float radius, float height, int sides)
        {
            sides = Mathf.Max(3, sides);
            List<Vector3> verts = new(sides * 6); // 3 per face, two faces per side
            List<int> tris = new(sides * 6);

            Vector3 apex = new(0f, height, 0f);

            for (int i = 0; i < sides; i++)
            {
                Vector3 a = Ring(i, sides, radius, halfStepOffset: 0f);
                Vector3 b = Ring(i + 1, sides, radius, halfStepOffset: 0f);
                AddTri(verts, tris, apex, b, a);
                // Base faces fan out from the origin, so the pyramid's bottom is flat at y = 0.
                AddTri(verts, tris, Vector3.zero, a, b);
            }

            return Build(verts, tris);
        }

        /// <summary>
        /// A classic gem cutting, low-poly and flat-shaded: girdle, table, crown and pavilion.
        /// </summary>
        internal static Mesh GemCut(int sides, float girdleRadius, float tableRadius, float crownHeight, float pavilionDepth)
        {
            sides = Mathf.Max(3, sides);
            List<Vector3> verts = new(sides * 12); // 3 per face, four faces per side
            List<int> tris = new(sides * 12);

            Vector3 apexTop = new(0f, crownHeight, 0f);
            Vector3 apexBottom = new(0f, -pavilionDepth, 0f);

            for (int i = 0; i < sides; i++)
            {
                // girdle ring and the inner table ring are staggered (half a step) like a real cut
                Vector3 girdle = Ring(i, sides, girdleRadius, halfStepOffset: 0f);
                // This is the next girdle point. Together with girdle it spans one edge of the
                // ring.
                Vector3 girdleNext = Ring(i + 1, sides, girdleRadius, halfStepOffset: 0f);
                // The half-step offset puts each table vertex between two girdle points, raised to
                // crownHeight.
                Vector3 table = Ring(i, sides, tableRadius, halfStepOffset: 0.5f, y: crownHeight);
                Vector3 tableNext = Ring(i + 1, sides, tableRadius, halfStepOffset: 0.5f, y: crownHeight);

                AddTri(verts, tris, apexTop, tableNext, table); // table
                AddTri(verts, tris, table, girdleNext, girdle); // bezel (crown upper facet)
                AddTri(verts, tris, girdleNext, table, tableNext); // star facet
                AddTri(verts, tris, apexBottom, girdle, girdleNext); // pavilion
            }

            return Build(verts, tris);
        }
        
        /// <summary>
        /// A low-poly flat-shaded ring (torus with a square cross-section): outer edge <paramref name="outerRadius"/>,
        /// inner hole <paramref name="innerRadius"/>, rim thickness <paramref name="height"/>. Used for the aiming
        /// circle.
        /// </summary>
        internal static Mesh Band(int sides, float outerRadius, float innerRadius, float height)
        {
            sides = Mathf.Max(3, sides);
            // The rim is centred on y = 0. A height of 0.2 puts the top at 0.1 and the bottom at
            // -0.1.
            float half = height * 0.5f;
            List<Vector3> verts = new(sides * 24); // four quads (24 verts) per side, no shared vertices
            List<int> tris = new(sides * 24);

            for (int i = 0; i < sides; i++)
            {
                Vector3 outerTop = Ring(i, sides, outerRadius, halfStepOffset: 0f, y: half);
                Vector3 outerTopNext = Ring(i + 1, sides, outerRadius, halfStepOffset: 0f, y: half);
                Vector3 outerBottom = Ring(i, sides, outerRadius, halfStepOffset: 0f, y: -half);
                Vector3 outerBottomNext = Ring(i + 1, sides, outerRadius, halfStepOffset: 0f, y: -half);
                Vector3 innerTop = Ring(i, sides, innerRadius, halfStepOffset: 0f, y: half);
                Vector3 innerTopNext = Ring(i + 1, sides, innerRadius, halfStepOffset: 0f, y: half);
                Vector3 innerBottom = Ring(i, sides, innerRadius, halfStepOffset: 0f, y: -half);
                Vector3 innerBottomNext = Ring(i + 1, sides, innerRadius, halfStepOffset: 0f, y: -half);

                // The outer and inner walls list their corners in opposite orders, so each wall
                // faces away from the band's solid part.
                AddTri(verts, tris, outerTop, outerTopNext, outerBottomNext); // outer side
                AddTri(verts, tris, outerTop, outerBottomNext, outerBottom);
                AddTri(verts, tris, innerTop, innerBottomNext, innerTopNext); // inner side
                AddTri(verts, tris, innerTop, innerBottom, innerBottomNext);
                AddTri(verts, tris, innerTop, outerTopNext, outerTop); // top
                AddTri(verts, tris, innerTop, innerTopNext, outerTopNext);
                AddTri(verts, tris, innerBottom, outerBottom, outerBottomNext); // bottom
                AddTri(verts, tris, innerBottom, outerBottomNext, innerBottomNext);
            }

            return Build(verts, tris);
        }

        /// <summary>
        /// Ring vertex at <paramref name="radius"/> and height <paramref name="y"/>. <paramref name="halfStepOffset"/>
        /// staggers rings against each other (0 aligns with the cardinal directions, 0.5 drops a vertex between them).
        /// </summary>
        private static Vector3 Ring(int i, int sides, float radius, float halfStepOffset = 0f, float y = 0f)
        {
            // i + halfStepOffset is a float, so the division is not integer division. With sides
            // 4, i 1 and offset 0 the angle is π/2, giving (0, y, radius). With i 0 and offset 0.5
            // it is π/4. i = sides lands on 2π, which closes the loop on the first point.
            float angle = ((i + halfStepOffset) / sides) * Mathf.PI * 2f;
            return new Vector3(Mathf.Cos(angle) * radius, y, Mathf.Sin(angle) * radius);
        }

        private static void AddTri(List<Vector3> verts, List<int> tris, Vector3 a, Vector3 b, Vector3 c)
        {
            // Each triangle gets three fresh vertices that are never reused. RecalculateNormals
            // then gives each facet its own normal.
            int baseIndex = verts.Count;
            verts.Add(a);
            verts.Add(b);
            verts.Add(c);
            tris.Add(baseIndex);
            tris.Add(baseIndex + 1);
            tris.Add(baseIndex + 2);
        }

        private static Mesh Build(List<Vector3> verts, List<int> tris)
        {
            // The default 16-bit index format caps a mesh at 65535 vertices. Band uses 24 per
            // side, so it tops out at about 2730 sides.
            Mesh mesh = new Mesh { name = "SharePermissions_MarkerMesh" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
