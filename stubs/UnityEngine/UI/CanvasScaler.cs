// Stand-in for UnityEngine.UI.CanvasScaler: sets its Canvas's scaleFactor from the screen size.
// ScaleWithScreenSize blends the width and height ratios to the reference resolution in log
// space by matchWidthOrHeight (0 width only, 1 height only), as Unity does; ConstantPixelSize
// keeps a factor of 1.
namespace UnityEngine.UI
{
    public class CanvasScaler : EventSystems.UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }

        ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
        Vector2 m_ReferenceResolution = new Vector2(800f, 600f);
        float m_MatchWidthOrHeight;

        public ScaleMode uiScaleMode { get => m_UiScaleMode; set { m_UiScaleMode = value; Handle(); } }
        public Vector2 referenceResolution { get => m_ReferenceResolution; set { m_ReferenceResolution = value; Handle(); } }
        public float matchWidthOrHeight { get => m_MatchWidthOrHeight; set { m_MatchWidthOrHeight = value; Handle(); } }

        void OnEnable() => Handle();
        void Update() => Handle();

        void Handle()
        {
            var canvas = GetComponent<Canvas>();
            if (canvas == null || !canvas.isRootCanvas) return;
            float factor = 1f;
            if (m_UiScaleMode == ScaleMode.ScaleWithScreenSize && m_ReferenceResolution.x > 0f && m_ReferenceResolution.y > 0f)
            {
                float logWidth = Mathf.Log(Screen.width / m_ReferenceResolution.x, 2f);
                float logHeight = Mathf.Log(Screen.height / m_ReferenceResolution.y, 2f);
                factor = Mathf.Pow(2f, Mathf.Lerp(logWidth, logHeight, m_MatchWidthOrHeight));
            }
            if (canvas.scaleFactor != factor) canvas.scaleFactor = factor;
        }
    }
}
