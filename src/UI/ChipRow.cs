/*
 * Lays out chips as pills sized to their captions, filling lines left to right and wrapping when
 * the next pill would not fit. Relayout applies the same wrap rule twice: once to count lines and
 * size the container, then once to place each chip, so the two passes must agree. Lines stack from
 * the top under a bottom-left pivot. An optional justify mode spreads a single line across the
 * full width.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using SharePermissions.UI.Kit;

namespace SharePermissions.UI
{
    /// <summary>
    /// Same-height pills, widths measured from their captions, wrapping into lines.
    /// </summary>
    internal sealed class ChipRow
    {
        internal readonly RectTransform rectTransform;
        private readonly float width;
        private readonly float lineHeight;
        private readonly bool justify;
        private readonly List<KitButton> chips = new List<KitButton>();

        private const float Gap = 10f;

        /// <summary>
        /// Lets a pill that overruns the width by half a unit or less stay on the line.
        /// </summary>
        private const float WrapSlack = 0.5f;

        private ChipRow(RectTransform rect, float width, float lineHeight, bool justify)
        {
            this.rectTransform = rect;
            this.width = width;
            this.lineHeight = lineHeight;
            this.justify = justify;
        }

        internal static ChipRow Create(Transform parent, float width, float lineHeight,
                                       float fontSize, int count, Action<int> onPick,
                                       bool justify = false)
        {
            var root = new GameObject("Chips", typeof(RectTransform));
            var rect = (RectTransform)root.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;
            rect.sizeDelta = new Vector2(width, lineHeight);

            var row = new ChipRow(rect, width, lineHeight, justify);
            for (var index = 0; index < count; index++)
            {
                var i = index;
                var chip = MenuKit.CreateREPOButton(
                    "", () => onPick(i), rect, Vector2.zero);
                chip.labelTMP.richText = true;
                chip.labelTMP.enableAutoSizing = false;
                chip.labelTMP.fontSize = fontSize;
                chip.labelTMP.margin = Vector4.zero;
                row.chips.Add(chip);
            }
            return row;
        }

        internal RectTransform ChipRect(int index) => chips[index].rectTransform;

        internal void SetChip(int index, string caption, bool visible)
        {
            var chip = chips[index];
            chip.labelTMP.text = caption;
            if (chip.gameObject.activeSelf != visible)
                chip.gameObject.SetActive(visible);
        }

        internal void Relayout()
        {
            var sizes = new List<Vector2>(chips.Count);
            // Counting starts at one line, so a row with no visible chips is still one line high.
            var lines = 1;
            var lineWidth = 0f;
            foreach (var chip in chips)
            {
                if (!chip.gameObject.activeSelf)
                {
                    // Hidden chips get a zero-size entry so that sizes stays indexed like chips.
                    sizes.Add(Vector2.zero);
                    continue;
                }
                var labelWidth = chip.GetLabelSize().x;
                // Rounding up and adding 4 leaves a little room around the label.
                var pillWidth = Mathf.Ceil(labelWidth) + 4f;
                // A pill that starts a line is never wrapped, so one wider than the row is still
                // placed and overflows its line.
                if (lineWidth > 0f && lineWidth + pillWidth > width + WrapSlack)
                {
                    lines++;
                    lineWidth = 0f;
                }
                sizes.Add(new Vector2(pillWidth, lineHeight));
                lineWidth += pillWidth + Gap;
            }

            var height = lines * lineHeight;
            rectTransform.sizeDelta = new Vector2(width, height);

            var rowGap = Gap;
            // Justify applies only to a single line with at least two pills, and the gap never
            // drops below Gap. Width 300 with pills 60, 80 and 40 gives a gap of 60, placing them
            // at 0, 120 and 260.
            if (justify && lines == 1)
            {
                var pills = 0;
                var pillAreaWidth = 0f;
                foreach (var size in sizes)
                    if (size.x > 0f) { pills++; pillAreaWidth += size.x; }
                if (pills > 1)
                    rowGap = Mathf.Max(Gap, (width - pillAreaWidth) / (pills - 1));
            }

            var line = 0;
            lineWidth = 0f;
            for (var index = 0; index < chips.Count; index++)
            {
                var chip = chips[index];
                if (!chip.gameObject.activeSelf)
                    continue;
                var pillWidth = sizes[index].x;
                if (lineWidth > 0f && lineWidth + pillWidth > width + WrapSlack)
                {
                    line++;
                    lineWidth = 0f;
                }
                chip.overrideButtonSize = sizes[index];
                chip.rectTransform.localPosition = new Vector3(
                    lineWidth, height - (line + 1) * lineHeight, 0f);
                lineWidth += pillWidth + rowGap;
            }
        }
    }
}
