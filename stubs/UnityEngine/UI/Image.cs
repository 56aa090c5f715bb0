// Stand-in for UnityEngine.UI.Image and RawImage: a graphic that draws a sprite (Image) or a
// texture (RawImage) over its rect, tinted by its colour.
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        /// <summary>
        /// Only Simple exists here, while Unity also offers Sliced, Tiled and Filled.
        /// </summary>
        public enum Type { Simple }

        Sprite m_Sprite;
        Type m_Type;
        bool m_PreserveAspect;

        public Sprite sprite
        {
            get => m_Sprite;
            set { if (m_Sprite == value) return; m_Sprite = value; SetVerticesDirty(); SetMaterialDirty(); }
        }

        public Type type { get => m_Type; set { if (m_Type == value) return; m_Type = value; SetVerticesDirty(); } }

        public bool preserveAspect
        {
            get => m_PreserveAspect;
            set { if (m_PreserveAspect == value) return; m_PreserveAspect = value; SetVerticesDirty(); }
        }

        public override Texture mainTexture => m_Sprite != null && m_Sprite.texture != null ? m_Sprite.texture : s_WhiteTexture;

        // One quad: the rect, or with preserveAspect the largest box of the sprite's shape centred in it.
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = rectTransform.rect;
            // The fitted box is always centred here, whereas Unity places it by the rect
            // transform's pivot.
            if (m_PreserveAspect && m_Sprite != null && m_Sprite.rect.height > 0f && r.height > 0f)
            {
                float spriteRatio = m_Sprite.rect.width / m_Sprite.rect.height;
                if (r.width / r.height > spriteRatio)
                {
                    float w = r.height * spriteRatio;
                    r = new Rect(r.x + (r.width - w) / 2f, r.y, w, r.height);
                }
                else
                {
                    float h = r.width / spriteRatio;
                    r = new Rect(r.x, r.y + (r.height - h) / 2f, r.width, h);
                }
            }
            Quad(vh, r, color);
        }

        internal static void Quad(VertexHelper vh, Rect r, Color32 c)
        {
            // UVs span the whole texture here, unlike Unity, which uses the sprite's own area of
            // its texture.
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector4(0f, 0f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector4(0f, 1f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector4(1f, 1f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector4(1f, 0f, 0f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }

    public class RawImage : MaskableGraphic
    {
        Texture m_Texture;

        public Texture texture
        {
            get => m_Texture;
            set { if (m_Texture == value) return; m_Texture = value; SetVerticesDirty(); SetMaterialDirty(); }
        }

        public override Texture mainTexture => m_Texture != null ? m_Texture : s_WhiteTexture;
    }
}
