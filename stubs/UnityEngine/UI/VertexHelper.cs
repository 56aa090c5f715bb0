// Stand-in for UnityEngine.UI.VertexHelper: the vertex and triangle lists a Graphic fills in
// OnPopulateMesh (position, colour and first uv set per vertex; three indices per triangle).
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        internal readonly List<Vector3> positions = new();
        internal readonly List<Color32> colors = new();
        internal readonly List<Vector4> uv0s = new();
        internal readonly List<int> indices = new();

        public int currentVertCount => positions.Count;

        public void Clear()
        {
            positions.Clear();
            colors.Clear();
            uv0s.Clear();
            indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            positions.Add(position);
            colors.Add(color);
            uv0s.Add(uv0);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            indices.Add(idx0);
            indices.Add(idx1);
            indices.Add(idx2);
        }
    }
}
