// Stand-in for TextMeshPro's TMP_TextInfo and the records in it: what the last layout of a label
// produced (its characters with their glyph quads, its lines, and one mesh per material: the
// label's own font first, then each fallback font a character came from).
using UnityEngine;

namespace TMPro
{
    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[8];
        public int lineCount;
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[2];
        public int materialCount;
        public TMP_MeshInfo[] meshInfo = new TMP_MeshInfo[1];
    }

    public struct TMP_Vertex
    {
        public Vector3 position;
        public Vector4 uv;
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public TMP_TextElementType elementType;
        public TMP_TextElement textElement;
        public TMP_FontAsset fontAsset;
        public int materialReferenceIndex;
        public bool isVisible;
        public int lineNumber;
        public float scale;
        public Vector3 topRight;
        public TMP_Vertex vertex_BL;
        public TMP_Vertex vertex_TL;
        public TMP_Vertex vertex_BR;
    }

    public struct TMP_LineInfo
    {
        public float baseline;
        public float ascender;
        public float descender;
        public float lineHeight;
    }

    public struct TMP_MeshInfo
    {
        public Material material;
        public int vertexCount;
    }
}
