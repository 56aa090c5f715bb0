// Stand-in for UnityEngine.Camera: Camera.main is the first enabled camera tagged "MainCamera".
namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float farClipPlane { get; set; } = 1000f;

        public static Camera main
        {
            get
            {
                foreach (var c in LiveOfType<Camera>(true)) if (c.isActiveAndEnabled && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }
    }
}
