// Stand-in for UnityEngine.Time: a virtual clock advanced by the host's frames (StandInLoop.Frame),
// so runs are repeatable.
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            unscaledTime += dt;
            // Advances with the frames in this stub, unlike Unity, which reads the real clock.
            realtimeSinceStartup += dt;
            time += deltaTime;
            frameCount++;
        }
    }
}
