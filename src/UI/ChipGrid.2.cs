/*
 * Draws a fixed set of selectable chip buttons in a uniform grid, each with a rounded fill under
 * its caption. Create builds every chip once, and the chip count never changes afterwards. SetChip
 * only records a chip's caption, picked state and tint and shows or hides it. Relayout applies all
 * of that: it measures the visible captions at the base size, fits one shared size with
 * ChipGridLayout, and places the cells row by row. Captions and colours appear only after
 * Relayout, so call it after any batch of SetChip calls.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SharePermissions.UI.Kit;

namespace SharePermissions.UI;

/// <summary>
/// A grid of bordered state chips: several caption cells, any of them marked as picked.
/// It holds no menu semantics, only the layout: fit one type size to the widest visible
/// caption, store the captions, lay the cells out.
///
/// Border fill and caption colour follow the state, and a cell may take its own tint.
/// One type size serves every visible caption, so the cells match. A cell may be hidden,
/// and hidden cells take no room. Call <see cref="Relayout"/> after changing chips.
/// </summary>
internal sealed class ChipGrid
{
    /// <summary>
    /// Spacing between cells both across and down, passed to both CellWidth and Cells.
    /// </summary>
    private const float Gap = 6f;
    /// <summary>
    /// Taken off both sides of a cell, so a caption must fit in the cell width less 8.
    /// </summary>
    private const float Padding = 4f;
    private const float CornerRadius = 4f;
    /// <summary>
    /// A tinted picked chip keeps only this alpha and takes its colour from the tint.
    /// </summary>
    private static readonly Color PickedFill = new(ModStyle.RoleModerator.r, ModStyle.RoleModerator.g, ModStyle.RoleModerator.b, 0.28f);
    private static readonly Color RestFill = new(1f, 1f, 1f, 0.06f);

    internal readonly RectTransform rectTransform;
    private readonly float width;
    private readonly int columns;
    private readonly float cellHeight;
    private readonly float fontSize;
    /// <summary>
    /// These five lists run in parallel, one entry per chip index, and are appended together in
    /// Create so their lengths always match.
    /// </summary>
    private readonly List<KitButton> chips = new();
    private readonly List<RoundedBoxGraphic> boxes = new();
    private readonly List<string> captions = new();
    private readonly List<bool> picked = new();
    private readonly List<Color?> tints = new();

    private ChipGrid(RectTransform rect, float width, int columns, float cellHeight, float fontSize)
    {
        rectTransform = rect;
        this.width = width;
        this.columns = columns;
        this.cellHeight = cellHeight;
        this.fontSize = fontSize;
    }

    /// <summary>
    /// The grid starts one row tall, and Relayout resizes it to its real height.
    /// </summary>
    internal static ChipGrid Create(Transform parent, float width, int columns, float cellHeight, float fontSize, int count, Action<int> onPick)
    {
        GameObject go = new("ChipGrid", typeof(RectTransform));
        RectTransform rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = Vector2.zero;
        rect.pivot = Vector2.zero;
        rect.sizeDelta = new Vector2(width, cellHeight);
        ChipGrid grid = new(rect, width, columns, cellHeight, fontSize);
        for (int i = 0; i < count; i++)
        {
            // Copy the loop variable so each click handler reports its own index, not the final
            // count.
            int index = i;
            KitButton chip = MenuKit.CreateREPOButton("", () => onPick(index), rect, Vector2.zero);
            // The cell's fill sits under the label, so the Pill goes first among the children.
            GameObject pillGo = new("Pill", typeof(RectTransform), typeof(RoundedBoxGraphic));
            RectTransform pillRect = (RectTransform)pillGo.transform;
            pillRect.SetParent(chip.rectTransform, false);
            pillRect.SetAsFirstSibling();
            pillRect.anchorMin = Vector2.zero;
            pillRect.anchorMax = Vector2.one;
            pillRect.offsetMin = pillRect.offsetMax = Vector2.zero;
            RoundedBoxGraphic box = pillGo.GetComponent<RoundedBoxGraphic>();
            // Clicks pass through the fill to the button.
            box.raycastTarget = false;
            box.Radius = CornerRadius;
            TextMeshProUGUI label = chip.labelTMP;
            label.richText = true;
            // Auto-sizing is off because Relayout gives every caption the same fitted size.
            label.enableAutoSizing = false;
            label.margin = Vector4.zero;
            label.alignment = TextAlignmentOptions.Center;
            // Without wrapping, the measured label width is the full one-line width of the
            // caption, which is what the fitting needs.
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Overflow;
            RectTransform labelRect = label.rectTransform;
            // Bottom-left anchor and pivot mean the label's sizeDelta, set in Relayout, covers the
            // chip from its origin.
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

    /// <summary>
    /// A list index outside the chip count throws. Nothing is redrawn here.
    /// </summary>
    internal void SetChip(int index, string caption, bool visible, bool isPicked, Color? tint = null)
    {
        captions[index] = caption;
        picked[index] = isPicked;
        tints[index] = tint;
        KitButton chip = chips[index];
        if (chip.gameObject.activeSelf != visible) chip.gameObject.SetActive(visible);
    }

    internal void Relayout()
    {
        List<int> shown = new();
        float widest = 0f;
        for (int i = 0; i < chips.Count; i++)
        {
            // Hidden chips are skipped, so shown lists the visible indices in order and takes no
            // room for the rest.
            if (!chips[i].gameObject.activeSelf) continue;
            shown.Add(i);
            TextMeshProUGUI label = chips[i].labelTMP;
            // Each pass re-measures the plain caption at the base size, so a size shrunk on an
            // earlier pass does not carry over.
            label.fontSize = fontSize;
            label.text = captions[i];
            label.ForceMeshUpdate();
            widest = Mathf.Max(widest, chips[i].GetLabelSize().x);
        }
        // Example: width 250, 3 columns, gap 6 gives cells of (250 - 12) / 3 ≈ 79.3, leaving about
        // 71.3 for the caption after padding.
        float cell = ChipGridLayout.CellWidth(width, columns, Gap);
        float sized = ChipGridLayout.FitFont(fontSize, widest, cell, Padding);
        (float, float)[] cells = ChipGridLayout.Cells(shown.Count, columns, width, cellHeight, Gap, out float height);
        rectTransform.sizeDelta = new Vector2(width, height);
        for (int r = 0; r < shown.Count; r++)
        {
            int i = shown[r];
            KitButton chip = chips[i];
            // A tint sets the caption colour whether or not the chip is picked. Otherwise picked
            // and unpicked chips get fixed colours.
            string colour = tints[i] is Color tint
                ? "#" + ColorUtility.ToHtmlStringRGB(tint)
                : (picked[i] ? "#66b2ff" : "#8a94a0");
            TextMeshProUGUI label = chip.labelTMP;
            label.fontSize = sized;
            label.text = $"<color={colour}>{captions[i]}</color>";
            RoundedBoxGraphic box = boxes[i];
            // An unpicked chip always gets RestFill, even when it has a tint.
            box.color = picked[i]
                ? (tints[i] is Color t ? new Color(t.r, t.g, t.b, PickedFill.a) : PickedFill)
                : RestFill;
            MenuUiHelpers.PinButtonSize(chip, new Vector2(cell, cellHeight));
            RectTransform labelRect = label.rectTransform;
            labelRect.sizeDelta = new Vector2(cell, cellHeight);
            labelRect.localPosition = Vector3.zero;
            // The cell is looked up by the chip's rank among the shown chips, not by its index, so
            // hidden chips leave no gaps.
            chip.rectTransform.localPosition = new Vector3(cells[r].Item1, cells[r].Item2, 0f);
        }
    }
}
