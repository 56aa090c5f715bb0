// Stand-in for UnityEngine.CanvasRenderer: what a UI graphic hands to the canvas to draw
// (alpha, culling, materials).
namespace UnityEngine
{
    public sealed class CanvasRenderer : Component
    {
        public bool cull { get; set; }
        public int materialCount { get; set; }
        public float GetAlpha() => 1f;
    }
}
