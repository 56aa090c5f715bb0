using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SharePermissions.UI.Kit
{
    // Labels and row layout helpers for the kit's popup pages.

    internal sealed class KitLabel : KitElement
    {
        public TextMeshProUGUI labelTMP;

        /// <summary>
        /// Expects a TextMeshProUGUI child, found even when inactive. Both rects get the same 200 ×
        /// 30 size and bottom-left pivots, so the text's corner sits on the label's.
        /// </summary>
        internal void Init(string text)
        {
            rectTransform = (RectTransform)transform;
            labelTMP = GetComponentInChildren<TextMeshProUGUI>(true);

            Vector2 size = new Vector2(200f, 30f);

            rectTransform.pivot = Vector2.zero;
            labelTMP.rectTransform.pivot = Vector2.zero;
            rectTransform.sizeDelta = size;
            labelTMP.rectTransform.anchorMin = labelTMP.rectTransform.anchorMax = Vector2.zero;
            labelTMP.rectTransform.sizeDelta = size;
            labelTMP.rectTransform.localPosition = Vector3.zero;

            // 30 px label.
            labelTMP.fontSize = 30f;
            labelTMP.enableAutoSizing = false;
            labelTMP.enableWordWrapping = false;
            labelTMP.alignment = TextAlignmentOptions.BottomLeft;
            labelTMP.margin = Vector4.zero;

            labelTMP.text = text;
        }
    }

    // Row layout helpers. A row inside a KitPopupPage takes the page's
    // rowWidth; elsewhere rows are Width wide.
    internal static class KitRowLayout
    {
        internal const float Width = 256f;          // the default row width

        // Left offset of a caption from its row's edge.
        internal const float CaptionLeft = 6f;

        internal static float WidthFor(Component row)
        {
            // Inactive parents count, so a row built before its page is shown still gets the
            // page's width.
            var page = row.GetComponentInParent<KitPopupPage>(true);
            return page != null ? page.rowWidth : Width;
        }

        // Centre a row's named child element at centerX with the given width,
        // whatever the child's pivot.
        internal static RectTransform Place(Transform row, string name, float centerX, float width)
        {
            var element = row.Find(name) as RectTransform;
            if (element == null) return null;
            // anchoredPosition places the pivot, so the centre is shifted by the pivot's offset.
            // With pivot 0, width 100 and centre 150, x is 100. Height and y are kept.
            element.anchoredPosition = new Vector2(
                centerX - width * (0.5f - element.pivot.x), element.anchoredPosition.y);
            element.sizeDelta = new Vector2(width, element.sizeDelta.y);
            return element;
        }

        // Park a caption at the shared left offset in the row's own frame, its
        // text anchored at the left middle so its first character sits
        // CaptionLeft from the row's edge whatever the row's width.
        internal static void Caption(TextMeshProUGUI label, float width)
        {
            var rect = label.rectTransform;
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f);
            rect.pivot = new Vector2(0f, 0.5f);
            // One unit below the row's middle.
            rect.anchoredPosition = new Vector2(CaptionLeft, -1f);
            rect.sizeDelta = new Vector2(width, 36f);
            label.alignment = TextAlignmentOptions.MidlineLeft;
            label.margin = Vector4.zero;
            label.overflowMode = TextOverflowModes.Overflow;
            label.enableWordWrapping = false;
            label.enableAutoSizing = false;
        }

        /// <summary>
        /// Applies the change from one width to another; a negative delta shrinks the images.
        /// </summary>
        internal static void Refit(RectTransform row, float from, float to)
        {
            float delta = to - from;
            if (Mathf.Approximately(delta, 0f)) return;
            var slot = row.Find("SliderBG") as RectTransform;
            if (slot == null) return;
            // Stretched images already follow the slot; only point-anchored
            // ones are resized and moved.
            foreach (var name in new[] { "RawImage (3)", "RawImage (2)" })
            {
                var image = slot.Find(name) as RectTransform;
                if (image == null || image.anchorMin != image.anchorMax) continue;
                image.sizeDelta += new Vector2(delta, 0f);
                // Moving by delta × pivot.x keeps the left edge in place: pivot 0.5 and delta 20
                // move the image 10 right as it grows 20.
                image.anchoredPosition += new Vector2(delta * image.pivot.x, 0f);
            }
        }

        // Widens the row itself to the panel width.
        internal static void Fit(RectTransform row)
        {
            // Only the width changes; the template's height is kept.
            row.sizeDelta = new Vector2(Width, row.sizeDelta.y);
        }

        internal static void Fit(RectTransform row, float width)
        {
            row.sizeDelta = new Vector2(width, row.sizeDelta.y);
            // Only widening past Width touches the images, growing them by the excess on top of
            // their current size. A narrower row changes only its own width.
            float delta = width - KitRowLayout.Width;
            if (delta <= 0f) return;
            var slot = row.Find("SliderBG") as RectTransform;
            if (slot == null) return;
            // Stretched images already follow the slot; only point-anchored
            // ones are resized and moved.
            foreach (var name in new[] { "RawImage (3)", "RawImage (2)" })
            {
                var image = slot.Find(name) as RectTransform;
                if (image == null || image.anchorMin != image.anchorMax) continue;
                image.sizeDelta += new Vector2(delta, 0f);
                image.anchoredPosition += new Vector2(delta * image.pivot.x, 0f);
            }
        }
    }

}
