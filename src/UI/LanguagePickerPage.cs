/*
 * Builds a page with a note and one button per language in LocTable.PickerOrder. Pressing a button
 * closes the page before onPicked receives the chosen language.
 */
using System;
using SharePermissions.Core;
using SharePermissions.UI.Kit;

namespace SharePermissions.UI;

/// <summary>
///   Pick the mod's language. One row per shipped language, each written in itself
///   (LocTable.NativeName), with the current one marked.
/// </summary>
internal static class LanguagePickerPage
{
    internal static void Open(Language current, Action<Language> onPicked)
    {
        var page = MenuUiHelpers.CreatePage(Loc.T("Language"), () => { }, false);
        MenuUiHelpers.AddLabel(page, Loc.T("Only this mod's own text changes. The game's text is unaffected."));

        foreach (Language lang in LocTable.PickerOrder)
        {
            AddLanguageRow(page, lang, lang == current, picked =>
            {
                MenuUiHelpers.ClosePage(page, null);
                onPicked(picked);
            });
        }

        MenuUiHelpers.OpenPage(page);
    }

    /// <summary>
    /// The caption comes from HeadPickerPage.RowCaption, which takes the language's own name and
    /// whether it is the current one. The button is pinned at 250 by 24 and given 14-point text.
    /// </summary>
    private static void AddLanguageRow(KitPopupPage page, Language lang, bool isCurrent,
        Action<Language> choose)
    {
        page.AddElementToScrollView(scrollView =>
        {
            var button = MenuKit.CreateREPOButton("", () => choose(lang), scrollView);
            button.labelTMP.richText = true;
            button.labelTMP.fontSize = 14f;
            MenuUiHelpers.PinButtonSize(button, new UnityEngine.Vector2(250f, 24f));
            string native = LocTable.NativeName(lang);
            button.labelTMP.text = HeadPickerPage.RowCaption(native, isCurrent);
            return button.rectTransform;
        }, 0f, 2f);
    }
}
