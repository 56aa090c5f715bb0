// Stand-in for UnityEngine.Shader, Material and Mesh. There are no shader files: Shader.Find gives
// one Shader per name, declaring the properties of the shaders the mod and the stand-ins name
// (others declare _Color and _MainTex). A Material holds the values set on it.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> byName = new();
        static readonly Dictionary<string, int> ids = new();
        static readonly Dictionary<string, string[]> declared = new()
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_Metallic", "_Glossiness", "_EmissionColor" },
            ["TextMeshPro/Distance Field"] = new[] { "_FaceColor", "_MainTex", "_OutlineColor", "_OutlineWidth", "_GradientScale" },
        };
        internal HashSet<int> properties = new();

        public static Shader Find(string name)
        {
            if (byName.TryGetValue(name, out var s) && s != null) return s;
            // Unknown names get a new Shader here, declaring _Color and _MainTex, where Unity's
            // Shader.Find returns null.
            s = new Shader { name = name };
            foreach (var p in declared.TryGetValue(name, out var d) ? d : new[] { "_Color", "_MainTex" }) s.properties.Add(PropertyToID(p));
            return byName[name] = s;
        }

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> values = new();
        readonly HashSet<string> keywords = new();   // the shader keywords switched on
        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }

        static int Id(string name) => Shader.PropertyToID(name);
        T Get<T>(int id, T fallback) => values.TryGetValue(id, out var v) && v is T t ? t : fallback;

        public bool HasProperty(string name) => HasProperty(Id(name));
        /// <summary>
        /// Also true here for any property set on the material, where Unity asks only the shader.
        /// </summary>
        public bool HasProperty(int id) => values.ContainsKey(id) || (shader != null && shader.properties.Contains(id));
        public void EnableKeyword(string keyword) => keywords.Add(keyword);

        public void SetFloat(string name, float v) => values[Id(name)] = v;
        public void SetColor(string name, Color v) => values[Id(name)] = v;
        public void SetColor(int id, Color v) => values[id] = v;
        public Color GetColor(string name) => Get(Id(name), name == "_Color" ? Color.white : Color.clear);
        void SetTexture(string name, Texture v) => values[Id(name)] = v;
        Texture GetTexture(string name) => GetTexture(Id(name));
        public Texture GetTexture(int id) => Get<Texture>(id, null);
    }

    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        int[] tris = new int[0];
        internal Vector3[] normals = new Vector3[0];
        internal Bounds bounds;
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public int vertexCount => verts.Length;

        public void SetVertices(List<Vector3> v) => verts = v.ToArray();
        /// <summary>
        /// The submesh argument is ignored here; Unity keeps triangles per submesh.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => tris = t.ToArray();

        // Each vertex gets the normalised sum of the face normals of its triangles.
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                var f = Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]);
                n[tris[i]] += f; n[tris[i + 1]] += f; n[tris[i + 2]] += f;
            }
            normals = n.Select(v => v.normalized).ToArray();
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }
    }
}
