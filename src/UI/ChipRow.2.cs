using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SharePermissions.UI.Kit;

namespace SharePermissions.UI;

/// <summary>
/// A row of command chips that wrap onto another line when they run out of width.
/// <see cref="Relayout"/> packs greedily: a chip starts on the next line only when it
/// would overrun, and a line is never left empty. Only the chips that are showing take room.
/// </summary>
internal sealed class ChipRow
{
    private const float Gap = 10f;
    /// <summary>
    /// Layout runs in float32 against unrounded widths, so a line sized to exactly the width
    /// could read a hair over it and break. Half a pixel of slack keeps it on one line.
    /// </summary>
    private const float WrapSlack = 0.5f;

    internal readonly RectTransform rectTransform;
    private readonly float width;
    private readonly float lineHeight;
    private readonly bool justify;
    private readonly List<KitButton> chips = new();

    /// <summary>
    /// The index is the creation index, and the rect is returned whether or not the chip is
    /// showing.
    /// </summary>
    internal RectTransform ChipRect(int index) => chips[index].rectTransform;

    private ChipRow(RectTransform rect, float width, float lineHeight, bool justify)
    {
        rectTransform = rect;
        this.width = width;
        this.lineHeight = lineHeight;
        this.justify = justify;
    }

    /// <summary>
    /// `count` chips on a block that is `width` wide and `lineHeight` per line.
    /// `justify` spreads the gaps so a single line ends on the right edge; it has no effect
    /// once the chips wrap.
    /// </summary>
    internal static ChipRow Create(Transform parent, float width, float lineHeight, float fontSize, int count, Action<int> onPick, bool justify = false)
    {
        GameObject go = new("Chips", typeof(RectTransform));
        RectTransform rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = Vector2.zero;
        rect.pivot = Vector2.zero;
        rect.sizeDelta = new Vector2(width, lineHeight);
        ChipRow row = new(rect, width, lineHeight, justify);
        for (int i = 0; i < count; i++)
        {
            int index = i;
            KitButton chip = MenuKit.CreateREPOButton("", () => onPick(index), rect, Vector2.zero);
            chip.labelTMP.richText = true;
            chip.labelTMP.enableAutoSizing = false;
            chip.labelTMP.fontSize = fontSize;
            chip.labelTMP.margin = Vector4.zero;
            row.chips.Add(chip);
        }
        return row;
    }

    /// <summary>Set one chip's caption and whether it shows. The caller owns wording and state.</summary>
    internal void SetChip(int index, string caption, bool visible)
    {
        KitButton chip = chips[index];
        chip.labelTMP.text = caption;
        if (chip.gameObject.activeSelf != visible) chip.gameObject.SetActive(visible);
    }

    /// <summary>
    /// Sizes every shown chip to its caption, counts the lines they wrap onto, sizes the block
    /// to match, and places each chip and its hit area. Hidden chips take no room.
    /// </summary>
    internal void Relayout()
    {
        List<Vector2> sizes = new(chips.Count);
        int lines = 1;
        float lineWidth = 0f;

        foreach (KitButton chip in chips)
        {
            // Hidden chips keep a zero size so that sizes stays index-aligned with chips.
            if (!chip.gameObject.activeSelf) { sizes.Add(Vector2.zero); continue; }
            // Round up and add a little room so the label is not clipped by fractional widths.
            float cellWidth = Mathf.Ceil(chip.GetLabelSize().x) + 4f;
            // The lineWidth > 0 guard lets a chip wider than the whole row still start an empty
            // line instead of wrapping forever.
            if (lineWidth > 0f && lineWidth + cellWidth > width + WrapSlack)
            {
                lines++;
                lineWidth = 0f;
            }
            sizes.Add(new Vector2(cellWidth, lineHeight));
            // The running width includes a trailing gap; the test above adds only the next chip's
            // width, so the gap in front of it counts while the final gap does not.
            lineWidth += cellWidth + Gap;
        }

        float height = lines * lineHeight;
        rectTransform.sizeDelta = new Vector2(width, height);

        // Justify only a single line: the width left over is spread over the gaps between shown chips.
        float gap = Gap;
        if (justify && lines == 1)
        {
            int shown = 0;
            float totalWidth = 0f;
            foreach (Vector2 size in sizes) if (size.x > 0f) { shown++; totalWidth += size.x; }
            // The spread gap never drops below Gap. Example: width 250 with three chips totalling
            // 190 gives (250 - 190) / 2 = 30 per gap.
            if (shown > 1) gap = Mathf.Max(Gap, (width - totalWidth) / (shown - 1));
        }

        int line = 0;
        float x = 0f;
        for (int i = 0; i < chips.Count; i++)
        {
            KitButton chip = chips[i];
            if (!chip.gameObject.activeSelf) continue;
            float wanted = sizes[i].x;
            // The same wrap and slack as above, so the hit areas break where the line count did.
            if (x > 0f && x + wanted > width + WrapSlack) { line++; x = 0f; }
            // The hit area is the measured cell width and lineHeight tall, not the label's own
            // rect.
            chip.overrideButtonSize = sizes[i];
            chip.rectTransform.localPosition = new Vector3(x, height - (line + 1) * lineHeight, 0f);
            x += wanted + gap;
        }
    }
}
