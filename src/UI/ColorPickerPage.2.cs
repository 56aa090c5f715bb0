/*
 * Builds and opens a popup for choosing a colour. It shows the current value, rows of clickable
 * swatches, a hex entry field, and, when asked for, a clear button. Swatches and a valid hex entry
 * both go through one local chooser, which closes the page before calling onPicked. A bad hex
 * entry keeps the page open and shows a warning instead. The swatches come from the game's palette
 * when one can be read, and from a built-in list otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI.Kit;
using UnityEngine;
using UnityEngine.UI;

namespace SharePermissions.UI;

/// <summary>
/// A small presentational page for picking another player's name colour: the game's shop
/// palette (or a built-in one), a hex input for anything exact, and an optional clear button.
/// </summary>
internal static class ColorPickerPage
{
    /// <summary>
    /// The width of a swatch row and the wrap width of the hex warning.
    /// </summary>
    private const float ContentWidth = 250f;
    private const float SwatchSize = 34f;
    /// <summary>
    /// 4 units between swatches. A full row of six reaches 5 × 38 + 34 = 224, inside ContentWidth.
    /// </summary>
    private const float SwatchPitch = 38f;
    private const int SwatchesPerRow = 6;

    internal static void Open(string title, string description, Color current,
        Action<Color> onPicked, string clearCaption = null, Action onClear = null)
    {
        // The page's own callback does nothing, and each choice is handled by the buttons below.
        KitPopupPage page = MenuUiHelpers.CreatePage(title, () => { });
        MenuUiHelpers.AddLabel(page, description);

        // The current colour, its caption drawn in a legible version of it.
        string hex = NameColors.ToHex(current);
        string legibleHex = NameColors.ToHex(NameColors.Legible(current));
        MenuUiHelpers.AddLabel(page,
            $"<size=75%><color=#6f7d88>{Loc.T("Current")}</color>  <color=#{legibleHex}>#{hex}</color></size>");

        // Closing before the callback means the page is already gone when onPicked runs.
        void Choose(Color color)
        {
            MenuUiHelpers.ClosePage(page);
            onPicked(color);
        }

        foreach (IReadOnlyList<Color> row in Rows(Palette()))
            AddSwatchRow(page, row, Choose);

        AddHexInput(page, current, Choose);

        // The clear button appears only when both its caption and its action are supplied.
        if (onClear != null && clearCaption != null)
            MenuUiHelpers.AddScrollViewButton(page, clearCaption, () =>
            {
                MenuUiHelpers.ClosePage(page);
                onClear();
            }, null);

        MenuUiHelpers.OpenPage(page);
    }

    private static void AddSwatchRow(KitPopupPage page, IReadOnlyList<Color> colors, Action<Color> onChoose)
    {
        // The swatches sit at explicit local positions inside a row of fixed size.
        page.AddElementToScrollView(scrollView =>
        {
            GameObject go = new("SharePermissions_SwatchRow", typeof(RectTransform));
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(scrollView, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;
            rect.sizeDelta = new Vector2(ContentWidth, SwatchSize);

            for (int i = 0; i < colors.Count; i++)
            {
                Color color = colors[i];
                // color is a fresh variable on each pass, so every swatch reports its own colour.
                KitButton swatch = MenuKit.CreateREPOButton("", () => onChoose(color), rect,
                    new Vector2(i * SwatchPitch, 0f));
                MenuUiHelpers.PinButtonSize(swatch, new Vector2(SwatchSize, SwatchSize));
                StyleSwatch(swatch, color);
            }
            return rect;
        }, 0f, 2f);
    }

    private static void StyleSwatch(KitButton button, Color color)
    {
        Image image = button.GetComponent<Image>();
        if (image != null)
        {
            image.color = color;
            image.raycastTarget = true;
        }
        if (button.menuButton == null) return;
        button.menuButton.resizeButton = false;
        button.menuButton.customColors = true;
        // Normal shows the colour dimmed, hover shows it at full strength, and click pushes it
        // almost to white.
        button.menuButton.colorNormal = NameColors.Dimmed(color, 0.75f);
        button.menuButton.colorHover = color;
        button.menuButton.colorClick = Color.Lerp(color, Color.white, 0.95f);
    }

    private static void AddHexInput(KitPopupPage page, Color current, Action<Color> onChoose)
    {
        // The hint is created after the input, so the submit handler reads this variable when it
        // fires and checks it for null first.
        KitLabel hintLabel = null;
        page.AddElementToScrollView(scrollView =>
        {
            KitInputField input = MenuKit.CreateREPOInputField(Loc.T("Hex"), val =>
            {
                // An invalid entry is logged, the hint becomes an orange warning, and the label is
                // re-wrapped and the scroll view refreshed so the new height is laid out.
                if (NameColors.TryParseHex(val, out Color color))
                {
                    onChoose(color);
                }
                else
                {
                    Plugin.Logger.LogInfo($"Name color ignored: '{val}' is not a #RRGGBB value");
                    if (hintLabel != null)
                    {
                        string message = $"<size=75%><color=#ffa726>{Loc.T("That is not a #RRGGBB color. Fix it and press enter.")}</color></size>";
                        hintLabel.labelTMP.text = message;
                        MenuUiHelpers.SizeWrappedLabel(hintLabel, message, ContentWidth);
                        if (page != null && page.scrollView != null) page.scrollView.UpdateElements();
                    }
                }
            }, scrollView, Vector2.zero, true, "#" + NameColors.ToHex(current));
            input.labelTMP.fontSize = 14f;
            return input.rectTransform;
        }, 4f, 2f);
        hintLabel = MenuUiHelpers.AddLabel(page, $"<size=75%><color=#6f7d88>{Loc.T("Or type a color as #RRGGBB and press enter.")}</color></size>", out _);
    }

    private static IEnumerable<IReadOnlyList<Color>> Rows(IReadOnlyList<Color> colors)
    {
        // Example: 16 colours give rows of 6, 6 and 4.
        for (int start = 0; start < colors.Count; start += SwatchesPerRow)
            yield return colors.Skip(start).Take(SwatchesPerRow).ToList();
    }

    /// <summary>Used when the game's own palette cannot be read.</summary>
    private static readonly IReadOnlyList<Color> FallbackPalette = new[]
    {
        ModStyle.RoleHost, ModStyle.RoleModerator, ModStyle.RoleModUser, ModStyle.RoleNone,
        ModStyle.SevBan, ModStyle.SevRevoke, ModStyle.SevGrant, ModStyle.SevFlood,
        Color.white, Color.red, Color.green, Color.blue,
        Color.yellow, Color.cyan, Color.magenta, Color.gray
    };

    /// <summary>The game's own shop palette, in its own shop order.</summary>
    private static IReadOnlyList<Color> Palette()
    {
        // MetaManager is the game's, so reading it is guarded. If it yields
        // nothing, the built-in palette stands in.
        try
        {
            IReadOnlyList<Color> game = GamePaletteRaw();
            // An empty game palette falls back the same way a failure does.
            if (game.Count > 0) return game;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"[SharePermissions] Game color palette unreadable, using the built-in one: {e.Message}");
        }
        return FallbackPalette;
    }

    /// <remarks>
    /// Kept out of Palette and never inlined, so a failure to reach the game's
    /// types surfaces inside Palette's guard.
    /// </remarks>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static IReadOnlyList<Color> GamePaletteRaw()
    {
        // No instance or no colour list yields an empty list, which Palette then replaces.
        MetaManager game = MetaManager.instance;
        if (game == null || game.colors == null) return Array.Empty<Color>();
        // Shop order.
        List<SemiColor> order = game.colorsUIOrder;
        // Colours are sorted by their place in colorsUIOrder. One missing from that list gets -1
        // and sorts first. With no order list, every key is 0 and the stable sort keeps the
        // colours' own order.
        return game.colors.Where(c => c != null).OrderBy(c => order != null ? order.IndexOf(c) : 0)
            .Select(c => c.color).ToList();
    }
}
