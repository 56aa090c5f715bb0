/*
 * Manages a fixed set of equally sized clickable chips in a grid, each with a rounded fill behind
 * its label. Create builds every chip up front. SetChip only records the caption, picked flag and
 * tint and toggles visibility; labels, fills and positions change only when Relayout runs. The
 * captions, picked and tints lists are indexed in step with chips and boxes. Relayout gives all
 * visible chips one shared font and packs them into consecutive cells, so hidden chips leave no
 * gap.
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
    internal sealed class ChipGrid
    {
        internal readonly RectTransform rectTransform;
        private readonly float width;
        private readonly int columns;
        private readonly float cellHeight;
        private readonly float fontSize;
        private readonly List<KitButton> chips = new List<KitButton>();
        private readonly List<RoundedBoxGraphic> boxes = new List<RoundedBoxGraphic>();
        private readonly List<string> captions = new List<string>();
        private readonly List<bool> picked = new List<bool>();
        private readonly List<Color?> tints = new List<Color?>();

        internal const float Gap = 6f;

        private const float Padding = 4f;
        private const float CornerRadius = 4f;

        private ChipGrid(RectTransform rect, float width, int columns, float cellHeight, float fontSize)
        {
            this.rectTransform = rect;
            this.width = width;
            this.columns = columns;
            this.cellHeight = cellHeight;
            this.fontSize = fontSize;
        }

        internal static ChipGrid Create(
            Transform parent, float width, int columns,
            float cellHeight, float fontSize,
            int count, Action<int> onPick)
        {
            var root = new GameObject("ChipGrid", typeof(RectTransform));
            var rect = (RectTransform)root.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;
            rect.sizeDelta = new Vector2(width, cellHeight);

            var grid = new ChipGrid(rect, width, columns, cellHeight, fontSize);
            for (var index = 0; index < count; index++)
            {
                // Copying the loop index gives each click callback its own value to pass to
                // onPick.
                var i = index;
                var chip = MenuKit.CreateREPOButton(
                    "", () => onPick(i), rect, Vector2.zero);

                var fillObject = new GameObject(
                    "Pill", typeof(RectTransform), typeof(RoundedBoxGraphic));
                var fillRect = (RectTransform)fillObject.transform;
                fillRect.SetParent(chip.rectTransform, false);
                // As first sibling the fill draws behind the label, and with raycasting off it
                // does not take clicks meant for the button.
                fillRect.SetAsFirstSibling();
                fillRect.anchorMin = Vector2.zero;
                fillRect.anchorMax = Vector2.one;
                fillRect.offsetMin = fillRect.offsetMax = Vector2.zero;
                var box = fillObject.GetComponent<RoundedBoxGraphic>();
                box.raycastTarget = false;
                box.Radius = CornerRadius;

                var label = chip.labelTMP;
                label.richText = true;
                label.enableAutoSizing = false;
                label.margin = Vector4.zero;
                label.alignment = TextAlignmentOptions.Center;
                label.enableWordWrapping = false;
                label.overflowMode = TextOverflowModes.Overflow;
                var labelRect = label.rectTransform;
                // The label is pinned at the chip's bottom-left so Relayout can size it to the
                // cell.
                labelRect.anchorMin = labelRect.anchorMax = Vector2.zero;
                labelRect.pivot = Vector2.zero;
                labelRect.localPosition = Vector3.zero;

                grid.chips.Add(chip);
                grid.boxes.Add(box);
                grid.captions.Add("");
                grid.picked.Add(false);
                grid.tints.Add(null);
            }
            return grid;
        }

        private static readonly Color PickedFill = new Color(
            ModStyle.RoleModerator.r, ModStyle.RoleModerator.g, ModStyle.RoleModerator.b, 0.28f);

        private static readonly Color RestFill = new Color(1f, 1f, 1f, 0.06f);

        /// <summary>
        /// Stores state only: the chip's look and position change on the next Relayout, though
        /// visibility changes at once.
        /// </summary>
        internal void SetChip(int index, string caption, bool visible, bool isPicked, Color? tint = null)
        {
            captions[index] = caption;
            picked[index] = isPicked;
            tints[index] = tint;
            var chip = chips[index];
            if (chip.gameObject.activeSelf != visible)
                chip.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Returns the index, in the full chip list, of the first chip that is hovered and active
        /// in the hierarchy, or -1 if there is none.
        /// </summary>
        internal int HoveredIndex()
        {
            for (var i = 0; i < chips.Count; i++)
            {
                var chip = chips[i];
                if (chip != null && chip.menuButton != null && chip.menuButton.hovering
                    && chip.gameObject.activeInHierarchy)
                    return i;
            }
            return -1;
        }

        internal void Relayout()
        {
            // First pass: each visible chip's label is rendered at the base size and measured to
            // find the widest caption.
            var active = new List<int>();
            var widest = 0f;
            for (var index = 0; index < chips.Count; index++)
            {
                if (!chips[index].gameObject.activeSelf)
                    continue;
                active.Add(index);
                var label = chips[index].labelTMP;
                label.fontSize = fontSize;
                label.text = captions[index];
                label.ForceMeshUpdate();
                widest = Mathf.Max(widest, chips[index].GetLabelSize().x);
            }

            var cellWidth = ChipGridLayout.CellWidth(width, columns, Gap);
            // Every visible chip gets the same scaled font, worked out from the widest caption
            // against the cell width less padding on both sides.
            var fitted = ChipGridLayout.FitFont(fontSize, widest, cellWidth, Padding);
            // Cells are requested for the visible count only, so position i goes to the i-th
            // visible chip rather than to its chip index.
            var cells = ChipGridLayout.Cells(
                active.Count, columns, width, cellHeight, Gap, out var gridHeight);
            rectTransform.sizeDelta = new Vector2(width, gridHeight);

            for (var i = 0; i < active.Count; i++)
            {
                var index = active[i];
                var chip = chips[index];

                var tint = tints[index];
                // A tint sets the caption color; without one, picked chips use a blue and the
                // others a grey.
                var hex = tint.HasValue
                        ? "#" + ColorUtility.ToHtmlStringRGB(tint.Value)
                        : (picked[index] ? "#66b2ff" : "#8a94a0");
                chip.labelTMP.fontSize = fitted;
                chip.labelTMP.text = $"<color={hex}>{captions[index]}</color>";

                var box = boxes[index];
                // Picked chips take the tint's color at the picked alpha of 0.28, or the default
                // picked fill if untinted. Unpicked chips use the faint white fill even when
                // tinted.
                box.color = picked[index]
                    ? (tint.HasValue
                        ? new Color(tint.Value.r, tint.Value.g, tint.Value.b, PickedFill.a)
                        : PickedFill)
                    : RestFill;

                // Both the button and its label are pinned to the cell size, and the chip is
                // placed at its cell's origin.
                MenuUiHelpers.PinButtonSize(chip, new Vector2(cellWidth, cellHeight));
                var labelRect = chip.labelTMP.rectTransform;
                labelRect.sizeDelta = new Vector2(cellWidth, cellHeight);
                labelRect.localPosition = Vector3.zero;
                chip.rectTransform.localPosition =
                    new Vector3(cells[i].x, cells[i].y, 0f);
            }
        }
    }
}
