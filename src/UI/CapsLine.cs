using System;
using System.Text;
using SharePermissions.Players;
using Loc = SharePermissions.Core.Loc;

namespace SharePermissions.UI;

/// <summary>
/// Colourised caps line shared by the host edit dialog and every moderator-side view: held capabilities in the active
/// accent, lacking ones struck in red, separators dim. Each word is wrapped no-break so a small callup label can wrap
/// between capability names instead of mid-word.
/// </summary>
internal static class CapsLine
{
    /// <summary>The panel's own name for a permission.</summary>
    internal static string PermissionWord(string word, Core.Language lang) => word switch
    {
        "Kick" => Tr("Kicking", lang),
        "Ban" => Tr("Banning", lang),
        "Persistent ban" => Tr("Persistent ban", lang),
        "Notes" => Tr("Notes", lang),
        "Run control" => Tr("Run control", lang),
        "1-on-1 voice" => Tr("1-on-1 voice", lang),
        "Revive & heal" => Tr("Revive & heal", lang),
        "Spectate" => Tr("Spectating", lang),
        "Mic volume" => Tr("Mic volume", lang),
        _ => word,
    };

    /// <summary>
    /// Looks the text up in the given language rather than the current one.
    /// </summary>
    private static string Tr(string key, Core.Language lang) => Core.LocTable.Lookup(key, lang);

    internal static string Build(ModeratorCaps caps, Func<string, string> translate, string heldHex, string lackingHex, bool heldFirst = false)
    {
        var line = new StringBuilder();

        // By default capabilities keep the order of ModeratorCapsText.Words, held or not.
        if (!heldFirst)
        {
            foreach ((ModeratorCaps cap, string word) in ModeratorCapsText.Words)
                Append(line, caps, cap, word, translate, heldHex, lackingHex);
            return line.ToString();
        }

        // With heldFirst, held capabilities come first, then lacking ones, each group in Words
        // order.
        foreach ((ModeratorCaps cap, string word) in ModeratorCapsText.Words)
            if ((caps & cap) != 0)
                Append(line, caps, cap, word, translate, heldHex, lackingHex);

        foreach ((ModeratorCaps cap, string word) in ModeratorCapsText.Words)
            if ((caps & cap) == 0)
                Append(line, caps, cap, word, translate, heldHex, lackingHex);

        return line.ToString();
    }

    private static void Append(StringBuilder line, ModeratorCaps caps, ModeratorCaps cap, string word,
        Func<string, string> translate, string heldHex, string lackingHex)
    {
        // A separator goes before every word except the first, always in the lacking colour.
        if (line.Length > 0)
            line.Append("<color=" + lackingHex + "> · </color>");
        // The AdminMenu word is never passed through translate.
        string displayWord = cap == ModeratorCaps.AdminMenu ? word : translate(word);
        line.Append((caps & cap) != 0
            ? "<nobr><color=" + heldHex + ">" + displayWord + "</color></nobr>"
            : "<nobr><color=" + lackingHex + "><s>" + displayWord + "</s></color></nobr>");
    }
}
