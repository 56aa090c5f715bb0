/*
 * Builds a rich-text line for the text UI listing every capability word from
 * ModeratorCapsText.Words. Held capabilities appear in one colour and lacking ones are struck
 * through in another, separated by dots in the lacking colour. PermissionWord maps a fixed set of
 * English permission words to LocTable entries.
 */
using System;
using System.Text;
using SharePermissions.Core;
using SharePermissions.Players;

namespace SharePermissions.UI;

internal static class CapsLine
{
    /// <summary>
    /// Words outside the listed cases are returned unchanged and untranslated.
    /// </summary>
    internal static string PermissionWord(string word, Core.Language lang) => word switch
    {
        "Kick" => Tr("Kicking", lang),
        "Ban" => Tr("Banning", lang),
        "Persistent ban" => Tr("Persistent ban", lang),
        "Notes" => Tr("Notes", lang),
        "Run control" => Tr("Run control", lang),
        "1-on-1 voice" => Tr("1-on-1 voice", lang),
        "Revive & heal" => Tr("Revive & heal", lang),
        _ => word,
    };

    private static string Tr(string key, Core.Language lang) => LocTable.Lookup(key, lang);

    internal static string Build(ModeratorCaps caps, Func<string, string> translate, string heldHex, string lackingHex)
    {
        StringBuilder sb = new StringBuilder();
        foreach ((ModeratorCaps bit, string word) in ModeratorCapsText.Words)
        {
            // The separator goes before every entry but the first, so the line has no leading or
            // trailing dot.
            if (sb.Length > 0)
                sb.Append("<color=" + lackingHex + "> · </color>");
            // The AdminMenu word is never passed to translate.
            string shown = bit == ModeratorCaps.AdminMenu ? word : translate(word);
            // nobr keeps each word from being split across lines.
            sb.Append((caps & bit) != 0
                ? "<nobr><color=" + heldHex + ">" + shown + "</color></nobr>"
                : "<nobr><color=" + lackingHex + "><s>" + shown + "</s></color></nobr>");
        }
        return sb.ToString();
    }
}
