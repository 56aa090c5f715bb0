using System;
using SharePermissions.Core;
using SharePermissions.UI.Kit;
using UnityEngine;

namespace SharePermissions.UI;

/// <summary>The in-game language picker.</summary>
/// <remarks>
/// Every option is drawn in the language it belongs to ("日本語", "Русский") rather than
/// translated into the active language, in the order of <see cref="LocTable.PickerOrder"/>.
/// The current language is highlighted; picking any option closes the page before the
/// choice is handed on.
/// </remarks>
internal static class LanguagePickerPage
{
    /// <summary>
    /// The page is rebuilt on every open, so the highlight always reflects the current language
    /// that was passed in.
    /// </summary>
    internal static void Open(Language current, Action<Language> onPicked)
    {
        // The empty callback means the page itself does nothing when it closes. Only a pick hands
        // a value back.
        var page = MenuUiHelpers.CreatePage(Loc.T("Language"), delegate { });

        MenuUiHelpers.AddLabel(page, Loc.T("Only this mod's own text changes. The game's text is unaffected."));

        foreach (Language lang in LocTable.PickerOrder)
            AddLanguageRow(page, lang, isCurrent: lang == current, picked =>
            {
                // The page closes before the choice is passed on, so onPicked runs with the picker
                // already gone.
                MenuUiHelpers.ClosePage(page, null);
                onPicked(picked);
            });

        MenuUiHelpers.OpenPage(page);
    }

    private static void AddLanguageRow(KitPopupPage page, Language lang, bool isCurrent, Action<Language> choose)
    {
        page.AddElementToScrollView(scrollView =>
        {
            KitButton button = MenuKit.CreateREPOButton("", () => choose(lang), scrollView, default);
            // Rich text must be on for the colour tag below to render, rather than appear as
            // literal text.
            button.labelTMP.richText = true;
            button.labelTMP.fontSize = 14f;
            MenuUiHelpers.PinButtonSize(button, new Vector2(250f, 24f));

            // The name is never passed through Loc.T, so each language keeps its own script
            // whatever language is active.
            string name = LocTable.NativeName(lang);
            button.labelTMP.text = isCurrent
                ? "<color=#66b2ff>" + name + "</color>"
                : name;

            return button.rectTransform;
        }, 0f, 2f);
    }
}
