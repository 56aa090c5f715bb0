// Stand-in for UnityEngine.CanvasRenderer: what a UI graphic hands to the canvas to draw
// (alpha, culling, materials).
namespace UnityEngine
{
    public sealed class CanvasRenderer : Component
    {
        float alpha = 1f;
        public bool cull { get; set; }
        public int materialCount { get; set; }
        public float GetAlpha() => alpha;
        public void SetAlpha(float a) => alpha = a;
    }
}
