using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SharePermissions.UI.Kit;

namespace SharePermissions.UI;

/// <summary>
/// A tab strip in the visual language of this panel: flat cells, an accent that appears on the
/// active cell and only on the active cell, above a thin rule that runs the whole width.
///
/// KitButton is the shared chassis. This band takes it, switches off TMP's automatic font sizing,
/// and hangs the panel's own face on it.
/// </summary>
internal sealed class FlatTabBand
{
    // No gutter. A gap between cells would show the panel behind it, an unfilled rectangle
    // between every tab.
    private const float Gap = 0f;
    private const float RuleHeight = 1f;
    private const float BarHeight = 2.5f;
    // The active cell's fill is a rounded box. It merely fills; no outline joins it.
    private const float PanelRadius = 3f;
    // The caption at rest, as a #rrggbb written into the label: secondary while staying legible.
    private const string RestInkHex = "#8a94a0";

    // The rule is the accent at reduced strength, so the band is traced once rather than boxed in.
    // The active cell's fill is fainter still.
    private static readonly Color Rule = new Color(ModStyle.RoleModerator.r, ModStyle.RoleModerator.g, ModStyle.RoleModerator.b, 0.35f);
    private static readonly Color ActiveFill = new Color(ModStyle.RoleModerator.r, ModStyle.RoleModerator.g, ModStyle.RoleModerator.b, 0.16f);

    /// <summary>
    /// Parallel arrays, one slot per cell, all indexed by the cell's position from the left.
    /// </summary>
    private readonly KitButton[] buttons;
    private readonly GameObject?[] panels;
    private readonly GameObject?[] bars;

    private FlatTabBand(int count)
    {
        buttons = new KitButton[count];
        panels = new GameObject[count];
        bars = new GameObject[count];
    }

    internal int Count => buttons.Length;

    /// <summary>
    /// Builds the band under <paramref name="parent"/>, its cell border at <paramref name="origin"/>.
    /// It occupies <paramref name="span"/> wide and <paramref name="height"/> tall, equal cells
    /// across, the leftmost at the origin; the caption fits its cell by TabBandLayout's policy.
    /// <paramref name="onPick"/> receives the picked cell's index.
    /// </summary>
    internal static FlatTabBand Create(
        Transform parent, Vector2 origin, float span, float height,
        string[] captions, System.Action<int> onPick, float captionPad)
    {
        var band = new FlatTabBand(captions.Length);
        // With no captions there is no rule and no cell, and this return also keeps the width
        // division below from dividing by zero.
        if (captions.Length == 0) return band;

        // Equal cells across the span, for example a span of 300 with three captions and no gap
        // gives 100 per cell.
        float cell = (span - Gap * (captions.Length - 1)) / captions.Length;
        var d = new Vector2(cell, height);
        // Widest caption measured at 15 pt. It is only known once every cell is built, so the
        // shared size is set after the loop.
        float natural = 0f;

        var ruleRect = HeadPreview.NewRect("SP Tab Rule", parent);
        ruleRect.anchorMin = ruleRect.anchorMax = Vector2.zero;
        ruleRect.pivot = Vector2.zero;
        ruleRect.sizeDelta = new Vector2(span, RuleHeight);
        ruleRect.localPosition = new Vector3(origin.x, origin.y, 0f);
        var rule = ruleRect.gameObject.AddComponent<RoundedBoxGraphic>();
        rule.raycastTarget = false;
        rule.Radius = 0f;
        rule.color = Rule;

        for (int i = 0; i < captions.Length; i++)
        {
            int index = i;
            var button = MenuKit.CreateREPOButton(captions[i], () => onPick(index), parent, origin);

            var tmp = button.labelTMP;
            // Auto sizing would override fontSize, which the shared size below must control.
            tmp.enableAutoSizing = false;
            tmp.richText = true;
            tmp.fontSize = 15f;
            tmp.enableWordWrapping = false;
            tmp.margin = Vector4.zero;
            // Measured at 15 pt, the same base the shared size below is scaled from.
            natural = Mathf.Max(natural, tmp.GetPreferredValues(captions[i]).x);

            MenuUiHelpers.PinButtonSize(button, d);

            // The active cell's panel: the band's look, holding no handler of its own.
            var panelRect = HeadPreview.NewRect("Tab", button.rectTransform);
            // First sibling renders first, so the active fill sits behind the caption.
            panelRect.SetAsFirstSibling();
            panelRect.anchorMin = Vector2.zero;
            panelRect.anchorMax = Vector2.one;
            panelRect.offsetMin = panelRect.offsetMax = Vector2.zero;
            var panel = panelRect.gameObject.AddComponent<RoundedBoxGraphic>();
            panel.raycastTarget = false;
            panel.Radius = PanelRadius;
            panel.color = ActiveFill;
            band.panels[i] = panelRect.gameObject;

            // The accent bar along the active cell's lower edge, a child of the cell so it moves
            // and scales with it.
            var bar = HeadPreview.NewRect("Tab Bar", button.rectTransform);
            // Index 1 assumes the panel was just made sibling 0, so this must follow the
            // SetAsFirstSibling call above.
            bar.SetSiblingIndex(1); // above the panel, beneath the caption
            bar.anchorMin = Vector2.zero;
            bar.anchorMax = new Vector2(1f, 0f);
            bar.pivot = Vector2.zero;
            bar.offsetMin = Vector2.zero;
            bar.offsetMax = new Vector2(0f, BarHeight);
            var accent = bar.gameObject.AddComponent<RoundedBoxGraphic>();
            accent.raycastTarget = false;
            accent.Radius = 0f;
            accent.color = ModStyle.RoleModerator;
            band.bars[i] = bar.gameObject;

            tmp.alignment = TextAlignmentOptions.Midline;
            tmp.overflowMode = TextOverflowModes.Overflow; // nothing is ever cut off
            var labelRect = tmp.rectTransform;
            labelRect.anchorMin = labelRect.anchorMax = Vector2.zero;
            labelRect.pivot = Vector2.zero;
            labelRect.sizeDelta = d;
            labelRect.localPosition = Vector3.zero;

            // Cell i starts i cells right of the origin, so with 100-wide cells and i = 2 it
            // starts at origin.x + 200.
            button.rectTransform.localPosition = new Vector3(origin.x + i * (cell + Gap), origin.y, 0f);
            band.buttons[i] = button;
        }

        // Every cell shrinks together: the widest caption sets one size for all, so the captions
        // stay matched across cells.
        float size = 15f * TabBandLayout.FitScale(natural, cell - 2f * captionPad);
        foreach (var button in band.buttons) button.labelTMP.fontSize = size;

        return band;
    }

    /// <summary>
    /// Shows the <paramref name="active"/> cell's face and recolours every caption: accent ink on
    /// the active cell, secondary on the others.
    /// </summary>
    internal void Paint(int active, System.Func<int, string> caption)
    {
        for (int i = 0; i < buttons.Length; i++)
        {
            if (buttons[i] == null) continue;
            // An active index outside 0..Count-1 leaves every cell inactive and every caption in
            // the rest ink.
            bool on = i == active;
            if (panels[i] != null) panels[i]!.SetActive(on);
            if (bars[i] != null) bars[i]!.SetActive(on);
            // Inline <color> rather than labelTMP.color: the tag rides inside the text and
            // survives the kit repainting its label's colour.
            buttons[i].labelTMP.text = "<color=" + (on ? "#66b2ff" : RestInkHex) + ">" + caption(i) + "</color>";
        }
    }
}
