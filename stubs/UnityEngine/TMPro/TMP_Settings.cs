// Stand-in for TextMeshPro's TMP_Settings: the project-wide text settings (one instance per game):
// the default font asset, the global fallback font list searched after a font's own fallbacks, and
// the warning switch.
using System.Collections.Generic;

namespace TMPro
{
    public class TMP_Settings : UnityEngine.Object
    {
        static TMP_Settings s_Instance;

        TMP_FontAsset m_defaultFontAsset;
        List<TMP_FontAsset> m_fallbackFontAssets = new List<TMP_FontAsset>();
        bool m_matchMaterialPreset = true;
        bool m_warningsDisabled;

        public static TMP_Settings instance => s_Instance != null ? s_Instance : s_Instance = new TMP_Settings { name = "TMP Settings" };

        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                var settings = instance;
                if (settings.m_defaultFontAsset == null) settings.m_defaultFontAsset = TMP_FontAsset.CreateDefault();
                return settings.m_defaultFontAsset;
            }
        }

        public static List<TMP_FontAsset> fallbackFontAssets => instance.m_fallbackFontAssets;
        public static bool matchMaterialPreset => instance.m_matchMaterialPreset;
        public static bool warningsDisabled => instance.m_warningsDisabled;
    }
}
