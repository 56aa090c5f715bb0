// Stand-in for UnityEngine.TextCore.FaceInfo: the metrics of a font face at its sampling point
// size (ascent, descent and line height in the face's units; cap line for where ink tops out).
namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public float pointSize { get; set; }
        public float ascentLine { get; set; }
        public float descentLine { get; set; }
        public float lineHeight { get; set; }
        public float capLine { get; set; }
    }
}
