using System;
using System.Globalization;

namespace SharePermissions.Core
{
    /// <summary>
    /// The one place the script asks for words.  English is the language the code is written in and
    /// the fallback.  The table itself is Core.LocTable.
    /// </summary>
    internal static class Loc
    {
        /// <summary>The Language the person chose.  English while its entry is unbound.</summary>
        internal static Language Current =>
            ModConfig.UiLanguage != null ? ModConfig.UiLanguage.Value : Language.English;

        /// <summary>
        /// A line with no variable parts.
        /// </summary>
        internal static string T(string english) => LocTable.Lookup(english, Current);

        /// <summary>
        /// A line with one or more numbers in it.  The English says "{0}": a translation writes where
        /// its number goes.  Invariant culture, so a number does not take on the separator a machine
        /// has chosen for itself.
        /// </summary>
        internal static string T(string english, params object[] args)
        {
            // The lookup falls back to English, so text may be the English line itself.
            string text = LocTable.Lookup(english, Current);
            try
            {
                // With invariant culture, 1.5 formats as "1.5" on every machine, never as "1,5".
                return string.Format(CultureInfo.InvariantCulture, text, args);
            }
            catch (FormatException)
            {
                // A translation's "{0}" count does not match the English's: show the line unformatted
                // rather than the exception or a half-filled line.
                Plugin.Logger.LogWarning("Localization format mismatch for key: " + english);
                // The line keeps its raw "{0}" markers; the warning names the English key so the
                // bad translation can be found.
                return text;
            }
        }
    }
}
