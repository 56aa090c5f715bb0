/*
 * Lays out a popup page's buttons and labels in one horizontal row between ModStyle.BandLeft and
 * ModStyle.BandRight. Slots are registered through Add, kept sorted by their order value, and laid
 * out by Apply. Apply measures each active caption at TextSize and shrinks the font when the
 * captions and gaps overflow the band. It then spreads the slots across the band with
 * TabBandLayout, gives every slot the tallest height, and nudges the slots vertically so their
 * caption baselines sit on one line. Relayout runs Apply at once and again on the next two
 * LateUpdate calls.
 */
using SharePermissions.UI.Kit;
using TMPro;
using UnityEngine;

namespace SharePermissions.UI;

internal sealed class BandRow : MonoBehaviour
{
    /// <summary>
    /// Number of LateUpdate calls after Relayout that run Apply again.
    /// </summary>
    private const int SettleFramesPerChange = 2;
    private const float TextSize = 16f;
    private const float TabGap = 6f;
    private const float RowCenterY = 20f;

    /// <summary>
    /// Kept sorted by Order. Entries whose Unity objects were destroyed are pruned at the start of
    /// each Apply.
    /// </summary>
    private readonly System.Collections.Generic.List<Slot> slots = new System.Collections.Generic.List<Slot>();

    /// <summary>
    /// Counts down once per LateUpdate. Apply runs on each of those frames until the count reaches
    /// zero.
    /// </summary>
    private int settleFrames;

    /// <summary>
    /// Reuses a BandRow found on the page, so repeated calls share one slot list. A component is
    /// only added when none is found.
    /// </summary>
    internal static BandRow For(SharePermissions.UI.Kit.KitPopupPage page)
    {
        BandRow row = page.GetComponent<BandRow>();
        return row != null ? row : page.gameObject.AddComponent<BandRow>();
    }

    internal void Add(SharePermissions.UI.Kit.KitButton button, int order, string? reserve = null)
    {
        // Buttons keep their KitButton reference so Apply sizes them through
        // MenuUiHelpers.PinButtonSize rather than by setting the rects directly.
        Add(button.rectTransform, button.labelTMP, button, order, reserve);
    }

    internal void Add(KitLabel label, int order, string? reserve = null)
    {
        Add(label.rectTransform, label.labelTMP, null, order, reserve);
    }

    /// <summary>
    /// A non-null reserve string is measured in place of the label's current text, so the slot's
    /// width is based on that string.
    /// </summary>
    private void Add(RectTransform rect, TextMeshProUGUI label, SharePermissions.UI.Kit.KitButton? button, int order, string? reserve)
    {
        slots.Add(new Slot
        {
            Rect = rect,
            Label = label,
            Button = button,
            Order = order,
            Reserve = reserve
        });
        // List.Sort is not stable, so slots with equal order have no guaranteed relative position.
        slots.Sort((Slot a, Slot b) => a.Order.CompareTo(b.Order));
    }

    internal void Relayout()
    {
        settleFrames = SettleFramesPerChange;
        Apply();
    }

    private void LateUpdate()
    {
        if (settleFrames <= 0)
            return;
        settleFrames--;
        Apply();
    }

    private void Apply()
    {
        // Unity's overloaded == treats destroyed components as null, so slots whose rect or label
        // was destroyed are dropped permanently here.
        slots.RemoveAll((Slot s) => s.Rect == null || s.Label == null);

        System.Collections.Generic.List<Slot> live = new System.Collections.Generic.List<Slot>();
        foreach (Slot s in slots)
        {
            // Inactive slots stay in the list and return to the row on a later Apply once they are
            // active again.
            if (s.Rect!.gameObject.activeInHierarchy)
                live.Add(s);
        }
        if (live.Count == 0)
            return;

        Vector2[] sizes = new Vector2[live.Count];

        float naturalTotal = MeasureAll(live, TextSize, sizes);

        float gap = TabGap;
        float barWidth = ModStyle.BandRight - ModStyle.BandLeft;
        if (barWidth <= 0f)
            return;
        // Between n slots there are n - 1 gaps. For example, a 400-unit band with three slots and
        // a gap of 6 leaves 388 units for text.
        float contentWidth = barWidth - gap * (live.Count - 1);
        float scale = TabBandLayout.FitScale(naturalTotal, contentWidth);
        // Measures again at the reduced font size, so the widths and heights come from the smaller
        // text rather than from scaling the first measurement.
        if (scale < 1f)
            MeasureAll(live, TextSize * scale, sizes);

        float[] widths = new float[live.Count];
        for (int i = 0; i < live.Count; i++)
            widths[i] = sizes[i].x;

        // Every slot gets the tallest measured height, so the rects share one height.
        float height = 0f;
        for (int i = 0; i < live.Count; i++)
            height = Mathf.Max(height, sizes[i].y);

        float[] lefts = TabBandLayout.SpreadBandLeftEdges(widths, ModStyle.BandLeft, ModStyle.BandRight, gap);

        for (int i = 0; i < live.Count; i++)
        {
            Slot s = live[i];
            if (s.Button != null)
                MenuUiHelpers.PinButtonSize(s.Button, new Vector2(widths[i], height));
            else
            {
                // Plain labels have no button helper, so both the slot rect and the text rect are
                // sized here.
                s.Rect!.sizeDelta = new Vector2(widths[i], height);
                s.Label!.rectTransform.sizeDelta = new Vector2(widths[i], height);
            }
            s.Rect!.localPosition = new Vector3(lefts[i], RowCenterY, 0f);
        }

        // Runs after positioning because CaptionCentre reads the localPosition just set.
        AlignCaptionsToOneLine(live);
    }

    /// <summary>
    /// Moves each slot vertically so its caption line matches the median of all caption lines. A
    /// single slot is left alone.
    /// </summary>
    private static void AlignCaptionsToOneLine(System.Collections.Generic.List<Slot> live)
    {
        if (live.Count < 2)
            return;

        float[] centres = new float[live.Count];
        for (int i = 0; i < live.Count; i++)
            centres[i] = CaptionCentre(live[i]);

        float[] sorted = (float[])centres.Clone();
        System.Array.Sort(sorted);
        // For an even count this picks the upper middle value. For example, centres 1, 2, 5 and 9
        // give sorted[2] = 5.
        float line = sorted[sorted.Length / 2];

        for (int i = 0; i < live.Count; i++)
        {
            float nudge = line - centres[i];
            // Shifts under 0.01 units are skipped, which avoids rewriting positions that already
            // match.
            if (Mathf.Abs(nudge) < 0.01f)
                continue;
            RectTransform rect = live[i].Rect!;
            rect.localPosition = new Vector3(rect.localPosition.x, rect.localPosition.y + nudge, rect.localPosition.z);
        }
    }

    /// <summary>
    /// Returns the caption's line position in the row's space: the slot's y, plus the label's
    /// offset within the slot, plus a position inside the label.
    /// </summary>
    private static float CaptionCentre(Slot s)
    {
        TextMeshProUGUI label = s.Label!;
        RectTransform labelRect = label.rectTransform;
        // Rebuilds the mesh so textInfo and textBounds reflect the current text and font size.
        label.ForceMeshUpdate();
        TMP_TextInfo info = label.textInfo;
        float within;
        // Prefers the baseline of the first text line. When no lines exist it falls back to the
        // centre of the text bounds, then to the centre of the label rect.
        if (info != null && info.lineCount > 0)
            within = info.lineInfo[0].baseline;
        else if (label.textBounds.extents.y > 0f)
            within = label.textBounds.center.y;
        else
            within = labelRect.rect.center.y;
        return s.Rect!.localPosition.y + labelRect.localPosition.y + within;
    }

    /// <summary>
    /// Writes each slot's preferred size into sizes in place and returns the sum of the widths.
    /// Each label keeps the font size, left-middle alignment and disabled auto sizing set here.
    /// </summary>
    private static float MeasureAll(System.Collections.Generic.List<Slot> live, float fontSize, Vector2[] sizes)
    {
        float total = 0f;
        for (int i = 0; i < live.Count; i++)
        {
            Slot s = live[i];
            TextMeshProUGUI label = s.Label!;
            label.enableAutoSizing = false;
            label.alignment = TextAlignmentOptions.MidlineLeft;
            label.fontSize = fontSize;
            label.ForceMeshUpdate();
            sizes[i] = label.GetPreferredValues(s.Reserve ?? label.text);
            total += sizes[i].x;
        }
        return total;
    }

    /// <summary>
    /// Nullable fields reflect that the referenced Unity objects may be destroyed while the slot is
    /// still listed.
    /// </summary>
    private sealed class Slot
    {
        internal RectTransform? Rect;
        internal TextMeshProUGUI? Label;
        internal SharePermissions.UI.Kit.KitButton? Button;
        internal int Order;
        internal string? Reserve;
    }
}
