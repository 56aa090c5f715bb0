using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI.Kit;

namespace SharePermissions.UI
{
    /// <summary>
    /// One of our own menu pages for picking a color: a grid of swatches and a text box.
    ///
    /// The swatches come from the game's own palette, in the order of MetaManager.colorsUIOrder. If the game's
    /// object cannot be read, a built-in palette of 16 colours is used instead, so the picker is never empty.
    /// Picking a swatch, entering a valid hex or pressing the clear button closes the page and hands the result
    /// to the caller.
    /// </summary>
    internal static class ColorPickerPage
    {
        /// <summary>
        /// Sixteen colours make rows of six, six and four.
        /// </summary>
        private static readonly IReadOnlyList<Color> FallbackPalette = new[]
        {
            ModStyle.RoleHost, ModStyle.RoleModerator, ModStyle.RoleModUser, ModStyle.RoleNone,
            ModStyle.SevBan, ModStyle.SevRevoke, ModStyle.SevGrant, ModStyle.SevFlood,
            Color.white, Color.red, Color.green, Color.blue,
            Color.yellow, Color.cyan, Color.magenta, Color.gray,
        };

        /// <summary>
        /// Six swatches a row. A swatch is 34 wide and laid out at a pitch of 38 points, which leaves a gap between
        /// swatches.
        /// </summary>
        private const float ContentWidth = 250f;
        /// <summary>
        /// Six swatches at a pitch of 38 end at 5 × 38 + 34 = 224, inside the 250-wide row.
        /// </summary>
        private const float SwatchSize = 34f;
        private const float SwatchPitch = 38f;
        private const int SwatchesPerRow = 6;

        /// <summary>
        /// <paramref name="onBack"/> runs once, when the page is left, whether by Back or by a choice.
        /// </summary>
        internal static void Open(string title, string description, Color current,
            Action<Color> onPicked, string? clearCaption = null, Action? onClear = null, Action? onBack = null)
        {
            // Back is handed to the page and also called after each choice; the flag keeps onBack
            // to a single run, whichever comes first.
            bool backDone = false;
            void Back()
            {
                if (backDone) return;
                backDone = true;
                onBack?.Invoke();
            }

            KitPopupPage page = MenuUiHelpers.CreatePage(title, Back, false);

            MenuUiHelpers.AddLabel(page, description);
            string? hex = NameColors.ToHex(current);
            // The hex text names the exact colour but is tinted with its Legible form rather than
            // the colour itself.
            string? legible = NameColors.ToHex(NameColors.Legible(current));
            MenuUiHelpers.AddLabel(page,
                "<size=75%><color=#6f7d88>" + Loc.T("Current") + "</color>  <color=#" + legible + ">#" + hex + "</color></size>");
            foreach (IReadOnlyList<Color> row in Rows(Palette()))
                AddSwatchRow(page, row, color =>
                {
                    // The page closes before the result is handed over, and onBack runs last,
                    // after the caller has the colour.
                    MenuUiHelpers.ClosePage(page);
                    onPicked(color);
                    Back();
                });

            AddHexInput(page, current, color =>
            {
                MenuUiHelpers.ClosePage(page);
                onPicked(color);
                Back();
            });

            // The clear button needs both its caption and its action; either one alone adds
            // nothing.
            if (onClear != null && clearCaption != null)
            {
                MenuUiHelpers.AddScrollViewButton(page, clearCaption, () =>
                {
                    MenuUiHelpers.ClosePage(page);
                    onClear();
                    Back();
                });
            }

            MenuUiHelpers.OpenPage(page);
        }

        /// <summary>
        /// One row of swatches, laid out left to right at a fixed pitch.
        /// </summary>
        private static void AddSwatchRow(KitPopupPage page,
            IReadOnlyList<Color> colors, Action<Color> onChoose)
        {
            page.AddElementToScrollView(scrollView =>
            {
                var row = new GameObject("SharePermissions_SwatchRow", typeof(RectTransform));
                var rect = (RectTransform)row.transform;
                rect.SetParent(scrollView, false);
                // Zero anchors and pivot measure each swatch's offset from the row's bottom-left
                // corner, so the fourth swatch (i = 3) sits at x = 114.
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.zero;
                rect.pivot = Vector2.zero;
                rect.sizeDelta = new Vector2(ContentWidth, SwatchSize);

                for (int i = 0; i < colors.Count; i++)
                {
                    // A local for each pass, so each click handler keeps its own colour; capturing
                    // i would hand every swatch the value i has after the loop.
                    Color color = colors[i];
                    KitButton button = MenuKit.CreateREPOButton("", () => onChoose(color), rect,
                        new Vector2(i * SwatchPitch, 0f));
                    MenuUiHelpers.PinButtonSize(button, new Vector2(SwatchSize, SwatchSize));
                    StyleSwatch(button, color);
                }

                return rect;
            }, 0f, 2f);
        }

        /// <summary>
        /// A swatch is its colour on its background, dimmed while it sits, the full colour while it is aimed at and
        /// nearly white while pressed.
        /// </summary>
        private static void StyleSwatch(KitButton button, Color color)
        {
            var background = button.GetComponent<Image>();
            if (background != null)
            {
                background.color = color;
                background.raycastTarget = true;
            }

            MenuButton? menuButton = button.menuButton;
            if (menuButton == null) return;
            menuButton!.resizeButton = false;
            menuButton.customColors = true;
            menuButton.colorNormal = NameColors.Dimmed(color, 0.75f);
            menuButton.colorHover = color;
            // Pressed is 95% of the way to white, so pure red shows as (1, 0.95, 0.95).
            menuButton.colorClick = Color.Lerp(color, Color.white, 0.95f);
        }

        /// <summary>
        /// A text box at the end of the list, for a colour the swatches do not hold. A hex that does
        /// not read as a colour is said on the same page, which stays open for another try.
        /// </summary>
        private static void AddHexInput(KitPopupPage page,
            Color current, Action<Color> onChoose)
        {
            // The hint row is added only after this element, so the submit handler reads it
            // through this variable and stops early while it is still null.
            KitLabel? hint = null;

            page.AddElementToScrollView(scrollView =>
            {
                string placeholder = Loc.T("Hex");
                var input = MenuKit.CreateREPOInputField(placeholder, value =>
                {
                    if (NameColors.TryParseHex(value, out Color color))
                    {
                        onChoose(color);
                        return;
                    }

                    // A bad value leaves the page open; only the hint text changes.
                    Plugin.Logger.LogInfo("Name color ignored: '" + value + "' is not a #RRGGBB value");
                    if (hint == null) return;
                    string? message = "<size=75%><color=#ffa726>" +
                        Loc.T("That is not a #RRGGBB color. Fix it and press enter.") + "</color></size>";
                    hint!.labelTMP!.text = message;
                    MenuUiHelpers.SizeWrappedLabel(hint, message, ContentWidth);
                    // Lays the list out again so the hint's new wrapped height is taken into
                    // account.
                    if (page != null && page!.scrollView != null) page.scrollView.UpdateElements();
                }, scrollView, default, true,
                    "#" + NameColors.ToHex(current),
                    "");
                input.labelTMP!.fontSize = 14f;
                return input.rectTransform;
            }, 4f, 2f);

            // Added after the input, so it sits below it.
            hint = MenuUiHelpers.AddLabel(page,
                "<size=75%><color=#6f7d88>" + Loc.T("Or type a color as #RRGGBB and press enter.") + "</color></size>",
                out KitScrollRow _);
        }

        private static IEnumerable<IReadOnlyList<Color>> Rows(IReadOnlyList<Color> colors)
        {
            // Each row is copied to a list; an empty palette yields no rows.
            for (int start = 0; start < colors.Count; start += SwatchesPerRow)
                yield return colors.Skip(start).Take(SwatchesPerRow).ToList();
        }

        /// <summary>
        /// The game's palette, in its own UI order, or the built-in one when its object cannot be
        /// read.
        /// </summary>
        private static IReadOnlyList<Color> Palette()
        {
            try
            {
                IReadOnlyList<Color> colors = GamePaletteRaw();
                // An empty game palette falls back as well, not only a failed read.
                if (colors.Count > 0) return colors;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("[SharePermissions] Game color palette unreadable, using the built-in one: " + ex.Message);
            }

            return FallbackPalette;
        }

        /// <summary>Reads the game's palette; kept apart so a failure is caught by <see cref="Palette"/>.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static IReadOnlyList<Color> GamePaletteRaw()
        {
            MetaManager? meta = MetaManager.instance;
            if (meta == null || meta.colors == null) return Array.Empty<Color>();
            List<SemiColor>? order = meta.colorsUIOrder;
            // Null entries are dropped before .color is read. A colour missing from colorsUIOrder
            // gets index -1 and sorts first; with no order every key is 0, and OrderBy, being
            // stable, keeps the game's list order.
            return meta.colors
                .Where(c => c != null)
                .OrderBy(c => order != null ? order.IndexOf(c) : 0)
                .Select(c => c.color)
                .ToList();
        }
    }
}
