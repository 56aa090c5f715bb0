// Stand-in for TextMeshPro's TMP_SubMeshUI: the child a label makes for the characters that come
// from another font asset (a fallback); it draws their glyph quads with that font's material.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_SubMeshUI : MaskableGraphic
    {
        Material m_sharedMaterial;
        [System.NonSerialized] Mesh m_mesh;

        public Material sharedMaterial { get => m_sharedMaterial; set { m_sharedMaterial = value; SetMaterialDirty(); } }

        public Mesh mesh => m_mesh != null ? m_mesh : m_mesh = new Mesh { name = name };

        // Four corners per glyph (bottom left, top left, top right, bottom right); null empties it.
        internal void SetQuads(List<Vector3> corners)
        {
            mesh.vertices = corners != null ? corners.ToArray() : new Vector3[0];
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var corners = mesh.vertices;
            Color32 tint = color;
            for (int i = 0; i + 3 < corners.Length; i += 4)
            {
                vh.AddVert(corners[i], tint, new Vector4(0f, 0f, 0f, 0f));
                vh.AddVert(corners[i + 1], tint, new Vector4(0f, 1f, 0f, 0f));
                vh.AddVert(corners[i + 2], tint, new Vector4(1f, 1f, 0f, 0f));
                vh.AddVert(corners[i + 3], tint, new Vector4(1f, 0f, 0f, 0f));
                vh.AddTriangle(i, i + 1, i + 2);
                vh.AddTriangle(i + 2, i + 3, i);
            }
        }
    }
}
