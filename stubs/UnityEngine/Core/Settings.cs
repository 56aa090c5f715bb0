// Stand-in for UnityEngine.QualitySettings and RenderSettings: values the mod reads and sets.
namespace UnityEngine
{
    public static class QualitySettings
    {
        public static float shadowDistance { get; set; } = 150f;
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
    }
}
