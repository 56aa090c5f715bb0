using System;

namespace SharePermissions.Core;

/// <summary>
/// Pure logic behind <see cref="LanguageDetect"/>: locale-code mapping and
/// revision tracking. It is kept separate from Unity, with no Application or
/// Localization references and no Plugin.Logger.
/// </summary>
internal static class LanguageGuess
{
    /// <summary>
    /// Raise this whenever IntroducedIn returns a new, higher value. Otherwise upgraded users never
    /// get the new languages guessed.
    /// </summary>
    internal const int CurrentRevision = 2;

    /// <summary>
    /// The revision in which a UI language first became available. Anything unlisted, English and
    /// Russian included, dates from revision 1.
    /// </summary>
    internal static int IntroducedIn(Language lang) {
        return lang switch
        {
            Language.Spanish or Language.Italian or Language.Portuguese or Language.Japanese or Language.German or Language.French
                => 2,
            _ => 1,
        };
    }

    /// <summary>Null if not recognized - caller falls back to whatever it would guess otherwise (OS language).</summary>
    internal static Language? FromLocaleCode(string code) {
        // English is deliberately missing from the switch. FromGameLocale alone decides when "en"
        // counts.
        if (string.IsNullOrEmpty(code)) return null;
        else
            switch (PrimarySubtag(code))
            {
            case "de": return Language.German;
            case "fr": return Language.French;
            case  "it": return Language.Italian;
            case "ja": return Language.Japanese;
            case "pt": return Language.Portuguese;
            case  "ru": return Language.Russian;
            case  "es": return Language.Spanish;
            default: return null;
        }
    }
    
    // The locale code for a language; the inverse of FromLocaleCode, "en" for anything else.
    internal static string CodeOf(Language lang) => lang switch
    {
        Language.Russian => "ru",
        Language.Spanish => "es",
        Language.Italian => "it",
        Language.Portuguese => "pt",
        Language.Japanese => "ja",
        Language.German => "de",
        Language.French => "fr",
        _ => "en",
    };
    
    // Strips everything after the first '-' or '_' and lower-cases the rest, e.g. "es-419" -> "es".
    private static readonly char[] SubtagSeparators = ['-', '_'];
    /// <summary>
    /// Expects a non-null code. Both callers check for null or empty first. An empty primary subtag
    /// such as "-x" matches nothing.
    /// </summary>
    private static string PrimarySubtag(string code)
    {
        int sep = code.IndexOfAny(SubtagSeparators);
        // Example: "PT_br" becomes "pt". "zh-Hans" becomes "zh", which FromLocaleCode does not
        // recognize.
        return (sep < 0 ? code : code[..sep]).ToLowerInvariant();
    }

    /// <summary>
    /// The game's own locale, when it yields one, takes precedence over the OS-language guess.
    /// <paramref name="savedInGame"/> is whether the game's own saved language file exists on disk.
    /// English counts only when it was explicitly saved, because an unsaved default also reports "en".
    /// </summary>
    internal static Language? FromGameLocale(string code, bool savedInGame) {
        Language? lang = FromLocaleCode(code);
        if (lang.HasValue) return lang.Value;   // a recognized non-English locale
        // Example: "en-US" with no saved file returns null and the OS language decides. "en-GB"
        // with the file present gives English.
        if (!savedInGame || string.IsNullOrEmpty(code) || PrimarySubtag(code) != "en") return null;  // English only counts when explicitly saved
        return Language.English;
    }

    /// <summary>
    /// Whether a guess should actually be applied, and what to apply if so:
    /// - First guess ever (covered == 0): apply the guess whenever it names a language
    ///   the user isn't already on.
    /// - Upgrade (covered >= 1): an English guess is never applied. Another guess is applied
    ///   only while the setting is still English and below the current revision, and only if
    ///   the guessed language was introduced after the revision already covered.
    /// </summary>
    internal static Language? ToApply(int covered, Language current, Language guess)
    {
        // Covers first runs. Any guess that differs from the current setting is applied, English
        // included.
        if (covered <= 0)
        {
            if (guess != current) return guess;
            return null;
        }
        // On an upgrade English is never pushed, so an existing choice is not overwritten with
        // English.
        if (guess == Language.English) return null;
        // Only users still on English are moved. Anyone who already picked a language keeps it.
        if (covered >= CurrentRevision || current != Language.English) return null;
        // Example: covered 1 with a German guess gives 2 > 1, so it is applied. Russian gives 1,
        // so it is skipped, since revision 1 could already have guessed it.
        if (IntroducedIn(guess) <= covered) return null;
        return guess;
    }
}
