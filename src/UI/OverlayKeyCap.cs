using TMPro;
using UnityEngine;

namespace SharePermissions.UI
{
    /// <summary>
    /// A keyboard key drawn on an overlay: a rounded face with the key's name on it, sized to the
    /// name. The prompts, the banner, the toasts and the private channel HUD put one beside a
    /// caption that says what the key does; Write returns the cap's width so the caption can follow.
    /// </summary>
    internal sealed class OverlayKeyCap
    {
        /// <summary>The cap's face at rest: a light key, so the dark name reads on it.</summary>
        internal static readonly Color Face = new Color(0.86f, 0.89f, 0.92f, 1f);

        private static readonly Color Ink = new Color(0.08f, 0.09f, 0.11f, 1f);

        private readonly RectTransform rect;
        private readonly RoundedBoxGraphic face;
        private readonly TextMeshProUGUI label;
        private readonly float height;
        private readonly float padX;

        private OverlayKeyCap(RectTransform rect, RoundedBoxGraphic face, TextMeshProUGUI label, float height, float padX)
        {
            this.rect = rect;
            this.face = face;
            this.label = label;
            this.height = height;
            this.padX = padX;
        }

        /// <summary>
        /// A cap under <paramref name="parent"/>, <paramref name="height"/> tall, its name at
        /// <paramref name="fontSize"/> with <paramref name="padX"/> on either side, its corners
        /// rounded by <paramref name="radius"/>. It is placed by its left edge and vertical middle.
        /// </summary>
        internal static OverlayKeyCap Build(RectTransform parent, float height, float fontSize, float padX, float radius)
        {
            var go = new GameObject("KeyCap", typeof(RectTransform), typeof(RoundedBoxGraphic));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f);
            rect.pivot = new Vector2(0f, 0.5f);
            rect.sizeDelta = new Vector2(height, height);
            rect.anchoredPosition = Vector2.zero;

            var face = go.GetComponent<RoundedBoxGraphic>();
            face.Radius = radius;
            face.color = Face;
            face.raycastTarget = false;

            var labelGo = new GameObject("Key", typeof(RectTransform));
            var labelRect = (RectTransform)labelGo.transform;
            labelRect.SetParent(rect, false);
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = Vector2.zero;
            labelRect.offsetMax = Vector2.zero;
            var label = labelGo.AddComponent<TextMeshProUGUI>();
            label.fontSize = fontSize;
            label.enableAutoSizing = false;
            label.enableWordWrapping = false;
            label.richText = false;
            label.margin = Vector4.zero;
            label.overflowMode = TextOverflowModes.Overflow;
            label.alignment = TextAlignmentOptions.Center;
            label.color = Ink;
            label.raycastTarget = false;

            return new OverlayKeyCap(rect, face, label, height, padX);
        }

        /// <summary>
        /// Puts the key's name on the cap and sizes the cap to it, never narrower than it is tall.
        /// Returns the cap's width.
        /// </summary>
        internal float Write(string keyName)
        {
            keyName ??= "";
            label.text = keyName;
            float width = Mathf.Max(height, Mathf.Ceil(label.GetPreferredValues(keyName).x) + 2f * padX);
            rect.sizeDelta = new Vector2(width, height);
            return width;
        }

        /// <summary>Moves the cap's left edge to x, its middle y above the parent's middle.</summary>
        internal void Place(float x, float y)
        {
            rect.anchoredPosition = new Vector2(x, y);
        }

        internal void SetFace(Color color)
        {
            face.color = color;
        }

        internal void SetActive(bool active)
        {
            if (rect.gameObject.activeSelf != active)
                rect.gameObject.SetActive(active);
        }

        /// <summary>The overlay's font for the key's name; the next Write measures with it.</summary>
        internal void ApplyFont(TMP_FontAsset font)
        {
            label.font = font;
            label.ForceMeshUpdate(true, true);
        }
    }
}
