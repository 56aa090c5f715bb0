// Stand-in for UnityEngine.UI.Graphic and MaskableGraphic: a coloured UI element on a
// RectTransform. Changing what it draws marks its vertices dirty; a dirty graphic rebuilds its
// mesh by calling OnPopulateMesh with a VertexHelper at the canvas rebuild of the frame loop
// (CanvasUpdateRegistry.PerformUpdate) and whenever its mesh is read (Mesh()).
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public abstract class Graphic : EventSystems.UIBehaviour
    {
        static Material s_DefaultUI;
        static Texture2D s_WhiteTextureInstance;

        // The plain white texture a graphic without one of its own draws with.
        protected static Texture2D s_WhiteTexture
        {
            get
            {
                if (s_WhiteTextureInstance == null)
                {
                    s_WhiteTextureInstance = new Texture2D(4, 4) { name = "UnityWhite" };
                    var white = new Color32[16];
                    for (int i = 0; i < white.Length; i++) white[i] = new Color32(255, 255, 255, 255);
                    s_WhiteTextureInstance.SetPixels32(white);
                    s_WhiteTextureInstance.Apply();
                }
                return s_WhiteTextureInstance;
            }
        }

        public static Material defaultGraphicMaterial =>
            s_DefaultUI != null ? s_DefaultUI : s_DefaultUI = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };

        Color m_Color = Color.white;
        bool m_RaycastTarget = true;
        Material m_Material;

        [NonSerialized] bool verticesDirty = true;
        [NonSerialized] VertexHelper built;

        public virtual Color color
        {
            get => m_Color;
            set { if (m_Color == value) return; m_Color = value; SetVerticesDirty(); }
        }

        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }

        public RectTransform rectTransform => transform as RectTransform;

        // Unity gives every graphic a CanvasRenderer; here it is added the first time it is asked for.
        public CanvasRenderer canvasRenderer
        {
            get
            {
                var cr = GetComponent<CanvasRenderer>();
                return cr != null ? cr : gameObject.AddComponent<CanvasRenderer>();
            }
        }

        public virtual Material material
        {
            get => m_Material != null ? m_Material : defaultGraphicMaterial;
            set { if (m_Material == value) return; m_Material = value; SetMaterialDirty(); }
        }

        public virtual Texture mainTexture => s_WhiteTexture;

        // Coming alive (or back) the graphic rebuilds at the next canvas rebuild, as Unity's SetAllDirty.
        void OnEnable() => SetVerticesDirty();

        public virtual void SetVerticesDirty()
        {
            verticesDirty = true;
            CanvasUpdateRegistry.Register(this);
        }

        // Material and texture are read when the mesh is drawn; nothing is cached that needs dropping.
        public virtual void SetMaterialDirty() => CanvasUpdateRegistry.Register(this);

        // The mesh this graphic draws (its VertexHelper after OnPopulateMesh), rebuilt first when dirty.
        internal VertexHelper Mesh()
        {
            if (verticesDirty || built == null) Rebuild();
            return built;
        }

        internal void Rebuild()
        {
            verticesDirty = false;
            var vh = new VertexHelper();
            if (rectTransform != null) OnPopulateMesh(vh);
            built = vh;
        }

        // The plain quad of the rect in the graphic's colour.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Image.Quad(vh, rectTransform.rect, color);
        }
    }

    // A graphic that masks (RectMask2D) clip; the clipping itself is the host's business.
    public abstract class MaskableGraphic : Graphic
    {
    }

    // The canvas rebuild: graphics marked dirty since the last one rebuild their meshes. The frame
    // loop calls PerformUpdate once a frame after LateUpdate, as Unity does before rendering.
    internal static class CanvasUpdateRegistry
    {
        static readonly List<Graphic> dirty = new();

        internal static void Register(Graphic g)
        {
            if (!dirty.Contains(g)) dirty.Add(g);
        }

        internal static void PerformUpdate()
        {
            var now = dirty.ToArray();
            dirty.Clear();
            foreach (var g in now)
                if (g != null && g.isActiveAndEnabled) g.Rebuild();
                else if (g != null) Register(g);
        }
    }
}
