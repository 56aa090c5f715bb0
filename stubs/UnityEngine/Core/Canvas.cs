// Stand-in for UnityEngine.Canvas, RenderMode and CanvasGroup. A root overlay canvas covers the
// screen: its RectTransform is sized to Screen / scaleFactor and scaled by scaleFactor at the start
// of each frame, so world space under it is screen pixels.
using System.Linq;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        float scale = 1f;
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
        public float scaleFactor { get => scale; set { scale = value; Drive(); } }
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;
        public Canvas rootCanvas { get { var c = this; for (var t = transform.parent; t != null; t = t.parent) { var p = t.GetComponent<Canvas>(); if (p != null) c = p; } return c; } }

        void OnEnable() => Drive();

        void Drive()
        {
            if (renderMode != RenderMode.ScreenSpaceOverlay || !isRootCanvas || transform is not RectTransform rt) return;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(Screen.width / scale, Screen.height / scale);
            rt.localScale = new Vector3(scale, scale, scale);
            rt.localRotation = Quaternion.identity;
            rt.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
        }

        internal static void DriveRoots()
        {
            foreach (var c in LiveOfType<Canvas>(true).ToArray()) if (c.isActiveAndEnabled) c.Drive();
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}
