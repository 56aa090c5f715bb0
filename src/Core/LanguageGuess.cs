using System;

namespace SharePermissions.Core
{
    /// <summary>
    /// Pure locale-to-language mapping for the first-run guess
    /// (LanguageDetect owns the Unity reflection; this core decides).
    /// </summary>
    internal static class LanguageGuess
    {
        /// <summary>
        /// The current guess revision; a saved revision at or above it means
        /// the guess has already run.
        /// </summary>
        internal const int CurrentRevision = 2;

        /// <summary>
        /// First guess revision that can produce each language.
        /// </summary>
        internal static int IntroducedIn(Language language)
        {
            // Languages not listed, such as Russian and English, count as revision 1. A language
            // added to the guess must be listed here with its revision.
            switch (language)
            {
                case Language.Spanish:
                case Language.Italian:
                case Language.Portuguese:
                case Language.Japanese:
                case Language.German:
                case Language.French:
                    return 2;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// The guessed language for a locale code, or null when the locale
        /// has no shipped translation.
        /// </summary>
        internal static Language? FromLocaleCode(string code)
        {
            if (String.IsNullOrEmpty(code))
            {
                return null;
            }
            // Case-tolerant matching on the primary subtag: "ru-RU", "PT-BR"
            // and "pt_BR" map like their base codes.
            string primary = PrimarySubtag(code);
            // Example: "pt_BR" gives "pt", which maps to Portuguese. "en-US" maps to null here;
            // FromGameLocale handles English.
            switch (primary)
            {
                case "ru": return Language.Russian;
                case "es": return Language.Spanish;
                case "it": return Language.Italian;
                case "pt": return Language.Portuguese;
                case "ja": return Language.Japanese;
                case "de": return Language.German;
                case "fr": return Language.French;
            }
            return null;
        }

        /// <summary>
        /// The locale code of a language.
        /// </summary>
        internal static string CodeOf(Language language)
        {
            switch (language)
            {
                case Language.Russian: return "ru";
                case Language.Spanish: return "es";
                case Language.Italian: return "it";
                case Language.Portuguese: return "pt";
                case Language.Japanese: return "ja";
                case Language.German: return "de";
                case Language.French: return "fr";
                default: return "en";
            }
        }

        private static readonly char[] SubtagSeparators = { '-', '_' };

        private static string PrimarySubtag(string code)
        {
            int separator = code.IndexOfAny(SubtagSeparators);
            // Example: "PT-BR" has its separator at index 2, so "PT" is kept and lowercased to
            // "pt". A code without a separator is lowercased whole.
            return (separator < 0 ? code : code.Substring(0, separator)).ToLowerInvariant();
        }

        /// <summary>
        /// The game's own language as a guess, or null when the game's locale
        /// maps to no shipped translation - the guess then falls through to
        /// the OS language. English counts only when the game saved a locale.
        /// </summary>
        internal static Language? FromGameLocale(string code, bool savedInGame)
        {
            Language? mapped = FromLocaleCode(code);
            if (mapped.HasValue)
            {
                return mapped;
            }
            // Example: ("en-US", true) gives English; ("en-US", false) gives null, so an unsaved
            // default English locale falls through to the OS language.
            return savedInGame && !String.IsNullOrEmpty(code)
                   && PrimarySubtag(code) == "en"
                ? Language.English
                : null;
        }

        /// <summary>
        /// The language to switch to, or null to keep the current one. The
        /// first guess applies any different language; a later revision only
        /// moves a still-English choice to a language the earlier revision
        /// could not guess.
        /// </summary>
        internal static Language? ToApply(int covered, Language current, Language guess)
        {
            // First guess ever: any language different from the current one is applied.
            if (covered <= 0)
            {
                return guess != current ? guess : (Language?)null;
            }
            // A later revision never switches a user to English.
            if (guess == Language.English)
            {
                return null;
            }
            if (covered >= CurrentRevision || current != Language.English)
            {
                return null; // already covered, or an explicit choice
            }
            // Example: covered 1 and current English. A Russian guess has IntroducedIn 1, which is
            // at most 1, so it is kept as is. A German guess has 2, which is above 1, so it
            // switches to German.
            if (IntroducedIn(guess) <= covered)
            {
                return null; // the earlier revision could already guess this
            }
            return guess;
        }
    }
}
