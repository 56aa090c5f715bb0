using UnityEngine;

namespace SharePermissions.Core
{
    /// <summary>
    /// One-time guess at the user's language. It comes from the game's own saved
    /// language choice, or else from the OS language.
    ///
    /// Game language detection (primary source): the game's own selected locale
    /// (e.g. "es-419"). It is read by reflecting over Unity Localization's API, so
    /// UnityEngine.Localization is not a hard compile dependency. It is found at
    /// runtime if present and simply skipped otherwise (see TryGetGameLocaleCode).
    ///
    /// OS language detection (fallback): Unity's Application.systemLanguage. Every
    /// SystemLanguage constant without a matching UI language maps to English.
    ///
    /// LanguageAutoDetected and LanguageGuessRevision record which guess revision has
    /// already run, so a guess is never repeated for the same revision.
    /// </summary>
    internal static class LanguageDetect
    {
        /// <summary>
        /// Looked up by full name through reflection, so a renamed or moved type just means the
        /// OS-language fallback runs.
        /// </summary>
        private const string SettingsTypeName = "UnityEngine.Localization.Settings.LocalizationSettings";
        // The file the game saves the user's language choice into, in its persistent data folder.
        private const string SavedLocaleFileName = "CurrentLocale.es3";

        /// <summary>
        /// Called at boot. Whether it does anything depends only on the two config values, so
        /// repeat calls within one revision do nothing.
        /// </summary>
        internal static void RunOnce()
        {
            // Example: flag true with stored revision 0 gives covered 1; flag false gives 0
            // whatever the revision says, so it counts as a first run.
            int covered = ModConfig.LanguageAutoDetected.Value
                ? Mathf.Max(1, ModConfig.LanguageGuessRevision.Value) : 0;   // true but revision predates this field = revision 1
            // Covered 2 against CurrentRevision 2 returns here. A stored revision above the
            // current one also returns, so a downgrade never guesses again.
            if (covered >= LanguageGuess.CurrentRevision) return;            // this revision's guess has already run
            // bool first, guess after: a guess that fails is not retried on the next boot.
            ModConfig.LanguageAutoDetected.Value = true;
            // Written before the guess runs, so the catch below cannot leave the revision
            // unmarked.
            ModConfig.LanguageGuessRevision.Value = LanguageGuess.CurrentRevision;
            try
            {
                // Detect can throw only out of Application.systemLanguage or LanguageGuess,
                // because both reflection helpers catch their own exceptions.
                Language guess = Detect();
                // decide, don't just assign: on an upgrade, ToApply only takes a guess that names a language
                // which did not exist yet at the revision already covered.
                Language? applied = LanguageGuess.ToApply(covered, ModConfig.UiLanguage.Value, guess);
                // A null result leaves the user's setting untouched. That covers a guess equal to
                // the current language on first run and every rejected upgrade guess.
                if (applied.HasValue) ModConfig.UiLanguage.Value = applied.Value;
                // covered is the value from before this run, so a first run logs "revision 0 ->
                // 2".
                Plugin.Logger.LogInfo($"Language guess (revision {covered} -> {LanguageGuess.CurrentRevision}): guessed {guess}, "
                    + (applied.HasValue ? $"switched to {applied.Value}" : $"kept {ModConfig.UiLanguage.Value}"));
            }
            catch (System.Exception ex)
            {
                // guessing is purely cosmetic (default UI language) - a failure here shouldn't block boot
                Plugin.Logger.LogInfo($"Language auto-detection failed ({ex.GetType().Name}: {ex.Message}) - keeping {ModConfig.UiLanguage.Value}");
            }
        }

        /// <summary>Game language first; else OS language.</summary>
        private static Language Detect()
        {
            // The saved-file check runs even when the locale code is null. It only matters for an
            // "en" code.
            Language? fromGame = LanguageGuess.FromGameLocale(TryGetGameLocaleCode(), savedInGame: GameLocaleSaved());
            if (fromGame.HasValue) return fromGame.Value;
            // Chinese, Korean and other system languages have no case here, so they fall to
            // English, same as a real English OS.
            return Application.systemLanguage switch
            {
                SystemLanguage.Russian => Language.Russian,
                SystemLanguage.Spanish => Language.Spanish,
                SystemLanguage.Italian => Language.Italian,
                SystemLanguage.Portuguese => Language.Portuguese,
                SystemLanguage.Japanese => Language.Japanese,
                SystemLanguage.German => Language.German,
                SystemLanguage.French => Language.French,
                _ => Language.English,
            };
        }

        /// <summary>
        /// Whether the game's own saved choice exists on disk. This distinguishes English
        /// actually picked from never picked at all (see LanguageGuess.FromGameLocale).
        /// Cheap, just one File.Exists in the game's persistent data folder.
        /// </summary>
        private static bool GameLocaleSaved()
        {
            // A persistentDataPath or IO failure must not abort Detect, because the OS fallback
            // still needs to run.
            try
            {
                return System.IO.File.Exists(System.IO.Path.Combine(
                    UnityEngine.Application.persistentDataPath, SavedLocaleFileName));
            }
            catch (System.Exception ex)
            {
                Plugin.Logger.LogInfo($"Could not check for the game's saved language ({ex.GetType().Name}: {ex.Message}) - treating it as not saved");
                // Returning false makes a game locale of "en" be ignored, so the OS language
                // decides.
                return false;
            }
        }

        /// <summary>
        /// The game's own currently selected locale code (e.g. "es-419"), or null if it
        /// can't be determined. The type is looked up by name across the loaded assemblies,
        /// so the plugin needs no compile-time reference to Unity Localization.
        /// </summary>
        private static string TryGetGameLocaleCode()
        {
            // wrapped end-to-end: any of these can change shape or disappear between game
            // versions, and a failure anywhere just falls back to guessing from OS language.
            try
            {
                // Null here is normal when the game does not load Unity Localization at all.
                System.Type settingsType = FindType(SettingsTypeName);
                if (settingsType == null)
                {
                    Plugin.Logger.LogInfo("Unity Localization not detected - guessing from OS language instead");
                    return null;
                }
                // Static property, so GetValue below takes a null target.
                System.Reflection.PropertyInfo selectedLocaleProp = settingsType.GetProperty("SelectedLocale",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                if (selectedLocaleProp == null)
                {
                    Plugin.Logger.LogInfo(
                        "Unity Localization found but UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale " +
                        "is missing (API change?) - guessing from OS language instead");
                    return null;
                }
                // This runs the property getter, which may do Localization's own initialization
                // work. Its exceptions reach the catch below.
                object locale = selectedLocaleProp.GetValue(null);
                // Null leads to the OS fallback, not English, because FromGameLocale returns null
                // for a null code.
                if (locale == null) return null;   // property exists but nothing selected yet
                System.Reflection.PropertyInfo identifierProp = locale.GetType().GetProperty("Identifier",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (identifierProp == null)
                {
                    Plugin.Logger.LogInfo("Unity Localization found but Locale.Identifier is missing (API change?) - guessing from OS language instead");
                    return null;
                }
                object identifier = identifierProp.GetValue(locale);
                if (identifier == null) return null;
                System.Reflection.PropertyInfo codeProp = identifier.GetType().GetProperty("Code",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (codeProp == null)
                {
                    Plugin.Logger.LogInfo("Unity Localization found but LocaleIdentifier.Code is missing (API change?) - guessing from OS language instead");
                    return null;
                }
                // A non-string Code also yields null through the as-cast and does not throw.
                return codeProp.GetValue(identifier) as string;
            }
            catch (System.Exception ex)
            {
                Plugin.Logger.LogInfo($"Unity Localization detection failed ({ex.GetType().Name}: {ex.Message}) - guessing from OS language instead");
                return null;
            }
        }

        private static System.Type FindType(string typeName)
        {
            // Returns the first match in load order. Assemblies loaded after this call are never
            // searched.
            foreach (System.Reflection.Assembly asm in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    // throwOnError false still lets some assemblies throw for other reasons, which
                    // is why the try is kept.
                    System.Type t = asm.GetType(typeName, throwOnError: false);
                    if (t != null) return t;
                }
                catch { /* some runtime/dynamic assemblies throw on GetType - skip them */ }
            }
            // Null after scanning every assembly tells the caller to take the OS path.
            return null;
        }
    }
}
