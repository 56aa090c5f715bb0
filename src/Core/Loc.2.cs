using System;
using System.Globalization;

namespace SharePermissions.Core
{
    // Thin facade over LocTable: the table holds the text, this picks the language.
    // Reads ModConfig.UiLanguage on every call and falls back to English when it is not bound.
    internal static class Loc
    {
        /// <summary>
        /// Null before the config is bound; calls made that early get English.
        /// </summary>
        internal static Language Current =>
            ModConfig.UiLanguage != null ? ModConfig.UiLanguage.Value : Language.English;

        // The English text is the lookup key.
        internal static string T(string english) => LocTable.Lookup(english, Current);

        // Formats with the invariant culture; a format mismatch between a translation and its
        // args logs a warning and returns the unformatted text rather than throwing.
        internal static string T(string english, params object[] args)
        {
            // Arguments are formatted after translation, so a translation's placeholders have to
            // fit the arguments the English key is used with.
            string text = LocTable.Lookup(english, Current);
            try
            {
                // Invariant culture, so numbers and dates come out the same whatever the system
                // locale is.
                return string.Format(CultureInfo.InvariantCulture, text, args);
            }
            catch (FormatException)
            {
                Plugin.Logger.LogWarning("Localization format mismatch for key: " + english);
                // Falls back to the translated text, placeholders included, not the English key.
                return text;
            }
        }
    }
}
